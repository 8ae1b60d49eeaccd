using System;

namespace ZalroTra
{
	/// <summary>
	/// A font that the preview book's text is set in, and where to download it.
	/// </summary>
	public class EbipreFont
	{
		internal EbipreFont(Tuple<string, string, string, string, int, string> font)
		{
			FontFileName = font.Item1;
			FontID = font.Item2;
			FontSizeID = font.Item3;
			URL = font.Item4;
			Index = font.Item5;
			FontBookID = font.Item6;
		}

		public string FontFileName { get; }
		public string FontID { get; }
		public string FontSizeID { get; }
		public string URL { get; }
		public int Index { get; }
		public string FontBookID { get; }
	}
}
