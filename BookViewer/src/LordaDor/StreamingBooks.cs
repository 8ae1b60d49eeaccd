/*
 * Holds a single static list of streaming books, visible to all code in the process.
 */
using System.Collections.Generic;
using BookFramework;
using BookViewer;

namespace LordaDor
{
    public class StreamingBooks
    {
        public static readonly List<IBookStreaming> Books = new List<IBookStreaming>();
    }
}
