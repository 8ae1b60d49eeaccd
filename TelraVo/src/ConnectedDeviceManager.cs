/*
 * Keeps a list of connected-device records (PC ID, env ID, device name) and maps book file paths
 * to positions in that list, all under one lock. Open hands loading to LoadConnectedDeviceDatas,
 * and SetConnectedDeviceDatas swaps the list in and clears the book map, because the map's indices
 * point into the old list. Lookups answer env IDs by book file, by PC ID or by newest env ID
 * version. Delete removes the chf file in the application-data folder and, when
 * RegistConnectedDevice has set a special device, rewrites the file with only that record.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace TelraVo
{
    public partial class ConnectedDeviceManager : IConnectedDeviceManager
    {
        /// <summary>
        /// Record of one device; the PC ID and env ID must not be null, while the device name may
        /// be.
        /// </summary>
        private class ConnectedDeviceData
        {
            public ConnectedDeviceData(string pcid, string envid, string deviceName)
            {
                if (pcid == null)
                {
                    throw new ArgumentNullException(nameof(pcid));
                }

                if (envid == null)
                {
                    throw new ArgumentNullException(nameof(envid));
                }

                Pcid = pcid;
                EnvId = envid;
                DeviceName = deviceName;
            }

            public string Pcid { get; set; }

            public string EnvId { get; set; }

            public string DeviceName { get; set; }
        }

        /// <summary>
        /// The shared instance is built here, and its constructor reads none of the statics
        /// assigned after it.
        /// </summary>
        static ConnectedDeviceManager()
        {
            ChfFileName = "chf";
            SpecialDevicePcid = "00000000-0000-0000-0000-000000000000";
            SpecialDeviceName = "(unknown)";
            Instance = new ConnectedDeviceManager(false);
            Encoding = new UTF8Encoding(false);
            ChfFolder = Platform.SystemFolder;
        }

        private ConnectedDeviceManager(bool temporary)
        {
            _temporary = temporary;
            _bookEnvIdMap = new Dictionary<string, int>();
            _syncObject = new object();
        }

        /// <summary>
        /// With temporary set, each call builds a new, separate instance with its own list and book
        /// map; otherwise every caller shares Instance.
        /// </summary>
        public static ConnectedDeviceManager GetInstance(bool temporary)
        {
            return temporary ? new ConnectedDeviceManager(true) : Instance;
        }

        public static ConnectedDeviceManager GetInstance()
        {
            return Instance;
        }

        /// <summary>
        /// Builds the chf file path inside the ChfFolder subfolder of roaming application data.
        /// With createFolder false it only computes the path and checks nothing. With true it
        /// throws SystemFileException 101 when application data is missing and 102 when the
        /// subfolder cannot be created, then marks a new subfolder hidden, where a failure is only
        /// logged.
        /// </summary>
        private static FileInfo GetChfFileInfo(bool createFolder)
        {
            var path = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            var directoryInfo = new DirectoryInfo(path);
            if (createFolder && !directoryInfo.Exists)
            {
                Logger.WriteLine("GetChfFileInfo: Error - %APPDATA% Foloder is not exists");
                throw new SystemFileException(101, "Failed(101): %APPDATA% Foloder is not exists.");
            }

            directoryInfo = new DirectoryInfo(Path.Combine(directoryInfo.FullName, ChfFolder));
            if (createFolder && !directoryInfo.Exists)
            {
                try
                {
                    directoryInfo.Create();
                    // Refresh reloads the directory state so the Attributes read below reflect the
                    // newly created folder.
                    directoryInfo.Refresh();
                }
                catch (Exception ex)
                {
                    Logger.WriteLine(string.Format("GetChfFileInfo: Error - Exception Occurred at CreateDirectory\r\n{0}", ex));
                    throw new SystemFileException(102, "Failed(102): Create UIDF Folder.", ex);
                }

                try
                {
                    if ((directoryInfo.Attributes & FileAttributes.Hidden) == 0)
                    {
                        directoryInfo.Attributes = FileAttributes.Hidden | FileAttributes.Directory;
                    }
                }
                catch (Exception ex)
                {
                    Logger.WriteLine(string.Format("GetChfFileInfo: Error - Exception Occurred at DirectoryAttributeChange\r\n{0}", ex));
                }
            }

            return new FileInfo(Path.Combine(directoryInfo.FullName, ChfFileName));
        }

        private static FileInfo GetChfFileInfo()
        {
            return GetChfFileInfo(false);
        }

        /// <summary>
        /// A missing file is a no-op; delete failures are logged and swallowed, so callers carry on
        /// either way.
        /// </summary>
        private static void DeleteChfFile()
        {
            var chfFileInfo = GetChfFileInfo(false);
            if (!chfFileInfo.Exists)
            {
                return;
            }

            try
            {
                // Resetting to Normal clears read-only and hidden flags, since a read-only file
                // makes Delete throw.
                chfFileInfo.Attributes = FileAttributes.Normal;
                chfFileInfo.Delete();
                Logger.WriteLine("ConnectedDeviceManager.DeleteChfFile: Success");
            }
            catch (Exception ex)
            {
                Logger.WriteLine(string.Format("ConnectedDeviceManager.DeleteChfFile: Exception Occurred at FileInfo.Delete\r\n{0}", ex));
            }
        }

        /// <summary>
        /// Replacing the list invalidates every stored index, so the book map is cleared in the
        /// same locked step; null leaves the manager with no list.
        /// </summary>
        private void SetConnectedDeviceDatas(IList<ConnectedDeviceData> deviceDatas)
        {
            using (new CLILock(_syncObject))
            {
                _deviceDatas = deviceDatas;
                _bookEnvIdMap.Clear();
            }
        }

        /// <summary>
        /// With a list, returns a new array of its env IDs in list order; without one, returns
        /// _temporaryEnvIds itself when set, else a new empty list.
        /// </summary>
        public IList<string> GetEnvIds()
        {
            using (new CLILock(_syncObject))
            {
                if (_deviceDatas == null)
                {
                    if (_temporaryEnvIds != null)
                    {
                        return _temporaryEnvIds;
                    }

                    return new List<string>(0);
                }
                else
                {
                    return _deviceDatas.Select(GetEnvIdFromConnectedDeviceData).ToArray();
                }
            }
        }

        /// <summary>
        /// The key is the directory part's hash code in hex followed by the file name, all
        /// upper-cased, so C:\Books\a.epub gives the hex hash of C:\Books plus A.EPUB. A null or
        /// empty name gives null.
        /// </summary>
        private static string CreateBookEnvIdMapKey(string fileName)
        {
            string result = null;
            if (!string.IsNullOrEmpty(fileName))
            {
                var directoryHash = Path.GetDirectoryName(fileName).GetHashCode();
                var key = directoryHash.ToString("X");
                key += Path.GetFileName(fileName);
                result = string.IsNullOrEmpty(key) ? null : key.ToUpperInvariant();
            }

            return result;
        }

        /// <summary>
        /// Looks up the index stored for the book and reads the env ID at that position in the
        /// device list, or in _temporaryEnvIds when no list is loaded. Returns null when the name
        /// is empty, no index is stored or the index is out of range.
        /// </summary>
        public string GetEnvId(string fileName)
        {
            var key = CreateBookEnvIdMapKey(fileName);
            if (string.IsNullOrEmpty(key))
            {
                return null;
            }

            string result = null;
            using (new CLILock(_syncObject))
            {
                if (_bookEnvIdMap.TryGetValue(key, out var index))
                {
                    if (_deviceDatas != null)
                    {
                        if (index >= 0 && index < _deviceDatas.Count)
                        {
                            result = _deviceDatas[index].EnvId;
                        }
                    }
                    else
                    {
                        if (_temporaryEnvIds != null && index >= 0 && index < _temporaryEnvIds.Count)
                        {
                            result = _temporaryEnvIds[index];
                        }
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Stores which list position a book belongs to; a negative index removes the book's entry,
        /// and empty names are ignored.
        /// </summary>
        public void SetEnvId(string fileName, int envIdIndex)
        {
            var key = CreateBookEnvIdMapKey(fileName);
            if (!string.IsNullOrEmpty(key))
            {
                using (new CLILock(_syncObject))
                {
                    if (envIdIndex < 0)
                    {
                        _bookEnvIdMap.Remove(key);
                    }
                    else
                    {
                        _bookEnvIdMap[key] = envIdIndex;
                    }
                }
            }
        }

        /// <summary>
        /// Sets the one special device record that Delete writes back to the file, or clears it
        /// when the env ID is null or empty.
        /// </summary>
        public void RegistConnectedDevice(string envid)
        {
            if (string.IsNullOrEmpty(envid))
            {
                _speciallyDeviceData = null;
                return;
            }

            _speciallyDeviceData = new ConnectedDeviceData(SpecialDevicePcid, envid, SpecialDeviceName);
        }

        /// <summary>
        /// The result is whatever LoadConnectedDeviceDatas reports for the mode and connection; the
        /// call is logged first.
        /// </summary>
        public virtual bool Open(CDMOpenMode mode, object connection)
        {
            Logger.WriteLine(string.Format("IConnectedDeviceManager.Open(mode:{0})", mode));
            return LoadConnectedDeviceDatas(mode, connection);
        }

        public virtual bool Open(CDMOpenMode mode)
        {
            return Open(mode, null);
        }

        /// <summary>
        /// Defaults to CDMOpenMode.Load with no connection.
        /// </summary>
        public virtual bool Open()
        {
            return Open(CDMOpenMode.Load);
        }

        /// <summary>
        /// Deletes the file and drops the loaded list and book map. When a special device is
        /// registered, it writes a new file holding a count line of 1 and that device's
        /// tab-separated PC ID, env ID and name.
        /// </summary>
        public virtual void Delete()
        {
            Logger.WriteLine("IConnectedDeviceManager.Delete - DeleteCHF");
            DeleteChfFile();
            SetConnectedDeviceDatas(null);
            if (_speciallyDeviceData != null)
            {
                var lines = new List<string>();
                try
                {
                    lines.Add("1");
                    lines.Add(string.Format("{0}\t{1}\t{2}", _speciallyDeviceData.Pcid, _speciallyDeviceData.EnvId, _speciallyDeviceData.DeviceName));
                    // The lines go through EncodeConnectedDeviceData before writing; an encoding
                    // failure is logged, and no file is written.
                    EncodeConnectedDeviceData(lines);
                }
                catch (Exception ex)
                {
                    Logger.WriteLine(string.Format("ConnectedDeviceManager.Delete: Exception Occurred at Encode.\r\n{0}", ex));
                    return;
                }

                // This call is outside any try, so a missing application-data folder or a failed
                // folder creation throws SystemFileException out of Delete.
                var chfFileInfo = GetChfFileInfo(true);

                try
                {
                    WriteToFile(chfFileInfo, lines);
                }
                catch (Exception ex)
                {
                    Logger.WriteLine(string.Format("ConnectedDeviceManager.Delete: Exception Occurred at Save.\r\n{0}", ex));
                }
            }
        }

        /// <summary>
        /// Compares PC IDs case-insensitively and returns the env ID of the first matching record
        /// in list order. Returns null for an empty PC ID, no list or no match.
        /// </summary>
        public virtual string GetEnvIdFromPcId(string pcid)
        {
            string result = null;
            if (!string.IsNullOrEmpty(pcid))
            {
                using (new CLILock(_syncObject))
                {
                    if (_deviceDatas != null && _deviceDatas.Count > 0)
                    {
                        var matches = new List<ConnectedDeviceData>();
                        foreach (var deviceData in _deviceDatas)
                        {
                            if (string.Equals(deviceData.Pcid, pcid, StringComparison.InvariantCultureIgnoreCase))
                            {
                                matches.Add(deviceData);
                            }
                        }

                        result = matches.Select(GetEnvIdFromConnectedDeviceData).FirstOrDefault();
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Picks the record whose env ID version is greatest by ordinal comparison, keeping the
        /// earliest record on ties. It returns that record only if its version is at least
        /// Platform.EnvIdVersion; otherwise both results are null. For example, versions 01 and 03
        /// pick the 03 record, which passes against 02.
        /// </summary>
        public virtual string GetLatestEnvId(out string deviceNam)
        {
            string result = null;
            deviceNam = null;
            using (new CLILock(_syncObject))
            {
                if (_deviceDatas != null && _deviceDatas.Count > 0)
                {
                    var latestIndex = 0;
                    // A null version, from an ID without '-', sorts below any non-null version
                    // under CompareOrdinal.
                    var latestVersion = Platform.GetEnvIdVersion(_deviceDatas[0].EnvId);
                    for (var j = 1; j < _deviceDatas.Count; j++)
                    {
                        var envIdVersion = Platform.GetEnvIdVersion(_deviceDatas[j].EnvId);
                        if (string.CompareOrdinal(latestVersion, envIdVersion) < 0)
                        {
                            latestIndex = j;
                            latestVersion = envIdVersion;
                        }
                    }

                    if (string.CompareOrdinal(latestVersion, Platform.EnvIdVersion) >= 0)
                    {
                        result = _deviceDatas[latestIndex].EnvId;
                        deviceNam = _deviceDatas[latestIndex].DeviceName;
                        if (deviceNam != null)
                        {
                            // Strips a trailing counter such as " (2)", so "Tablet (2)" becomes
                            // "Tablet"; " (0)" and " (01)" stay because the digits must start with
                            // 1-9.
                            deviceNam = Regex.Replace(deviceNam, " \\([1-9][0-9]*\\)$", "", RegexOptions.Singleline);
                        }
                    }
                }
            }

            return result;
        }

        private string GetEnvIdFromConnectedDeviceData(ConnectedDeviceData data)
        {
            return data.EnvId;
        }

        private string GetEnvIdVersionFromConnectedDeviceData(ConnectedDeviceData data)
        {
            return Platform.GetEnvIdVersion(data.EnvId);
        }

        private string GetPcidFromConnectedDeviceData(ConnectedDeviceData data)
        {
            return data.Pcid;
        }

        private static string ChfFileName;

        private static readonly string ChfFolder;

        private static readonly string SpecialDevicePcid;

        private static readonly string SpecialDeviceName;

        private static readonly ConnectedDeviceManager Instance;

        private static readonly Encoding Encoding;

        private readonly bool _temporary;

        /// <summary>
        /// Guards the device list, the book map and the reads of _temporaryEnvIds.
        /// </summary>
        private readonly object _syncObject;

        /// <summary>
        /// Null until a list is set; indices in _bookEnvIdMap refer to positions in it.
        /// </summary>
        private IList<ConnectedDeviceData> _deviceDatas;

        /// <summary>
        /// Maps book keys from CreateBookEnvIdMapKey to list indices.
        /// </summary>
        private readonly Dictionary<string, int> _bookEnvIdMap;

        private IList<string> _temporaryEnvIds;

        /// <summary>
        /// Set by RegistConnectedDevice and read by Delete.
        /// </summary>
        private ConnectedDeviceData _speciallyDeviceData;
    }
}
