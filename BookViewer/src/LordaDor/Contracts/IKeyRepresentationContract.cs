/*
 * Code Contracts class for IKeyRepresentation. Its two getters contain no Contract calls, so the
 * interface carries no conditions.
 */
using System.Diagnostics.Contracts;

using BookFramework;

using LordaDor.Exchange;

namespace LordaDor.Contracts
{
	[ContractClassFor(typeof(IKeyRepresentation))]
	public abstract class IKeyRepresentationContract : IKeyRepresentation
	{
		#region 実装 IKeyRepresentation

		BookId IKeyRepresentation.BookId { get { return default(BookId); } }

		byte[] IKeyRepresentation.Raw { get { return new byte[0]; } }

		#endregion
	}
}
