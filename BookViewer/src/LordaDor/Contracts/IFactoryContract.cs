/*
 * Code Contracts class for IFactory. Its explicit implementations hold no Contract calls, so
 * IFactory gains no pre- or postconditions from it, and being abstract it is never created as a
 * factory.
 */
using System.Diagnostics.Contracts;

using BookFramework;

namespace LordaDor.Contracts
{
	[ContractClassFor(typeof(IFactory))]
	public abstract class IFactoryContract : IFactory
	{
		#region 実装 IFactory

		IBook IFactory.CreateInstanceInfoOnly(string filePath) { return null; }

		IBook IFactory.CreateInstance(string filePath, XmdfProperty xmdfParam) { return null; }

		IBook IFactory.CreateInstanceForFaceImage(string filePath) { return null; }

		IBookStreaming IFactory.CreateInstanceStreaming(string filePath, BookId bookId) { return null; }

		System.Windows.Forms.Form IFactory.CreateDetailDialog(string filePath) { return null; }

		bool IFactory.IsXmdfBook { get { return false; } }

		#endregion
	}
}
