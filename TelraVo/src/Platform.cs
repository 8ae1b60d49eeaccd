using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;

namespace TelraVo
{
    public class Platform
    {
        internal static readonly string EnvIdVersion;

        internal static readonly string SystemFolder;

        private static readonly Encoding DataEncoding;

        private const string EnvIdFileName = "eid";

        static Platform()
        {
            EnvIdVersion = "02";
            SystemFolder = "UIDF";
            DataEncoding = new UTF8Encoding(false);
        }

        /// <summary>
        /// An env ID is its version, a '-' and 32 hex digits of a new GUID, so the version is the text before the
        /// last '-'. An ID without one has no version (null).
        /// </summary>
        internal static string GetEnvIdVersion(string envId)
        {
            var index = envId?.LastIndexOf('-') ?? -1;
            return index < 0 ? null : envId.Substring(0, index);
        }

        /// <summary>
        /// Returns the stored env ID of the version (EnvIdVersion when null), or a new unsaved one with created set.
        /// </summary>
        public static string GenerateEnvId(string ver, out bool created)
        {
            ver ??= EnvIdVersion;
            var envId = ReadEnvIds().FirstOrDefault(x => GetEnvIdVersion(x) == ver);
            created = envId == null;
            return envId ?? ver + "-" + Guid.NewGuid().ToString("N").ToUpperInvariant();
        }

        /// <summary>
        /// Stores the env ID in the system folder, replacing the stored one of the same version.
        /// </summary>
        public static void SaveEnvId(string envId)
        {
            var version = GetEnvIdVersion(envId);
            var envIds = ReadEnvIds().Where(x => GetEnvIdVersion(x) != version).ToList();
            envIds.Add(envId);
            File.WriteAllLines(GetEnvIdFile(), envIds, DataEncoding);
        }

        /// <summary>
        /// The device ID is the SHA-256 hash of the env ID as hex, so one env ID always gives the same device ID.
        /// </summary>
        public static string GenerateDeviceID(string envId)
        {
            if (string.IsNullOrEmpty(envId))
            {
                return null;
            }

            using var sha256 = SHA256.Create();
            return BitConverter.ToString(sha256.ComputeHash(DataEncoding.GetBytes(envId))).Replace("-", "");
        }

        private static string GetEnvIdFile()
        {
            var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), SystemFolder);
            Directory.CreateDirectory(folder);
            return Path.Combine(folder, EnvIdFileName);
        }

        private static string[] ReadEnvIds()
        {
            var path = GetEnvIdFile();
            return File.Exists(path) ? File.ReadAllLines(path, DataEncoding) : new string[0];
        }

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
                version = FileVersionInfo.GetVersionInfo(path).FileVersion;
            }
            else
            {
                version = ReaderAssembly.GetReaderAssembly().GetName().Version.ToString();
            }

            // A null version (no version resource) gives "00000000".
            var parts = version?.Split('.') ?? new string[0];
            var stringBuilder = new StringBuilder();
            stringBuilder.Append((parts.Length > 0 ? parts[0] : "0").PadLeft(2, '0').Substring(0, 2));
            stringBuilder.Append((parts.Length > 1 ? parts[1] : "0").PadLeft(2, '0').Substring(0, 2));
            stringBuilder.Append((parts.Length > 2 ? parts[2] : "0").PadLeft(2, '0').Substring(0, 2));
            stringBuilder.Append((parts.Length > 3 ? parts[3] : "0").PadLeft(2, '0').Substring(0, 2));
            return stringBuilder.ToString();
        }
    }
}
