namespace BookFramework
{
    /// <summary>
    /// BookFramework's log, written through TelraVo's logger.
    /// </summary>
    public static class Logger
    {
        public static void WriteLine(string message)
        {
            TelraVo.Logger.WriteLine(message);
        }
    }
}
