/*
 * Holds one page of a book for the viewer: its size, load state, page and node numbers, decoded
 * image stream with pixel format and palette, layers, and clickable jump areas. A page starts
 * Unloaded and is built either from an EbixPage, which is kept for later image decoding, or from
 * raw values. ReplaceImage installs a new image stream and, when an EbixPage is present, refreshes
 * format, palette and size from it. Purge releases the image and layers again. Jump areas are
 * built for one scale and queried by JumpDetect, and the outline pen and brush can be cycled in
 * colour or hidden.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;

using Rect = System.Windows.Rect;
using Size = System.Windows.Size;

using LorneRia;

namespace BookViewer
{
    internal class BookPage : BookFramework.IPage
    {
        /// <summary>
        /// Guards the image stream; the Image accessors and ReplaceImage all take it, and because
        /// Monitor locks are reentrant, the setter's nested lock inside ReplaceImage does not block
        /// the same thread.
        /// </summary>
        private readonly object imagestreamlock = new object();
        private UnmanagedMemoryStream image;
        /// <summary>
        /// Pen and brush are always changed together, so they keep the same colour; the saved pair
        /// holds the visible colours while the outline is hidden.
        /// </summary>
        private Pen linePen = Pens.Yellow;
        private Brush lineBrush = Brushes.Yellow;
        private Pen savedLinePen;
        private Brush savedLineBrush;
        private bool outlineVisible = true;

        /// <summary>
        /// get page number;
        /// </summary>
        public ushort PagePresentNumber { get; set; }

        /// <summary>
        /// get or set page size
        /// </summary>
        public Size Size { get; private set; }

        /// <summary>
        /// 現在の状態(予約中、取得中、コンテキスト情報のみ、...)
        /// </summary>
        public BookFramework.PageState State { get; set; }

        /// <summary>
        /// イメージデータ(BMP/PNG/JPEG)
        /// </summary>
        public UnmanagedMemoryStream Image
        {
            get
            {
                lock (imagestreamlock)
                {
                    return image;
                }
            }
            // The previous stream is disposed before the new one is stored, so the page owns the
            // stream it is given and a replaced stream must not be used afterwards.
            set
            {
                lock (imagestreamlock)
                {
                    if (image != null)
                        image.Dispose();

                    image = value;
                }
            }
        }

        /// <summary>
        /// ピクセルフォーマット
        /// </summary>
        public System.Windows.Media.PixelFormat PixelFormat { get; private set; }

        /// <summary>
        /// カラーパレット
        /// </summary>
        public Tuple<int[], int, int> ColorPalette { get; set; }

        /// <summary>
        /// PageIndex
        /// </summary>
        public int Page { get; private set; }

        /// <summary>
        /// ページ番号（ページコードの値）
        /// </summary>
        public int PageNumber { get; private set; }

        public IList<BookFramework.IPageLayer> PageLayer { get; set; }

        /// <summary>
        /// チャンク番号（要素）
        /// </summary>
        public int Element { get; private set; }

        internal readonly Rect bounds;
        private PageJumpMap.PageJumpArea[] jumpInfos;
        private readonly EbixPage ebixPage = null;

        /// <summary>
        /// Chains to the value constructor, then copies the present number and keeps the EbixPage
        /// so ReplaceImage can ask it for decoded picture properties.
        /// </summary>
        internal BookPage(EbixPage ebixPage)
            : this(ebixPage.Page, ebixPage.Size, ebixPage.EffectiveBounds, ebixPage.Element, ebixPage.XmlNo, ebixPage.NodeNo, ebixPage.CharNo)
        {
            this.PagePresentNumber = ebixPage.PagePresentNumber;
            this.ebixPage = ebixPage;
        }

        internal BookPage(int page, Size size, Rect bounds, ushort element, uint xmlno, uint nodeno, uint charno)
        {
            this.Size = size;
            this.bounds = bounds;
            this.State = BookFramework.PageState.Unloaded;
            this.Page = this.PageNumber = page;
            this.Element = element;
            this.XmlNo = xmlno;
            this.NodeNo = nodeno;
            this.CharNo = charno;
        }

        /// <summary>
        /// Frees the image stream and every layer and leaves both null; each layer is cast to
        /// IDisposable, so a layer that does not implement it throws InvalidCastException.
        /// </summary>
        public void Purge()
        {
            if (this.Image != null)
            {
                this.Image.Dispose();
                this.Image = null;
            }

            if (this.PageLayer != null)
            {
                foreach (var layer in this.PageLayer)
                {
                    ((IDisposable)layer).Dispose();
                }
            }
            this.PageLayer = null;
        }

        /// <summary>
        /// Replaces any earlier jump areas with one area per JumpInfo, in the same order, each
        /// converted with the given scale; calling again with another scale rebuilds them all.
        /// </summary>
        internal void BuildJumpRegions(JumpInfo[] jumpInfos, float scale)
        {
            this.jumpInfos = new PageJumpMap.PageJumpArea[jumpInfos.Length];

            for (var i = 0; i < jumpInfos.Length; i++)
            {
                var jump = default(PageJumpMap.PageJumpArea);
                jump.Assign(jumpInfos[i], scale);

                this.jumpInfos[i] = jump;
            }
        }

        /// <summary>
        /// マウスのクリック座標からジャンプ情報を探す。一致する場合はそのジャンプ先ページ番号を返す。
        /// </summary>
        /// <param name="mouse">ページ上のマウス座標</param>
        /// <param name="hover">マウスオーバー時の判定かどうか</param>
        /// <returns>
        /// 見つからない場合はnull
        /// 一致した場合はジャンプ先ページ番号を返す
        /// </returns>
        public int? JumpDetect(System.Drawing.Point mouse, bool hover)
        {
            if (this.jumpInfos == null)
                return null;

            // Areas are checked in array order and the first whose scaled bounds contain the point
            // wins, so among overlapping areas the earlier one in the JumpInfo array is returned.
            foreach (var area in this.jumpInfos.Where(j => j.GetScaledBounds().Contains(mouse)))
            {
                return area.GetPageNumber();
            }

            return null;
        }

        /// <summary>
        /// ビューワ起動時および着目ノードの表示時に照合するためのテキスト種No
        /// </summary>
        public uint XmlNo { get; private set; }

        /// <summary>
        /// ビューワ起動時および着目ノードの表示時に照合するための物理ノード番号
        /// </summary>
        public uint NodeNo { get; private set; }

        /// <summary>
        /// ビューワ起動時および着目ノードの表示時に照合するための文字ノード番号
        /// </summary>
        public uint CharNo { get; private set; }

        public BookFramework.ImageType PageType => default(BookFramework.ImageType);

        public int AddendumIndex => 0;

        public BookFramework.AddImageType AddendumAttribute
            => default(BookFramework.AddImageType);

        public int PageOffset { get; set; }

        public byte[] GetClickImage()
        {
            return null;
        }

        /// <summary>
        /// Format, palette and size are taken from the EbixPage only when one is present and it
        /// reports decoded properties; otherwise they keep their earlier values and only the stream
        /// is swapped.
        /// </summary>
        internal bool ReplaceImage(UnmanagedMemoryStream image)
        {
            lock (imagestreamlock)
            {
                System.Windows.Media.PixelFormat pixelFormat;
                System.Windows.Media.Imaging.BitmapPalette bitmapPalette;
                Size imageSize;

                if (ebixPage != null &&
                    ebixPage.GetDecodedPictureProperty(out imageSize, out pixelFormat, out bitmapPalette))
                {
                    this.PixelFormat = pixelFormat;
                    this.ColorPalette = PaletteHelper.ConvertPalette(bitmapPalette);
                    this.Size = imageSize;
                }
                this.Image = image;
            }

            return Image != image;
        }

        /// <summary>
        /// Change linePen to other than Yellow
        /// </summary>
        public void ChangeOutlineColor()
        {
            // Cycles Yellow, Red, Blue, back to Yellow; any other colour, such as the transparent
            // pen used while the outline is hidden, matches no branch and is left unchanged.
            if (this.linePen.Color == Pens.Yellow.Color)
            {
                this.linePen = Pens.Red;
                this.lineBrush = Brushes.Red;
            }
            else if (this.linePen.Color == Pens.Red.Color)
            {
                this.linePen = Pens.Blue;
                this.lineBrush = Brushes.Blue;
            }
            else if (this.linePen.Color == Pens.Blue.Color)
            {
                this.linePen = Pens.Yellow;
                this.lineBrush = Brushes.Yellow;
            }
        }

        /// <summary>
        /// 線の描画の有効無効
        /// </summary>
        public void ChangeOutlineVisible()
        {
            // Hiding saves the current pen and brush and swaps in transparent ones; showing
            // restores the saved pair, so the colour chosen before hiding comes back.
            if (this.outlineVisible)
            {
                savedLinePen = linePen;
                savedLineBrush = lineBrush;
                this.linePen = Pens.Transparent;
                this.lineBrush = Brushes.Transparent;
                this.outlineVisible = false;
            }
            else
            {
                this.linePen = savedLinePen;
                this.lineBrush = savedLineBrush;
                this.outlineVisible = true;
            }
        }

    }
}
