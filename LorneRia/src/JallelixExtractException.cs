using System;

namespace LorneRia
{
	/// <summary>
	/// The engine refused to read the book or one of its images. HasKey tells whether the book holds a key.
	/// </summary>
	public class JallelixExtractException : Exception
	{
		public JallelixExtractException(string message, bool hasKey = false, Exception inner = null) : base(message, inner)
		{
			HasKey = hasKey;
		}

		public bool HasKey { get; }
	}
}
