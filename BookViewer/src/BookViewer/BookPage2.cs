/*
 * Represents one rendered book page: it holds the decoded page image stream with its size, pixel
 * format and palette, answers hit tests for links, and can stamp a page number and a header text
 * onto the image with GDI. LoadImage is the entry point for a new image: it reads the image
 * properties and takes the top-left pixel as the outline color. When a stamp is enabled, it then
 * calls DrawPageStamp and replaces the stream with a re-encoded BMP. JumpDetect uses the regions
 * set by BuildHitRegions for non-Epub pages and asks the renderer for link info on Epub pages. The
 * renderer and XmdfProperty must be set before drawing or Epub hit tests, and a static lock guards
 * the image stream.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using BookFramework;
using LorneRia;
using XmdfRenderer;
using BitmapPalette = System.Windows.Media.Imaging.BitmapPalette;
using ImageFormat = System.Drawing.Imaging.ImageFormat;
using PixelFormat = System.Windows.Media.PixelFormat;
using Rect = System.Windows.Rect;
using Size = System.Windows.Size;

namespace BookViewer
{
    internal class BookPage2 : IPage
    {
        /// <summary>
        /// Negative results of JumpDetect for Epub pages: an external or other-document link, a
        /// tapped image whose data can then be read with GetClickImage, and an image under a hover
        /// pointer or one tapped without data.
        /// </summary>
        private const int RetJumpOtheDocument = -1;
        private const int RetGetImage = -2;
        private const int RetGetHoverImage = -3;

        public ushort PagePresentNumber { get; set; }
        public Size Size { get; private set; }
        public PageState State { get; set; }

        /// <summary>
        /// Reads and writes go through the static LockObject; the setter disposes the stream it
        /// replaces, so a stream assigned here is owned by the page from then on.
        /// </summary>
        public UnmanagedMemoryStream Image
        {
            get
            {
                lock (LockObject)
                {
                    return m_image;
                }
            }
            set
            {
                lock (LockObject)
                {
                    if (m_image != null)
                        m_image.Dispose();
                    m_image = value;
                }
            }
        }
        private UnmanagedMemoryStream m_image;

        public PixelFormat PixelFormat { get; private set; }

        public Tuple<Int32[], Int32, Int32> ColorPalette { get; set; }

        public Int32 Page { get; private set; }
        public Int32 PageNumber { get; private set; }
        public IList<IPageLayer> PageLayer { get; set; }

        public int Element { get; set; }

        /// <summary>
        /// Releases the image stream and every layer; each layer must implement IDisposable or the
        /// cast throws. Afterwards both properties are null, so a second call finds nothing to
        /// release.
        /// </summary>
        public void Purge()
        {
            if (Image != null)
            {
                Image.Dispose();
                Image = null;
            }
            if (PageLayer != null)
                foreach (var layer in PageLayer)
                    ((IDisposable)layer).Dispose();
            PageLayer = null;
        }

        /// <summary>
        /// ページをジャンプ出来るか判定する
        /// </summary>
        /// <param name="mouse">ポイント</param>
        /// <param name="hover">ポイントしているか</param>
        /// <returns>負の値は本文外とコール。正の値はフラグの位置。</returns>
        public unsafe Int32? JumpDetect(Point mouse, Boolean hover)
        {
            // Non-Epub pages use the precomputed jump areas; Epub pages query the renderer at the
            // pointer position.
            switch (this.PageType)
            {
                default:
                    if (m_xmdfJumpInfo != null)
                    {
                        // The first area whose scaled bounds contain the point wins, so
                        // overlapping areas resolve by array order; with no hit or no areas the
                        // result is null.
                        foreach (var item in m_xmdfJumpInfo.Where(area => area.GetScaledBounds().Contains(mouse)))
                            return item.GetPageNumber();
                    }
                    return null;
                case ImageType.Epub:
                    Int32 linkType = 0;
                    // linkType is written by the renderer through the pointer and is not read
                    // afterwards in this method.
                    var tapResult = this.GetRenderer().ebiwrap_getLinkInfo_Win(mouse.X, mouse.Y, 1, &linkType);
                    if (tapResult == null)
                        return null;

                    // A positive image size means the tap hit an image.
                    if (tapResult.imageSize_ > 0)
                    {
                        //assumed image
                        if (hover)
                        {
                            return RetGetHoverImage;
                        }
                        else
                        {
                            // Without image data a click is reported the same way as a hover.
                            if (tapResult.imageBuff_ == null)
                                return RetGetHoverImage;
                            // An empty buffer keeps the previously stored click image but still
                            // reports RetGetImage.
                            if (!(tapResult.imageBuff_.Length == 0))
                            {
                                this.m_clickImage = tapResult.imageBuff_;
                            }
                            return RetGetImage;
                        }
                    }
                    else if (tapResult.url_ != null)
                    {
                        //assumed url
                        if (!this.GetXmdfProperty().LinkJumpFlag)
                            return null;
                        // Reached only when link jumping is enabled; only a click (not hover) on a
                        // non-empty absolute http, https or mailto address is opened with the
                        // shell, and every URL, opened or not, reports RetJumpOtheDocument.
                        if (tapResult.url_ != "" && !hover && IsExternalLink(tapResult.url_))
                            Process.Start(tapResult.url_);

                        return RetJumpOtheDocument;
                    }
                    else if (tapResult.offsetVal_ > 0)
                    {
                        // A positive offset with no image and no URL reports 1.
                        return 1;
                    }
                    // No image, URL or offset falls through to the final null.
                    break;
            }

            //else
            return null;
        }

        private static Boolean IsExternalLink(String url)
        {
            Uri uri;
            return Uri.TryCreate(url, UriKind.Absolute, out uri)
                && (uri.Scheme == Uri.UriSchemeHttp
                    || uri.Scheme == Uri.UriSchemeHttps
                    || uri.Scheme == Uri.UriSchemeMailto);
        }

        /// <summary>
        /// Returns the image bytes stored by the last non-hover image tap in JumpDetect, or null if
        /// none has been stored.
        /// </summary>
        public byte[] GetClickImage()
        {
            if (this.m_clickImage != null)
                return this.m_clickImage;
            return null;
        }
        private byte[] m_clickImage;

        public uint XmlNo { get; private set; }
        public uint NodeNo { get; private set; }
        public uint CharNo { get; private set; }
        public ImageType PageType { get; set; }

        public int AddendumIndex { get; set; }
        public AddImageType AddendumAttribute { get; set; }

        public int PageOffset { get; set; }
        private Color m_outlineColor;

        public Color GetOutlineColor() => this.m_outlineColor;

        public void SetOutlineColor(Color value) => this.m_outlineColor = value;

        private Renderer m_renderer;

        internal Renderer GetRenderer() => this.m_renderer;

        internal void SetRenderer(Renderer value) => this.m_renderer = value;

        private XmdfProperty m_property;

        internal XmdfProperty GetXmdfProperty() => this.m_property;

        internal void SetXmdfProperty(XmdfProperty value) => this.m_property = value;

        private Boolean m_showAddendum;

        internal Boolean GetShowAddendum() => this.m_showAddendum;

        internal void SetShowAddendum(Boolean value) => this.m_showAddendum = value;

        private Boolean m_showPageNumber;

        internal Boolean GetShowPageNumber() => this.m_showPageNumber;

        internal void SetShowPageNumber(Boolean value) => this.m_showPageNumber = value;

        private String m_addendumText;

        internal String GetAddendumText() => this.m_addendumText;

        internal void SetAddendumText(String value) => this.m_addendumText = value;

        private Boolean m_linkHighlighted;

        internal Boolean GetLinkHighlighted() => this.m_linkHighlighted;

        internal void SetLinkHighlighted(Boolean value) => this.m_linkHighlighted = value;

        private Boolean m_rightBound;

        internal Boolean GetRightBound() => this.m_rightBound;

        internal void SetRightBound(Boolean value) => this.m_rightBound = value;

        public readonly Rect Bounds;

        /// <summary>
        /// Hit areas for non-Epub pages, replaced as a whole by BuildHitRegions and read by
        /// JumpDetect.
        /// </summary>
        private PageJumpMap.PageJumpArea[] m_xmdfJumpInfo;

        private PageJumpMap.PageJumpArea[] GetXmdfJumpInfo() => this.m_xmdfJumpInfo;

        private void SetXmdfJumpInfo(PageJumpMap.PageJumpArea[] value) => this.m_xmdfJumpInfo = value;
        
        /// <summary>
        /// Builds the page from an EbixPage, then replaces the default presented number (the page
        /// index) with the page's own.
        /// </summary>
        internal BookPage2(EbixPage page)
            : this(page.Page, page.Size, page.EffectiveBounds, page.Element, page.XmlNo, page.NodeNo, page.CharNo)
        {
            this.PagePresentNumber = page.PagePresentNumber;
        }

        int Pos2line(int pos)
        {
            return pos - PageOffset;
        }
        int Line2pos(int line)
        {
            return line + PageOffset;
        }

        /// <param name="page">ページ番号。</param>
        /// <param name="size">IPage.Isを満たした時の解像度。</param>
        /// <param name="effectiveBounds">本文が書かれている範囲。</param>
        internal BookPage2(Int32 page, Size size, Rect effectiveBounds, UInt16 element, UInt32 xmlNo, UInt32 nodeNo, UInt32 charNo)
        {
            Size = size;

            Bounds = effectiveBounds;
            State = PageState.Unloaded;
            PageNumber = Page = page;
            // The presented number starts as the page index until set otherwise.
            PagePresentNumber = (UInt16)page;

            Element = element;
            XmlNo = xmlNo;
            NodeNo = nodeNo;
            CharNo = charNo;
        }
        /// <summary>
        /// Font handles shared by CreateAndSelectFont and DrawPageStamp, which selects hOldFont
        /// back and deletes hFont after drawing.
        /// </summary>
        IntPtr hFont = IntPtr.Zero;
        IntPtr hOldFont = IntPtr.Zero;
        /// <summary>
        /// Scales each JumpInfo into a PageJumpArea in input order, which is the order JumpDetect
        /// tests; an empty array clears all hit areas.
        /// </summary>
        internal void BuildHitRegions(JumpInfo[] jumpInfos, float scale)
        {
            var infos = new List<PageJumpMap.PageJumpArea>();
            for (int i = 0; i < jumpInfos.Length; i++)
            {
                PageJumpMap.PageJumpArea jInfo = default(PageJumpMap.PageJumpArea);
                jInfo.Assign(jumpInfos[i], scale);
                infos.Add(jInfo);
            }
            this.SetXmdfJumpInfo(infos.ToArray());
        }

        /// <summary>
        /// Takes ownership of the stream and returns true when there is nothing to load (null or
        /// empty) or when a stamped BMP replaced it; false means the original stream is kept,
        /// including after any swallowed exception.
        /// </summary>
        internal Boolean LoadImage(UnmanagedMemoryStream image)
        {
            if (image == null)
                return true;
            if (image.Length == 0)
                return true;

            try
            {
                // LockObject is static, so loading blocks image access on every page; the lock is
                // re-entrant, so the Image setter can take it again inside.
                lock (LockObject)
                {
                    Image = image;
                    Size size;
                    PixelFormat pf;
                    BitmapPalette palette;

                    EbixPage.GetDecodedPictureProperty(image, out size, out pf, out palette);
                    PixelFormat = pf;
                    ColorPalette = PaletteHelper.ConvertPalette(palette);
                    Size = size;
                    // The Bitmap decodes the same stream that was just assigned to Image.
                    using (var pic = new Bitmap(image))
                    {
                        // The top-left pixel is taken as the page background and kept as the
                        // outline color.
                        this.SetOutlineColor(pic.GetPixel(0, 0));
                        if (this.IsDrawable() && this.DrawPageStamp(pic))
                        {
                            // Assigning the re-encoded BMP disposes the original stream through
                            // the Image setter.
                            this.Image = BookContainer.CreateImageStream(pic, ImageFormat.Bmp);
                        }
                    }
                }
            }
            catch (Exception)
            {
            }

            // Compares references, so a replaced stream makes this true.
            return this.Image != image;
        }

        #region Draw Osya

        /// <summary>
        /// True when either stamp, header text or page number, is turned on.
        /// </summary>
        private Boolean IsDrawable()
        {
            if (GetShowAddendum())
                return true;
            if (GetShowPageNumber())
                return true;
            return false;
        }

        [DllImport("gdi32.dll")]
        static extern IntPtr CreateFont(
                int nHeight,               // フォントの高さ
                int nWidth,                // フォント文字の平均幅
                int nEscapement,           // 文字送りの方向と傾き
                int nOrientation,          // ベースラインの角度
                int fnWeight,              // フォントの太さ
                Boolean fdwItalic,         // イタリック体指定
                Boolean fdwUnderline,      // 下線付き指定
                Boolean fdwStrikeOut,      // 打ち消し線付き指定
                int fdwCharSet,            // フォントのキャラクタセット
                int fdwOutputPrecision,    // 出力精度
                int fdwClipPrecision,      // クリッピング精度
                int fdwQuality,            // 出力品質
                int fdwPitchAndFamily,     // ピッチとファミリ
                String lpszFace            // 書体名
                );

        [DllImport("gdi32.dll", CharSet = CharSet.Auto)]
        static extern Boolean DeleteObject
            (
                IntPtr hObject         // 論理オブジェクトのハンドル
            );

        [DllImport("gdi32.dll", CharSet = CharSet.Auto)]
        static extern IntPtr SelectObject(
                IntPtr hdc,            // デバイスコンテキストのハンドル
                IntPtr hgdiobj         // 選択されるオブジェクトのハンドル
            );

        [DllImport("gdi32.dll", CharSet = CharSet.Auto)]
        static extern int SetBkMode(
            IntPtr hdc,               // デバイス コンテキストのハンドル
            int iBkMode               // 背景モード フラグ
            );

        //        バックグラウンド モード
        // OPAQUE  背景を不透過にします。
        // TRANSPARENT     背景を透過にします。
        [DllImport("gdi32.dll")]
        static extern int SetTextColor(//テキスト色を変更
          IntPtr hdc,            // デバイスのコンテキストのハンドル
          int crColor            // テキストの色
        );

        [DllImport("gdi32.dll")]
        static extern int SetBkColor(//テキスト背景を変更
          IntPtr hdc,            // device context のハンドル
          int crColor            // 背景がなければ color は消去される。
        );

        /// <summary>
        /// Sequential layout with four ints in left, top, right, bottom order, matching the Win32
        /// RECT that ExtTextOutW takes by pointer.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct RectangleBounds
        {
            internal RectangleBounds(System.Drawing.Rectangle rc)
            {
                this.Left = rc.Left;
                this.Top = rc.Top;
                this.Right = rc.Right;
                this.Bottom = rc.Bottom;
            }

            private readonly int Left;
            private readonly int Top;
            private readonly int Right;
            private readonly int Bottom;
        }

        [DllImport("gdi32.dll", CharSet = CharSet.Unicode)]
        static extern unsafe Boolean ExtTextOutW(
            IntPtr hdc,          // device context のハンドル
            Int32 x,             // X 座標、視点の参照
            Int32 y,             // Y 座標、視点の参照
            UInt32 options,       // リクタングル型参照方法
            RectangleBounds* lprect,        // クリッピング、近似長方形
            String lpString,      // 文字列
            UInt32 c,             // 文字列の文字数
            IntPtr lpDx          // 文字の文字の間隔
        );

        [DllImport("gdi32.dll", CharSet = CharSet.Unicode)]
        static extern int GetTextExtentPoint32(
            IntPtr hdc,           // device context のハンドル
            String lpString,      // 文字列
            int c,                // 文字列の文字数
            [MarshalAs(UnmanagedType.Struct), In, Out]ref TextExtent lpSize//計った結果
        );
        /// <summary>
        /// Matches the Win32 SIZE structure filled by GetTextExtentPoint32: width, then height, in
        /// logical units.
        /// </summary>
        struct TextExtent
        {
            public int Width;
            public int Height;
        }

        /// <summary>
        /// Values of the GDI constants of the same names.
        /// </summary>
        private const int TRANSPARENT = 1;
        private const int OPAQUE = 2;
        private const int FW_NORMAL = 400;
        private const int FW_EXTRALIGHT = 200;
        private const int DEFAULT_CHARSET = 1;
        private const int OUT_OUTLINE_PRECIS = 8;
        private const int CLEARTYPE_QUALITY = 5;
        private const int ETO_OPAQUE = 2;

        private const String fontName = "YuMinPr6N-Medium";
        private const int fontSize = 12;
        private const int fontSurfaceHeight = 12;
        private const int fontLineHeight = 12;
        /// <summary>
        /// Pixels reserved at the right edge when testing whether the header text fits.
        /// </summary>
        private const int marginX = 50;
        /// <summary>
        /// Outline pen and brush, cycled by ChangeOutlineColor and hidden or restored by
        /// ChangeOutlineVisible.
        /// </summary>
        private Pen linePen = Pens.Yellow;
        private Brush lineBrush = Brushes.Yellow;
        private Boolean outlineVisible = true;

        /// <summary>
        /// Creates a GDI font and selects it into hdc, keeping the previously selected font in
        /// hOldFont; the caller must select hOldFont back and delete hFont before the DC is
        /// released.
        /// </summary>
        private void CreateAndSelectFont(IntPtr hdc, String faceName, int height, int weight, Boolean italic, Boolean underline, Boolean strikeOut)
        {
            hFont = CreateFont(height, 0, 0, 0, weight, italic, underline, strikeOut,
                DEFAULT_CHARSET, OUT_OUTLINE_PRECIS, 0, CLEARTYPE_QUALITY, 0, faceName);
            hOldFont = SelectObject(hdc, hFont);
        }

        private void SelectFont(IntPtr hdc, String faceName, int size)
        {
            // A negative height asks GDI to match character height rather than cell height, so
            // size 12 becomes -12.
            this.CreateAndSelectFont(hdc, faceName, size * -1, FW_NORMAL, false, false, false);
        }

        /// <summary>
        /// Draws the page number in the bottom margin and the header text in the top margin
        /// directly onto bitmap through its HDC. Returns true only after drawing; returns false
        /// when no property is set, when the renderer rules out a page number for this line, or
        /// when both stamps are off.
        /// </summary>
        private unsafe Boolean DrawPageStamp(Bitmap bitmap)
        {
            if (this.GetXmdfProperty() == null)
            {
                return false;
            }
            // The renderer is asked with the line number, so PageOffset must already be set.
            if (!this.GetRenderer().isNombreDrawable(this.Pos2line(Page)))
            {
                return false;
            }
            if (!GetShowPageNumber() && !GetShowAddendum())
            {
                return false;
            }
            // GetHdc locks the Graphics, so no Graphics drawing may happen until ReleaseHdc in the
            // inner finally.
            Graphics graphics = Graphics.FromImage(bitmap);
            try
            {
                IntPtr hdc = graphics.GetHdc();
                try
                {
                    //色
                    Int32 colorOfText = ColorTranslator.ToWin32(this.GetXmdfProperty().TextColor);
                    // The background COLORREF is 0x00BBGGRR; a top-left pixel with R=0x10, G=0x20,
                    // B=0x30 gives 0x302010.
                    Color bgColor = bitmap.GetPixel(0, 0);
                    Int32 colorOfPage = (bgColor.B << 16) | (bgColor.G << 8) | bgColor.R;
                    SetTextColor(hdc, colorOfText);
                    SetBkColor(hdc, colorOfPage);
                    // Opaque mode fills each text cell with the page color, so the stamp covers
                    // whatever lies beneath it.
                    SetBkMode(hdc, OPAQUE);
                    this.SelectFont(hdc, fontName, fontSize);

                    // Shared by both stamps; each GetTextExtentPoint32 call overwrites it.
                    TextExtent size = new TextExtent();
                    
                    if (this.GetShowPageNumber())
                    {
                        var numberText = this.PagePresentNumber.ToString();
                        GetTextExtentPoint32(hdc, numberText, numberText.Length, ref size);

                        // Centers the number vertically in a band of Margin.Top height at the
                        // bottom; with height 1000, Margin.Top 60 and text height 12, y = 1000 -
                        // 60 + 30 - 6 = 964.
                        var poseY = this.Size.Height - this.GetXmdfProperty().Margin.Top + this.GetXmdfProperty().Margin.Top / 2 - size.Height / 2;
                        // PlaceStyle 0 puts the number at the outer edge, at the right edge less
                        // Margin.Width on left-bound pages and at Margin.Left on right-bound ones;
                        // any other style centers it, e.g. width 800 and text width 20 give x =
                        // 390.
                        var poseX = this.GetXmdfProperty().PlaceStyle == 0 ? ((!GetRightBound() ? this.Size.Width - size.Width - this.GetXmdfProperty().Margin.Width : this.GetXmdfProperty().Margin.Left)) : (this.Size.Width / 2 - size.Width / 2);
                        ExtTextOutW(hdc, (int)poseX, (int)poseY, ETO_OPAQUE, null, this.PagePresentNumber.ToString(), (UInt32)this.PagePresentNumber.ToString().Length, IntPtr.Zero);
                    }
                    if (this.GetShowAddendum())
                    {
                        // With PlaceStyle 0 the header is skipped when Bind is 0 on a left-bound
                        // page or nonzero on a right-bound page; other place styles always draw
                        // it.
                        var skipHeader = this.GetXmdfProperty().PlaceStyle == 0 &&
                            ((this.GetXmdfProperty().Bind == 0) ^ this.GetRightBound());
                        if (!skipHeader)
                        {
                            String hTxt = this.GetAddendumText();
                            GetTextExtentPoint32(hdc, hTxt, hTxt.Length, ref size);
                            // The text is too wide when its width plus Margin.Left exceeds the
                            // page width less marginX; it is then shortened and measured again.
                            if (size.Width + this.GetXmdfProperty().Margin.Left > this.Size.Width - marginX)
                            {
                                hTxt = this.OmitString(hdc, hTxt);
                                GetTextExtentPoint32(hdc, hTxt, hTxt.Length, ref size);
                            }

                            var posX = !GetRightBound() ? this.Size.Width - size.Width - this.GetXmdfProperty().Margin.Width : this.GetXmdfProperty().Margin.Left;
                            // Vertically centered in the top margin: Margin.Top 60 and text height
                            // 12 give y = 24.
                            var posY = this.GetXmdfProperty().Margin.Top / 2 - size.Height / 2;
                            ExtTextOutW(hdc, (int)posX, posY, ETO_OPAQUE, null, hTxt, (UInt32)hTxt.Length, IntPtr.Zero);
                        }
                    }

                    // 描いたものをもとに戻す
                    SelectObject(hdc, hOldFont);
                    // The original font is selected back first, because a font still selected into
                    // a DC should not be deleted.
                    DeleteObject(hFont);
                }
                finally
                {
                    // Runs before the Graphics is disposed in the outer finally.
                    graphics.ReleaseHdc();
                }
            }
            finally { if (graphics != null) graphics.Dispose(); }
            return true;
        }
        /// <summary>
        /// Removes one trailing character at a time until the text plus Margin.Left fits within the
        /// page width less marginX, then appends an ellipsis. The fit test measures the text before
        /// the ellipsis is added, and text that never fits ends as an empty string without one.
        /// </summary>
        private String OmitString(IntPtr hdc, String text)
        {
            TextExtent size = new TextExtent();
            while (text.Length != 0)
            {
                text = text.Substring(0, text.Length - 1);
                GetTextExtentPoint32(hdc, text, text.Length, ref size);
                if (!(size.Width + this.GetXmdfProperty().Margin.Left > (this.Size.Width - marginX)))
                {
                    text = text + "…";
                    break;
                }
            }
            return text;
        }
        
        /// <summary>
        /// Cycles yellow, red, blue, then back to yellow; any other pen, such as the transparent
        /// one set while hidden, is left unchanged.
        /// </summary>
        public void ChangeOutlineColor()
        {
            if (this.linePen == Pens.Yellow)
            {
                this.linePen = Pens.Red;
                this.lineBrush = Brushes.Red;
            }
            else if (this.linePen == Pens.Red)
            {
                this.linePen = Pens.Blue;
                this.lineBrush = Brushes.Blue;
            }
            else if (this.linePen == Pens.Blue)
            {
                this.linePen = Pens.Yellow;
                this.lineBrush = Brushes.Yellow;
            }
        }

        /// <summary>
        /// Toggles visibility by saving the current pen and brush in tmpLinePen and tmpLineBrush
        /// and switching to transparent ones; the next call restores the saved pair.
        /// </summary>
        public void ChangeOutlineVisible()
        {
            if (this.outlineVisible)
            {
                this.tmpLinePen = this.linePen;
                this.tmpLineBrush = this.lineBrush;
                this.linePen = Pens.Transparent;
                this.lineBrush = Brushes.Transparent;
                this.outlineVisible = false;
            }
            else
            {
                this.linePen = this.tmpLinePen;
                this.lineBrush = this.tmpLineBrush;
                this.outlineVisible = true;
            }
        }
        private Pen tmpLinePen;
        private Brush tmpLineBrush;
        #endregion

        /// <summary>
        /// Static, so one lock guards the image of every page instance.
        /// </summary>
        private static readonly object LockObject = new object();
    }

}
