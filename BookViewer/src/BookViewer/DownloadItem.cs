/*
 * A single downloadable file. Its extension comes from the URL, and its local path is the local
 * directory plus a name supplied by the owning MasterJob plus that extension. It notifies the
 * server when the info and download stages are reached. Items whose URL is of the __io_local kind
 * go through a CommitInfo built from the command parameter; other items call the commit URLs that
 * UrlInfo derives. Both notification steps act only when the URL has a language or query.
 */
using System.IO;
using BookFramework;
using BookFramework.Net;
using LordaDor.Exchange;
using BookStreaming;

namespace BookViewer
{
	class DownloadItem : DownloadItemBase
	{
		public override string Cmd
		{
			get { return this.commit_info?.GetCommand(); }
		}

		/// <summary>
		/// WebAPI制御
		/// </summary>
		CommitInfo commit_info;

		/// <summary>
		/// コマンド発行要否
		/// </summary>
		bool __do_command;

		/// <summary>
		/// ローカルファイル格納ディレクトリ
		/// </summary>
		string __local_directory;

		MasterJob __master_job;

		internal DownloadItem(string title, string url, string localDirectory, string commandParameter)
		{
			this.Title = title;
			this.Url = url;
			// Without a URL, or with one not of the __io_local kind, commit_info stays null and
			// Cmd returns null.
			var urlInfo = !string.IsNullOrEmpty(url) ? new UrlInfo(url) : null;
			this.Ext = urlInfo != null ? urlInfo.GetExtension() : null;
			this.__local_directory = localDirectory;

			if (urlInfo != null && urlInfo.GetKind() == UrlInfo.UrlKind.__io_local)
			{
				this.__do_command = true;
				this.commit_info = ItemStore.ItemPolicy.CreateCommitInfo(commandParameter);
			}
		}

		internal static DownloadItem CreateDownloadItem(string title, IKeyRepresentation key, string url, string localDirectory, string commandParameter)
		{
			return new DownloadItem(title, url, localDirectory, commandParameter);
		}

		public override string ToString()
		{
			return string.Format("{0} : {1}", this.Title, this.Url);
		}

		/// <summary>
		/// ローカルファイル格納ディレクトリ
		/// </summary>
		public override string LocalFilePath
		{
			// Example: directory "books", name guide "abc.en" and Ext ".ebx" give
			// "books\abc.en.ebx" on Windows; without a master job the name part is null, giving
			// "books\.ebx".
			get { return Path.Combine(this.__local_directory, this.ComputeLocalName() + this.Ext); }
		}

		/// <summary>
		/// 自ファイルが所属する作品IDを持つ複数ファイル形式ジョブ
		/// </summary>
		protected virtual string ComputeLocalName()
		{
			return this.GetMasterJob() == null ? null : this.GetMasterJob().GetLocalFileName();
		}

		/// <summary>
		/// EPUB-OCF再現ジョブ
		/// </summary>
		internal MasterJob GetMasterJob()
		{
			return this.__master_job;
		}

		/// <summary>
		/// EPUB-OCF再現ジョブ
		/// </summary>
		/// <param name="value">値</param>
		internal void SetMasterJob(MasterJob value)
		{
			this.__master_job = value;
		}

		bool __skip_proc_info;
		/// <summary>
		/// 情報書込コマンド(ファイル名ガイド付加)
		/// </summary>
		/// <param name="uri"></param>
		protected override void CommitInfoToServer(UrlInfo uri)
		{
			// When HasLangOrQuery() is false, nothing is logged or sent.
			if (uri.HasLangOrQuery())
			{
				if (this.__skip_proc_info)
				{
					return;
				}

				Logger.WriteLine("(ASP)Begin Info Commit To Server");

				//コマンド発行用URI
				string commandUri = null;
				//Web-API使用
				if (this.__do_command)
				{
					//情報通知
					if (this.commit_info.HasCommand())
					{
						//URI発行
						if (this.commit_info.GetState() == CommitInfo.CommitState.Info || this.commit_info.GetState() == CommitInfo.CommitState.InfoRetry)
						{
							commandUri = this.commit_info.IssueUri();
						}
					}
				}
				//ストレージ(ローカルまたはスタイル付きURL)直接参照
				else
				{
					commandUri = uri.GetCommitUrl(UrlInfo.UrlTarget.__info);
				}

				// A null URI, from having no command or a state mismatch, skips the HTTP call, but
				// both log lines are still written.
				if (commandUri != null)
				{
					HttpAccess.AccessUrl(commandUri);
				}

				Logger.WriteLine("(ASP)End Info Commit To Server");
			}
		}

		/// <summary>
		/// ダウンロード最終コマンド(ファイル名ガイド付加)
		/// </summary>
		/// <param name="uri"></param>
		protected override void CommitDownloadToServer(UrlInfo uri)
		{
			if (uri.HasLangOrQuery())
			{
				if (this.__skip_proc_info)
				{
					return;
				}

				Logger.WriteLine("(ASP)Begin Download Commit To Server");

				//コマンド発行用URI
				string commandUri = null;
				//Web-API使用
				if (this.__do_command)
				{
					//情報通知
					if (this.commit_info.HasCommand())
					{
						//URI発行
						if (this.commit_info.GetState() == CommitInfo.CommitState.DownloadEnd)
						{
							commandUri = this.commit_info.IssueUri();
						}
					}
				}
				//ストレージ(ローカルまたはスタイル付きURL)直接参照
				else
				{
					commandUri = uri.GetCommitUrl(UrlInfo.UrlTarget.__dl_end);
				}

				if (commandUri != null)
				{
					HttpAccess.AccessUrl(commandUri);
				}

				Logger.WriteLine("(ASP)End Download Commit To Server");
			}
		}

		protected override void ProcessInfoStream(Stream stream)
		{
		}

		protected override void ProcessDownloadStream(Stream stream)
		{
		}
	}
}
