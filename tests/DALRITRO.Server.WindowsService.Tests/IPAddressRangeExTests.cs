using System;
using System.Linq;
using DALRITRO.Server.WindowsService;
using Xunit;

namespace DALRITRO.Server.WindowsService.Tests
{
	public class IPAddressRangeExTests
	{
		[Fact]
		public void CutIPAddress_DealsEveryAddressOfTheRangeIntoBatches()
		{
			int ipCount;
			// From .1.250 to .2.5 is 6 addresses (250–255) plus 6 (0–5), so 12 in all, crossing
			// the third number.
			var ranges = IPAddressRangeEx.CutIPAddress("10.1.1.250", "10.1.2.5", 4, out ipCount);

			Assert.Equal(12, ipCount);
			Assert.True(ranges.Length <= 4);
			var all = ranges.SelectMany(r => r.IPAddressList).OrderBy(a => a).ToList();
			Assert.Equal(12, all.Count);
			Assert.Contains("10.1.1.255", all);
			Assert.Contains("10.1.2.0", all);
			Assert.Equal(ranges.Sum(r => r.IPCount), ipCount);
		}

		[Fact]
		public void CutIPAddress_GivesTheFirstBatchesTheRemainder()
		{
			var list = Enumerable.Range(1, 10).Select(i => "192.168.0." + i).ToList();
			var ranges = IPAddressRangeEx.CutIPAddress(list, 3);

			// 10 addresses in 3 batches is 3 each with 1 over, and the first batch takes it: 4, 3,
			// 3. The second batch therefore starts at .5.
			Assert.Equal(new[] { 4, 3, 3 }, ranges.Select(r => r.IPCount).ToArray());
			Assert.Equal("192.168.0.5", ranges[1].IPAddressList[0]);
		}

		[Fact]
		public void CutIPAddress_RejectsARangeAcrossTheSecondNumber()
		{
			int ipCount;
			Assert.Throws<ArgumentException>(() => IPAddressRangeEx.CutIPAddress("10.1.0.1", "10.2.0.1", 4, out ipCount));
		}
	}
}
