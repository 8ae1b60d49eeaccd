/*
 * Buffers incoming download bytes in a memory stream and passes them to subscribed handlers,
 * acting as an event hub that other components wire up. Open stores the book's details, raises
 * Start, lets the caller prime the buffer and then raises StartStreaming. Each Write appends bytes
 * and calls OnCopy, which feeds the whole buffer to Copy until OnInitialized switches to BodyCopy
 * mode; from then on consumed bytes are cut off the front and Position advances. Progress tuples
 * pass through an inner Rx subject, and completion or error also sets Completed for blocking
 * waiters. Dispose tears down the buffer, the wait handle and, when flagged, the streaming object.
 */
using System;
using System.IO;
using System.Threading;
using System.Reactive.Subjects;

namespace BookFramework.Download
{
    public class ShadowCopy : ISubject<Tuple<int, long, int, int>>, IDisposable
    {
        /// <summary>
        /// Holds bytes written but not yet consumed by BodyCopy, and is the object locked around
        /// buffer access; it is replaced by a new stream whenever a partial consume leaves a tail.
        /// </summary>
        private MemoryStream _buffer = new MemoryStream();
        private FileStream _fileBuffer;
        private MemoryStream Buffer { get { return _buffer; } }
        private FileStream FileBuffer { get { return _fileBuffer; } }
        /// <summary>
        /// Running count of body bytes consumed by BodyCopy, handed back to BodyCopy and
        /// UpdateBodyStream; StartStreaming and ResetBodyStream reset it to zero.
        /// </summary>
        private long Position { get; set; }
        public string FilePath { get; private set; }
        public string BookUID { get; set; }
        public BookId BookId { get; private set; }
        public string Url { get; private set; }
        public string Ext { get; private set; }
        public long StartPosition { get; set; }
        public DateTime LastModifiedDateTime { get; set; }
        public bool[] PageLoadMap { get; set; }
        public bool HeaderInitialized { get; set; }
        public long FileLength { get; private set; }
        public IBookStreaming BookStreaming { get; set; }
        /// <summary>
        /// Both sizes come from the getter delegates near the end of the class and read as 0 while
        /// no getter is set.
        /// </summary>
        public long DownloadSize { get { return GetDownloadSize(); } }
        public long TotalSize { get { return GetTotalSize(); } }
        public bool IsAvailable { get; set; }
        public string BookTitle { get; private set; }
        public bool Resuming { get; set; }
        public bool NeedsToDisposeBookStreaming { get; set; }
        public event Func<Stream, Action, bool> Copy;
        public event Func<Stream, long, Action, int> BodyCopy;
        private bool _isInitialized;
        /// <summary>
        /// Before initialization, the Copy handler's verdict is returned to Write. In body mode the
        /// result is always false, and the method's work is to drop whatever BodyCopy reports as
        /// consumed.
        /// </summary>
        private bool OnCopy()
        {
            if (!_isInitialized)
            {
                var handler = Copy;
                if (handler != null)
                    return handler(Buffer, OnWriteKey);
            }
            else
            {
                var handler = BodyCopy;
                if (handler != null)
                {
                    // The handler reads the buffer against the current body Position and returns
                    // how many bytes it consumed; zero or a negative count leaves the buffer and
                    // Position untouched.
                    var size = handler(Buffer, Position, OnWriteKey);
                    if (size > 0)
                    {
                        lock (_buffer)
                        {
                            // Example: with a 10000-byte buffer and 4096 bytes consumed, Position
                            // grows by 4096, the read position moves to 4096, and the remaining
                            // 5904 bytes are copied into a fresh stream that replaces the old one.
                            Position += size;
                            _buffer.Position = size;
                            var remainingSize = (int)(_buffer.Length - size);
                            if (remainingSize > 0)
                            {
                                // 残りを新しいBufferを作ってCopyする。そのときのSeek量を削ってからCopyするとメモリに対して効率が落ちるので、新しいBufferを作って効率を上げる。
                                var buffer = new MemoryStream();
                                // CopyTo copies from the current position to the end, so only the
                                // unconsumed tail moves; the new stream is left positioned after
                                // it, so later writes append.
                                _buffer.CopyTo(buffer, remainingSize);
                                _buffer.Dispose();
                                _buffer = buffer;
                            }
                            else
                                _buffer.SetLength(0);   // 残りが無い場合はBufferを空にする。
                        }
                    }
                }
            }
            return false;
        }
        public event Action<Stream> WriteKey;
        private void OnWriteKey()
        {
            var handler = WriteKey;
            if (handler != null)
                handler(Buffer);
        }
        public bool Write(byte[] data, int length)
        {
            lock (_buffer)
                _buffer.Write(data, 0, length);
            return OnCopy();
        }

        public event Action<long> SetFileLength;

        /// <summary>
        /// The reported length includes bytes still buffered: a length of 1000 with 200 buffered
        /// bytes gives 1200, both to handlers and to FileLength.
        /// </summary>
        public void OnSetFileLength(long length)
        {
            var handler = SetFileLength;
            if (handler != null)
                handler(length + Buffer.Length);
            FileLength = length + Buffer.Length;
        }

