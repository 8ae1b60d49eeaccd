namespace LordaDor.Exchange
{
	internal static class ItemStore
	{
		internal static class ItemPolicy
		{
			/// <summary>
			/// The commits of a Web-API queue item, from its URL.
			/// </summary>
			internal static CommitInfo CreateCommitInfo(string commandParameter)
			{
				return new CommitInfo(commandParameter);
			}
		}
	}
}
