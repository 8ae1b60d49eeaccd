/*
 * Adapts a LorneRia.EbixBook to BookContainer, with a second, optional navi page list.
 * OpenEbixBook opens the book and runs the library's seed creation and inspection; if either
 * fails, the page lists are null. Otherwise every PageDataList entry becomes a main page, and when
 * the additional block flag is 2, each TOC-format add entry becomes a navi page. ChangeNaviPage
 * picks which list GetPages, ExportImage and the jump lookup use. ExportImage wraps an extracted
 * stream in an EbixStreamLoader, and PageLoadBackground takes such a loader as its resource,
 * builds jump regions and layers, loads the image and overlays a user-ID watermark.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Drawing;

using BookFramework;

using LorneRia;

namespace BookViewer
{
	internal partial class EbixBookModel : BookContainer
	{
		/// <summary>
		/// A loader that accepts every page unchanged and holds nothing to release.
		/// </summary>
		abstract class EbixPageLoaderBase : ICipherAdjust
		{
			bool ICipherAdjust.TryLoad(BookPage page) { return true; }

			void ICipherAdjust.Release(bool disposing) { }
		}

		private partial class EbixStreamLoader : ICipherAdjust
		{
			/// <summary>
			/// Owns the stream until TryLoad hands it to the page or Release drops it.
			/// </summary>
			public EbixStreamLoader(UnmanagedMemoryStream image)
			{
				newImage = image;
			}

			public bool TryLoad(BookPage page)
			{
				return page.ReplaceImage(newImage);
			}

			/// <summary>
			/// The stream is disposed only when disposing is true, but the reference is always
			/// cleared, so a second Release does nothing.
			/// </summary>
			public void Release(bool disposing)
			{
				if (disposing && newImage != null)
				{
					newImage.Dispose();
				}
				newImage = null;
			}
		}

		protected partial class EbixBookHolder : IDisposable
		{
			internal EbixBookHolder(LorneRia.EbixBook book)
			{
				theBook = book;
			}

			public void Dispose()
			{
				if (theBook != null)
				{
					theBook.Detach();
					theBook.Dispose();
				}
			}
		}

		LorneRia.EbixBook theInnerBook
		{
			get { return theBook; }
		}

		protected void SetCurrentBook(LorneRia.EbixBook value)
		{
			theBook = value;
			SetBookInfo(theBook);
		}

		/// <summary>
		/// The opened book is returned even when the seed check fails; in that case finalHVQPages
		/// and PageDataList are null.
		/// </summary>
		protected LorneRia.EbixBook OpenEbixBook(string path)
		{
			var ebij = new LorneRia.EbixBook(path);
			var magic = ebij.LibraryVersion;

			// Invariant format info keeps the timestamp digits independent of the current culture.
			var now = DateTime.Now.ToString("ssMMHHddmmyyyy", System.Globalization.DateTimeFormatInfo.InvariantInfo);

			var enc = System.Text.Encoding.GetEncoding("Shift_JIS");

			var magic_bytes = enc.GetBytes(magic);

			var temp = enc.GetBytes("ebij" + now + "Cate");
			var seed = new byte[temp.Length];
			sresult = true;

			// Both steps always run, and either one returning false marks the seed check as
			// failed.
			if (ebij.ebijaCreateSeed(ref magic_bytes, ref temp, out seed) != true)
			{
				sresult = false;
			}
			if (ebij.ebijaSeedInspection(ref seed) != true)
			{
				sresult = false;
			}

			if (sresult == false)
			{
				finalHVQPages = null;
				ebij.PageDataList = null;
				return ebij;
			}

			finalHVQPages = ebij.PageDataList.Select(i => (IPage)new BookPage(i)).ToArray();

			// 追加ページ有効にセット
			AdditionalBlockValid = ebij.ExAddendumBlkValid;
			// Only flag value 2 builds navi pages, and HasNaviDocument tests the same value.
			if (ebij.ExAddendumBlkValid == 2)
			{

				var addcount = ebij.GetAddCount();
				int tocCount = 0;
				for (int entry = 0; entry < addcount; entry++)
				{
					if ((AddImageType)ebij.GetAddPageFormat(entry) == AddImageType.TOC)
					{
						tocCount++;
					}
				}
				// With no TOC entries the method returns early and leaves AdditionalBlockValid
				// unchanged.
				if (tocCount == 0)
				{
					additionalHVQPages = null;
					return ebij;
				}

				additionalHVQPages = new IPage[tocCount];
				int i = 0;

				// i counts only format-2 entries, so it can differ from entry. PagePresentNumber is
				// 1-based.
				for (int entry = 0; entry < addcount; entry++)
				{
					if ((AddImageType)ebij.GetAddPageFormat(entry) == AddImageType.TOC)
					{
						UnmanagedMemoryStream substream = null;
						try
						{
							// Example: add formats [TOC, other, TOC] give navi page 0 from entry 0
							// and navi page 1 from entry 2, numbered 1 and 2.
							substream = ebij.ExtractAdd(entry);
							using (var img = System.Drawing.Image.FromStream(substream))
							{
								// The decoded image is used only for its size and is then
								// released.
								// A local function, so that OpenEbixBook itself names no BookPage and
								// compiles where BookPage cannot load (Mono: no PresentationCore).
								IPage AdditionalPage()
								{
									// The page takes the decoded image's width and height, with a
									// full-size rectangle at the origin.
									var page = new BookPage(i, new System.Windows.Size(img.Width, img.Height), new System.Windows.Rect(0, 0, img.Width, img.Height), 0, 0, 0, 0);
									page.PagePresentNumber = (ushort)(i + 1);
									return page;
								}
								additionalHVQPages[i] = AdditionalPage();
								i++;
							}
						}
						catch
						{
							// If any one entry fails to extract or decode, the whole navi list is
							// dropped and the flag is set to 0, so HasNaviDocument turns false;
							// finally still disposes that entry's stream.
							AdditionalBlockValid = 0;
							additionalHVQPages = null;
							break;
						}
						finally
						{
							if (substream != null)
							{
								substream.Dispose();
							}
						}
					}
				}
			}
			return ebij;
		}

		public override bool ChangeNaviPage(bool active)
		{
			// Unless the additional block flag is 2, the navi flag keeps its value and the caller
			// gets false.
			if (!HasNaviDocument)
			{
				return false;
			}

			IsNaviDocumentFlag = active;
			return true;
		}

		public override bool HasNaviDocument { get { return AdditionalBlockValid == 2; } }

		public override bool IsNaviDocument { get { return IsNaviDocumentFlag; } }

		public override int Tag1 { get { return tag1; } set { tag1 = value; } }
		public override int Tag2 { get { return tag2; } set { tag2 = value; } }

		protected override void OnFilePathChanged(string path)
		{
			var innerbook = OpenEbixBook(path);
			book = new EbixBookHolder(innerbook);

			SetCurrentBook(innerbook);
		}

		/// <summary>
		/// Either list can be null after OpenEbixBook.
		/// </summary>
		protected override IPage[] GetPages()
		{
			if (IsNaviDocument)
			{
				return additionalHVQPages;
			}
			return finalHVQPages;
		}

		internal sealed override JallelixContainerVersion GetFormatVersion()
		{
			if (theInnerBook.JallelixContainerVersion == "HVQBOOK4.00")
			{
				return JallelixContainerVersion.Version400;
			}
			if (theInnerBook.JallelixContainerVersion == "HVQBOOK4.10")
			{
				return JallelixContainerVersion.Version410;
			}
			if (theInnerBook.JallelixContainerVersion == "HVQBOOK4.20")
			{
				return JallelixContainerVersion.Version420;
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

		public override string FormatExtention { get { return theInnerBook.FormatExtention; } }

		public override DateTime ExpireTime { get { return theInnerBook.ExpireTime; } }

		public override bool StartsAtCenterfolds { get { return theInnerBook.StartsAtCenterfolds; } }

		/// <summary>
		/// The result follows these rules. A null resource or a failed validation gives Partial. A
		/// resource that is not an ICipherAdjust gives Extractable with a key and Unloadable
		/// without one. An extraction error follows its own HasKey. Any other failure inside the
		/// outer try gives Unloadable. The InvalidCastException for a non-BookPage is thrown before
		/// the try and reaches the caller.
		/// </summary>
		public override PageState PageLoadBackground(IPage page, object resource, int pageFlag = 0)
		{
			var bookPage = page as BookPage;
			if (bookPage == null)
			{
				throw new InvalidCastException();
			}

			if (resource == null)
			{
				return PageState.Partial;
			}

			try
			{
				if (ValidatePage(page.Page) != true)
				{
					return PageState.Partial;
				}

				if (IsNaviDocument != true)
				{
					// Main pages look up jumps by page number, while navi pages are first mapped
					// to their add entry index.
					bookPage.BuildJumpRegions(theBook.GetJump((short)bookPage.Page), theBook.AdjustScale);
				}
				else
				{
					bookPage.BuildJumpRegions(theBook.GetAddJump((short)GetAddEntryIndex(bookPage.Page)), theBook.AdjustScale);
				}

				bookPage.PageLayer = GetPageLayers(page.Page);

				try
				{
					var loader = resource as ICipherAdjust;
					if (loader == null)
					{
						return HasKey ? PageState.Extractable : PageState.Unloadable;
					}
					var loaded = loader.TryLoad(bookPage);
					// TryLoad returns false when the page keeps the stream, as BookPage2.LoadImage
					// does, so Release then drops it without disposing it.
					loader.Release(loaded);

					// The watermark returns a new stream only when it drew one; otherwise the page
					// keeps its image.
					var img = DrawUserIdWatermark(bookPage.Image, theBook.GetUserIdString());
					if (img != null && img != bookPage.Image)
					{
						bookPage.Image = img;
					}

					return PageState.Loaded;
				}
				catch (JallelixExtractException e)
				{
					return e.HasKey ? PageState.Extractable : PageState.Unloadable;
				}
			}
			catch (System.Exception /* e */)
			{
				return PageState.Unloadable;
			}
		}

		#region private members

		internal string GetLibraryVersion() { return theInnerBook.LibraryVersion; }

		/// <summary>
		/// Reads the base class PageCount, not the inner book's count.
		/// </summary>
		public override ushort GetPageCountValue() { return PageCount; }

		protected override List<IFont> LoadFontData(string bookFile)
		{
			return new List<IFont>();
		}

		public override IReadOnlyDictionary<EpisodeParamType, string> GetEpisodeParameters()
		{
			return theInnerBook != null ? theInnerBook.GetEpisodeParameters() : null;
		}

		/// <summary>
		/// Throws for an index whose page is not a BookPage; inside PageLoadBackground that becomes
		/// Unloadable.
		/// </summary>
		protected virtual bool ValidatePage(int page)
		{
			var jallelixPage = GetPage(page) as BookPage;
			if (jallelixPage == null)
			{
				throw new System.InvalidCastException();
			}
			return true;
		}

		public override object ExportImage(int page, int pageFlag = 0)
		{
			if (IsNaviDocument)
			{
				// Each call extracts a fresh stream and gives it to a new loader, which owns it
				// from then on.
				return new EbixStreamLoader(theInnerBook.ExtractAdd(GetAddEntryIndex(page)));
			}
			return new EbixStreamLoader(theInnerBook.Extract(page));
		}

		/// <summary>
		/// The navi pages are the format-2 additional entries only, so navi page n is the nth
		/// format-2 entry.
		/// </summary>
		private int GetAddEntryIndex(int page)
		{
			// Example: add formats [TOC, other, TOC] with page 1 give entry 2. With fewer TOC
			// entries than page + 1, page is returned unchanged. The && keeps n from counting
			// non-TOC entries.
			for (int entry = 0, n = 0; entry < theInnerBook.GetAddCount(); entry++)
			{
				if ((AddImageType)theInnerBook.GetAddPageFormat(entry) == AddImageType.TOC && n++ == page)
				{
					return entry;
				}
			}
			return page;
		}

		/// <summary>
		/// Only passes the path to the base constructor; it calls none of LoadBookHeader, ApplyZoom
		/// or HasKey.
		/// </summary>
		internal EbixBookModel(string filePath) : base(filePath) { }

		/// <summary>
		/// Stops early, leaving HasKey unset, if the header fails to load or no pages are
		/// available; zoom comes from the book's own AdjustScale.
		/// </summary>
		public EbixBookModel(string filePath, bool initializeLater)
			: base(filePath)
		{
			Logger.WriteLine("EbixBook constructor: open: " + Path.GetFileName(filePath));
			if (!LoadBookHeader()) return;
			if (!IsPageAvailable()) return;
			Logger.WriteLine("EbixBook constructor: ID: " + ID);
			ApplyZoom(theInnerBook.AdjustScale);
			HasKey = true;
			if (initializeLater) UseDefaultPageLoader();
		}

		protected int? GetLoadedLastPageIndex2(int startPage, long loadedSize)
		{
			// Passes on only the tuple's second item, or null when the book reports none.
			var last = theInnerBook.GetLoadedLastPageIndex(startPage, loadedSize);
			if (last == null) return null;
			return last.Item2;
		}

		protected int GetLocalPageOffset2(int page)
		{
			return theInnerBook.GetLocalPageOffset(page);
		}

		protected Tuple<int, long, int, int> GetPageOffsetInfo(int startPage, int endPage)
		{
			// Packs the start page's offset, the length of the page range and both page numbers.
			return Tuple.Create(theInnerBook.GetPageOffset(startPage), theInnerBook.GetPageRangeLength(startPage, endPage), startPage, endPage);
		}

		protected override void ReleaseResources()
		{
			if (book != null)
			{
				book.Dispose();
			}
			book = null;
		}

		/// <summary>
		/// Finds the last page of the last chapter whose Name equals the literal title. Chapters
		/// are sorted by Page. If another chapter follows, the answer is the page before it;
		/// otherwise it is the list's last page, provided the chapter starts inside the list.
		/// Example: chapters at 0, 10 and 20 with the match at 10 give index 19. Hontsuku or stand
		/// IDs, no chapters, no match, or an index outside the list all give null.
		/// </summary>
		static IPage GetLastPage(IBookBase book, IList<IPage> innerPageList)
		{
			var bid = new BookId(book.ID);
			if (bid.IsHontsuku || bid.IsStand) return null;
			var chapters = new List<IChapter>(book.Chapters ?? new IChapter[0]);
			if (chapters.Count == 0) return null;
			chapters.Sort((l, r) => l.Page.CompareTo(r.Page));
			var okufuChapterIndex = chapters.FindLastIndex(i => i.Name == "奥付");
			if (okufuChapterIndex == -1) return null;
			int lastPageIndex = -1;
			if (okufuChapterIndex < chapters.Count - 1)
			{
				lastPageIndex = (int)chapters[okufuChapterIndex + 1].Page - 1;
			}
			else if (chapters[okufuChapterIndex].Page < innerPageList.Count)
			{
				lastPageIndex = (innerPageList.Count - 1);
			}
			if (0 > lastPageIndex || lastPageIndex >= innerPageList.Count) return null;
			return innerPageList[lastPageIndex];
		}

		internal static UnmanagedMemoryStream DrawUserIdWatermark(UnmanagedMemoryStream original, string userid)
		{
			// A user ID from the factory takes precedence over the argument; with no image or an
			// empty ID, the original stream comes back untouched.
			userid = LordaDor.Factory.GetUserId() ?? userid;
			if (original == null || string.IsNullOrEmpty(userid)) return original;
			Bitmap canvas = null;
			try
			{
				using (var orig = new Bitmap(original))
				{
					// The image is copied onto a new 32bpp ARGB canvas of the same size, and all
					// text is drawn there with a blue brush of alpha 2 out of 255.
					canvas = new Bitmap(orig.Width, orig.Height, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
					using (var gfxImage = Graphics.FromImage(canvas))
					{
						gfxImage.DrawImage(orig, 0, 0, canvas.Width, canvas.Height);
					}
				}
				var rect = new Rectangle(new Point(), canvas.Size);
				using (var gfxImage = Graphics.FromImage(canvas))
				using (var thinBrush = new SolidBrush(Color.FromArgb(2, 0, 0, 255)))
				using (var format = new StringFormat())
				{
					var margined = new Rectangle(5, 5, rect.Width - 10, rect.Height - 10);
					format.Alignment = StringAlignment.Center;
					format.LineAlignment = StringAlignment.Near;
					format.FormatFlags = StringFormatFlags.NoWrap | StringFormatFlags.NoClip;
					gfxImage.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
					var fontSize = 25f;
					var currentFont = new Font("Verdana", fontSize, FontStyle.Regular, GraphicsUnit.Pixel);
					try
					{
						var twiceSide = new SizeF(canvas.Width * 2, canvas.Height);
						twiceSide = gfxImage.MeasureString(userid, currentFont, twiceSide, format);
						currentFont.Dispose();
						// The font is scaled so the text width becomes 0.65 of the canvas's
						// shorter side: a 1000x1500 canvas with a measured width of 300 at 25px
						// gives 25 × 650/300 ≈ 54.2px.
						fontSize = fontSize * (0.65f * Math.Min(canvas.Width, canvas.Height) / twiceSide.Width);
						currentFont = new Font("Verdana", fontSize, FontStyle.Regular, GraphicsUnit.Pixel);
						//上
						gfxImage.DrawString(userid, currentFont, thinBrush, margined, format);
						//下
						format.LineAlignment = StringAlignment.Far;
						gfxImage.DrawString(userid, currentFont, thinBrush, margined, format);
						//右
						margined = new Rectangle(margined.X, margined.Y, margined.Height, margined.Width);
						// After a quarter turn the axes swap, hence the swapped margin rectangle;
						// moving the origin to the right edge and rotating 90° runs the text down
						// that edge.
						gfxImage.TranslateTransform(canvas.Width, 0);
						gfxImage.RotateTransform(90);
						gfxImage.DrawString(userid, currentFont, thinBrush, margined, format);
						gfxImage.ResetTransform();
						//左
						gfxImage.TranslateTransform(0, canvas.Height);
						gfxImage.RotateTransform(-90);
						gfxImage.DrawString(userid, currentFont, thinBrush, margined, format);
					}
					finally
					{
						currentFont.Dispose();
					}
				}
				// The canvas is encoded as BMP into a new stream that replaces the returned one;
				// the input stream is not disposed here, and any drawing failure is logged and
				// returns the unmodified original.
				original = CreateImageStream(canvas, System.Drawing.Imaging.ImageFormat.Bmp);
			}
			catch (Exception e)
			{
				Logger.WriteLine(string.Format ("DrawUserIdString: Exception Occurred.\r\n{0}", e));
			}
			finally
			{
				if (canvas != null) canvas.Dispose();
			}
			return original;
		}
		#endregion
	}
}
