/*
 * Shows a dialog listing a book's fonts, each with a status and a download URL, and lets the user
 * copy the list to the clipboard or save it as a CSV file. LoadList reads the fonts from an
 * info-only book, formats each as a comma-separated row into a ListBox, hands that box to
 * SetUrlListBox and then calls LoadUrlFile. LoadUrlFile fills the labels and title and turns each
 * row into a ListView item. Both export buttons build their text from the ListView, not from the
 * ListBox.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Text;
using System.Windows.Forms;
using System.Collections;

using BookStreaming;

namespace BookViewer
{
    /// <summary>
    /// urlListBox is not created in InitializeComponent. SetUrlListBox must be called before
    /// LoadUrlFile, because ShowItemInfo reads its items.
    /// </summary>
    internal class UrlListDialog : Form
    {
        #region Fields
        private string bookFilePath;
        private System.Windows.Forms.ListBox urlListBox;
        private System.ComponentModel.IContainer components; // 必要なデザイナ変数です。
        private Button btnClose;
        private ListView listViewURL;
        private ColumnHeader Font;
        private ColumnHeader Status;
        private Label lbBookId;
        private Label lbFilename;
        private ColumnHeader DownloadURL;
        private Button btnCbCopy;
        private Button btnCsvOut;
        private SaveFileDialog saveFileDialog;
        #endregion

        #region UrlListBox

        public ListBox GetUrlListBox()
        {
            return urlListBox;
        }

        public void SetUrlListBox(ListBox listBox)
        {
            this.urlListBox = listBox;
        }
        #endregion

        #region Constructor & Destructor

        public UrlListDialog()
        {
            //
            // Windows フォーム デザイナ サポートに必要です。
            //
            this.InitializeComponent();
        }

        public void LoadUrlFile(string filename)
        {
            // A missing file closes the dialog without filling anything; LoadList reaches here
            // with an empty box in that case.
            if (!File.Exists(filename)) { this.Close(); return; }
            bookFilePath = filename;
            ShowItemInfo();
        }

        /// <summary>
        /// Lists the fonts of the book, opened as its own type, as "font,status,url" rows; the
        /// status is OK once the font file is present.
        /// </summary>
        public void LoadList(string filename)
        {
            var listBox = new ListBox();
            // The book is disposed when the loop ends; status is OK only when the font file exists
            // at its FilePath, otherwise NG.
            if (File.Exists(filename))
                using (var book = LordaDor.Factory.GetFactory(filename).CreateInstanceInfoOnly(filename))
                    foreach (var font in book.FontData)
                        listBox.Items.Add(font.FontFileName + "," + (File.Exists(font.FilePath) ? "OK" : "NG") + "," + font.URL);
            SetUrlListBox(listBox);
            LoadUrlFile(filename);
        }

        #endregion

        #region Methods

        private void ShowItemInfo()
        {
            // A second info-only book is created here only for the ID and name shown in the labels
            // and title.
            var info = LordaDor.Factory.GetFactory(bookFilePath).CreateInstanceInfoOnly(bookFilePath);
            lbBookId.Text = "BookID : " + info.ID;
            lbFilename.Text = "FileName : " + Path.GetFileName(bookFilePath);
            this.Text = "Ebix URL List : " + info.Name;

            for (int i = 0; i < GetUrlListBox().Items.Count; i++)
            {
                string[] row = GetUrlListBox().Items[i].ToString().Split(',');
                // Rows with fewer than three fields are padded with empty strings, e.g. "A.ttf,OK"
                // becomes ["A.ttf", "OK", ""]; rows with more fields keep only their first three
                // in the list view.
                if (row.Length < 3)
                {
                    string[] padded = new String[] { "", "", "" };
                    for (int j = 0; j < row.Length; j++) padded[j] = row[j];
                    row = padded;
                }
                // Only an exact "OK" counts as present; anything else is drawn in red.
                InsertListView(row, (row[1] == "OK"));
            }
        }

        public void ClearItems()
        {
            listViewURL.Items.Clear();
        }

        private void InsertListView(IList < string> row, bool statusFlag)
        {
            var item = new ListViewItem(row[0]);
            item.SubItems.Add(row[1]);
            item.SubItems.Add(row[2]);

            if (!statusFlag)
            {
                item.ForeColor = Color.Red;
            }

            listViewURL.Items.Add(item);
        }

        #endregion

        #region Event handler

        private void btnCopy_Click(object sender, EventArgs e)
        {
            string text = createExportString();
            // An empty list gives an empty string, so nothing is copied and no message is shown.
            if (text.Length == 0) { return; }
            Clipboard.SetDataObject(text);
            MessageBox.Show("クリップボードにコピーしました。", "コピー完了");
        }

        private void btnCsvOut_Click(object sender, EventArgs e)
        {
            var csv = createExportString();
            if (csv.Length == 0) { return; }
            if (saveFileDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                // The CSV is written in Shift_JIS, and an existing file at the chosen path is
                // overwritten.
                File.WriteAllText(saveFileDialog.FileName, csv, Encoding.GetEncoding("shift_jis"));
                MessageBox.Show("CSVファイルを出力しました。", "出力完了");
            }
        }

        private string createExportString()
        {
            // Header row from the three column captions; it is discarded when the list is empty,
            // so an empty list exports nothing at all.
            var exportString = listViewURL.Columns[0].Text + "," + listViewURL.Columns[1].Text + "," + listViewURL.Columns[2].Text + Environment.NewLine;
            if (listViewURL.Items.Count == 0) { return string.Empty; }
            foreach (ListViewItem item in listViewURL.Items)
            {
                for (int i = 0; i < item.SubItems.Count; i++)
                {
                    exportString += item.SubItems[i].Text.Trim();
                    exportString += ",";
                }
                // TrimEnd removes every trailing comma, not just the last separator, so trailing
                // empty fields vanish: an item with A.ttf, OK and an empty URL is written as
                // "A.ttf,OK".
                exportString = exportString.TrimEnd(',');
                exportString += Environment.NewLine;
            }

            return exportString;
        }
        #endregion

        #region TemporaryName by VS2017

        /// <summary>
        /// 使用されているリソースに後処理を実行します。
        /// </summary>
        /// <param name="disposing">マネージ リソースを破棄する場合は true を指定し、その他の場合は false を指定します。</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows フォーム デザイナで生成されたコード

        /// <summary>
        /// デザイナ サポートに必要なメソッドです。このメソッドの内容を
        /// コード エディタで変更しないでください。
        /// </summary>
        private void InitializeComponent()
        {
            this.btnClose = new System.Windows.Forms.Button();
            this.listViewURL = new System.Windows.Forms.ListView();
            this.Font = new System.Windows.Forms.ColumnHeader();
            this.Status = new System.Windows.Forms.ColumnHeader();
            this.DownloadURL = new System.Windows.Forms.ColumnHeader();
            this.lbBookId = new System.Windows.Forms.Label();
            this.lbFilename = new System.Windows.Forms.Label();
            this.btnCbCopy = new System.Windows.Forms.Button();
            this.btnCsvOut = new System.Windows.Forms.Button();
            this.saveFileDialog = new System.Windows.Forms.SaveFileDialog();
            this.SuspendLayout();
            // 
            // btnClose
            // 
            this.btnClose.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.btnClose.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.btnClose.Location = new System.Drawing.Point(580, 249);
            this.btnClose.Name = "btnClose";
            this.btnClose.Size = new System.Drawing.Size(75, 23);
            this.btnClose.TabIndex = 0;
            this.btnClose.Text = "Close";
            this.btnClose.UseVisualStyleBackColor = true;
            // 
            // listViewURL
            // 
            this.listViewURL.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
            | System.Windows.Forms.AnchorStyles.Left)
            | System.Windows.Forms.AnchorStyles.Right)));
            this.listViewURL.CausesValidation = false;
            this.listViewURL.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.Font,
            this.Status,
            this.DownloadURL});
            this.listViewURL.GridLines = true;
            this.listViewURL.HeaderStyle = System.Windows.Forms.ColumnHeaderStyle.Nonclickable;
            this.listViewURL.LabelEdit = true;
            this.listViewURL.Location = new System.Drawing.Point(12, 24);
            this.listViewURL.Name = "listViewURL";
            this.listViewURL.ShowGroups = false;
            this.listViewURL.Size = new System.Drawing.Size(643, 219);
            this.listViewURL.TabIndex = 1;
            this.listViewURL.UseCompatibleStateImageBehavior = false;
            this.listViewURL.View = System.Windows.Forms.View.Details;
            // 
            // Font
            // 
            this.Font.Text = "FONT";
            this.Font.Width = 43;
            // 
            // Status
            // 
            this.Status.Text = "Status";
            this.Status.TextAlign = System.Windows.Forms.HorizontalAlignment.Center;
            this.Status.Width = 80;
            // 
            // DownloadURL
            // 
            this.DownloadURL.Text = "Ebix Download URL";
            this.DownloadURL.Width = 499;
            // 
            // lbBookId
            // 
            this.lbBookId.AutoSize = true;
            this.lbBookId.Location = new System.Drawing.Point(12, 9);
            this.lbBookId.Name = "lbBookId";
            this.lbBookId.Size = new System.Drawing.Size(35, 12);
            this.lbBookId.TabIndex = 2;
            this.lbBookId.Text = "label1";
            // 
            // lbFilename
            // 
            this.lbFilename.AutoSize = true;
            this.lbFilename.Location = new System.Drawing.Point(224, 9);
            this.lbFilename.Name = "lbFilename";
            this.lbFilename.Size = new System.Drawing.Size(35, 12);
            this.lbFilename.TabIndex = 3;
            this.lbFilename.Text = "label2";
            // 
            // btnCbCopy
            // 
            this.btnCbCopy.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.btnCbCopy.Location = new System.Drawing.Point(143, 249);
            this.btnCbCopy.Name = "btnCbCopy";
            this.btnCbCopy.Size = new System.Drawing.Size(116, 23);
            this.btnCbCopy.TabIndex = 4;
            this.btnCbCopy.Text = "クリップボードへコピー";
            this.btnCbCopy.UseVisualStyleBackColor = true;
            this.btnCbCopy.Click += new System.EventHandler(this.btnCopy_Click);
            // 
            // btnCsvOut
            // 
            this.btnCsvOut.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.btnCsvOut.Location = new System.Drawing.Point(12, 249);
            this.btnCsvOut.Name = "btnCsvOut";
            this.btnCsvOut.Size = new System.Drawing.Size(127, 23);
            this.btnCsvOut.TabIndex = 5;
            this.btnCsvOut.Text = "CSVファイル出力";
            this.btnCsvOut.UseVisualStyleBackColor = true;
            this.btnCsvOut.Click += new System.EventHandler(this.btnCsvOut_Click);
            // 
            // saveFileDialog
            // 
            this.saveFileDialog.DefaultExt = "csv";
            this.saveFileDialog.Filter = "CSVファイル|*.csv|すべてのファイル|*.*";
            this.saveFileDialog.Title = "CSVファイルの出力";
            // 
            // UrlListDialog
            // 
            this.AcceptButton = this.btnClose;
            this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            this.ClientSize = new System.Drawing.Size(667, 284);
            this.Controls.Add(this.btnCsvOut);
            this.Controls.Add(this.btnCbCopy);
            this.Controls.Add(this.lbFilename);
            this.Controls.Add(this.lbBookId);
            this.Controls.Add(this.listViewURL);
            this.Controls.Add(this.btnClose);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.SizableToolWindow;
            this.Name = "InfoDetailUrlList";
            this.ShowIcon = false;
            this.Text = "Ebipre-Ebix URL List";
            this.ResumeLayout(false);
            this.PerformLayout();

        }
        #endregion

        #endregion
    }
}
