using System;
using System.Collections.Generic;
using System.Linq;
using BookFramework;
using BookFramework.Download;
using BookStreaming;
using BookViewer;

namespace LordaDor.Exchange
{
	/// <summary>
	/// The download protocol of this plug-in: splits download URLs and hands out the queue builders.
	/// </summary>
	public class ExchangeProtocol : IExchangeProtocol
	{
		/// <summary>
		/// The location, the file name and the query (see UrlInfo).
		/// </summary>
		public Tuple<string, string, string> ExtractUrl(string url)
		{
			return UrlInfo.Split(url);
		}

		public IQueueBuilder GetQueueBuilder()
		{
			return new QueueBuilder();
		}

		public IQueueBuilder2 GetQueueBuilder2()
		{
			return new QueueBuilder();
		}
	}

	/// <summary>
	/// Builds master jobs: MasterJob for IQueueBuilder, DerivedMasterJob (records keyed by a book
	/// UID) for IQueueBuilder2. A job's URL is also its command parameter (see CommitInfo).
	/// </summary>
	internal class QueueBuilder : IQueueBuilder, IQueueBuilder2
	{
		private delegate MasterJob JobCreator(string title, IKeyRepresentation key, string url, string folderPath, string commandParameter);

		/// <summary>
		/// downloadInfo: (location, listing). Each listing line is "title&lt;TAB&gt;file name" below
		/// the URL location; a master line adds "&lt;TAB&gt;key" (hex, as kept in .ckx files) and, for
		/// IQueueBuilder2, "&lt;TAB&gt;book UID". A line without a key is a file of the master above.
		/// </summary>
		IList<IMasterJob> IQueueBuilder.CreateDownloadQue(Tuple<string, string> downloadInfo, string folderPath, string conditionModDate)
		{
			return ReadListing(downloadInfo, folderPath, conditionModDate, MasterJob.CreateMasterJob);
		}

		IList<IMasterJob> IQueueBuilder2.CreateDownloadQue(Tuple<string, string> downloadInfo, string folderPath, string conditionModDate)
		{
			return ReadListing(downloadInfo, folderPath, conditionModDate, DerivedMasterJob.CreateDerivedJob);
		}

		/// <summary>
		/// One book: its ID gives the language when it has one, the key gives the book ID.
		/// </summary>
		public IMasterJob CreateDownloadQue(string bookName, string bookID, byte[] key, string url, string folderPath)
		{
			var job = MasterJob.CreateMasterJob(bookName, new HexKeyRepresentation(BitConverter.ToString(key).Replace("-", string.Empty)), url, folderPath, url);
			var id = new BookId(bookID);
			job.AttachSubJobs(new List<DownloadItem>(), id.HasLang ? id.Lang : null, null);
			return job;
		}

		/// <summary>
		/// A stored record: the key comes from the store of the extension, the files from addfiles,
		/// and the local folder is named by the folder ID.
		/// </summary>
		public IMasterJob BookRecordToJob(BookId bookId, string title, string url, string addfiles, FolderId folderID, string extension)
		{
			var job = MasterJob.CreateMasterJob(title, KeyStoreResolver.GetMasterStore(extension).GetKey(bookId), url, folderID.ID, url);
			job.AttachSubJobs(ReadFiles(addfiles, folderID.ID), bookId.HasLang ? bookId.Lang : null, null);
			return job;
		}

		public IMasterJob BookRecordToJob(string bookUid, string title, string url, string addfiles, FolderId folderID, string extension)
		{
			var job = DerivedMasterJob.CreateDerivedJob(title, KeyStoreResolver.GetSubStore(extension).GetKey(bookUid), url, folderID.ID, url);
			job.BookUID = bookUid;
			job.AttachSubJobs(ReadFiles(addfiles, folderID.ID), null, null);
			return job;
		}

		private static List<DownloadItem> ReadFiles(string addfiles, string folderPath)
		{
			return AdditionalFiles.Parse(addfiles).Select(f => DownloadItem.CreateDownloadItem(f[0], null, f[1], folderPath, f[1])).ToList();
		}

		private static IList<IMasterJob> ReadListing(Tuple<string, string> downloadInfo, string folderPath, string conditionModDate, JobCreator create)
		{
			var jobs = new List<Tuple<MasterJob, List<DownloadItem>>>();
			foreach (var line in downloadInfo.Item2.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
			{
				var f = line.Split('\t');
				var url = downloadInfo.Item1 + f[1];
				if (f.Length < 3)
				{
					jobs.Last().Item2.Add(DownloadItem.CreateDownloadItem(f[0], null, url, folderPath, url));
					continue;
				}
				var job = create(f[0], new HexKeyRepresentation(f[2]), url, folderPath, url);
				job.ConditionModDate = conditionModDate;
				job.BookUID = f.Length > 3 ? f[3] : null;
				jobs.Add(Tuple.Create(job, new List<DownloadItem>()));
			}
			jobs.ForEach(j => j.Item1.AttachSubJobs(j.Item2, null, null));
			return jobs.Select(j => (IMasterJob)j.Item1).ToList();
		}
	}
}
