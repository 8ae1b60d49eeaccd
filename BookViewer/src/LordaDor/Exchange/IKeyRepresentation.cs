/*
 * Exposes a key together with the BookId it belongs to and its raw bytes.
 */
using System.Diagnostics.Contracts;

using LordaDor;
using BookFramework;

namespace LordaDor.Exchange
{
	[ContractClass(typeof(Contracts.IKeyRepresentationContract))]
	public interface IKeyRepresentation
	{
		/// <summary>本のID。</summary>
		BookId BookId { get; }

		/// <summary>内容そのもの。</summary>
		byte[] Raw { get; }
	}
}
