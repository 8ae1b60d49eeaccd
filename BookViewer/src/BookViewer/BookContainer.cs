/*
 * Abstract base for book containers: subclasses supply the page array, cover and spine images,
 * fonts, chapters and format version, and this class builds the shared book behaviour on top of
 * them. A subclass calls LoadBookHeader, or SetFileSize for streaming, to mark the book available,
 * and SetBookInfo to provide the metadata that the info properties read back with text cut at the
 * first NUL. Page requests from PageLoad pile up in a queue until PageLoadCommit hands them to
 * whichever page loader was started. Dispose stops that loader, releases subclass resources,
 * purges every page and frees the cached images.
 */
using System;
using System.Linq;
using System.Collections.Generic;

using System.IO;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Drawing2D;

namespace BookViewer
{
    internal abstract class BookContainer : BookFramework.IBook, BookFramework.IBookBase, IDisposable, BookFramework.IBookInfo
    {
        #region Fields

        private const ushort INVALID_PAGE = 0xffff;

        // ページ読み込みスレッド
        private LordaDor.PageLoader pageLoader;

        // 書籍情報
        private BookFramework.IBookInfo stBookInfo;

        // 利用可能フラグ
        private bool available;

        // キー書き込み終了フラグ
        private bool hasKey;

        // ページ読み込み要求
        private readonly Queue<PageLoadRequest> pageLoadRequested = new Queue<PageLoadRequest>(2);

        private int _Tag1;
        private int _Tag2;
        private string _FilePath;
        /// <summary>
        /// Cached cover stream, filled on first read of Thumbnail; the container owns it and
        /// disposes it when it is replaced or the book is disposed.
        /// </summary>
        private UnmanagedMemoryStream _Thumbnail;
        private UnmanagedMemoryStream _Spine;

        private bool doUnload = false;

        /// <summary>
        /// Makes DisposeResources run its body once, whether it is reached from Dispose or from the
        /// finalizer.
        /// </summary>
        private bool _IsDisposed = false;

        // ファイルサイズ
        protected UInt32 fileSize;

        /// <summary>
        /// Version100 and Version100Minor500 share one header string, so ParseVersion tells them
        /// apart only by the separate minor tag that GetMinorVersionTag produces.
        /// </summary>
        private static readonly Dictionary<JallelixContainerVersion, string> versionStrings = new Dictionary<JallelixContainerVersion, string>()
        {
            {JallelixContainerVersion.Version100, "HVQBOOK1.00"},
            {JallelixContainerVersion.Version100Minor500, "HVQBOOK1.00"},
            {JallelixContainerVersion.Version200, "HVQBOOK2.00"},
            {JallelixContainerVersion.Version300, "HVQBOOK3.00"},
            {JallelixContainerVersion.Version400, "HVQBOOK4.00"},
            {JallelixContainerVersion.Version410, "HVQBOOK4.10"},
            {JallelixContainerVersion.Version420, "HVQBOOK4.20"},
            {JallelixContainerVersion.Version500, "HVQBOOK5.00"}
        };

        #endregion

        #region Abstract members

        /// <summary>
        /// IsPageAvailable treats Unknown as an unusable book and clears Available.
        /// </summary>
        internal abstract JallelixContainerVersion GetFormatVersion();

        /// <summary>
        /// Called lazily by the Thumbnail and Spine getters; the returned stream is cached and
        /// later disposed by this container.
        /// </summary>
        protected abstract UnmanagedMemoryStream LoadImageStream(BookFramework.ImageType imageType);

        public abstract IEnumerable<BookFramework.IChapter> Chapters { get; }

        public abstract bool IsOpenRight { get; }

        public abstract BookFramework.RentalState RentalStatus { get; }

        public abstract DateTime RentalFinishDate { get; }

        public abstract string FormatExtention { get; }

        public abstract DateTime ExpireTime { get; }

        public abstract ushort GetPageCountValue();

        public abstract object ExportImage(int page, int pageFlag = 0);

        public abstract BookFramework.PageState PageLoadBackground(BookFramework.IPage page, object resource, int pageFlag = 0);

        /// <summary>
        /// ページデータを取得します
        /// </summary>
        protected abstract BookFramework.IPage[] GetPages();

        /// <summary>
        /// Called on every read of FontData with the current FilePath; nothing is cached here.
        /// </summary>
        protected abstract List<BookFramework.IFont> LoadFontData(string bookFilePath);

