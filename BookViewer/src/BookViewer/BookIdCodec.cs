using System.Text;

namespace BookViewer
{
    internal static class BookIdCodec
    {
        /// <summary>
        /// The id of a key given as text, decoded as BookKeyWriter reads it; NUL padding ends it.
        /// </summary>
        internal static string Decode(string text) => BookKeyWriter.GetBookId(Encoding.ASCII.GetBytes(text)).TrimEnd('\0');
    }
}
