// Stand-in for the XMDF layout engine (XmdfRenderer.dll, shown as "SharpLibrary"): a renderer that is not rebuilt, so
// a plain stand-in with the members XmdfBook and BookPage2 call; nothing of the XMDF format is decoded.
// - initWithReader reads the book, a stand-in .ebix container (stubs/LorneRiaNative/EbixEngine.cs), only under the
//   .ebix engine's key rule (ContainerFile.CheckKey: this book's key, not expired); then it takes the UTF-8 text after
//   the last line "XMDFTEXT", else the whole file; code_ -1 when it cannot be read or has no valid key. Lines that
//   begin with "# " are headings.
// - setPageSize cuts the text into pages of a grid of cells, 16 px x fontScale (x char/line pitch percent), inside the
//   page less its margins: one character per cell, row by row. Character index = index in the text; page index from 0,
//   nombre from 1. Page images are PNG bytes of that grid (background, markers, text), drawn with System.Drawing.
// - viewMode 0 shows one page, 1 a spread of two (bind 0: the earlier page on the right). moveFlag: 0 first, 1 next,
//   2 previous, 3 last, 4 to percent, 9 to the page of character `offset`; -1 when it cannot move there.
// - Hit tests take points on the current core page (switchCoreEngine*), less its display region's origin.
// - Markers live in memory; search is ordinal; a word under the point starting http://, https:// or mailto: is a link.
// Error codes: 0 success, -1 failure, -4 out of region (BookFramework.XmdfConst.Error).
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

namespace XmdfRenderer
{
    public unsafe class Renderer
    {
        private static IntPtr version;
        private string text = "";
        private readonly List<KeyValuePair<long, string>> headings = new List<KeyValuePair<long, string>>();
        private int cols = 1, rows = 1, bind, viewMode, current, coreView;
        private float cellW = 16f, cellH = 16f, fontScale = 1f;
        private ushort charPitch = 100, linePitch = 100;
        private CGSize pageSize;
        private XDCustomMargin margin;
        private Color textColor = Color.Black, backColor = Color.White, markerColor = Color.Yellow;
        private string backImage = "";
        private PrivateFontCollection userFonts = new PrivateFontCollection();
        private readonly List<IntPtr> fontBuffers = new List<IntPtr>();
        private readonly Rectangle[] regions = new Rectangle[3];
        private readonly byte[][] images = new byte[3][];
        private IntPtr hashira;
        private List<MarkInfo> markers = new List<MarkInfo>();
        private long selStart = -1, selEnd = -1;
        private MarkInfo editing;
        private bool editStart;
        private string searchText;
        private long searchFrom;

        public static void initAll2()
        {
            if (version == IntPtr.Zero) version = Marshal.StringToHGlobalAnsi("XmdfRenderer stand-in " + typeof(Renderer).Assembly.GetName().Version);
        }

        public static sbyte* getXMDFLibVersion()
        {
            initAll2();
            return (sbyte*)version;
        }

        public void initWithReader(string path, XDError err)
        {
            try
            {
                var book = new KeyedBook(path);
                try { book.CheckKey(book.Id); }
                finally { book.Detach(); }
                string all = File.ReadAllText(path, Encoding.UTF8);
                int tag = all.LastIndexOf("XMDFTEXT\n", StringComparison.Ordinal);
                text = all.Substring(tag < 0 ? 0 : tag + 9);
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is ArgumentException)
            {
                err.code_ = -1;
                return;
            }
            err.code_ = 0;
            headings.Clear();
            for (int pos = 0, end; pos < text.Length; pos = end + 1)
            {
                end = text.IndexOf('\n', pos);
                if (end < 0) end = text.Length;
                if (string.CompareOrdinal(text, pos, "# ", 0, 2) == 0) headings.Add(new KeyValuePair<long, string>(pos, text.Substring(pos + 2, end - pos - 2).Trim()));
            }
            Layout();
        }

        /// <summary>The .ebix container's key slot and ID (the first str after the info block's 5364-byte BOOK_INFO_EX).</summary>
        private sealed class KeyedBook : BookContainerStandIn.ContainerFile
        {
            internal KeyedBook(string path) : base(path) { keyOffset = At(16); }

