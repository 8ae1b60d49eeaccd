using System;
using System.Collections.Generic;
using System.Linq;

namespace BookStreaming
{
	/// <summary>
	/// The .lna, .ebx and .ebz files of a master job, kept as text with the job's record: one
	/// "title&lt;TAB&gt;url" line per file.
	/// </summary>
	class AdditionalFiles
	{
		private readonly string[] urls = new string[3];
		private readonly string[] titles = new string[3];

		internal void afi(string url) { this.urls[0] = url; }
		internal void afj(string url) { this.urls[1] = url; }
		internal void afk(string url) { this.urls[2] = url; }
		internal void afl(string title) { this.titles[0] = title; }
		internal void afm(string title) { this.titles[1] = title; }
		internal void afn(string title) { this.titles[2] = title; }

		internal string afo()
		{
			return string.Join("\n", Enumerable.Range(0, 3).Where(i => this.urls[i] != null).Select(i => this.titles[i] + "\t" + this.urls[i]));
		}

		/// <summary>
		/// The (title, url) lines of a string made by afo().
		/// </summary>
		internal static IEnumerable<string[]> Parse(string text)
		{
			return (text ?? string.Empty).Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries).Select(line => line.Split('\t'));
		}
	}
}