        /// <summary>
        /// Called when the file reference changes, when header loading fails with one of the
        /// handled exceptions, and during disposal.
        /// </summary>
        protected abstract void ReleaseResources();

        /// <summary>
        /// Called by LoadBookHeader after the file size is read; a handled exception thrown here
        /// leaves the book unavailable.
        /// </summary>
        protected abstract void OnFilePathChanged(string filePath);

        #endregion

        #region Constructor

        /// <summary>
        /// Only stores the path; no header is read and no page loader is started until the subclass
        /// calls LoadBookHeader and a Use...PageLoader method.
        /// </summary>
        protected BookContainer(string filePath)
        {
            this.FilePath = filePath;
        }

        #endregion

        /// <summary>
        /// ページ読み込みスレッドを立ち上げます
        /// </summary>
        protected void UseDefaultPageLoader()
        {
            // Until a loader is set, PageLoadCommit and ClearCache do nothing.
            this.pageLoader = new BookPageLoader(this);
        }

        /// <summary>
        /// ストリーミング用のページ読み込みスレッドを立ち上げます
        /// </summary>
        private void UseStreamingPageLoader()
        {
            // The "as" cast passes null when the subclass does not implement IBookStreaming;
            // reached only through SetFileSize.
            this.pageLoader = new StreamingPageLoader(this as BookFramework.IBookStreaming);
        }

        /// <summary>
        /// Both this and StBookInfo return the same field; ID checks it for null, while the other
        /// info properties dereference it directly, so SetBookInfo must be called before they are
        /// read.
        /// </summary>
        private BookFramework.IBookInfo _StBookInfo
        {
            get { return this.stBookInfo; }
        }

        protected void SetBookInfo(BookFramework.IBookInfo bookInfo)
        {
            this.stBookInfo = bookInfo;
        }

        private BookFramework.IBookInfo StBookInfo => this._StBookInfo;

        #region 透過情報レイヤー
        /// <summary>
        /// サンプル書籍用のレイヤーを作成します
        /// </summary>
        protected List<BookFramework.IPageLayer> GetPageLayers(int pageFlag)
        {
            // Returns null rather than an empty list when no layer applies; reading ID throws if
            // book info has not been set.
            List<BookFramework.IPageLayer> layers = new List<BookFramework.IPageLayer>();

            var bId = new BookFramework.BookId(this.ID);
            // The watermark is added only when the ID is a sample ID and a nonzero page flag is
            // given, so pageFlag 0 never gets a watermark.
            if (bId.IsSample && pageFlag != 0)
            {
                layers.Add(new SampleWatermarkLayer());
            }

            if (layers.Count == 0)
            {
                return null;
            }
            return layers;
        }
        #endregion

        #region Properties

        public virtual bool StartsAtCenterfolds => false;

        public bool HasTranslateBalloon { get; } = false;

        /// <summary>
        /// ブックが利用可能か取得・設定します。
        /// </summary>
        public bool Available
        {
            get { return this.available; }
            protected set { this.available = value; }
        }

        /// <summary>
        /// キーが書き込まれたか取得します。
        /// </summary>
        public bool HasKey
        {
            get { return this.hasKey; }
            protected set { this.hasKey = value; }
        }

        #endregion

        #region Method

        #region ページロード
        /// <summary>
        /// ページの取得
        /// </summary>
        /// <param name="pagecnt"></param>
        /// <param name="pageLoadComplete"></param>
        /// <param name="data"></param>
        /// <param name="pageFlag"></param>
        /// <returns></returns>
        public BookFramework.IPage PageLoad(int pagecnt, Func<BookFramework.IPage, object, IAsyncResult> pageLoadComplete, object data, int pageFlag = 0)
        {
            // pageLoadRequestedにデータを格納
            PageLoadRequest request = new PageLoadRequest();
            // The request is only queued here; nothing reaches a loader until PageLoadCommit, and
            // the page object is returned at once from the page array, where an out-of-range
            // number throws from the array index.
            request.SetPageNumber(pagecnt);
            request.SetLoadCallback(pageLoadComplete);
            request.SetPageData(data);
            request.SetPageFlag(pageFlag);
            this.pageLoadRequested.Enqueue(request);
            return GetPage(pagecnt);
        }

