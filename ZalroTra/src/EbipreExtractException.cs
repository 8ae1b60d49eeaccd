using System;

namespace ZalroTra
{
	/// <summary>
	/// The engine refused to read the preview book.
	/// </summary>
	public class EbipreExtractException : Exception
	{
		public EbipreExtractException(string message, Exception inner = null) : base(message, inner)
		{
		}
	}
}
