using System;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace TelraVo
{
    public class Logger
    {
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
                var array = File.ReadAllBytes(filePath);
                using (var deflateStream = new DeflateStream(memoryStream, CompressionMode.Compress))
                {
                    deflateStream.Write(array, 0, array.Length);
                }

                var array2 = memoryStream.ToArray();
                var flag = array2.Length < array.Length;
                var jsonObject = new LogObject
                {
                    Category = category,
                    FilePath = filePath,
                    Type = flag ? "Deflate" : "application/octet-stream",
                    Value = Convert.ToBase64String(flag ? array2 : array),
                    Encoding = encoding.EncodingName,
                    CreationTime = File.GetCreationTime(filePath),
                    LastWriteTime = File.GetLastWriteTime(filePath),
                    LastAccessTime = File.GetLastAccessTime(filePath)
                };
                var message = Json.ToJsonObject(jsonObject);
                WriteLine(message);
            }
            catch (Exception ex)
            {
                var j = new LogObject
                {
                    Category = category,
                    FilePath = filePath
                };
                WriteLine(Json.ToJsonObject(j) + " trace failed: " + ex);
            }
        }
    }
}
