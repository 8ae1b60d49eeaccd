/*
 * Holds one log record's category, file path, type, value and encoding as strings, and its three
 * file times as boxed values.
 */
using System;

namespace TelraVo
{
    internal class LogObject
    {
        public string Category { get; set; }

        public string FilePath { get; set; }

        public string Type { get; set; }

        public string Value { get; set; }

        public string Encoding { get; set; }

        public ValueType CreationTime { get; set; }

        public ValueType LastWriteTime { get; set; }

        public ValueType LastAccessTime { get; set; }
    }
}
