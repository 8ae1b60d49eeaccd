using System;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace LorneRia
{
	/// <summary>
	/// One body page of an ebix book: where its image lies in the file and how it is shown. Holds no WPF-typed field
	/// (Size and Rect are WindowsBase types), so the class loads where WPF does not.
	/// </summary>
	public class EbixPage
	{
		private readonly EbixBook book;

		internal EbixPage(EbixBook book, int page, EbixPageRecord record)
		{
			this.book = book;
			Page = page;
			Position = record.position;
			Length = record.length;
			Size = new Size(record.width, record.height);
			EffectiveBounds = new Rect(record.x, record.y, record.boundsWidth, record.boundsHeight);
			PagePresentNumber = record.number;
			Element = record.element;
			XmlNo = record.xmlNo;
			NodeNo = record.nodeNo;
			CharNo = record.charNo;
		}

		public int Page { get; }
		public uint Position { get; }
		public uint Length { get; }
		public Size Size { get; }
		public Rect EffectiveBounds { get; }
		public ushort PagePresentNumber { get; }
		public ushort Element { get; }
		public uint XmlNo { get; }
		public uint NodeNo { get; }
		public uint CharNo { get; }

		/// <summary>
		/// Decodes this page's image for its pixel size, format and palette.
		/// </summary>
		public bool GetDecodedPictureProperty(out Size size, out PixelFormat format, out BitmapPalette palette)
		{
			using (var image = book.Extract(Page))
			{
				return GetDecodedPictureProperty(image, out size, out format, out palette);
			}
		}

		/// <summary>
		/// False when the image cannot be decoded. The stream is left at its start.
		/// </summary>
		public static bool GetDecodedPictureProperty(UnmanagedMemoryStream img, out Size size, out PixelFormat format, out BitmapPalette palette)
		{
			size = Size.Empty;
			format = default(PixelFormat);
			palette = null;
			try
			{
				img.Position = 0;
				var frame = BitmapDecoder.Create(img, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad).Frames[0];
				size = new Size(frame.PixelWidth, frame.PixelHeight);
				format = frame.Format;
				palette = frame.Palette;
				return true;
			}
			catch (Exception e) when (e is NotSupportedException || e is IOException || e is FileFormatException || e is ArgumentException)
			{
				return false;
			}
			finally
			{
				img.Position = 0;
			}
		}
	}
}
