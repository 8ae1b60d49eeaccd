using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace LordaDor.Exchange
{
	/// <summary>
	/// A download URL: [location][work ID][.language code][extension][?query], for example
	/// "http://127.0.0.1:8080/books/ABC-123.ja.ebix?info=...". The query carries name=value pairs:
	/// either the commit URLs of a storage URL (info, dl_end), or the Web-API parameters of a queue
	/// item (meth, pid, uid, sesskey, qid), whose commits go through CommitInfo.
	/// </summary>
	internal class UrlInfo
	{
		internal enum UrlKind
		{
			/// <summary>A Web-API queue item: the query holds a qid.</summary>
			__io_local,
			/// <summary>A file read directly from storage.</summary>
			__storage,
		}

		internal enum UrlTarget
		{
			__info,
			__dl_end,
		}

		private readonly string name;
		private readonly string query;
		private readonly Dictionary<string, string> parameters;

		internal UrlInfo(string url)
		{
			var parts = Split(url);
			this.name = parts.Item2;
			this.query = parts.Item3;
			this.parameters = this.query.Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries)
				.Select(p => p.Split(new[] { '=' }, 2))
				.ToDictionary(p => Uri.UnescapeDataString(p[0]), p => p.Length > 1 ? Uri.UnescapeDataString(p[1]) : string.Empty);
		}

		/// <summary>
		/// The location up to the last '/' or '\', the file name, and the query without its '?'.
		/// </summary>
		internal static Tuple<string, string, string> Split(string url)
		{
			var q = url.IndexOf('?');
			var path = q < 0 ? url : url.Substring(0, q);
			var s = path.LastIndexOfAny(new[] { '/', '\\' }) + 1;
			return Tuple.Create(path.Substring(0, s), path.Substring(s), q < 0 ? string.Empty : url.Substring(q + 1));
		}

		/// <summary>
		/// File extension, for example ".ebix".
		/// </summary>
		internal string GetExtension()
		{
			return Path.GetExtension(this.name);
		}

		/// <summary>
		/// The URL to call for the target, or null when the query names none.
		/// </summary>
		internal string GetCommitUrl(UrlTarget target)
		{
			return this.GetParameter(target == UrlTarget.__info ? "info" : "dl_end");
		}

		internal UrlKind GetKind()
		{
			return this.GetParameter("qid") != null ? UrlKind.__io_local : UrlKind.__storage;
		}

		/// <summary>
		/// True when the URL carries a language code or a query.
		/// </summary>
		internal bool HasLangOrQuery()
		{
			return this.GetLangCode() != null || this.query.Length != 0;
		}

		/// <summary>
		/// Language code of the file name, or null.
		/// </summary>
		internal string GetLangCode()
		{
			var guide = Path.GetFileNameWithoutExtension(this.name);
			var dot = guide.IndexOf('.');
			return dot < 0 ? null : guide.Substring(dot + 1);
		}

		/// <summary>
		/// Work ID: the file name before its language code and extension.
		/// </summary>
		internal string GetWorkId()
		{
			var guide = Path.GetFileNameWithoutExtension(this.name);
			var dot = guide.IndexOf('.');
			return dot < 0 ? guide : guide.Substring(0, dot);
		}

		internal string GetParameter(string key)
		{
			string value;
			return this.parameters.TryGetValue(key, out value) ? value : null;
		}
	}
}
