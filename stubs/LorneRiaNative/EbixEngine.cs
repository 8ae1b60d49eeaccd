// STAND-IN for the native half of LorneRia (the C++/CLI "ebix"/HVQBOOK engine): CEbookBookJA with BOOK_INFO_EX,
// EBOOK_BOOK_JUMP, JumpTable, EbixModuleInitializer and EbixModule's native functions. The real book format is not
// rebuilt: this plain engine reads a plain container of its own, described below byte by byte, so that a book file can
// be written by hand. Nothing is decoded or decrypted; images are stored as plain image bytes (PNG, JPEG, BMP...).
//
// .ebix container. Integers little-endian. "str" = u16 n, then n UTF-16LE chars. "jumps" = u16 n, then n 10-byte entries
// (u16 top, left, bottom, right, target page). Every position is absolute from the start of the file.
//   File header (128 bytes)
//     0    16  version tag, ASCII, NUL-padded: "HVQBOOK4.00", "HVQBOOK4.10" or "HVQBOOK4.20" (a tag not starting
//              "HVQBOOK4." is refused)
//     16    4  position of the 1120-byte key slot (BookKeyWriter writes the key there): A + H + 4
//     20   80  zero
//     100   4  A: position of the info block (128)
//     104  12  zero
//     116   7  1 when the image table holds an image of ImageType (byte - 116), else 0: 116 Thumbnail, 117 Spine,
//              118 Cover, 119 Link (Afterward), 120 Colophon (WholeBook), 121 Addendum, 122 BodyPage
//     123   1  1 when pages carry link jumps, else 0 (bytes 116..123 are read by XmdfBook.ReadHeaderFlags, not here)
//     124   4  zero
//   Info block at A, H bytes
//     +0    4  "INFO"
//     +4    4  H
//     +8 5364  BOOK_INFO_EX: UTF-16LE strings, each NUL-terminated inside its slot (slot offset/bytes): Name 0/512,
//              NameK 512/512, SeriesName 1024/512, SeriesNameK 1536/512, WriterName 2048/512, WriterNameK 2560/512,
//              PublisherName 3072/512, PublisherNameK 3584/512, BookClassID 4096/512, BookDate 4608/40, ISBN 4648/48,
//              CCode 4696/76, open direction 4772/4 ("R" opens to the right), TitleWithoutVolumeLabel 4776/512,
//              VolumeLabel 5288/64; then int32 TitleId at 5352, int32 Resolution at 5356, int32 VolumeIndex at 5360
//     then, in this order:
//       str ID, str comment, str format extension
//       u8 additional block valid (2 = the additional pages form a navi document), u8 starts at a centerfold (1 = yes)
//       f32 jump scale (EbixBook.AdjustScale: page-image pixels per jump unit, usually 1)
//       u16 page count, per page: u32 position, u32 length, u16 width, u16 height, u16 effective bounds x, y, width,
//           height, u16 displayed number, u16 element, u32 xml no, u32 node no, u32 char no, jumps
//       u16 chapter count, per chapter: u32 page index, u32 offset, str name
//       u16 additional page count, per entry: u8 format (AddImageType), u32 position, u32 length, jumps
//       u16 image count, per image: u16 ImageType, u32 position, u32 length, jumps
//       u16 episode parameter count, per entry: u16 EpisodeParamType, str value
//       the bytes of the images and additional pages (their positions point here)
//   Key block at A + H
//     +0    4  1124 (length of the key block)
//     +4 1120  key slot: +0 the book id as 20 pairs of ASCII hex digits, one character a pair ("4A50" is "JP"), NUL
//              pairs ("00") padding it; +40 expiry as 14 ASCII digits yyyyMMddHHmmss (local time; zero bytes = no key),
//              +54 10 zero, +64 user id, ASCII, NUL-padded, 64 bytes, +128 zero
//   Timer block at T = A + H + 1124
//     +0 "TIME", +4 u32 32 (its length), +8 20 zero bytes, +28 u32 C (length of the reserved block that follows; 0)
//   Page images at E = T + 32 + C: back to back in page order, page 0 at E, the last page ending at the end of the file.
//     (StreamingBook's chain from offset 100 - A, A+4, A+H, T+4, T+28 - ends exactly at E.)
// The header part [0, E) must be whole to open; page bytes are read when extracted. Body and additional pages are served
// only while the key slot holds this book's id and an expiry in the future (ContainerFile.CheckKey); else
// JallelixExtractException, HasKey = an expired key for this book is present (another book's key counts as none).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using BookContainerStandIn;
using BookFramework;

namespace LorneRia
{
	[StructLayout(LayoutKind.Sequential, Size = 916)]
	internal struct CEbookBookJA
	{
		internal IntPtr engine; // GCHandle of the EbixEngine

		[StructLayout(LayoutKind.Sequential, Size = 5364)]
		internal struct BOOK_INFO_EX { }
	}

