/*
 * Wraps a book in the base page loader, adding no behavior of its own.
 */
using BookFramework;
using LordaDor;

namespace BookViewer
{
    internal class BookPageLoader : LordaDor.PageLoader
    {
        internal BookPageLoader(IBook book) : base(book)
        {
        }
    }
}
