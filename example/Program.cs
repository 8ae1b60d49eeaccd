using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BookFramework;
using LordaDor;

namespace Example
{
    /// <summary>
    /// The reader program's part: sets the logger, registers the plug-in through
    /// Factory.LoadFactory, and runs one job on one file.
    /// Usage: Example.exe keyFolder userId verb file
    /// </summary>
    internal static class Program
    {
        static int Main(string[] args)
        {
            if (args.Length < 3)
            {
                Console.Error.WriteLine("usage: Example.exe <keyFolder> <userId> <verb> <file>   verbs: info fonts book detail key writekey delete; download <url> <folder> <key, hex> [stream]; ad <domain> <group> [user]; dorretro");
                return 2;
            }
            TelraVo.Logger.SetLogger(message => Console.Error.WriteLine("[log] " + message));
            Factory.LoadFactory(Path.GetDirectoryName(typeof(Factory).Assembly.Location), () => Directory.CreateDirectory(args[0]).FullName, () => args[1]);
            if (args[2] == "download") return Download(args.Skip(3).ToArray(), Console.Out);
            if (args[2] == "ad") return Ad(args.Skip(3).ToArray(), Console.Out);
            if (args[2] == "dorretro") return DorreTroUse(Console.Out);
            return Run(args[2], args.Length > 3 ? args[3] : "", Console.Out);
        }

        /// <summary>
        /// Runs one verb.
        /// </summary>
        internal static int Run(string verb, string file, TextWriter output)
        {
            if (!File.Exists(file))
            {
                output.WriteLine("File not found: " + file);
                return 1;
            }
            var verbs = new Dictionary<string, Func<string, TextWriter, int>>
            {
                { "info", Info }, { "fonts", Fonts }, { "book", Book }, { "detail", Detail },
                { "key", Key }, { "writekey", WriteKey }, { "delete", Delete },
            };
            if (verbs.TryGetValue(verb, out var job)) return job(file, output);
            output.WriteLine("Unknown verb: " + verb);
            return 2;
        }

        /// <summary>
        /// The factory chosen for the file, then the book's details: the info-only book first,
        /// then the full book for its page count.
        /// </summary>
        static int Info(string file, TextWriter output)
        {
            var factory = Factory.GetFactory(file);
            output.WriteLine("Factory: " + factory.GetType().Name);
            using (var info = factory.CreateInstanceInfoOnly(file))
            {
                if (!Readable(info, file, output)) return 1;
                output.WriteLine("ID: " + info.ID);
                output.WriteLine("Title: " + info.Name);
                output.WriteLine("Writer: " + info.WriterName);
                output.WriteLine("Publisher: " + info.PublisherName);
                output.WriteLine("Opens: " + (info.IsOpenRight ? "right" : "left"));
                foreach (var chapter in Chapters(info))
                    output.WriteLine("Chapter: page " + chapter.Page + " " + chapter.Name);
            }
            using (var book = factory.CreateInstance(file))
                output.WriteLine("Pages: " + ((BookViewer.BookContainer)book).GetPageCountValue());
            return 0;
        }

        /// <summary>
        /// An .ebipre book's fonts: local path, base path, download URL, page-size index; then the book follows a copy
        /// of itself in a temporary folder.
        /// </summary>
        static int Fonts(string file, TextWriter output)
        {
            using (var book = Factory.GetFactory(file).CreateInstance(file))
            {
                foreach (var font in book.FontData)
                    output.WriteLine("Font: " + font.FontFileName + " | " + font.FilePath + " | " + font.BaseFilePath + " | " + font.URL + " | size index " + font.GetPageSizeIndex(600, 800, 100));
                var copy = Path.Combine(Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName, Path.GetFileName(file));
                File.Copy(file, copy);
                book.ChangeFileReference(file, copy);
                output.WriteLine("Moved to " + book.FilePath + ", available " + book.Available + ", first font " + book.FontData.Select(f => f.FilePath).FirstOrDefault());
            }
            return 0;
        }

