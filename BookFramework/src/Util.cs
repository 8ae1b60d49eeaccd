using System;
using System.Text;

namespace BookFramework
{
    public static class Util
    {
        /// <summary>
        /// Two hex digits (either case) per byte.
        /// </summary>
        public static byte[] HexTextToBinary(string hex)
        {
            var result = new byte[hex.Length / 2];
            for (var i = 0; i < result.Length; i++)
                result[i] = Convert.ToByte(hex.Substring(i * 2, 2), 16);
            return result;
        }

        /// <summary>
        /// Reads byteLen bytes at pos as ASCII text ending at the first NUL, and moves pos past them.
        /// </summary>
        public static string GetString(byte[] buf, ref uint pos, int byteLen)
        {
            var text = Encoding.ASCII.GetString(buf, (int)pos, byteLen);
            pos += (uint)byteLen;
            var end = text.IndexOf('\0');
            return end < 0 ? text : text.Substring(0, end);
        }

        /// <summary>
        /// Reads a little-endian 32-bit value at pos and moves pos past it.
        /// </summary>
        public static uint ReadUInt32(byte[] buf, ref uint pos)
        {
            var value = BitConverter.ToUInt32(buf, (int)pos);
            pos += 4;
            return value;
        }
    }
}
