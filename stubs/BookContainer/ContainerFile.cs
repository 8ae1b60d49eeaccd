// Shared by the two book-engine stand-ins (stubs/LorneRiaNative, stubs/ZalroTraNative) and the renderer stand-in
// (stubs/XmdfRenderer), compiled into each: reading the plain container file whose layout each engine documents at its
// top, and the key rule they share. Nothing of a real engine.
using System;
using System.Globalization;
using System.IO;
using System.Text;

namespace BookContainerStandIn
{
	internal abstract class ContainerFile
	{
		private FileStream file;
		protected long keyOffset;

		protected ContainerFile(string path)
		{
			file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
		}

		/// <summary>The part's own exception for a file, or a range of it, that cannot be read.</summary>
		protected abstract Exception Refuse(string message, bool hasKey);

		protected long FileLength => file.Length;

		protected static byte[] Bytes(BinaryReader r, int n)
		{
			var b = r.ReadBytes(n);
			return b.Length == n ? b : throw new EndOfStreamException();
		}

		protected static string Str(BinaryReader r) => Encoding.Unicode.GetString(Bytes(r, r.ReadUInt16() * 2));

		protected long At(long position) => BitConverter.ToUInt32(Read(position, 4), 0);

		/// <summary>Reads from the file; a range past its end (truncated, or not yet downloaded) is refused.</summary>
		internal byte[] Read(long position, long length, bool hasKey = false)
		{
			lock (this)
			{
				if (file == null || position < 0 || length < 0 || position + length > file.Length)
				{
					throw Refuse("range " + position + "+" + length + " is not in the file", hasKey);
				}
				var buffer = new byte[length];
				file.Position = position;
				for (int done = 0, n; done < length; done += n)
				{
					if ((n = file.Read(buffer, done, (int)length - done)) == 0) throw Refuse("file shrank", hasKey);
				}
				return buffer;
			}
		}

		/// <summary>The key slot is read from the file each time, so a key written while the book is open counts.</summary>
		protected byte[] Key() => Read(keyOffset, 1120);

		internal DateTime ExpireTime => Expiry(Key());

		private static DateTime Expiry(byte[] key) => DateTime.TryParseExact(Encoding.ASCII.GetString(key, 40, 14), "yyyyMMddHHmmss",
			CultureInfo.InvariantCulture, DateTimeStyles.None, out var expire) ? expire : default(DateTime);

		/// <summary>
		/// The key rule of the book engines: pages and text are served only under a key for this book that has not expired.
		/// The slot's first 40 bytes are the book id as hex pairs, one character a pair (NUL padding ends it); a key for
		/// another book, or with no id, counts as no key.
		/// </summary>
		internal void CheckKey(string bookId)
		{
			var key = Key();
			var expire = Expiry(key);
			var id = new StringBuilder();
			try
			{
				for (int c = 0; c < 40; c += 2) id.Append((char)Convert.ToByte(Encoding.ASCII.GetString(key, c, 2), 16));
			}
			catch (FormatException)
			{
				id.Clear();
			}
			if (expire == default(DateTime) || id.ToString().TrimEnd('\0') != bookId) throw Refuse("no key for book " + bookId, false);
			if (expire <= DateTime.Now) throw Refuse("key expired at " + expire, true);
		}

		internal void Detach()
		{
			lock (this)
			{
				file?.Dispose();
				file = null;
			}
		}
	}
}
