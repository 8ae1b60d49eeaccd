/*
 * Shows a read-only detail dialog for one book file. The constructor builds a table that maps each
 * row label to a getter, then calls InitializeComponent, which creates the fixed controls.
 * LoadBookInfo opens the book and reads everything it shows while the book is still open: the
 * library version, the title, the spine and thumbnail images, the comment and one row of boxes for
 * each getter. It also stores the file path, and the list button later hands that path to
 * UrlListDialog. Row boxes are sized by hand from the screen DPI, while the designer controls rely
 * on AutoScaleMode.Dpi.
 */
using BookFramework;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using BookStreaming;
using System.Globalization;

namespace BookViewer
{
    internal partial class BookInfoDialog : Form
    {
        private string bookId;
        /// <summary>
        /// Set by LoadBookInfo only after the file check passes, before the book is opened, so it
        /// stays set even if opening the book throws.
        /// </summary>
        private string bookFilePath;
        /// <summary>
        /// Disposed by Dispose only when it is non-null.
        /// </summary>
        private IContainer components;
        private PictureBox spinePictureBox;
        private PictureBox thumbnailPictureBox;
        private TextBox commentTextBox;
        private GroupBox spineGroupBox;
        private GroupBox infoGroupBox;
        private GroupBox thumbnailGroupBox;
        private Button closeButton;
        private Button listButton;
        private Label libVersionLabel;

        /// <summary>
        /// Each row label maps to the getter of its value. Rows are laid out in the order this
        /// dictionary enumerates.
        /// </summary>
        public BookInfoDialog()
        {
            // "書籍ID" is also read directly in LoadBookInfo. With zero pages the page row shows 0.
            // Otherwise it shows the last page's PagePresentNumber rather than PageCount.
            this.fieldGetters = new Dictionary<string, Func<EbixBookModel, string>>
            {
                {
                    "ファイル名",
                    delegate (EbixBookModel book)
                    {
                        // Shows only the name part of the path, with directories dropped. The
                        // format row further down shows the extension with its leading dot.
                        return Path.GetFileName(book.FilePath);
                    }
                },
                {
                    "刊行物名",
                    (EbixBookModel book) => book.Name
                },
                {
                    "刊行物名カナ",
                    (EbixBookModel book) => book.NameK
                },
                {
                    "シリーズ名",
                    (EbixBookModel book) => book.SeriesName
                },
                {
                    "シリーズ名カナ",
                    (EbixBookModel book) => book.SeriesNameK
                },
                {
                    "著者名",
                    (EbixBookModel book) => book.WriterName
                },
                {
                    "著者名カナ",
                    (EbixBookModel book) => book.WriterNameK
                },
                {
                    "出版社名",
                    (EbixBookModel book) => book.PublisherName
                },
                {
                    "出版社名カナ",
                    (EbixBookModel book) => book.PublisherNameK
                },
                {
                    "分類コード",
                    (EbixBookModel book) => book.BookClassID
                },
                {
                    "表示用巻数",
                    (EbixBookModel book) => book.VolumeLabel
                },
                {
                    "ソート用巻数",
                    (EbixBookModel book) => book.VolumeIndex.ToString(CultureInfo.InvariantCulture)
                },
                {
                    "データフォーマット",
                    (EbixBookModel book) => Path.GetExtension(book.FilePath)
                },
                {
                    "リフロー",
                    (EbixBookModel book) => string.Empty
                },
                {
                    "書籍ID",
                    (EbixBookModel book) => book.ID
                },
                {
                    "ページ数",
                    (EbixBookModel book) => (book.PageCount == 0) ? book.PageCount.ToString(CultureInfo.InvariantCulture) : book.GetPage(book.PageCount - 1).PagePresentNumber.ToString(CultureInfo.InvariantCulture)
                },
                {
                    "左右開き",
                    (EbixBookModel book) => (!book.IsOpenRight) ? "左" : "右"
                }
            };
            // Runs after the table is built. LoadBookInfo needs both the table and the
            // infoGroupBox created here.
            this.InitializeComponent();
        }

