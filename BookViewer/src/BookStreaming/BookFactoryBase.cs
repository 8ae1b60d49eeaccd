/*
 * Code Contracts class for BookViewer.BookFactoryBase. The contracts rewriter attaches the
 * Contract calls in these bodies to overrides of the matching members, so each body exists to
 * carry its pre- or postcondition. The factory methods and GetExtensions must return non-null.
 * GetDisplayOrder must return non-zero. GetSupportsStreaming and GetBookCount are held to false
 * and 0.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.Contracts;
using System.Windows.Forms;

using BookFramework;

namespace BookStreaming
{
	[ContractClassFor(typeof(BookViewer.BookFactoryBase))]
	internal abstract class BookFactoryBase : BookViewer.BookFactoryBase
	{
		public override IBook CreateInstanceInfoOnly(string filePath)
		{
			Contract.Ensures(Contract.Result<IBook>() != null);
			return null;
		}

		public override IBook CreateInstance(string filePath, XmdfProperty xmdfParam = null)
		{
			Contract.Ensures(Contract.Result<IBook>() != null);
			return null;
		}

		public override IBook CreateInstanceForFaceImage(string filePath)
		{
			Contract.Ensures(Contract.Result<IBook>() != null);
			return null;
		}

		public override IBookStreaming CreateInstanceStreaming(string filePath, BookId bookId)
		{
			Contract.Ensures(Contract.Result<IBookStreaming>() != null);
			return null;
		}

		public override Form CreateDetailDialog(string filePath)
		{
			Contract.Ensures(Contract.Result<Form>() != null);
			return null;
		}

		/// <summary>
		/// IsXmdfBook carries no contract.
		/// </summary>
		public override bool IsXmdfBook { get { return false; } }

		internal override IEnumerable<string> GetExtensions()
		{
			Contract.Ensures(Contract.Result<IEnumerable<string>>() != null);
			return null;
		}

		internal override bool HasSubExtension(string extension)
		{
			// Callers must pass a non-empty extension.
			Contract.Requires(!string.IsNullOrEmpty(extension));
			return false;
		}

		/// <summary>
		/// An implementation must number its display order from 1 upward; returning 0 breaks the
		/// postcondition.
		/// </summary>
		protected override ushort GetDisplayOrder()
		{
			Contract.Ensures(Contract.Result<ushort>() != 0);
			return 0;
		}

		protected override bool GetSupportsStreaming()
		{
			Contract.Ensures(Contract.Result<bool>() == false);
			return false;
		}

		protected override int GetBookCount()
		{
			Contract.Ensures(Contract.Result<int>() == 0);
			return 0;
		}

		/// <summary>
		/// IsSupported and SetPathResolver add no conditions of their own.
		/// </summary>
		internal override bool IsSupported()
		{
			return false;
		}

		internal override void SetPathResolver(Func<string> resolver)
		{
		}
	}
}
