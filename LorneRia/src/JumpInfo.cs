using BookFramework;

namespace LorneRia
{
	/// <summary>
	/// A link rectangle on a page and the page it jumps to.
	/// </summary>
	public class JumpInfo
	{
		internal unsafe JumpInfo(EBOOK_BOOK_JUMP* jump)
		{
			Top = jump->top;
			Left = jump->left;
			Bottom = jump->bottom;
			Right = jump->right;
			PageNumber = jump->page;
		}

		public ushort Top { get; }
		public ushort Left { get; }
		public ushort Bottom { get; }
		public ushort Right { get; }
		public ushort PageNumber { get; }
	}

	internal sealed class EbixChapter : IChapter
	{
		internal EbixChapter(string name, uint page, ulong offset)
		{
			Name = name;
			Page = page;
			OffsetVal = offset;
		}

		public string Name { get; }
		public uint Page { get; }
		public ulong OffsetVal { get; }
	}
}
