using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text;

namespace TelraVo
{
    public class Platform
    {
        internal static readonly string EnvIdVersion;

        internal static readonly string SystemFolder;

        private static readonly Encoding DataEncoding;

        public static string GetEnvIdFromFileName(string fileName)
        {
            return ConnectedDeviceManager.GetInstance().GetEnvId(fileName);
        }

        private static string GetReaderExeName()
        {
            return AssemblyUserDefineAttribute.GetValue("ReaderExeName") + ".dll";
        }

        /// <summary>
        /// Packs four version parts into two characters each, zero-padded and truncated from the
        /// left. For example, "5.12.3.1045" becomes "05120310".
        /// </summary>
        private static string GetReaderVer()
        {
            var directoryName = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            var path = Path.Combine(directoryName!, GetReaderExeName());
            string version;
            if (File.Exists(path))
            {
                var versionInfo = FileVersionInfo.GetVersionInfo(path);
                version = versionInfo.FileVersion;
            }
            else
            {
                var readerAssembly = ReaderAssembly.GetReaderAssembly();
                version = readerAssembly.GetName().Version.ToString();
            }

            // A null version makes array null, and the Length checks below then throw.
            var array = version?.Split('.');
            var stringBuilder = new StringBuilder();
            stringBuilder.Append((array.Length > 0 ? array[0] : "0").PadLeft(2, '0').Substring(0, 2));
            stringBuilder.Append((array.Length > 1 ? array[1] : "0").PadLeft(2, '0').Substring(0, 2));
            stringBuilder.Append((array.Length > 2 ? array[2] : "0").PadLeft(2, '0').Substring(0, 2));
            stringBuilder.Append((array.Length > 3 ? array[3] : "0").PadLeft(2, '0').Substring(0, 2));
            return stringBuilder.ToString();
        }
    }
}
