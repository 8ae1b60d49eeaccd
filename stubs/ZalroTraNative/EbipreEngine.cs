// STAND-IN for the native half of ZalroTra (the C++/CLI "ebipre" preview-book engine): CEbookBookJallelixPre with
// BOOK_INFO_PRE, EbipreModuleInitializer and EbipreModule's native functions. The real format is not rebuilt: this
// plain engine reads a plain container of its own, described below byte by byte, so that a book file can be written by
// hand. Nothing is decoded or decrypted; images are stored as plain image bytes.
//
// .ebipre container. Integers little-endian. "str" = u16 n, then n UTF-16LE chars. Positions are absolute from the start.
//   File header (128 bytes): the same as the .ebix header (stubs/LorneRiaNative/EbixEngine.cs):
//     0    16  version tag, ASCII, NUL-padded: "HVQBOOK5.00" (a tag not starting "HVQBOOK5." is refused)
//     16    4  position of the 1120-byte key slot (BookKeyWriter writes the key there): A + H + 4
//     20   80  zero
//     100   4  A: position of the info block (128)
//     104  24  zero (116..123: flags as in .ebix; not read here)
//   Info block at A, H bytes
//     +0    4  "INFO"
//     +4    4  H
//     +8 5396  BOOK_INFO_PRE: the 5364 bytes of .ebix's BOOK_INFO_EX (string slots, then int32 title id at 5352,
//              resolution at 5356, volume index at 5360), then 32 zero bytes
//     then, in this order:
//       str ID, str comment, str format extension, u16 page count
//       u16 font count, per font: str file name, str font ID, str font size ID, str URL, int32 index, str font book ID
//       u16 page-size count, per entry: str font ID, str font size ID, str size key ("width,height,scale"), int32 index
//       u16 image count, per image: u16 ImageType, u32 position, u32 length
//       the bytes of the images
//   Key block at A + H: +0 u32 1124, +4 the 1120-byte key slot (as in .ebix: +40 expiry, 14 ASCII digits
//     yyyyMMddHHmmss, zero bytes = no key). Nothing follows.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using BookContainerStandIn;

namespace ZalroTra
{
	[StructLayout(LayoutKind.Sequential, Size = 1120)]
	internal struct CEbookBookJallelixPre
	{
		internal IntPtr engine; // GCHandle of the EbipreEngine

		[StructLayout(LayoutKind.Sequential, Size = 5396)]
		internal unsafe struct BOOK_INFO_PRE
		{
			internal fixed char name[256], nameK[256], seriesName[256], seriesNameK[256], writerName[256], writerNameK[256];
			internal fixed char publisherName[256], publisherNameK[256], bookClassId[256], bookDate[20], isbn[24], cCode[38];
			internal fixed char direction[2], titleWithoutVolumeLabel[256], volumeLabel[32];
			internal int title_id, resolution, volume_index;
		}
	}

	internal static unsafe class EbipreModuleInitializer
	{
		internal const string Version = "ebipre engine stand-in 1.0";

		/// <summary>Sets up the module: its version string in native memory, for GetLibraryVersion.</summary>
		internal static object Initialize()
		{
			EbipreModule.version = (char*)Marshal.StringToHGlobalUni(Version);
			return Version;
		}
	}

	internal sealed class EbipreEngine : ContainerFile
	{
		internal string Version, Id, Comment, FormatExtension;
		internal ushort PageCount;
		internal byte[] Info;
		internal List<Tuple<string, string, string, string, int, string>> Fonts = new List<Tuple<string, string, string, string, int, string>>();
		private readonly Dictionary<string, int> pageSizes = new Dictionary<string, int>();
		private readonly Dictionary<int, long[]> images = new Dictionary<int, long[]>();

