/*
 * Drives the plug-in's download side against a local HTTP listener. It covers URL splitting, the
 * two queue builders that turn a listing, a key or a stored record into jobs, and processing a job
 * to a file or into a ShadowCopy. A processed job stores its key before the transfer and writes it
 * into the book's header slot. It then calls the listed info and end URLs and removes the stored
 * key. A server error leaves the key stored and skips the end call.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reactive;
using System.Text;
using System.Threading;
using BookFramework;
using BookFramework.Download;
using LordaDor;
using Xunit;

namespace Tests.BookViewerDownload
{
    public class DownloadTests
    {
        // Registers the plug-in once (see BookFiles); the key store is the folder the host gave.
        static DownloadTests() => _ = Keys;

        /// <summary>
        /// The key folder named by registration; jobs place their .ckx files here.
        /// </summary>
        static string Keys => BookViewerBooks.BookFiles.KeyFolder;

        static string Hex(byte[] bytes) => BitConverter.ToString(bytes).Replace("-", string.Empty);

        // A key starts with its book ID written as 20 hex pairs.
        static byte[] Key(string id) => Encoding.ASCII.GetBytes(Hex(Encoding.ASCII.GetBytes(id.PadRight(20, '\0'))) + "SECRET");

        // A version-4 book: the tag, then the offset (0x14) where the 1120-byte key goes.
        static readonly byte[] Book = Encoding.ASCII.GetBytes("HVQBOOK4.20\0\0\0\0\0").Concat(BitConverter.GetBytes(0x14)).Concat(Enumerable.Repeat((byte)0xEE, 1200)).ToArray();

        /// <summary>
        /// Expects the key, padded with zeros to 1120 bytes, at offset 0x14, and the book's final
        /// filler byte still intact.
        /// </summary>
        static void AssertKeyIn(byte[] book, string id)
        {
            var raw = new byte[1120];
            Key(id).CopyTo(raw, 0);
            Assert.Equal(raw, book.Skip(0x14).Take(1120));
            Assert.Equal(0xEE, book.Last());
        }

        static string Folder() => Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "dl-" + Guid.NewGuid().ToString("N"))).FullName;

        /// <summary>Serves Files by path (a null body answers 500) and 200 for any other path.</summary>
        sealed class Server : IDisposable
        {
            readonly HttpListener listener = new HttpListener();
            public readonly Dictionary<string, byte[]> Files = new Dictionary<string, byte[]>();
            /// <summary>
            /// Path and query of each request in arrival order; the serving thread adds to it under
            /// a lock.
            /// </summary>
            public readonly List<string> Requests = new List<string>();
            public readonly string Root;

            public Server()
            {
                // Binding to port 0 finds a free port, which is released again before HttpListener
                // takes it.
                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                Root = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
                probe.Stop();
                listener.Prefixes.Add(Root);
                listener.Start();
                new Thread(Serve) { IsBackground = true }.Start();
            }

            void Serve()
            {
                try
                {
                    while (true)
                    {
                        // Blocks until a request arrives; once Dispose closes the listener it
                        // throws, and the catch below ends the thread.
                        var context = listener.GetContext();
                        lock (Requests) Requests.Add(context.Request.Url.PathAndQuery);
                        var found = Files.TryGetValue(context.Request.Url.AbsolutePath, out var body);
                        // A path missing from Files answers 200 with no body; a path mapped to
                        // null answers 500.
                        context.Response.StatusCode = found && body == null ? 500 : 200;
                        if (body != null)
                        {
                            context.Response.ContentLength64 = body.Length;
                            context.Response.OutputStream.Write(body, 0, body.Length);
                        }
                        context.Response.Close();
                    }
                }
                catch (Exception) { } // closed
            }

            public void Dispose() => listener.Close();
        }

        // A master (storage URL with its commit URLs) and its .lna file (a Web-API queue item).
        static IMasterJob ListedJob(Server server, string folder) =>
            Factory.Exchange.GetQueueBuilder().CreateDownloadQue(Tuple.Create(server.Root + "books/",
                $"Book\tJPN-A-1.ja.ebix?info={server.Root}info&dl_end={server.Root}end\t{Hex(Key("JPN-A-1"))}\n" +
                "Notes\tJPN-A-1.lna?meth=dl&qid=7"), folder, "2026-01-01").Single();

        /// <summary>
        /// Download callback for the jobs: it copies the response body into the job's stream and
        /// ignores the other arguments; a 500 answer makes GetResponse throw WebException.
        /// </summary>
        static void Download(string url, Stream stream, bool resume, long start, string title, string ext, DateTime modified)
        {
            using (var response = WebRequest.Create(url).GetResponse())
                response.GetResponseStream().CopyTo(stream);
        }

        [Fact]
        public void ExtractUrlSplitsLocationFileAndQuery()
        {
            // The location keeps its trailing separator and the query comes back without its '?';
            // a local path splits the same way, with an empty query.
            Assert.Equal(Tuple.Create("http://127.0.0.1:1/books/", "JPN-A-1.ja.ebix", "qid=7&meth=dl"),
                Factory.Exchange.ExtractUrl("http://127.0.0.1:1/books/JPN-A-1.ja.ebix?qid=7&meth=dl"));
            Assert.Equal(Tuple.Create(@"C:\books\", "JPN-A-1.ebx", ""), Factory.Exchange.ExtractUrl(@"C:\books\JPN-A-1.ebx"));
        }

        [Fact]
        public void BuildersGiveJobsFromListingKeyAndRecord()
        {
            using (var server = new Server())
            {
                var folder = Folder();
                var job = ListedJob(server, folder);
                // A listing line is title, file with query, and hex key; the ID is the file name
                // without extension, upper-cased, so JPN-A-1.ja becomes JPN-A-1.JA.
                Assert.Equal(new[] { "Book", ".ebix", "JPN-A-1.JA", null, null, "2026-01-01" }, new[] { job.Title, job.Ext, job.BookId.ToString(), job.Cmd, job.ProcessId, job.ConditionModDate });
                Assert.Equal(Path.Combine(folder, "JPN-A-1.JA.ebix"), job.LocalFilePath);
                // The Notes line becomes one sub-job whose URL is resolved against the listing
                // base, whose Cmd and ProcessId come from meth and qid, and whose local file uses
                // the main job's ID.
                var lna = Assert.Single(job.SubQueue);
                Assert.Equal(new[] { "Notes", server.Root + "books/JPN-A-1.lna?meth=dl&qid=7", "dl", "7", Path.Combine(folder, "JPN-A-1.JA.lna") }, new[] { lna.Title, lna.Url, lna.Cmd, lna.ProcessId, lna.LocalFilePath });
                // AdditionalFilesString is the sub-job's title and URL separated by a tab;
                // BookRecordToJob rebuilds the sub-queue from it.
                Assert.Equal("Notes\t" + lna.Url, job.AdditionalFilesString);

                // A stored record comes back as the same job, with the key from the store.
                job.PreCreateNewRecord();
                // Built between PreCreateNewRecord and PostCompleteRecord, so the key it reads is
                // still in the store.
                var again = Factory.Exchange.GetQueueBuilder().BookRecordToJob(job.BookId, job.Title, job.Url, job.AdditionalFilesString, new FolderId(folder), ".ebix");
                job.PostCompleteRecord(job.BookId);
                Assert.Equal(new[] { job.Url, job.LocalFilePath, job.AdditionalFilesString, lna.LocalFilePath }, new[] { again.Url, again.LocalFilePath, again.AdditionalFilesString, again.SubQueue.Single().LocalFilePath });

                // One book by its key: the language comes from its ID.
                var one = Factory.Exchange.GetQueueBuilder().CreateDownloadQue("One", "JPN-B-2.en", Key("JPN-B-2"), server.Root + "JPN-B-2.ebipre", folder);
                // The language suffix is upper-cased into the ID, and the local file takes the
                // extension from the URL.
                Assert.Equal(new[] { "One", "JPN-B-2.EN", Path.Combine(folder, "JPN-B-2.EN.ebipre") }, new[] { one.Title, one.BookId.ToString(), one.LocalFilePath });

                // Builder 2: jobs keyed by book UID, in the listing and in a record.
                var derived = Factory.Exchange.GetQueueBuilder2().CreateDownloadQue(Tuple.Create(server.Root, "Book\tJPN-C-3.ebix\t" + Hex(Key("JPN-C-3")) + "\tuid-3"), folder, null).Single();
                // The fourth listing field is the UID; this ID has no language part, so it stays
                // JPN-C-3.
                Assert.Equal(new[] { "uid-3", "JPN-C-3", Path.Combine(folder, "JPN-C-3.ebix") }, new[] { derived.BookUID, derived.BookId.ToString(), derived.LocalFilePath });
                derived.PreCreateNewRecord();
                // Builder 2 keys the stored record by UID, so the key file is named after the UID.
                Assert.True(File.Exists(Path.Combine(Keys, "uid-3.ckx")));
                var record = Factory.Exchange.GetQueueBuilder2().BookRecordToJob("uid-3", "Book", derived.Url, "", new FolderId(folder), ".ebix");
                // The UID-named key is removed even though a default BookId is passed.
                derived.PostCompleteRecord(default(BookId));
                Assert.Equal(new[] { "uid-3", "JPN-C-3" }, new[] { record.BookUID, record.BookId.ToString() });
                Assert.False(File.Exists(Path.Combine(Keys, "uid-3.ckx")));
            }
        }

        [Fact]
        public void ProcessDownloadsWritesKeyAndCommits()
        {
            using (var server = new Server())
            {
                var folder = Folder();
                // Key file named after the upper-cased ID; it must exist while the book downloads
                // and be gone afterwards.
                var keyFile = Path.Combine(Keys, "JPN-A-1.JA.ckx");
                server.Files["/books/JPN-A-1.ja.ebix"] = Book;
                server.Files["/books/JPN-A-1.lna"] = new byte[] { 1, 2, 3 };
                var job = ListedJob(server, folder);
                var supplied = new List<string>();
                var recorded = false;
                // Takes the temporary path, the final path, a stream opener, the download callback
                // and two supply callbacks, one given a book ID and one not; the download callback
                // records whether the key was already stored.
                job.Process(Path.Combine(folder, "book.tmp"), job.LocalFilePath, p => new FileStream(p, FileMode.Create, FileAccess.ReadWrite),
                    (url, stream, resume, start, title, ext, modified) => { recorded = File.Exists(keyFile); Download(url, stream, resume, start, title, ext, modified); },
                    (source, target, id) => { File.Copy(source, target); supplied.Add(id); }, (source, target) => supplied.Add("plain"));
                // The .lna sub-job has an empty final path and goes through the callback without
                // an ID, receiving the 3 downloaded bytes.
                job.SubQueue.Single().Process(Path.Combine(folder, "lna.tmp"), "", p => new FileStream(p, FileMode.Create), Download,
                    (source, target, id) => supplied.Add(id), (source, target) => supplied.Add(File.ReadAllBytes(source).Length + " bytes to " + target));

                Assert.True(recorded);
                Assert.False(File.Exists(keyFile));
                AssertKeyIn(File.ReadAllBytes(job.LocalFilePath), "JPN-A-1");
                // The book went through the callback with an ID, and the .lna file through the
                // plain one.
                Assert.Equal(new[] { "JPN-A-1.JA", "3 bytes to " }, supplied);
                // Order: info, the book, end, then for the sub-job a registration notice, the .lna
                // file and a completion notice, each with the sub-job's query; the info query is
                // cut off before comparing.
                Assert.Equal(new[] { "/info", "/books/JPN-A-1.ja.ebix", "/end",
                    "/interface/notify_registcomp_dlinfo.asp?meth=dl&qid=7", "/books/JPN-A-1.lna?meth=dl&qid=7", "/interface/notify_dlcomp_jallelix.asp?meth=dl&qid=7" },
                    server.Requests.Select(r => r.Split(new[] { "?info" }, StringSplitOptions.None)[0]));
            }
        }

        [Fact]
        public void ProcessServerErrorKeepsKeyAndSendsNoEnd()
        {
            using (var server = new Server())
            {
                var folder = Folder();
                server.Files["/books/JPN-A-1.ja.ebix"] = null;
                var job = ListedJob(server, folder);
                var supplied = false;
                job.Process(Path.Combine(folder, "book.tmp"), job.LocalFilePath, p => new FileStream(p, FileMode.Create, FileAccess.ReadWrite), Download,
                    (source, target, id) => supplied = true, (source, target) => supplied = true);

                // After the 500 answer nothing is supplied, the key stays stored and the end URL
                // is never called.
                Assert.False(supplied);
                Assert.True(File.Exists(Path.Combine(Keys, "JPN-A-1.JA.ckx")));
                Assert.DoesNotContain("/end", server.Requests);
                // Removes the key file the failed run left, so later tests start without it.
                job.PostCompleteRecord(job.BookId);
            }
        }

        [Fact]
        public void ProcessStreamingFeedsShadowCopyWithTheKeyWrittenMidStream()
        {
            using (var server = new Server())
            using (var shadow = new ShadowCopy())
            {
                // Large enough to arrive in several reads; the key is asked for once its slot is in, as StreamingBook does.
                var served = Book.Concat(Enumerable.Range(0, 300000).Select(i => (byte)(i % 251))).ToArray();
                server.Files["/books/JPN-A-1.ja.ebix"] = served;
                var job = ListedJob(server, Folder());
                // A relative temporary path, handed unchanged to the supply callback.
                job.TemporaryFilePath = "book.tmp";
                byte[] copied = null;
                long length = 0, keyAskedAt = 0;
                string opened = null;
                string[] supplied = null;
                // ShadowCopy reports the full length through SetFileLength and the growing buffer
                // through Copy; writeKey writes the key into that buffer's slot.
                shadow.SetFileLength += l => length = l;
                shadow.Copy += (buffer, writeKey) =>
                {
                    // 0x14 + 1120 = 1140 bytes is where the key slot ends; the key is asked for on
                    // the first buffer that covers it.
                    if (keyAskedAt == 0 && buffer.Length >= 0x14 + 1120)
                    {
                        keyAskedAt = buffer.Length;
                        writeKey();
                    }
                    // Keeps the latest buffer, which at the end must equal the served book with
                    // the key patched in.
                    copied = ((MemoryStream)buffer).ToArray();
                    return true;
                };
                job.ProcessStreaming("book.ebix", shadow, false, (a, b, c) => supplied = new[] { a, b, c }, p => opened = p);

                Assert.True(shadow.Completed.IsSet);
                Assert.Equal(served.Length, length);
                // The key was asked for before the last byte arrived, so it was written while the
                // book was still streaming.
                Assert.InRange(keyAskedAt, 1, served.Length - 1);
                var raw = new byte[1120];
                Key("JPN-A-1").CopyTo(raw, 0);
                // Patches the expected key into served itself so it can be compared with the
                // streamed bytes.
                raw.CopyTo(served, 0x14);
                Assert.Equal(served, copied);
                // The open callback got the final path, the shadow copy learned the book ID, and
                // the end URL was the last request.
                Assert.Equal(new[] { "book.ebix", "JPN-A-1.JA", "/end" }, new[] { opened, shadow.BookId.ToString(), server.Requests.Last() });
                Assert.Equal(new[] { "book.tmp", "book.ebix", "JPN-A-1.JA" }, supplied);

                // A server error reaches the shadow copy's observers.
                server.Files["/books/JPN-A-1.ja.ebix"] = null;
                Exception error = null;
                // A fresh ShadowCopy with an observer: the WebException from the 500 answer
                // reaches OnError, and Completed is still set.
                using (var failing = new ShadowCopy())
                using (failing.Subscribe(Observer.Create<Tuple<int, long, int, int>>(_ => { }, e => error = e)))
                {
                    job.ProcessStreaming("book.ebix", failing, false, (a, b, c) => supplied = null, p => opened = null);
                    Assert.True(failing.Completed.IsSet);
                }
                Assert.IsType<WebException>(error);
                // The supply callback did not run on failure, so supplied keeps its earlier value.
                Assert.NotNull(supplied);
                // Removes the key file this failed run left in the key folder.
                job.PostCompleteRecord(job.BookId);
            }
        }
    }
}
