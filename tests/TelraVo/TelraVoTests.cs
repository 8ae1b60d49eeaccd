/*
 * Tests the TelraVo helpers inside a temporary application-data folder. They cover the logger's
 * line output and its JSON file snapshots, the connected-device list stored as base64 lines, an
 * assembly attribute lookup and exception serialization. The static constructor moves the
 * application-data folder under the temp path before any test runs. The device tests then write
 * the list file into it directly through WriteChf.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.Serialization.Formatters.Binary;
using System.Text;
using System.Text.RegularExpressions;
using TelraVo;
using Xunit;

namespace Tests.TelraVoTests
{
    public class TelraVoTests
    {
        // Mono takes the application-data folder from XDG_CONFIG_HOME: point it at a temporary folder.
        static TelraVoTests()
        {
            var appData = Path.Combine(Path.GetTempPath(), "telravo-tests-" + Guid.NewGuid().ToString("N"));
            // Redirect only when the folder is not already under the temp path.
            if (!AppData.StartsWith(Path.GetTempPath()))
            {
                Directory.CreateDirectory(appData);
                Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", appData);
            }

            // Checked again after redirecting, so tests that write and delete files never run
            // against a folder outside the temp path.
            if (!AppData.StartsWith(Path.GetTempPath()))
            {
                throw new InvalidOperationException("application-data folder is not a temporary one");
            }
        }

        private static string AppData => Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);

        /// <summary>
        /// Creates the system folder under application data if missing and returns its full path,
        /// where the device list file lives.
        /// </summary>
        private static string UidfFolder => Directory.CreateDirectory(Path.Combine(AppData, Platform.SystemFolder)).FullName;

        private static void WriteChf(params string[] lines)
        {
            // Each line is stored as base64 of its UTF-8 bytes. In the tests the first line holds
            // the entry count, and each other line holds a pc id, an env id and a name separated
            // by tabs.
            File.WriteAllLines(Path.Combine(UidfFolder, "chf"), lines.Select(x => Convert.ToBase64String(Encoding.UTF8.GetBytes(x))));
        }

        [Fact]
        public void LoggerWritesLinesAndFileSnapshots()
        {
            var log = new List<string>();
            // Captures log lines in a list; the finally block resets the logger to null so later
            // tests do not write into this list.
            Logger.SetLogger(log.Add);
            var file = Path.Combine(AppData, "snapshot.txt");
            File.WriteAllText(file, new string('a', 1000));
            try
            {
                Logger.WriteLine("one");
                Logger.WriteLineIf(false, "two");
                Logger.WriteAllBytes("cat", file, Encoding.UTF8);
                Logger.WriteAllBytes("books\\\"new\"", Path.Combine(AppData, "missing.txt"), Encoding.UTF8);
            }
            finally
            {
                Logger.SetLogger(null);
            }

            Assert.Contains("one", log);
            Assert.DoesNotContain("two", log);
            // A snapshot line is one JSON object whose Value is base64 of raw deflate data; it is
            // inflated here back to the 1000 characters.
            var json = log.Single(x => x.Contains("snapshot.txt"));
            Assert.StartsWith("{", json);
            Assert.EndsWith("}", json);
            Assert.Contains("\"Type\":\"Deflate\"", json);
            var value = Convert.FromBase64String(Regex.Match(json, "\"Value\":\"([^\"]*)\"").Groups[1].Value);
            using (var inflate = new StreamReader(new DeflateStream(new MemoryStream(value), CompressionMode.Decompress)))
            {
                Assert.Equal(new string('a', 1000), inflate.ReadToEnd());
            }

            // The category's backslash and quotes appear JSON-escaped, and a missing file still
            // logs the JSON followed by " trace failed".
            Assert.Contains(log, x => x.StartsWith("{\"Category\":\"books\\\\\\\"new\\\"\",") && x.Contains("missing.txt\",") && x.Contains("} trace failed"));
        }

        [Fact]
        public void SnapshotStaysRawWhenDeflateIsNotSmaller()
        {
            var log = new List<string>();
            Logger.SetLogger(log.Add);
            var file = Path.Combine(AppData, "tiny.txt");
            File.WriteAllText(file, "x");
            Logger.WriteAllBytes("cat", file, Encoding.UTF8);
            Logger.SetLogger(null);
            // A one-byte file does not shrink under deflate, so it is logged raw, with the
            // octet-stream type and the base64 of that byte.
            Assert.Contains(log, x => x.Contains("tiny.txt") && x.Contains("\"Type\":\"application/octet-stream\",\"Value\":\"eA==\""));
        }

        [Fact]
        public void DeviceListLoadsAndDeleteKeepsTheSpecialDevice()
        {
            // Three entries, two of them with pc ids that differ only in case.
            WriteChf("3", "PC-A\t02-AAA\tTablet (2)", "pc-b\t01-BBB\tOld", "PC-B\t02-CCC\tDesk");
            var manager = ConnectedDeviceManager.GetInstance(true);
            Assert.True(manager.Open());
            Assert.Equal(new[] { "02-AAA", "01-BBB", "02-CCC" }, manager.GetEnvIds());
            // The pc id lookup ignores case and returns the first match: pc-b's 01-BBB, not PC-B's
            // 02-CCC.
            Assert.Equal("01-BBB", manager.GetEnvIdFromPcId("Pc-B"));
            Assert.Equal("02-AAA", manager.GetLatestEnvId(out var name));
            // The name comes back without its trailing " (2)".
            Assert.Equal("Tablet", name);
            // The number picks a list entry by position: index 2 is 02-CCC.
            manager.SetEnvId("/books/a.book", 2);
            Assert.Equal("02-CCC", manager.GetEnvId("/books/a.book"));

            manager.RegistConnectedDevice("02-ZZZ");
            // Delete empties the list, yet a freshly opened manager still lists the device
            // registered just before it.
            manager.Delete();
            Assert.Empty(manager.GetEnvIds());
            var next = ConnectedDeviceManager.GetInstance(true);
            Assert.True(next.Open());
            Assert.Equal(new[] { "02-ZZZ" }, next.GetEnvIds());
            Assert.Equal("02-ZZZ", next.GetEnvIdFromPcId("00000000-0000-0000-0000-000000000000"));
        }

        [Fact]
        public void DeviceListErrorPaths()
        {
            var manager = ConnectedDeviceManager.GetInstance(true);
            WriteChf("1", "PC-A\t01-AAA\tOld (1)");
            Assert.True(manager.Open());
            // With only an 01- entry, the latest lookup yields null and sets name to null.
            Assert.Null(manager.GetLatestEnvId(out var name));
            Assert.Null(name);

            File.WriteAllText(Path.Combine(UidfFolder, "chf"), "not base64 !");
            // A file that is not base64 makes Open fail and leaves the list empty, while a missing
            // file opens as an empty list.
            Assert.False(manager.Open());
            Assert.Empty(manager.GetEnvIds());

            File.Delete(Path.Combine(UidfFolder, "chf"));
            Assert.True(manager.Open());
            Assert.Empty(manager.GetEnvIds());
        }

        [Fact]
        public void ReaderAttributesComeFromNormevio()
        {
            Assert.Equal("normevio", AssemblyUserDefineAttribute.GetValue("ReaderExeName"));
            // An unknown attribute name gives null rather than throwing.
            Assert.Null(AssemblyUserDefineAttribute.GetValue("NoSuchName"));
        }

        [Fact]
        public void SystemFileExceptionKeepsErrorCodeThroughSerialization()
        {
            var formatter = new BinaryFormatter();
            using var stream = new MemoryStream();
            // ErrorCode survives only if the exception writes it into the serialized data and
            // reads it back in its deserialization constructor.
            formatter.Serialize(stream, new SystemFileException(102, "Failed(102)"));
            stream.Position = 0;
            Assert.Equal(102, ((SystemFileException)formatter.Deserialize(stream)).ErrorCode);
        }
    }
}
