using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using BookFramework;
using BookFramework.Security.Cryptography;
using LorneRia;
using XmdfRenderer;
using Color = System.Drawing.Color;
using Image = System.Drawing.Image;
using Point = System.Windows.Point;
using Rectangle = System.Drawing.Rectangle;
using Size = System.Windows.Size;

namespace BookViewer
{
	internal partial class XmdfBook : BookContainer, IXmdfBook, IBook, IBookBase, IDisposable, IBookInfo
	{
		/// <summary>
		/// Set through the CurrentBook property so the book info is refreshed with it;
		/// OnFilePathChanged points it at the same instance OpenEbixBook stores in ebixBook, and
		/// BuildPages writes the final page count into it.
		/// </summary>
		private EbixBook currentBook;

		/// <summary>
		/// Indexed by virtual page number and filled by BuildPages in display order: cover block,
		/// renderer body pages, body pad, add-on pages, trailing pad, then the Afterward and
		/// WholeBook pages. Stays null when the seed check failed.
		/// </summary>
		private IPage[] virtualPages;

		/// <summary>
		/// The array being replaced during a rebuild, kept until the new layout is complete so
		/// ClearPreviousPages can drop its page images afterwards.
		/// </summary>
		private IPage[] previousPages;

		/// <summary>
		/// Starts at 703 by 1024 from the constructors and is replaced by property.ViewSize on each
		/// layout; the height is the target when scaling cover and add-on images.
		/// </summary>
		private double viewWidth;

		private double viewHeight;

		private Renderer renderer;

		/// <summary>
		/// Rewritten from the property in SetupRenderer just before it is handed to setPageSize,
		/// together with pageMargin.
		/// </summary>
		private CGSize pageSize;

		/// <summary>
		/// Right and bottom are taken from Margin.Width and Margin.Height, not from a right or
		/// bottom edge.
		/// </summary>
		private XDCustomMargin pageMargin;

		/// <summary>
		/// Filled by the renderer's getTotalPage call in SetupRenderer.
		/// </summary>
		private List<XmdfRenderer.PageInfo> pageInfoList;

		/// <summary>
		/// Each entry holds a renderer page index and a title. Null makes IsHiddenPage and
		/// CountHiddenEntries report nothing hidden and makes BuildChapters fall back to a single
		/// chapter.
		/// </summary>
		private List<XDIndexInfo> indexList;

		private string containerVersion;

		private EbixBook ebixBook;

		/// <summary>
		/// True when the binding value used for layout is 0.
		/// </summary>
		private bool isOpenRight;

		private List<IChapter> chapters;

		/// <summary>
		/// Cleared when either seed call in OpenEbixBook fails; BuildPages then sets the page array
		/// to null and lays out nothing.
		/// </summary>
		private bool isSeedValid;

		/// <summary>
		/// Renderer page count before hidden pages are removed; it is the divisor in
		/// XmdfConvertPageToPercent.
		/// </summary>
		private int xmdfPageCount;

		/// <summary>
		/// Predicted length of virtualPages. Each page kind adds to it during counting, and the
		/// fill steps must produce exactly this many pages.
		/// </summary>
		private int virtualPageCount;

		private bool hasCover;

		private bool hasColophon;

		private bool hasSequelGuide;

		private int sequelGuidePage;

		/// <summary>
		/// Number of virtual pages in front of the first renderer page: 0 without a cover, 1 with a
		/// cover in single layout, 2 in facing layout (cover plus blank). ToXmdfPage and
		/// ToVirtualPage convert with it.
		/// </summary>
		private int pageOffset;

		private bool hasAppendix;

		private int appendixPage;

		/// <summary>
		/// A second cover page built beside the one placed in the array; it is not stored in
		/// virtualPages and is only handed out by XmdfGetCoverPage.
		/// </summary>
		private IPage coverPage;

		/// <summary>
		/// Blank page built for facing layouts with a cover and handed out by XmdfGetPaddingPage.
		/// </summary>
		private IPage paddingPage;

		/// <summary>
		/// True while BuildPages lays out pages under the renderer lock; RenderPageImage returns
		/// null while it is set.
		/// </summary>
		private bool isBuilding;

		private XmdfProperty xmdfProperty;

		/// <summary>
		/// Running-head texts that ResolveHashiraText replaces with the book name.
		/// </summary>
		private string[] genericTitles;

		private object displayBookInfo;

		/// <summary>
		/// Decrypted font data, loaded once by ReadEmbeddedFonts and reused each time the renderer
		/// is opened again.
		/// </summary>
		private byte[] minchoFont;

		private byte[] gothicFont;

		/// <summary>
		/// Fill colour for blank pages, copied from the property in SetupRenderer; white until
		/// then.
		/// </summary>
		private Color backgroundColor;

		/// <summary>
		/// Captured from the renderer's book info in SetupRenderer; when set, BuildPages overwrites
		/// the caller's Bind with initialBinding.
		/// </summary>
		private bool forceBinding;

		private int initialBinding;

		/// <summary>
		/// Created in OnFilePathChanged; ReleaseResources disposes it, which detaches and disposes
		/// the book.
		/// </summary>
		private EbixBookHandle bookHandle;

		/// <summary>
		/// isReleased and isRendering form a handshake with ReleaseResources: rendering refuses to
		/// start after release, and a release requested mid-render is completed when the render
		/// ends.
		/// </summary>
		private bool isReleased;

		private bool isRendering;

		/// <summary>
		/// Most recent blank page bitmap; each CreateBlankBitmap call disposes the previous one
		/// before drawing a new one.
		/// </summary>
		private Bitmap blankBitmap;

		/// <summary>
		/// Wraps the book with this container's file extension; a null book gives null info.
		/// </summary>
		private IBookInfo CreateBookInfo(IBookBase book)
		{
			if (book != null)
			{
				return new XmdfBook.BookInfoWrapper(book, this.GetFileExtension());
			}
			return null;
		}

		private EbixBook CurrentBook
		{
			get
			{
				return this.currentBook;
			}
			set
			{
				this.currentBook = value;
				// Changing the book always refreshes the published book info in the same step.
				this.SetBookInfo(this.CreateBookInfo(this.currentBook));
			}
		}

		/// <summary>
		/// Opens the container and runs a two-step seed check: a seed is created from the library
		/// version and a timestamp-based string, both encoded as Shift_JIS, and the result is
		/// inspected. Failure of either step only clears isSeedValid; the book is still stored and
		/// returned, and BuildPages later refuses to lay out pages.
		/// </summary>
		private EbixBook OpenEbixBook(string bookPath)
		{
			EbixBook book = new EbixBook(bookPath);
			string libraryVersion = book.LibraryVersion;
			// Invariant culture keeps the digits of the timestamp independent of the user's
			// locale.
			string text = DateTime.Now.ToString("ssMMHHddmmyyyy", DateTimeFormatInfo.InvariantInfo);
			Encoding encoding = Encoding.GetEncoding("Shift_JIS");
			byte[] bytes = encoding.GetBytes(libraryVersion);
			byte[] bytes2 = encoding.GetBytes("ebij" + text + "Cate");
			byte[] array = new byte[bytes2.Length];
			// Starts true so only a failed call can clear it; the inspection runs even if creation
			// failed.
			this.isSeedValid = true;
			if (!book.ebijaCreateSeed(ref bytes, ref bytes2, out array))
			{
				this.isSeedValid = false;
			}
			if (!book.ebijaSeedInspection(ref array))
			{
				this.isSeedValid = false;
			}
			// Kept for GetFormatVersion.
			this.containerVersion = book.JallelixContainerVersion;
			this.ebixBook = book;
			return book;
		}

		/// <summary>
		/// Linear scan of the add-on entries; returns the first entry whose format matches, or -1
		/// when none does or there are no entries.
		/// </summary>
		private int FindAddImageIndex(AddImageType addImageType)
		{
			int addCount = this.ebixBook.GetAddCount();
			for (int i = 0; i < addCount; i++)
			{
				if ((AddImageType)this.ebixBook.GetAddPageFormat(i) == addImageType)
				{
					return i;
				}
			}
			return -1;
		}

		/// <summary>
		/// Width an image would have when scaled to the given height with its aspect ratio kept,
		/// e.g. 600 by 800 at height 1024 gives scale 1.28 and width 768. A missing stream or any
		/// failure while decoding gives 0, so such a page is laid out zero wide.
		/// </summary>
		private double GetScaledImageWidth(ImageType imageType, double height)
		{
			double result;
			try
			{
				using (UnmanagedMemoryStream extract = this.LoadImageStream(imageType))
				{
					if (extract == null)
					{
						result = 0.0;
					}
					else
					{
						using (Bitmap bitmap = new Bitmap(extract))
						{
							double scale = height / bitmap.Height;
							result = bitmap.Width * scale;
						}
					}
				}
			}
			catch
			{
				result = 0.0;
			}
			return result;
		}

		/// <summary>
		/// Same calculation for an add-on entry, but without a catch: an extraction or decoding
		/// failure propagates out of BuildPages.
		/// </summary>
		private double GetScaledAddImageWidth(int addIndex, double height)
		{
			double result;
			using (UnmanagedMemoryStream unmanagedMemoryStream = this.ebixBook.ExtractAdd(addIndex))
			{
				using (Image image = Image.FromStream(unmanagedMemoryStream))
				{
					double scale = height / image.Height;
					result = image.Width * scale;
				}
			}
			return result;
		}

