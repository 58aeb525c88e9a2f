using System;

namespace FenbeTra.Utilities
{
    public static class Conversion
    {
        /// <summary>
        /// Binary digits of the value, most significant first, padded with zeros to the given length,
        /// e.g. (5, 8) gives "00000101".
        /// </summary>
        public static string UIntToBin(uint value, int length)
        {
            return Convert.ToString(value, 2).PadLeft(length, '0');
        }
    }
}
