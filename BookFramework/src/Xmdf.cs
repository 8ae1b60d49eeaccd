/*
 * IXmdfBook extends IBook with the Xmdf-prefixed operations for page movement and percentages,
 * single, right and left display regions, links, bookmarks, text selection, markers and full-text
 * search. XmdfConst holds the marker limit constant and the enums for result codes,
 * neighbouring-marker flags, marker setting modes and coordinate magnification.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Windows;
using System;

namespace BookFramework
{
    public interface IXmdfBook : IBook
    {
        void BookRebuild(XmdfProperty xmdfParam);
        
        bool IsColorChange(int page);

        long XmdfMovePage(int viewMode, int moveFlag, int percent = 0, ulong offset = 0);

        void XmdfSetSinglePageDisplayRegion(int posX, int posY, int width, int height);

        void XmdfSetRightPageDisplayRegion(int posX, int posY, int width, int height);

        void XmdfSetLeftPageDisplayRegion(int posX, int posY, int width, int height);

        ulong XmdfGetLinkInfoOffset_Win(double posX, double posY);

        string XmdfGetLinkInfoURL_Win(int posX, int posY);

        byte[] XmdfGetLinkInfoImage_Win(int posX, int posY);

        long XmdfGetBookMarkNombre(ulong offset);

        void XmdfSetHashiraText(IPage page, int type);

        long XmdfGetCurrentPagePercent();

        ulong XmdfGetCurrentPageOffset();

        int XmdfConvertPageToPercent(int page, int viewMode);

        int XmdfGetSinglePageNombre();

        int XmdfGetRightPageNombre();

        int XmdfGetLeftPageNombre();

        int XmdfGetXmdfPageCount();

        int XmdfConfirmBookMark(ulong offset);

        IPage XmdfGetCoverPage();

        IPage XmdfGetPaddingPage();

        void XmdfProcessCommand(XmdfProperty xmdfParam);

        // 画像Mapの収得
        List<Rect> XmdfGetSelectRectangleInfo(double sx, double sy, double ex, double ey, int maginification, out int errorFlag);

        // 最後に XmdfGetSelectRectangleInfo() で収得したデータをUnicodeの文字列として収得
        string XmdfGetStringUseLatestSelectRectangle(out int errorFlag);

        int XmdfMakeMarkerUseLatestSelectRectangle(out int aroundMarkerInfo);

        int XmdfPowerOnMarkerUseLatestSelectRectangle(int settingFlag);

        void XmdfSetMarkerColor(Color col);

        Color XmdfGetMarkerColor();

        List<MarkInfo> XmdfGetMarkerInfoList();

        /// <summary>
        /// Point is written as System.Windows.Point because both System.Drawing and System.Windows
        /// are imported and each defines a Point; Rect and Color are unambiguous.
        /// </summary>
        MarkInfo XmdfIsCoordinatesInfoMarker(ushort usCoordinatesType, System.Windows.Point pos);

        int XmdfDeleteMarkerInfo(ushort usRectangleType, System.Windows.Point pMarkerPos);

        /// <summary>
        /// This overload removes a marker by its MarkInfo rather than by coordinate type and
        /// position.
        /// </summary>
        int XmdfDeleteMarkerInfo(MarkInfo m);

        List<PageMarkInfo> XmdfGetCurrentPageMarker(bool fDual);

        int XmdfStartEditMarker(ushort usCoordinatesType, System.Windows.Point startPos, ushort startMode, out int startFlag);

        int XmdfGetEditMarker(ushort usRectangleType, System.Windows.Point nowPos, out int aroundMarkerInfo);

        int XmdfConnectEditMarkerInfo(ushort connectType);

        void XmdfEndEditMarker();

        // 全文検索 最初の一回
        SearchResult XmdfGetSearchResultStart(int startCharIndex, string text);

        // 全文検索 二回目以降
        SearchResult XmdfGetSearchResultNext();

        void XmdfGetSearchResultEnd();

        void XmdfSetMarkerInfo(List<MarkInfo> markList);

        void XmdfSwitchCoreEngineToRightPage();

        void XmdfSwitchCoreEngineToLeftPage();

        SelectCharRect XmdfGetSearchCharRectangle(SearchResult sr);

    }

    public static class XmdfConst
    {
        /// <summary>
        /// As a const, this value is copied into each calling assembly when that assembly compiles,
        /// so changing it requires those callers to be rebuilt.
        /// </summary>
        public const int MarkerLimit = 300;

        /// <summary>
        /// Success is 0 and every failure is negative; the values skip from -4 to -9.
        /// </summary>
        public enum Error : int {
            Success = 0,
            Failure = -1,
            IllegalArgument = -2,
            MallocError = -3,
            OutOfRegion = -4,
            MismatchPagingMode = -9
        }
        /// <summary>
        /// Each member is a single bit, so values combine; for example, BeforeDuplication |
        /// AfterConnectMarker is 0x2 | 0x10 = 0x12. There is no zero member.
        /// </summary>
        [Flags]
        public enum AroundMarkerInfo : int
        {
            Independent = 0x0001,
            BeforeDuplication = 0x0002,
            AfterDuplication = 0x0004,
            BeforeConnectMarker = 0x0008,
            AfterConnectMarker = 0x0010,
            Empty = 0x0020,
            OverFlow = 0x0040
        }
        /// <summary>
        /// This enum is not marked Flags, yet ConnectMarkerBoth equals ConnectMarkerBefore |
        /// ConnectMarkerAfter (1 | 2 = 3), DivideOverlapMarker and MergeOverlapMaeker are the
        /// separate bits 4 and 8, and AutoSelect is -1, which has all bits set in two's complement.
        /// </summary>
        public enum SettingFlag : int
        {
            NotConnect = 0,	
            ConnectMarkerBefore = 1,	
            ConnectMarkerAfter = 2,	
            ConnectMarkerBoth = 3,	
            DivideOverlapMarker = 4,	
            MergeOverlapMaeker = 8,	
            AutoSelect = (-1) ,	
        }    
        /// <summary>
        /// Values run 1 to 3 with no zero member, so default(CoordinatesMaginification) is the
        /// unnamed value 0.
        /// </summary>
        public enum CoordinatesMaginification : int
        { 
            Normal = 1,
            Retina = 2,
            IPhone6 = 3
        }
    }
}
