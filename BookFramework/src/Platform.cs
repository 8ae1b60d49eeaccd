/*
 * Reports the running Windows version and supplies the environment and device ids used elsewhere.
 * Version data is read either through GetVersionEx or from the first WMI Win32_OperatingSystem
 * instance into the same OSVERSIONINFOEX layout, then formatted as a compact code string or a
 * readable name. The environment id is cached in static fields together with the version argument
 * it was generated for. Two flags, NewEnvIdCreated and EnvIdChanged, let SetEnvID decide whether
 * to save. The device id is derived from the environment id on first request and then kept.
 */
using System;
using System.Management;
using System.Runtime.InteropServices;
using TelraVo;

namespace BookFramework
{
    public static class Platform
    {
        [DllImport("user32.dll")]
        private static extern int GetSystemMetrics(int nIndex);

        /// <summary>
        /// Fills osvi in place; the struct's dwOSVersionInfoSize must be set before the call, which
        /// GetOSversion does.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GetVersionEx(ref OSVERSIONINFOEX osvi);

        #region Win32 Constant

        // GetSystemMetrics() codes
        private const int SM_SERVERR2 = 89;

        // OSVERSIONINFOEX() ProductType
        private const int VER_NT_WORKSTATION = 0x0000001;
        private const int VER_NT_DOMAIN_CONTROLLER = 0x0000002;
        private const int VER_NT_SERVER = 0x0000003;

        // OSVERSIONINFOEX() SuiteMask
        private const int VER_SUITE_SMALLBUSINESS = 0x00000001;
        private const int VER_SUITE_ENTERPRISE = 0x00000002;
        private const int VER_SUITE_TERMINAL = 0x00000010;
        private const int VER_SUITE_DATACENTER = 0x00000080;
        private const int VER_SUITE_SINGLEUSERTS = 0x00000100;
        private const int VER_SUITE_PERSONAL = 0x00000200;
        private const int VER_SUITE_BLADE = 0x00000400;
        private const int VER_SUITE_STORAGE_SERVER = 0x00002000;
        private const int VER_SUITE_WH_SERVER = 0x00008000;

        // OSVERSIONINFOEX() PlatformId
        private const int VER_PLATFORM_WIN32_WINDOWS = 1;
        private const int VER_PLATFORM_WIN32_NT = 2;

        #endregion
        private static readonly string ReaderExeName;

        static Platform()
        {
            // Read once when the class is first used; the attribute value gets a .dll suffix, so a
            // value of Reader yields Reader.dll.
            ReaderExeName = TelraVo.AssemblyUserDefineAttribute.GetValue("ReaderExeName") + ".dll";
        }

        /// <summary>
        /// Field order and types mirror the Win32 structure because it is passed by reference to
        /// GetVersionEx; the WMI path fills the same fields so both sources share the formatting
        /// code.
        /// </summary>
        private struct OSVERSIONINFOEX
        {
            public int dwOSVersionInfoSize;
            public int dwMajorVersion;
            public int dwMinorVersion;
            public int dwBuildNumber;
            public int dwPlatformId;

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string szCSDVersion;
            public short wServicePackMajor;
            public short wServicePackMinor;
            public short wSuiteMask;
            public byte wProductType;
            public byte wReserved;
        }

