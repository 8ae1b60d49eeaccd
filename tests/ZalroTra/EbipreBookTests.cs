/*
 * Writes an ebipre book and checks that EbipreBook reads its metadata, a font entry, a page-size
 * table and the cover image. The book uses the larger 5396-byte info block and an HVQBOOK5.00 tag,
 * so it has no TIME section.
 */
using System;
using BookFramework;
using Xunit;
using ZalroTra;

namespace Tests.ZalroTraTests
{
    public class EbipreBookTests
    {
        /// <summary>
        /// After the comment come page count 12, one font entry (file name, ids, URL, u32 index,
        /// font book id), one page-size entry ending in its u32 index 4, and one cover image; no
        /// page blobs are written.
        /// </summary>
        private static string WriteBook() =>
            new BookFile(5396, new[] { 7, 96, 1 }, "Preview", "PreviewK", "Series", "SeriesK", "Writer", "WriterK", "Publisher",
                    "PublisherK", "Class", "20240102", "9784000000000", "C0979", "R", "Title", "Vol.1")
                .Add("PRE-ID", "comment", "ebipre", 12,
                    1, "AB123-01", "F1", "S1", "http://127.0.0.1/fonts/\0\0", 3u, "FONTBOOK",
                    1, "F1", "S1", "600,800,100", 4u,
                    1, (int)ImageType.Cover, BookFile.Image(1, 2, 3))
                .Save("HVQBOOK5.00", new DateTime(2020, 1, 2, 3, 4, 5));

        [Fact]
        public void OpensAnEbipreFile()
        {
            using (var book = new EbipreBook(WriteBook()))
            {
                Assert.Equal(new[] { "PRE-ID", "Preview", "PreviewK", "Series", "SeriesK", "Writer", "WriterK", "Publisher", "PublisherK", "Class",
                        "20240102", "9784000000000", "C0979", "Title", "Vol.1", "7", "HVQBOOK5.00", "ebipre", "comment" },
                    new[] { book.ID, book.Name, book.NameK, book.SeriesName, book.SeriesNameK, book.WriterName, book.WriterNameK, book.PublisherName,
                        book.PublisherNameK, book.BookClassID, book.BookDate, book.ISBN, book.CCode, book.TitleWithoutVolumeLabel, book.VolumeLabel,
                        book.TitleId, book.JallelixContainerVersion, book.FormatExtention, book.Comment });
                Assert.Equal(new object[] { 96, 1, true, (ushort)12, new DateTime(2020, 1, 2, 3, 4, 5) },
                    new object[] { book.Resolution, book.VolumeIndex, book.IsOpenRight, book.PageCount, book.ExpireTime });
                var font = Assert.Single(book.FontDataList);
                // The URL keeps the two trailing NUL characters it was written with.
                Assert.Equal(new object[] { "AB123-01", "F1", "S1", "http://127.0.0.1/fonts/\0\0", 3, "FONTBOOK" },
                    new object[] { font.FontFileName, font.FontID, font.FontSizeID, font.URL, font.Index, font.FontBookID });
                // The lookup needs all three strings to match; a different size string gives -1.
                Assert.Equal(4, book.GetPageSizeIndex("F1", "S1", "600,800,100"));
                Assert.Equal(-1, book.GetPageSizeIndex("F1", "S1", "600,800,200"));
                using (var cover = book.Extract(ImageType.Cover))
                {
                    var bytes = new byte[4];
                    // The cover has 3 bytes, so Read returns 3 and the fourth buffer byte stays 0.
                    Assert.Equal(3, cover.Read(bytes, 0, 4));
                    Assert.Equal(new byte[] { 1, 2, 3, 0 }, bytes);
                }
                // No spine image was added, so Extract returns null.
                Assert.Null(book.Extract(ImageType.Spine));
            }
        }
    }
}
