/*
 * Extracts one zip file into a folder on the UI thread once the dialog is shown, records success
 * or failure and closes itself. A ShowDialog caller therefore blocks until extraction ends and
 * then reads GetUncompressStatus.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Windows.Forms;

namespace MelleRix
{
    /// <summary>
    /// Extracts a zip file when shown and closes itself at the end.
    /// </summary>
    public class UnCompressionForm : Form
    {
        private Label label_msg;
        private ProgressBar progressBar1;
        private string m_zipPath;
        private string m_extractPath;
        private int m_status = (int)StatusCode.generalError;

        private void InitializeComponent()
        {
            this.label_msg = new System.Windows.Forms.Label();
            this.progressBar1 = new System.Windows.Forms.ProgressBar();
            this.SuspendLayout();
            // 
            // label_msg
            // 
            this.label_msg.AutoSize = true;
            this.label_msg.Location = new System.Drawing.Point(12, 9);
            this.label_msg.Name = "label_msg";
            this.label_msg.Size = new System.Drawing.Size(120, 15);
            this.label_msg.TabIndex = 0;
            this.label_msg.Text = "Extracting installer ...";
            // 
            // progressBar1
            // 
            this.progressBar1.Location = new System.Drawing.Point(15, 32);
            this.progressBar1.Name = "progressBar1";
            this.progressBar1.Size = new System.Drawing.Size(340, 23);
            this.progressBar1.Style = System.Windows.Forms.ProgressBarStyle.Marquee;
            this.progressBar1.TabIndex = 1;
            // 
            // UnCompressionForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(7F, 15F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(370, 70);
            this.Controls.Add(this.progressBar1);
            this.Controls.Add(this.label_msg);
            this.Font = new System.Drawing.Font("Microsoft Sans Serif", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(136)));
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "UnCompressionForm";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Extract";
            this.Shown += new System.EventHandler(this.UnCompressionForm_Shown);
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        /// <param name="zipPath">the zip file</param>
        /// <param name="extractPath">the folder to extract into; "" for the folder named like the zip without ".zip"</param>
        public UnCompressionForm(string zipPath, string extractPath)
        {
            InitializeComponent();
            m_zipPath = zipPath;
            // For example C:\tmp\pkg.zip gives C:\tmp\pkg.
            m_extractPath = string.IsNullOrEmpty(extractPath) ? Path.ChangeExtension(zipPath, null) : extractPath;
        }

        /// <summary>(int)StatusCode.success, or (int)StatusCode.generalError when the file could not be extracted</summary>
        public int GetUncompressStatus()
        {
            return m_status;
        }

        private void UnCompressionForm_Shown(object sender, EventArgs e)
        {
            // Lets the dialog paint its label and marquee before extraction blocks the UI thread.
            Application.DoEvents();
            try
            {
                // Throws when the file is no valid zip or, with this overload, when a file to
                // extract already exists. Any exception gives generalError.
                ZipFile.ExtractToDirectory(m_zipPath, m_extractPath);
                m_status = (int)StatusCode.success;
            }
            catch (Exception)
            {
                m_status = (int)StatusCode.generalError;
            }
            this.Close();
        }
    }
}
