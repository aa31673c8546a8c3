using System;
using System.Net;

namespace Torlafen.Installer.Application.ViewModel
{
	/// <summary>
	/// This class takes 4 ByteRanges, each of which represent a "portion" of an IP address. A portion of an
	/// ip address is one of the 4 strings that represent the ip (as in 192 in 192.168.0.1) 
	/// </summary>
	public class IpRange
	{
		public IpRange(ByteRange range1, ByteRange range2, ByteRange range3, ByteRange range4)
		{
			Range1 = range1;
			Range2 = range2;
			Range3 = range3;
			Range4 = range4;
		}

		/// <summary>
		/// Serializes GetNext so that each concurrent caller advances the shared position exactly
		/// once.
		/// </summary>
		private object EnumLock { get; } = new object();

		// this is the "first" portion of the ip address (as in 192 in 192.168.0.1)
		public ByteRange Range1 { get; }

		// this is the "second" portion of the ip address (as in 168 in 192.168.0.1)
		public ByteRange Range2 { get; }

		// this is the "third" portion of the ip address (as in 0 in 192.168.0.1)
		public ByteRange Range3 { get; }

		// this is the "fourth" portion of the ip address (as in 1 in 192.168.0.1)
		public ByteRange Range4 { get; }

		/// <summary>
		/// Null until the first GetNext. That first call returns the minimum of every byte.
		/// </summary>
		private IPAddress LastAddress { get; set; }

		public static IpRange FromSubnet(IPAddress hostId, IPAddress subnetMask)
		{
			var hostBytes = hostId.GetAddressBytes();
			var maskBytes = subnetMask.GetAddressBytes();

			var range1 = GetByteRange(hostBytes[0], maskBytes[0], false);
			var range2 = GetByteRange(hostBytes[1], maskBytes[1], false);
			var range3 = GetByteRange(hostBytes[2], maskBytes[2], false);
			var range4 = GetByteRange(hostBytes[3], maskBytes[3], true);

			return new IpRange(range1, range2, range3, range4);
		}

		/// <summary>
		/// Splits the ipString into four strings and then calls ByteRange.Parse(string) on each of them.
		/// </summary>
		/// <param name="ipString">String version of an ip range</param>
		public static IpRange Parse(string ipString)
		{
			// split it into its four chunks
			string[] ipStringParts = ipString.Split('.');

			// use each chunk to build a range
			var range1 = ByteRange.Parse(ipStringParts[0]);
			// Fewer than four parts throws IndexOutOfRangeException. Any parts beyond the fourth
			// are ignored.
			var range2 = ByteRange.Parse(ipStringParts[1]);
			var range3 = ByteRange.Parse(ipStringParts[2]);
			var range4 = ByteRange.Parse(ipStringParts[3]);

			return new IpRange(range1, range2, range3, range4);
		}

