using System;
using System.IO;
using System.Linq;
using BookStreaming;
using BookViewer;
using LordaDor;
using Xunit;

namespace Tests.BookViewerTests
{
    /// <summary>
    /// The plug-in as the reader program drives it: LoadFactory once, then the lookups and the
    /// example program's info job.
    /// </summary>
    public class FactoryTests
    {
        private static readonly bool registeredHere;

        // Registers once, as the reader does, unless another test class already did.
        static FactoryTests()
        {
            lock (typeof(Factory))
                if (registeredHere = !Factory.GetExtentions().Any())
                    Factory.LoadFactory(".", () => Path.GetTempPath(), () => "user-7");
        }

        // An XMDF book: an .ebix whose format extension is "lvf", laid out by the renderer, so it
        // holds no page images.
        private static string WriteXmdfBook() =>
            new BookFile(5364, new[] { 1, 96, 2 }, "Xmdf Title", "", "", "", "Xmdf Writer", "", "Xmdf Publisher")
                .Add("XMDF-ID", "comment", "lvf", (byte)0, (byte)0, 1f, 0, 1, 0u, 0u, "Chapter One", 0, 0, 0)
                .Save("HVQBOOK4.20");

        private static string WriteEbipreBook() =>
            new BookFile(5396, new[] { 1, 96, 1 }, "Pre Title", "", "", "", "Pre Writer", "", "Pre Publisher", "", "", "", "", "", "R")
                .Add("PRE-ID", "comment", "ebipre", 12, 0, 0, 0)
                .Save("HVQBOOK5.00");

        [Fact]
        public void RegistersTheFactoriesAndLooksThemUpByFile()
        {
            Assert.Equal(new[] { ".ebipre", ".ebix" }, Factory.GetExtentions());
            Assert.IsType<PrimaryBookFactory>(Factory.GetFactory("a.ebipre"));
            Assert.IsType<SecondaryBookFactory>(Factory.GetFactory("missing.ebix"));
            Assert.IsType<StreamingBookFactory>(Factory.GetFactory(WriteXmdfBook()));
            Assert.IsType<StreamingBookFactory>(Factory.GetFactory("a.ebix", subExt: "zbf"));
            Assert.IsType<PrimaryBookFactory>(Factory.GetFactory("a.txt"));
            Assert.Null(Factory.GetFactory("a.txt", allowNull: true));
            Assert.IsType<EbixFileStructure>(Factory.GetFileStructure("a.ebix"));
            Assert.Same(Factory.GetFactory("a.ebipre"), Factory.GetFactory<PrimaryBookFactory>());
            Assert.NotNull(Factory.GetFileStructure<ComponentFileStructure>());
            if (registeredHere) Assert.Equal("user-7", Factory.GetUserId());
        }

        [Fact]
        public void InfoShowsTheBookOrSaysTheFileIsMissing()
        {
            var output = new StringWriter();
            Assert.Equal(0, Example.Program.Run("info", WriteEbipreBook(), output));
            Assert.Equal(0, Example.Program.Run("info", WriteXmdfBook(), output));
            Assert.Equal(1, Example.Program.Run("info", "missing.ebix", output));
            Assert.Equal(new[] {
                "Factory: PrimaryBookFactory", "ID: PRE-ID", "Title: Pre Title", "Writer: Pre Writer", "Publisher: Pre Publisher", "Opens: right", "Pages: 12",
                "Factory: StreamingBookFactory", "ID: XMDF-ID", "Title: Xmdf Title", "Writer: Xmdf Writer", "Publisher: Xmdf Publisher", "Opens: left", "Chapter: page 0 Chapter One", "Pages: 0",
                "File not found: missing.ebix" }, output.ToString().Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries));
        }
    }
}
