/*
 * Provides IXmdfBook with a body for every member of it and of IBook, IBookBase, IBookInfo and
 * IDisposable, each doing nothing and returning a fixed default. Every member is an explicit
 * interface implementation, so none is reachable through a reference typed as IXmdfBookContract,
 * only through one of the interfaces. Reference results are mostly null, with a few empty strings
 * and one fresh empty list; numbers are 0, most bools are false, and setters drop their value. The
 * class is abstract but declares no abstract members, so it cannot be created directly and a
 * subclass needs no code to compile.
 */
using System;
using System.Diagnostics.Contracts;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Drawing;

namespace BookFramework.Contracts
{
    public abstract class IXmdfBookContract : IXmdfBook
    {
        /// <summary>
        /// Dispose releases nothing, so disposing through IDisposable or a using block does nothing
        /// here.
        /// </summary>
        void IDisposable.Dispose()
        {
            
        }
        string IBookInfo.ID => null;

        string IBookInfo.Name => null;

        string IBookInfo.NameK => null;

        string IBookInfo.SeriesName => null;

        string IBookInfo.SeriesNameK => null;

        string IBookInfo.WriterName => null;

        string IBookInfo.WriterNameK => null;

        string IBookInfo.PublisherName => null;

        string IBookInfo.PublisherNameK => null;

        string IBookInfo.BookClassID => null;

        string IBookInfo.BookDate => null;

        string IBookInfo.ISBN => null;

        string IBookInfo.CCode => null;

        string IBookInfo.Comment => null;

        /// <summary>
        /// The setter discards its value, so reading PageCount after assigning, say, 12 still
        /// yields 0.
        /// </summary>
        ushort IBookInfo.PageCount { get => 0; set { } }

        string IBookInfo.FilePath => null;

        UnmanagedMemoryStream IBookInfo.Thumbnail => null;

        UnmanagedMemoryStream IBookInfo.Spine => null;

        string IBookInfo.TitleWithoutVolumeLabel => null;

        string IBookInfo.VolumeLabel => null;

        string IBookInfo.TitleId => null;

        int IBookInfo.Resolution => 0;

        int IBookInfo.VolumeIndex => 0;

        /// <summary>
        /// Chapters is null rather than empty, so a foreach over it throws NullReferenceException;
        /// callers must check for null first.
        /// </summary>
        IEnumerable<IChapter> IBookBase.Chapters => null;

        bool IBookBase.IsOpenRight => false;

        RentalState IBookBase.RentalStatus => RentalState.None;

        /// <summary>
        /// default(DateTime) equals DateTime.MinValue; ExpireTime below returns the same value.
        /// </summary>
        DateTime IBookBase.RentalFinishDate => default(DateTime);

        bool IBookBase.HasTranslateBalloon => false;

        bool IBookBase.Available => false;

        bool IBookBase.HasKey => false;

        IPage IBookBase.GetPage(int page)
        {
            return null;
        }

        IPage IBookBase.FindPage(Func<IPage, bool> match)
        {
            return null;
        }

        void IBookBase.ChangeFileReference(string originalPath, string nextPath)
        {
            
        }

        /// <summary>
        /// Each read builds a new empty list, so items a caller adds are lost and two reads return
        /// different instances.
        /// </summary>
        List<IFont> IBookBase.FontData => new List<IFont>();

        /// <summary>
        /// Returns an empty string, not null, as FormatExtention and XmdfGetLinkInfoURL_Win also
        /// do, while the IBookInfo strings above are null.
        /// </summary>
        string IBookBase.GetChapterName(int page)
        {
            return "";
        }

        string IBookBase.FormatExtention => "";

        DateTime IBookBase.ExpireTime => default(DateTime);

        bool IBookBase.StartsAtCenterfolds => false;

        bool IBookBase.ChangeNaviPage(bool active)
        {
            return false;
        }

        bool IBookBase.HasNaviDocument => false;