		/// <summary>
		/// Get the next address in the range
		/// </summary>
		/// <returns>An ip address to use to try ping the network</returns>
		public IPAddress GetNext()
		{
			lock (EnumLock)
			{
				if (LastAddress == null)
				{
					LastAddress = new IPAddress(new[] { Range1.Min, Range2.Min, Range3.Min, Range4.Min });
					return LastAddress;
				}

				var lastAddressBytes = LastAddress.GetAddressBytes();

				byte[] nextBytes = new byte[4];

				bool advanceByte2 = false;
				// walk by 1 in the last column upwards, if it tops out, reset to the start of the range 
				// and advance the third column
				if (Range4.IsSingleValue)
				{
					// A single-value byte never changes and always passes the carry on.
					nextBytes[3] = lastAddressBytes[3];
					advanceByte2 = true;
				}
				else
				{
					if (lastAddressBytes[3] == Range4.Max)
					{
						nextBytes[3] = Range4.Min;
						advanceByte2 = true;
					}
					else
					{
						nextBytes[3] = (byte)(lastAddressBytes[3] + 1);
					}
				}

				// fourth byte wrapped, so we advance the third byte
				// otherwise keep the last address's value
				bool advanceByte1 = false;
				if (advanceByte2)
				{
					if (Range3.IsSingleValue)
					{
						nextBytes[2] = lastAddressBytes[2];
						advanceByte1 = true;
					}
					else
					{
						if (lastAddressBytes[2] == Range3.Max)
						{
							nextBytes[2] = Range3.Min;
							advanceByte1 = true;
						}
						else
						{
							nextBytes[2] = (byte)(lastAddressBytes[2] + 1);
						}
					}
				}
				else
				{
					nextBytes[2] = lastAddressBytes[2];
				}

				bool advanceByte0 = false;
				// third byte wrapped, so we advance the second byte
				// otherwise keep the last address's value
				if (advanceByte1)
				{
					if (Range2.IsSingleValue)
					{
						nextBytes[1] = lastAddressBytes[1];
						advanceByte0 = true;
					}
					else
					{
						if (lastAddressBytes[1] == Range2.Max)
						{
							nextBytes[1] = Range2.Min;
							advanceByte0 = true;
						}
						else
						{
							nextBytes[1] = (byte)(lastAddressBytes[1] + 1);
						}
					}
				}
				else
				{
					nextBytes[1] = lastAddressBytes[1];
				}

				// second byte wrapped, so we advance the first byte, resetting to the min if it is at its max
				// otherwise keep the last address's value
				if (advanceByte0)
				{
					if (Range1.IsSingleValue)
					{
						nextBytes[0] = lastAddressBytes[0];
					}
					else
					{
						if (lastAddressBytes[0] == Range1.Max)
						{
							nextBytes[0] = Range1.Min;
						}
						else
						{
							nextBytes[0] = (byte)(lastAddressBytes[0] + 1);
						}
					}
				}
				else
				{
					nextBytes[0] = lastAddressBytes[0];
				}

				LastAddress = new IPAddress(nextBytes);
				return LastAddress;
			}
		}

		/// <summary>
		/// True while any byte is below its max. In odometer order every byte reaches its max only
		/// at the final address, so this turns false exactly there.
		/// </summary>
		public bool HasNext()
		{
			if (LastAddress == null)
			{
				return true;
			}

			var lastAddressBytes = LastAddress.GetAddressBytes();

			return (lastAddressBytes[0] < Range1.Max ||
					lastAddressBytes[1] < Range2.Max ||
					lastAddressBytes[2] < Range3.Max ||
					lastAddressBytes[3] < Range4.Max);
		}

		/// <summary>
		/// Calculates the total addresses in the range.
		/// </summary>
		/// <returns></returns>
		public long RangeCount()
		{
			// Product of the per-byte counts. Long because four bytes of 256 values give
			// 4,294,967,296, which is beyond an int.
			return (long)Range1.ByteCount() * Range2.ByteCount() * Range3.ByteCount() * Range4.ByteCount();
		}

		/// <summary>
		/// Dot-joined, the same separator that Parse splits on.
		/// </summary>
		public override string ToString() =>
			$"{Range1}.{Range2}.{Range3}.{Range4}";

		//Masks the supplied byte with the supplied mask, defatulting to the subnet range, if restrictBroadcast is passed
		// set start to address + 1 and end to address - 1
		private static ByteRange GetByteRange(byte hostByte, byte maskByte, bool restrictBroadcast)
		{
			// Example: host 70 with mask 192 gives start 64 and end 127, or 65 to 126 with
			// restrictBroadcast. A mask byte of 255 gives only the host byte, and 0 gives 0 to
			// 255.
			byte start = (byte)(hostByte & maskByte);
			// ~ works on int, so the byte cast keeps only the low eight bits.
			byte end = (byte)(hostByte | ~maskByte); // broadcast byte is biggest possible, so invert the mask and take the or to get its last ip

			if (restrictBroadcast)
			{
				start++;
				end--;
			}

			return new ByteRange(start, end);
		}
	}
}
