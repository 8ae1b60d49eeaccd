/*
 * Writes an ebix book with known fields and checks what EbixBook reads back: metadata, page
 * records, chapters, jumps, additional pages, embedded images and episode parameters. A second
 * test opens a copy cut off at the start of the page area, to show that page offsets and
 * loaded-page counts come from the header alone. A third checks how the key slot and its expiry
 * set the key flag on a failed extraction.
 */
using System;
using System.IO;
using System.Linq;
using BookFramework;
using LorneRia;
using Xunit;

namespace Tests.LorneRiaTests
{
    public class EbixBookTests
    {
        // Two pages (2 and 3 bytes; page 0 has a jump), a chapter, an additional page with a jump, a cover, an episode title.
        private static string WriteBook(DateTime? expiry, string keyFor = "BOOK-ID") =>
            new BookFile(5364, new[] { 42, 160, 3 }, "Name", "NameK", "Series", "SeriesK", "Writer", "WriterK", "Publisher",
                    "PublisherK", "Class", "20240102", "9784000000000", "C0979", "R", "Title", "Vol.3")
                .Add("BOOK-ID", "comment", "ebix", (byte)2, (byte)1, 1.5f, 2,
                    BookFile.Page(4, 5), 600, 800, 10, 20, 580, 760, 1, 7, 0u, 0u, 0u, 1, 1, 2, 3, 4, 1,
                    BookFile.Page(6, 7, 8), 600, 800, 0, 0, 600, 800, 2, 0, 0u, 0u, 0u, 0,
                    1, 1u, 99u, "Chapter 2",
                    1, (byte)2, BookFile.Image(9), 1, 5, 6, 7, 8, 0,
                    1, (int)ImageType.Cover, BookFile.Image(1, 2, 3), 0,
                    1, (int)EpisodeParamType.EpisodeTitle, "Episode 1")
                .Save("HVQBOOK4.20", expiry, "user1", keyFor);

        /// <summary>
        /// Copies an extracted stream into an array and disposes the stream afterwards.
        /// </summary>
        private static byte[] Bytes(Stream stream)
        {
            using (stream)
            {
                var copy = new MemoryStream();
                stream.CopyTo(copy);
                return copy.ToArray();
            }
        }

        [Fact]
        public void OpensAnEbixFile()
        {
            // Whole seconds only: the key slot stores the expiry as yyyyMMddHHmmss, so anything
            // finer would not round-trip.
            var expiry = new DateTime(2020, 1, 2, 3, 4, 5);
            using (var book = new EbixBook(WriteBook(expiry)))
            {
                Assert.Equal(new[] { "BOOK-ID", "Name", "NameK", "Series", "SeriesK", "Writer", "WriterK", "Publisher", "PublisherK", "Class",
                        "20240102", "9784000000000", "C0979", "Title", "Vol.3", "42", "HVQBOOK4.20", "ebix", "comment", "user1" },
                    new[] { book.ID, book.Name, book.NameK, book.SeriesName, book.SeriesNameK, book.WriterName, book.WriterNameK, book.PublisherName,
                        book.PublisherNameK, book.BookClassID, book.BookDate, book.ISBN, book.CCode, book.TitleWithoutVolumeLabel, book.VolumeLabel,
                        book.TitleId, book.JallelixContainerVersion, book.FormatExtention, book.Comment, book.GetUserIdString() });
                // PageCount is the int 2 written as u16, and ExpireTime is the expiry passed to
                // Save.
                Assert.Equal(new object[] { 160, 3, true, true, 2, 1.5f, (ushort)2, expiry },
                    new object[] { book.Resolution, book.VolumeIndex, book.IsOpenRight, book.StartsAtCenterfolds, book.ExAddendumBlkValid,
                        book.AdjustScale, book.PageCount, book.ExpireTime });

                var page = book.PageDataList[0];
                // EffectiveBounds is built from the fields 10, 20, 580, 760 as x, y, width and
                // height.
                Assert.Equal(new object[] { 0, 2u, 600.0, 800.0, new System.Windows.Rect(10, 20, 580, 760), (ushort)1, (ushort)7 },
                    new object[] { page.Page, page.Length, page.Size.Width, page.Size.Height, page.EffectiveBounds, page.PagePresentNumber, page.Element });
                // Page blobs are laid out back to back, so page 1 begins right after page 0's 2
                // bytes.
                Assert.Equal(page.Position + 2, book.PageDataList[1].Position);
                var chapter = Assert.Single(book.Chapters);
                // OffsetVal is read as a wider type than the 99u that was written.
                Assert.Equal(new object[] { "Chapter 2", 1u, 99ul }, new object[] { chapter.Name, chapter.Page, chapter.OffsetVal });

                var jump = Assert.Single(book.GetJump(0));
                // Jump fields are written as 16-bit values and cast back to int here for the
                // comparison.
                Assert.Equal(new[] { 1, 2, 3, 4, 1 }, new[] { jump.Top, jump.Left, jump.Bottom, jump.Right, jump.PageNumber }.Select(v => (int)v));
                Assert.Empty(book.GetJump(1));
                Assert.Empty(book.GetJump(ImageType.Cover));
                Assert.Empty(book.GetJump(ImageType.Spine));
                // The additional page's jump is the 5, 6, 7, 8 written after its format byte and
                // image.
                Assert.Equal(5, Assert.Single(book.GetAddJump(0)).Top);
                Assert.Equal(1, book.GetAddCount());
                Assert.Equal(2, book.GetAddPageFormat(0));

                Assert.Equal(new byte[] { 1, 2, 3 }, Bytes(book.Extract(ImageType.Cover)));
                Assert.Null(book.Extract(ImageType.Spine));
                Assert.Equal("Episode 1", book.GetEpisodeParameters()[EpisodeParamType.EpisodeTitle]);
            }
        }