        /// <summary>
        /// ページ
        /// </summary>
        /// <param name="center"></param>
        /// <param name="add"></param>
        public void PageLoadCommit(int center, int add, BookFramework.IBook alternativeBook = null, int pageFlag = 0)
        {
            if (null != this.pageLoader)
            {
                // The queue itself is handed over together with the current PageCount; when no
                // alternative book is given, this container is the book the loader works against.
                this.pageLoader.QueuePages(this.pageLoadRequested, center, add, PageCount, alternativeBook ?? this, pageFlag);
            }
        }

        /// <summary>
        /// キャッシュを削除
        /// </summary>
        /// <param name="all"></param>
        public void ClearCache(bool all = false)
        {
            if (null != this.pageLoader)
            {
                this.pageLoader.PurgeLoadedPages(all);
            }
        }
        #endregion

        #region ページ取得・検索

        /// <summary>
        /// ページデータを取得します
        /// </summary>
        public BookFramework.IPage GetPage(int page)
        {
            // The lock is taken on the array's SyncRoot so this read is serialized with any other
            // code that locks the same array.
            if (this.GetPages() == null)
                return null;

            lock (((System.Collections.ICollection)this.GetPages()).SyncRoot)
            {
                return this.GetPages()[page];
            }
        }

        /// <summary>
        /// ページデータを検索します
        /// </summary>
        public BookFramework.IPage FindPage(Func<BookFramework.IPage, bool> match)
        {
            if (this.GetPages() == null)
                return null;

            lock (((System.Collections.ICollection)this.GetPages()).SyncRoot)
            {
                // Returns null when nothing matches.
                return this.GetPages().FirstOrDefault(match);
            }
        }
        #endregion

        #region 外部から参照するパス

        /// <summary>
        /// 外部書籍ファイル区分用のパスを変更
        /// </summary>
        public void ChangeFileReference(string originalPath, string nextPath)
        {
            // Path.GetExtension returns null only for a null path, so a null original path raises
            // InvalidOperationException.
            string ext = Path.GetExtension(originalPath);
            if (ext == null) throw new InvalidOperationException();
            // Originals with a ".lna" extension, in any letter case, keep their current path and
            // loaded resources.
            if (ext.ToLower() == ".lna") return;

            // Order matters: the path is swapped before resources are released so that
            // LoadBookHeader reopens the new file; its result is not returned, and Available
            // reflects it.
            this.FilePath = nextPath;
            ReleaseResources();
            LoadBookHeader();
        }
        #endregion

        #region 注釈系
        /// <summary>
        /// フォントデータを取得します
        /// </summary>
        public List<BookFramework.IFont> FontData => this.LoadFontData(FilePath);

