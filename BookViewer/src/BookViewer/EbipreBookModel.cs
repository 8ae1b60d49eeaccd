/*
 * Adapts a ZalroTra.EbipreBook to BookContainer. OnFilePathChanged opens the inner book, wraps it
 * in a holder that owns its disposal, and assigns it through theInnerBook so that SetBookInfo
 * runs; most properties then read straight from the inner book. The constructor applies zoom 1.0
 * and sets HasKey only when the header loads and pages are available. This model has no page list,
 * image export or background loading of its own: GetPages throws, ExportImage returns null and
 * PageLoadBackground reports Unloadable.
 */
using System;
using System.Collections.Generic;
using System.IO;

using BookFramework;

using ZalroTra;

namespace BookViewer
{
	internal partial class EbipreBookModel : BookContainer
	{
		protected partial class EbipreBookHolder : IDisposable
		{
			public EbipreBookHolder(ZalroTra.EbipreBook book)
			{
				theBook = book;
			}

			public void Dispose()
			{
				if (theBook != null)
				{
					theBook.DetachPre();
					theBook.Dispose();
				}
			}
		}

		ZalroTra.EbipreBook theInnerBook
		{
			get { return theBook; }
			// Assigning through this setter keeps the base book info in step with the inner book.
			set { theBook = value; SetBookInfo(theBook); }
		}

		internal EbipreBookModel(string filePath) : base(filePath)
		{
			if (!LoadBookHeader()) return;
			if (!IsPageAvailable()) return;
			ApplyZoom(1.0f);
			HasKey = true;
		}

		ZalroTra.EbipreBook newEbipreBook(string path)
		{
			return new ZalroTra.EbipreBook(path);
		}

		internal int GetPageSizeIndex2(string fontId, string fontSizeId, uint width, uint height, uint scale)
		{
			// The size key is "width,height,scale": width 600, height 800 and scale 100 give
			// "600,800,100".
			return theInnerBook.GetPageSizeIndex(fontId, fontSizeId, width + "," + height + "," + scale);
		}

		protected override void OnFilePathChanged(string path)
		{
			var ebip = newEbipreBook(path);
			book = new EbipreBookHolder(ebip);
			theInnerBook = ebip;
		}

		protected override IPage[] GetPages()
		{
			throw new InvalidOperationException();
		}

		internal sealed override JallelixContainerVersion GetFormatVersion()
		{
			// Only this one container tag maps to Version500; any other tag is Unsupported.
			if (theInnerBook.JallelixContainerVersion == "HVQBOOK5.00")
			{
				return JallelixContainerVersion.Version500;
			}
			return JallelixContainerVersion.Unsupported;
		}

		protected override UnmanagedMemoryStream LoadImageStream(ImageType flag)
		{
			return theBook.Extract(flag);
		}

		public override IEnumerable<IChapter> Chapters { get { return theInnerBook.Chapters; } }

		public override bool IsOpenRight { get { return theInnerBook.IsOpenRight; } }

		public override RentalState RentalStatus { get { return theInnerBook.RentalStatus; } }

		public override DateTime RentalFinishDate { get { return theInnerBook.RentalFinishDate; } }

		public override string FormatExtention { get { return "jallelix"; } }

		public override DateTime ExpireTime { get { return theInnerBook.ExpireTime; } }

		public override object ExportImage(int page, int pageFlag = 0)
		{
			return null;
		}

		public override PageState PageLoadBackground(IPage page, object resource, int pageFlag = 0)
		{
			return PageState.Unloadable;
		}

		public string GetLibraryVersion() { return theInnerBook.LibraryVersion; }

		public override ushort GetPageCountValue() { return theInnerBook.PageCount; }

		#region private members

		protected override List<IFont> LoadFontData(string bookFile)
		{
			var bookName = Path.GetFileNameWithoutExtension(bookFile);
			var bookFolderForFont = Path.Combine(Path.GetDirectoryName(bookFile), bookName);

			var result = new List<IFont>();

			foreach (var font in theInnerBook.FontDataList)
			{
				var filePath = Path.Combine(bookFolderForFont, font.FontFileName);
				// BaseFilePath is the font folder plus ".ebipre". For book C:\b\x.jallelix the folder
				// is C:\b\x, and the base path is C:\b\x.ebipre.
				var info = new FontInfo
				{
					FontFileName = font.FontFileName,
					FontSizeID = font.FontSizeID,
					FontID = font.FontID,
					URL = joinJallelixUrl(font.URL.Replace("\0", string.Empty), font.FontFileName),
					Index = font.Index,
					BaseID = theInnerBook.ID,
					BookID = font.FontBookID,
					BaseFilePath = Path.GetDirectoryName(filePath) + ".ebipre",
					FilePath = filePath,
					Title = TrimAfterNull(theInnerBook.Name),
				};
				info.SetSizeLookup(this);
				result.Add(info);
			}

			return result;
		}

		/// <summary>
		/// Builds server/head/body/id. One legacy server is swapped for the current one and
		/// trailing slashes are removed. Head is the id's first two characters, and body runs up to
		/// the first '-'. For id "ab12-7" the result is server/ab/ab12/ab12-7. An id shorter than
		/// two characters, or one without '-', makes Substring throw.
		/// </summary>
		static string joinJallelixUrl(string server, string id)
		{
			if (server.ToLower() == "http://haishin-old.example/ebipre/")
			{
				server = "http://haishin.example/contents/ebipre/";
			}
			server = server.TrimEnd('/');

			var head = id.Substring(0, 2);
			var body = id.Substring(0, id.IndexOf('-'));

			return server + "/" + head + "/" + body + "/" + id;
		}

		protected override void ReleaseResources()
		{
			// Clearing book after Dispose means a second ReleaseResources does nothing.
			if (book != null)
			{
				book.Dispose();
			}
			book = null;
		}

		#endregion
	}
}
