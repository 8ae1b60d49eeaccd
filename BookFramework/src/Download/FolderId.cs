namespace BookFramework.Download
{
    /// <summary>
    /// The id of a server-side folder (folder_id) that a download job is filed under.
    /// </summary>
    public struct FolderId
    {
        public string ID { get; private set; }

        public FolderId(string id)
            : this()
        {
            ID = id;
        }
    }
}
