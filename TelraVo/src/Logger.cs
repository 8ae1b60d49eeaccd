/*
 * Sends log lines to one process-wide sink held in a static delegate, and logs a file's contents
 * and timestamps as one JSON line through the same sink. Until SetLogger is given a delegate,
 * every write is dropped without error. WriteAllBytes catches failures in reading and encoding and
 * logs them with the category and path.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace TelraVo
{
    public class Logger
    {
        /// <summary>
        /// Each SetLogger call replaces the previous sink rather than adding to it.
        /// </summary>
        private static Action<string> _logger;

        public static void SetLogger(Action<string> logger)
        {
            _logger = logger;
        }

        public static void WriteLine(string message)
        {
            _logger?.Invoke(message);
        }

        public static void WriteLineIf(bool condition, string message)
        {
            if (condition)
            {
                _logger?.Invoke(message);
            }
        }

        /// <summary>
        /// The snapshot is stored deflated only when that makes it smaller, otherwise as raw bytes.
        /// Either way it is Base64 in Value, with Type naming the form.
        /// </summary>
        public static void WriteAllBytes(string category, string filePath, Encoding encoding)
        {
            try
            {
                using var memoryStream = new MemoryStream();
                var bytes = File.ReadAllBytes(filePath);
                // The deflate stream must be disposed before ToArray so that its last block is
                // flushed into memoryStream. MemoryStream.ToArray still works after the stream is
                // closed.
                using (var deflateStream = new DeflateStream(memoryStream, CompressionMode.Compress))
                {
                    deflateStream.Write(bytes, 0, bytes.Length);
                }

                var deflatedBytes = memoryStream.ToArray();
                // For example, a 1000-byte text file that deflates to 300 bytes is stored
                // deflated, while a file whose deflated form is no smaller is stored raw.
                var deflateIsSmaller = deflatedBytes.Length < bytes.Length;
                var logObject = new LogObject
                {
                    Category = category,
                    FilePath = filePath,
                    Type = deflateIsSmaller ? "Deflate" : "application/octet-stream",
                    Value = Convert.ToBase64String(deflateIsSmaller ? deflatedBytes : bytes),
                    Encoding = encoding.EncodingName,
                    CreationTime = File.GetCreationTime(filePath),
                    LastWriteTime = File.GetLastWriteTime(filePath),
                    LastAccessTime = File.GetLastAccessTime(filePath)
                };
                WriteLine(Json.ToJsonObject(logObject));
            }
            catch (Exception ex)
            {
                // Only the category and path are known here, so the other properties keep their
                // default values in the JSON.
                var logObject = new LogObject
                {
                    Category = category,
                    FilePath = filePath
                };
                WriteLine(Json.ToJsonObject(logObject) + " trace failed: " + ex);
            }
        }
    }
}
