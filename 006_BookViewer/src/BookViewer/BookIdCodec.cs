using System;
using System.Text;

namespace BookViewer
{
    internal static class BookIdCodec
    {
        /// <summary>
        /// The id is written as hex pairs, one character each, in the first 0x28 characters;
        /// "4A50" gives "JP". NUL padding ends it.
        /// </summary>
        internal static string Decode(string text)
        {
            var id = new StringBuilder();
            for (int c = 0; c + 1 < Math.Min(text.Length, 0x28); c += 2)
            {
                var ch = (char)Convert.ToByte(text.Substring(c, 2), 0x10);
                if (ch == '\0') break;
                id.Append(ch);
            }
            return id.ToString();
        }
    }
}