        /// <summary>
        /// The full book: its factory, page count, chapter of page 0, a switch to the navi (additional) pages, and the
        /// face-image book.
        /// </summary>
        static int Book(string file, TextWriter output)
        {
            var factory = Factory.GetFactory(file);
            using (var book = factory.CreateInstance(file))
            {
                output.WriteLine(factory.GetType().Name + (factory.IsXmdfBook ? " (XMDF)" : "") + ": pages " + ((BookViewer.BookContainer)book).GetPageCountValue() + ", chapter of page 0 '" + book.GetChapterName(0) + "'");
                output.WriteLine("Navi pages: " + (book.ChangeNaviPage(true) ? "switched, navi document " + book.IsNaviDocument : "none"));
            }
            using (var face = factory.CreateInstanceForFaceImage(file))
                output.WriteLine(face == null ? "Face image: header unreadable" : "Face image: cover " + (face.Thumbnail?.Length ?? 0) + " bytes");
            return 0;
        }

        /// <summary>
        /// Shows the detail dialog as the reader program does, until it is closed; its own list button opens the list
        /// dialog.
        /// </summary>
        static int Detail(string file, TextWriter output)
        {
            using (var form = Factory.GetFactory(file).CreateDetailDialog(file))
                form.ShowDialog();
            return 0;
        }

        /// <summary>
        /// Stores the key held as hex text in the file under its book ID in the key folder, and reads it back.
        /// </summary>
        static int Key(string file, TextWriter output)
        {
            var key = new BookViewer.HexKeyRepresentation(File.ReadAllText(file).Trim());
            var store = BookViewer.KeyStoreResolver.GetMasterStore(".ebix");
            store.StoreKey(key.BookId, key);
            var stored = store.GetKey(key.BookId);
            output.WriteLine("Stored " + Path.Combine(Factory.GetFactory<BookStreaming.SecondaryBookFactory>().GetKeyFolder(), key.BookId + ".ckx") + ": book " + stored.BookId + ", " + stored.Raw.Length + " bytes");
            return 0;
        }

        /// <summary>
        /// Writes the key stored for the book (see "key") into the book file.
        /// </summary>
        static int WriteKey(string file, TextWriter output)
        {
            using (var book = Factory.GetFactory(file).CreateInstanceInfoOnly(file))
            {
                if (!Readable(book, file, output)) return 1;
                var key = (BookViewer.HexKeyRepresentation)BookViewer.KeyStoreResolver.GetMasterStore(Path.GetExtension(file)).GetKey(new BookFramework.BookId(book.ID));
                output.WriteLine(key.GetHexText() == null ? "No key stored for " + book.ID : "Key written: " + book.UpdateExpireDate(key.GetHexText()) + ", expires " + book.ExpireTime);
            }
            return 0;
        }

        /// <summary>
        /// Deletes the book's files and its key through the book's file structure.
        /// </summary>
        static int Delete(string file, TextWriter output)
        {
            var factory = Factory.GetFactory(file);
            string id;
            using (var book = factory.CreateInstanceInfoOnly(file))
            {
                if (!Readable(book, file, output)) return 1;
                id = book.ID;
            }
            var structure = factory.IsXmdfBook ? Factory.GetFileStructure<BookViewer.ComponentFileStructure>() : Factory.GetFileStructure(file);
            structure.Destory(Path.GetDirectoryName(Path.GetFullPath(file)), Path.GetFileName(file), new BookFramework.BookId(id));
            output.WriteLine("Deleted " + file + " (" + structure.GetType().Name + "), book file left: " + File.Exists(file) + ", key " + id);
            return 0;
        }

