using System;
using System.IO;
using System.Windows.Forms;

namespace BookFramework.IO
{
    public static class FileEx
    {
        /// <summary>
        /// Deletes the file; a missing file is not an error.
        /// </summary>
        public static void Delete(string path)
        {
            if (File.Exists(path))
                File.Delete(path);
        }
    }

    public static class DirectoryEx
    {
        /// <summary>
        /// Deletes the directory; a missing directory is not an error.
        /// </summary>
        public static void DeleteDirectory(string path, bool recursive)
        {
            if (Directory.Exists(path))
                Directory.Delete(path, recursive);
        }
    }

    public static class StreamExtension
    {
        /// <summary>
        /// Copies at most count bytes from the source's position, bufferSize bytes at a time.
        /// </summary>
        public static void CopyTo(this Stream source, Stream destination, int bufferSize, long count)
        {
            var buffer = new byte[bufferSize];
            long copied = 0;
            int read;
            while (copied < count && (read = source.Read(buffer, 0, (int)Math.Min(bufferSize, count - copied))) > 0)
            {
                destination.Write(buffer, 0, read);
                copied += read;
            }
        }
    }

    public static class ExceptionAlert
    {
        /// <summary>
        /// Logs the failure and shows the user the message of exceptionType (which needs a parameterless constructor).
        /// </summary>
        public static void Invoke(Type exceptionType, Exception e, string bookId)
        {
            var alert = (Exception)Activator.CreateInstance(exceptionType);
            Logger.WriteLine(string.Format("{0} ({1}): {2}", alert.Message, bookId, e));
            MessageBox.Show(alert.Message, bookId, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }
}
