/*
 * Inclusive range of byte values, built directly or parsed from text such as "7" or "3-5". It can
 * report its size, list its members and print itself back in the same form.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Torlafen.Installer.Application.ViewModel
{
    public class ByteRange
    {
        public ByteRange(byte min, byte max)
        {
            // Equal bounds are allowed and form a single value; a min above max throws
            // ArgumentException.
            if(min > max)
            {
                throw new ArgumentException($"Minimum value cannot exceed maximum. Min={min}, Max={max}");
            }

            Min = min;
            Max = max;
        }

        public bool IsSingleValue => Min == Max;

        public byte Max { get; }
        public byte Min { get; }

        public static ByteRange Parse(string byteString)
        {
            // Text without a dash is one value, so "7" gives the range 7-7; parse failures become
            // FormatException.
            if (byteString.IndexOf('-') < 0)
            {
                try
                {
                    var value = byte.Parse(byteString);
                    return new ByteRange(value, value);
                }
                catch (Exception ex)
                {
                    throw new FormatException("Byte string was not in proper format", ex);
                }
            }

            try
            {
                // Text with a dash is split there, so "3-5" yields min 3 and max 5; any failure in
                // this block, including min above max, is rethrown as FormatException with the
                // cause inside.
                var tokens = byteString.Split('-');
                var min = byte.Parse(tokens[0]);
                var max = byte.Parse(tokens[1]);

                if (min > max)
                {
                    throw new FormatException($"Minimum value cannot exceed maximum. Min={min}, Max={max}");
                }

                return new ByteRange(min, max);
            }
            catch (Exception ex)
            {
                throw new FormatException("Could not parse bytes from string.", ex);
            }
        }

        public int ByteCount()
        {
            // Inclusive count: 3-5 gives 5 - 3 + 1 = 3, and 0-255 gives 256, which does not fit in
            // a byte, hence the int result.
            return (Max - Min) + 1;
        }

        public IEnumerable<byte> EnumBytes()
        {
            // Range(Min, count) walks from Min through Max in order, so 3-5 yields 3, 4, 5.
            return Enumerable.Range(Min, ByteCount()).Select(i => Convert.ToByte(i));
        }

        public override string ToString()
        {
            return IsSingleValue ? Min.ToString() : $"{Min}-{Max}";
        }
    }
}
