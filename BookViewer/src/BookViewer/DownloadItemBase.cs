using System;
using System.IO;
using System.Net;
using BookFramework;
using BookFramework.Download;
using LordaDor.Exchange;

namespace BookViewer
{
	/// <summary>
	/// A download job. The host supplies the I/O (opening, downloading, supplying the file); the job
	/// records the key of a master job around the download, writes it into the file and sends its
	/// commits. A failure is logged and leaves the key recorded, with no download end sent.
	/// </summary>
	abstract class DownloadItemBase : IJob
	{
		public string Title { get; protected set; }
		public string Url { get; protected set; }
		public string Ext { get; protected set; }
		public abstract string Cmd { get; }
		public string BookUID { get; set; }
		public BookId BookId { get; protected set; }
		public abstract string LocalFilePath { get; }

		/// <summary>
		/// The qid of a Web-API queue item URL.
		/// </summary>
		public string ProcessId
		{
			get { return string.IsNullOrEmpty(this.Url) ? null : new UrlInfo(this.Url).GetParameter("qid"); }
		}

		public string TemporaryFilePath { get; set; }
		public long StartPosition { get; set; }
		public DateTime LastModifiedDateTime { get; set; }

		protected abstract void CommitInfoToServer(UrlInfo uri);
		protected abstract void CommitDownloadToServer(UrlInfo uri);
		protected abstract void ProcessInfoStream(Stream stream);
		protected abstract void ProcessDownloadStream(Stream stream);

		protected virtual void WriteKeyData(Stream stream)
		{
		}

		/// <summary>
		/// Downloads into filePath, then supplies it to targetFilePath: a master job through
		/// safeSupply with its book ID, any other through supply.
		/// </summary>
		public void Process(string filePath, string targetFilePath, Func<string, FileStream> openFile,
			Action<string, Stream, bool, long, string, string, DateTime> downloadBook,
			Action<string, string, string> safeSupply, Action<string, string> supply)
		{
			var master = this as IMasterJob;
			try
			{
				var urlInfo = new UrlInfo(this.Url);
				master?.PreCreateNewRecord();
				this.CommitInfoToServer(urlInfo);
				using (var stream = openFile(filePath))
				{
					downloadBook(this.Url, stream, this.StartPosition > 0, this.StartPosition, this.Title, this.Ext, this.LastModifiedDateTime);
					this.ProcessDownloadStream(stream);
					this.WriteKeyData(stream);
				}
				if (master != null)
					safeSupply(filePath, targetFilePath, this.BookId.ToString());
				else
					supply(filePath, targetFilePath);
				master?.PostCompleteRecord(this.BookId);
				this.CommitDownloadToServer(urlInfo);
			}
			catch (Exception e)
			{
				Logger.WriteLine("DownloadItemBase.Process failed: " + this.Url + " " + e);
			}
		}

		/// <summary>
		/// Reads the file from the server into the shadow copy (from StartPosition when resuming);
		/// the key is written into its buffer when the copy asks for it, and the buffer's position
		/// is put back, so that later chunks are appended. At the end the temporary file is
		/// supplied to filePath. A failure goes to the shadow copy's OnError.
		/// </summary>
		public void ProcessStreaming(string filePath, ShadowCopy shadowCopy, bool resume,
			Action<string, string, string> supply, Action<string> bookOpen)
		{
			var master = this as IMasterJob;
			try
			{
				var urlInfo = new UrlInfo(this.Url);
				master?.PreCreateNewRecord();
				this.CommitInfoToServer(urlInfo);
				var start = resume ? this.StartPosition : 0;
				var request = (HttpWebRequest)WebRequest.Create(this.Url);
				if (start > 0) request.AddRange(start);
				using (var response = request.GetResponse())
				using (var stream = response.GetResponseStream())
				{
					shadowCopy.Open(filePath, this.BookId, this.Url, this.Title, start, this.Ext, this.LastModifiedDateTime, this.ProcessInfoStream, buffer =>
					{
						var position = buffer.Position;
						this.WriteKeyData(buffer);
						buffer.Position = position;
					});
					bookOpen(filePath);
					shadowCopy.OnSetFileLength(start + response.ContentLength);
					var buffer = new byte[0x10000];
					int read;
					while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
						shadowCopy.Write(buffer, read);
				}
				shadowCopy.OnCompleted();
				supply(this.TemporaryFilePath, filePath, this.BookId.ToString());
				master?.PostCompleteRecord(this.BookId);
				this.CommitDownloadToServer(urlInfo);
			}
			catch (Exception e)
			{
				Logger.WriteLine("DownloadItemBase.ProcessStreaming failed: " + this.Url + " " + e);
				shadowCopy.OnError(e);
			}
		}
	}
}
