using System;

namespace LorneRia
{
	/// <summary>
	/// The managed part of the wrapper's global functions: the two lambdas of EbixBook.
	/// </summary>
	internal static partial class EbixModule
	{
		internal static Tuple<EbixPage, int> PageWithIndex(EbixPage page, int index) => Tuple.Create(page, index);

		internal static long AddPageLength(long sum, EbixPage page) => sum + page.Length;
	}
}