            protected override Exception Refuse(string message, bool hasKey) => new IOException(message);

            internal string Id => Encoding.Unicode.GetString(Read(At(100) + 5374, 2 * BitConverter.ToUInt16(Read(At(100) + 5372, 2), 0)));
        }

        public void close()
        {
            Marshal.FreeHGlobal(hashira);
            hashira = IntPtr.Zero;
            userFonts.Dispose();
            userFonts = new PrivateFontCollection();
            fontBuffers.ForEach(Marshal.FreeHGlobal);
            fontBuffers.Clear();
            text = "";
            headings.Clear();
            markers.Clear();
            Layout();
        }

        public List<XDIndexInfo> getIndexList() => headings.Select(h => new XDIndexInfo { title_ = h.Value, index_ = PageOf(h.Key), offsetVal_ = (ulong)h.Key }).ToList();

        // The text runs left to right, so the book binds on the left (1) and nothing forces it.
        public XDBookInfo getBookInfo() => new XDBookInfo { forceBinding_ = false, initialBinding_ = 1 };

        public object getDisplayBookInfo() => getBookInfo();

        // A font given as an empty buffer (a blank placeholder) adds nothing; text is then drawn with a serif font of the system.
        public void setUserFontFromBuffer(string mincho, byte* minchoData, int minchoLength, string gothic, byte* gothicData, int gothicLength)
        {
            foreach (var font in new[] { Tuple.Create((IntPtr)minchoData, minchoLength), Tuple.Create((IntPtr)gothicData, gothicLength) }.Where(f => f.Item2 > 0))
            {
                IntPtr copy = Marshal.AllocHGlobal(font.Item2);
                Buffer.MemoryCopy((void*)font.Item1, (void*)copy, font.Item2, font.Item2);
                fontBuffers.Add(copy);
                userFonts.AddMemoryFont(copy, font.Item2);
            }
        }

        public void setFontScale(float scale) { fontScale = scale; }
        public void setTextColor(Color color) { textColor = color; }
        public void setMarkerColor(Color color) { markerColor = color; }
        public void setBackGroundColor(Color color) { backColor = color; }
        public void setBackGroundImage(string path) { backImage = path ?? ""; }
        public void setCharPitchRate(ushort rate) { charPitch = rate == 0 ? (ushort)100 : rate; }
        public void setLinePitchRate(ushort rate) { linePitch = rate == 0 ? (ushort)100 : rate; }

        public void getMarkerColor(byte* a, byte* r, byte* g, byte* b) { *a = markerColor.A; *r = markerColor.R; *g = markerColor.G; *b = markerColor.B; }

        /// <summary>Lays the text out again; resultCode is 1 when the page less its margins cannot hold one cell.</summary>
        public void setPageSize(CGSize size, string mincho, string gothic, float scale, int bind, int reserved, XDCustomMargin margin, ref uint resultCode, int reserved2)
        {
            pageSize = size;
            fontScale = scale;
            this.bind = bind;
            this.margin = margin;
            Layout();
            resultCode = size.width - margin._left - margin._right < cellW || size.height - margin._top - margin._bottom < cellH ? 1U : 0U;
        }

        private void Layout()
        {
            cellW = 16f * fontScale * charPitch / 100f;
            cellH = 16f * fontScale * linePitch / 100f;
            cols = Math.Max(1, (int)((pageSize.width - margin._left - margin._right) / cellW));
            rows = Math.Max(1, (int)((pageSize.height - margin._top - margin._bottom) / cellH));
            current = Math.Min(current, PageCount - 1);
            selStart = selEnd = -1;
        }

        private int PerPage => cols * rows;
        private int PageCount => Math.Max(1, (text.Length + PerPage - 1) / PerPage);
        private long PageStart(int page) => (long)page * PerPage;
        private long PageEnd(int page) => Math.Min(text.Length, PageStart(page + 1));
        private int PageOf(long index) => (int)Math.Min(Math.Max(0, index) / PerPage, PageCount - 1);

        // View 0 single, 1 right, 2 left.
        private int ViewPage(int view) => view == 0 || (view == 1) == (bind == 0) ? current : current + 1;

