using System;
using System.Collections.Generic;
using System.IO;
using BookFramework;

namespace BookViewer
{
    // The field halves of the partial classes.
    internal partial class EbixBookModel
    {
        /// <summary>
        /// Owns the open book; ReleaseResources disposes it. StreamingBook sets it as well.
        /// </summary>
        protected EbixBookHolder book;
        LorneRia.EbixBook theBook;
        bool sresult;
        IPage[] finalHVQPages;
        IPage[] additionalHVQPages;
        int AdditionalBlockValid;
        bool IsNaviDocumentFlag;
        int tag1;
        int tag2;

        partial class EbixBookHolder
        {
            LorneRia.EbixBook theBook;
        }

        partial class EbixStreamLoader
        {
            UnmanagedMemoryStream newImage;
        }
    }

    internal partial class EbipreBookModel
    {
        EbipreBookHolder book;
        ZalroTra.EbipreBook theBook;

        partial class EbipreBookHolder
        {
            ZalroTra.EbipreBook theBook;
        }
    }

    internal partial class FontInfo
    {
        EbipreBookModel sizeLookup;
    }

    internal partial class BookInfoDialog
    {
        private readonly Dictionary<string, Func<EbixBookModel, string>> fieldGetters;
    }

    internal partial class XmdfBook
    {
        /// <summary>
        /// Streaming support and book count, read by StreamingBookFactory.CreateInstance. It builds
        /// plain XmdfBooks, so SupportsStreaming is false there; the factory contract (BookStreaming.BookFactoryBase)
        /// fixes the book count at 0, and nothing raises BookCount.
        /// </summary>
        internal bool SupportsStreaming => this is IBookStreaming;
        internal int BookCount;
    }
}

namespace BookStreaming
{
    internal partial class PrimaryBookFactory
    {
        /// <summary>Display order: first, as LoadFactory registers it.</summary>
        readonly ushort displayOrder = 1;
        Func<string> pathResolver;
    }

    internal partial class SecondaryBookFactory
    {
        /// <summary>Display order: second, as LoadFactory registers it.</summary>
        readonly ushort displayOrder = 2;
        Func<string> pathResolver;
    }
}
