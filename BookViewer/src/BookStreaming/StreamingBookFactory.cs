/*
 * Book factory for the component file structure. It reports that structure's master extension,
 * recognizes its sub extensions, and builds XmdfBook, EbixBookModel or StreamingBook2 instances
 * for a path. CreateInstance also records the opened book's page-count value, streaming support
 * and book count. The display-order, streaming and count getters then return those values until
 * the next CreateInstance call.
 */
using System.Diagnostics.CodeAnalysis;
using System.Collections.Generic;
using System.Linq;
using System.Collections;
using Factory = LordaDor.Factory;
using System;
using System.Windows.Forms;
using BookFramework;
using BookViewer;

namespace BookStreaming
{
	class StreamingBookFactory : BookViewer.BookFactoryBase
	{
		ushort xmdfTypeCode;
		bool supportsStreaming;
		int bookCount;

		protected override ushort GetDisplayOrder()
		{
			return this.xmdfTypeCode;
		}

		protected override bool GetSupportsStreaming()
		{
			return this.supportsStreaming;
		}

		protected override int GetBookCount()
		{
			return this.bookCount;
		}

		internal override System.Collections.Generic.IEnumerable<string> GetExtensions()
		{
			// Yields exactly one extension.
			yield return Factory.GetFileStructure<ComponentFileStructure>().MasterFileExtention;
		}

		internal override bool HasSubExtension(string extension)
		{
			// Exact, case-sensitive match against each sub extension.
			return Factory.GetFileStructure<ComponentFileStructure>().SubFileExtentions.ToList().Exists(ext => ext == extension);
		}

		public override IBook CreateInstanceInfoOnly(string filePath)
		{
			return new EbixBookModel(filePath, false);
		}

		public override IBook CreateInstanceForFaceImage(string filePath)
		{
			// Returns null when the header cannot be loaded, after disposing the partly opened
			// book.
			var book = new XmdfBook(filePath, false, true, null);
			if (book.LoadBookHeader())
			{
				return book;
			}

			book.Dispose();
			return null;
		}

		public override IBook CreateInstance(string filePath, XmdfProperty xmdfParam = null)
		{
			var book = new XmdfBook(filePath, true, false, xmdfParam);
			// The display order returned by GetDisplayOrder is this page-count value.
			this.xmdfTypeCode = book.GetPageCountValue();
			this.supportsStreaming = book.SupportsStreaming;
			this.bookCount = book.BookCount;
			return book;
		}

		public override bool IsXmdfBook
		{
			get
			{
				return true;
			}
		}

		public override IBookStreaming CreateInstanceStreaming(string filePath, BookId bookId)
		{
			return new StreamingBook2(filePath, bookId);
		}

		public override Form CreateDetailDialog(string filePath)
		{
			var form = new BookInfoDialog();
			form.LoadBookInfo(filePath);
			return form;
		}

		#region JallelixPlat削減
		internal override bool IsSupported()
		{
			return true;
		}

		Func<string> pathResolver;
		internal override void SetPathResolver(Func<string> resolver)
		{
			this.pathResolver = resolver;
		}

		internal string GetKeyFolder()
		{
			// Returns an empty string when no resolver was set; otherwise the resolver is called
			// on each request.
			return this.pathResolver == null ? string.Empty : this.pathResolver();
		}
		#endregion
	}
}
