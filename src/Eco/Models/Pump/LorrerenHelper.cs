/*
 * Converts between ints and fixed-width fields of ASCII decimal digits, most significant digit
 * first.
 */
using System.IO.Ports;

namespace Eco.Models.Pump
{
    public static class LorrerenHelper
    {
        /// <summary>
        /// Writes value as exactly length zero-padded digits and returns the offset after them: 42
        /// with length 4 gives "0042". value must fit in length digits, or the first byte is not a
        /// digit.
        /// </summary>
        public static int Int2Ascii(byte[] buffer, int offset, int value, int length)
        {
            int q;
            switch (length)
            {
                case 1: q = 1; break;
                case 2: q = 10; break;
                case 3: q = 100; break;
                case 4: q = 1000; break;
                case 5: q = 10000; break;
                case 6: q = 100000; break;
                case 7: q = 1000000; break;
                case 8: q = 10000000; break;
                case 9: q = 100000000; break;
                default: q = 1000000000; break;
            }

            do
            {
                int w = value / q;
                buffer[offset++] = (byte)(w + 48);
                value -= q * w;
                q /= 10;
                length--;
            }
            while (length > 0);
            return offset;
        }

        public static long LorrerenParse(byte[] buffer, int offset, int length)
        {
            long result = 0;
            // Non-digit bytes are not checked; the bytes '0', '4', '2' give 42.
            for (int i = 0; i < length; i++)
            {
                result *= 10;
                result += (buffer[i + offset] - 48);
            }
            return result;
        }
    }
}
