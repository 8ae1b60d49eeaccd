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

		internal void SetLnaUrl(string url) { this.urls[0] = url; }
		internal void SetEbxUrl(string url) { this.urls[1] = url; }
		internal void SetEbzUrl(string url) { this.urls[2] = url; }
		internal void SetLnaTitle(string title) { this.titles[0] = title; }
		internal void SetEbxTitle(string title) { this.titles[1] = title; }
		internal void SetEbzTitle(string title) { this.titles[2] = title; }

		internal string Format()
		{
			return string.Join("\n", Enumerable.Range(0, 3).Where(i => this.urls[i] != null).Select(i => this.titles[i] + "\t" + this.urls[i]));
		}

		/// <summary>
		/// The (title, url) lines of a string made by Format().
		/// </summary>
		internal static IEnumerable<string[]> Parse(string text)
		{
			return (text ?? string.Empty).Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries).Select(line => line.Split('\t'));
		}
	}
}