        private int CorePage => ViewPage(coreView);

        private CGRect CellRect(long i, Point origin)
        {
            long cell = i % PerPage;
            return new CGRect(origin.X + margin._left + cell % cols * cellW, origin.Y + margin._top + cell / cols * cellH, cellW, cellH);
        }

        /// <summary>The character under a point of the core page, or -1.</summary>
        private long CharAt(float x, float y)
        {
            int col = (int)Math.Floor((x - regions[coreView].X - margin._left) / cellW);
            int row = (int)Math.Floor((y - regions[coreView].Y - margin._top) / cellH);
            long i = PageStart(CorePage) + row * cols + col;
            return col < 0 || col >= cols || row < 0 || row >= rows || i >= PageEnd(CorePage) ? -1 : i;
        }

        /// <summary>Rectangles, one per row, of the characters from..to (exclusive) on a page.</summary>
        private List<CGRect> Rects(long from, long to, int page, Point origin)
        {
            List<CGRect> list = new List<CGRect>();
            for (long row = PageStart(page); page >= 0 && row < PageEnd(page); row += cols)
            {
                long s = Math.Max(from, row), e = Math.Min(to, Math.Min(row + cols, PageEnd(page)));
                if (s >= e) continue;
                CGRect r = CellRect(s, origin);
                r.width = (e - s) * cellW;
                list.Add(r);
            }
            return list;
        }

        private List<CGRect> Rects(long from, long to, int page) => Rects(from, to, page, regions[coreView].Location);

        public void getTotalPage(List<PageInfo> list)
        {
            list.Clear();
            list.AddRange(Enumerable.Range(0, PageCount).Select(i => new PageInfo()));
        }

        // Plain text has no fixed-layout pages: every page lets colours and the baseline change.
        public XDPageCompulsionInfo getPageCompulsionInfo(int page)
        {
            if (page < 0 || page >= PageCount) return null;
            return new XDPageCompulsionInfo { baselineEnabelChage = true, bgColorEnableChange = true, textColorEnableChange = true };
        }

        public void ebiwrap_switchCoreEngineFirstPage() { coreView = viewMode == 0 ? 0 : bind == 0 ? 1 : 2; }
        public void ebiwrap_switchCoreEngineToRightPage() { coreView = 1; }
        public void ebiwrap_switchCoreEngineToLeftPage() { coreView = 2; }

        public long ebiwrap_movePage(int viewMode, int moveFlag, int percent, ulong offset)
        {
            this.viewMode = viewMode;
            int step = viewMode == 0 ? 1 : 2;
            int last = (PageCount - 1) / step * step;
            current = current / step * step;
            int target;
            switch (moveFlag)
            {
                case 0: target = 0; break;
                case 1: target = current + step; break;
                case 2: target = current - step; break;
                case 3: target = last; break;
                case 4: target = (int)((long)percent * (PageCount - 1) / 100) / step * step; break;
                case 9: target = PageOf((long)Math.Min(offset, (ulong)text.Length)) / step * step; break;
                default: return -1;
            }
            if (target < 0 || target > last) return -1;
            current = target;
            return current + 1;
        }

        public int ebiwrap_getSinglePageNombreMax() => PageCount;
        public int ebiwrap_getLeftPageNombreMax() => PageCount;
        public int ebiwrap_getSinglePageNombre() => Nombre(0);
        public int ebiwrap_getRightPageNombre() => Nombre(1);
        public int ebiwrap_getLeftPageNombre() => Nombre(2);

        // 0 when the view shows no page (the empty side of a last spread).
        private int Nombre(int view) => ViewPage(view) < PageCount ? ViewPage(view) + 1 : 0;

        public int getPageIndexAtCharactorIndex(long index) => PageOf(index);

        public long getCharactorIndexAtPageIndex(int page) => page >= 0 && page < PageCount ? PageStart(page) : -1;

        public bool isNombreDrawable(int line) => line >= 0 && line < PageCount;

