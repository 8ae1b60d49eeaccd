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
            if (args.Length < 4)
            {
                Console.Error.WriteLine("usage: Example.exe <keyFolder> <userId> <verb> <file>   verbs: info fonts book detail key writekey delete");
                return 2;
            }
            TelraVo.Logger.SetLogger(message => Console.Error.WriteLine("[log] " + message));
            Factory.LoadFactory(Path.GetDirectoryName(typeof(Factory).Assembly.Location), () => args[0], () => args[1]);
            return Run(args[2], args[3], Console.Out);
        }

        /// <summary>
        /// Runs one verb. Each verb is one case of the switch.
        /// </summary>
        internal static int Run(string verb, string file, TextWriter output)
        {
            if (!File.Exists(file))
            {
                output.WriteLine("File not found: " + file);
                return 1;
            }
            switch (verb)
            {
                case "info":
                    return Info(file, output);
                case "fonts":
                    return Fonts(file, output);
                case "book":
                    return Book(file, output);
                case "detail":
                    return Detail(file, output);
                case "key":
                    return Key(file, output);
                case "writekey":
                    return WriteKey(file, output);
                case "delete":
                    return Delete(file, output);
                default:
                    output.WriteLine("Unknown verb: " + verb);
                    return 2;
            }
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
                if (!info.Available)
                {
                    output.WriteLine("Not a readable book: " + file);
                    return 1;
                }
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
        /// Shows the detail dialog and prints its rows, then clicks its list button; the list dialog stays up two
        /// seconds (time for a screenshot) and its CSV/clipboard text is printed before it closes.
        /// </summary>
        static int Detail(string file, TextWriter output)
        {
            using (var form = Factory.GetFactory(file).CreateDetailDialog(file))
            using (var timer = new System.Windows.Forms.Timer { Interval = 2000 })
            {
                form.Show();
                foreach (var row in form.Controls.Find("groupBox2", true)[0].Controls.OfType<System.Windows.Forms.TextBox>().GroupBy(t => t.Top))
                    output.WriteLine(string.Join(": ", row.OrderBy(t => t.Left).Select(t => t.Text)));
                timer.Tick += (s, e) =>
                {
                    timer.Stop();
                    var list = System.Windows.Forms.Application.OpenForms.OfType<BookViewer.UrlListDialog>().Single();
                    output.WriteLine(list.Controls["lbBookId"].Text + Environment.NewLine + typeof(BookViewer.UrlListDialog).GetMethod("createExportString", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).Invoke(list, null));
                    list.Close();
                };
                timer.Start();
                ((System.Windows.Forms.Button)form.Controls.Find("btnList", true)[0]).PerformClick();
            }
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
            output.WriteLine("Stored " + Path.Combine(Factory.GetFactory<BookStreaming.SecondaryBookFactory>().GetSecondaryExtensionText(), key.BookId + ".ckx") + ": book " + stored.BookId + ", " + stored.Raw.Length + " bytes");
            return 0;
        }

        /// <summary>
        /// Writes the key stored for the book (see "key") into the book file.
        /// </summary>
        static int WriteKey(string file, TextWriter output)
        {
            using (var book = Factory.GetFactory(file).CreateInstanceInfoOnly(file))
            {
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
                id = book.ID;
            var structure = factory.IsXmdfBook ? Factory.GetFileStructure<BookViewer.ComponentFileStructure>() : Factory.GetFileStructure(file);
            structure.Destory(Path.GetDirectoryName(Path.GetFullPath(file)), Path.GetFileName(file), new BookFramework.BookId(id));
            output.WriteLine("Deleted " + file + " (" + structure.GetType().Name + "), book file left: " + File.Exists(file) + ", key " + id);
            return 0;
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
