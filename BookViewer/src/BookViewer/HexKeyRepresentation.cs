/*
 * Wraps a key held as hex text and derives the book id and the raw key bytes from it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using BookFramework;
using LordaDor.Exchange;

namespace BookViewer
{
    internal sealed class HexKeyRepresentation : IKeyRepresentation
    {
        private String key_;

        public String GetHexText() => this.key_;

        private void SetHexText(String value) => this.key_ = value;

        public HexKeyRepresentation(String key = null)
        {
            this.SetHexText(key);
        }

        /// <summary>
        /// Decodes the hex text to bytes, reads them as ASCII and passes the result through
        /// BookIdCodec.Decode.
        /// </summary>
        public BookId BookId => new BookId(BookIdCodec.Decode(Encoding.ASCII.GetString(Util.HexTextToBinary(this.GetHexText()))));
        public Byte[] Raw
        {
            get
            {
                var body = Util.HexTextToBinary(this.GetHexText());
                // The array is at least 1120 bytes long: 16 key bytes give 1120 bytes with 1104
                // trailing zeros, while a longer key keeps its own length.
                var temp = new Byte[Math.Max(body.Length, 1120)];
                body.CopyTo(temp, 0);
                return temp;
            }
        }
    }
}