		/// <summary>
		/// Answers queries carried in the property's Tag fields instead of rebuilding; BuildPages
		/// routes here whenever Command isn't Default. Inputs and results are decimal strings
		/// written back into the same object, and Command is reset to Default at the end so the
		/// next BuildPages call lays out pages again. Unknown commands only get that reset.
		/// </summary>
		public void XmdfProcessCommand(XmdfProperty xmdfParam)
		{
			XmdfProperty.CommandTag command = xmdfParam.Command;
			if (command != XmdfProperty.CommandTag.GetPage)
			{
				if (command != XmdfProperty.CommandTag.GetOffset)
				{
					if (command != XmdfProperty.CommandTag.GetPageAddendum)
					{
						if (command != XmdfProperty.CommandTag.GetAddendumPage)
						{
							if (command != XmdfProperty.CommandTag.GetDefaultPage)
							{
								if (command != XmdfProperty.CommandTag.GetCustomPage)
								{
									if (command == XmdfProperty.CommandTag.GetLargeImageSize)
									{
										// Reports the size of the page at virtual index 3 as width
										// and height strings.
										xmdfParam.Tag1 = this.virtualPages[3].Size.Width.ToString();
										xmdfParam.Tag2 = this.virtualPages[3].Size.Height.ToString();
									}
								}
								else
								{
									// Finds the first page of the requested type; when none
									// matches, Tag2 keeps the value it came with.
									ImageType pageType = (ImageType)int.Parse(xmdfParam.Tag1);
									int i = 0;
									while (i < this.virtualPages.Length)
									{
										if (pageType == this.virtualPages[i].PageType)
										{
											xmdfParam.Tag2 = i.ToString();
											break;
										}
										i++;
									}
								}
							}
							else
							{
								// Tag1 is not read for this command.
								xmdfParam.Tag2 = this.GetDefaultPage().ToString();
							}
						}
						else
						{
							// Tag1 is the add-on type and Tag2 its entry index; Tag2 is replaced
							// by the matching page, or by the last page when nothing matches.
							AddImageType addImageType = (AddImageType)int.Parse(xmdfParam.Tag1);
							int addendumIndex = int.Parse(xmdfParam.Tag2);
							xmdfParam.Tag2 = this.FindAddendumPage(addImageType, addendumIndex).ToString();
						}
					}
					else
					{
						// Tag1 is a virtual page. For a Package open a negative page is treated as
						// page 0; other negative or too-large values raise
						// IndexOutOfRangeException, which is logged with the request details and
						// rethrown. On success Tag1 to Tag3 become the page type, add-on attribute
						// and add-on index.
						int page = int.Parse(xmdfParam.Tag1);
						if (page < 0 && xmdfParam.XmdfOpenPageType == XmdfProperty.XmdfPageType.Package)
						{
							page = 0;
						}
						try
						{
							xmdfParam.Tag1 = ((int)this.virtualPages[page].PageType).ToString();
							xmdfParam.Tag2 = ((int)this.virtualPages[page].AddendumAttribute).ToString();
							xmdfParam.Tag3 = this.virtualPages[page].AddendumIndex.ToString();
						}
						catch (IndexOutOfRangeException)
						{
							Logger.WriteLine("XmdfProcessCommand(getPageAttribute) caused IndexOutOfRangeException.");
							Logger.WriteLine("    ID is " + this.CurrentBook.ID);
							Logger.WriteLine("    mPage is " + page);
							Logger.WriteLine("    xmdfParam.XmdfOpenPageType is " + xmdfParam.XmdfOpenPageType);
							Logger.WriteLine("    _pages.Length is " + this.virtualPages.Length);
							throw;
						}
					}
				}
				else
				{
					// Character index to page: the renderer returns a renderer page and pageOffset
					// turns it into a virtual page, e.g. renderer page 3 becomes 5 when the offset
					// is 2.
					long charIndex = long.Parse(xmdfParam.Tag1);
					int pageIndex = this.renderer.getPageIndexAtCharactorIndex(charIndex);
					pageIndex += this.pageOffset;
					xmdfParam.Tag2 = pageIndex.ToString();
				}
			}
			else
			{
				// Page to character index runs the other way: Tag1 is a virtual page, reduced by
				// pageOffset before the renderer is asked.
				int page = int.Parse(xmdfParam.Tag1);
				page -= this.pageOffset;
				long charactorIndexAtPageIndex = this.renderer.getCharactorIndexAtPageIndex(page);
				xmdfParam.Tag2 = charactorIndexAtPageIndex.ToString();
			}
			xmdfParam.Command = XmdfProperty.CommandTag.Default;
		}

		/// <summary>
		/// Returns the first inserted page whose add-on attribute and index both match; when none
		/// matches it returns the last index, which is -1 for an empty array.
		/// </summary>
		private int FindAddendumPage(AddImageType addImageType, int addendumIndex)
		{
			for (int i = 0; i < this.virtualPages.Length; i++)
			{
				if (this.virtualPages[i].PageType == ImageType.InsertPage && this.virtualPages[i].AddendumAttribute == addImageType && this.virtualPages[i].AddendumIndex == addendumIndex)
				{
					return i;
				}
			}
			return this.virtualPages.Length - 1;
		}

		/// <summary>
		/// Default opening page: the second blank inserted page (add-on attribute None) if there
		/// are at least two, otherwise the last body page, otherwise 0. For example, blanks at 1
		/// and 40 give 40; with only the blank at 1 and body pages at 2 to 39, it gives 39.
		/// </summary>
		private int GetDefaultPage()
		{
			bool foundFirstBlank = false;
			for (int i = 0; i < this.virtualPages.Length; i++)
			{
				if (ImageType.InsertPage == this.virtualPages[i].PageType && this.virtualPages[i].AddendumAttribute == AddImageType.None)
				{
					if (!foundFirstBlank)
					{
						foundFirstBlank = true;
					}
					else
					{
						return i;
					}
				}
			}
			int result = 0;
			for (int j = 0; j < this.virtualPages.Length; j++)
			{
				if (ImageType.LargeImage == this.virtualPages[j].PageType)
				{
					result = j;
				}
			}
			return result;
		}

		/// <summary>
		/// Releases the images held by the pages of the replaced array. A null array is left alone
		/// and an empty one is set to null; a non-empty array keeps its reference, but each page's
		/// Image is set to null.
		/// </summary>
		private void ClearPreviousPages()
		{
			if (this.previousPages == null)
			{
				return;
			}
			if (this.previousPages.Length == 0)
			{
				this.previousPages = null;
				return;
			}
			for (int i = 0; i < this.previousPages.Length; i++)
			{
				if (this.previousPages[i].Image != null)
				{
					this.previousPages[i].Image = null;
				}
			}
		}