        public event Action<Stream> Initialized;
        public void OnInitialized()
        {
            // The flag is set before the handlers run, so a write made from inside an Initialized
            // handler already goes to BodyCopy.
            _isInitialized = true;
            var handler = Initialized;
            if (handler != null)
                handler(Buffer);
        }
        public event Action<Stream> FileLockClear;
        public void OnFileLockClear()
        {
            var handler = FileLockClear;
            if (handler != null)
                handler(Buffer);
        }
        public event Action<int> BodyStreamActivate;
        private void OnBodyStreamActivate(int start)
        {
            var handler = BodyStreamActivate;
            if (handler != null)
                handler(start);
        }
        /// <summary>
        /// Empties the buffer and the body position under the buffer lock before raising
        /// BodyStreamActivate, so the activated stream starts from zero bytes.
        /// </summary>
        public void ResetBodyStream(int start)
        {
            lock (Buffer)
            {
                Buffer.Position = 0;
                Buffer.SetLength(0);
                Position = 0;
            }
            OnBodyStreamActivate(start);
        }
        public readonly ManualResetEventSlim Completed = new ManualResetEventSlim(false);
        public event Func<int, Stream, long, Tuple<int, long, int, int>> UpdateBodyStream;
        /// <summary>
        /// Gives the handler the live buffer and the body position; returns null when nothing is
        /// subscribed.
        /// </summary>
        private Tuple<int, long, int, int> OnUpdateBodyStream(int start)
        {
            var handler = UpdateBodyStream;
            if (handler != null)
                return handler(start, _buffer, Position);
            return null;
        }
        public Tuple<int, long, int, int> FinishBodyStream(int start)
        {
            return OnUpdateBodyStream(start);
        }
        public event Action<Exception> BookLoadError;
        public void OnBookLoadError(Exception error)
        {
            var handler = BookLoadError;
            if (handler != null)
                handler(error);
        }
        public event Action Start;
        private void OnStart()
        {
            var handler = Start;
            if (handler != null)
                handler();
        }
        public event Action StartStreaming;
        private void OnStartStreaming()
        {
            var handler = StartStreaming;
            if (handler != null)
                handler();
            // Position is zeroed after the StartStreaming handlers run, so any position they set
            // is overwritten.
            Position = 0;
        }
        public void Open(string filePath, BookId bookId, string url, string bookName, long startPosition, string bookExtention, DateTime lastModifiedDateTime, Action<Stream> onDownloadStart, Action<Stream> onWriteKey)
        {
            FilePath = filePath;
            BookTitle = bookName;
            BookId = bookId;
            Url = url;
            // Assignment replaces every handler already attached to WriteKey with this single
            // callback.
            WriteKey = onWriteKey;
            StartPosition = startPosition;
            Ext = bookExtention;
            LastModifiedDateTime = lastModifiedDateTime;
            OnStart();

            // The caller's setup callback receives the buffer under its lock, after Start and
            // before StartStreaming.
            lock (_buffer)
                onDownloadStart(_buffer);

            OnStartStreaming();
        }
        private long GetDownloadSize()
        {
            var handler = DownloadSizeGetter;
            if (handler == null)
                return 0;
            return handler();
        }
        private long GetTotalSize()
        {
            var handler = TotalSizeGetter;
            if (handler == null)
                return 0;
            return handler();
        }

        private readonly Subject<Tuple<int, long, int, int>> _subject = new Subject<Tuple<int, long, int, int>>();
        /// <summary>
        /// Completion and error both set Completed so that threads waiting on it wake up; OnNext
        /// leaves it alone, and OnStateInitialize resets it for a new run.
        /// </summary>
        public void OnCompleted()
        {
            _subject.OnCompleted();
            Completed.Set();
        }
        public void OnStateInitialize()
        {
            Completed.Reset();
        }
        public void OnError(Exception error)
        {
            _subject.OnError(error);
            Completed.Set();
        }
        public void OnNext(Tuple<int, long, int, int> value)
        {
            _subject.OnNext(value);
        }
        public IDisposable Subscribe(IObserver<Tuple<int, long, int, int>> observer)
        {
            return _subject.Subscribe(observer);
        }
        public event Func<bool> NeedCancel;
        public bool OnNeedCancel()
        {
            var handler = NeedCancel;
            // Returns false when nothing is subscribed; with several handlers, the delegate call
            // returns only the last one's answer.
            return handler != null && handler();
        }
        public event Action DoCancel;
        public void OnDoCancel()
        {
            var handler = DoCancel;
            if (handler != null)
                handler();
            // DoCancel handlers run before Cancel, and once Dispose has run the chain throws
            // ObjectDisposedException from OnCancel.
            OnCancel();
        }
        public event Action Cancel;
        public void OnCancel()
        {
            if (_disposed)
                throw new ObjectDisposedException("ShadowCopy");
            var handler = Cancel;
            if (handler != null)
                handler();
        }
        public event Func<bool> GetIsSuspendedEvent;
        public bool GetIsSuspended()
        {
            var handler = GetIsSuspendedEvent;
            return handler != null && handler();
        }
        
        private bool _disposed;
        public event Action DeReference;
        public Func<long> DownloadSizeGetter;
        public Func<long> TotalSizeGetter;

        public void Dispose()
        {
            // Repeat calls return at once, so handlers and disposals run only on the first call.
            if (_disposed) return;

            // DeReference runs first, while the buffer and BookStreaming are still alive.
            var handler = DeReference;
            if (handler != null)
                handler();

            // BookStreaming is disposed only when this object is marked as responsible for it;
            // otherwise it is left alive for other holders.
            if (NeedsToDisposeBookStreaming && BookStreaming != null)
            {
                BookStreaming.Dispose();
                BookStreaming = null;
            }

            _buffer.Dispose();
            Completed.Dispose();
            _disposed = true;
            if (Disposed != null) Disposed();
        }
        public Action Disposed;
    }
}