        bool IBookBase.IsNaviDocument => false;

        /// <summary>
        /// Both tag setters drop the value, like PageCount.
        /// </summary>
        int IBookBase.Tag1 { get => 0; set { } }
        int IBookBase.Tag2 { get => 0; set { } }

        IReadOnlyDictionary<EpisodeParamType, string> IBookBase.GetEpisodeParameters()
        {
            return null;
        }

        /// <summary>
        /// Returns null and never invokes pageLoadComplete, so a caller waiting on that callback
        /// gets no signal.
        /// </summary>
        IPage IBook.PageLoad(int pagecnt, Func<IPage, object, IAsyncResult> pageLoadComplete, object data, int pageFlag)
        {
            return null;
        }

        void IBook.PageLoadCommit(int center, int add, IBook alternativeBook, int pageFlag)
        {
            
        }

        object IBook.ExportImage(int page, int pageFlag)
        {
            return null;
        }

        PageState IBook.PageLoadBackground(IPage page, object resource, int pageFlag)
        {
            // Reports PageState.None for any page and resource.
            return PageState.None;
        }

        void IBook.ClearCache(bool all)
        {
            
        }

        bool IBook.UpdateExpireDate(string value)
        {
            // The only bool member that returns true; every other bool in this class returns
            // false.
            return true;
        }

        void IXmdfBook.BookRebuild(XmdfProperty xmdfParam)
        {
            
        }

        bool IXmdfBook.IsColorChange(int page)
        {
            return false;
        }

        /// <summary>
        /// The parameters repeat no defaults here. A call through IXmdfBook still gets percent = 0
        /// and offset = 0 from the interface declaration, and an explicit implementation can only
        /// be called through the interface anyway.
        /// </summary>
        long IXmdfBook.XmdfMovePage(int viewMode, int moveFlag, int percent, ulong offset)
        {
            return 0;
        }

        void IXmdfBook.XmdfSetSinglePageDisplayRegion(int posX, int posY, int width, int height)
        {
            
        }

        void IXmdfBook.XmdfSetRightPageDisplayRegion(int posX, int posY, int width, int height)
        {
            
        }

        void IXmdfBook.XmdfSetLeftPageDisplayRegion(int posX, int posY, int width, int height)
        {
            
        }

        ulong IXmdfBook.XmdfGetLinkInfoOffset_Win(double posX, double posY)
        {
            return 0;
        }

        string IXmdfBook.XmdfGetLinkInfoURL_Win(int posX, int posY)
        {
            return "";
        }

        byte[] IXmdfBook.XmdfGetLinkInfoImage_Win(int posX, int posY)
        {
            return null;
        }

        long IXmdfBook.XmdfGetBookMarkNombre(ulong offset)
        {
            return 0;
        }

        void IXmdfBook.XmdfSetHashiraText(IPage page, int type)
        {
            
        }

        long IXmdfBook.XmdfGetCurrentPagePercent()
        {
            return 0;
        }

        ulong IXmdfBook.XmdfGetCurrentPageOffset()
        {
            return 0;
        }

        int IXmdfBook.XmdfConvertPageToPercent(int page, int viewMode)
        {
            return 0;
        }

        int IXmdfBook.XmdfGetSinglePageNombre()
        {
            return 0;
        }

        int IXmdfBook.XmdfGetRightPageNombre()
        {
            return 0;
        }

        int IXmdfBook.XmdfGetLeftPageNombre()
        {
            return 0;
        }

        int IXmdfBook.XmdfGetXmdfPageCount()
        {
            return 0;
        }

        int IXmdfBook.XmdfConfirmBookMark(ulong offset)
        {
            return 0;
        }

        IPage IXmdfBook.XmdfGetCoverPage()
        {
            return null;
        }

        IPage IXmdfBook.XmdfGetPaddingPage()
        {
            return null;
        }

