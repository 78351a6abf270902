/*
 * Splits an inclusive IPv4 range, given as two dotted-quad strings, into per-third-octet blocks.
 * Each block records its start and end address, its address count, its first three octets and its
 * starting last octet. Callers can then walk each block by last octet from StartFourNumber for
 * IPCount addresses.
 */
namespace DALRITRO.Server.WindowsService
{
	using System;
	using System.Collections.Generic;

	internal class IPAddressRange
	{
		/// <summary>
		/// StartIPAddress and EndIPAddress are inclusive. IPCount is the number of addresses
		/// between them, and StartFourNumber is the last octet of StartIPAddress.
		/// </summary>
		public string StartIPAddress { get; set; }
		public string EndIPAddress { get; set; }
		public int IPCount { get; set; }
		public int[] FirstThreeNumber { get; set; }
		public int StartFourNumber { get; set; }

		/// <summary>
		/// Rebuilds the "a.b.c" prefix of the block. FirstThreeNumber must hold at least three
		/// values.
		/// </summary>
		public string GetFirstThreeNumber()
		{
			return String.Format("{0}.{1}.{2}",
				this.FirstThreeNumber[0],
				this.FirstThreeNumber[1],
				this.FirstThreeNumber[2]
			);
		}

		/// <summary>
		/// Both inputs must have four numeric parts: Int32.Parse throws on non-numeric text, and
		/// fewer than four parts fails at index 3. Returns one block if both addresses share their
		/// third octet or are equal, one block per third octet otherwise, and null when the start
		/// sorts after the end.
		/// </summary>
		public static IPAddressRange[] CutIPAddress(string startIP, string endIP)
		{
			var startIPAddress = startIP.Split(new char[] { '.' });
			var endIPAddress = endIP.Split(new char[] { '.' });
			var startIPNumber = Array.ConvertAll(startIPAddress, new Converter<string, int>(Int32.Parse));
			var endIPNumber = Array.ConvertAll(endIPAddress, new Converter<string, int>(Int32.Parse));
			Int64 startNumber = startIPNumber[0] * 256 * 256 * 256 + startIPNumber[1] * 256 * 256 + startIPNumber[2] * 256 + startIPNumber[3];
			Int64 endNumber = endIPNumber[0] * 256 * 256 * 256 + endIPNumber[1] * 256 * 256 + endIPNumber[2] * 256 + endIPNumber[3];
			if (startNumber < endNumber)
			{
				var prefix = startIPAddress[0] + "." + startIPAddress[1] + ".";
				if (startIPNumber[2] == endIPNumber[2])
				{
					prefix += startIPAddress[2] + ".";
					return (new IPAddressRange[] { new IPAddressRange {
						StartIPAddress = prefix + startIPAddress[3],
						EndIPAddress = prefix + endIPAddress[3],
						IPCount = endIPNumber[3] - startIPNumber[3] + 1,
						FirstThreeNumber = new int[] { startIPNumber[0], startIPNumber[1], startIPNumber[2] },
						StartFourNumber = startIPNumber[3],
					} });
				}

				var ipRangeList = new List<IPAddressRange>();
				var preStr = prefix;
				for (int cNumber = startIPNumber[2]; cNumber <= endIPNumber[2]; cNumber++)
				{
					preStr = prefix + cNumber.ToString() + ".";
					if (cNumber == startIPNumber[2])
					{
						ipRangeList.Add(new IPAddressRange
						{
							StartIPAddress = startIP,
							EndIPAddress = preStr + "255",
							IPCount = 256 - startIPNumber[3],
							FirstThreeNumber = new int[] { startIPNumber[0], startIPNumber[1], cNumber },
							StartFourNumber = startIPNumber[3],
						});
					}
					else if (cNumber == endIPNumber[2])
					{
						// The last block starts at .0, so its count is the end octet plus one.
						ipRangeList.Add(new IPAddressRange
						{
							StartIPAddress = preStr + "0",
							EndIPAddress = endIP,
							IPCount = endIPNumber[3] + 1,
							FirstThreeNumber = new int[] { startIPNumber[0], startIPNumber[1], cNumber },
							StartFourNumber = 0,
						});
					}
					else
					{
						ipRangeList.Add(new IPAddressRange
						{
							StartIPAddress = preStr + "0",
							EndIPAddress = preStr + "255",
							IPCount = 256,
							FirstThreeNumber = new int[] { startIPNumber[0], startIPNumber[1], cNumber },
							StartFourNumber = 0,
						});
					}
				}
				return ipRangeList.ToArray();
			}
			else if (startNumber == endNumber)
			{
				// Identical start and end give a one-address block.
				return (new IPAddressRange[] { new IPAddressRange {
					StartIPAddress = startIP,
					EndIPAddress = endIP,
					IPCount = 1,
					FirstThreeNumber = new int[] { startIPNumber[0], startIPNumber[1], startIPNumber[2] },
					StartFourNumber = startIPNumber[3],
				} });
			}
			else
			{
				return null;
			}
		}
	}
}