		internal EbipreEngine(string path) : base(path)
		{
			try
			{
				Version = Encoding.ASCII.GetString(Read(0, 16)).TrimEnd('\0');
				long a = At(100), h = At(a + 4);
				keyOffset = At(16);
				if (!Version.StartsWith("HVQBOOK5.") || Encoding.ASCII.GetString(Read(a, 4)) != "INFO" || keyOffset + 1120 > FileLength)
				{
					throw new EbipreExtractException("not an ebipre container");
				}
				var r = new BinaryReader(new MemoryStream(Read(a + 8, h - 8)));
				Info = Bytes(r, 5396);
				Id = Str(r);
				Comment = Str(r);
				FormatExtension = Str(r);
				PageCount = r.ReadUInt16();
				for (int n = r.ReadUInt16(); n > 0; n--)
				{
					string fileName = Str(r), fontId = Str(r), sizeId = Str(r), url = Str(r);
					int index = r.ReadInt32();
					Fonts.Add(Tuple.Create(fileName, fontId, sizeId, url, index, Str(r)));
				}
				for (int n = r.ReadUInt16(); n > 0; n--)
				{
					pageSizes[Str(r) + "\n" + Str(r) + "\n" + Str(r)] = r.ReadInt32();
				}
				for (int n = r.ReadUInt16(); n > 0; n--)
				{
					images[r.ReadUInt16()] = new long[] { r.ReadUInt32(), r.ReadUInt32() };
				}
			}
			catch (Exception e)
			{
				Detach();
				throw e as EbipreExtractException ?? new EbipreExtractException("broken ebipre container", e);
			}
		}

		protected override Exception Refuse(string message, bool hasKey) => new EbipreExtractException(message);

		/// <summary>The page-size index stored for the font, its size and the "width,height,scale" key; -1 when none.</summary>
		internal int PageSizeIndex(string fontId, string fontSizeId, string key)
		{
			return pageSizes.TryGetValue(fontId + "\n" + fontSizeId + "\n" + key, out var index) ? index : -1;
		}

		/// <summary>The image of that type as a stream over native memory it owns; null when the book has none.</summary>
		internal UnmanagedMemoryStream Image(int imageType)
		{
			return images.TryGetValue(imageType, out var image) ? new NativeStream(Read(image[0], image[1])) : null;
		}

		private sealed unsafe class NativeStream : UnmanagedMemoryStream
		{
			private IntPtr buffer;

			internal NativeStream(byte[] content)
			{
				buffer = Marshal.AllocHGlobal(Math.Max(content.Length, 1));
				Marshal.Copy(content, 0, buffer, content.Length);
				Initialize((byte*)buffer, content.Length, content.Length, FileAccess.Read);
			}

			protected override void Dispose(bool disposing)
			{
				base.Dispose(disposing);
				if (buffer != IntPtr.Zero) Marshal.FreeHGlobal(buffer);
				buffer = IntPtr.Zero;
			}

			~NativeStream() => Dispose(false);
		}
	}

	internal static unsafe class EbipreModule
	{
		internal static char* version;

		internal static CEbookBookJallelixPre* Open(string path)
		{
			var engine = new EbipreEngine(path);
			var h = (CEbookBookJallelixPre*)Marshal.AllocHGlobal(sizeof(CEbookBookJallelixPre));
			h->engine = GCHandle.ToIntPtr(GCHandle.Alloc(engine));
			return h;
		}

		internal static EbipreEngine Engine(CEbookBookJallelixPre* h) => (EbipreEngine)GCHandle.FromIntPtr(h->engine).Target;

		internal static CEbookBookJallelixPre.BOOK_INFO_PRE* CopyInfo(CEbookBookJallelixPre* h)
		{
			var info = Engine(h).Info;
			var p = Marshal.AllocHGlobal(info.Length);
			Marshal.Copy(info, 0, p, info.Length);
			return (CEbookBookJallelixPre.BOOK_INFO_PRE*)p;
		}

		/// <summary>Destroys the engine's handle.</summary>
		internal static void DestroyBook(CEbookBookJallelixPre* h) => GCHandle.FromIntPtr(h->engine).Free();

		/// <summary>Detaches the book from its file.</summary>
		internal static void DetachBook(CEbookBookJallelixPre* h) => Engine(h).Detach();

		internal static void delete(void* p, uint size)
		{
			if (p != null) Marshal.FreeHGlobal((IntPtr)p);
		}

		internal static char* GetLibraryVersion() => version;
	}
}
