/*
 * Page loader for streaming books that passes the current center page to the book's download logic
 * and allows exporting only pages whose download has completed.
 */
using BookFramework;
using LordaDor;

namespace BookViewer
{
    internal class StreamingPageLoader : LordaDor.PageLoader
    {
        private readonly IBookStreaming streamingBook;

        internal StreamingPageLoader(IBookStreaming book) : base(book)
        {
            streamingBook = book;
        }

        #region protected override methods
        protected override void AddPageCommitHook(int center)
        {
            // The center page is not passed on while the book reports that it is unavailable.
            if (streamingBook.IsAvailable)
            {
                streamingBook.OnChangeDownloadStartPage(center);
            }
        }

        protected override bool CanExportImage(int index)
        {
            return streamingBook.IsPageDownloadCompleted(index);
        }
        #endregion
    }
}