	[StructLayout(LayoutKind.Sequential, Pack = 2)]
	internal struct EBOOK_BOOK_JUMP
	{
		internal ushort top, left, bottom, right, page;
	}

	/// <summary>A jump table: entry count, byte length, entries.</summary>
	[StructLayout(LayoutKind.Explicit)]
	internal unsafe struct JumpTable
	{
		[FieldOffset(0)] internal int count;
		[FieldOffset(4)] internal int length;
		[FieldOffset(8)] internal byte* data;
	}

	internal static unsafe class EbixModuleInitializer
	{
		internal const string Version = "HVQBOOK engine stand-in 1.0";

		/// <summary>Sets up the module: its version string in native memory, for GetLibraryVersion.</summary>
		internal static object Initialize()
		{
			EbixModule.version = (char*)Marshal.StringToHGlobalUni(Version);
			return Version;
		}
	}

	internal unsafe struct EbixPageRecord
	{
		internal uint position, length, xmlNo, nodeNo, charNo;
		internal ushort width, height, x, y, boundsWidth, boundsHeight, number, element;
		internal JumpTable* jumps;
	}

	internal unsafe struct EbixEntry
	{
		internal byte format;
		internal uint position, length;
		internal JumpTable* jumps;
	}

	internal sealed unsafe class EbixEngine : ContainerFile
	{
		internal string Version, Id, Comment, FormatExtension;
		internal byte AddendumValid;
		internal sbyte Centerfold;
		internal float JumpScale;
		internal EbixPageRecord[] Pages;
		internal List<Tuple<uint, uint, string>> Chapters = new List<Tuple<uint, uint, string>>();
		internal EbixEntry[] Adds;
		internal Dictionary<int, EbixEntry> Images = new Dictionary<int, EbixEntry>();
		internal Dictionary<EpisodeParamType, string> Episodes = new Dictionary<EpisodeParamType, string>();
		private readonly List<IntPtr> blocks = new List<IntPtr>();
		private byte[] info;
		internal readonly JumpTable* NoJumps;

		internal EbixEngine(string path) : base(path)
		{
			NoJumps = (JumpTable*)Alloc(sizeof(JumpTable));
			*NoJumps = default(JumpTable);
			try
			{
				Version = Encoding.ASCII.GetString(Read(0, 16)).TrimEnd('\0');
				long a = At(100), h = At(a + 4), t = a + h + At(a + h), end = t + At(t + 4) + At(t + 28);
				keyOffset = At(16);
				if (!Version.StartsWith("HVQBOOK4.") || Encoding.ASCII.GetString(Read(a, 4)) != "INFO" || keyOffset + 1120 > end)
				{
					throw new JallelixExtractException("not an ebix container");
				}
				var head = Read(0, end);
				var r = new BinaryReader(new MemoryStream(head, (int)a + 8, (int)h - 8));
				info = Bytes(r, 5364);
				Id = Str(r);
				Comment = Str(r);
				FormatExtension = Str(r);
				AddendumValid = r.ReadByte();
				Centerfold = r.ReadSByte();
				JumpScale = r.ReadSingle();
				Pages = new EbixPageRecord[r.ReadUInt16()];
				for (int i = 0; i < Pages.Length; i++)
				{
					Pages[i] = new EbixPageRecord { position = r.ReadUInt32(), length = r.ReadUInt32(), width = r.ReadUInt16(), height = r.ReadUInt16(),
						x = r.ReadUInt16(), y = r.ReadUInt16(), boundsWidth = r.ReadUInt16(), boundsHeight = r.ReadUInt16(), number = r.ReadUInt16(),
						element = r.ReadUInt16(), xmlNo = r.ReadUInt32(), nodeNo = r.ReadUInt32(), charNo = r.ReadUInt32(), jumps = Jumps(r) };
				}
				for (int n = r.ReadUInt16(); n > 0; n--)
				{
					Chapters.Add(Tuple.Create(r.ReadUInt32(), r.ReadUInt32(), Str(r)));
				}
				Adds = new EbixEntry[r.ReadUInt16()];
				for (int i = 0; i < Adds.Length; i++)
				{
					Adds[i] = new EbixEntry { format = r.ReadByte(), position = r.ReadUInt32(), length = r.ReadUInt32(), jumps = Jumps(r) };
				}
				for (int n = r.ReadUInt16(); n > 0; n--)
				{
					Images[r.ReadUInt16()] = new EbixEntry { position = r.ReadUInt32(), length = r.ReadUInt32(), jumps = Jumps(r) };
				}
				for (int n = r.ReadUInt16(); n > 0; n--)
				{
					Episodes[(EpisodeParamType)r.ReadUInt16()] = Str(r);
				}
			}
			catch (Exception e)
			{
				Free();
				Detach();
				throw e as JallelixExtractException ?? new JallelixExtractException("broken ebix container", false, e);
			}
		}

		private IntPtr Alloc(int size)
		{
			var p = Marshal.AllocHGlobal(size);
			blocks.Add(p);
			return p;
		}

