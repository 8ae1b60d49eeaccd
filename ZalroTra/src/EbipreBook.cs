/*
 * Wraps a natively opened preview book so it can be read through IBookInfo. The constructor opens
 * the file through EbipreModule, copies the engine's id, comment, version, format extension, page
 * count and fonts into fields, and keeps a native copy of the book info that the name and ISBN
 * properties read on each access. ReleaseBook detaches the book, destroys and frees the handle,
 * and frees the info copy. Dispose runs ReleaseBook and suppresses finalization. Several IBookInfo
 * members that a preview book does not supply throw InvalidOperationException.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Runtime;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.ExceptionServices;
using System.Text;
using BookFramework;

namespace ZalroTra
{
	public class EbipreBook : IBookInfo, IDisposable
	{
		/// <summary>
		/// Holds the result of EbipreModuleInitializer.Initialize and is set once by the static
		/// constructor.
		/// </summary>
		private static object holder = null;

		/// <summary>
		/// Native book handle returned by Open; ReleaseBook sets it to null, and every
		/// engine-backed member goes through it.
		/// </summary>
		private unsafe CEbookBookJallelixPre* book_ptr_pre;

		/// <summary>
		/// Native copy of the book info; each string property builds a new string from one of its
		/// fields, so none of them may be read after ReleaseBook nulls it.
		/// </summary>
		private unsafe CEbookBookJallelixPre.BOOK_INFO_PRE* book_info_pre_ptr;

		private string _id;

		private string _comment;

		private ushort _count;

		private string _container_vertion;

		private string _formatExtention;

		private string _bookCd;

		private List<EbipreFont> _fontDataList;

		/// <summary>
		/// Runs before the first instance is created, so module initialization always comes before
		/// Open.
		/// </summary>
		static EbipreBook()
		{
			holder = EbipreModuleInitializer.Initialize();
		}

		/// <summary>
		/// Opens the preview book. A file the engine cannot read throws EbipreExtractException.
		/// </summary>
		public unsafe EbipreBook(string path)
		{
			// The order matters because both the engine and the info copy are obtained from the
			// handle returned here.
			book_ptr_pre = EbipreModule.Open(path);
			EbipreEngine engine = EbipreModule.Engine(book_ptr_pre);
			book_info_pre_ptr = EbipreModule.CopyInfo(book_ptr_pre);
			_id = engine.Id;
			_comment = engine.Comment;
			_container_vertion = engine.Version;
			_formatExtention = engine.FormatExtension;
			_count = engine.PageCount;
			// The font list is built once at open time; the FontDataList setter can replace it
			// later.
			_fontDataList = engine.Fonts.ConvertAll(font => new EbipreFont(font));
		}

		/// <summary>
		/// Reinterprets UTF-16 bytes as UTF-8, so "A" becomes the bytes 41 00 and then the text
		/// "A\0".
		/// </summary>
		private string toEncoding(string str)
		{
			byte[] bytes = Encoding.Unicode.GetBytes(str);
			return Encoding.UTF8.GetString(bytes);
		}

		/// <summary>
		/// Detaches before destroying; the handle is destroyed and freed only when it is non-null,
		/// while the info block is freed in every case, and both pointers end up null.
		/// </summary>
		private unsafe void ReleaseBook()
		{
			DetachPre();
			CEbookBookJallelixPre* ptr = book_ptr_pre;
			if (ptr != null)
			{
				EbipreModule.DestroyBook(ptr);
				EbipreModule.delete(ptr, 1120u);
			}
			book_ptr_pre = null;
			EbipreModule.delete(book_info_pre_ptr, 5396u);
			book_info_pre_ptr = null;
		}

		private void FinalizeBook()
		{
			ReleaseBook();
		}

		/// <summary>
		/// Has no effect once the handle is null, so it can run after ReleaseBook.
		/// </summary>
		public unsafe void DetachPre()
		{
			if (book_ptr_pre != null)
			{
				Debug.WriteLine("DetachPre***********************************************************");
				EbipreModule.DetachBook(book_ptr_pre);
			}
		}

		/// <summary>
		/// The constructor does not set this, so it stays null until a caller assigns it.
		/// </summary>
		public virtual string BookCD
		{
			get
			{
				return _bookCd;
			}
			set
			{
				_bookCd = value;
			}
		}

		public virtual string ID => _id;

		public virtual string Comment => _comment;

		/// <summary>
		/// new string(char*) reads up to the first null character of the field, and a fresh copy is
		/// made on every read.
		/// </summary>
		public virtual unsafe string Name => new string(book_info_pre_ptr->name);

		public virtual unsafe string NameK => new string(book_info_pre_ptr->nameK);

		public virtual unsafe string SeriesName => new string(book_info_pre_ptr->seriesName);

		public virtual unsafe string SeriesNameK => new string(book_info_pre_ptr->seriesNameK);

		public virtual unsafe string WriterName => new string(book_info_pre_ptr->writerName);

		public virtual unsafe string WriterNameK => new string(book_info_pre_ptr->writerNameK);

		public virtual unsafe string PublisherName => new string(book_info_pre_ptr->publisherName);

		public virtual unsafe string PublisherNameK => new string(book_info_pre_ptr->publisherNameK);

		public virtual unsafe string BookClassID => new string(book_info_pre_ptr->bookClassId);

		public virtual unsafe string BookDate => new string(book_info_pre_ptr->bookDate);

		public virtual unsafe string ISBN => new string(book_info_pre_ptr->isbn);

		public virtual unsafe string CCode => new string(book_info_pre_ptr->cCode);

		public virtual unsafe string TitleWithoutVolumeLabel => new string(book_info_pre_ptr->titleWithoutVolumeLabel);

		public virtual unsafe string VolumeLabel => new string(book_info_pre_ptr->volumeLabel);

		/// <summary>
		/// Only exactly "R" in the direction slot opens to the right.
		/// </summary>
		public virtual unsafe bool IsOpenRight => new string(book_info_pre_ptr->direction) == "R";

		/// <summary>
		/// The expiry of the book's key; default(DateTime) when it holds none.
		/// </summary>
		public virtual unsafe DateTime ExpireTime => EbipreModule.Engine(book_ptr_pre).ExpireTime;

		/// <summary>
		/// A non-page image (cover...), or null when the book has none of that type.
		/// </summary>
		public virtual unsafe UnmanagedMemoryStream Extract(ImageType imageType) => EbipreModule.Engine(book_ptr_pre).Image((int)imageType);

		/// <summary>
		/// The page-size index for a font, its size and a "width,height,scale" key; -1 when the book has none.
		/// </summary>
		public virtual unsafe int GetPageSizeIndex(string fontId, string fontSizeId, string key) => EbipreModule.Engine(book_ptr_pre).PageSizeIndex(fontId, fontSizeId, key);

		/// <summary>
		/// Cached from the engine at open time; the setter changes only this cached value, not the
		/// book.
		/// </summary>
		public virtual ushort PageCount
		{
			get
			{
				return _count;
			}
			set
			{
				_count = value;
			}
		}

		/// <summary>
		/// A preview book does not supply these members, and each read throws.
		/// </summary>
		public virtual string FilePath => throw new InvalidOperationException();

		public virtual UnmanagedMemoryStream Thumbnail => throw new InvalidOperationException();

		public virtual UnmanagedMemoryStream Spine => throw new InvalidOperationException();

		public virtual IEnumerable<IChapter> Chapters => throw new InvalidOperationException();

		/// <summary>
		/// Preview books report not rented, with a default finish date.
		/// </summary>
		public virtual RentalState RentalStatus => RentalState.RentalStatusNotRental;

		public virtual DateTime RentalFinishDate => default(DateTime);

		public virtual bool HasTranslateBalloon
		{
			get
			{
				throw new InvalidOperationException();
			}
		}

		public virtual bool Available
		{
			get
			{
				throw new InvalidOperationException();
			}
		}

		public virtual bool HasKey
		{
			get
			{
				throw new InvalidOperationException();
			}
		}

		/// <summary>
		/// The numeric title id, formatted with ToString.
		/// </summary>
		public virtual unsafe string TitleId => book_info_pre_ptr->title_id.ToString();

		public virtual unsafe int Resolution => book_info_pre_ptr->resolution;

		public virtual unsafe int VolumeIndex => book_info_pre_ptr->volume_index;

		/// <summary>
		/// Queries the module on each read; a null pointer gives null rather than an exception.
		/// </summary>
		public virtual unsafe string LibraryVersion
		{
			get
			{
				char* str = EbipreModule.GetLibraryVersion();
				return str == null ? null : new string(str);
			}
		}

		public List<EbipreFont> FontDataList
		{
			get
			{
				return _fontDataList;
			}
			set
			{
				_fontDataList = value;
			}
		}

		/// <summary>
		/// Version string captured from the engine when the book was opened.
		/// </summary>
		public string JallelixContainerVersion => _container_vertion;

		public virtual string FormatExtention => _formatExtention;

		/// <summary>
		/// Both branches call ReleaseBook, so the result is the same whether disposing is true or
		/// false.
		/// </summary>
		[HandleProcessCorruptedStateExceptions]
		protected virtual void Dispose(bool disposing)
		{
			if (disposing)
			{
				ReleaseBook();
				return;
			}
			ReleaseBook();
		}

		/// <summary>
		/// Frees the native state now and suppresses the finalizer, since nothing is left for it to
		/// release.
		/// </summary>
		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}
	}
}