        public int ebiwrap_getSinglePageImageSize() => ImageSize(0);
        public int ebiwrap_getRightPageImageSize() => ImageSize(1);
        public int ebiwrap_getLeftPageImageSize() => ImageSize(2);
        public void ebiwrap_getSinglePageImage(byte* dst, int size) => CopyImage(0, dst, size);
        public void ebiwrap_getRightPageImage(byte* dst, int size) => CopyImage(1, dst, size);
        public void ebiwrap_getLeftPageImage(byte* dst, int size) => CopyImage(2, dst, size);

        /// <summary>Renders the view's page; -1 when there is no page there or no page size yet. The get call copies it.</summary>
        private int ImageSize(int view)
        {
            int page = ViewPage(view);
            images[view] = page < PageCount && pageSize.width >= 1f && pageSize.height >= 1f ? Render(page) : null;
            return images[view] == null ? -1 : images[view].Length;
        }

        private void CopyImage(int view, byte* dst, int size) => Marshal.Copy(images[view], 0, (IntPtr)dst, Math.Min(size, images[view].Length));

        private byte[] Render(int page)
        {
            FontFamily family = userFonts.Families.Length > 0 ? userFonts.Families[0] : FontFamily.GenericSerif;
            using (Bitmap bitmap = new Bitmap((int)pageSize.width, (int)pageSize.height))
            using (Graphics g = Graphics.FromImage(bitmap))
            using (Font font = new Font(family, Math.Min(cellW, cellH) * 0.8f, GraphicsUnit.Pixel))
            using (SolidBrush brush = new SolidBrush(textColor))
            using (MemoryStream stream = new MemoryStream())
            {
                g.Clear(backColor);
                if (backImage.Length > 0)
                {
                    using (Image image = Image.FromFile(backImage)) g.DrawImage(image, 0, 0, bitmap.Width, bitmap.Height);
                }
                foreach (MarkInfo mark in markers)
                {
                    using (SolidBrush markBrush = new SolidBrush(Color.FromArgb(mark.color)))
                    {
                        foreach (CGRect r in Rects(mark.startPos, mark.endPos, page, Point.Empty)) g.FillRectangle(markBrush, r.x, r.y, r.width, r.height);
                    }
                }
                for (long i = PageStart(page); i < PageEnd(page); i++)
                {
                    CGRect r = CellRect(i, Point.Empty);
                    if (!char.IsControl(text[(int)i])) g.DrawString(text[(int)i].ToString(), font, brush, r.x, r.y);
                }
                bitmap.Save(stream, ImageFormat.Png);
                return stream.ToArray();
            }
        }

        public void ebiwrap_setSinglePageDisplayRegion(int x, int y, int w, int h) { regions[0] = new Rectangle(x, y, w, h); }
        public void ebiwrap_setRightPageDisplayRegion(int x, int y, int w, int h) { regions[1] = new Rectangle(x, y, w, h); }
        public void ebiwrap_setLeftPageDisplayRegion(int x, int y, int w, int h) { regions[2] = new Rectangle(x, y, w, h); }

        /// <summary>The URL of the word under the point (linkType 1), or null (linkType 0).</summary>
        public XDTapResult ebiwrap_getLinkInfo_Win(int x, int y, int reserved, int* linkType)
        {
            *linkType = 0;
            long i = CharAt(x, y);
            if (i < 0 || char.IsWhiteSpace(text[(int)i])) return null;
            int s = (int)i, e = (int)i;
            while (s > 0 && !char.IsWhiteSpace(text[s - 1])) s--;
            while (e < text.Length && !char.IsWhiteSpace(text[e])) e++;
            string word = text.Substring(s, e - s);
            if (!word.StartsWith("http://") && !word.StartsWith("https://") && !word.StartsWith("mailto:")) return null;
            *linkType = 1;
            return new XDTapResult { url_ = word };
        }

        public long ebiwrap_getBookMarkNombre(ulong offset) => offset <= (ulong)text.Length ? PageOf((long)offset) + 1 : -1;

        public int ebiwrap_confirmBookMark(long offset) => offset >= 0 && offset <= text.Length ? 0 : -1;

        public long ebiwrap_getCurrentPagePercent() => (long)current * 100 / PageCount;

        public char* ebiwrap_getSinglePageHashira() => Hashira(0);
        public char* ebiwrap_getRightPageHashira() => Hashira(1);
        public char* ebiwrap_getLeftPageHashira() => Hashira(2);

