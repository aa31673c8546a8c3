/*
 * Pins down the address-range parsers. A byte range is one number or an inclusive min-max, and an
 * IP range is four byte ranges enumerated with the last octet varying fastest. A range built from
 * a host and mask covers the subnet's hosts and prints in the same text form Parse reads.
 */
namespace Torlafen.Installer.Application.ViewModel.Tests
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Net;
    using Xunit;

    public class IpRangeTests
    {
        /// <summary>
        /// Parts after the second are ignored, so 3-4-9 reads as 3-4, two values; 0-255 counts 256,
        /// and a single value prints without a dash.
        /// </summary>
        [Theory]
        [InlineData("7", 7, 7, 1)]
        [InlineData("0-255", 0, 255, 256)]
        [InlineData("3-4-9", 3, 4, 2)]
        public void ByteRangeParsesCountsAndEnumeratesInclusively(string text, int min, int max, int count)
        {
            var range = ByteRange.Parse(text);

            Assert.Equal(count, range.ByteCount());
            Assert.Equal(Enumerable.Range(min, max - min + 1).Select(i => (byte)i), range.EnumBytes());
            Assert.Equal(min == max ? $"{min}" : $"{min}-{max}", range.ToString());
        }

        /// <summary>
        /// 256 overflows a byte, an empty text or a leading dash has no number, and 20-10 is
        /// reversed; each gives FormatException.
        /// </summary>
        [Theory]
        [InlineData("256")]
        [InlineData("")]
        [InlineData("-5")]
        [InlineData("20-10")]
        public void MalformedByteRangeIsFormatException(string text)
        {
            Assert.Throws<FormatException>(() => ByteRange.Parse(text));
        }

        /// <summary>
        /// A fifth part is ignored, as 127.0.0.1.5 shows. For 127.0-1.0-1.7 the third octet turns
        /// before the second: 0.0, 0.1, 1.0, 1.1.
        /// </summary>
        [Theory]
        [InlineData("127.0.0.9", "127.0.0.9")]
        [InlineData("127.0.0.1.5", "127.0.0.1")]
        [InlineData("127.0.0-1.254-255", "127.0.0.254 127.0.0.255 127.0.1.254 127.0.1.255")]
        [InlineData("127.1-2.5.9-10", "127.1.5.9 127.1.5.10 127.2.5.9 127.2.5.10")]
        [InlineData("127.0-1.0-1.7", "127.0.0.7 127.0.1.7 127.1.0.7 127.1.1.7")]
        public void IpRangeEnumeratesInOdometerOrderAndStopsAtTheLast(string text, string expected)
        {
            var range = IpRange.Parse(text);

            var seen = new List<string>();
            // The count guard stops the loop one past RangeCount, so a HasNext that never turns
            // false still ends and then fails the last assert.
            while (range.HasNext() && seen.Count <= range.RangeCount())
            {
                seen.Add(range.GetNext().ToString());
            }

            Assert.Equal(expected, string.Join(" ", seen));
            Assert.Equal(seen.Count, range.RangeCount());
        }

        /// <summary>
        /// Three parts give IndexOutOfRangeException, a part that is not a number FormatException.
        /// </summary>
        [Theory]
        [InlineData("127.0.0", typeof(IndexOutOfRangeException))]
        [InlineData("127.0.0.x", typeof(FormatException))]
        public void MalformedIpRangeThrows(string text, Type exception)
        {
            Assert.IsType(exception, Record.Exception(() => IpRange.Parse(text)));
        }

        [Theory]
        [InlineData("127.0.0.1", "255.255.255.0", "127.0.0.1-254", 254)]
        [InlineData("127.0.0.70", "255.255.255.192", "127.0.0.65-126", 62)]
        [InlineData("127.1.2.3", "255.255.0.0", "127.1.0-255.1-254", 256 * 254)]
        [InlineData("127.9.9.9", "255.0.0.0", "127.0-255.0-255.1-254", 256 * 256 * 254)]
        public void FromSubnetCoversTheHostsWithoutNetworkAndBroadcast(string host, string mask, string expected, long count)
        {
            var range = IpRange.FromSubnet(IPAddress.Parse(host), IPAddress.Parse(mask));

            Assert.Equal(expected, range.ToString());
            Assert.Equal(count, range.RangeCount());
            // ToString and Parse round-trip.
            Assert.Equal(expected, IpRange.Parse(range.ToString()).ToString());
        }
    }
}
