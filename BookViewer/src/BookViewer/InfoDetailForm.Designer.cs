using System;
using System.Drawing;
using System.Windows.Forms;

namespace BookViewer
{
	internal partial class InfoDetailForm : Form
	{
		private System.ComponentModel.IContainer components;
		private System.Windows.Forms.PictureBox pictureBoxSpine;
		private System.Windows.Forms.PictureBox pictureBoxThumbnail;
		private System.Windows.Forms.TextBox textBoxComment;
		private GroupBox groupBoxBack;
		private GroupBox groupBoxInfo;
		private GroupBox groupBoxThumbnail;
		private Button btnClose;
		private Button btnList;


		internal InfoDetailForm()
		{
			InitializeComponent();
		}
		private void btnList_Click(object sender, EventArgs e)
		{
			using (var listDialog = new UrlListDialog())
			{
				listDialog.LoadList(this.bookFilePath);
				listDialog.ShowDialog();
			}
		}

		private void InfoDetailDialog_Shown(object sender, EventArgs e)
		{
			Controls["btnMemo"]?.Focus();
		}

		/// <summary>
		/// 使用中のリソースをすべてクリーンアップします。
		/// </summary>
		/// <param name="disposing">マネージ リソースが破棄される場合 true、破棄されない場合は false です。</param>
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
			pictureBoxSpine = new System.Windows.Forms.PictureBox();
			pictureBoxThumbnail = new System.Windows.Forms.PictureBox();
			textBoxComment = new System.Windows.Forms.TextBox();
			groupBoxBack = new System.Windows.Forms.GroupBox();
			groupBoxInfo = new System.Windows.Forms.GroupBox();
			groupBoxThumbnail = new System.Windows.Forms.GroupBox();
			btnClose = new System.Windows.Forms.Button();
			btnList = new System.Windows.Forms.Button();
			((System.ComponentModel.ISupportInitialize)(this.pictureBoxSpine)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.pictureBoxThumbnail)).BeginInit();
			this.groupBoxBack.SuspendLayout();
			this.groupBoxThumbnail.SuspendLayout();
			this.SuspendLayout();
			// 
			// spinePictureBox1
			// 
			this.pictureBoxSpine.Location = new System.Drawing.Point(6, 18);
			this.pictureBoxSpine.Name = "spinePictureBox1";
			this.pictureBoxSpine.Size = new System.Drawing.Size(51, 373);
			this.pictureBoxSpine.SizeMode = System.Windows.Forms.PictureBoxSizeMode.AutoSize;
			this.pictureBoxSpine.TabIndex = 58;
			this.pictureBoxSpine.TabStop = false;
			// 
			// thumbnailPictureBox
			// 
			this.pictureBoxThumbnail.Location = new System.Drawing.Point(6, 18);
			this.pictureBoxThumbnail.Name = "thumbnailPictureBox";
			this.pictureBoxThumbnail.Size = new System.Drawing.Size(100, 129);
			this.pictureBoxThumbnail.SizeMode = System.Windows.Forms.PictureBoxSizeMode.AutoSize;
			this.pictureBoxThumbnail.TabIndex = 60;
			this.pictureBoxThumbnail.TabStop = false;
			// 
			// commentTextBox1
			// 
			this.textBoxComment.Location = new System.Drawing.Point(125, 18);
			this.textBoxComment.Multiline = true;
			this.textBoxComment.Name = "commentTextBox1";
			this.textBoxComment.ReadOnly = true;
			this.textBoxComment.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
			this.textBoxComment.Size = new System.Drawing.Size(507, 149);
			this.textBoxComment.TabIndex = 36;
			// 
			// groupBoxBack
			// 
			this.groupBoxBack.Controls.Add(this.pictureBoxSpine);
			this.groupBoxBack.ForeColor = System.Drawing.Color.Black;
			this.groupBoxBack.Location = new System.Drawing.Point(7, 7);
			this.groupBoxBack.Name = "groupBox1";
			this.groupBoxBack.Size = new System.Drawing.Size(66, 411);
			this.groupBoxBack.TabIndex = 31;
			this.groupBoxBack.TabStop = false;
			this.groupBoxBack.Text = "Back";
			// 
			// groupBoxInfo
			// 
			this.groupBoxInfo.ForeColor = System.Drawing.Color.Black;
			this.groupBoxInfo.Location = new System.Drawing.Point(79, 7);
			this.groupBoxInfo.Name = "groupBox2";
			this.groupBoxInfo.Size = new System.Drawing.Size(566, 411);
			this.groupBoxInfo.TabIndex = 31;
			this.groupBoxInfo.TabStop = false;
			this.groupBoxInfo.Text = "Infomation";
			// 
			// groupBoxThumbnail
			// 
			this.groupBoxThumbnail.Controls.Add(this.pictureBoxThumbnail);
			this.groupBoxThumbnail.Controls.Add(this.textBoxComment);
			this.groupBoxThumbnail.ForeColor = System.Drawing.Color.Black;
			this.groupBoxThumbnail.Location = new System.Drawing.Point(7, 430);
			this.groupBoxThumbnail.Name = "groupBox3";
			this.groupBoxThumbnail.Size = new System.Drawing.Size(638, 173);
			this.groupBoxThumbnail.TabIndex = 31;
			this.groupBoxThumbnail.TabStop = false;
			this.groupBoxThumbnail.Text = "Thumbnail/Description";
			// 
			// btnClose
			// 
			this.btnClose.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.btnClose.Location = new System.Drawing.Point(556, 610);
			this.btnClose.Name = "btnClose";
			this.btnClose.Size = new System.Drawing.Size(89, 27);
			this.btnClose.TabIndex = 32;
			this.btnClose.Text = "Close";
			this.btnClose.UseVisualStyleBackColor = true;
			// 
			// btnList
			// 
			this.btnList.Location = new System.Drawing.Point(357, 610);
			this.btnList.Name = "btnList";
			this.btnList.Size = new System.Drawing.Size(89, 27);
			this.btnList.TabIndex = 34;
			this.btnList.Text = "一覧画面";
			this.btnList.UseVisualStyleBackColor = true;
			this.btnList.Click += new System.EventHandler(this.btnList_Click);
			// 
			// InfoDetailDialog
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
			this.BackColor = System.Drawing.Color.Gainsboro;
			this.CancelButton = this.btnClose;
			this.ClientSize = new System.Drawing.Size(659, 644);
			this.Controls.Add(this.btnList);
			this.Controls.Add(this.btnClose);
			this.Controls.Add(this.groupBoxThumbnail);
			this.Controls.Add(this.groupBoxInfo);
			this.Controls.Add(this.groupBoxBack);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedToolWindow;
			this.Name = "InfoDetailDialog";
			this.Padding = new System.Windows.Forms.Padding(4);
			this.ShowInTaskbar = false;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
			this.Text = "Book Info - Detail";
			this.Shown += new System.EventHandler(this.InfoDetailDialog_Shown);
			((System.ComponentModel.ISupportInitialize)(this.pictureBoxSpine)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this.pictureBoxThumbnail)).EndInit();
			this.groupBoxBack.ResumeLayout(false);
			this.groupBoxBack.PerformLayout();
			this.groupBoxThumbnail.ResumeLayout(false);
			this.groupBoxThumbnail.PerformLayout();
			this.ResumeLayout(false);

		}


		#endregion
	}
}