        /// <summary>
        /// Does nothing when the file is missing. Each call appends one label box and one value box
        /// per field to infoGroupBox.
        /// </summary>
        internal void LoadBookInfo(string filePath)
        {
            // File.Exists also returns false for a null or empty path, so the dialog then keeps
            // its designer title and empty panels.
            if (!File.Exists(filePath))
            {
                return;
            }
            this.bookFilePath = filePath;
            // The book is disposed when this block ends, so every value, image and row text is
            // read inside it.
            using (EbixBookModel book = SecondaryBookFactory.CreateSecondaryInfoBook(filePath))
            {
                // For "jallelix" the version comes from the book itself. For other formats an XmdfBook
                // is opened and disposed just to read the static library version.
                if (book.FormatExtention != "jallelix")
                {
                    using (XmdfBook xmdfBook = new XmdfBook(filePath))
                    {
                        // The prefix names the library, so the label shows which library read the
                        // book.
                        this.libVersionLabel.Text = "SharpLibrary Version : " + XmdfBook.GetLibraryVersion();
                    }
                }
                else
                {
                    this.libVersionLabel.Text = "LorneRia Version : " + book.GetLibraryVersion();
                }
                // Uses only the file name part of the book's path, so the title stays short.
                this.Text = string.Format("Book Info - Detail - {0}", Path.GetFileName(book.FilePath));
                float scale;
                // The Graphics object is needed only to read DpiX and is disposed at once.
                using (Graphics graphics = this.CreateGraphics())
                {
                    // DPI scale factor relative to 96. At 144 dpi it is 1.5.
                    scale = (float)(graphics.DpiX / 96.0);
                }
                try
                {
                    // Any failure here is swallowed, so a bad spine image does not stop the rest
                    // of the dialog from loading.
                    if (this.spinePictureBox.Image != null)
                    {
                        // Disposes the image from an earlier call before a new one is assigned, so
                        // repeated calls don't hold on to old bitmaps.
                        this.spinePictureBox.Image.Dispose();
                    }
                    // With no spine image, the box keeps its current size.
                    if (book.Spine != null)
                    {
                        // Copied into a new Bitmap, so the image outlives the book, which is
                        // disposed when the using block ends.
                        this.spinePictureBox.Image = new Bitmap(book.Spine);
                        // The box takes the image's pixel size times the scale. A 40×300 image at
                        // 1.5 gives 60×450.
                        this.spinePictureBox.Size = new SizeF(this.spinePictureBox.Image.Size.Width * scale, this.spinePictureBox.Image.Size.Height * scale).ToSize();
                    }
                }
                catch (Exception)
                {
                }
                // Uses its own try block, so a thumbnail failure and a spine failure don't affect
                // each other.
                try
                {
                    if (this.thumbnailPictureBox.Image != null)
                    {
                        this.thumbnailPictureBox.Image.Dispose();
                    }
                    if (book.Thumbnail != null)
                    {
                        this.thumbnailPictureBox.Image = new Bitmap(book.Thumbnail);
                        // SizeF.ToSize truncates. A 100×129 image at scale 1.5 gives 150×193.5,
                        // which becomes 150×193.
                        this.thumbnailPictureBox.Size = new SizeF(this.thumbnailPictureBox.Image.Size.Width * scale, this.thumbnailPictureBox.Image.Size.Height * scale).ToSize();
                    }
                }
                catch (Exception)
                {
                }
                // The comment box is multiline with a vertical scroll bar, so long comments stay
                // readable inside the fixed 507×149 area.
                this.commentTextBox.Text = book.Comment;
                // Read through the same getter as the "書籍ID" row, so the stored ID matches what is
                // shown.
                this.bookId = this.fieldGetters["書籍ID"](book);
                // Boxes are collected here and added to the group box in two batches once every
                // row is built.
                List<Control> labelBoxes = new List<Control>();
                List<Control> valueBoxes = new List<Control>();
                int row = 0;
                // There are 17 entries, so the last row has index 16 and sits at y = (18 + 256) ×
                // scale = 274 × scale. That is inside the 411-high information box at 96 dpi.
                foreach (KeyValuePair<string, Func<EbixBookModel, string>> field in this.fieldGetters)
                {
                    // Labels sit at x=14 and values at x=194. Rows are 16 units apart starting at
                    // y=18, all times the scale, so the third row is at y=50×scale.
                    TextBox labelBox = new TextBox
                    {
                        Location = Point.Round(new PointF(14f * scale, (18 + 16 * row) * scale)),
                        Size = new SizeF(179f * scale, 19f * scale).ToSize(),
                        ReadOnly = true,
                        Text = field.Key
                    };
                    // The value box starts one unit past the label's right edge (14 + 179 = 193,
                    // so 194). Its width of 354 ends at 548, inside the group box's 566 width.
                    TextBox valueBox = new TextBox
                    {
                        Location = Point.Round(new PointF(194f * scale, (18 + 16 * row) * scale)),
                        Size = new SizeF(354f * scale, 19f * scale).ToSize(),
                        ReadOnly = true,
                        Text = field.Value(book)
                    };
                    labelBoxes.Add(labelBox);
                    valueBoxes.Add(valueBox);
                    row++;
                }
                // All labels are added first, then all values.
                this.infoGroupBox.Controls.AddRange(labelBoxes.ToArray());
                this.infoGroupBox.Controls.AddRange(valueBoxes.ToArray());
            }
        }