        [Fact]
        public void StreamingOffsetsWorkWhileOnlyTheHeaderPartIsThere()
        {
            // No expiry is needed, because the offset checks never extract a page.
            var path = WriteBook(null);
            long headerEnd;
            using (var book = new EbixBook(path))
            {
                // Page 0's offset equals the start of the page area, so cutting there keeps the
                // header, info, key and TIME sections.
                headerEnd = book.GetPageOffset(0);
            }
            // As StreamingBook's temporary file: the header part only, the pages not yet downloaded.
            File.WriteAllBytes(path, File.ReadAllBytes(path).Take((int)headerEnd).ToArray());
            using (var book = new EbixBook(path))
            {
                Assert.Equal(headerEnd + 2, book.GetPageOffset(1));
                Assert.Equal(2, book.GetLocalPageOffset(1));
                // Pages 0 and 1 are 2 and 3 bytes long: the range 0 to 2 spans 5 bytes, and 1 to 1
                // spans none.
                Assert.Equal(5, book.GetPageRangeLength(0, 2));
                Assert.Equal(0, book.GetPageRangeLength(1, 1));
                // Read as bytes available from the given page: 1 byte does not complete page 0; 4
                // bytes complete page 0 but not page 1's 3 more; 3 bytes from page 1 complete page
                // 1.
                Assert.Null(book.GetLoadedLastPageIndex(0, 1));
                Assert.Equal(0, book.GetLoadedLastPageIndex(0, 4).Item2);
                Assert.Same(book.PageDataList[1], book.GetLoadedLastPageIndex(1, 3).Item1);
            }
        }

        [Fact]
        public void PagesNeedThisBooksKeyNotExpired()
        {
            // Expiry one minute in the past, so a matching key is present but no longer valid.
            var expired = DateTime.Now.AddMinutes(-1);
            // The three cases are a slot with no expiry, an expired slot for another book, and an
            // expired slot for this book. Only the last reports HasKey, and every case still
            // throws.
            foreach (var (expiry, keyFor, hasKey) in new[] { ((DateTime?)null, "BOOK-ID", false), (expired, "OTHER-ID", false), (expired, "BOOK-ID", true) })
            {
                using (var book = new EbixBook(WriteBook(expiry, keyFor)))
                {
                    Assert.Equal(hasKey, Assert.Throws<JallelixExtractException>(() => book.Extract(0)).HasKey);
                    // Additional pages fail the same way as main pages.
                    Assert.Equal(hasKey, Assert.Throws<JallelixExtractException>(() => book.ExtractAdd(0)).HasKey);
                }
            }
        }
    }
}
