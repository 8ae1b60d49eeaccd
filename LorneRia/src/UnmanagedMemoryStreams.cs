using System;
using System.IO;
using System.Runtime.InteropServices;

namespace LorneRia
{
	/// <summary>
	/// A stream over a native buffer that it owns and frees when disposed.
	/// </summary>
	public class ReadOnlyUnmanagedMemoryStream : UnmanagedMemoryStream
	{
		private IntPtr buffer;

		protected unsafe ReadOnlyUnmanagedMemoryStream(long length, long capacity, FileAccess access, byte[] content = null)
		{
			buffer = Marshal.AllocHGlobal((IntPtr)Math.Max(capacity, 1L));
			if (content != null) Marshal.Copy(content, 0, buffer, content.Length);
			Initialize((byte*)buffer, length, capacity, access);
		}

		internal ReadOnlyUnmanagedMemoryStream(byte[] content) : this(content.Length, content.Length, FileAccess.Read, content)
		{
		}

		protected override void Dispose(bool disposing)
		{
			base.Dispose(disposing);
			if (buffer != IntPtr.Zero)
			{
				Marshal.FreeHGlobal(buffer);
				buffer = IntPtr.Zero;
			}
		}

		~ReadOnlyUnmanagedMemoryStream()
		{
			Dispose(false);
		}
	}

	/// <summary>
	/// A writable stream of the given length over a new native buffer of the given capacity.
	/// </summary>
	public class ReadWriteUnmanagedMemoryStream : ReadOnlyUnmanagedMemoryStream
	{
		public ReadWriteUnmanagedMemoryStream(long length, long capacity) : base(length, capacity, FileAccess.ReadWrite)
		{
		}
	}
}
