/*
 * Borderless form listing the PDF files at the top level of the hot folder whose path is stored in
 * SQLite under the key HotfolderPath. An enabled timer rebuilds the list on every tick at its
 * default interval, since none is set. Each row shows the file name, last-write time, formatted
 * size and a status percentage. The status shows Program.fileMonitor.CurrentProgress for the file
 * the monitor is currently on and 0% for all others.
 */
using System;
using System.IO;
using System.Windows.Forms;
namespace QuadeLia.InsepectClient.setting
{
    public class FrmHotFileList : Form 
    {
		private System.ComponentModel.IContainer components;
        private System.Windows.Forms.ListView listView1;
        private System.Windows.Forms.ColumnHeader colfileName;
        private System.Windows.Forms.ColumnHeader colmodifydate;
        private System.Windows.Forms.ColumnHeader colfileSize;
        private System.Windows.Forms.Timer timer1;
        private System.Windows.Forms.ColumnHeader colState;

        /// <summary>
        /// Queried on every tick, so a changed folder path shows up on the next refresh.
        /// </summary>
        private SqliteSvr sqlitesvr = new SqliteSvr();
		public FrmHotFileList()
		{
			//
			// Windows 窗体设计器支持所必需的
			//
			InitializeComponent();
		}

		private void timer1_Tick(object sender, EventArgs e)
		{
            // The list is cleared and rebuilt from scratch on each tick, so any selection is lost.
            listView1.Items.Clear();
            // Reads the hot folder path from the settings table; with no row, or no such folder,
            // the list simply stays empty.
            object o = sqlitesvr.GetSingle("select [value] from t_base_var where [key]='HotfolderPath'");
            if (o == null || !Directory.Exists(o.ToString()))
            {
                return;
            }
            string hotfolderpath = o.ToString();
            foreach (var item in Directory.GetFiles(hotfolderpath,"*.pdf", SearchOption.TopDirectoryOnly))
            {
                string fName = Path.GetFileName(item);
                System.Windows.Forms.ListViewItem lvi = new System.Windows.Forms.ListViewItem();
                // Name holds the full path and Text holds only the file name.
                lvi.Name = item;
                lvi.Text = fName;

                FileInfo fi = new FileInfo(item);
                // A file analysed and moved out since the scan is left out.
                if (!fi.Exists)
                {
                    continue;
                }
                string fs = "";
                // Thresholds use strict greater-than: 1572864 bytes show as 1.50MB, 2048 as
                // 2.00KB, and exactly 1024 as 1024Byte.
                if (fi.Length > 1048576)//1024*1024
                {
                    fs = (fi.Length * 1.00 / 1024.00 / 1024.00).ToString("f2") + "MB";
                }
                else if (fi.Length > 1024)//1024
                {
                    fs = (fi.Length * 1.00 / 1024.00).ToString("f2") + "KB";
                }
                else
                {
                    fs = fi.Length.ToString() + "Byte";
                }
                // Only the file whose full path equals the monitor's CurrentFile gets the live
                // progress; a null CurrentFile leaves every row at 0%.
                if (Program.fileMonitor.CurrentFile != null && Program.fileMonitor.CurrentFile.Equals(item))
                {
                    lvi.SubItems.AddRange(new string[] { fi.LastWriteTime.ToString("yyyy-MM-dd HH:mm"), fs, Program.fileMonitor.CurrentProgress.ToString() + "%" });
                }
                else
                {
                    lvi.SubItems.AddRange(new string[] { fi.LastWriteTime.ToString("yyyy-MM-dd HH:mm"), fs, "0%" });
                }
                listView1.Items.Add(lvi);
            }
        }

        /// <summary>
        /// 清理所有正在使用的资源。
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
        #region Windows 窗体设计器生成的代码

        /// <summary>
        /// 设计器支持所需的方法 - 不要使用代码编辑器修改
        /// 此方法的内容。
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.listView1 = new System.Windows.Forms.ListView();
            this.colfileName = new System.Windows.Forms.ColumnHeader();
            this.colmodifydate = new System.Windows.Forms.ColumnHeader();
            this.colfileSize = new System.Windows.Forms.ColumnHeader();
            this.timer1 = new System.Windows.Forms.Timer(this.components);
            this.colState = new System.Windows.Forms.ColumnHeader();
            this.SuspendLayout();
            // 
            // listView1
            // 
            this.listView1.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.listView1.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.listView1.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.colfileName,
            this.colmodifydate,
            this.colfileSize,
            this.colState});
            this.listView1.Font = new System.Drawing.Font("微软雅黑", 9F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(134)));
            this.listView1.HideSelection = false;
            this.listView1.Location = new System.Drawing.Point(25, 25);
            this.listView1.Name = "listView1";
            this.listView1.Size = new System.Drawing.Size(850, 400);
            this.listView1.TabIndex = 0;
            this.listView1.UseCompatibleStateImageBehavior = false;
            this.listView1.View = System.Windows.Forms.View.Details;
            // 
            // colfileName
            // 
            this.colfileName.Text = "文件名称";
            this.colfileName.Width = 460;
            // 
            // colmodifydate
            // 
            this.colmodifydate.Text = "修改日期";
            this.colmodifydate.Width = 160;
            // 
            // colfileSize
            // 
            this.colfileSize.Text = "文件大小";
            this.colfileSize.Width = 120;
            // 
            // timer1
            // 
            this.timer1.Enabled = true;
            this.timer1.Tick += new System.EventHandler(this.timer1_Tick);
            // 
            // colState
            // 
            this.colState.Text = "状态";
            this.colState.Width = 150;
            // 
            // FrmHotFileList
            // 
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.None;
            this.BackColor = System.Drawing.Color.White;
            this.ClientSize = new System.Drawing.Size(900, 450);
            this.Controls.Add(this.listView1);
            this.DoubleBuffered = true;
            this.Font = new System.Drawing.Font("微软雅黑", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(134)));
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
            this.Name = "FrmHotFileList";
            this.Text = "FrmHotFileList";
            this.ResumeLayout(false);
        }
        #endregion
    }
}
