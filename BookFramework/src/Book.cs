/*
 * Declares the contracts for a book in this framework. IBookInfo carries catalogue fields.
 * IBookBase adds pages, chapters, rental and navigation state, and IBook adds page loading, image
 * export and cache control. IBookStreaming extends IBook for books read while they download: it
 * publishes four-value tuples to observers and takes file length, header and body data through its
 * On and Update methods. IChapter and IBookStreamingPageOffset describe chapter entries and
 * page-offset lookups, and the two enums fix the codes for episode parameters and rental state.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.Contracts;
using System.IO;
using System.Windows;

namespace BookFramework
{
    /// <summary>
    /// IBookBase already extends IBookInfo and IDisposable, so listing them again here adds no
    /// members; an IBook is disposable through either path.
    /// </summary>
    public interface IBook : IBookBase, IBookInfo, IDisposable
    {
        IPage PageLoad(int pagecnt, Func<IPage, object, System.IAsyncResult> pageLoadComplete, object data, int pageFlag);
        /// <summary>
        /// Callers may omit alternativeBook and pageFlag. As with any C# optional parameter, the
        /// defaults null and 0 are filled in at the call site from this declaration, not by the
        /// implementing class.
        /// </summary>
        void PageLoadCommit(int center, int add, IBook alternativeBook = null, int pageFlag = 0);
        object ExportImage(int page, int pageFlag = 0);
        PageState PageLoadBackground(IPage page, object resource, int pageFlag = 0);
        void ClearCache(bool all = false);
        bool UpdateExpireDate(string value);
    }

    public interface IBookInfo
    {
        string ID { get; }
        string Name { get; }
        string NameK { get; }
        string SeriesName { get; }
        string SeriesNameK { get; }
        string WriterName { get; }
        string WriterNameK { get; }
        string PublisherName { get; }
        string PublisherNameK { get; }
        string BookClassID { get; }
        string BookDate { get; }
        string ISBN { get; }
        string CCode { get; }
        string Comment { get; }
        /// <summary>
        /// PageCount is the only settable member of IBookInfo; as a ushort it holds 0 to 65535.
        /// </summary>
        ushort PageCount { get; set; }
        string FilePath { get; }
        UnmanagedMemoryStream Thumbnail { get; }
        UnmanagedMemoryStream Spine { get; }
        string TitleWithoutVolumeLabel { get; }
        string VolumeLabel { get; }
        string TitleId { get; }
        int Resolution { get; }
        int VolumeIndex { get; }
    }

    /// <summary>
    /// BookInfo と分けることで
    /// BookInfoだけのものをマスターにロード中に
    /// BookInfoの読み込みを最小にする
    /// BookInfo => BookInfo, IBookIO
    /// BookStreaming => BookInfo, IBookStreaming
    /// </summary>
    public interface IBookBase : IBookInfo, IDisposable
    {
        IEnumerable<IChapter> Chapters { get; }
        bool IsOpenRight { get; }
        RentalState RentalStatus { get; }
        DateTime RentalFinishDate { get; }
        bool HasTranslateBalloon { get; }
        bool Available { get; }
        bool HasKey { get; } // libはunlockされない限りfalseを返します
        IPage GetPage(int page);
        IPage FindPage(Func<IPage, bool> match);
        void ChangeFileReference(string originalPath, string nextPath);
        List<IFont> FontData { get; }
        string GetChapterName(int page);
        string FormatExtention { get; }
        DateTime ExpireTime { get; }
        bool StartsAtCenterfolds { get; }
        bool ChangeNaviPage(bool active);
        bool HasNaviDocument { get; }
        bool IsNaviDocument { get; }
        int Tag1 { get; set; }
        int Tag2 { get; set; }
        IReadOnlyDictionary<EpisodeParamType, string> GetEpisodeParameters();
    }

    /// <summary>
    /// Values run 0 to 7 with no gaps and serve as the keys of the dictionary returned by
    /// IBookBase.GetEpisodeParameters.
    /// </summary>
    public enum EpisodeParamType: int
    {
        EpisodeNumber = 0,
        EpisodeTitle = 1,
        EpisodeSynopsis = 2,
        EpisodeIndex = 3,
        EpisodeIndexBranch = 4,
        EpisodeSubTitle = 5,
        EpisodeHeadline = 6,
        EpisodePostscript = 7,
    }

    public enum RentalState : int
    {
        None = 0,
        Started = 1,
        Finish = 2,
        /// <summary>
        /// Unretained and RentalStatusNotRental are aliases of None, so all three compare equal as
        /// 0, and default(RentalState) is None.
        /// </summary>
        Unretained = None,
        RentalStatusNotRental = None,
    }

    /// <summary>
    /// Observers receive the same Tuple&lt;int, long, int, int&gt; shape that UpdateBodyStream
    /// returns.
    /// </summary>
    public interface IBookStreaming : System.IObservable<Tuple<int, long, int, int>>, IBook
    {
        void OnSetFileLength(long length);
        bool OnCopy(Stream buffer, Action onWriteKey);
        int OnBodyCopy(Stream buffer, long position, Action onWriteKey);
        void DownloadCancelled();
        void SetFileStream(string temporaryFilePath);
        FileStream GetFileStream();
        bool GetHeaderInitialized();
        void DownloadStateInitialize();
        void OnInitialized(Stream buffer, bool[] downloadedPages);
        void OnFileLockClear(System.IO.Stream buffer, bool[] downloadedPages);
        void OnBodyStreamActivate(int start);
        Tuple<int, long, int, int> UpdateBodyStream(int start, Stream buffer, long position, bool cont);
        bool IsAvailable { get; }
        long DownloadSizeGetter();
        long TotalSizeGetter();
        bool[] GetPageLoadMap();
        void SetPageLoadMap(bool[] pageLoadMap);
        void OnChangeDownloadStartPage(int page);
        bool IsPageDownloadCompleted(int page);
        /// <summary>
        /// Onにはじまるメソッドはファイル開放等の後処理を全くしていない
        /// </summary>
        /// <param name="error"></param>
        void OnError(Exception error);
        /// <summary>
        /// 同上
        /// </summary>
        void OnSuspend();
        void OnDeReference();
        void ClearSubscribe();
    }

    public interface IChapter
    {
        string Name { get; }
        /// <summary>
        /// Page is unsigned, while IBookBase.GetChapterName and GetPage take an int, so callers
        /// convert between the two.
        /// </summary>
        uint Page { get; }
        ulong OffsetVal { get; }
    }

    public interface IBookStreamingPageOffset<T>
    {
        /// <summary>
        /// The first tuple item has the type argument T and the second is an int; the other members
        /// use int page indexes and long lengths.
        /// </summary>
        Tuple<T, int> GetLoadedLastPageIndex(int startPageIndex, long loadedBufferLength);
        int GetLocalPageOffset(int pageIndex);
        int GetPageOffset(int pageIndex);
        long GetPageRangeLength(int startPageIndex, int endPageIndex);
    }
}