        /// <summary>
        /// download &lt;url&gt; &lt;folder&gt; &lt;key, hex&gt; [stream]: splits the URL, builds the job of
        /// one book with its key, then downloads it into the folder through this program's
        /// delegates, or with "stream" feeds it into a shadow copy. The key is recorded in the
        /// key folder meanwhile, and the server gets the job's commits.
        /// </summary>
        static int Download(string[] args, TextWriter output)
        {
            if (args.Length < 3)
            {
                output.WriteLine("usage: download <url> <folder> <key, hex> [stream]");
                return 2;
            }
            var parts = Factory.Exchange.ExtractUrl(args[0]);
            output.WriteLine("Location: " + parts.Item1);
            output.WriteLine("File: " + parts.Item2);
            output.WriteLine("Query: " + parts.Item3);
            var job = Factory.Exchange.GetQueueBuilder().CreateDownloadQue(parts.Item2, Path.GetFileNameWithoutExtension(parts.Item2),
                Util.HexTextToBinary(args[2]), args[0], Directory.CreateDirectory(args[1]).FullName);
            output.WriteLine("Job: " + job.Title + " " + job.Ext + " " + job.BookId + " cmd=" + job.Cmd + " pid=" + job.ProcessId);
            output.WriteLine("Local file: " + job.LocalFilePath);
            if (args.Length > 3 && args[3] == "stream")
            {
                using (var shadow = new BookFramework.Download.ShadowCopy())
                {
                    long received = 0;
                    shadow.Copy += (buffer, writeKey) => { received = buffer.Length; return false; };
                    job.ProcessStreaming(job.LocalFilePath, shadow, false, (temporary, file, id) => { }, file => output.WriteLine("Opened: " + file));
                    output.WriteLine("Streamed: " + received + " of " + shadow.FileLength + " bytes");
                    return received > 0 && received == shadow.FileLength ? 0 : 1;
                }
            }
            job.Process(job.LocalFilePath + ".part", job.LocalFilePath, path => new FileStream(path, FileMode.Create, FileAccess.ReadWrite),
                (url, stream, resume, start, title, ext, modified) =>
                {
                    using (var response = System.Net.WebRequest.Create(url).GetResponse())
                        response.GetResponseStream().CopyTo(stream);
                },
                (source, target, id) => { File.Copy(source, target, true); File.Delete(source); output.WriteLine("Supplied " + id + ": " + target); },
                (source, target) => { File.Copy(source, target, true); File.Delete(source); output.WriteLine("Supplied: " + target); });
            return File.Exists(job.LocalFilePath) ? 0 : 1;
        }

        /// <summary>
        /// ad &lt;domain&gt; &lt;group&gt; [user]: domain and group membership of the current user, and the
        /// groups of the user, from the directory that AD_DIRECTORY_FILE names.
        /// </summary>
        static int Ad(string[] args, TextWriter output)
        {
            var ad = new ActiveDirectoryLibrary.ActiveDirectoryMember(args[0]);
            output.WriteLine("version " + ActiveDirectoryLibrary.ActiveDirectoryMember.GetVersion());
            output.WriteLine($"member: {ad.IsMember(out var name, out var ret)} {name} {ret}");
            try { output.WriteLine($"in {args[1]}: {ad.IsGroupMember(args[1], out name)} {name}"); }
            catch (Exception e) { output.WriteLine($"in {args[1]}: Error: {e.Message}"); }
            var user = args.Length > 2 ? args[2] : System.Security.Principal.WindowsIdentity.GetCurrent().Name;
            output.WriteLine($"{user} member: {ad.IsDomainMember(user, args[0], out name, out ret)} {name} {ret}");
            try { output.WriteLine($"groups of {user}: {ad.GetUserBelongedGroupNames(user, out var groups, out ret)} [{string.Join(", ", groups)}] {ret}"); }
            catch (Exception e) { output.WriteLine($"groups of {user}: Error: {e.Message}"); }
            return 0;
        }

        /// <summary>
        /// DorreTro's one short use: a shared resource is freed once, after its last holder lets go, and a scaler
        /// holds its native scaler until it is disposed.
        /// </summary>
        static int DorreTroUse(TextWriter output)
        {
            var resource = new SharedResource(output);
            var shared = resource.GetDisposable();
            resource.Dispose();
            output.WriteLine("After the creator's Dispose: disposed " + resource.IsDisposed);
            shared.Dispose();
            output.WriteLine("After the last Dispose: disposed " + resource.IsDisposed);
            using (new DorreTro.WicScaler())
                output.WriteLine("Scaler open");
            output.WriteLine("Scaler released");
            return 0;
        }

        class SharedResource : DorreTro.RefCountDisposable
        {
            readonly TextWriter output;
            internal SharedResource(TextWriter output) { this.output = output; }
            protected override void Disposed() { output.WriteLine("Disposed runs"); }
        }

        /// <summary>
        /// False, with a line that says so, when the file is not a book the plug-in can read.
        /// </summary>
        static bool Readable(IBook book, string file, TextWriter output)
        {
            if (!book.Available) output.WriteLine("Not a readable book: " + file);
            return book.Available;
        }

        /// <summary>
        /// A preview (.ebipre) book has no chapter list: it throws InvalidOperationException.
        /// </summary>
        static IEnumerable<IChapter> Chapters(IBook book)
        {
            try { return book.Chapters ?? Enumerable.Empty<IChapter>(); }
            catch (InvalidOperationException) { return Enumerable.Empty<IChapter>(); }
        }
    }
}
