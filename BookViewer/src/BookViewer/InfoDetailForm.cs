using System.Drawing;
using System.IO;
using System.Windows.Forms;
using BookStreaming;

namespace BookViewer
{
	/// <summary>
	/// The detail dialog of a preview (.ebipre) book.
	/// </summary>
	internal partial class InfoDetailForm
	{
		private string bookFilePath;

		/// <summary>
		/// Does nothing when the file is missing. Fills the spine, thumbnail and comment, and one
		/// label and value row per field.
		/// </summary>
		internal void LoadBook(string filePath)
		{
			if (!File.Exists(filePath)) return;
			this.bookFilePath = filePath;
			using (EbipreBookModel book = PrimaryBookFactory.CreatePrimaryInfoBook(filePath))
			{
				this.Text = "Book Info - Detail - " + Path.GetFileName(filePath);
				if (book.Spine != null) this.pictureBoxSpine.Image = new Bitmap(book.Spine);
				if (book.Thumbnail != null) this.pictureBoxThumbnail.Image = new Bitmap(book.Thumbnail);
				this.textBoxComment.Text = book.Comment;
				string[,] rows = {
					{ "ファイル名", Path.GetFileName(filePath) }, { "刊行物名", book.Name }, { "著者名", book.WriterName },
					{ "出版社名", book.PublisherName }, { "書籍ID", book.ID },
					{ "ページ数", book.GetPageCountValue().ToString() }, { "左右開き", book.IsOpenRight ? "右" : "左" } };
				for (int i = 0; i < rows.GetLength(0); i++)
					for (int j = 0; j < 2; j++)
						this.groupBoxInfo.Controls.Add(new TextBox { Location = new Point(14 + 180 * j, 18 + 16 * i), Size = new Size(j == 0 ? 179 : 354, 19), ReadOnly = true, Text = rows[i, j] });
			}
		}
	}
}