        void IXmdfBook.XmdfProcessCommand(XmdfProperty xmdfParam)
        {
            
        }

        /// <summary>
        /// C# requires every out parameter to be assigned before the method returns, so errorFlag
        /// is set to 0 even though the list is null.
        /// </summary>
        List<System.Windows.Rect> IXmdfBook.XmdfGetSelectRectangleInfo(double sx, double sy, double ex, double ey, int maginification, out int errorFlag)
        {
            errorFlag = 0;
            return null;
        }

        string IXmdfBook.XmdfGetStringUseLatestSelectRectangle(out int errorFlag)
        {
            errorFlag = 0;
            return null;
        }

        int IXmdfBook.XmdfMakeMarkerUseLatestSelectRectangle(out int aroundMarkerInfo)
        {
            aroundMarkerInfo = 0;
            return 0;
        }

        int IXmdfBook.XmdfPowerOnMarkerUseLatestSelectRectangle(int settingFlag)
        {
            return 0;
        }

        void IXmdfBook.XmdfSetMarkerColor(Color col)
        {
            
        }

        Color IXmdfBook.XmdfGetMarkerColor()
        {
            // default(Color) equals Color.Empty, whose IsEmpty is true; it is not a named colour
            // such as black.
            return default(Color);
        }

        List<MarkInfo> IXmdfBook.XmdfGetMarkerInfoList()
        {
            return null;
        }

        MarkInfo IXmdfBook.XmdfIsCoordinatesInfoMarker(ushort usCoordinatesType, System.Windows.Point pos)
        {
            return null;
        }

        int IXmdfBook.XmdfDeleteMarkerInfo(ushort usRectangleType, System.Windows.Point pMarkerPos)
        {
            return 0;
        }

        int IXmdfBook.XmdfDeleteMarkerInfo(MarkInfo m)
        {
            return 0;
        }

        List<PageMarkInfo> IXmdfBook.XmdfGetCurrentPageMarker(bool fDual)
        {
            return null;
        }

        int IXmdfBook.XmdfStartEditMarker(ushort usCoordinatesType, System.Windows.Point startPos, ushort startMode, out int startFlag)
        {
            startFlag = 0;
            return 0;
        }

        /// <summary>
        /// aroundMarkerInfo comes back 0 here and in XmdfMakeMarkerUseLatestSelectRectangle.
        /// XmdfConst.AroundMarkerInfo has no member with value 0, so a caller casting the result
        /// finds none of those flags set.
        /// </summary>
        int IXmdfBook.XmdfGetEditMarker(ushort usRectangleType, System.Windows.Point nowPos, out int aroundMarkerInfo)
        {
            aroundMarkerInfo = 0;
            return 0;
        }

        int IXmdfBook.XmdfConnectEditMarkerInfo(ushort connectType)
        {
            return 0;
        }

        void IXmdfBook.XmdfEndEditMarker()
        {
                        
        }

        /// <summary>
        /// Both search calls return null and XmdfGetSearchResultEnd does nothing, so no search
        /// state is kept between them.
        /// </summary>
        SearchResult IXmdfBook.XmdfGetSearchResultStart(int startCharIndex, string text)
        {
            return null;
        }

        SearchResult IXmdfBook.XmdfGetSearchResultNext()
        {
            return null;
        }

        void IXmdfBook.XmdfGetSearchResultEnd()
        {
            
        }

        void IXmdfBook.XmdfSetMarkerInfo(List<MarkInfo> markList)
        {
            
        }

        void IXmdfBook.XmdfSwitchCoreEngineToRightPage()
        {
            
        }

        void IXmdfBook.XmdfSwitchCoreEngineToLeftPage()
        {
            
        }

        /// <summary>
        /// Returns null for any SearchResult, including the null that the search methods above
        /// produce.
        /// </summary>
        SelectCharRect IXmdfBook.XmdfGetSearchCharRectangle(SearchResult sr)
        {
            return null;
        }
    }
}
