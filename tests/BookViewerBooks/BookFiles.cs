using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text;
using BookStreaming;
using LordaDor;

namespace Tests.BookViewerBooks
{
    /// <summary>
    /// Writes books in the stand-in containers (through tests/LorneRia/BookFile.cs) and registers the plug-in once, as the
    /// reader does.
    /// </summary>
    internal static class BookFiles
    {
        internal static readonly string Root = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "bookviewer-books-" + Guid.NewGuid().ToString("N"))).FullName;

        /// <summary>Registers the plug-in once for all the plug-in's test classes; the key folder is what the registered resolver names.</summary>
        internal static string KeyFolder
        {
            get
            {
                lock (typeof(Factory))
                    if (!Factory.GetExtentions().Any())
                        Factory.LoadFactory(Root, () => Path.Combine(Root, "keys"), () => "reader01");
                return Directory.CreateDirectory(Factory.GetFactory<SecondaryBookFactory>().GetKeyFolder()).FullName;
            }
        }

        internal static string NewFolder() => Directory.CreateDirectory(Path.Combine(Root, Guid.NewGuid().ToString("N"))).FullName;

        internal static string Hex(byte[] bytes) => BitConverter.ToString(bytes).Replace("-", "");

        /// <summary>The key slot text: the book id as 40 hex digits, then the expiry (yyyyMMddHHmmss).</summary>
        internal static string RawKey(string id, DateTime expire) => Hex(Encoding.ASCII.GetBytes(id.PadRight(20, '\0'))) + expire.ToString("yyyyMMddHHmmss");

        /// <summary>A key as the store keeps it: the hex text of the raw key.</summary>
        internal static string KeyText(string id, DateTime expire) => Hex(Encoding.ASCII.GetBytes(RawKey(id, expire)));

        /// <summary>An .ebix book without pages, with cover and spine; formatExtension "lvf" or "zbf" makes it an XMDF book.</summary>
        internal static string Ebix(string folder, string id, string formatExtension = "jallelix", byte additionalValid = 0, params string[] chapters)
        {
            var book = new BookFile(5364, new[] { 0, 0, 3 }, Slots).Add(id, "comment of " + id, formatExtension, additionalValid, (byte)0, 1f, 0, chapters.Length);
            foreach (var name in chapters) book.Add(0u, 0u, name);
            book.Add(0, 2, 1, BookFile.Image(Png(20, 90)), 0, 2, BookFile.Image(Png(60, 80)), 0, 0);
            return Place(book.Save("HVQBOOK4.20"), folder, id + ".ebix");
        }

        /// <summary>An .ebipre book of 12 pages; each font is (file name, URL); font 0 has the size key "600,800,100" at index 7.</summary>
        internal static string Ebipre(string folder, string id, params string[] fonts)
        {
            var book = new BookFile(5396, new[] { 0, 0, 3 }, Slots).Add(id, "comment of " + id, "jallelix", 12, fonts.Length / 2);
            for (int i = 0; i < fonts.Length; i += 2) book.Add(fonts[i], "F" + i, "S" + i, fonts[i + 1], (uint)i / 2, "FB-" + i);
            book.Add(1, "F0", "S0", "600,800,100", 7u, 2, 1, BookFile.Image(Png(20, 90)), 2, BookFile.Image(Png(60, 80)));
            return Place(book.Save("HVQBOOK5.00"), folder, id + ".ebipre");
        }

        static readonly string[] Slots = { "Title", "タイトル", "Series", "シリーズ", "Writer", "ライター", "Publisher", "パブリッシャー", "C0079", "20260101", "9784000000000", "C0079", "R", "Title", "3巻" };

        static string Place(string saved, string folder, string name)
        {
            File.Move(saved, Path.Combine(folder, name));
            return Path.Combine(folder, name);
        }

        static byte[] Png(int width, int height)
        {
            using (var bitmap = new Bitmap(width, height))
            using (var stream = new MemoryStream())
            {
                using (var graphics = Graphics.FromImage(bitmap)) graphics.Clear(Color.SteelBlue);
                bitmap.Save(stream, ImageFormat.Png);
                return stream.ToArray();
            }
        }
    }
}