		/// <summary>
		/// Lays out the virtual page array in two passes under the renderer lock: first it predicts
		/// virtualPageCount from header flags, add-on entries, hidden index entries and the parity
		/// padding rules, then it fills the array slot by slot through pageIndex and finishes with
		/// chapter and element assignment. A non-Default command skips all layout.
		/// </summary>
		private void BuildPages(string bookPath, XmdfProperty property)
		{
			// When either seed call failed while opening, the page array stays null, so
			// GetPageCountValue reports 0 and no pages are built.
			if (!this.isSeedValid)
			{
				this.virtualPages = null;
				return;
			}
			// Saved so OnFilePathChanged can reopen the renderer with the same settings.
			this.xmdfProperty = property;
			if (property.Command != XmdfProperty.CommandTag.Default)
			{
				this.XmdfProcessCommand(property);
				return;
			}
			// The old array is still what GetPages returns until the new one is assigned below;
			// its images are released only at the end.
			this.previousPages = this.virtualPages;
			this.isBuilding = true;
			// Bits from ReadHeaderFlags used here: 4 adds cover pages, 8 an Afterward page, 16 a
			// WholeBook page, and 128 sets LinkJumpFlag.
			byte headerFlags = XmdfBook.ReadHeaderFlags(bookPath);
			// Reset so each build counts its own leading pages from zero.
			this.pageOffset = 0;
			// SetupRenderer returns false only when there is no renderer; then the page array is
			// left as it was.
			if (this.SetupRenderer(bookPath, property))
			{
				// XmdfMovePage, the display region setters and RenderPageImage lock the same
				// object, so none of them runs while the layout reads page counts from the
				// renderer.
				lock (this.renderer)
				{
					// A book that forces binding overrides whatever Bind the caller passed.
					if (this.forceBinding)
					{
						property.Bind = this.initialBinding;
					}
					this.isOpenRight = (property.Bind == 0);
					this.indexList = this.renderer.getIndexList();
					this.renderer.ebiwrap_switchCoreEngineFirstPage();
					// PlaceStyle 0 lays pages out as facing pairs and takes the page count from
					// the renderer's left page maximum; other values use single pages and the
					// single page maximum. The renderer is moved before the count is read.
					if (property.PlaceStyle == 0)
					{
						this.renderer.ebiwrap_movePage(1, 9, 0, 0UL);
						this.virtualPageCount = this.xmdfPageCount = this.renderer.ebiwrap_getLeftPageNombreMax();
					}
					else
					{
						this.renderer.ebiwrap_movePage(0, 9, 0, 0UL);
						this.virtualPageCount = this.xmdfPageCount = this.renderer.ebiwrap_getSinglePageNombreMax();
					}
					// Body pages that will actually be emitted; its parity decides the body pad
					// below.
					int bodyPageCount = this.virtualPageCount;
					// A cover takes one slot, plus one for the blank that follows it in facing
					// layout.
					if ((headerFlags & 4) != 0)
					{
						if (property.PlaceStyle == 0)
						{
							this.virtualPageCount++;
						}
						this.virtualPageCount++;
						this.hasCover = true;
					}
					if ((headerFlags & 8) != 0)
					{
						this.virtualPageCount++;
					}
					if ((headerFlags & 16) != 0)
					{
						this.virtualPageCount++;
					}
					property.LinkJumpFlag = ((headerFlags & 128) != 0);
					// Counts add-on entries that become their own pages; cover-image and
					// one-page-wide entries never do. A None entry is counted here and taken back
					// out below, because it only serves as the reference index for blank pages.
					int addCount = this.ebixBook.GetAddCount();
					int blankIndex = 0;
					int insertCount = 0;
					if (addCount != 0)
					{
						for (int addIndex = 0; addIndex < addCount; addIndex++)
						{
							AddImageType addImageType = (AddImageType)this.ebixBook.GetAddPageFormat(addIndex);
							if (addImageType != AddImageType.CoverImage && addImageType != AddImageType.OnePageWideImage)
							{
								insertCount++;
							}
						}
					}
					this.virtualPageCount += insertCount;
					// Example: entries None, X and X, where X is any type but CoverImage or
					// OnePageWideImage, give insertCount 3, one slot removed for None, so two
					// add-on pages, and remainingAddCount 2.
					int remainingAddCount = addCount;
					if (this.FindAddImageIndex(AddImageType.None) != -1)
					{
						this.virtualPageCount--;
						blankIndex = this.FindAddImageIndex(AddImageType.None);
						remainingAddCount--;
					}
					// In facing layout an odd number of non-None entries gets one blank after the
					// add-on pages, e.g. 3 entries take 4 slots.
					bool needsTrailingPad = false;
					if (property.PlaceStyle == 0 && remainingAddCount % 2 == 1)
					{
						this.virtualPageCount++;
						needsTrailingPad = true;
					}
					bool skipFirstPage = false;
					// A hidden renderer page 0 is left out in both layouts, so it is removed from
					// both counts here and skipped by the fill loop.
					if (this.IsHiddenPage(0))
					{
						this.virtualPageCount--;
						skipFirstPage = true;
						bodyPageCount--;
					}
					// In single layout the hidden entries after the first index entry are
					// subtracted too, and the fill loop skips every hidden page in this layout.
					if (property.PlaceStyle != 0)
					{
						this.virtualPageCount -= this.CountHiddenEntries();
						bodyPageCount -= this.CountHiddenEntries();
					}
					// In facing layout an even number of body pages always gets one blank page
					// after the body; the cover and no-cover branches give the same answer. For
					// example, 10 body pages gain one pad, 11 do not.
					bool isEven = bodyPageCount % 2 == 0;
					bool needsBodyPad = false;
					if (property.PlaceStyle == 0)
					{
						if (this.hasCover)
						{
							if (isEven)
							{
								needsBodyPad = true;
							}
						}
						else if (isEven)
						{
							needsBodyPad = true;
						}
						if (needsBodyPad)
						{
							this.virtualPageCount++;
						}
					}
					this.viewWidth = property.ViewSize.Width;
					this.viewHeight = property.ViewSize.Height;
					// The predicted count goes back to the caller before any page is built.
					property.CurrentPageCount = this.virtualPageCount;
					int pageIndex = 0;
					// The array is sized from the prediction; every block below writes at
					// pageIndex and advances it.
					this.virtualPages = new IPage[this.virtualPageCount];
					if ((headerFlags & 4) != 0)
					{
						// Cover width follows the cover image's aspect ratio at the view height
						// and is 0 when the image can't be loaded.
						double coverWidth = this.GetScaledImageWidth(ImageType.Cover, this.viewHeight);
						BookPage2 firstPage = new BookPage2(pageIndex, new Size(coverWidth, this.viewHeight), new Rect(0.0, 0.0, coverWidth - 1.0, this.viewHeight - 1.0), 0, 0U, 0U, 0U);
						firstPage.PageType = ImageType.Cover;
						firstPage.AddendumIndex = 1;
						firstPage.AddendumAttribute = AddImageType.NotAddendum;
						firstPage.SetShowAddendum(false);
						firstPage.SetShowPageNumber(false);
						// Cover and blank pages carry display number 0; numbering begins with the
						// first body page.
						firstPage.PagePresentNumber = 0;
						this.virtualPages[pageIndex] = firstPage;
						pageIndex++;
						this.hasCover = true;
						this.pageOffset++;
						// Built with the index of the next slot but not placed in the array.
						BookPage2 spareCover = new BookPage2(pageIndex, new Size(coverWidth, this.viewHeight), new Rect(0.0, 0.0, coverWidth - 1.0, this.viewHeight - 1.0), 0, 0U, 0U, 0U);
						spareCover.PageType = ImageType.Cover;
						spareCover.AddendumIndex = 1;
						spareCover.AddendumAttribute = AddImageType.NotAddendum;
						spareCover.SetShowAddendum(false);
						spareCover.SetShowPageNumber(false);
						spareCover.PagePresentNumber = 0;
						this.coverPage = spareCover;
						this.hasCover = true;
						// The blank after the cover puts body pages at index 2 with pageOffset 2.
						// The padding page is written to the next slot without advancing
						// pageIndex, so the first body page takes that slot; the padding object
						// stays reachable through paddingPage.
						if (property.PlaceStyle == 0)
						{
							BookPage2 blankPage = new BookPage2(pageIndex, new Size(this.viewWidth, this.viewHeight), new Rect(0.0, 0.0, this.viewWidth, this.viewHeight), 0, 0U, 0U, 0U);
							blankPage.PageType = ImageType.InsertPage;
							blankPage.AddendumAttribute = AddImageType.None;
							blankPage.AddendumIndex = blankIndex;
							this.virtualPages[pageIndex] = blankPage;
							blankPage.PagePresentNumber = 0;
							pageIndex++;
							this.pageOffset++;
							BookPage2 padding = new BookPage2(pageIndex, new Size(this.viewWidth, this.viewHeight), new Rect(0.0, 0.0, this.viewWidth, this.viewHeight), 0, 0U, 0U, 0U);
							padding.PageType = ImageType.InsertPage;
							padding.AddendumAttribute = AddImageType.None;
							padding.AddendumIndex = blankIndex;
							this.virtualPages[pageIndex] = padding;
							padding.PagePresentNumber = 0;
							this.paddingPage = padding;
						}
					}
					// Display numbers run from 1 across body pages, the body pad, add-on pages,
					// trailing pad and the closing pages.
					int presentNumber = 1;
					for (int i = 0; i < this.xmdfPageCount; i++)
					{
						// Page 0 is skipped when hidden; in single layout every hidden page is
						// skipped, while facing layout keeps hidden pages other than page 0.
						if (i != 0 || !skipFirstPage)
						{
							if (property.PlaceStyle == 0 || !this.IsHiddenPage(i))
							{
								BookPage2 bodyPage = new BookPage2(pageIndex, new Size(this.viewWidth, this.viewHeight), new Rect(0.0, 0.0, this.viewWidth, this.viewHeight), 0, 0U, 0U, 0U);
								bodyPage.SetRenderer(this.renderer);
								bodyPage.PageType = ImageType.LargeImage;
								bodyPage.AddendumIndex = i;
								bodyPage.AddendumAttribute = AddImageType.NotAddendum;
								bodyPage.SetShowAddendum(property.Hashira);
								bodyPage.SetShowPageNumber(property.PageNum);
								bodyPage.SetLinkHighlighted(property.PlaceStyle == 0);
								// Both branches make even renderer indices right-bound (0 right, 1
								// left, and so on) in facing layout; single layout marks every
								// page right-bound. A non-zero Bind then flips the side.
								if (property.PlaceStyle == 0)
								{
									if (this.hasCover)
									{
										bodyPage.SetRightBound(i % 2 != 1);
									}
									else
									{
										bodyPage.SetRightBound(i % 2 == 0);
									}
								}
								else
								{
									bodyPage.SetRightBound(true);
								}
								if (property.Bind != 0)
								{
									bodyPage.SetRightBound(!bodyPage.GetRightBound());
								}
								bodyPage.PagePresentNumber = (ushort)presentNumber++;
								this.virtualPages[pageIndex] = bodyPage;
								pageIndex++;
							}
						}
					}
					if (needsBodyPad)
					{
						BookPage2 bodyPad = new BookPage2(pageIndex, new Size(this.viewWidth, this.viewHeight), new Rect(0.0, 0.0, this.viewWidth, this.viewHeight), 0, 0U, 0U, 0U);
						bodyPad.PageType = ImageType.InsertPage;
						bodyPad.AddendumAttribute = AddImageType.None;
						bodyPad.AddendumIndex = blankIndex;
						bodyPad.PagePresentNumber = (ushort)presentNumber++;
						this.virtualPages[pageIndex] = bodyPad;
						pageIndex++;
					}
					// Add-on pages in entry order. None, cover-image and one-page-wide entries are
					// skipped; each other entry becomes a page scaled to the view height.
					if (addCount != 0)
					{
						for (int j = 0; j < addCount; j++)
						{
							AddImageType addImageType2 = (AddImageType)this.ebixBook.GetAddPageFormat(j);
							if (addImageType2 != AddImageType.None && addImageType2 != AddImageType.CoverImage && addImageType2 != AddImageType.OnePageWideImage)
							{
								double addWidth = this.GetScaledAddImageWidth(j, this.viewHeight);
								BookPage2 addPage = new BookPage2(pageIndex, new Size(addWidth, this.viewHeight), new Rect(0.0, 0.0, addWidth, this.viewHeight), 0, 0U, 0U, 0U);
								addPage.PageType = ImageType.InsertPage;
								addPage.AddendumAttribute = addImageType2;
								addPage.AddendumIndex = j;
								addPage.SetShowAddendum(false);
								addPage.SetShowPageNumber(false);
								addPage.PagePresentNumber = (ushort)presentNumber++;
								this.virtualPages[pageIndex] = addPage;
								// The appendix position is recorded only when entry 0 itself
								// becomes a page.
								if (j == 0)
								{
									this.hasAppendix = true;
									this.appendixPage = pageIndex;
								}
								pageIndex++;
							}
						}
					}
					if (needsTrailingPad)
					{
						BookPage2 trailingPad = new BookPage2(pageIndex, new Size(this.viewWidth, this.viewHeight), new Rect(0.0, 0.0, this.viewWidth, this.viewHeight), 0, 0U, 0U, 0U);
						trailingPad.PageType = ImageType.InsertPage;
						trailingPad.AddendumAttribute = AddImageType.None;
						trailingPad.AddendumIndex = blankIndex;
						trailingPad.PagePresentNumber = (ushort)presentNumber++;
						this.virtualPages[pageIndex] = trailingPad;
						pageIndex++;
					}
					// The Afterward page's index is kept for its chapter in BuildChapters.
					if ((headerFlags & 8) != 0)
					{
						double sequelWidth = this.GetScaledImageWidth(ImageType.Afterward, this.viewHeight);
						BookPage2 sequelPage = new BookPage2(pageIndex, new Size(sequelWidth, this.viewHeight), new Rect(0.0, 0.0, sequelWidth, this.viewHeight), 0, 0U, 0U, 0U);
						sequelPage.PageType = ImageType.Afterward;
						sequelPage.AddendumAttribute = AddImageType.NotAddendum;
						sequelPage.AddendumIndex = 1;
						sequelPage.SetShowAddendum(false);
						sequelPage.SetShowPageNumber(false);
						sequelPage.PagePresentNumber = (ushort)presentNumber++;
						this.virtualPages[pageIndex] = sequelPage;
						this.hasSequelGuide = true;
						this.sequelGuidePage = pageIndex;
						pageIndex++;
					}
					// The WholeBook page is the last in the array, which is where BuildChapters
					// points its chapter.
					if ((headerFlags & 16) != 0)
					{
						double colophonWidth = this.GetScaledImageWidth(ImageType.WholeBook, this.viewHeight);
						BookPage2 colophonPage = new BookPage2(pageIndex, new Size(colophonWidth, this.viewHeight), new Rect(0.0, 0.0, colophonWidth, this.viewHeight), 0, 0U, 0U, 0U);
						colophonPage.PageType = ImageType.WholeBook;
						colophonPage.AddendumAttribute = AddImageType.NotAddendum;
						colophonPage.AddendumIndex = 1;
						colophonPage.SetShowAddendum(false);
						colophonPage.SetShowPageNumber(false);
						colophonPage.PagePresentNumber = (ushort)presentNumber++;
						this.virtualPages[pageIndex] = colophonPage;
						this.hasColophon = true;
						pageIndex++;
					}
					// The stored count is the array length truncated to ushort.
					this.currentBook.PageCount = (ushort)this.virtualPages.Length;
					// Every slot must hold a BookPage2 here: a slot the fill steps didn't reach is
					// null and fails on the PageOffset assignment, so the count prediction above
					// must match the pages added.
					for (int k = 0; k < this.virtualPages.Length; k++)
					{
						BookPage2 page = (BookPage2)this.virtualPages[k];
						page.PageOffset = this.pageOffset;
						page.SetXmdfProperty(property);
						this.virtualPages[k] = page;
					}
					// BuildChapters needs pageOffset and the appendix and Afterward indexes set
					// above, and AssignChapterElements below needs the chapters.
					this.BuildChapters();
					// Body pages get the background colour as outline colour, which
					// CreateBlankBitmap uses for blanks following pages whose colours can't
					// change.
					for (int l = 0; l < this.virtualPages.Length; l++)
					{
						if (this.virtualPages[l].PageType == ImageType.LargeImage)
						{
							BookPage2 page2 = (BookPage2)this.virtualPages[l];
							page2.SetOutlineColor(property.BackgroundColor);
							this.virtualPages[l] = page2;
						}
					}
					this.AssignChapterElements();
					// The old pages' images are dropped only after the new array is complete.
					this.ClearPreviousPages();
					this.isBuilding = false;
				}
			}
		}

