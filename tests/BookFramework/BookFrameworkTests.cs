/*
 * Exercises BookFramework's helpers through their public calls: ID parsing, string and file
 * encryption, hashing, encoding detection, JSON writing, size geometry, HTTP access, ShadowCopy
 * buffering, and the environment and device IDs kept through TelraVo. The static constructor first
 * moves the application-data folder under the temp path, so the ID file the Platform test deletes
 * and rewrites never touches a real profile. The HTTP failure test swaps TelraVo.Logger's sink and
 * sets it back. Together with the ID file, that shared state is why parallel runs are turned off.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reactive;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;
using System.Text;
using System.Threading.Tasks;
using BookFramework;
using BookFramework.Download;
using BookFramework.Drawing;
using BookFramework.Net;
using BookFramework.Runtime.Serialization;
using BookFramework.Security.Cryptography;
using Xunit;

// The parts share process-wide state (TelraVo.Logger, the application-data folder), so test classes must not run at once.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests.BookFrameworkTests
{
    public class BookFrameworkTests
    {
        // Mono takes the application-data folder from XDG_CONFIG_HOME: point it at a temporary folder.
        static BookFrameworkTests()
        {
            // The redirect has to happen before anything reads ApplicationData, hence the static
            // constructor. The assert stops every test here if the redirect did not take.
            if (!AppData.StartsWith(Path.GetTempPath()))
                Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateDirectory(NewTemp()).FullName);
            Assert.StartsWith(Path.GetTempPath(), AppData);
        }

        private static string AppData => Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);

        /// <summary>
        /// The "N" format gives 32 hex digits without dashes, so each call names a new folder.
        /// </summary>
        private static string NewTemp() => Path.Combine(Path.GetTempPath(), "bookframework-tests-" + Guid.NewGuid().ToString("N"));

        [Fact]
        public void BookIdParsesFlagsAndNormalizes()
        {
            // The folder prefix is dropped and ".ja" becomes the upper-case language "JA". The
            // asserted flags show this ID counts as standard and sample but not IsHontsuku or
            // IsLimitedFree.
            var id = new BookId("dir/ABC-DEF-GHI-9-1X.ja");
            Assert.Equal(("ABC-DEF-GHI-9-1X", "JA", true, true, true, false, false),
                (id.ID, id.Lang, id.HasLang, id.IsStand, id.IsSample, id.IsHontsuku, id.IsLimitedFree));
            Assert.Equal("ABC-DEF-GHI-9-1X.JA", id.ToString());
            // The two-argument form with lower-case "ja" must equal the parsed ID, so comparison
            // works on the normalized form.
            Assert.True(new BookId("ABC-DEF-GHI-9-1X", "ja") == id);

            // With no language suffix the language defaults to "XX" and HasLang is false. An
            // explicit ".XX" suffix still compares equal.
            var plain = (BookId)"JPN-PHB-000-G-1";
            Assert.Equal(("XX", false, false, false, true, true), (plain.Lang, plain.HasLang, plain.IsStand, plain.IsSample, plain.IsHontsuku, plain.IsLimitedFree));
            Assert.True(plain == new BookId("JPN-PHB-000-G-1.XX"));
            Assert.True(plain != id);
            // A sample needs a standard book.
            Assert.False(new BookId("A-B-C-G-X").IsSample);
            // A null ID gives a null ToString instead of throwing.
            Assert.Null(new BookId(null).ToString());
        }

        [Fact]
        public void EncDecRoundTripsTextFilesAndEbib()
        {
            var dir = Directory.CreateDirectory(NewTemp()).FullName;
            // The ciphertext must differ from the input, and decrypting with the same key must
            // restore the non-ASCII text exactly.
            var enc = EncDec.EncryptString("本文 text", "key");
            Assert.NotEqual("本文 text", enc);
            Assert.Equal("本文 text", EncDec.DecryptString(enc, "key"));

            var file = Path.Combine(dir, "a.txt");
            File.WriteAllText(file, "file body");
            // EncryptFile writes name + ".enc". Deleting the source first shows that DecryptFile
            // recreates it by dropping ".enc".
            EncDec.EncryptFile(file, "a very long key that is folded");
            File.Delete(file);
            EncDec.DecryptFile(file + ".enc", "a very long key that is folded");
            Assert.Equal("file body", File.ReadAllText(file));

            var ebib = Path.Combine(dir, "MORDIV.EBIB");
            // The file written here must hold exactly the text EncryptString gives for the file's
            // contents, as the last assert checks.
            Assert.True(EncDec.EncryptFileBase64(file, ebib, "k"));
            Assert.Equal("file body", EncDec.DecryptFileBase64(ebib, "k"));
            Assert.Equal(EncDec.EncryptString("file body", "k"), File.ReadAllText(ebib));

            Assert.Equal("かな", EncDec.Base64StringToString(EncDec.StringToBase64String("かな")));
            Assert.Equal("abc", EncDec.Base64StringToString(EncDec.StringToBase64String("abc", Encoding.UTF8), Encoding.UTF8));
        }

        [Fact]
        public void EncDecErrorPathsGiveFalseNullOrEmpty()
        {
            var dir = Directory.CreateDirectory(NewTemp()).FullName;
            var missing = Path.Combine(dir, "missing");
            // Missing or empty input gives false on the encrypt side and null on the decrypt side.
            // Text that is not Base64 also gives null.
            Assert.False(EncDec.EncryptFileBase64(missing, Path.Combine(dir, "out"), "k"));
            Assert.Null(EncDec.DecryptFileBase64(missing, "k"));
            var empty = Path.Combine(dir, "empty");
            File.WriteAllText(empty, "");
            Assert.False(EncDec.EncryptFileBase64(empty, Path.Combine(dir, "out"), "k"));
            Assert.Null(EncDec.DecryptFileBase64(empty, "k"));
            var notBase64 = Path.Combine(dir, "bad");
            File.WriteAllText(notBase64, "not base64!");
            Assert.Null(EncDec.DecryptFileBase64(notBase64, "k"));
            // The Base64 string helpers turn bad input and null into an empty string.
            Assert.Equal(string.Empty, EncDec.Base64StringToString("not base64!"));
            Assert.Equal(string.Empty, EncDec.StringToBase64String(null));
            // A file without ".enc" decrypts to name + ".dec".
            var plain = Path.Combine(dir, "p.bin");
            File.WriteAllText(plain, "x");
            EncDec.EncryptFile(plain, "k");
            // Renaming the output to ".raw" takes away the ".enc" suffix, forcing the ".dec" case.
            File.Move(plain + ".enc", plain + ".raw");
            EncDec.DecryptFile(plain + ".raw", "k");
            Assert.Equal("x", File.ReadAllText(plain + ".raw.dec"));
        }

        [Fact]
        public void Rc4ScrambleRoundTripsAndHashes()
        {
            var data = Encoding.ASCII.GetBytes("0123456789");
            var rc4 = new Rc4(Encoding.ASCII.GetBytes("key"));
            // Scrambling starts at offset 4 and works in place. The count of 100 is cut to the 6
            // bytes left, and the return value is how many bytes were scrambled.
            Assert.Equal(6u, rc4.Scramble(data, 4, 100));
            Assert.Equal("0123", Encoding.ASCII.GetString(data, 0, 4));
            Assert.NotEqual("456789", Encoding.ASCII.GetString(data, 4, 6));
            // Scrambling the same range again with the same instance restores the data. So each
            // call must start the keystream afresh from the key rather than carry on from the last
            // call.
            rc4.Scramble(data, 4, 6);
            Assert.Equal("0123456789", Encoding.ASCII.GetString(data));
            // An offset at the end of the buffer, or a null buffer, scrambles nothing and returns
            // 0.
            Assert.Equal(0u, rc4.Scramble(data, 10, 1));
            Assert.Equal(0u, rc4.Scramble(null, 0, 1));
            // A raw key is used as is, so it scrambles differently from its MD5.
            var raw = Encoding.ASCII.GetBytes("abc");
            new Rc4(Encoding.ASCII.GetBytes("key"), true).Scramble(raw, 0, 3);
            var hashed = Encoding.ASCII.GetBytes("abc");
            rc4.Scramble(hashed, 0, 3);
            Assert.NotEqual(raw, hashed);

            // MakeMD5 returns raw bytes, so BitConverter's dashes are removed and the hex is
            // lower-cased before comparing with the MD5 of "abc".
            Assert.Equal("900150983cd24fb0d6963f7d28e17f72", BitConverter.ToString(Hash.MakeMD5(Encoding.ASCII.GetBytes("abc"))).Replace("-", "").ToLower());
            // MakeSHA1, unlike MakeMD5, returns lower-case hex text directly.
            Assert.Equal("a3ce5bbe3d20b0a6bff96e0271528de5a6129229", Hash.MakeSHA1("ABCテスト"));
        }

        [Fact]
        public void FileEncodingTellsFirstLinesApart()
        {
            // Each sample is a first line in one encoding, checked by code page: 932 is Shift_JIS,
            // 51932 EUC-JP and 50220 ISO-2022-JP. UTF-8 and UTF-16 come back as the Encoding.UTF8
            // and Encoding.Unicode objects themselves.
            Assert.Equal(932, FileEncoding.GetFirstLineEncoding(Hex("836583588367")).CodePage);
            Assert.Equal(51932, FileEncoding.GetFirstLineEncoding(Hex("a5c6a5b9a5c8")).CodePage);
            Assert.Equal(Encoding.UTF8, FileEncoding.GetFirstLineEncoding(Hex("e38386e382b9e38388")));
            Assert.Equal(Encoding.Unicode, FileEncoding.GetFirstLineEncoding(Encoding.Unicode.GetBytes("ab")));
            Assert.Equal(50220, FileEncoding.GetFirstLineEncoding(Hex("1b24422546253925481b2842")).CodePage);
            // Only the first line counts, and an undecided or empty line gives Shift_JIS.
            Assert.Equal(932, FileEncoding.GetFirstLineEncoding(Hex("8365835883670d0ae38386e382b9e38388e38386e382b9e38388")).CodePage);
            Assert.Equal(932, FileEncoding.GetFirstLineEncoding(Encoding.ASCII.GetBytes("plain")).CodePage);
            Assert.Equal(932, FileEncoding.GetFirstLineEncoding(new byte[0]).CodePage);

            var file = Path.Combine(Directory.CreateDirectory(NewTemp()).FullName, "t.txt");
            File.WriteAllBytes(file, Hex("a5c6a5b9a5c8"));
            Assert.Equal(51932, FileEncoding.GetFileEncoding(file).CodePage);
            // A missing file also falls back to Shift_JIS instead of throwing.
            Assert.Equal(932, FileEncoding.GetFileEncoding(file + ".missing").CodePage);
        }

        private static byte[] Hex(string hex) => Util.HexTextToBinary(hex);

        [Fact]
        public void JsonWritesStringsNumbersBooleansCollectionsAndNull()
        {
            // Properties are written in declaration order. Numbers and booleans are unquoted, a
            // List becomes an array and null is written as the bare literal.
            var json = Json.ToJsonObject(new { Name = "a", Count = 2, Ok = true, List = new List<int> { 1, 2 }, None = (string)null });
            Assert.Equal("{\"Name\":\"a\",\"Count\":2,\"Ok\":true,\"List\":[1,2],\"None\":null}", json);
            // A value with no properties is wrapped as {"object": ...} with its text quoted, so 5
            // becomes "5".
            Assert.Equal("{\"object\":\"5\"}", Json.ToJsonObject(5));
            Assert.Equal("{\"Text\":\"say \\\"hi\\\"\\\\\\u000a\",\"Letter\":\"x\",\"Inner\":{\"Id\":1}}",
                Json.ToJsonObject(new { Text = "say \"hi\"\\\n", Letter = 'x', Inner = new { Id = 1 } }));
        }

        [Fact]
        public void SizeExtentionsScaleAndRoundRect()
        {
            // Aspect is width over height: 200 / 100 = 2.
            Assert.Equal(2f, new Size(200, 100).Aspect());
            // The ratio fits by the tighter side: 100 / 200 = 0.5 whether the long side is the
            // width or the height.
            Assert.Equal(0.5f, SizeExtentions.GetImageZoomRatio(new Size(200, 100), new Size(100, 100)));
            Assert.Equal(0.5f, SizeExtentions.GetImageZoomRatio(new Size(100, 200), new Size(100, 100)));
            Assert.Equal(new SizeF(20, 10), new Size(10, 5).Scale(2, 2));
            // Wide: fitted to the width and centred vertically; the margin needs both flags.
            Assert.Equal(Tuple.Create(2f, new Point(0, 50)), new Size(100, 50).GetScaleRatio(new Size(200, 200)));
            // With both flags the ratio becomes 1.7. The width 100 * 1.7 = 170 leaves (200 - 170)
            // / 2 = 15. The height 50 * 1.7 = 85 leaves (200 - 85) / 2 = 57.5, which comes out as
            // 58.
            Assert.Equal(Tuple.Create(1.7f, new Point(15, 58)), new Size(100, 50).GetScaleRatio(new Size(200, 200), true, true));
            Assert.Equal(Tuple.Create(2f, new Point(0, 50)), new Size(100, 50).GetScaleRatio(new Size(200, 200), false, true));
            // Tall: fitted to the height, centred horizontally, never with the margin.
            Assert.Equal(Tuple.Create(2f, new Point(50, 0)), new Size(50, 100).GetScaleRatio(new Size(200, 200), true, true));

            // The point (0.5, 0.5) lies in the corner cut off by the rounding, while the centre
            // (50, 25) lies inside. The bounds still cover the full rectangle.
            using (var path = RoundRect.Create(new RectangleF(0, 0, 100, 50), new SizeF(10, 10)))
            {
                Assert.Equal(new Rectangle(0, 0, 100, 50), Rectangle.Round(path.GetBounds()));
                Assert.False(path.IsVisible(0.5f, 0.5f));
                Assert.True(path.IsVisible(50, 25));
            }
        }

        [Fact]
        public async Task HttpRequestsCarryAgentAndRangeAndReadTheResponse()
        {
            // The listener answers exactly three requests on a background task. For each it
            // records the user agent, the Range header and the path.
            var port = FreePort();
            var listener = new HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            listener.Start();
            var seen = new List<(string Agent, string Range, string Path)>();
            var server = Task.Run(() =>
            {
                for (var i = 0; i < 3; i++)
                {
                    var context = listener.GetContext();
                    seen.Add((context.Request.UserAgent, context.Request.Headers["Range"], context.Request.Url.AbsolutePath));
                    var body = Encoding.ASCII.GetBytes("response body");
                    context.Response.OutputStream.Write(body, 0, body.Length);
                    context.Response.Close();
                }
            });
            try
            {
                var uri = new Uri($"http://127.0.0.1:{port}/book");
                // Response's last callback rethrows the WebException, so a failed request fails
                // the test.
                using (var response = uri.Request(e => e.Message).Response(e => e.Message, e => throw e))
                using (var reader = new StreamReader(response.Stream(e => e.Message)))
                    Assert.Equal("response body", reader.ReadToEnd());
                // Asking for 3 bytes from offset 2 must reach the server as "bytes=2-4", since the
                // end is inclusive: 2 + 3 - 1 = 4.
                using (uri.Request(2, 3, 5000, e => e.Message).Response(e => e.Message, e => throw e)) { }
                HttpAccess.AccessUrl($"http://127.0.0.1:{port}/notify");
                // Awaiting the server task makes sure all three requests are recorded before seen
                // is read.
                await server;
            }
            finally
            {
                listener.Close();
            }

            // Every request, including the AccessUrl one, must carry a user agent ending in a
            // space and the OS version.
            Assert.All(seen, x => Assert.EndsWith(" " + Environment.OSVersion, x.Agent));
            Assert.Equal(new[] { (string)null, "bytes=2-4", null }, seen.Select(x => x.Range));
            Assert.Equal(new[] { "/book", "/book", "/notify" }, seen.Select(x => x.Path));
        }

        [Fact]
        public void HttpRefusedConnectionGoesToCallbacksAndLog()
        {
            var log = new List<string>();
            // Logger is process-wide. Sending it to a list lets the test read what failures log,
            // and the finally clears it again.
            TelraVo.Logger.SetLogger(log.Add);
            try
            {
                // Nothing listens on a port that was just freed, so the connection is refused.
                var uri = new Uri($"http://127.0.0.1:{FreePort()}/book");
                var errors = new List<WebException>();
                // On failure Response returns null and hands the WebException to the last
                // callback. It also logs what the second callback formats.
                Assert.Null(uri.Request(e => "create failed").Response(e => "refused: " + e.Status, errors.Add));
                Assert.Equal(WebExceptionStatus.ConnectFailure, Assert.Single(errors).Status);
                // AccessUrl does not throw on the same failure. It logs a line starting with its
                // own prefix and the URL.
                HttpAccess.AccessUrl(uri.ToString());
                Assert.Equal(new[] { "refused: ConnectFailure" }, log.Take(1));
                Assert.Contains(log, x => x.StartsWith("HttpAccess.AccessUrl failed: " + uri));
                // A scheme that WebRequest cannot serve gives no request.
                Assert.Null(new Uri("mailto:a@example.com").Request(e => "create failed"));
                // A failed create logs what the Request callback returns, and that is the latest
                // log entry.
                Assert.Equal("create failed", log.Last());
            }
            finally
            {
                TelraVo.Logger.SetLogger(null);
            }
        }

        private static int FreePort()
        {
            // Port 0 lets the OS choose a free port. The listener is stopped at once so the test
            // can bind the port itself.
            var tcp = new TcpListener(IPAddress.Loopback, 0);
            tcp.Start();
            var port = ((IPEndPoint)tcp.LocalEndpoint).Port;
            tcp.Stop();
            return port;
        }

        [Fact]
        public void ShadowCopyHandsBuffersOnAndKeepsTheRest()
        {
            var copies = new List<string>();
            var bodies = new List<(string, long)>();
            var shadow = new ShadowCopy();
            shadow.Copy += (buffer, writeKey) => { copies.Add(Text(buffer)); return true; };
            shadow.BodyCopy += (buffer, position, writeKey) => { bodies.Add((Text(buffer), position)); return 3; };
            // Before OnInitialized, Write passes the whole buffer to Copy and returns true.
            Assert.True(shadow.Write(Encoding.ASCII.GetBytes("ABCDE"), 5));
            shadow.OnInitialized();
            // After OnInitialized only the first 2 bytes, "FG", are taken. BodyCopy sees them
            // appended to the earlier "ABCDE", at position 0. Its return of 3 keeps "DEFG" at
            // position 3. Adding "H" gives "DEFGH" at 3, then "GH" is kept at 6, and "I" gives
            // "GHI" at 6.
            Assert.False(shadow.Write(Encoding.ASCII.GetBytes("FGxx"), 2));
            shadow.Write(Encoding.ASCII.GetBytes("H"), 1);
            shadow.Write(Encoding.ASCII.GetBytes("I"), 1);
            Assert.Equal(new[] { "ABCDE" }, copies);
            Assert.Equal(new[] { ("ABCDEFG", 0L), ("DEFGH", 3L), ("GHI", 6L) }, bodies);
        }

        private static string Text(Stream buffer) => Encoding.ASCII.GetString(((MemoryStream)buffer).ToArray());

        [Fact]
        public void ShadowCopyObserversAndDispose()
        {
            var events = new List<string>();
            // A local function, so each ShadowCopy gets its own observer while both write into the
            // one events list.
            IObserver<Tuple<int, long, int, int>> Observe() => Observer.Create<Tuple<int, long, int, int>>(x => events.Add("next " + x.Item2), e => events.Add("error " + e.Message), () => events.Add("completed"));
            var first = new ShadowCopy();
            first.Subscribe(Observe());
            first.OnNext(Tuple.Create(1, 10L, 2, 3));
            first.OnCompleted();
            // Both OnCompleted and OnError set Completed, and each reaches only the observer
            // subscribed to its own instance.
            Assert.True(first.Completed.IsSet);
            var second = new ShadowCopy();
            second.Subscribe(Observe());
            second.OnError(new IOException("broken"));
            Assert.True(second.Completed.IsSet);
            Assert.Equal(new[] { "next 10", "completed", "error broken" }, events);

            var kept = new BookProxy();
            first.BookStreaming = kept.Book;
            first.DeReference += () => events.Add("dereference");
            // A second Dispose must do nothing more: DeReference fires once. Since
            // NeedsToDisposeBookStreaming is not set, the stream is neither disposed nor cleared.
            first.Dispose();
            first.Dispose();
            Assert.Equal(0, kept.Disposed);
            Assert.Same(kept.Book, first.BookStreaming);
            Assert.Single(events, "dereference");
            // After Dispose, OnCancel throws ObjectDisposedException.
            Assert.Throws<ObjectDisposedException>(() => first.OnCancel());

            var owned = new BookProxy();
            second.BookStreaming = owned.Book;
            // With this flag set, Dispose disposes the stream once and sets the property to null.
            second.NeedsToDisposeBookStreaming = true;
            second.Dispose();
            Assert.Equal(1, owned.Disposed);
            Assert.Null(second.BookStreaming);
        }

        /// <summary>An IBookStreaming that only counts Dispose calls.</summary>
        private class BookProxy : RealProxy
        {
            public int Disposed;
            public BookProxy() : base(typeof(IBookStreaming)) { }
            public IBookStreaming Book => (IBookStreaming)GetTransparentProxy();

            /// <summary>
            /// RealProxy turns each interface call into a message. Only Dispose is counted, and
            /// every call returns null with no out arguments.
            /// </summary>
            public override IMessage Invoke(IMessage msg)
            {
                var call = (IMethodCallMessage)msg;
                if (call.MethodName == "Dispose")
                    Disposed++;
                return new ReturnMessage(null, null, 0, call.LogicalCallContext, call);
            }
        }

        [Fact]
        public void PlatformEnvAndDeviceIdsGoThroughTelraVo()
        {
            // Removing the saved eid file forces GetEnvID to create a new ID, as NewEnvIdCreated
            // then shows.
            File.Delete(Path.Combine(AppData, TelraVo.Platform.SystemFolder, "eid"));
            Assert.Equal("normevio.dll", BookFramework.Platform.GetReaderExeName());
            var created = BookFramework.Platform.GetEnvID();
            // A new ID is "02-" plus 32 upper-case hex digits. Later calls return the same string
            // instance, so it is cached.
            Assert.Matches("^02-[0-9A-F]{32}$", created);
            Assert.True(BookFramework.Platform.NewEnvIdCreated);
            Assert.Same(created, BookFramework.Platform.GetEnvID());

            // With false the ID changes only in memory: GenerateEnvId still produces a different
            // one and sets its out flag.
            BookFramework.Platform.SetEnvID("02-AAAA", false);
            Assert.Equal("02-AAAA", BookFramework.Platform.GetEnvID());
            Assert.True(BookFramework.Platform.EnvIdChanged);
            Assert.True(TelraVo.Platform.GenerateEnvId(null, out var unsaved) != "02-AAAA" && unsaved);

            // With true the ID is stored, so GenerateEnvId returns it. A later empty ID is ignored
            // and leaves 02-BBBB in place.
            BookFramework.Platform.SetEnvID("02-BBBB", true);
            Assert.False(BookFramework.Platform.NewEnvIdCreated);
            Assert.Equal("02-BBBB", TelraVo.Platform.GenerateEnvId(null, out _));
            BookFramework.Platform.SetEnvID("", true);
            Assert.Equal("02-BBBB", BookFramework.Platform.GetEnvID());

            BookFramework.Platform.SetEnvID("02-CCCC");
            // RegenerateEnvId drops the unstored 02-CCCC, goes back to the stored ID and clears
            // EnvIdChanged.
            BookFramework.Platform.RegenerateEnvId();
            Assert.Equal("02-BBBB", BookFramework.Platform.GetEnvID());
            Assert.False(BookFramework.Platform.EnvIdChanged);
            // A book file the platform does not know falls back to the current env ID.
            Assert.Equal("02-BBBB", BookFramework.Platform.GetEnvIDFromFile(Path.Combine(AppData, "unknown.book")));
            // The device ID is derived from the env ID and is 64 upper-case hex digits.
            Assert.Equal(TelraVo.Platform.GenerateDeviceID("02-BBBB"), BookFramework.Platform.GetDeviceID());
            Assert.Matches("^[0-9A-F]{64}$", BookFramework.Platform.GetDeviceID());

            // After GetEnvID is called with "01", a stored SetEnvID must still replace the ID both
            // in storage and in memory.
            BookFramework.Platform.GetEnvID("01");
            BookFramework.Platform.SetEnvID("02-DDDD", true);
            Assert.Equal("02-DDDD", TelraVo.Platform.GenerateEnvId(null, out _));
            Assert.Equal("02-DDDD", BookFramework.Platform.GetEnvID());
        }
    }
}
