using System;
using System.IO;
using BookStreaming;
using BookViewer;
using LordaDor;
using Xunit;
using static Tests.BookViewerBooks.BookFiles;

namespace Tests.BookViewerTests
{
    /// <summary>
    /// The plug-in as the reader program drives it: LoadFactory once, then the lookups and the
    /// example program's info job.
    /// </summary>
    public class FactoryTests
    {
        static FactoryTests() => _ = KeyFolder;

        [Fact]
        public void RegistersTheFactoriesAndLooksThemUpByFile()
        {
            Assert.Equal(new[] { ".ebipre", ".ebix" }, Factory.GetExtentions());
            Assert.IsType<PrimaryBookFactory>(Factory.GetFactory("a.ebipre"));
            Assert.IsType<SecondaryBookFactory>(Factory.GetFactory("missing.ebix"));
            Assert.IsType<StreamingBookFactory>(Factory.GetFactory(Ebix(NewFolder(), "XMDF-ID", "lvf")));
            Assert.IsType<StreamingBookFactory>(Factory.GetFactory("a.ebix", subExt: "zbf"));
            Assert.IsType<PrimaryBookFactory>(Factory.GetFactory("a.txt"));
            Assert.Null(Factory.GetFactory("a.txt", allowNull: true));
            Assert.IsType<EbixFileStructure>(Factory.GetFileStructure("a.ebix"));
            Assert.Same(Factory.GetFactory("a.ebipre"), Factory.GetFactory<PrimaryBookFactory>());
            Assert.NotNull(Factory.GetFileStructure<ComponentFileStructure>());
            Assert.Equal("reader01", Factory.GetUserId());
        }

        [Fact]
        public void InfoShowsTheBookOrSaysTheFileIsMissing()
        {
            var output = new StringWriter();
            Assert.Equal(0, Example.Program.Run("info", Ebipre(NewFolder(), "PRE-ID"), output));
            Assert.Equal(0, Example.Program.Run("info", Ebix(NewFolder(), "XMDF-ID", "lvf", 0, "Chapter One"), output));
            Assert.Equal(1, Example.Program.Run("info", "missing.ebix", output));
            Assert.Equal(new[] {
                "Factory: PrimaryBookFactory", "ID: PRE-ID", "Title: Title", "Writer: Writer", "Publisher: Publisher", "Opens: right", "Pages: 12",
                "Factory: StreamingBookFactory", "ID: XMDF-ID", "Title: Title", "Writer: Writer", "Publisher: Publisher", "Opens: right", "Chapter: page 0 Chapter One", "Pages: 0",
                "File not found: missing.ebix" }, output.ToString().Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries));
        }
    }
}
