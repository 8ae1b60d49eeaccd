using System;
using BookViewer;

namespace LordaDor.Exchange
{
	/// <summary>
	/// Web-API commits of a queue item URL (see UrlInfo). The info and download-end notices go to
	/// the notify pages of DownloadEndpoints on the server that gave the item, with the item's query.
	/// </summary>
	internal class CommitInfo
	{
		internal enum CommitState
		{
			Info,
			InfoRetry,
			DownloadEnd,
		}

		private readonly string server;
		private readonly string query;
		private readonly string command;
		private CommitState state;

		internal CommitInfo(string url)
		{
			var uri = new Uri(url);
			this.server = uri.GetLeftPart(UriPartial.Authority);
			this.query = uri.Query;
			this.command = new UrlInfo(url).GetParameter("meth");
			this.state = CommitState.Info;
		}

		/// <summary>
		/// The command (meth) of the queue item.
		/// </summary>
		internal string GetCommand()
		{
			return this.command;
		}

		/// <summary>
		/// True when the item carries a command, so the server is to be notified.
		/// </summary>
		internal bool HasCommand()
		{
			return this.command != null;
		}

		internal CommitState GetState()
		{
			return this.state;
		}

		/// <summary>
		/// The URI for the current state. Issuing the info URI moves on to the download end.
		/// </summary>
		internal string IssueUri()
		{
			var page = this.state == CommitState.DownloadEnd ? DownloadEndpoints.NotifyDownloadCompleteUrl : DownloadEndpoints.NotifyRegistDownloadInfoUrl;
			this.state = CommitState.DownloadEnd;
			return this.server + new Uri(page).AbsolutePath + this.query;
		}
	}
}
