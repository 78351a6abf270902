/*
 * Expands an inclusive IPv4 range into a list of address strings, then deals that list into up to
 * a requested number of contiguous chunks of nearly equal size. The first overload validates and
 * expands the range, reports the total address count through its out parameter, and hands the list
 * to the second overload. The second overload does the splitting and keeps list order.
 */
namespace DALRITRO.Server.WindowsService
{
	using System;
	using System.Collections.Generic;

	internal class IPAddressRangeEx
	{
		private List<string> _ipAddressList;

		public int IPCount { get; set; }
		public List<string> IPAddressList
		{
			get
			{
				return this._ipAddressList;
			}
			set
			{
				this._ipAddressList = value;
			}
		}

		public IPAddressRangeEx()
		{
			this._ipAddressList = new List<string>();
		}

		public static IPAddressRangeEx[] CutIPAddress(string startIP, string endIP, int rangeNumber, out int ipCount)
		{
			ipCount = 0;
			var startIPAddress = startIP.Split(new char[] { '.' });
			var endIPAddress = endIP.Split(new char[] { '.' });
			var startIPNumber = Array.ConvertAll(startIPAddress, new Converter<string, Int64>(Int64.Parse));
			var endIPNumber = Array.ConvertAll(endIPAddress, new Converter<string, Int64>(Int64.Parse));
			// The octets are parsed as Int64, so the packing here cannot overflow.
			Int64 startNumber = startIPNumber[0] * 256 * 256 * 256 + startIPNumber[1] * 256 * 256 + startIPNumber[2] * 256 + startIPNumber[3];
			Int64 endNumber = endIPNumber[0] * 256 * 256 * 256 + endIPNumber[1] * 256 * 256 + endIPNumber[2] * 256 + endIPNumber[3];
			if (startNumber <= endNumber)
			{
				if (startIPNumber[0] != endIPNumber[0] || startIPNumber[1] != endIPNumber[1])
				{
					throw new ArgumentException("The Scan IP range is too large. The start and end address must be on same B class network or same C class network.");
				}

				var prefix = String.Format("{0}.{1}.", startIPAddress[0], startIPAddress[1]);
				var ipAddressList = new List<string>();
				for (Int64 c = startIPNumber[2]; c <= endIPNumber[2]; c++)
				{
					Int64 startFrom, endTo;
					string preStr = String.Format("{0}{1}.", prefix, c);
					// This case takes priority, so a range inside one third octet runs only from
					// the start octet to the end octet.
					if (startIPNumber[2] == endIPNumber[2])
					{
						startFrom = startIPNumber[3];
						endTo = endIPNumber[3];
					}
					else if (c == startIPNumber[2])
					{
						startFrom = startIPNumber[3];
						endTo = 255;
					}
					else if (c == endIPNumber[2])
					{
						startFrom = 0;
						endTo = endIPNumber[3];
					}
					else
					{
						startFrom = 0;
						endTo = 255;
					}

					for (Int64 i = startFrom; i <= endTo; i++)
					{
						ipAddressList.Add(String.Format("{0}{1}", preStr, i));
					}
				}
				ipCount = ipAddressList.Count;
				return IPAddressRangeEx.CutIPAddress(ipAddressList, rangeNumber);
			}
			else
			{
				throw new ArgumentException("The IP address range is incorrect.");
			}
		}

		/// <summary>
		/// rangeNumber must be positive, because zero divides by zero. Each chunk gets Count /
		/// rangeNumber items, and the first Count % rangeNumber chunks get one extra. For 10 items
		/// and 3 chunks that gives sizes 4, 3 and 3.
		/// </summary>
		public static IPAddressRangeEx[] CutIPAddress(List<string> ipList, int rangeNumber)
		{
			var ret = new List<IPAddressRangeEx>();
			int number = ipList.Count / rangeNumber;
			int left = ipList.Count % rangeNumber;
			int index = 0;
			for (int n = 0; n < rangeNumber; n++)
			{
				// With fewer items than chunks, the loop stops early. For 2 items and 5 chunks,
				// number is 0 and left is 2, so two one-item chunks are returned.
				if (index >= ipList.Count)
				{
					break;
				}

				var item = new IPAddressRangeEx();
				for (int i = 0; i < number; i++)
				{
					item.IPAddressList.Add(ipList[index++]);
				}

				if (left > 0 && n < left)
				{
					item.IPAddressList.Add(ipList[index++]);
				}

				// Empty chunks are never added, so the array length can be smaller than
				// rangeNumber.
				if (item.IPAddressList.Count > 0)
				{
					item.IPCount = item.IPAddressList.Count;
					ret.Add(item);
				}
			}
			return ret.ToArray();
		}
	}
}
