/*
 * Opens books written by BookFiles through the registered factories and checks what a reader sees.
 * The tests cover .ebipre font data and moving the file, .ebix info-only, full and face-image
 * instances, XMDF books, and a streamed XMDF book fed its header and then its pages. They also
 * cover the detail and URL-list dialogs, the .ckx key store, writing keys into book headers and
 * deleting a book's files and keys. Each test builds its books in a fresh folder from NewFolder,
 * so tests share only the registration and the key folder it names. Unreadable files are expected
 * to give null rather than throw.
 */
using System;
using System.IO;
using System.Linq;
using System.Reactive;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using BookFramework;
using BookStreaming;
using BookViewer;
using LordaDor;
using Xunit;
using static Tests.BookViewerBooks.BookFiles;

namespace Tests.BookViewerBooks
{
    public class BookViewerBooksTests
    {
        const string OldServer = "HTTP://haishin-old.example/ebipre/";

        /// <summary>
        /// Makes sure the plug-in is registered and the key folder exists before any test here
        /// runs.
        /// </summary>
        static BookViewerBooksTests() => _ = KeyFolder;

        [Fact]
        public void EbipreBookListsFontsAndFollowsAMovedCopy()
        {
            var folder = NewFolder();
            // Fonts are passed as (file name, URL) pairs, so this book has two fonts; only font 0
            // gets the size key at index 7 from BookFiles.
            var path = Ebipre(folder, "PRE-0001-000-01", "AB123-01.ttf", OldServer, "CD456-02.ttf", "http://127.0.0.1/fonts/");
            var factory = Factory.GetFactory(path);
            Assert.IsType<PrimaryBookFactory>(factory);
            using (var book = factory.CreateInstance(path))
            {
                Assert.Equal(new object[] { "PRE-0001-000-01", "Title", "Writer", true }, new object[] { book.ID, book.Name, book.WriterName, book.IsOpenRight });
                // The page count is read through BookContainer; BookFiles writes 12 pages into
                // every .ebipre book.
                Assert.Equal(12, ((BookContainer)book).GetPageCountValue());
                var fonts = book.FontData;
                // A font file is expected in a folder beside the book named after the book ID,
                // while BaseFilePath is the book file's own path.
                Assert.Equal(Path.Combine(folder, "PRE-0001-000-01", "AB123-01.ttf"), fonts[0].FilePath);
                Assert.Equal(Path.Combine(folder, "PRE-0001-000-01") + ".ebipre", fonts[0].BaseFilePath);
                // The old server base is replaced by another base, and each URL gains two folders:
                // the name's first two characters, then its part before the dash, so AB123-01.ttf
                // becomes AB/AB123/AB123-01.ttf; the loopback base in the next line is kept as
                // given.
                Assert.Equal("http://haishin.example/contents/ebipre/AB/AB123/AB123-01.ttf", fonts[0].URL);
                Assert.Equal("http://127.0.0.1/fonts/CD/CD456/CD456-02.ttf", fonts[1].URL);
                Assert.Equal(7, fonts[0].GetPageSizeIndex(600, 800, 100));
                // Only font 0 carries the size key, so font 1 answers -1 for the same size.
                Assert.Equal(-1, fonts[1].GetPageSizeIndex(600, 800, 100));

                var moved = Path.Combine(NewFolder(), "moved.ebipre");
                File.Move(path, moved);
                // A reference change that names a different old path is ignored, so FilePath stays
                // the original.
                book.ChangeFileReference(Path.ChangeExtension(path, ".LNA"), moved);
                Assert.Equal(path, book.FilePath);
                // With the matching old path the book follows the move, and the font folder is
                // rebuilt from the new file name.
                book.ChangeFileReference(path, moved);
                Assert.Equal(moved, book.FilePath);
                Assert.True(book.Available);
                Assert.Equal(Path.Combine(Path.GetDirectoryName(moved), "moved", "AB123-01.ttf"), book.FontData[0].FilePath);
            }
        }

