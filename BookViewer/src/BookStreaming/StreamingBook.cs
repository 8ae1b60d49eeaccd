/*
 * Keeps a book readable while its file is still being downloaded: received bytes go into a
 * temporary file, and a list with one flag per page records which pages are complete. The
 * downloader feeds the header through OnCopy until the header part is in and the book opens, calls
 * OnInitialized to make it usable, then OnBodyStreamActivate before body chunks arrive through
 * OnBodyCopy or UpdateBodyStream. File regions of missing pages stay locked until their bytes are
 * written. Observers get the next missing page range, then completion or an error, and a latched
 * cancel flag stops further work.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using BookFramework.IO;
using BookViewer;
using LorneRia;
using LordaDor;
using System.Reactive.Subjects;

namespace BookStreaming
{
    #region jallelixStreamingBook class
    //
    // streamingBookを用いるための流用ebibook
    // 基本はebiBook
    // ダウンロード管理の都合上仕方なく作る
    // 基本的にVIEWERが使われているのと概ね同じbook
    internal class StreamingBook : EbixBookModel,
        BookFramework.IBookStreaming,
        IObservable<Tuple<int, long, int, int>>
    {
        /// <summary>
        /// The state is Initializing from construction until OnInitialized, and
        /// DownloadStateInitialize sets it back. Only Usealbe makes IsAvailable true.
        /// </summary>
        private enum StreamingState
        {
            Initializing,
            Usealbe
        }

        /// <summary>
        /// Holds one flag per page, true once that page's bytes are in the temporary file. Every
        /// read and write takes the list's SyncRoot.
        /// </summary>
        private readonly List<bool> _pageLoadMap;
        private TempFileStore _tempFileStore;
        private Subject<Tuple<int, long, int, int>> _reactorSubject;
        private readonly string _id;
        private StreamingState _status;
        /// <summary>
        /// Maps a page index to the position and length of the temporary-file region locked for it.
        /// The entry is removed when that region is unlocked.
        /// </summary>
        private Dictionary<long, Tuple<long, long>> _pageLocker;
        /// <summary>
        /// Holds the end position of the header part, set by the static header scan. It also marks
        /// where body bytes start in the temporary file.
        /// </summary>
        private uint _jallelixTimerDataBlockOffset;
        /// <summary>
        /// Holds 0 or 1, and is read and written only through IsDownloadCancel with Interlocked.
        /// </summary>
        private int _downloadCancelFlag;

        private bool IsBookValueInitialized { get; set; }

        private bool IsApplicationShutdown { get; set; }

        private bool IsDisposed { get; set; }

        private bool IsBodyDownloadStarted { get; set; }

        private int BodyStreamReadPosition { get; set; }

        #region IBookStreaming

        #region property

        public bool[] GetPageLoadMap()
        {
            // Returns a copy, so callers can hold the array while the list keeps changing.
            lock (((ICollection)_pageLoadMap).SyncRoot)
            {
                return _pageLoadMap.ToArray();
            }
        }

        public void SetPageLoadMap(bool[] pageLoadMap)
        {
            lock (((ICollection)_pageLoadMap).SyncRoot)
            {
                _pageLoadMap.Clear();
                _pageLoadMap.AddRange(pageLoadMap);
                // The lock order here is the map's SyncRoot first, then the store.
                if (_tempFileStore == null) return;
                lock (_tempFileStore)
                {
                    var fs = _tempFileStore.GetStream();
                    if (fs == null) return;
                    for (var i = 0; i < _pageLoadMap.Count; i++)
                    {
                        // Any page now marked loaded that still holds a file lock has that region
                        // released and its entry dropped, so the lock table only keeps pages still
                        // missing.
                        if (!_pageLoadMap[i] || !_pageLocker.ContainsKey(i)) continue;
                        fs.Unlock(_pageLocker[i].Item1, _pageLocker[i].Item2);
                        _pageLocker.Remove(i);
                    }
                }
            }
        }

        public bool GetHeaderInitialized()
        {
            return IsBookValueInitialized;
        }

        public void DownloadStateInitialize()
        {
            _status = StreamingState.Initializing;
            // Clears the latched cancel flag, so progress, completion and errors can be reported
            // again.
            IsDownloadCancel = false;
            IsApplicationShutdown = false;
        }

        #endregion

        #endregion

        #region override methods

        public override string ID
        {
            get { return _id; }
        }

        internal override bool LoadBookHeader()
        {
            // The header counts as loaded only once OnInitialized has made the book usable.
            return IsAvailable;
        }

        #endregion

        #region method

        protected override bool ValidatePage(int page)
        {
            if (!IsAvailable) { return false; }
            // Before OnBodyStreamActivate, no page is valid, even if the map marks it loaded. The
            // page index must lie within the map, or the indexer throws.
            if (!IsBodyDownloadStarted) { return false; }
            lock (((ICollection)_pageLoadMap).SyncRoot)
            {
                return _pageLoadMap[page];
            }
        }

        public bool IsAvailable
        {
            get { return _status == StreamingState.Usealbe; }
        }

        #endregion

        public StreamingBook(string filePath, BookFramework.BookId bookId)
            : base(filePath)
        {
            _pageLoadMap = new List<bool>();
            _tempFileStore = new TempFileStore();
            _reactorSubject = new Subject<Tuple<int, long, int, int>>();
            // ID comes from the given BookId, not from the base model.
            _id = bookId.ToString();
            _status = StreamingState.Initializing;

            // Each instance joins the shared StreamingBooks.Books list under its SyncRoot.
            // DisposeResources removes it again.
            lock (((ICollection)StreamingBooks.Books).SyncRoot)
            {
                StreamingBooks.Books.Add(this);
            }
        }

        #region download methods

        public void OnSetFileLength(long length)
        {
            SetFileSize((uint)length);
        }

        public bool OnCopy(Stream buffer, Action onWriteKey)
        {
            // Yields true while more header data is needed or the book could not be opened yet,
            // and false once the header is written and the book is open.
            return !WaitingForkeyWriteJallelixTimerDataBlock(buffer, onWriteKey,
                _tempFileStore.GetPath(), _tempFileStore.WriteRange);
        }

        public int OnBodyCopy(Stream buffer, long position, Action onWriteKey)
        {
            // Gives 0 before OnBodyStreamActivate. Otherwise it gives the byte count of the chunk
            // written into pages, or 0 when nothing was written.
            if (!IsBodyDownloadStarted) { return 0; }
            var next = UpdateBodyStream(BodyStreamReadPosition, buffer, position, true);
            return (next == null ? 0 : next.Item1);
        }

        public void SetFileStream(string temporaryFilePath)
        {
            // Has no effect once a stream is attached, so only the first call picks the file.
            _tempFileStore.AttachFile(temporaryFilePath);
        }

        public FileStream GetFileStream()
        {
            return _tempFileStore.GetStream();
        }

        public void DownloadCancelled()
        {
            if (_tempFileStore != null)
            {
                // Marks the file temporary, so TempFileStore.Dispose deletes it when the store is
                // disposed.
                _tempFileStore.SetTemporary(true);
            }
        }

        /// <summary>
        /// The map is filled before the state turns usable, because ValidatePage reads the map once
        /// IsAvailable is true. A null map means no page is loaded yet.
        /// </summary>
        public void OnInitialized(Stream buffer, bool[] downloadedPageadMap)
        {
            SetPageLoadMap((downloadedPageadMap != null ? downloadedPageadMap : (new bool[PageCount])));
            _status = StreamingState.Usealbe;
        }
        #endregion

        #region public method

        public void OnFileLockClear(Stream buffer, bool[] downloadedPageadMap)
        {
            if (_tempFileStore == null) return;
            if (_pageLocker == null) return;
            // Releases every remaining page lock whose index is below the map's length, whatever
            // the flags say, and leaves the map itself unchanged.
            lock (_tempFileStore)
            {
                var fs = _tempFileStore.GetStream();
                if (fs == null) return;
                for (var i = 0; i < downloadedPageadMap.Length; i++)
                {
                    if (!_pageLocker.ContainsKey(i)) continue;
                    fs.Unlock(_pageLocker[i].Item1, _pageLocker[i].Item2);
                    _pageLocker.Remove(i);
                }
            }
        }

        public void OnBodyStreamActivate(int start)
        {
            // The start page is kept as the starting point that OnBodyCopy passes on.
            IsBodyDownloadStarted = true;
            BodyStreamReadPosition = start;
        }

        public Tuple<int, long, int, int> UpdateBodyStream(int start, Stream buffer, long position, bool cont)
        {
            if (IsDownloadCancel) { return null; }
            // Asks the base model for the last page covered up to the end of this chunk. When it
            // gives none, the fallback scan takes the last page of the loaded run beginning at
            // start.
            var last = GetLoadedLastPageIndex2(start, position + buffer.Length);
            if (last == null)
            {
                lock (((ICollection)_pageLoadMap).SyncRoot)
                {
                    for (var i = start; i < _pageLoadMap.Count; i++)
                    {
                        if (_pageLoadMap[i])
                        {
                            last = i;
                            continue;
                        }
                        break;
                    }
                }
            }
            if (last == null)
            {
                return null;
            }
            // Only pages from start to last that are not yet flagged are written, so a chunk that
            // repeats known pages writes nothing new.
            var newlyCreatedPages = new List<int>();
            lock (((ICollection)_pageLoadMap).SyncRoot)
            {
                for (var i = start; i <= last; i++)
                {
                    if (!_pageLoadMap[i])
                    {
                        newlyCreatedPages.Add(i);
                    }
                }
            }
            int reached = 0;
            if (newlyCreatedPages.Count > 0)
            {
                var rStart = GetLocalPageOffset2(start);
                foreach (var page in newlyCreatedPages)
                {
                    var pos = (uint)GetLocalPageOffset2(page);
                    uint end;
                    if (page + 1 == GetPageCountValue())
                    {
                        end = fileSize;
                    }
                    else
                    {
                        end = (uint)GetLocalPageOffset2(page + 1);
                    }
                    // s is the page's place in the buffer, and l is clipped to what the buffer
                    // holds. Example: with rStart = 1000 and position = 0, a page spanning 1000 to
                    // 1500 and a buffer of 800 bytes gives s = 0, l = 500 and reached = 500. The
                    // next page, spanning 1500 to 2200, gives s = 500 and l = 300, and reached
                    // becomes 800.
                    var s = pos - (rStart + position);
                    var l = Math.Min(end - pos, buffer.Length - s);
                    var temp = new byte[l];
                    buffer.Seek(s, SeekOrigin.Begin);
                    buffer.Read(temp, 0, temp.Length);
                    FileStream lfs;
                    if (_tempFileStore != null)
                    {
                        using (var m = new System.IO.MemoryStream(temp))
                        {
                            lock (buffer)
                            {
                                lock (_tempFileStore)
                                {
                                    // WriteFrom adds the body offset to pos, so the page lands
                                    // after the header part in the temporary file.
                                    lfs = _tempFileStore.WriteFrom(m, pos);
                                }
                            }
                        }
                    }
                    else
                    {
                        throw new MissingStreamException();
                    }

                    // The flag is set and the page's file lock released under the map lock, so a
                    // reader that sees the flag also finds the region unlocked.
                    lock (((ICollection)_pageLoadMap).SyncRoot)
                    {
                        _pageLoadMap[page] = true;
                        lfs.Unlock(_pageLocker[page].Item1, _pageLocker[page].Item2);
                        _pageLocker.Remove(page);
                    }
                    reached = (int)(pos + l - (rStart + position));
                }
            }
            // An empty map also counts as complete, because All gives true for no elements. A
            // failure while flushing or completing is passed to observers as an error and not
            // thrown.
            if (IsDownloadCompleted)
            {
                try
                {
                    FlushStream();
                    OnDownloadCompleted();
                }
                catch (Exception e)
                {
                    OnError(e);
                }
                return null;
            }
            else
            {
                Tuple<int, long, int, int> result;
                // Without cont, the next missing range from start is returned, wrapping to page 0.
                // With cont, only the reached byte count is returned in Item1.
                if (!cont)
                {
                    result = FindNextMissingRange(start);
                    if (result == null)
                    {
                        return FindNextMissingRange(0);
                    }
                }
                else
                {
                    result = new Tuple<int, long, int, int>(reached, 0, 0, 0);
                }
                return result;
            }
        }

        #endregion

        #region Subscribe

        /// <summary>
        /// Finds the first missing page at or after start and the end of its run, which is
        /// exclusive. With the map [T, F, F, T] and start = 0 this gives pages 1 to 3. Null when no
        /// page at or after start is missing.
        /// </summary>
        private Tuple<int, long, int, int> FindNextMissingRange(int start)
        {
            lock (((ICollection)_pageLoadMap).SyncRoot)
            {
                for (int startTmp = start; startTmp < _pageLoadMap.Count; startTmp++)
                {
                    if (!_pageLoadMap[startTmp])
                    {
                        // endTmp may reach Count, so a run of missing pages that goes to the end
                        // of the map ends at Count.
                        for (var endTmp = startTmp + 1; endTmp <= _pageLoadMap.Count; endTmp++)
                        {
                            if (endTmp >= _pageLoadMap.Count || _pageLoadMap[endTmp])
                            {
                                return GetPageOffsetInfo(startTmp, endTmp);
                            }
                        }
                    }
                }
            }
            return null;
        }

        private bool IsDownloadCancel
        {
            // CompareExchange with equal values reads the flag atomically without changing it.
            get { return Interlocked.CompareExchange(ref _downloadCancelFlag, 0, 0) != 0; }
            set { Interlocked.Exchange(ref _downloadCancelFlag, (value ? 1 : 0)); }
        }

        private void FlushStream()
        {
            lock (_tempFileStore)
            {
                _tempFileStore.FlushStream();
            }
        }

        public long DownloadSizeGetter()
        {
            if (!IsAvailable) { return 0; }
            lock (((ICollection)_pageLoadMap).SyncRoot)
            {
                // Counts loaded pages, not bytes, and is 0 until the book is usable.
                return _pageLoadMap.Count(b => b);
            }
        }

        public long TotalSizeGetter()
        {
            // Before the book is usable this returns the fixed value 999999. Afterwards it returns
            // the page count, to match DownloadSizeGetter.
            if (!IsAvailable) { return 999999; }
            lock (((ICollection)_pageLoadMap).SyncRoot)
            {
                return _pageLoadMap.Count;
            }
        }

        public void OnDeReference()
        {
            // The store is released only after both this call and disposal have happened, in
            // either order. If disposal came first, the store is released here. Otherwise
            // DisposeResources sees the shutdown flag and releases it.
            if (IsDisposed) { DisposeFileStream(); }
            IsApplicationShutdown = true;
        }

        private void DisposeFileStream()
        {
            if (_tempFileStore != null)
            {
                lock (_tempFileStore)
                {
                    using (_tempFileStore)
                    {
                        // Flushing happens only for a complete download. Disposing the store then
                        // deletes its file if it was marked temporary.
                        if (IsDownloadCompleted)
                        {
                            _tempFileStore.FlushStream();
                        }
                    }
                    // Clearing the field makes later calls see no store: UpdateBodyStream throws
                    // MissingStreamException, and the lock-clearing methods return early.
                    _tempFileStore = null;
                }
            }
        }

        public IDisposable Subscribe(IObserver<Tuple<int, long, int, int>> observer)
        {
            return _reactorSubject.Subscribe(observer);
        }

        public void ClearSubscribe()
        {
            // Disposing the old subject drops every current observer. Only subscribers after this
            // call get events from the new subject.
            _reactorSubject.Dispose();
            _reactorSubject = null;
            _reactorSubject = new Subject<Tuple<int, long, int, int>>();
        }

        public void OnChangeDownloadStartPage(int page)
        {
            if (IsDownloadCancel) { return; }
            // Looks from the requested page first, then wraps to page 0. Nothing is sent when
            // every page is loaded or the download was cancelled.
            var range = FindNextMissingRange(page) ?? FindNextMissingRange(0);
            if (range == null) { return; }
            _reactorSubject.OnNext(range);
        }

        private void OnDownloadCompleted()
        {
            if (IsDownloadCancel) { return; }
            // Completion, errors and suspension all latch the flag, so only the first of them
            // acts, and observers get at most one OnCompleted or OnError from these paths.
            IsDownloadCancel = true;
            _reactorSubject.OnCompleted();
        }

        public void OnError(Exception error)
        {
            if (IsDownloadCancel) { return; }
            IsDownloadCancel = true;
            _reactorSubject.OnError(error);
        }

        #endregion
        public void OnSuspend()
        {
            if (IsDownloadCancel) { return; }
            IsDownloadCancel = true;
        }
        #region other

        protected override void DisposeResources(bool disposing)
        {
            // A second disposal returns at once, so the base cleanup and the list removal run only
            // once.
            if (IsDisposed) { return; }
            try
            {
                if (IsApplicationShutdown)
                {
                    DisposeFileStream();
                }
                IsDisposed = true;
            }
            finally
            {
                // These run in finally, so the base resources are freed and the book leaves the
                // shared list even if releasing the store throws.
                base.DisposeResources(disposing);
                lock (((ICollection)StreamingBooks.Books).SyncRoot)
                {
                    StreamingBooks.Books.Remove(this);
                }
            }
        }

        /// <summary>
        /// Returns false while the header is incomplete or the book cannot be opened, so the caller
        /// can retry with more data. An JallelixExtractException propagates.
        /// </summary>
        private bool WaitingForkeyWriteJallelixTimerDataBlock(Stream file, Action copyCallback, string filePath, Func<Stream, uint, uint, FileStream> writeRange)
        {
            lock (file)
            {
                // Gives false until the stream holds the whole header part, and the out value then
                // marks its end.
                if (!WaitingForkeyWriteJallelixTimerDataBlock(file, out _jallelixTimerDataBlockOffset))
                {
                    return false;
                }

                // The key-write callback runs only once the header part is complete, before any
                // byte is copied.
                copyCallback();

                // Copies the first _jallelixTimerDataBlockOffset bytes into the temporary file.
                var fs = writeRange(file, _jallelixTimerDataBlockOffset, fileSize);

                var pos = _jallelixTimerDataBlockOffset;
                var length = fileSize - _jallelixTimerDataBlockOffset;

                EbixBook book;
                try
                {
                    // The region past the header part, not yet received, stays locked while the
                    // book is opened from the temporary file path. The finally below unlocks it
                    // whatever the outcome and ignores an IOException from the unlock.
                    fs.Lock(pos, length);

                    book = OpenEbixBook(filePath);

                    // A book without a page list counts as not ready yet, so the caller can retry
                    // with more data.
                    if (book.PageDataList == null) { return false; }
                    this.book = new EbixBookModel.EbixBookHolder(book);

                    SetCurrentBook(book);

                    IsBookValueInitialized = true;
                }
                catch (JallelixExtractException)
                {
                    throw;
                }
                catch
                {
                    return false;
                }
                finally
                {
                    try
                    {
                        fs.Unlock(pos, length);
                    }
                    catch (IOException)
                    {
                    }
                }
                // Starts a fresh lock table and locks each page's region, so the regions stay
                // closed to others until UpdateBodyStream, SetPageLoadMap or OnFileLockClear
                // releases them.
                _pageLocker = new Dictionary<long, Tuple<long, long>>();

                for (var i = 0; i < book.PageDataList.Length; i++)
                {
                    var b = book.PageDataList[i];
                    fs.Lock(b.Position, b.Length);
                    _pageLocker.Add(i, new Tuple<long, long>(b.Position, b.Length));
                }
            }
            // HasKey is set only when IsPageAvailable is true, but the header counts as done
            // either way.
            if (!IsPageAvailable())
            {
                return true;
            }
            HasKey = true;
            return true;
        }

        /// <summary>
        /// Follows a chain of 32-bit fields to find where the header part ends (lastPosition: the
        /// end position, not the local offset of the same name). Any field beyond the data received
        /// so far gives false. StreamingBook2 uses it too.
        /// </summary>
        internal static bool WaitingForkeyWriteJallelixTimerDataBlock(Stream sourceStream, out uint lastPosition)
        {
            lastPosition = 0;
            lock (sourceStream)
            {
                // Disposing the reader puts the stream back at the position it had, so scanning
                // does not move the caller's read position.
                using (var reader = new HeaderReader(sourceStream))
                {
                    var bodyLength = reader.ReadUInt32At(100);
                    if (!bodyLength.HasValue)
                    {
                        return false;
                    }
                    var headerLength = reader.ReadUInt32At(bodyLength.Value + 4);
                    if (!headerLength.HasValue)
                    {
                        return false;
                    }
                    var keyLength = reader.ReadUInt32At(bodyLength.Value + headerLength.Value);
                    if (!keyLength.HasValue)
                    {
                        return false;
                    }
                    // Example: bodyLength 200, headerLength 50 and keyLength 30 give 280. With
                    // dataBlockSize 16 and callExeOffset 8, lastPosition is 304, and a stream
                    // shorter than 304 bytes gives false.
                    var jallelixTimerDataBlockOffset = bodyLength.Value + headerLength.Value + keyLength.Value;

                    var dataBlockSize = reader.ReadUInt32At(jallelixTimerDataBlockOffset + 4);
                    if (!dataBlockSize.HasValue)
                    {
                        return false;
                    }

                    var callExeOffset = reader.ReadUInt32At(jallelixTimerDataBlockOffset + 28);
                    if (!callExeOffset.HasValue)
                    {
                        return false;
                    }
                    lastPosition = jallelixTimerDataBlockOffset + dataBlockSize.Value + callExeOffset.Value;

                    if (sourceStream.Length < lastPosition)
                    {
                        return false;
                    }
                    return true;
                }
            }
        }

        public bool IsPageDownloadCompleted(int page)
        {
            // Monitor locks are reentrant, so ValidatePage can take the same SyncRoot again inside
            // this lock.
            lock (((ICollection)_pageLoadMap).SyncRoot)
            {
                return ValidatePage(page);
            }
        }

        private bool IsDownloadCompleted
        {
            get
            {
                lock (((ICollection)_pageLoadMap).SyncRoot)
                {
                    return _pageLoadMap.All(b => b);
                }
            }
        }
        #endregion

        public class MissingStreamException : Exception
        {
            public MissingStreamException()
            {
            }
        }

        /// <summary>
        /// Owns the temporary file that receives header and page bytes. The header part is written
        /// at position 0, and pages are written at BodyOffset plus their local offset. When marked
        /// temporary, its file is deleted on dispose.
        /// </summary>
        internal class TempFileStore : IDisposable
        {
            private FileStream _stream;
            private string _path;
            private bool _isTemporary;

            public string GetPath()
            {
                return _path;
            }

            private void SetPath(string path)
            {
                _path = path;
            }

            private long BodyOffset { get; set; }

            private long TotalLength { get; set; }

            public bool IsTemporary()
            {
                return _isTemporary;
            }

            public void SetTemporary(bool value)
            {
                _isTemporary = value;
            }

            internal TempFileStore()
            {
                SetTemporary(false);
            }

            internal void AttachStream(FileStream stream)
            {
                _stream = stream;
                SetPath(stream.Name);
            }

            /// <summary>
            /// StreamingBook's and StreamingBook2's SetFileStream: see StreamingBook.SetFileStream.
            /// </summary>
            internal void AttachFile(string temporaryFilePath)
            {
                if (GetStream() != null) { return; }
                if (File.Exists(temporaryFilePath))
                {
                    // An existing file is reopened for read and write, so bytes from an earlier
                    // session are kept. Otherwise a new empty temporary file is used. Both allow
                    // other readers.
                    AttachStream(new FileStream(temporaryFilePath, FileMode.Open, FileAccess.ReadWrite, FileShare.Read));
                }
                else
                {
                    AttachStream(new FileStream(Path.GetTempFileName(), FileMode.Truncate, FileAccess.ReadWrite, FileShare.Read));
                }
            }

            internal FileStream GetStream()
            {
                return _stream;
            }

            internal FileStream WriteRange(Stream source, uint offset, uint length)
            {
                // Remembers where body bytes start, so WriteFrom can place pages after the header
                // part. Only the first offset bytes of the source are copied, at file position 0.
                BodyOffset = offset;
                TotalLength = length;
                CopyFrom(source, 0, offset);
                _stream.Flush();
                return _stream;
            }

            internal FileStream WriteFrom(Stream source, long position)
            {
                // Copies the whole source, read from its beginning, into the file at BodyOffset
                // plus position.
                CopyFrom(source, BodyOffset + position, source.Length);
                _stream.Flush();
                return _stream;
            }

            private void CopyFrom(Stream source, long position, long count)
            {
                _stream.Seek(position, SeekOrigin.Begin);
                var originalPosition = source.Position;
                // The source is read from its start and its position is restored in finally, so
                // callers keep their own read position.
                source.Position = 0;
                try
                {
                    StreamExtension.CopyTo(source, _stream, 4096, count);
                }
                finally
                {
                    source.Position = originalPosition;
                }
            }

            internal void FlushStream()
            {
                if (_stream != null)
                {
                    _stream.Flush();
                }
            }

            public void Dispose()
            {
                // Once the stream is cleared, a second Dispose does nothing. The file is deleted
                // only when it was marked temporary.
                if (_stream != null)
                {
                    _stream.Dispose();
                    _stream = null;
                    if (File.Exists(GetPath()) && IsTemporary())
                    {
                        File.Delete(GetPath());
                    }
                }
            }
        }

        /// <summary>
        /// Reads 32-bit values at absolute positions of a stream that may still be growing, and
        /// restores the stream's position on dispose.
        /// </summary>
        private class HeaderReader : IDisposable
        {
            private readonly byte[] _buffer;
            private readonly Stream _stream;
            private readonly long _originalPosition;

            internal HeaderReader(Stream stream)
            {
                _buffer = new byte[4];
                _stream = stream;
                _originalPosition = stream.Position;
            }

            internal uint? ReadUInt32At(long position)
            {
                // Gives null when fewer than four bytes exist at that position, which callers
                // treat as data not yet received.
                if (_stream.Length < position + 4)
                {
                    return null;
                }
                _stream.Seek(position, SeekOrigin.Begin);
                _stream.Read(_buffer, 0, _buffer.Length);
                uint offset = 0;
                // The four bytes are decoded by BookFramework.Util.ReadUInt32, which sets the byte
                // order.
                return BookFramework.Util.ReadUInt32(_buffer, ref offset);
            }

            public void Dispose()
            {
                _stream.Position = _originalPosition;
            }
        }
    }
    #endregion
}
