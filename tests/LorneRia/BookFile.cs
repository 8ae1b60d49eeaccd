/*
 * Builds container files byte by byte. The constructor writes an INFO block with fixed-offset
 * UTF-16 slots and three int32 numbers. Add appends typed fields and leaves 8-byte placeholders
 * for blobs. Save then appends image blobs to the info stream and patches their placeholders. It
 * computes where the page area will start and patches page placeholders with offsets into it.
 * Finally it writes a 128-byte header, the info block, a key section, an optional TIME section and
 * the page bytes to a new temporary file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Tests
{
    /// <summary>
    /// Writes the .ebix/.ebipre containers of the LorneRia/ZalroTra stand-ins (layout: stubs/LorneRiaNative/EbixEngine.cs).
    /// Add writes the info block's fields: string = str, int = u16, uint = u32, byte = u8, float = f32,
    /// Blob = u32 position + u32 length of bytes placed in the info block (Image) or in the page area (Page).
    /// </summary>
    internal sealed class BookFile
    {
        internal sealed class Blob { internal byte[] Data; internal bool IsPage; }

        internal static Blob Image(params byte[] data) => new Blob { Data = data };
        internal static Blob Page(params byte[] data) => new Blob { Data = data, IsPage = true };

        private readonly MemoryStream info = new MemoryStream();
        private readonly BinaryWriter w;
        /// <summary>
        /// Pairs each placeholder's position in info with its blob, in Add order, so Save can patch
        /// the offsets later.
        /// </summary>
        private readonly List<Tuple<long, Blob>> blobs = new List<Tuple<long, Blob>>();

        /// <summary>infoSize 5364 (BOOK_INFO_EX) or 5396 (BOOK_INFO_PRE); numbers = title id, resolution, volume index.</summary>
        internal BookFile(int infoSize, int[] numbers, params string[] slots)
        {
            w = new BinaryWriter(info);
            w.Write(Encoding.ASCII.GetBytes("INFO"));
            w.Write(0u);
            var block = new byte[infoSize];
            // Byte offsets of the slots: indices 0-14 take strings and 15-17 take the three
            // numbers, so numbers[0] lands at 5352.
            int[] at = { 0, 512, 1024, 1536, 2048, 2560, 3072, 3584, 4096, 4608, 4648, 4696, 4772, 4776, 5288, 5352, 5356, 5360 };
            for (int i = 0; i < slots.Length; i++) Encoding.Unicode.GetBytes(slots[i]).CopyTo(block, at[i]);
            for (int i = 0; i < 3; i++) BitConverter.GetBytes(numbers[i]).CopyTo(block, at[15 + i]);
            w.Write(block);
        }

        internal BookFile Add(params object[] values)
        {
            foreach (var v in values)
            {
                switch (v)
                {
                    // A string is a u16 character count followed by UTF-16 bytes, so "ebix" takes
                    // 2 + 8 bytes.
                    case string s: w.Write((ushort)s.Length); w.Write(Encoding.Unicode.GetBytes(s)); break;
                    // Ints are cut to 16 bits, which holds for the counts and sizes the tests
                    // pass, such as 600 or 800.
                    case int n: w.Write((ushort)n); break;
                    case uint n: w.Write(n); break;
                    case byte n: w.Write(n); break;
                    case float n: w.Write(n); break;
                    // The 8 zero bytes reserve the u32 offset and u32 length that Save writes over
                    // them.
                    case Blob b: blobs.Add(Tuple.Create(info.Position, b)); w.Write(0L); break;
                }
            }
            return this;
        }

        private void Put(long at, params long[] values)
        {
            // Overwrites in place as u32 values, then returns to the end so later writes keep
            // appending.
            info.Position = at;
            foreach (var v in values) w.Write((uint)v);
            info.Seek(0, SeekOrigin.End);
        }

        /// <summary>Writes the file (ebix when the tag is HVQBOOK4.x), its key slot naming the book keyFor, and returns its path.</summary>
        internal string Save(string tag, DateTime? expiry = null, string userId = "", string keyFor = "")
        {
            var pages = new MemoryStream();
            // Images are placed right after the 128-byte header, so an image's file offset is 128
            // plus the current info length. Writing the image grows info, so the next image lands
            // after the previous one; every Add must therefore come before Save.
            foreach (var b in blobs) if (!b.Item2.IsPage) { Put(b.Item1, 128 + info.Length, b.Item2.Data.Length); w.Write(b.Item2.Data); }
            // e is the file offset of the first page: header, info, the 1124-byte key section (a
            // u32 length plus a 1120-byte slot) and, for HVQBOOK4. tags, a 32-byte TIME section.
            long h = info.Length, e = 128 + h + 1124 + (tag.StartsWith("HVQBOOK4.") ? 32 : 0);
            foreach (var b in blobs) if (b.Item2.IsPage) { Put(b.Item1, e + pages.Length, b.Item2.Data.Length); pages.Write(b.Item2.Data, 0, b.Item2.Data.Length); }
            // Patches the INFO size field with h, which also counts the tag and the size field.
            Put(4, h);
            var file = new MemoryStream();
            var f = new BinaryWriter(file);
            f.Write(Encoding.ASCII.GetBytes(tag.PadRight(16, '\0')));
            // Points at the key slot bytes, just past the key section's length field at 128 + h.
            f.Write((uint)(128 + h + 4));
            f.Write(new byte[80]);
            f.Write(128u);
            f.Write(new byte[24]);
            f.Write(info.ToArray());
            var slot = new byte[1120];
            // The slot starts with 40 hex digits of the key name padded to 20 ASCII bytes, then
            // the expiry as yyyyMMddHHmmss. A null expiry adds nothing, and the user id starts at
            // byte 64.
            Encoding.ASCII.GetBytes(BitConverter.ToString(Encoding.ASCII.GetBytes(keyFor.PadRight(20, '\0'))).Replace("-", "") + expiry?.ToString("yyyyMMddHHmmss")).CopyTo(slot, 0);
            Encoding.ASCII.GetBytes(userId).CopyTo(slot, 64);
            f.Write(1124u);
            f.Write(slot);
            // e passes the end of the key section only for HVQBOOK4. tags, so this one test
            // decides both the TIME section and the extension.
            if (e > 128 + h + 1124)
            {
                f.Write(Encoding.ASCII.GetBytes("TIME"));
                f.Write(32u);
                f.Write(new byte[24]);
            }
            f.Write(pages.ToArray());
            var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + (e > 128 + h + 1124 ? ".ebix" : ".ebipre"));
            File.WriteAllBytes(path, file.ToArray());
            return path;
        }
    }
}
