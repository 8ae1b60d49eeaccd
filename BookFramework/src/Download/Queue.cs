/*
 * Declares the download-side contracts. An IExchangeProtocol supplies two queue builders, which
 * turn download information or book records into IMasterJob objects. Each IJob carries its source
 * URL, book identity and file paths and exposes Process and ProcessStreaming, which receive the
 * file opening, book download and supply steps as delegates. IMasterJob adds a sub-queue of
 * further jobs and hooks around record creation.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace BookFramework.Download
{
    public interface IExchangeProtocol
    {
        Tuple<string, string, string> ExtractUrl(string url);
        IQueueBuilder GetQueueBuilder();
        IQueueBuilder2 GetQueueBuilder2();
    }

    public interface IJob
    {
        string Title { get; }
        // 遷移仕様書
        string Url { get; }

        /// <summary>
        /// 拡張子
        /// </summary>
        string Ext { get; }

        /// <summary>
        /// コマンド
        /// </summary>
        string Cmd { get; }

        // 遷移仕様書
        string BookUID { get; set; }

        // 遷移仕様書
        BookId BookId { get; }

        // 遷移仕様書
        string LocalFilePath { get; }

        // ダウンロードプロセスID 詳細不明
        // meth, pid, uid, sesskey, qid
        // qidをget_idparamする流れとなった
        // q = get_queueitem(param["qid"]); なぜかこのように収得して使われているのでmetaを使っている
        string ProcessId { get; }
        /// <summary>
        /// TemporaryFilePath, StartPosition and LastModifiedDateTime are, with BookUID, the only
        /// settable members of IJob.
        /// </summary>
        string TemporaryFilePath { get; set; }

        long StartPosition { get; set; }

        DateTime LastModifiedDateTime { get; set; }

        void Process(
            string filePath,
            string targetFilePath,
            Func<string, FileStream> openFile,
            Action<string, Stream, bool, long, string, string, DateTime> downloadBook,
            Action<string, string, string> safeSupply,
            Action<string, string> supply);

        void ProcessStreaming(
            string filePath,
            ShadowCopy shadowCopy,
            bool resume,
            Action<string, string, string> supply,
            Action<string> bookOpen);
    }

    /// <summary>
    /// SubQueue holds plain IJob items, so a sub-job need not be a master job itself.
    /// </summary>
    public interface IMasterJob : IJob
    {
        // 旧日単版の一覧処理用 
        // ※単行本に付帯しているパートデータとして管理されている
        List<IJob> SubQueue { get; }
        string SerialData { get; }
        string AdditionalFilesString { get; }
        void PreCreateNewRecord();
        void PostCompleteRecord(BookId bookId);

        //DownloadCommandSetting で使用
        string ConditionModDate { get; }
    }

    public interface IQueueBuilder
    {
        //download : ewd : folder_id, size, file_name/title : path
        //ewd フォルダ
        //  なぜ同時に収得？
        IList<IMasterJob> CreateDownloadQue(Tuple<string, string> downloadInfo, string folderPath, string conditionModDate);

        //ザイメス :statFromInformation
        IMasterJob CreateDownloadQue(string bookName, string bookID, byte[] key, string url, string folderPath);

        /// <summary>
        /// Keys the job by BookId. IQueueBuilder2.BookRecordToJob takes the same arguments but with
        /// a string bookUid, matching IJob exposing both BookUID and BookId.
        /// </summary>
        IMasterJob BookRecordToJob(BookId bookId, string title, string url, string addfiles, FolderId folderID, string extension);
    }

    /// <summary>
    /// Differs from IQueueBuilder only in taking a string book uid and in lacking the overload that
    /// accepts a byte[] key.
    /// </summary>
    public interface IQueueBuilder2
    {

        //download : ewd : folder_id, size, file_name/title : path
        //ewd フォルダ
        //  なぜ同時に収得？
        IList<IMasterJob> CreateDownloadQue(Tuple<string, string> downloadInfo, string folderPath, string conditionModDate);

        IMasterJob BookRecordToJob(string bookUid, string title, string url, string addfiles, FolderId folderID, string extension);
    }
}
