// Stand-in for the XMDF layout engine (XmdfRenderer.dll): the data types its callers in
// 006 BookViewer (XmdfBook.cs, BookPage2.cs) use, with only the members they use.
// Character indexes and positions are long, offsets ulong.
using System;
using System.Collections.Generic;

namespace XmdfRenderer
{
    public struct CGSize
    {
        public float width, height;
        public CGSize(float w, float h) { width = w; height = h; }
    }

    public struct CGPoint
    {
        public float x, y;
        public CGPoint(float x, float y) { this.x = x; this.y = y; }
    }

    public struct CGRect
    {
        public float x, y, width, height;
        public CGRect(float x, float y, float w, float h) { this.x = x; this.y = y; width = w; height = h; }
    }

    public struct XDCustomMargin
    {
        public uint _left, _top, _right, _bottom;
        public XDCustomMargin(uint l, uint t, uint r, uint b) { _left = l; _top = t; _right = r; _bottom = b; }
    }

    /// <summary>One laid-out page; getTotalPage adds one per page.</summary>
    public class PageInfo { }

    /// <summary>A heading: its title, the page it falls on and its character index.</summary>
    public class XDIndexInfo { public string title_; public int index_; public ulong offsetVal_; }

    public class XDBookInfo { public bool forceBinding_; public int initialBinding_; }

    public class XDPageCompulsionInfo { public bool baselineEnabelChage, bgColorEnableChange, textColorEnableChange; }

    /// <summary>Filled in by Renderer.initWithReader: code_ 0 is success.</summary>
    public class XDError { public int code_; }

    public class XDTapResult { public int imageSize_; public byte[] imageBuff_; public string url_; public ulong offsetVal_; }

    /// <summary>A marker over the characters startPos up to (not including) endPos; color is ARGB.</summary>
    public class MarkInfo
    {
        public long uniqueKey, startPos, endPos;
        public int color;
        public string comment;
        public DateTime inputDate;
        public ulong offsetVal_;
    }

    /// <summary>A hit over the characters hitCharIndex up to (not including) hitEndCharIndex.</summary>
    public class SearchResult
    {
        public long hitCharIndex, hitEndCharIndex;
        public string hitString, hitBeforeString, hitAfterString;
    }

    public class SelectCharRect { public List<int> mPageIndexList; public List<CGRect> mSelectRectList; }

    public class pageMarkInfo { public MarkInfo mark; public List<CGRect> _markRectList; }
}
