/*
 * Checks the factory registry once the plug-in is loaded. It covers the extension list and which
 * factory a file name, a subextension or an XMDF .ebix file selects. It also covers the fallback
 * and the null result for an unknown extension, lookups by type, and the user id that registration
 * supplied.
 */
using BookStreaming;
using BookViewer;
using LordaDor;
using Xunit;
using static Tests.BookViewerBooks.BookFiles;

namespace Tests.BookViewerTests
{
    /// <summary>
    /// The plug-in as the reader program drives it: LoadFactory once, then the lookups.
    /// </summary>
    public class FactoryTests
    {
        /// <summary>
        /// Reading KeyFolder runs the one-time LoadFactory registration before any test in this
        /// class; the value itself is thrown away.
        /// </summary>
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
    }
}