        [Fact]
        public void EbixBookOpensInfoOnlyAndFullAndSwitchesToNaviPages()
        {
            var folder = NewFolder();
            // Built with additionalValid 2 and two chapters, unlike the plain book below, which
            // has no chapters and the default 0.
            var path = Ebix(folder, "EBX-0001-000-01", "jallelix", 2, "表紙", "本編");
            var factory = Factory.GetFactory(path);
            Assert.IsType<SecondaryBookFactory>(factory);
            // The info-only instance still reads the chapter table.
            using (var info = factory.CreateInstanceInfoOnly(path))
            {
                Assert.True(info.Available);
                Assert.Equal(new[] { "表紙", "本編" }, info.Chapters.Select(c => c.Name));
            }
            using (var book = factory.CreateInstance(path))
            {
                // This book can switch to navigation pages; the plain book cannot, and
                // ChangeNaviPage then returns false.
                Assert.True(book.ChangeNaviPage(true));
                Assert.True(book.IsNaviDocument);
            }
            using (var plain = factory.CreateInstance(Ebix(folder, "EBX-0002-000-01")))
                Assert.False(plain.ChangeNaviPage(true));
            using (var face = factory.CreateInstanceForFaceImage(path))
                Assert.NotNull(face.Thumbnail);
            var broken = Path.Combine(folder, "broken.ebix");
            // 200 zero bytes carry no readable tag, so the face-image open returns null instead of
            // throwing.
            File.WriteAllBytes(broken, new byte[200]);
            Assert.Null(factory.CreateInstanceForFaceImage(broken));
        }

        [Fact]
        public void XmdfBookOpensAndRefusesAnUnreadableHeader()
        {
            var folder = NewFolder();
            // Format extension lvf makes this an XMDF book, so looking up the factory by file
            // picks the streaming factory.
            var path = Ebix(folder, "XMD-0001-000-01", "lvf");
            var factory = Factory.GetFactory(path);
            Assert.IsType<StreamingBookFactory>(factory);
            Assert.True(factory.IsXmdfBook);
            using (var info = factory.CreateInstanceInfoOnly(path))
                Assert.Equal("lvf", info.FormatExtention);
            // Built with an XmdfProperty, the book lays out BookPage2 pages, which cannot load here (design.md).
            using (var book = factory.CreateInstance(path))
                Assert.True(book.Available && book.HasKey);
            // For an XMDF book the face-image instance is checked through its spine image.
            using (var face = factory.CreateInstanceForFaceImage(path))
                Assert.NotNull(face.Spine);
            var broken = Path.Combine(folder, "broken.ebix");
            // A valid version tag padded with zeros to 300 bytes still fails to open, so the tag
            // alone is not enough.
            File.WriteAllBytes(broken, Encoding.ASCII.GetBytes("HVQBOOK4.20".PadRight(300, '\0')));
            Assert.Null(factory.CreateInstanceForFaceImage(broken));
        }

