/*
 * Holds raw key bytes as given, together with a BookId built from the uid string, and returns both
 * unchanged.
 */
using System;
using BookFramework;
using LordaDor.Exchange;

namespace BookViewer
{
    internal sealed class RawKeyRepresentation : IKeyRepresentation
    {
        private readonly BookId bookId;
        private readonly Byte[] raw;

        /// <summary>
        /// The array reference is stored as passed, so later changes by the caller show through
        /// Raw.
        /// </summary>
        public RawKeyRepresentation(Byte[] raw, String bookUid)
        {
            this.raw = raw;
            this.bookId = new BookId(bookUid);
        }

        public BookId BookId => this.bookId;
        public Byte[] Raw => this.raw;
    }
}