		private JumpTable* Jumps(BinaryReader r)
		{
			int n = r.ReadUInt16();
			var bytes = Bytes(r, n * sizeof(EBOOK_BOOK_JUMP));
			var table = (JumpTable*)Alloc(sizeof(JumpTable) + bytes.Length);
			table->count = n;
			table->length = bytes.Length;
			table->data = (byte*)(table + 1);
			Marshal.Copy(bytes, 0, (IntPtr)table->data, bytes.Length);
			return table;
		}

		protected override Exception Refuse(string message, bool hasKey) => new JallelixExtractException(message, hasKey);

		internal CEbookBookJA.BOOK_INFO_EX* CopyInfo()
		{
			var p = Marshal.AllocHGlobal(info.Length);
			Marshal.Copy(info, 0, p, info.Length);
			return (CEbookBookJA.BOOK_INFO_EX*)p;
		}

		internal string UserId => Encoding.ASCII.GetString(Key(), 64, 64).Split('\0')[0];

		/// <summary>Body and additional pages need this book's key, not expired.</summary>
		internal byte[] ReadLicensed(uint position, uint length)
		{
			CheckKey(Id);
			return Read(position, length, true);
		}

		internal void Free()
		{
			blocks.ForEach(Marshal.FreeHGlobal);
			blocks.Clear();
		}
	}

	internal static unsafe partial class EbixModule
	{
		internal static char* version;

		private static readonly byte[] VersionBytes = Encoding.ASCII.GetBytes(EbixModuleInitializer.Version);

		internal static CEbookBookJA* Open(string path)
		{
			var engine = new EbixEngine(path);
			var h = (CEbookBookJA*)Marshal.AllocHGlobal(sizeof(CEbookBookJA));
			h->engine = GCHandle.ToIntPtr(GCHandle.Alloc(engine));
			return h;
		}

		internal static EbixEngine Engine(CEbookBookJA* h) => (EbixEngine)GCHandle.FromIntPtr(h->engine).Target;

		/// <summary>Destroys the engine: frees its tables and handle.</summary>
		internal static void DestroyBook(CEbookBookJA* h)
		{
			var handle = GCHandle.FromIntPtr(h->engine);
			((EbixEngine)handle.Target).Free();
			handle.Free();
		}

		/// <summary>Detaches the book from its file.</summary>
		internal static void DetachBook(CEbookBookJA* h) => Engine(h).Detach();

		internal static void delete(void* p, uint size)
		{
			if (p != null) Marshal.FreeHGlobal((IntPtr)p);
		}

		internal static sbyte GetStartsAtCenterfold(CEbookBookJA* h) => Engine(h).Centerfold;

		internal static char* GetLibraryVersion() => version;

		internal static JumpTable* GetPageJumps(CEbookBookJA* h, int page) => Engine(h).Pages[page].jumps;

		internal static JumpTable* GetAddJumps(CEbookBookJA* h, int index) => Engine(h).Adds[index].jumps;

		internal static int GetPageJumpCount(CEbookBookJA* h, int page) => Engine(h).Pages[page].jumps->count;

		internal static int GetAddPageFormat(CEbookBookJA* h, int index) => Engine(h).Adds[index].format;

		internal static JumpTable* ImageJumps(CEbookBookJA* h, int imageType) =>
			Engine(h).Images.TryGetValue(imageType, out var image) ? image.jumps : Engine(h).NoJumps;

		/// <summary>
		/// Seed handshake: only a caller holding this engine's version string (as magic) gets a seed. The seed is the
		/// source XOR the version bytes, followed by the FNV-1a hash of the source.
		/// </summary>
		internal static bool CreateSeed(byte[] magic, byte[] source, out byte[] seed)
		{
			seed = null;
			if (magic == null || source == null || !magic.SequenceEqual(VersionBytes)) return false;
			seed = new byte[source.Length + 4];
			for (int i = 0; i < source.Length; i++) seed[i] = (byte)(source[i] ^ VersionBytes[i % VersionBytes.Length]);
			BitConverter.GetBytes(Hash(source)).CopyTo(seed, source.Length);
			return true;
		}

		/// <summary>A seed passes when its source reads "ebij...Cate" and matches the hash.</summary>
		internal static bool InspectSeed(byte[] seed)
		{
			if (seed == null || seed.Length < 12) return false;
			var source = new byte[seed.Length - 4];
			for (int i = 0; i < source.Length; i++) source[i] = (byte)(seed[i] ^ VersionBytes[i % VersionBytes.Length]);
			var text = Encoding.ASCII.GetString(source);
			return text.StartsWith("ebij") && text.EndsWith("Cate") && BitConverter.ToUInt32(seed, source.Length) == Hash(source);
		}

		private static uint Hash(byte[] bytes) => bytes.Aggregate(2166136261u, (h, b) => (h ^ b) * 16777619u);
	}
}