        /// <summary>
        /// 該当ページの章名称を取得
        /// </summary>
        /// <returns></returns>
        public string GetChapterName(int page)
        {
            // Out-of-range pages, a null chapter list or a page whose Element exceeds the list all
            // yield an empty string instead of an exception.
            if (page < 0 || page >= PageCount)
            {
                return string.Empty;
            }

            var chapters = Chapters;
            if (chapters == null)
            {
                return string.Empty;
            }

            // The chapters are copied so they can be indexed; with three chapters, a page whose
            // Element is 2 gets the third chapter's name and an Element of 3 gets an empty string.
            var chapterList = (new List<BookFramework.IChapter>(chapters));
            if (chapterList.Count > 0)
            {
                var page_element = GetPage(page);
                if (page_element != null && page_element.Element < chapterList.Count)
                {
                    return chapterList[page_element.Element].Name;
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// 前後ページへの移動
        /// </summary>
        /// <param name="active">false/prev true/next</param>
        public virtual bool ChangeNaviPage(bool active) { return false; }

        /// <summary>
        /// 前後ページの有無
        /// </summary>
        public virtual bool HasNaviDocument => false;

        /// <summary>
        /// 現在のドキュメントが前後ページのドキュメントであるか
        /// </summary>
        public virtual bool IsNaviDocument => false;
        #endregion

        #region ユーザ情報

        /// <summary>
        /// 作品ごとのユーザ情報を設定・取得する。
        /// </summary>
        public virtual int Tag1
        {
            get { return this._Tag1; }
            set { this._Tag1 = value; }
        }

        /// <summary>
        /// 作品ごとのユーザ情報を設定・取得する。
        /// </summary>
        public virtual int Tag2
        {
            get { return this._Tag2; }
            set { this._Tag2 = value; }
        }
        #endregion

        /// <summary>
        /// Returns null unless a subclass overrides it.
        /// </summary>
        public virtual IReadOnlyDictionary<BookFramework.EpisodeParamType, string> GetEpisodeParameters()
        {
            return null;
        }

        #endregion

        #region IBookInfo メンバ

        /// <summary>
        /// Throws when no path is set.
        /// </summary>
        protected string GetFileExtension()
        {
            if (this.FilePath == null)
            {
                throw new InvalidOperationException("ファイルパスが正しく初期化されていません。");
            }
            // Takes the extension left after removing the last one. "book.ab.jallelix" gives "AB";
            // "book.jallelix" has none left and gives "XX".
            string filename = Path.GetFileNameWithoutExtension(this.FilePath);
            string ext = Path.GetExtension(filename);

            if (string.IsNullOrEmpty(ext))
            {
                return "XX";
            }
            return ext.TrimStart(new char[] { '.' }).ToUpper();
        }

        public virtual string ID
        {
            get
            {
                // Unlike the other info properties, ID raises an explicit
                // InvalidOperationException when book info is missing.
                BookFramework.IBookInfo bookInfo = this._StBookInfo;
                if (bookInfo == null)
                {
                    throw new InvalidOperationException("書籍情報が初期化されていません。");
                }
                return TrimAfterNull(bookInfo.ID);
            }
        }
        /// <summary>
        /// Each of these text properties cuts the stored value at its first NUL character; a null
        /// value is logged and passed through as null.
        /// </summary>
        public string Name => TrimAfterNull(this.StBookInfo.Name);
        public string NameK => TrimAfterNull(this.StBookInfo.NameK);
        public string SeriesName => TrimAfterNull(this.StBookInfo.SeriesName);
        public string SeriesNameK => TrimAfterNull(this.StBookInfo.SeriesNameK);
        public string WriterName => TrimAfterNull(this.StBookInfo.WriterName);

        public string WriterNameK => TrimAfterNull(this.StBookInfo.WriterNameK);
        public string PublisherName => TrimAfterNull(this.StBookInfo.PublisherName);
        public string PublisherNameK => TrimAfterNull(this.StBookInfo.PublisherNameK);
        public string BookClassID => TrimAfterNull(this.StBookInfo.BookClassID);

        public string BookDate => TrimAfterNull(this.StBookInfo.BookDate);
        public string ISBN => TrimAfterNull(this.StBookInfo.ISBN);
        public string CCode => TrimAfterNull(this.StBookInfo.CCode);
        public string Comment => TrimAfterNull(this.StBookInfo.Comment);

        public ushort PageCount
        {
            get
            {
                // Any exception while reading the pages yields 0 instead of propagating.
                try
                {
                    if (this.GetPages() == null)
                    {
                        return 0;
                    }
                    lock (((System.Collections.ICollection)this.GetPages()).SyncRoot)
                    {
                        // The length is cast to ushort, so the count covers 0 to 65535 pages.
                        return (ushort)this.GetPages().Length;
                    }
                }
                catch
                {
                    return 0;
                }
            }
            set { }
        }
        public string FilePath
        {
            get { return this._FilePath; }
            // Only the constructor and ChangeFileReference assign the path.
            private set { this._FilePath = value; }
        }
        public UnmanagedMemoryStream Thumbnail
        {
            get
            {
                // The cover is loaded on the first read and reused afterwards; if the subclass
                // returns null, the next read tries again. The setter disposes the previous
                // stream, so assigning null frees it.
                return this._Thumbnail == null ? this._Thumbnail = this.LoadImageStream(BookFramework.ImageType.Cover) : this._Thumbnail;
            }
            set
            {
                if (this._Thumbnail != null) this._Thumbnail.Dispose();
                this._Thumbnail = value;
            }
        }
        // 背表紙画像
        public UnmanagedMemoryStream Spine
        {
            get
            {
                // The spine image follows the same lazy-load and dispose-on-replace rules as
                // Thumbnail.
                return this._Spine == null ? this._Spine = this.LoadImageStream(BookFramework.ImageType.Spine) : this._Spine;
            }
            set
            {
                if (this._Spine != null) this._Spine.Dispose();
                this._Spine = value;
            }
        }
        /// <summary>
        /// These values come straight from the book info without NUL trimming.
        /// </summary>
        public string TitleWithoutVolumeLabel => this._StBookInfo.TitleWithoutVolumeLabel;
        public string VolumeLabel => this._StBookInfo.VolumeLabel;
        public string TitleId => this._StBookInfo.TitleId;

        public int Resolution => this._StBookInfo.Resolution;

        public int VolumeIndex => this._StBookInfo.VolumeIndex;

        #endregion

        /// <summary>
        /// 文字列のNULL文字以降を切り捨てます
        /// </summary>
        /// <param name="text"></param>
        /// <returns></returns>
        protected static string TrimAfterNull(string text)
        {
            // For example, "ABC\0\0\0" becomes "ABC" and "\0X" becomes an empty string; null input
            // is logged with the current stack trace.
            if (text == null)
            {
                BookFramework.Logger.WriteLine("JallelixContainer.SubString called with null. StackTrace: " + Environment.StackTrace);
                return null;
            }

            int index;
            if ((index = text.IndexOf('\0')) != -1)
            {
                return text.Substring(0, index);
            }

            return text;
        }

        #region IDispose メンバ

        /// <summary>
        /// Set only by LoadBookHeader when access to the file is denied.
        /// </summary>
        private bool DoUnload
        {
            get { return doUnload; }
            set { doUnload = value; }
        }

        public void Dispose()
        {
            // リソースの解放
            this.DisposeResources(true);
            // ファイナライザを呼ばないようにする
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// On the finalizer path (disposing false) only the disposed flag is set, so no managed
        /// objects are touched.
        /// </summary>
        protected virtual void DisposeResources(bool disposing)
        {
            if (this._IsDisposed) return;

            if (disposing)
            {
                // ページ画像ロード中のスレッドを終了させる
                if (this.pageLoader != null)
                {
                    // The field is cleared before the loader is disposed so that PageLoadCommit
                    // and ClearCache see no loader and become no-ops.
                    LordaDor.PageLoader loader = this.pageLoader;
                    this.pageLoader = null;
                    loader.Dispose();
                }

                this.ReleaseResources();
                // An InvalidOperationException from GetPages or from any Purge ends the loop and
                // is ignored, leaving later pages as they are.
                try { if (this.GetPages() != null) Array.ForEach(this.GetPages(), m => m.Purge()); }
                catch (InvalidOperationException) { }
                // Going through the setters disposes the cached image streams.
                this.Thumbnail = null;
                this.Spine = null;
            }

            this._IsDisposed = true;
        }

        ~BookContainer()
        {
            this.DisposeResources(false);
        }

        #endregion

        #region バージョン情報

        /// <summary>
        /// Unknown, or any version without a string, gives an empty string rather than an
        /// exception.
        /// </summary>
        internal static string GetVersionString(JallelixContainerVersion version)
        {
            if (!versionStrings.ContainsKey(version))
                return string.Empty;

            return versionStrings[version];
        }

        /// <summary>
        /// Only Version100Minor500 carries a minor tag; every other version gives an empty string.
        /// </summary>
        internal static string GetMinorVersionTag(JallelixContainerVersion version)
        {
            return version == JallelixContainerVersion.Version100Minor500 ? BookVersionInfo.VersionTag : string.Empty;
        }

        /// <summary>
        /// Matching uses exact string equality; the minor tag matters only for the 1.00 string, and
        /// an unmatched or null version gives Unknown.
        /// </summary>
        internal static JallelixContainerVersion ParseVersion(string version, string minorVersion)
        {
            if (version == versionStrings[JallelixContainerVersion.Version100])
                return minorVersion == BookVersionInfo.VersionTag ? JallelixContainerVersion.Version100Minor500 : JallelixContainerVersion.Version100;

            if (version == versionStrings[JallelixContainerVersion.Version200])
                return JallelixContainerVersion.Version200;

            if (version == versionStrings[JallelixContainerVersion.Version300])
                return JallelixContainerVersion.Version300;

            if (version == versionStrings[JallelixContainerVersion.Version400])
                return JallelixContainerVersion.Version400;

            if (version == versionStrings[JallelixContainerVersion.Version410])
                return JallelixContainerVersion.Version410;

            if (version == versionStrings[JallelixContainerVersion.Version420])
                return JallelixContainerVersion.Version420;

            if (version == versionStrings[JallelixContainerVersion.Version500])
                return JallelixContainerVersion.Version500;

            return JallelixContainerVersion.Unknown;
        }

        #endregion

        protected void ApplyZoom(float zoom)
        {
        }

        /// <summary>
        /// A book with no pages returns false without changing Available, while an Unknown format
        /// version also clears Available.
        /// </summary>
        protected bool IsPageAvailable()
        {
            if (this.PageCount <= 0)
            {
                return false;
            }

            if (this.GetFormatVersion() == JallelixContainerVersion.Unknown)
            {
                Available = false;
                return false;
            }

            return true;
        }

        /// <summary>
        /// Streaming alternative to LoadBookHeader: no file check is made, and the book is marked
        /// available and switched to the streaming loader.
        /// </summary>
        protected void SetFileSize(uint size)
        {
            fileSize = size;
            Available = true;
            UseStreamingPageLoader();
        }

        /// <summary>
        /// A missing file or null path returns false at once; otherwise the file size is recorded
        /// before OnFilePathChanged so that the subclass can use it.
        /// </summary>
        internal virtual bool LoadBookHeader()
        {
            string filePath = FilePath;

            if (filePath == null || !File.Exists(filePath))
            {
                Available = false;
                return false;
            }

            try
            {
                fileSize = (uint)new FileInfo(filePath).Length;

                OnFilePathChanged(filePath);

                Available = true;
                return true;
            }
            catch (UnauthorizedAccessException)
            {
                // Access denial only sets the unload flag, while the other handled failures also
                // release resources; all of them end with Available false, and exceptions of any
                // other type propagate.
                DoUnload = true;
            }
            catch (NotSupportedException)
            {
                ReleaseResources();
            }
            catch (LorneRia.JallelixExtractException ex)
            {
                BookFramework.Logger.WriteLine($"LoadBookHeader got JallelixExtractException: {ex}");
                ReleaseResources();
            }
            catch (ZalroTra.EbipreExtractException ex2)
            {
                BookFramework.Logger.WriteLine($"LoadBookHeader got EbipreExtractException: {ex2}");
                ReleaseResources();
            }

            Available = false; return false;
        }

        /// <summary>
        /// The key is written into the book file itself, opened for read and write with sharing
        /// allowed; any failure is logged with the book ID and reported as false.
        /// </summary>
        bool BookFramework.IBook.UpdateExpireDate(string licenseKeyContainer)
        {
            try
            {
                using (var stream = new FileStream(FilePath, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite))
                {
                    BookKeyWriter.WriteVersion4Key(stream, new HexKeyRepresentation(licenseKeyContainer));
                }
                return true;
            }
            catch (Exception ex)
            {
                BookFramework.Logger.WriteLine($"JallelixContainer.UpdateExpireDate(): Exception Occurred at WriteVersion4Key - TargetBookID: {ID}\n{ex}");
            }
            return false;
        }

        /// <summary>
        /// Sizes the stream from the bitmap: for example, 1000×800 at 32 bits per pixel gives
        /// 1000·800·32/8·1.5 = 4,800,000 bytes; the stream is not rewound after Save.
        /// </summary>
        internal static UnmanagedMemoryStream CreateImageStream(Image img, ImageFormat format)
        {
            double dataSize = (double)img.Width * img.Height * Image.GetPixelFormatSize(img.PixelFormat) / 8d * 1.5d;
            var stream = new LorneRia.ReadWriteUnmanagedMemoryStream(0L, (long)dataSize);
            img.Save(stream, format);
            return stream;
        }

        /// <summary>
        /// Holds the arguments of one PageLoad call until the page loader reads them from the
        /// queue.
        /// </summary>
        internal class PageLoadRequest
        {
            private int pageNumber;
            private Func<BookFramework.IPage, object, IAsyncResult> loadCallback;
            private object pageData;
            private int pageFlag;

            public int GetPageNumber() => pageNumber;
            public void SetPageNumber(int value) => pageNumber = value;
            public Func<BookFramework.IPage, object, IAsyncResult> GetLoadCallback() => loadCallback;
            public void SetLoadCallback(Func<BookFramework.IPage, object, IAsyncResult> value) => loadCallback = value;
            public object GetPageData() => pageData;
            public void SetPageData(object value) => pageData = value;
            public int GetPageFlag() => pageFlag;
            public void SetPageFlag(int value) => pageFlag = value;
        }

        /// <summary>
        /// Draws a diagonal "SAMPLE" watermark over the page; Detect never reports a hit, Visible
        /// always reads true, and setting Visible only raises Invalidate.
        /// </summary>
        private class SampleWatermarkLayer : BookFramework.IPageLayer, IDisposable
        {
            /// <summary>
            /// Shared by every instance and built once, on the first paint.
            /// </summary>
            private static Bitmap watermarkBitmap;

            public event Action Invalidate;

            public void Dispose()
            {
            }

            public string Type
            {
                get { return "SampleLayer"; }
                set { }
            }

            public void OnPaint(Graphics graphics, Rectangle clientRect)
            {
                Bitmap bitmap = this.GetWatermarkBitmap(graphics);
                using (ImageAttributes attributes = new ImageAttributes())
                {
                    // Identity colours with alpha scaled to 0.2, so the watermark is drawn at 20%
                    // opacity.
                    attributes.SetColorMatrix(new ColorMatrix() { Matrix00 = 1f, Matrix11 = 1f, Matrix22 = 1f, Matrix33 = 0.2f, Matrix44 = 1f });
                    // Item1 is used as the scale factor and Item2 as the top-left of the
                    // destination rectangle.
                    Tuple<float, Point> ratio = BookFramework.Drawing.SizeExtentions.GetScaleRatio(bitmap.Size, clientRect.Size, false, false);
                    graphics.DrawImage(bitmap, new Rectangle(ratio.Item2, BookFramework.Drawing.SizeExtentions.Scale(bitmap.Size, ratio.Item1).ToSize()), 0, 0, bitmap.Width, bitmap.Height, GraphicsUnit.Pixel, attributes);
                }
            }

            private Bitmap GetWatermarkBitmap(Graphics graphics)
            {
                if (watermarkBitmap == null)
                {
                    // The text is measured at 72 pixels, and the bitmap is sized to the bounds of
                    // that text box after a -45° rotation.
                    using (Font font = new Font("MS UI Gothic", 72f, GraphicsUnit.Pixel))
                    {
                        SizeF textSize = graphics.MeasureString("SAMPLE", font);
                        Rectangle bounds = GetRotatedBounds(new Rectangle(Point.Empty, Size.Ceiling(textSize)), -45f);
                        watermarkBitmap = new Bitmap(bounds.Width, bounds.Height);
                        using (Graphics bitmapGraphics = Graphics.FromImage(watermarkBitmap))
                        {
                            bitmapGraphics.SmoothingMode = SmoothingMode.AntiAlias;
                            bitmapGraphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
                            // Each transform call is prepended, so points are rotated first and
                            // then shifted by (-Left, -Top), which matches GetRotatedBounds
                            // rotating the same box about the origin.
                            bitmapGraphics.TranslateTransform(-bounds.Left, -bounds.Top);
                            bitmapGraphics.RotateTransform(-45f);
                            bitmapGraphics.DrawString("SAMPLE", font, Brushes.Black, 0f, 0f);
                        }
                    }
                }
                return watermarkBitmap;
            }

            /// <summary>
            /// Rotates the four corners about the origin and unions zero-sized rectangles at them;
            /// for 0,0,100,50 at -45° the corners become (0,0), (71,-70), (107,-35) and (36,36),
            /// giving left 0, top -70, width 107, height 106.
            /// </summary>
            private static Rectangle GetRotatedBounds(Rectangle bounds, float angle)
            {
                double radians = angle * Math.PI / 180d;
                float cosAngle = (float)Math.Cos(radians);
                float sinAngle = (float)Math.Sin(radians);
                Func<Point, Point> rotatePoint = point => Point.Ceiling(new PointF(point.X * cosAngle - point.Y * sinAngle, point.X * sinAngle + point.Y * cosAngle));
                return Rectangle.Union(
                    Rectangle.Union(
                        Rectangle.Union(
                            new Rectangle(rotatePoint(bounds.Location), Size.Empty),
                            new Rectangle(rotatePoint(new Point(bounds.Right, bounds.Top)), Size.Empty)),
                        new Rectangle(rotatePoint(new Point(bounds.Right, bounds.Bottom)), Size.Empty)),
                    new Rectangle(rotatePoint(new Point(bounds.Left, bounds.Bottom)), Size.Empty));
            }

            public bool Visible
            {
                get { return true; }
                set { this.OnInvalidate(); }
            }

            public bool Detect(Point mouse)
            {
                return false;
            }

            private void OnInvalidate()
            {
                Invalidate?.Invoke();
            }
        }
    }
}