        // ------------------------------------------------------------------------
        /// <summary>
        ///     OSバージョン取得
        /// </summary>
        /// <param name="osvi"></param>
        /// <returns></returns>
        // ------------------------------------------------------------------------
        private static bool GetVersionFromWMI(ref OSVERSIONINFOEX osvi)
        {
            try
            {
                using (var searcher = new ManagementClass("Win32_OperatingSystem"))
                using (var instances = searcher.GetInstances())
                {
                    // Only the first instance is read, because the break at the end leaves the
                    // loop after it; with no instances nothing is written and the method still
                    // returns true.
                    foreach (var instance in instances)
                    {
                        var version = new Version((string) instance["Version"]);
                        int buildNumber;
                        // BuildNumber is used when it parses as an int; otherwise the build
                        // component of the Version string is used.
                        if (!int.TryParse(instance["BuildNumber"] as string, out buildNumber))
                        {
                            buildNumber = version.Build;
                        }

                        osvi.dwMajorVersion = version.Major;
                        osvi.dwMinorVersion = version.Minor;
                        osvi.dwBuildNumber = buildNumber;
                        // OSType codes are mapped onto platform ids: 16 and 17 become
                        // VER_PLATFORM_WIN32_WINDOWS, 18 becomes VER_PLATFORM_WIN32_NT, and the
                        // other listed and unlisted codes get fixed numbers; GetOSDisplayString
                        // acts only on the two named ids.
                        switch (Convert.ToUInt16(instance["OSType"]))
                        {
                            case 14:
                            case 15:
                                osvi.dwPlatformId = 0;
                                break;
                            case 16:
                            case 17:
                                osvi.dwPlatformId = VER_PLATFORM_WIN32_WINDOWS;
                                break;
                            case 18:
                                osvi.dwPlatformId = VER_PLATFORM_WIN32_NT;
                                break;
                            case 19:
                                osvi.dwPlatformId = 3;
                                break;
                            case 57:
                                osvi.dwPlatformId = 6;
                                break;
                            default:
                                osvi.dwPlatformId = 4;
                                break;
                        }

                        osvi.szCSDVersion = Convert.ToString(instance["CSDVersion"]);
                        osvi.wServicePackMajor = (short) Convert.ToUInt16(instance["ServicePackMajorVersion"]);
                        osvi.wServicePackMinor = (short) Convert.ToUInt16(instance["ServicePackMinorVersion"]);
                        // The WMI values are converted to unsigned integers and then narrowed to
                        // the struct's short and byte fields.
                        osvi.wSuiteMask = (short) Convert.ToUInt32(instance["OSProductSuite"]);
                        osvi.wProductType = (byte) Convert.ToUInt32(instance["ProductType"]);
                        osvi.wReserved = 0;
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure, including one partway through filling osvi, is logged and reported
                // as false; fields set before the failure stay set.
                Logger.WriteLine(string.Format("Platform.GetVersionEx - Exception Occurred.{0}{1}",
                    Environment.NewLine, ex.ToString()));
                return false;
            }
            return true;
        }
        // -----------------------------------------------------------------------------
        /// <summary> OSバージョンを取得 </summary>
        /// <returns></returns>
        // -----------------------------------------------------------------------------
        public static string GetOSversion(bool old = true)
        {
            var osvi = new OSVERSIONINFOEX();
            // The size field is set before either path; GetVersionEx requires it, while the WMI
            // path does not read it.
            osvi.dwOSVersionInfoSize = Marshal.SizeOf(osvi);

            if (old)
            {
                // A failed GetVersionEx is only logged with the Win32 error code; the string is
                // still built from whatever osvi holds, zeros where unset.
                if (!GetVersionEx(ref osvi))
                    Logger.WriteLine(string.Format(
                        "BookFramework.GetOSversion(old:true) - Failed: GetVersionEx failed(result code:0x{0:X8}).",
                        Marshal.GetLastWin32Error()));
            }
            else
            {
                // The WMI result is ignored here, so a failure likewise leaves zeros in the unset
                // fields of the string.
                GetVersionFromWMI(ref osvi);
            }
            // Writes the platform id as eight hex digits, then major, two-digit minor and
            // four-digit build: platform 2, version 6.1 with build 42 gives 00000002,6.01.0042.
            return string.Format("{0:X8},{1}.{2:00}.{3:0000}",
                osvi.dwPlatformId, osvi.dwMajorVersion, osvi.dwMinorVersion, osvi.dwBuildNumber);
        }

        public static string GetOSDisplayString(bool displayCompany = false, bool displayOSName = true,
            bool displayServicePack = false, bool displayArchitecture = false)
        {
            var dispStr = string.Empty;
            var osvi = new OSVERSIONINFOEX();
            osvi.dwOSVersionInfoSize = Marshal.SizeOf(typeof(OSVERSIONINFOEX));

            // Unlike GetOSversion, this uses only WMI and returns an empty string if reading
            // fails.
            if (!GetVersionFromWMI(ref osvi)) return string.Empty;

            // Only the NT platform gets the optional pieces; the older Windows platform gets a
            // fixed name, and any other platform id returns an empty string.
            if (osvi.dwPlatformId == VER_PLATFORM_WIN32_NT)
            {
                //企業名挿入
                if (displayCompany && osvi.dwMajorVersion > 4)
                    dispStr += "Microsoft ";

                //OS名
                if (displayOSName)
                {
                    // Names are chosen by major and minor version and, where both exist, by
                    // whether wProductType is workstation; a combination not listed here adds no
                    // name, so with displayOSName alone the result can be empty.
                    if (osvi.dwMajorVersion == 10)
                    {
                        if (osvi.dwMinorVersion == 0)
                        {
                            if (osvi.wProductType == VER_NT_WORKSTATION)
                                dispStr += "Windows 10";
                            else
                                dispStr += "Windows Server 2016";
                        }
                    }
                    else if (osvi.dwMajorVersion == 6)
                    {
                        if (osvi.dwMinorVersion == 0)
                        {
                            if (osvi.wProductType == VER_NT_WORKSTATION)
                                dispStr += "Windows Vista";
                            else
                                dispStr += "Windows Server 2008";
                        }
                        else if (osvi.dwMinorVersion == 1)
                        {
                            if (osvi.wProductType == VER_NT_WORKSTATION)
                                dispStr += "Windows 7";
                            else
                                dispStr += "Windows Server 2008 R2";
                        }
                        else if (osvi.dwMinorVersion == 2)
                        {
                            if (osvi.wProductType == VER_NT_WORKSTATION)
                                dispStr += "Windows 8";
                            else
                                dispStr += "Windows Server 2012";
                        }
                        else if (osvi.dwMinorVersion == 3)
                        {
                            if (osvi.wProductType == VER_NT_WORKSTATION)
                                dispStr += "Windows 8.1";
                            else
                                dispStr += "Windows Server 2012 R2";
                        }
                    }
                    else if (osvi.dwMajorVersion == 5)
                    {
                        // For 5.2 the checks run in order and the first match wins: the R2 system
                        // metric, then the storage and home server suite bits, then a workstation
                        // in a 64-bit process.
                        if (osvi.dwMinorVersion == 2)
                        {
                            if (GetSystemMetrics(SM_SERVERR2) != 0)
                                dispStr += "Windows Server 2003 R2";
                            else if ((osvi.wSuiteMask & VER_SUITE_STORAGE_SERVER) > 0)
                                dispStr += "Windows Storage Server 2003";
                            else if ((osvi.wSuiteMask & VER_SUITE_WH_SERVER) > 0)
                                dispStr += "Windows Home Server";
                            else if (osvi.wProductType == VER_NT_WORKSTATION && IntPtr.Size == 8)
                                dispStr += "Windows XP Professional x64 Edition";
                            else
                                dispStr += "Windows Server 2003";
                        }
                        else if (osvi.dwMinorVersion == 1)
                        {
                            dispStr += "Windows XP";
                        }
                        else if (osvi.dwMinorVersion == 0)
                        {
                            dispStr += "Windows 2000";
                        }
                    }
                }

                //SP情報
                if (displayServicePack && !string.IsNullOrEmpty(osvi.szCSDVersion))
                    dispStr += " " + osvi.szCSDVersion;

                //アーキテクチャ情報
                if (displayArchitecture)
                {
                    // IntPtr.Size gives the pointer size of the running process, so this reports
                    // the process's bitness.
                    if (IntPtr.Size == 4)
                        dispStr += ", 32-bit";
                    else
                        dispStr += ", 64-bit";
                }
            }
            else if (osvi.dwPlatformId == VER_PLATFORM_WIN32_WINDOWS)
            {
                // Assigned rather than appended, so the display flags have no effect on this
                // platform.
                dispStr = "Windows 95/98/98SE/Me";
            }

            return dispStr;
        }

        public static string GetReaderExeName()
        {
            return ReaderExeName;
        }

        public static string GetEnvID()
        {
            return GetEnvID(null);
        }

        private static string _envID;
// ReSharper disable once InconsistentNaming
        private static string _envIdVer;
        public static string GetEnvID(string ver)
        {
            // The cached id is reused only when the requested version matches the one it was made
            // for; string.Equals treats two nulls as equal, so repeated GetEnvID() calls hit the
            // cache.
            if (_envID == null || !string.Equals(ver, _envIdVer))
            {
                bool created;
                // A null result has already overwritten the cached id, so the exception below
                // leaves nothing cached and the next call generates again.
                _envID = TelraVo.Platform.GenerateEnvId(ver, out created);
                // The flags and version are recorded only on success; a generated id clears
                // EnvIdChanged, which only SetEnvID sets to true.
                if (_envID != null)
                {
                    NewEnvIdCreated = created;
                    EnvIdChanged = false;
                    _envIdVer = ver;
                }
                if (_envID == null)
                    throw new ApplicationException("BookFramework.Platform.GetEnvID() - Error: _envID==null");
            }
            return _envID;
        }

        public static void RegenerateEnvId()
        {
            // The old id is kept so it can be restored if generation throws; regeneration here
            // always passes a null version.
            var old = _envID;
            try
            {
                _envID = null;
                GetEnvID();
            }
            catch
            {
                // 新規生成に失敗したら前の環境IDに戻す
                _envID = old;
            }
        }

        /// <summary>
        /// EnvIDを設定する
        /// save時は新規EnvIDまたは変更されたEnvIDを保存する
        /// </summary>
        /// <returns></returns>
        public static void SetEnvID(string id, bool save = false)
        {
            if (string.IsNullOrEmpty(id))
                return;

            // The comparison ignores case, so an id differing only in letter case counts as
            // unchanged, although EnvIdChanged is still set below.
            var changed = !string.Equals(_envID, id, StringComparison.InvariantCultureIgnoreCase);

            EnvIdChanged = true;
            var old = _envID;
            _envID = id;
            // A null version makes a later GetEnvID() return this id from the cache, while
            // GetEnvID with any non-null version regenerates and replaces it.
            _envIdVer = null;

            //新しいIDで二重登録させたくない時は save = false でコールする
            if (save && (NewEnvIdCreated || changed))
            {
                // NewEnvIdCreated is captured before being cleared so it can still decide the
                // device registration after saving.
                var bStored = NewEnvIdCreated;
                NewEnvIdCreated = false;
                // GetEnvID() returns the id just assigned, since _envIdVer was set to null above.
                TelraVo.Platform.SaveEnvId(GetEnvID());
                // The previous id is registered only if one existed, it had been newly generated
                // and the id actually changed: after generating a new id A, SetEnvID(B, true)
                // saves B and registers A.
                if (old != null && bStored && changed)
                    ConnectedDeviceManager.GetInstance().RegistConnectedDevice(old);
            }
        }

        public static bool NewEnvIdCreated { get; private set; }
        public static bool EnvIdChanged { get; private set; }

        public static string GetEnvIDFromFile(string fileName)
        {
            // Falls back to the current environment id when the file name yields none.
            return TelraVo.Platform.GetEnvIdFromFileName(fileName) ?? GetEnvID();
        }

        private static string _deviceID;

        public static string GetDeviceID()
        {
            // Computed once from the environment id and then kept; a later change of environment
            // id does not recompute it.
            if (_deviceID == null)
            {
                _deviceID = TelraVo.Platform.GenerateDeviceID(GetEnvID());
                if (_deviceID == null)
                    throw new ApplicationException("BookFramework.Platform.GetDeviceID() - Error: _deviceID==null");
            }
            return _deviceID;
        }
    }
}
