/*
 * Writes a key's raw bytes into an existing book stream at the offset given in its header, then
 * logs a book id built from the key's leading bytes. The same stream is read for the header and
 * then written, so it must be readable, writable and seekable.
 */
using System;
using System.Text;
using System.IO;
using System.IO.Compression;
using BookFramework;
using LordaDor.Exchange;

namespace BookViewer
{
    static class BookKeyWriter
    {
        public static void WriteVersion4Key(Stream stream, IKeyRepresentation key)
        {
            var bw = new BinaryWriter(stream);
            uint p = 0;
            bw.Seek(0, SeekOrigin.Begin);
            byte[] header = new byte[0x14];
            // bw.Seek moved the underlying stream to 0, so these 0x14 bytes are the file's header:
            // the tag is read through cursor p, which then reaches the 32-bit write offset.
            stream.Read(header, 0, header.Length);
            string m = Util.GetString(header, ref p, 0x10);
            if (m != "HVQBOOK4.20" && m != "HVQBOOK4.10" && m != "HVQBOOK4.00" && m != "HVQBOOK5.00")
            {
                throw new InvalidOperationException();
            }
            int pos = (int)Util.ReadUInt32(header, ref p);
            bw.Seek(pos, SeekOrigin.Begin);
            var keyRaw = key.Raw;
            bw.Write(keyRaw, 0, keyRaw.Length);
            bw.Flush();
            Logger.WriteLine(string.Format("BookInfoWriter.WriteVersion4Key wrote({0}): {1} bytes.", GetBookId(keyRaw), keyRaw.Length));
        }

        /// <summary>
        /// Treats the first 0x28 bytes as 20 two-character hex pairs, each giving one ASCII
        /// character; for example '4','1' gives 0x41, so 'A'. Shorter keys and invalid hex return
        /// an empty string.
        /// </summary>
        internal static string GetBookId(byte[] key)
        {
            try
            {
                if (key.Length < 0x28) return string.Empty;
                string bookId = string.Empty;
                byte[] buff = new byte[2];
                for (int c = 0; c < 0x28; c += 2)
                {
                    Array.Copy(key, c, buff, 0, 2);
                    string s = Encoding.ASCII.GetString(buff);
                    buff[0] = Convert.ToByte(s, 0x10);
                    bookId += Encoding.ASCII.GetString(buff, 0, 1);
                }
                return bookId;
            }
            catch (Exception e)
            {
                Logger.WriteLine("BookInfoWriter.GetBookId failed: " + e);
                return string.Empty;
            }
        }
    }
}