        /// <summary>
        /// Uses the path stored by LoadBookInfo. It stays null if that method was never called or
        /// the file was missing.
        /// </summary>
        private void OnListButtonClick(object sender, EventArgs e)
        {
            // The list dialog opens modally and is disposed as soon as it closes.
            using (UrlListDialog listDialog = new UrlListDialog())
            {
                listDialog.LoadList(this.bookFilePath);
                listDialog.ShowDialog();
            }
        }

        /// <summary>
        /// Wired to the form's Shown event in InitializeComponent, so it runs once the dialog first
        /// appears.
        /// </summary>
        private void OnShown(object sender, EventArgs e)
        {
            // Focuses the control only if one named "btnMemo" exists. Otherwise nothing happens.
            Control memoButton = base.Controls["btnMemo"];
            // The Controls indexer looks up a Name only among the form's direct children, so
            // controls inside the group boxes are never found here.
            if (memoButton != null)
            {
                memoButton.Focus();
            }
        }

        protected override void Dispose(bool disposing)
        {
            // Only the container is released here; the base Dispose runs on every call and
            // disposes the form's child controls.
            if (disposing && this.components != null)
            {
                this.components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Laid out in 96-dpi units and rescaled by AutoScaleMode.Dpi. The rows built in
        /// LoadBookInfo are scaled by hand instead.
        /// </summary>
        private void InitializeComponent()
        {
            this.spinePictureBox = new PictureBox();
            this.thumbnailPictureBox = new PictureBox();
            this.commentTextBox = new TextBox();
            this.spineGroupBox = new GroupBox();
            this.infoGroupBox = new GroupBox();
            this.thumbnailGroupBox = new GroupBox();
            this.closeButton = new Button();
            this.listButton = new Button();
            this.libVersionLabel = new Label();
            ((ISupportInitialize)this.spinePictureBox).BeginInit();
            ((ISupportInitialize)this.thumbnailPictureBox).BeginInit();
            this.spineGroupBox.SuspendLayout();
            this.thumbnailGroupBox.SuspendLayout();
            base.SuspendLayout();
            this.spinePictureBox.Location = new Point(6, 18);
            this.spinePictureBox.Name = "spinePictureBox1";
            this.spinePictureBox.Size = new Size(51, 373);
            this.spinePictureBox.SizeMode = PictureBoxSizeMode.StretchImage;
            this.spinePictureBox.TabIndex = 58;
            this.spinePictureBox.TabStop = false;
            this.thumbnailPictureBox.Location = new Point(6, 18);
            this.thumbnailPictureBox.Name = "thumbnailPictureBox";
            this.thumbnailPictureBox.Size = new Size(100, 129);
            this.thumbnailPictureBox.SizeMode = PictureBoxSizeMode.StretchImage;
            this.thumbnailPictureBox.TabIndex = 60;
            this.thumbnailPictureBox.TabStop = false;
            this.commentTextBox.Location = new Point(125, 18);
            this.commentTextBox.Multiline = true;
            this.commentTextBox.Name = "commentTextBox1";
            this.commentTextBox.ReadOnly = true;
            this.commentTextBox.ScrollBars = ScrollBars.Vertical;
            this.commentTextBox.Size = new Size(507, 149);
            this.commentTextBox.TabIndex = 36;
            this.spineGroupBox.Controls.Add(this.spinePictureBox);
            this.spineGroupBox.ForeColor = Color.Black;
            this.spineGroupBox.Location = new Point(7, 7);
            this.spineGroupBox.Name = "groupBox1";
            this.spineGroupBox.Size = new Size(66, 411);
            this.spineGroupBox.TabIndex = 31;
            this.spineGroupBox.TabStop = false;
            this.spineGroupBox.Text = "Back";
            this.infoGroupBox.ForeColor = Color.Black;
            this.infoGroupBox.Location = new Point(79, 7);
            this.infoGroupBox.Name = "groupBox2";
            this.infoGroupBox.Size = new Size(566, 411);
            this.infoGroupBox.TabIndex = 31;
            this.infoGroupBox.TabStop = false;
            this.infoGroupBox.Text = "Infomation";
            this.thumbnailGroupBox.Controls.Add(this.thumbnailPictureBox);
            this.thumbnailGroupBox.Controls.Add(this.commentTextBox);
            this.thumbnailGroupBox.ForeColor = Color.Black;
            this.thumbnailGroupBox.Location = new Point(7, 430);
            this.thumbnailGroupBox.Name = "groupBox3";
            this.thumbnailGroupBox.Size = new Size(638, 173);
            this.thumbnailGroupBox.TabIndex = 31;
            this.thumbnailGroupBox.TabStop = false;
            this.thumbnailGroupBox.Text = "Thumbnail/Description";
            this.closeButton.DialogResult = DialogResult.Cancel;
            this.closeButton.Location = new Point(556, 610);
            this.closeButton.Name = "btnClose";
            this.closeButton.Size = new Size(89, 27);
            this.closeButton.TabIndex = 32;
            this.closeButton.Text = "Close";
            this.closeButton.UseVisualStyleBackColor = true;
            this.listButton.Location = new Point(357, 610);
            this.listButton.Name = "btnList";
            this.listButton.Size = new Size(89, 27);
            this.listButton.TabIndex = 34;
            this.listButton.Text = "一覧画面";
            this.listButton.UseVisualStyleBackColor = true;
            this.listButton.Click += new EventHandler(this.OnListButtonClick);
            this.libVersionLabel.AutoSize = true;
            this.libVersionLabel.Location = new Point(11, 617);
            this.libVersionLabel.Name = "textLibVersion";
            this.libVersionLabel.Size = new Size(59, 12);
            this.libVersionLabel.TabIndex = 35;
            this.libVersionLabel.Text = "LibVersion";
            base.AutoScaleDimensions = new SizeF(96f, 96f);
            base.AutoScaleMode = AutoScaleMode.Dpi;
            this.BackColor = Color.Gainsboro;
            base.CancelButton = this.closeButton;
            base.ClientSize = new Size(659, 644);
            base.Controls.Add(this.libVersionLabel);
            base.Controls.Add(this.listButton);
            base.Controls.Add(this.closeButton);
            base.Controls.Add(this.thumbnailGroupBox);
            base.Controls.Add(this.infoGroupBox);
            base.Controls.Add(this.spineGroupBox);
            base.FormBorderStyle = FormBorderStyle.FixedToolWindow;
            base.Name = "InfoDetailDialogX";
            base.Padding = new Padding(4);
            base.ShowInTaskbar = false;
            base.StartPosition = FormStartPosition.CenterParent;
            this.Text = "Book Info - Detail";
            base.Shown += new EventHandler(this.OnShown);
            ((ISupportInitialize)this.spinePictureBox).EndInit();
            ((ISupportInitialize)this.thumbnailPictureBox).EndInit();
            this.spineGroupBox.ResumeLayout(false);
            this.spineGroupBox.PerformLayout();
            this.thumbnailGroupBox.ResumeLayout(false);
            this.thumbnailGroupBox.PerformLayout();
            base.ResumeLayout(false);
            base.PerformLayout();
        }
    }
}
