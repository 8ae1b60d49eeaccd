using System;
using System.Collections.Generic;
using System.Drawing;

namespace BookFramework
{
    /// <summary>
    /// Per-book view and build settings for an XMDF book, plus a command channel: XmdfProcessCommand
    /// answers the Command through Tag1–Tag3 (numbers as text) and resets Command to Default.
    /// </summary>
    public class XmdfProperty
    {
        public enum CommandTag
        {
            Default,
            GetPage,
            GetOffset,
            GetPageAddendum,
            GetAddendumPage,
            GetDefaultPage,
            GetCustomPage,
            GetLargeImageSize
        }

        public enum XmdfPageType
        {
            Package
        }

        public CommandTag Command { get; set; }
        public string Tag1 { get; set; }
        public string Tag2 { get; set; }
        public string Tag3 { get; set; }
        public XmdfPageType XmdfOpenPageType { get; set; }
        /// <summary>
        /// 0 opens to the right.
        /// </summary>
        public int Bind { get; set; }
        public int InitialBinding { get; set; }
        public bool ForceBinding { get; set; }
        public bool CauseFirstRendering { get; set; }
        /// <summary>
        /// 0 is a two-page spread.
        /// </summary>
        public int PlaceStyle { get; set; }
        public bool LinkJumpFlag { get; set; }
        public System.Windows.Size ViewSize { get; set; }
        public int CurrentPageCount { get; set; }
        public bool Hashira { get; set; }
        public bool PageNum { get; set; }
        public Color BackgroundColor { get; set; }
        public Color TextColor { get; set; }
        public Color MarkerColor { get; set; }
        public bool IsSkipBuild { get; set; }
        public bool CancelPageLoad { get; set; }
        public float FontScale { get; set; }
        public int CharPitchRate { get; set; }
        public int LinePitchRate { get; set; }
        /// <summary>
        /// Left and Top are the left and top margins; Width and Height carry the right and bottom margins.
        /// </summary>
        public Rectangle Margin { get; set; }
    }

    /// <summary>
    /// A user highlight marker (at most XmdfConst.MarkerLimit).
    /// </summary>
    public class MarkInfo
    {
        public long UniqueKey { get; set; }
        public long StartPos { get; set; }
        public long EndPos { get; set; }
        public int Color { get; set; }
        public string Comment { get; set; }
        public DateTime InputDate { get; set; }
        public ulong OffsetVal { get; set; }
    }

    /// <summary>
    /// A marker on the current page (or on either page of a spread) with its rectangles.
    /// </summary>
    public class PageMarkInfo
    {
        public MarkInfo Mark { get; set; }
        public List<System.Windows.Rect> MarkRectList { get; set; }
        public bool InLeftPage { get; set; }
    }

    /// <summary>
    /// One full-text search hit with the text before and after it.
    /// </summary>
    public class SearchResult
    {
        public long HitCharIndex { get; set; }
        public long HitEndCharIndex { get; set; }
        public string HitString { get; set; }
        public string HitBeforeString { get; set; }
        public string HitAfterString { get; set; }
    }

    /// <summary>
    /// The on-screen rectangles and page indexes of a search hit.
    /// </summary>
    public class SelectCharRect
    {
        public List<Rectangle> SelectRectList { get; set; }
        public List<int> PageIndexList { get; set; }
    }
}
