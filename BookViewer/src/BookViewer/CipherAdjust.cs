namespace BookViewer
{
    /// <summary>
    /// A decoded page image that EbixBookModel.ExportImage hands out and PageLoadBackground puts
    /// into the page.
    /// </summary>
    internal interface ICipherAdjust
    {
        bool TryLoad(BookPage page);

        void Release(bool disposing);
    }

    /// <summary>
    /// The same for XmdfBook: a rendered page image put into a BookPage2.
    /// </summary>
    internal interface PageLoadState
    {
        bool AssignToPage(BookPage2 page);

        void ReleaseStream(bool dispose);

        bool HasStream();
    }
}