        // The running head: the last heading up to the page's end.
        private char* Hashira(int view)
        {
            long end = ViewPage(view) < PageCount ? PageEnd(ViewPage(view)) : 0;
            Marshal.FreeHGlobal(hashira);
            hashira = Marshal.StringToHGlobalUni(headings.LastOrDefault(h => h.Key < end).Value ?? "");
            return (char*)hashira;
        }

        /// <summary>Selects the characters from the one under the start point to the one under the end point.</summary>
        public List<CGRect> ebiwrap_getSelectRectangleInfo_Win(int sx, int sy, int ex, int ey, int mag, int* err)
        {
            long a = CharAt(sx / (float)mag, sy / (float)mag), b = CharAt(ex / (float)mag, ey / (float)mag);
            *err = a < 0 || b < 0 ? -4 : 0;
            selStart = *err == 0 ? Math.Min(a, b) : -1;
            selEnd = *err == 0 ? Math.Max(a, b) + 1 : -1;
            if (*err != 0) return null;
            return Rects(selStart, selEnd, CorePage).Select(r => new CGRect(r.x * mag, r.y * mag, r.width * mag, r.height * mag)).ToList();
        }

        public string ebiwrap_getStringUseLatestSelectRectangle_Win(int* err)
        {
            *err = selStart < 0 ? -1 : 0;
            return selStart < 0 ? null : text.Substring((int)selStart, (int)(selEnd - selStart));
        }

        /// <summary>
        /// Marks the selection when it overlaps no marker (around = Independent; OverFlow at 300 markers). Otherwise it
        /// marks nothing and reports the overlap (BeforeDuplication, AfterDuplication or both) for
        /// powerOnMarkerUseLatestSelectRectangle to settle.
        /// </summary>
        public int ebiwrap_makeMarkerUseLatestSelectRectangle(ushort* around)
        {
            *around = 0;
            if (selStart < 0) return -1;
            List<MarkInfo> over = Overlapping(selStart, selEnd, null);
            int flags = (over.Any(m => m.startPos < selStart) ? 2 : 0) | (over.Any(m => m.endPos > selEnd) ? 4 : 0);
            *around = (ushort)(over.Count > 0 ? (flags == 0 ? 6 : flags) : markers.Count >= 300 ? 0x40 : 1);
            if (*around == 1) AddMarker(selStart, selEnd);
            return *around == 0x40 ? -1 : 0;
        }

        /// <summary>Marks the selection: setting 0 beside the overlapped markers, any other merged with them into one.</summary>
        public int ebiwrap_powerOnMarkerUseLatestSelectRectangle(ushort setting)
        {
            if (selStart < 0 || setting == 0 && markers.Count >= 300) return -1;
            MarkInfo mark = AddMarker(selStart, selEnd);
            if (setting != 0) Merge(mark);
            return 0;
        }

        private List<MarkInfo> Overlapping(long s, long e, MarkInfo except) => markers.Where(m => m != except && m.startPos < e && s < m.endPos).ToList();

        /// <summary>Takes the markers that overlap this one into it.</summary>
        private void Merge(MarkInfo mark)
        {
            foreach (MarkInfo m in Overlapping(mark.startPos, mark.endPos, mark))
            {
                markers.Remove(m);
                mark.startPos = Math.Min(mark.startPos, m.startPos);
                mark.endPos = Math.Max(mark.endPos, m.endPos);
            }
            mark.offsetVal_ = (ulong)mark.startPos;
        }

        private MarkInfo AddMarker(long s, long e)
        {
            long key = markers.Count == 0 ? 1 : markers.Max(m => m.uniqueKey) + 1;
            MarkInfo mark = new MarkInfo { uniqueKey = key, startPos = s, endPos = e, color = markerColor.ToArgb(), comment = "", inputDate = DateTime.Now, offsetVal_ = (ulong)s };
            markers.Add(mark);
            return mark;
        }

        private MarkInfo MarkerAt(long i) => i < 0 ? null : markers.FirstOrDefault(m => m.startPos <= i && i < m.endPos);

        public List<MarkInfo> GetMarkerInfoList(int max) => markers.Take(max).ToList();