		/// <summary>
		/// A null text, or one that equals a generic title once trimmed, is replaced by the book
		/// name; any other text is returned untrimmed.
		/// </summary>
		private string ResolveHashiraText(string hashira)
		{
			if (hashira == null)
			{
				return this.currentBook.Name;
			}
			foreach (string text in this.genericTitles)
			{
				if (text == hashira.Trim())
				{
					return this.currentBook.Name;
				}
			}
			return hashira;
		}

		/// <summary>
		/// Scans chapters from the last one down to index 1 and returns the first whose start page
		/// is not after the given page, which relies on chapters being in ascending page order.
		/// Chapter 0 is never returned; -1 means only chapter 0 starts early enough. With chapters
		/// at 0, 2 and 10, page 5 gives 1 and page 1 gives -1.
		/// </summary>
		private int FindChapterIndex(int page)
		{
			for (int i = this.chapters.Count - 1; i > 0; i--)
			{
				if (page >= this.chapters[i].Page)
				{
					return i;
				}
			}
			return -1;
		}

		/// <summary>
		/// Reads the first 128 bytes and turns bytes 116 to 123 into bits: a non-zero byte 116 sets
		/// 1, byte 117 sets 2, and so on up to byte 123 setting 128. Bytes not filled by a short
		/// read stay 0 and leave their bits clear.
		/// </summary>
		private static byte ReadHeaderFlags(string bookPath)
		{
			byte result = 0;
			using (FileStream fileStream = new FileStream(bookPath, FileMode.Open, FileAccess.Read))
			{
				byte[] header = new byte[128];
				fileStream.Read(header, 0, 128);
				fileStream.Close();
				if (header[116] != 0)
				{
					result |= 1;
				}
				if (header[117] != 0)
				{
					result |= 2;
				}
				if (header[118] != 0)
				{
					result |= 4;
				}
				if (header[119] != 0)
				{
					result |= 8;
				}
				if (header[120] != 0)
				{
					result |= 16;
				}
				if (header[121] != 0)
				{
					result |= 32;
				}
				if (header[122] != 0)
				{
					result |= 64;
				}
				if (header[123] != 0)
				{
					result |= 128;
				}
			}
			return result;
		}

		/// <summary>
		/// Decrypts the fonts if needed, then pins both arrays so their addresses stay fixed while
		/// the renderer reads them. The names passed here must match the ones SetupRenderer gives
		/// to setPageSize.
		/// </summary>
		private unsafe void LoadUserFonts()
		{
			this.ReadEmbeddedFonts();
			fixed (byte* minchoData = this.minchoFont)
			{
				fixed (byte* gothicData = this.gothicFont)
				{
					this.renderer.setUserFontFromBuffer("YuMinPr6N-Medium", minchoData, this.minchoFont.Length, "YuGoPr6N-Medium", gothicData, this.gothicFont.Length);
				}
			}
		}

		/// <summary>
		/// Applies the display settings to the renderer and settles the binding. Returns false only
		/// when there is no renderer; IsSkipBuild returns true at once and leaves the previous
		/// settings in place.
		/// </summary>
		private bool SetupRenderer(string bookPath, XmdfProperty property)
		{
			if (this.renderer == null)
			{
				return false;
			}
			if (property.IsSkipBuild)
			{
				return true;
			}
			bool flag;
			lock (this.renderer)
			{
				this.displayBookInfo = this.renderer.getDisplayBookInfo();
				XDBookInfo bookInfo = this.renderer.getBookInfo();
				// The book's force flag is copied to both the property and the field.
				flag = (property.ForceBinding = bookInfo.forceBinding_);
				this.forceBinding = flag;
				this.initialBinding = (property.InitialBinding = bookInfo.initialBinding_);
				// Forced binding, or the first rendering, takes the book's initial binding.
				if (property.ForceBinding)
				{
					property.Bind = property.InitialBinding;
				}
				else if (property.CauseFirstRendering)
				{
					property.Bind = property.InitialBinding;
				}
				float fontScale = property.FontScale;
				this.renderer.setFontScale(fontScale);
				this.renderer.setTextColor(property.TextColor);
				this.renderer.setMarkerColor(property.MarkerColor);
				this.renderer.setBackGroundColor(property.BackgroundColor);
				this.backgroundColor = property.BackgroundColor;
				this.renderer.setBackGroundImage("");
				this.renderer.setCharPitchRate((ushort)property.CharPitchRate);
				this.renderer.setLinePitchRate((ushort)property.LinePitchRate);
				this.pageSize.width = (float)property.ViewSize.Width;
				this.pageSize.height = (float)property.ViewSize.Height;
				uint resultCode = 0U;
				this.pageMargin._left = (uint)property.Margin.Left;
				this.pageMargin._top = (uint)property.Margin.Top;
				this.pageMargin._right = (uint)property.Margin.Width;
				this.pageMargin._bottom = (uint)property.Margin.Height;
				this.renderer.setPageSize(this.pageSize, "YuMinPr6N-Medium", "YuGoPr6N-Medium", fontScale, property.Bind, 0, this.pageMargin, ref resultCode, 1);
				// Refills pageInfoList after the page size is set.
				this.renderer.getTotalPage(this.pageInfoList);
				// When page 0's compulsion info says the baseline can't change, binding is forced
				// to the initial value even if the book info didn't force it; the forceBinding
				// field keeps its earlier value.
				XDPageCompulsionInfo pageCompulsionInfo = this.renderer.getPageCompulsionInfo(0);
				if (pageCompulsionInfo != null && !pageCompulsionInfo.baselineEnabelChage)
				{
					property.ForceBinding = true;
					property.Bind = property.InitialBinding;
				}
				flag = true;
			}
			return flag;
		}

		/// <summary>
		/// Each font is read from an assembly resource into an array of the resource's length and
		/// decrypted in place; a font already present is left alone, so this runs once per
		/// instance.
		/// </summary>
		private void ReadEmbeddedFonts()
		{
			if (this.minchoFont == null)
			{
				using Stream manifestResourceStream = this.GetType().Assembly.GetManifestResourceStream("LordaDor.res.YuMinPr6N-M-otf.ebifx");
				this.minchoFont = new byte[manifestResourceStream.Length];
				manifestResourceStream.Read(this.minchoFont, 0, (int)manifestResourceStream.Length);
				XmdfBook.DecryptFont(ref this.minchoFont);
			}
			if (this.gothicFont == null)
			{
				using Stream manifestResourceStream = this.GetType().Assembly.GetManifestResourceStream("LordaDor.res.YuGoPr6N-M-otf.ebifx");
				this.gothicFont = new byte[manifestResourceStream.Length];
				manifestResourceStream.Read(this.gothicFont, 0, (int)manifestResourceStream.Length);
				XmdfBook.DecryptFont(ref this.gothicFont);
			}
		}

		/// <summary>
		/// Decrypts the array in place with RC4, keyed by the MD5 hash of the ASCII bytes of a
		/// fixed string with the hash's bytes reversed. The array is processed in steps of up to
		/// 32768 bytes, each call's return value advancing the offset, so the loop ends only if
		/// every call returns a positive count.
		/// </summary>
		private static void DecryptFont(ref byte[] data)
		{
			byte[] key = Hash.MakeMD5(Encoding.ASCII.GetBytes("5f666f725f4d49445f323030395f4542490000486962691f696e74656c5f4d6f626c696e5f4c696e75785f44656d6f1f4c696e75782d65626930390000000000000000312e30301f6562692e7578426f6f6b52656164657200f0f0f0f0f0f01f"));
			Array.Reverse(key);
			Rc4 rc = new Rc4(key, true);
			uint offset = 0U;
			while (offset < data.Length)
			{
				offset += rc.Scramble(data, offset, 32768U);
			}
		}

		/// <summary>
		/// Virtual page to renderer page, e.g. 5 becomes 3 when pageOffset is 2; ToVirtualPage does
		/// the reverse.
		/// </summary>
		private int ToXmdfPage(int page)
		{
			return page - this.pageOffset;
		}

		private int ToVirtualPage(int page)
		{
			return page + this.pageOffset;
		}