        [Fact]
        public void XmdfStreamingBookTakesItsHeaderThenItsPages()
        {
            var folder = NewFolder();
            // Two pages with bodies of 3 and 2 bytes; the test treats the last 5 bytes of the file
            // as the page bodies and everything before them as the header.
            var served = File.ReadAllBytes(new BookFile(5364, new[] { 0, 0, 0 }).Add("XMD-0004-000-01", "", "lvf", (byte)0, (byte)0, 1f, 2,
                BookFile.Page(1, 2, 3), 600, 800, 0, 0, 600, 800, 1, 0, 0u, 0u, 0u, 0,
                BookFile.Page(4, 5), 600, 800, 0, 0, 600, 800, 2, 0, 0u, 0u, 0u, 0, 0, 0, 0, 0).Save("HVQBOOK4.20"));
            // An empty file that the book writes the downloaded bytes into; its contents are
            // compared with the served bytes at the end.
            var temporary = Path.Combine(folder, "book.tmp");
            File.WriteAllBytes(temporary, new byte[0]);
            var path = Path.Combine(folder, "XMD-0004-000-01.ebix");
            // In the order a reader program calls them while the book downloads.
            using (var book = Factory.GetFactory(path, false, "lvf").CreateInstanceStreaming(path, new BookId("XMD-0004-000-01")))
            {
                book.SetFileStream(temporary);
                book.OnSetFileLength(served.Length);
                var buffer = new MemoryStream();
                int keyAsked = 0;
                // Grows the buffer by at most 1000 bytes per call until it holds the header
                // (length minus the 5 body bytes), stopping early if OnCopy returns false; a
                // 2400-byte header would arrive as 1000, 2000, then 2400 bytes.
                do buffer.Write(served, (int)buffer.Length, Math.Min(1000, served.Length - 5 - (int)buffer.Length));
                while (book.OnCopy(buffer, () => keyAsked++) && buffer.Length < served.Length - 5);
                // After the whole header is copied the header counts as initialized, and another
                // OnCopy with the same buffer returns false.
                Assert.True(book.GetHeaderInitialized());
                Assert.False(book.OnCopy(buffer, () => keyAsked++));
                // The key was asked for once during the header copy, and not again by the extra
                // call.
                Assert.Equal(1, keyAsked);
                int completed = 0;
                // Counts completion of the book's progress stream, which must fire once when the
                // last page arrives.
                book.Subscribe(Observer.Create<Tuple<int, long, int, int>>(_ => { }, () => completed++));
                // Hands over the header buffer, then activates the body stream with 0 before any
                // page bytes are given.
                book.OnInitialized(buffer, null);
                book.OnBodyStreamActivate(0);
                var body = served.Skip(served.Length - 5).ToArray();
                // The first page asks for the rest of the book, then the rest completes it.
                Assert.Equal(Tuple.Create(served.Length - 2, 2L, 1, 2), book.UpdateBodyStream(0, new MemoryStream(body, 0, 3), 0, false));
                // The last page completes the book, so nothing more is requested and the observer
                // sees completion.
                Assert.Null(book.UpdateBodyStream(1, new MemoryStream(body, 3, 2), 0, false));
                Assert.True(book.IsPageDownloadCompleted(0) && book.IsPageDownloadCompleted(1));
                Assert.Equal(1, completed);
                Assert.Equal(2, book.TotalSizeGetter());
                // Opened with ReadWrite sharing because the book may still hold the file; asking
                // for one byte more than was served shows the file holds exactly the served bytes,
                // header then bodies.
                using (var file = new FileStream(temporary, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    Assert.Equal(served, new BinaryReader(file).ReadBytes(served.Length + 1));
            }
        }

        [Fact]
        public void DetailDialogsShowTheBookAndOpenItsUrlList()
        {
            var folder = NewFolder();
            // Both fonts use the old server, but only AB123-01.ttf is created on disk below, so
            // the list marks it OK and the other NG.
            var ebipre = Ebipre(folder, "PRE-0002-000-01", "AB123-01.ttf", OldServer, "CD456-02.ttf", OldServer);
            Directory.CreateDirectory(Path.Combine(folder, "PRE-0002-000-01"));
            File.WriteAllText(Path.Combine(folder, "PRE-0002-000-01", "AB123-01.ttf"), "font");
            // One dialog each for an .ebipre book, a plain .ebix book and an XMDF .ebix book in
            // zbf format.
            foreach (var path in new[] { ebipre, Ebix(folder, "EBX-0003-000-01"), Ebix(folder, "XMD-0002-000-01", "zbf") })
            {
                using (var form = Factory.GetFactory(path).CreateDetailDialog(path))
                {
                    // The form is shown and pending messages are processed before its controls are
                    // read.
                    form.Show();
                    Application.DoEvents();
                    Assert.NotNull(((PictureBox)form.Controls.Find("spinePictureBox1", true)[0]).Image);
                    Assert.NotNull(((PictureBox)form.Controls.Find("thumbnailPictureBox", true)[0]).Image);
                    // Groups the detail text boxes into rows by Top and orders each row left to
                    // right, so row[0] is the first box and row[1] the second.
                    var rows = form.Controls.Find("groupBox2", true)[0].Controls.OfType<TextBox>().GroupBy(t => t.Top)
                        .Select(row => row.OrderBy(t => t.Left).Select(t => t.Text).ToArray()).ToList();
                    Assert.Contains(rows, row => row[1] == Path.GetFileNameWithoutExtension(path));
                    // Every row needs a value except the one whose first box reads リフロー; that
                    // first text is the failure message.
                    Assert.All(rows, row => Assert.True(row[1].Length > 0 || row[0] == "リフロー", row[0]));

                    var list = OpenUrlList(form);
                    Assert.Equal("BookID : " + Path.GetFileNameWithoutExtension(path), list.Item1);
                    // Only the .ebipre book lists fonts, so the .ebix exports are empty; the list
                    // is a header line plus one line per font with its file status, ending in a
                    // newline.
                    var expected = path != ebipre ? string.Empty : string.Join(Environment.NewLine,
                        "FONT,Status,Ebix Download URL",
                        "AB123-01.ttf,OK,http://haishin.example/contents/ebipre/AB/AB123/AB123-01.ttf",
                        "CD456-02.ttf,NG,http://haishin.example/contents/ebipre/CD/CD456/CD456-02.ttf", "");
                    Assert.Equal(expected, list.Item2);
                }
            }

            // Loading the list for a file that does not exist disposes the dialog.
            var missing = new UrlListDialog();
            missing.LoadList(Path.Combine(folder, "missing.ebix"));
            Assert.True(missing.IsDisposed);
        }

        /// <summary>Clicks the list button; while the list dialog is up, takes its book-ID label and the text its CSV and copy buttons give out.</summary>
        static Tuple<string, string> OpenUrlList(Form detail)
        {
            // Stays null unless the tick handler finds the list dialog; the button click returns
            // only after that dialog closes, so the tick is what reads and closes it.
            Tuple<string, string> seen = null;
            using (var timer = new Timer { Interval = 50 })
            {
                timer.Tick += (s, e) =>
                {
                    var dialog = Application.OpenForms.OfType<UrlListDialog>().FirstOrDefault();
                    if (dialog == null) return;
                    timer.Stop();
                    // createExportString is non-public, so it is invoked by reflection to get the
                    // text the CSV and copy buttons give out.
                    var export = (string)typeof(UrlListDialog).GetMethod("createExportString", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(dialog, null);
                    seen = Tuple.Create(dialog.Controls["lbBookId"].Text, export);
                    // Closing the dialog lets PerformClick return, and the timer is disposed
                    // afterwards.
                    dialog.Close();
                };
                timer.Start();
                ((Button)detail.Controls.Find("btnList", true)[0]).PerformClick();
            }
            return seen;
        }

        [Fact]
        public void KeyStoreKeepsCkxFilesByBookIdAndByUid()
        {
            var id = new BookId("KEY-0001-000-01");
            // The key text is the hex of a 54-character raw key: the ID as 40 hex digits followed
            // by 14 expiry digits.
            var text = KeyText(id.ID, new DateTime(2020, 1, 2, 3, 4, 5));
            var file = Path.Combine(KeyFolder, id + ".ckx");
            // The master store for .ebix keeps each key as the book id plus .ckx in the key
            // folder, holding the hex text exactly as written.
            var store = KeyStoreResolver.GetMasterStore(".ebix");
            store.StoreKey(id, new HexKeyRepresentation(text));
            Assert.Equal(text, File.ReadAllText(file));
            var key = store.GetKey(id);
            Assert.Equal(id.ID, key.BookId.ID);
            // The raw key is the 54 ASCII characters, padded with zeros to 1120 bytes.
            Assert.Equal(Encoding.ASCII.GetBytes(RawKey(id.ID, new DateTime(2020, 1, 2, 3, 4, 5))).Concat(new byte[1120 - 54]), key.Raw);
            store.RemoveKey(id);
            Assert.False(File.Exists(file));
            // After removal GetKey still returns a key object, but one with no hex text.
            Assert.Null(((HexKeyRepresentation)store.GetKey(id)).GetHexText());

            // The sub store names its files by UID instead of book ID; the book ID is read back
            // from the key content.
            var byUid = KeyStoreResolver.GetSubStore(".ebix");
            byUid.StoreKey("uid-77", new HexKeyRepresentation(text));
            Assert.Equal(id.ID, byUid.GetKey("uid-77").BookId.ID);
            byUid.RemoveKey("uid-77");
            Assert.False(File.Exists(Path.Combine(KeyFolder, "uid-77.ckx")));

            // A raw key of 1120 zero bytes is refused with ArgumentException, and no file is left
            // behind.
            Assert.Throws<ArgumentException>(() => store.StoreKey(id, new RawKeyRepresentation(new byte[1120], id.ID)));
            Assert.False(File.Exists(file));
        }

        [Fact]
        public void KeyIsWrittenAtTheHeaderOffsetForTheFourTags()
        {
            var key = new HexKeyRepresentation(KeyText("KEY-0002-000-01", new DateTime(2020, 1, 2, 3, 4, 5)));
            // Four version-4 and version-5 tags accept the key; HVQBOOK3.00 is refused.
            foreach (var tag in new[] { "HVQBOOK4.00", "HVQBOOK4.10", "HVQBOOK4.20", "HVQBOOK5.00", "HVQBOOK3.00" })
            {
                // Tag padded to 16 bytes, then offset 0x20 as a 4-byte integer, then 1132 zeros:
                // 16 + 4 + 1132 = 1152 bytes, so the 1120-byte key from offset 32 ends exactly at
                // the stream's end.
                var bytes = Encoding.ASCII.GetBytes(tag.PadRight(16, '\0')).Concat(BitConverter.GetBytes(0x20)).Concat(new byte[1132]).ToArray();
                var stream = new MemoryStream(bytes);
                if (tag == "HVQBOOK3.00")
                    Assert.Throws<InvalidOperationException>(() => BookKeyWriter.WriteVersion4Key(stream, key));
                else
                    BookKeyWriter.WriteVersion4Key(stream, key);
                // For the refused tag the slot is still all zeros, so nothing was written before
                // the exception.
                Assert.Equal(tag == "HVQBOOK3.00" ? new byte[1120] : key.Raw, stream.ToArray().Skip(0x20).ToArray());
            }

            var path = Ebix(NewFolder(), "KEY-0002-000-01");
            using (var book = Factory.GetFactory(path).CreateInstanceInfoOnly(path))
            {
                // A book without a key has the default expiry until UpdateExpireDate parses the
                // key's expiry digits; once the file is deleted the update returns false.
                Assert.Equal(default(DateTime), book.ExpireTime);
                Assert.True(book.UpdateExpireDate(key.GetHexText()));
                Assert.Equal(new DateTime(2020, 1, 2, 3, 4, 5), book.ExpireTime);
                File.Delete(path);
                Assert.False(book.UpdateExpireDate(key.GetHexText()));
            }
        }

        [Fact]
        public void DestroyRemovesTheBookFilesAndItsKey()
        {
            var folder = NewFolder();
            var keys = KeyStoreResolver.GetMasterStore(".ebix");
            // Stores a key for the name in the master store and returns the .ckx path where it is
            // expected.
            string Key(string name)
            {
                keys.StoreKey(new BookId(name), new HexKeyRepresentation(KeyText(name, new DateTime(2020, 1, 2))));
                return Path.Combine(KeyFolder, name + ".ckx");
            }
            // P-1 has a font folder next to its .ebipre file; C-1 has .lvf and .zbf side files
            // next to its .ebix file.
            var files = new[] { "P-1.ebipre", "P-1/font.ttf", "E-1.ebix", "C-1.ebix", "C-1.lvf", "C-1.zbf" }.Select(f => Path.Combine(folder, f)).ToArray();
            Directory.CreateDirectory(Path.Combine(folder, "P-1"));
            Array.ForEach(files, f => File.WriteAllText(f, "x"));
            var keyFiles = new[] { Key("P-1"), Key("E-1"), Key("C-1") };

            // The .ebipre structure removes its book and font folder by BookId, the .ebix one does
            // so through Destory2 with a string ID, and the component structure also removes the
            // .lvf and .zbf files.
            Factory.GetFileStructure("P-1.ebipre").Destory(folder, "P-1.ebipre", new BookId("P-1"));
            Factory.GetFileStructure("E-1.ebix").Destory2(folder, "E-1.ebix", "E-1");
            Factory.GetFileStructure<ComponentFileStructure>().Destory(folder, "C-1.ebix", new BookId("C-1"));
            // The folder ends up empty, font folder included, and none of the three key files
            // remains.
            Assert.Empty(Directory.EnumerateFileSystemEntries(folder));
            Assert.DoesNotContain(keyFiles, File.Exists);
        }
    }
}