        public void SetMarkerInfoList(List<MarkInfo> list) { markers = new List<MarkInfo>(list); }

        /// <summary>The marker under the point, or null; count is the number of markers there.</summary>
        public MarkInfo isCoordinatesInfoMarker(ushort type, CGPoint point, ulong* count)
        {
            long i = CharAt(point.x, point.y);
            *count = (ulong)markers.Count(m => m.startPos <= i && i < m.endPos);
            return MarkerAt(i);
        }

        public int deleteMarkerInfo(ushort type, CGPoint point) => markers.Remove(MarkerAt(CharAt(point.x, point.y))) ? 0 : -1;

        public int deleteMarkerInfo2(MarkInfo mark) => markers.RemoveAll(m => m.uniqueKey == mark.uniqueKey) > 0 ? 0 : -1;

        /// <summary>The markers on the core page (+ index) with their rectangles, or null when it has none.</summary>
        public List<pageMarkInfo> getMarkerListPageMetaAtPageIndex(int index)
        {
            List<pageMarkInfo> list = markers.Select(m => new pageMarkInfo { mark = m, _markRectList = Rects(m.startPos, m.endPos, CorePage + index) }).Where(p => p._markRectList.Count > 0).ToList();
            return list.Count > 0 ? list : null;
        }

        /// <summary>Starts moving the nearer end of the marker under the point (flag 1 start, 2 end).</summary>
        public int startEditMarker(ushort type, CGPoint point, ushort mode, ushort* flag)
        {
            long i = CharAt(point.x, point.y);
            editing = MarkerAt(i);
            *flag = 0;
            if (editing == null) return -1;
            editStart = i - editing.startPos < editing.endPos - 1 - i;
            *flag = (ushort)(editStart ? 1 : 2);
            return 0;
        }

        public int getEditMarker(ushort type, CGPoint point, ushort* around)
        {
            long i = CharAt(point.x, point.y);
            *around = 0;
            if (editing == null || i < 0) return -1;
            if (editStart) editing.startPos = Math.Min(i, editing.endPos - 1);
            else editing.endPos = Math.Max(i + 1, editing.startPos + 1);
            editing.offsetVal_ = (ulong)editing.startPos;
            *around = (ushort)(Overlapping(editing.startPos, editing.endPos, editing).Count == 0 ? 1 : editStart ? 2 : 4);
            return 0;
        }

        /// <summary>connectType 0 leaves overlapped markers as they are; any other value merges them into the edited one.</summary>
        public int connectEditMarkerInfo(ushort connectType)
        {
            if (editing == null) return -1;
            if (connectType != 0) Merge(editing);
            return 0;
        }

        public void endEditMarker() { editing = null; }

        public SearchResult getSearchResultStart(int startCharIndex, string word)
        {
            searchText = word;
            searchFrom = Math.Max(0, startCharIndex);
            return getSearchResultNext();
        }

        /// <summary>The next hit after the last one, with up to 10 characters around it; null when none is left.</summary>
        public SearchResult getSearchResultNext()
        {
            int hit = string.IsNullOrEmpty(searchText) || searchFrom > text.Length ? -1 : text.IndexOf(searchText, (int)searchFrom, StringComparison.Ordinal);
            if (hit < 0) return null;
            searchFrom = hit + 1;
            int end = hit + searchText.Length, before = Math.Max(0, hit - 10);
            return new SearchResult { hitCharIndex = hit, hitEndCharIndex = end, hitString = searchText, hitBeforeString = text.Substring(before, hit - before), hitAfterString = text.Substring(end, Math.Min(10, text.Length - end)) };
        }

        public void getSearchResultEnd() { searchText = null; }

        public SelectCharRect getSearchCharRectangle(SearchResult result)
        {
            int first = PageOf(result.hitCharIndex), last = PageOf(Math.Max(result.hitCharIndex, result.hitEndCharIndex - 1));
            List<int> pages = Enumerable.Range(first, last - first + 1).ToList();
            return new SelectCharRect { mPageIndexList = pages, mSelectRectList = pages.SelectMany(p => Rects(result.hitCharIndex, result.hitEndCharIndex, p)).ToList() };
        }
    }
}