		/// <summary>
		/// True when an index entry points at this renderer page and carries the hidden marker
		/// title. A null index list means nothing is hidden.
		/// </summary>
		private bool IsHiddenPage(int page)
		{
			if (this.indexList == null)
			{
				return false;
			}
			for (int i = 0; i < this.indexList.Count; i++)
			{
				if (this.indexList[i].index_ == page && this.indexList[i].title_ == "非表示")
				{
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Counts hidden-marker entries from list position 1 on; the first entry is never counted.
		/// </summary>
		private int CountHiddenEntries()
		{
			int count = 0;
			if (this.indexList == null)
			{
				return count;
			}
			for (int i = 1; i < this.indexList.Count; i++)
			{
				if (this.indexList[i].title_ == "非表示")
				{
					count++;
				}
			}
			return count;
		}

		/// <summary>
		/// Builds the chapter list in page order. With cover pages a cover chapter starts at 0 and
		/// the main chapter at pageOffset, except that when the first index entry already sits at
		/// page 0 the main chapter is added only if that entry carries the cover title. Then each
		/// non-hidden index entry becomes a chapter at its virtual page, followed by appendix,
		/// Afterward and WholeBook chapters.
		/// </summary>
		private void BuildChapters()
		{
			bool hasAppendixEntry = false;
			bool hasColophonEntry = false;
			this.chapters = new List<IChapter>();
			// Without an index there is one chapter covering the whole book; an empty index adds
			// no leading chapter at all.
			if (this.indexList == null)
			{
				this.chapters.Add(new XmdfBook.ChapterEntry("本編", 0));
			}
			else if (this.indexList.Count != 0)
			{
				if (this.indexList[0].index_ == 0)
				{
					if (this.pageOffset != 0)
					{
						this.chapters.Add(new XmdfBook.ChapterEntry("表紙", 0));
						if (this.indexList[0].title_ == "表紙")
						{
							this.chapters.Add(new XmdfBook.ChapterEntry("本編", this.pageOffset));
						}
					}
				}
				else if (this.pageOffset != 0)
				{
					this.chapters.Add(new XmdfBook.ChapterEntry("表紙", 0));
					this.chapters.Add(new XmdfBook.ChapterEntry("本編", this.pageOffset));
				}
				else
				{
					this.chapters.Add(new XmdfBook.ChapterEntry("本編", 0));
				}
			}
			if (this.indexList != null)
			{
				for (int i = 0; i < this.indexList.Count; i++)
				{
					string title = this.indexList[i].title_;
					if (!(title == "非表示"))
					{
						// Titles are compared trimmed, so an entry matching the appendix or
						// WholeBook title makes the chapter added below take its alternate name.
						if (title.Trim() == "附録")
						{
							hasAppendixEntry = true;
						}
						if (title.Trim() == "奥付")
						{
							hasColophonEntry = true;
						}
						// Long titles are cut to 37 characters plus an ellipsis, e.g. a
						// 40-character title becomes 38 characters.
						if (title.Length > 38)
						{
							title = title.Substring(0, 37) + "…";
						}
						this.chapters.Add(new XmdfBook.ChapterEntry(title, this.ToVirtualPage(this.indexList[i].index_), this.indexList[i].offsetVal_));
					}
				}
			}
			if (this.hasAppendix)
			{
				string appendixName = hasAppendixEntry ? "附録2" : "附録";
				this.chapters.Add(new XmdfBook.ChapterEntry(appendixName, this.appendixPage));
			}
			if (this.hasSequelGuide)
			{
				this.chapters.Add(new XmdfBook.ChapterEntry("続巻案内", this.sequelGuidePage));
			}
			if (this.hasColophon)
			{
				string colophonName = hasColophonEntry ? "奥付(normeVio)" : "奥付";
				// The WholeBook chapter points at the last array index.
				this.chapters.Add(new XmdfBook.ChapterEntry(colophonName, this.virtualPages.Length - 1));
			}
		}

		/// <summary>
		/// Stores on each page the chapter it belongs to; pages before chapter 1 get chapter 0.
		/// </summary>
		private void AssignChapterElements()
		{
			for (int i = 0; i < this.virtualPages.Length; i++)
			{
				int element = this.FindChapterIndex(i);
				if (element == -1)
				{
					element = 0;
				}
				((BookPage2)this.virtualPages[i]).Element = element;
			}
		}

		/// <summary>
		/// Opens a newly assigned file. Order matters: OpenEbixBook sets ebixBook and the seed flag
		/// BuildPages checks, CurrentBook must be set before BuildPages writes its page count, and
		/// the renderer reuses xmdfProperty from the previous build, so with no earlier build
		/// nothing is opened.
		/// </summary>
		protected override void OnFilePathChanged(string bookPath)
		{
			EbixBook book = this.OpenEbixBook(bookPath);
			this.bookHandle = new XmdfBook.EbixBookHandle(book);
			this.CurrentBook = book;
			this.OpenRenderer(bookPath, this.xmdfProperty);
			// Cleared last so RenderPageImage accepts work again.
			this.isReleased = false;
		}

		protected override IPage[] GetPages()
		{
			return this.virtualPages;
		}

		/// <summary>
		/// Exact matches on three version strings map to their versions; anything else, including
		/// null, maps to Latest.
		/// </summary>
		internal sealed override JallelixContainerVersion GetFormatVersion()
		{
			if (this.containerVersion == "HVQBOOK4.00")
			{
				return JallelixContainerVersion.Version400;
			}
			if (this.containerVersion == "HVQBOOK4.10")
			{
				return JallelixContainerVersion.Version410;
			}
			if (this.containerVersion == "HVQBOOK4.20")
			{
				return JallelixContainerVersion.Version420;
			}
			return JallelixContainerVersion.Latest;
		}

		/// <summary>
		/// Returns null when no book is open or extraction throws, so callers only need a null
		/// check.
		/// </summary>
		protected override UnmanagedMemoryStream LoadImageStream(ImageType imageType)
		{
			if (this.ebixBook == null)
			{
				return null;
			}
			UnmanagedMemoryStream result;
			try
			{
				result = this.ebixBook.Extract(imageType);
			}
			catch
			{
				result = null;
			}
			return result;
		}

		public override IEnumerable<IChapter> Chapters
		{
			get
			{
				return this.chapters;
			}
		}

		public override bool IsOpenRight
		{
			get
			{
				return this.isOpenRight;
			}
		}

		/// <summary>
		/// This and the following pass-through properties read ebixBook, which is null until
		/// OpenEbixBook runs.
		/// </summary>
		public override RentalState RentalStatus
		{
			get
			{
				return this.ebixBook.RentalStatus;
			}
		}

		public override DateTime RentalFinishDate
		{
			get
			{
				return this.ebixBook.RentalFinishDate;
			}
		}

		public override string FormatExtention
		{
			get
			{
				return this.ebixBook.FormatExtention;
			}
		}

		public override DateTime ExpireTime
		{
			get
			{
				return this.ebixBook.ExpireTime;
			}
		}

		/// <summary>
		/// A page that isn't a BookPage2 throws InvalidCastException before the try; a missing
		/// property gives Failed and a cancelled load Canceled. Body pages are rendered, blank
		/// pages drawn, add-on pages come from the container and other types from LoadImageStream,
		/// both with jump regions. Each loaded image then gets the user-id watermark.
		/// JallelixExtractException maps to ExtractFailed or Failed by HasKey; any other exception
		/// gives Failed.
		/// </summary>
		public override PageState PageLoadBackground(IPage page, object resource, int pageFlag = 0)
		{
			BookPage2 bookPage = page as BookPage2;
			if (bookPage == null)
			{
				throw new InvalidCastException();
			}
			if (bookPage.GetXmdfProperty() == null)
			{
				return PageState.Failed;
			}
			if (bookPage.GetXmdfProperty().CancelPageLoad)
			{
				return PageState.Canceled;
			}
			try
			{
				// ValidatePage throws InvalidCastException rather than returning false; the outer
				// catch turns that into Failed.
				if (!this.ValidatePage(page.Page))
				{
					return PageState.Canceled;
				}
				try
				{
					if (page.PageType == ImageType.LargeImage)
					{
						// pageFlag is the view mode for RenderPageImage: 0 single, 1 right, 2
						// left.
						PageLoadState loadState = this.ExportImage(bookPage.Page, pageFlag) as PageLoadState;
						if (loadState == null)
						{
							return this.HasKey ? PageState.ExtractFailed : PageState.Failed;
						}
						// AssignToPage's result decides whether the rendered stream is disposed on
						// release; a holder with no stream means the renderer produced nothing and
						// the load counts as Canceled.
						bool disposeStream = loadState.AssignToPage(bookPage);
						if (!loadState.HasStream())
						{
							loadState.ReleaseStream(disposeStream);
							return PageState.Canceled;
						}
						loadState.ReleaseStream(disposeStream);
					}
					else if (page.PageType == ImageType.InsertPage)
					{
						if (page.AddendumAttribute == AddImageType.None)
						{
							// The blank bitmap is converted to a BMP stream.
							using (Bitmap bitmap = this.CreateBlankBitmap(page))
							{
								page.Image = BookContainer.CreateImageStream(bitmap, ImageFormat.Bmp);
							}
						}
						else
						{
							page.Image = this.ebixBook.ExtractAdd(page.AddendumIndex);
							using (Image image = Image.FromStream(page.Image))
							{
								// Jump regions are scaled by view height over image height,
								// matching how the page was sized.
								float scale = this.GetImageScale(image);
								bookPage.BuildHitRegions(this.currentBook.GetAddJump(page.AddendumIndex), scale);
							}
						}
						bookPage.PageLayer = this.GetPageLayers(page.Page);
					}
					else
					{
						page.Image = this.LoadImageStream(page.PageType);
						if (page.Image != null)
						{
							using (Bitmap bitmap = new Bitmap(page.Image))
							{
								float scale = this.GetImageScale(bitmap);
								bookPage.BuildHitRegions(this.currentBook.GetJump(page.PageType), scale);
								bookPage.PageLayer = this.GetPageLayers(page.Page);
							}
						}
					}
					// The watermark result replaces the image only when it is a different stream;
					// null or the same stream keeps the current image.
					UnmanagedMemoryStream watermarked = EbixBookModel.DrawUserIdWatermark(bookPage.Image, this.currentBook.GetUserIdString());
					if (watermarked != null && watermarked != bookPage.Image)
					{
						bookPage.Image = watermarked;
					}
					return PageState.Loaded;
				}
				catch (JallelixExtractException ex)
				{
					return ex.HasKey ? PageState.ExtractFailed : PageState.Failed;
				}
			}
			catch (Exception)
			{
			}
			return PageState.Failed;
		}

		/// <summary>
		/// Vertical scale to the view, e.g. a 2048-pixel-high image in a 1024 view gives 0.5.
		/// </summary>
		private float GetImageScale(Image image)
		{
			return (float)this.viewHeight / image.Height;
		}

		internal static string GetLibraryVersion()
		{
			return XmdfBook.ReadLibraryVersion();
		}

		/// <summary>
		/// Zero before layout or after a failed seed check; otherwise the length truncated to
		/// ushort.
		/// </summary>
		public override ushort GetPageCountValue()
		{
			if (this.virtualPages != null)
			{
				return (ushort)this.virtualPages.Length;
			}
			return 0;
		}

		/// <summary>
		/// Copies the renderer's NUL-terminated version string byte by byte, each byte widened to
		/// one char, so only ASCII text comes out unchanged.
		/// </summary>
		private static unsafe string ReadLibraryVersion()
		{
			StringBuilder builder = new StringBuilder();
			sbyte* version = Renderer.getXMDFLibVersion();
			while (*version != 0)
			{
				builder.Append((char)(*version++));
			}
			return builder.ToString();
		}

		/// <summary>
		/// Fonts for this format go to the renderer through LoadUserFonts; this always returns an
		/// empty list.
		/// </summary>
		protected override List<IFont> LoadFontData(string fontName)
		{
			return new List<IFont>();
		}

		/// <summary>
		/// Serves both re-layout and commands: a property whose Command is not Default is only
		/// answered.
		/// </summary>
		public void BookRebuild(XmdfProperty xmdfParam)
		{
			this.BuildPages(this.FilePath, xmdfParam);
		}

		/// <summary>
		/// Converts the virtual page to a renderer page first. Missing compulsion info counts as
		/// changeable; otherwise both background and text colour must be changeable.
		/// </summary>
		public bool IsColorChange(int page)
		{
			XDPageCompulsionInfo pageCompulsionInfo = this.renderer.getPageCompulsionInfo(this.ToXmdfPage(page));
			if (pageCompulsionInfo == null)
			{
				return true;
			}
			if (!pageCompulsionInfo.bgColorEnableChange)
			{
				return false;
			}
			if (!pageCompulsionInfo.textColorEnableChange)
			{
				return false;
			}
			return true;
		}

		public override IReadOnlyDictionary<EpisodeParamType, string> GetEpisodeParameters()
		{
			if (this.currentBook != null)
			{
				return this.currentBook.GetEpisodeParameters();
			}
			return null;
		}

		/// <summary>
		/// Never returns false: any page that is not a BookPage2 throws InvalidCastException.
		/// </summary>
		protected virtual bool ValidatePage(int page)
		{
			if (!(base.GetPage(page) is BookPage2))
			{
				throw new InvalidCastException();
			}
			return true;
		}

		/// <summary>
		/// page isn't passed on; RenderPageImage takes only the view mode, so which page comes back
		/// depends on where the renderer is positioned. A null render still produces a holder, one
		/// whose HasStream is false.
		/// </summary>
		public override object ExportImage(int page, int pageFlag = 0)
		{
			return new XmdfBook.PageStreamHolder(this.RenderPageImage(pageFlag));
		}

		/// <summary>
		/// Sets only the view, margin and title defaults; it neither initialises the engine nor
		/// checks the header, and HasKey stays unset.
		/// </summary>
		internal XmdfBook(string bookPath) : base(bookPath)
		{
			this.viewWidth = 703.0;
			this.viewHeight = 1024.0;
			this.pageSize = new CGSize(0f, 0f);
			this.pageMargin = new XDCustomMargin(50U, 50U, 50U, 50U);
			this.pageInfoList = new List<XmdfRenderer.PageInfo>();
			this.genericTitles = new string[]
			{
				"表紙",
				"目次",
				"本文",
				"本編"
			};
			this.backgroundColor = Color.White;
		}

		/// <summary>
		/// Engine-wide setup runs before anything else. A null path or a header that fails to load
		/// returns early without setting HasKey. With deferOpen, the renderer is opened later by
		/// OnFilePathChanged.
		/// </summary>
		public XmdfBook(string bookPath, bool useDefaultLoader, bool deferOpen = true, XmdfProperty property = null) : base(bookPath)
		{
			this.viewWidth = 703.0;
			this.viewHeight = 1024.0;
			this.pageSize = new CGSize(0f, 0f);
			this.pageMargin = new XDCustomMargin(50U, 50U, 50U, 50U);
			this.pageInfoList = new List<XmdfRenderer.PageInfo>();
			this.genericTitles = new string[]
			{
				"表紙",
				"目次",
				"本文",
				"本編"
			};
			this.backgroundColor = Color.White;
			Renderer.initAll2();
			Logger.WriteLine("XmdfBook constructor: open: " + Path.GetFileName(bookPath));
			if (bookPath == null || !this.LoadBookHeader())
			{
				return;
			}
			if (!deferOpen)
			{
				this.OpenRenderer(bookPath, property);
			}
			// HasKey is set even when OpenRenderer failed and marked the book unavailable.
			this.HasKey = true;
			if (useDefaultLoader)
			{
				this.UseDefaultPageLoader();
			}
		}

		/// <summary>
		/// Does nothing without a property. When the renderer reports an error the book is marked
		/// unavailable and no fonts or pages are loaded; fonts come before BuildPages because the
		/// page size setup refers to them by name.
		/// </summary>
		private void OpenRenderer(string bookPath, XmdfProperty property)
		{
			if (property != null)
			{
				this.renderer = new Renderer();
				XDError xdError = new XDError();
				this.renderer.initWithReader(bookPath, xdError);
				if (xdError.code_ != 0)
				{
					this.Available = false;
					return;
				}
				this.LoadUserFonts();
				this.BuildPages(bookPath, property);
			}
		}

		/// <summary>
		/// The container's last loaded page for the position, or null when it has none.
		/// </summary>
		protected int? FindLastPageIndex(int page, long position)
		{
			Tuple<EbixPage, int> loadedLastPageIndex = this.ebixBook.GetLoadedLastPageIndex(page, position);
			if (loadedLastPageIndex == null)
			{
				return null;
			}
			return loadedLastPageIndex.Item2;
		}

		protected int GetLocalOffset(int page)
		{
			return this.ebixBook.GetLocalPageOffset(page);
		}

		/// <summary>
		/// Tuple of page offset, range length, and the page and count that were asked for.
		/// </summary>
		protected Tuple<int, long, int, int> GetPageRange(int page, int count)
		{
			return Tuple.Create<int, long, int, int>(this.ebixBook.GetPageOffset(page), this.ebixBook.GetPageRangeLength(page, count), page, count);
		}

		protected int GetPageRecordCount()
		{
			return this.ebixBook.PageCount;
		}

		/// <summary>
		/// Releases the renderer, book handle and blank bitmap. All of it is gated on bookHandle,
		/// which is cleared afterwards, so a repeated call only repeats that clearing.
		/// </summary>
		protected override void ReleaseResources()
		{
			if (!this.isRendering)
			{
				if (this.bookHandle != null)
				{
					this.isReleased = true;
					if (this.renderer != null)
					{
						this.renderer.close();
						this.renderer = null;
					}
					this.bookHandle.Dispose();
					if (this.blankBitmap != null)
					{
						this.blankBitmap.Dispose();
					}
				}
				this.bookHandle = null;
				return;
			}
			this.isRendering = false;
		}

		/// <summary>
		/// Draws a blank page in one colour: the background colour, unless the page before it can't
		/// change colours, in which case that page's outline colour. page.Page must be at least 1.
		/// The bitmap belongs to blankBitmap and is replaced on the next call.
		/// </summary>
		private Bitmap CreateBlankBitmap(IPage page)
		{
			int pageNumber = page.Page;
			Color fillColor = this.backgroundColor;
			if (!this.IsColorChange(pageNumber - 1))
			{
				fillColor = ((BookPage2)this.GetPages()[pageNumber - 1]).GetOutlineColor();
			}
			Size size = page.Size;
			if (this.blankBitmap != null)
			{
				this.blankBitmap.Dispose();
			}
			// Fractional sizes are truncated, e.g. 703.6 wide becomes 703.
			this.blankBitmap = new Bitmap((int)size.Width, (int)size.Height);
			using (Graphics graphics = Graphics.FromImage(this.blankBitmap))
			{
				using (SolidBrush solidBrush = new SolidBrush(fillColor))
				{
					graphics.FillRectangle(solidBrush, graphics.VisibleClipBounds);
				}
			}
			return this.blankBitmap;
		}

		/// <summary>
		/// Copies the renderer's current image for view mode 0 (single), 1 (right) or 2 (left) into
		/// an unmanaged buffer of exactly the reported size. It returns null while building, after
		/// release, without a renderer, for a size of 0 or uint.MaxValue, and for any other mode.
		/// </summary>
		private unsafe UnmanagedMemoryStream RenderPageImage(int viewMode)
		{
			// Set before anything else so a ReleaseResources call during rendering is deferred.
			this.isRendering = true;
			try
			{
				if (this.isBuilding)
				{
					return null;
				}
				if (this.isReleased)
				{
					return null;
				}
				if (this.renderer == null)
				{
					return null;
				}
				ReadOnlyUnmanagedMemoryStream imageStream = null;
				if (viewMode == 0)
				{
					uint size = (uint)this.renderer.ebiwrap_getSinglePageImageSize();
					if (size == 0U)
					{
						return null;
					}
					if (size == uint.MaxValue)
					{
						return null;
					}
					lock (this.renderer)
					{
						// The buffer is filled in place through its position pointer while the
						// renderer is locked.
						imageStream = new ReadWriteUnmanagedMemoryStream(size, size);
						byte* positionPointer = imageStream.PositionPointer;
						this.renderer.ebiwrap_getSinglePageImage(positionPointer, (int)size);
					}
				}
				else if (viewMode == 1)
				{
					uint size = (uint)this.renderer.ebiwrap_getRightPageImageSize();
					if (size == 0U)
					{
						return null;
					}
					if (size == uint.MaxValue)
					{
						return null;
					}
					lock (this.renderer)
					{
						imageStream = new ReadWriteUnmanagedMemoryStream(size, size);
						byte* positionPointer = imageStream.PositionPointer;
						this.renderer.ebiwrap_getRightPageImage(positionPointer, (int)size);
					}
				}
				else if (viewMode == 2)
				{
					uint size = (uint)this.renderer.ebiwrap_getLeftPageImageSize();
					if (size == 0U)
					{
						return null;
					}
					if (size == uint.MaxValue)
					{
						return null;
					}
					lock (this.renderer)
					{
						imageStream = new ReadWriteUnmanagedMemoryStream(size, size);
						byte* positionPointer = imageStream.PositionPointer;
						this.renderer.ebiwrap_getLeftPageImage(positionPointer, (int)size);
					}
				}
				return imageStream;
			}
			finally
			{
				// ReleaseResources called while rendering only clears isRendering. The release is then
				// finished here when the render ends, whichever way it returns.
				if (!this.isRendering)
				{
					this.ReleaseResources();
				}
				else
				{
					this.isRendering = false;
				}
			}
		}

		/// <summary>
		/// Moves the renderer under the same lock used by layout and rendering; the renderer's
		/// result is returned unchanged.
		/// </summary>
		public long XmdfMovePage(int viewMode, int moveFlag, int percent = 0, ulong offset = 0UL)
		{
			long result;
			lock (this.renderer)
			{
				result = this.renderer.ebiwrap_movePage(viewMode, moveFlag, percent, offset);
			}
			return result;
		}

		public void XmdfSetSinglePageDisplayRegion(int posX, int posY, int width, int height)
		{
			lock (this.renderer)
			{
				this.renderer.ebiwrap_setSinglePageDisplayRegion(posX, posY, width, height);
			}
		}

		public void XmdfSetRightPageDisplayRegion(int posX, int posY, int width, int height)
		{
			lock (this.renderer)
			{
				this.renderer.ebiwrap_setRightPageDisplayRegion(posX, posY, width, height);
			}
		}

		public void XmdfSetLeftPageDisplayRegion(int posX, int posY, int width, int height)
		{
			lock (this.renderer)
			{
				this.renderer.ebiwrap_setLeftPageDisplayRegion(posX, posY, width, height);
			}
		}

		/// <summary>
		/// Screen position to link offset; no link gives 0. The link type written by the renderer
		/// is discarded here and in the two variants below.
		/// </summary>
		public unsafe ulong XmdfGetLinkInfoOffset_Win(double posX, double posY)
		{
			int linkType = 0;
			XDTapResult tapResult = this.renderer.ebiwrap_getLinkInfo_Win((int)posX, (int)posY, 1, &linkType);
			if (tapResult == null)
			{
				return 0UL;
			}
			return tapResult.offsetVal_;
		}

		/// <summary>
		/// No link gives an empty string.
		/// </summary>
		public unsafe string XmdfGetLinkInfoURL_Win(int posX, int posY)
		{
			int linkType = 0;
			XDTapResult tapResult = this.renderer.ebiwrap_getLinkInfo_Win(posX, posY, 1, &linkType);
			if (tapResult == null)
			{
				return string.Empty;
			}
			return tapResult.url_;
		}

		/// <summary>
		/// No link gives null.
		/// </summary>
		public unsafe byte[] XmdfGetLinkInfoImage_Win(int posX, int posY)
		{
			int linkType = 0;
			XDTapResult tapResult = this.renderer.ebiwrap_getLinkInfo_Win(posX, posY, 1, &linkType);
			if (tapResult == null)
			{
				return null;
			}
			return tapResult.imageBuff_;
		}

		public long XmdfGetBookMarkNombre(ulong offset)
		{
			return this.renderer.ebiwrap_getBookMarkNombre(offset);
		}

		/// <summary>
		/// Fetches the running head for view mode 0 single, 1 right, 2 left, any other value
		/// counting as single, copies the native text into a string and stores it on the page after
		/// ResolveHashiraText.
		/// </summary>
		public unsafe void XmdfSetHashiraText(IPage page, int type)
		{
			BookPage2 bookPage = (BookPage2)page;
			char* hashira;
			if (type == 0)
			{
				hashira = this.renderer.ebiwrap_getSinglePageHashira();
			}
			else if (type == 1)
			{
				hashira = this.renderer.ebiwrap_getRightPageHashira();
			}
			else if (type == 2)
			{
				hashira = this.renderer.ebiwrap_getLeftPageHashira();
			}
			else
			{
				hashira = this.renderer.ebiwrap_getSinglePageHashira();
			}
			string text = new string(hashira);
			bookPage.SetAddendumText(this.ResolveHashiraText(text));
		}

		public long XmdfGetCurrentPagePercent()
		{
			return this.renderer.ebiwrap_getCurrentPagePercent();
		}

		public ulong XmdfGetCurrentPageOffset()
		{
			// Character index the renderer reports for page index 0.
			return (ulong)this.renderer.getCharactorIndexAtPageIndex(0);
		}

		/// <summary>
		/// Out-of-range pages give -1. Blank inserted pages step back to the nearest earlier
		/// non-blank page, never past page 0. Cover, Afterward, WholeBook and inserted pages are
		/// encoded as page type in the upper 16 bits plus AddendumIndex. Body pages give a
		/// percentage of the renderer page over xmdfPageCount, capped at 100: offset 2, 200
		/// renderer pages and page 52 give 25.
		/// </summary>
		public int XmdfConvertPageToPercent(int page, int viewMode)
		{
			if (0 > page || page >= this.virtualPages.Length)
			{
				return -1;
			}
			while (page > 0)
			{
				IPage current = this.virtualPages[page];
				if (current.PageType != ImageType.InsertPage || current.AddendumAttribute != AddImageType.None)
				{
					break;
				}
				page--;
			}
			ImageType pageType = this.virtualPages[page].PageType;
			if (pageType == ImageType.Cover || pageType == ImageType.Afterward || pageType == ImageType.WholeBook || pageType == ImageType.InsertPage)
			{
				return ((int)pageType << 16) + this.virtualPages[page].AddendumIndex;
			}
			if (pageType != ImageType.LargeImage)
			{
				return -1;
			}
			page -= this.pageOffset;
			return Math.Min((int)((double)page / this.xmdfPageCount * 100.0), 100);
		}

		public int XmdfGetSinglePageNombre()
		{
			return this.renderer.ebiwrap_getSinglePageNombre();
		}

		public int XmdfGetRightPageNombre()
		{
			return this.renderer.ebiwrap_getRightPageNombre();
		}

		public int XmdfGetLeftPageNombre()
		{
			return this.renderer.ebiwrap_getLeftPageNombre();
		}

		public int XmdfGetXmdfPageCount()
		{
			return this.xmdfPageCount;
		}

		public int XmdfConfirmBookMark(ulong offset)
		{
			return this.renderer.ebiwrap_confirmBookMark((long)offset);
		}

		public IPage XmdfGetCoverPage()
		{
			return this.coverPage;
		}

		public IPage XmdfGetPaddingPage()
		{
			return this.paddingPage;
		}

		/// <summary>
		/// A non-zero error or a null result gives null, with the error passed out in errorFlag;
		/// otherwise each renderer rectangle becomes a Rect.
		/// </summary>
		public unsafe List<Rect> XmdfGetSelectRectangleInfo(double sx, double sy, double ex, double ey, int maginification, out int errorFlag)
		{
			int error = 0;
			List<CGRect> source = this.renderer.ebiwrap_getSelectRectangleInfo_Win((int)sx, (int)sy, (int)ex, (int)ey, maginification, &error);
			errorFlag = error;
			if (errorFlag == 0 && source != null)
			{
				return source.Select(rect => new Rect(rect.x, rect.y, rect.width, rect.height)).ToList();
			}
			return null;
		}

		public unsafe string XmdfGetStringUseLatestSelectRectangle(out int errorFlag)
		{
			int error = 0;
			string result = this.renderer.ebiwrap_getStringUseLatestSelectRectangle_Win(&error);
			errorFlag = error;
			return result;
		}

		public unsafe int XmdfMakeMarkerUseLatestSelectRectangle(out int aroundMarkerInfo)
		{
			ushort around = 0;
			int result = this.renderer.ebiwrap_makeMarkerUseLatestSelectRectangle(&around);
			aroundMarkerInfo = around;
			return result;
		}

		public int XmdfPowerOnMarkerUseLatestSelectRectangle(int settingFlag)
		{
			return this.renderer.ebiwrap_powerOnMarkerUseLatestSelectRectangle((ushort)settingFlag);
		}

		public void XmdfSetMarkerColor(Color col)
		{
			this.renderer.setMarkerColor(col);
		}

		/// <summary>
		/// Reads the four channels from the renderer and builds an ARGB colour.
		/// </summary>
		public unsafe Color XmdfGetMarkerColor()
		{
			byte alpha;
			byte red;
			byte green;
			byte blue;
			this.renderer.getMarkerColor(&alpha, &red, &green, &blue);
			return Color.FromArgb(alpha, red, green, blue);
		}

		/// <summary>
		/// A missing or empty renderer list gives null, not an empty list.
		/// </summary>
		public List<BookFramework.MarkInfo> XmdfGetMarkerInfoList()
		{
			List<XmdfRenderer.MarkInfo> list = this.renderer.GetMarkerInfoList(100);
			if (list == null || list.Count == 0)
			{
				return null;
			}
			return list.Select(XmdfBook.ToMarkInfo).ToList();
		}

		/// <summary>
		/// A null result or a count of 0 means no marker at the position and gives null.
		/// </summary>
		public unsafe BookFramework.MarkInfo XmdfIsCoordinatesInfoMarker(ushort usCoordinatesType, Point pos)
		{
			ulong count = 0UL;
			XmdfRenderer.MarkInfo markInfo = this.renderer.isCoordinatesInfoMarker(usCoordinatesType, new CGPoint((float)pos.X, (float)pos.Y), &count);
			if (markInfo == null || count <= 0UL)
			{
				return null;
			}
			return XmdfBook.ToMarkInfo(markInfo);
		}

		public int XmdfDeleteMarkerInfo(ushort usRectangleType, Point markerPos)
		{
			return this.renderer.deleteMarkerInfo(usRectangleType, new CGPoint((float)markerPos.X, (float)markerPos.Y));
		}

		/// <summary>
		/// Start, next and end map to the renderer's own search calls; a null renderer result gives
		/// null.
		/// </summary>
		public BookFramework.SearchResult XmdfGetSearchResultStart(int startCharIndex, string text)
		{
			XmdfRenderer.SearchResult searchResult = this.renderer.getSearchResultStart(startCharIndex, text);
			if (searchResult == null)
			{
				return null;
			}
			return XmdfBook.ToSearchResult(searchResult);
		}

		public BookFramework.SearchResult XmdfGetSearchResultNext()
		{
			XmdfRenderer.SearchResult searchResult = this.renderer.getSearchResultNext();
			if (searchResult == null)
			{
				return null;
			}
			return XmdfBook.ToSearchResult(searchResult);
		}

		public void XmdfGetSearchResultEnd()
		{
			this.renderer.getSearchResultEnd();
		}

		/// <summary>
		/// In dual mode the renderer is switched to the right page first, then to the left page,
		/// whose entries are flagged InLeftPage, and it is left on the left page. Returns null when
		/// neither side gives a list.
		/// </summary>
		public List<PageMarkInfo> XmdfGetCurrentPageMarker(bool fDual)
		{
			if (fDual)
			{
				this.XmdfSwitchCoreEngineToRightPage();
			}
			List<pageMarkInfo> markerListPageMetaAtPageIndex = this.renderer.getMarkerListPageMetaAtPageIndex(0);
			List<PageMarkInfo> list = null;
			if (markerListPageMetaAtPageIndex != null)
			{
				list = new List<PageMarkInfo>();
				foreach (pageMarkInfo entry in markerListPageMetaAtPageIndex)
				{
					PageMarkInfo pageMark = new PageMarkInfo();
					pageMark.Mark = XmdfBook.ToMarkInfo(entry.mark);
					pageMark.MarkRectList = new List<Rect>();
					foreach (CGRect cgrect in entry._markRectList)
					{
						pageMark.MarkRectList.Add(new Rect(cgrect.x, cgrect.y, cgrect.width, cgrect.height));
					}
					list.Add(pageMark);
				}
			}
			if (fDual)
			{
				this.XmdfSwitchCoreEngineToLeftPage();
				markerListPageMetaAtPageIndex = this.renderer.getMarkerListPageMetaAtPageIndex(0);
				if (markerListPageMetaAtPageIndex != null)
				{
					if (list == null)
					{
						list = new List<PageMarkInfo>();
					}
					foreach (pageMarkInfo entry in markerListPageMetaAtPageIndex)
					{
						PageMarkInfo pageMark = new PageMarkInfo();
						pageMark.InLeftPage = true;
						pageMark.Mark = XmdfBook.ToMarkInfo(entry.mark);
						pageMark.MarkRectList = new List<Rect>();
						foreach (CGRect cgrect in entry._markRectList)
						{
							pageMark.MarkRectList.Add(new Rect(cgrect.x, cgrect.y, cgrect.width, cgrect.height));
						}
						list.Add(pageMark);
					}
				}
			}
			return list;
		}

		/// <summary>
		/// A null list is ignored; otherwise the marks are converted and passed on as one list.
		/// </summary>
		public void XmdfSetMarkerInfo(List<BookFramework.MarkInfo> markList)
		{
			if (markList == null)
			{
				return;
			}
			List<XmdfRenderer.MarkInfo> rendererMarks = markList.Select(XmdfBook.ToRendererMarkInfo).ToList();
			this.renderer.SetMarkerInfoList(rendererMarks);
		}

		public int XmdfDeleteMarkerInfo(BookFramework.MarkInfo m)
		{
			return this.renderer.deleteMarkerInfo2(XmdfBook.ToRendererMarkInfo(m));
		}

		public unsafe int XmdfStartEditMarker(ushort usCoordinatesType, Point startPos, ushort startMode, out int startFlag)
		{
			ushort flag = 0;
			int result = this.renderer.startEditMarker(usCoordinatesType, new CGPoint((float)startPos.X, (float)startPos.Y), startMode, &flag);
			startFlag = flag;
			return result;
		}

		public unsafe int XmdfGetEditMarker(ushort usRectangleType, Point nowPos, out int aroundMarkerInfo)
		{
			ushort around = 0;
			int result = this.renderer.getEditMarker(usRectangleType, new CGPoint((float)nowPos.X, (float)nowPos.Y), &around);
			aroundMarkerInfo = around;
			return result;
		}

		public int XmdfConnectEditMarkerInfo(ushort connectType)
		{
			return this.renderer.connectEditMarkerInfo(connectType);
		}

		public void XmdfEndEditMarker()
		{
			this.renderer.endEditMarker();
		}

		public void XmdfSwitchCoreEngineToRightPage()
		{
			this.renderer.ebiwrap_switchCoreEngineToRightPage();
		}

		public void XmdfSwitchCoreEngineToLeftPage()
		{
			this.renderer.ebiwrap_switchCoreEngineToLeftPage();
		}

		public BookFramework.SelectCharRect XmdfGetSearchCharRectangle(BookFramework.SearchResult sr)
		{
			XmdfRenderer.SelectCharRect searchCharRectangle = this.renderer.getSearchCharRectangle(XmdfBook.ToRendererSearchResult(sr));
			if (searchCharRectangle != null)
			{
				return XmdfBook.ToSelectCharRect(searchCharRectangle);
			}
			return null;
		}

		/// <summary>
		/// Rectangle coordinates are truncated to whole pixels.
		/// </summary>
		private static BookFramework.SelectCharRect ToSelectCharRect(XmdfRenderer.SelectCharRect source)
		{
			BookFramework.SelectCharRect selectCharRect = new BookFramework.SelectCharRect();
			selectCharRect.SelectRectList = new List<Rectangle>();
			selectCharRect.PageIndexList = new List<int>(source.mPageIndexList);
			foreach (CGRect cgrect in source.mSelectRectList)
			{
				selectCharRect.SelectRectList.Add(new Rectangle((int)cgrect.x, (int)cgrect.y, (int)cgrect.width, (int)cgrect.height));
			}
			return selectCharRect;
		}

		private static XmdfRenderer.SearchResult ToRendererSearchResult(BookFramework.SearchResult source)
		{
			return new XmdfRenderer.SearchResult
			{
				hitCharIndex = source.HitCharIndex,
				hitEndCharIndex = source.HitEndCharIndex,
				hitString = source.HitString,
				hitBeforeString = source.HitBeforeString,
				hitAfterString = source.HitAfterString
			};
		}

		/// <summary>
		/// Field-by-field copy; ToRendererMarkInfo below is the exact inverse.
		/// </summary>
		private static BookFramework.MarkInfo ToMarkInfo(XmdfRenderer.MarkInfo source)
		{
			return new BookFramework.MarkInfo
			{
				UniqueKey = source.uniqueKey,
				StartPos = source.startPos,
				EndPos = source.endPos,
				Color = source.color,
				Comment = source.comment,
				InputDate = source.inputDate,
				OffsetVal = source.offsetVal_
			};
		}

		private static XmdfRenderer.MarkInfo ToRendererMarkInfo(BookFramework.MarkInfo source)
		{
			return new XmdfRenderer.MarkInfo
			{
				uniqueKey = source.UniqueKey,
				startPos = source.StartPos,
				endPos = source.EndPos,
				color = source.Color,
				comment = source.Comment,
				inputDate = source.InputDate,
				offsetVal_ = source.OffsetVal
			};
		}

		private static BookFramework.SearchResult ToSearchResult(XmdfRenderer.SearchResult source)
		{
			return new BookFramework.SearchResult
			{
				HitCharIndex = source.hitCharIndex,
				HitEndCharIndex = source.hitEndCharIndex,
				HitString = source.hitString,
				HitBeforeString = source.hitBeforeString,
				HitAfterString = source.hitAfterString
			};
		}

		/// <summary>
		/// Replaces a body page's display number with the renderer's page number for the view mode
		/// plus pageOffset, e.g. 7 with offset 2 becomes 9. Other page types, unknown modes and
		/// negative numbers leave it unchanged.
		/// </summary>
		internal void UpdatePagePresentNumber(IPage page, int viewMode)
		{
			BookPage2 bookPage = page as BookPage2;
			if (bookPage == null || bookPage.PageType != ImageType.LargeImage)
			{
				return;
			}
			int nombre = -1;
			if (viewMode != 0)
			{
				if (viewMode != 1)
				{
					if (viewMode == 2)
					{
						nombre = this.XmdfGetLeftPageNombre();
					}
				}
				else
				{
					nombre = this.XmdfGetRightPageNombre();
				}
			}
			else
			{
				nombre = this.XmdfGetSinglePageNombre();
			}
			if (nombre >= 0)
			{
				bookPage.PagePresentNumber = (ushort)this.ToVirtualPage(nombre);
			}
		}

		/// <summary>
		/// Exposes the wrapped book's metadata. Resolution is always 0, FilePath, Thumbnail and
		/// Spine throw InvalidOperationException, and PageCount writes through to the book.
		/// </summary>
		private class BookInfoWrapper : IBookInfo
		{
			private IBookBase book;

			private string fileExtension;

			internal BookInfoWrapper(IBookBase book, string fileExtension)
			{
				this.book = book;
				this.fileExtension = fileExtension;
			}

			public string ID
			{
				get
				{
					return this.book.ID;
				}
			}

			public string Name
			{
				get
				{
					return this.book.Name;
				}
			}

			public string NameK
			{
				get
				{
					return this.book.NameK;
				}
			}

			public string SeriesName
			{
				get
				{
					return this.book.SeriesName;
				}
			}

			public string SeriesNameK
			{
				get
				{
					return this.book.SeriesNameK;
				}
			}

			public string WriterName
			{
				get
				{
					return this.book.WriterName;
				}
			}

			public string WriterNameK
			{
				get
				{
					return this.book.WriterNameK;
				}
			}

			public string PublisherName
			{
				get
				{
					return this.book.PublisherName;
				}
			}

			public string PublisherNameK
			{
				get
				{
					return this.book.PublisherNameK;
				}
			}

			public string BookClassID
			{
				get
				{
					return this.book.BookClassID;
				}
			}

			public string BookDate
			{
				get
				{
					return this.book.BookDate;
				}
			}

			public string ISBN
			{
				get
				{
					return this.book.ISBN;
				}
			}

			public string CCode
			{
				get
				{
					return this.book.CCode;
				}
			}

			public string Comment
			{
				get
				{
					return this.book.Comment;
				}
			}

			public int Resolution
			{
				get
				{
					return 0;
				}
			}

			public ushort PageCount
			{
				get
				{
					return this.book.PageCount;
				}
				set
				{
					this.book.PageCount = value;
				}
			}

			public string FilePath
			{
				get
				{
					throw new InvalidOperationException();
				}
			}

			public UnmanagedMemoryStream Thumbnail
			{
				get
				{
					throw new InvalidOperationException();
				}
			}

			public UnmanagedMemoryStream Spine
			{
				get
				{
					throw new InvalidOperationException();
				}
			}

			public string TitleWithoutVolumeLabel
			{
				get
				{
					return this.book.TitleWithoutVolumeLabel;
				}
			}

			public string VolumeLabel
			{
				get
				{
					return this.book.VolumeLabel;
				}
			}

			public string TitleId
			{
				get
				{
					return this.book.TitleId;
				}
			}

			public int VolumeIndex
			{
				get
				{
					return this.book.VolumeIndex;
				}
			}
		}

		private class ChapterEntry : IChapter
		{
			private string name;

			private uint page;

			private ulong offsetVal;

			/// <summary>
			/// The start page is stored as uint. A two-argument call binds to this constructor,
			/// which leaves offsetVal at 0, the same as the other constructor's default.
			/// </summary>
			internal ChapterEntry(string name, int page)
			{
				this.name = name;
				this.page = (uint)page;
			}

			internal ChapterEntry(string name, int page, ulong offsetVal = 0UL)
			{
				this.name = name;
				this.page = (uint)page;
				this.offsetVal = offsetVal;
			}

			public string Name
			{
				get
				{
					return this.name;
				}
			}

			public uint Page
			{
				get
				{
					return this.page;
				}
			}

			public ulong OffsetVal
			{
				get
				{
					return this.offsetVal;
				}
			}
		}

		/// <summary>
		/// Implements the load-state contract as nothing loaded; PageLoadBackground treats a state
		/// with no stream as Canceled.
		/// </summary>
		private abstract class PageStateBase : PageLoadState
		{
			bool PageLoadState.AssignToPage(BookPage2 page)
			{
				return true;
			}

			void PageLoadState.ReleaseStream(bool dispose)
			{
			}

			bool PageLoadState.HasStream()
			{
				return false;
			}
		}

		/// <summary>
		/// Carries a rendered stream from ExportImage to PageLoadBackground. The stream is disposed
		/// on release only when asked to, and the reference is always dropped.
		/// </summary>
		private class PageStreamHolder : PageLoadState
		{
			public PageStreamHolder(UnmanagedMemoryStream stream)
			{
				this.ImageStream = stream;
			}

			private UnmanagedMemoryStream ImageStream { get; set; }

			/// <summary>
			/// The page's LoadImage result is what PageLoadBackground passes back as the dispose
			/// flag.
			/// </summary>
			public bool AssignToPage(BookPage2 page)
			{
				return page.LoadImage(this.ImageStream);
			}

			public void ReleaseStream(bool dispose)
			{
				if (dispose && this.ImageStream != null)
				{
					this.ImageStream.Dispose();
				}
				this.ImageStream = null;
			}

			public bool HasStream()
			{
				return this.ImageStream != null;
			}
		}

		/// <summary>
		/// Owns the opened book: disposal detaches it and then disposes it, and a null book is
		/// skipped.
		/// </summary>
		protected class EbixBookHandle : IDisposable
		{
			private EbixBook book;

			public EbixBookHandle(EbixBook book)
			{
				this.book = book;
			}

			public void Dispose()
			{
				if (this.book != null)
				{
					this.book.Detach();
					this.book.Dispose();
				}
			}
		}
	}
}
