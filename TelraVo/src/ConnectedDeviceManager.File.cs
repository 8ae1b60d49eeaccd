using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace TelraVo
{
    public partial class ConnectedDeviceManager
    {
        /// <summary>
        /// The chf file holds the record count on its first line, then one "pcid\tenvid\tdevice name" line per record,
        /// each line encoded by EncodeConnectedDeviceData. A missing file loads as no device list; an unreadable one
        /// also leaves no list and returns false.
        /// </summary>
        private bool LoadConnectedDeviceDatas(CDMOpenMode mode, object connection)
        {
            var chfFileInfo = GetChfFileInfo();
            if (!chfFileInfo.Exists)
            {
                SetConnectedDeviceDatas(null);
                return true;
            }

            try
            {
                var lines = File.ReadAllLines(chfFileInfo.FullName, Encoding).ToList();
                DecodeConnectedDeviceData(lines);
                var count = int.Parse(lines[0]);
                var deviceDatas = new List<ConnectedDeviceData>(count);
                for (var i = 1; i <= count; i++)
                {
                    var fields = lines[i].Split('\t');
                    deviceDatas.Add(new ConnectedDeviceData(fields[0], fields[1], fields.Length > 2 ? fields[2] : null));
                }

                SetConnectedDeviceDatas(deviceDatas);
                return true;
            }
            catch (Exception ex)
            {
                Logger.WriteLine(string.Format("ConnectedDeviceManager.LoadConnectedDeviceDatas: Exception Occurred.\r\n{0}", ex));
                SetConnectedDeviceDatas(null);
                return false;
            }
        }

        private static void EncodeConnectedDeviceData(List<string> lines)
        {
            for (var i = 0; i < lines.Count; i++)
            {
                lines[i] = Convert.ToBase64String(Encoding.GetBytes(lines[i]));
            }
        }

        private static void DecodeConnectedDeviceData(List<string> lines)
        {
            for (var i = 0; i < lines.Count; i++)
            {
                lines[i] = Encoding.GetString(Convert.FromBase64String(lines[i]));
            }
        }

        private static void WriteToFile(FileInfo file, List<string> lines)
        {
            File.WriteAllLines(file.FullName, lines, Encoding);
        }
    }
}
