/*
 * Runs one asynchronous WebClient download of a URL into a file while the dialog is open, then
 * lets the caller read how it ended. The constructor stores the URL and path and hooks the
 * client's events. Showing the form starts the download. Progress events update the bar and label,
 * and the completion event records the result and closes the form. Closing the dialog earlier
 * cancels the download. A ShowDialog caller reads the two getters after the dialog has closed.
 */
using System;
using System.ComponentModel;
using System.Net;
using System.Windows.Forms;

namespace MelleRix
{
    /// <summary>
    /// Downloads a file when shown, following the progress, and closes itself at the end.
    /// </summary>
    public class DownloadFileForm : Form
    {
        private Label label_msg;
        private ProgressBar progressBar1;
        /// <summary>
        /// One client per dialog; its handlers are attached in the constructor, before Shown can
        /// start the download.
        /// </summary>
        private WebClient m_webClient = new WebClient();
        private string m_url;
        private string m_savePath;
        /// <summary>
        /// Set only by the completion event or when the download could not start. It stays false
        /// when the user closed the dialog, because the cancelled completion returns early.
        /// </summary>
        private bool m_isCompleted = false;
        /// <summary>
        /// Starts as an error, so a cancelled download, or one that could not start, reports
        /// generalError.
        /// </summary>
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
            this.label_msg.Text = "Downloading installer ...";
            // 
            // progressBar1
            // 
            this.progressBar1.Location = new System.Drawing.Point(15, 32);
            this.progressBar1.Name = "progressBar1";
            this.progressBar1.Size = new System.Drawing.Size(340, 23);
            this.progressBar1.TabIndex = 1;
            // 
            // DownloadFileForm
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
            this.Name = "DownloadFileForm";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Download";
            this.Shown += new System.EventHandler(this.DownloadFileForm_Shown);
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.DownloadFileForm_FormClosing);
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        public DownloadFileForm(string url, string savePath)
        {
            InitializeComponent();
            m_url = url;
            m_savePath = savePath;
            m_webClient.DownloadProgressChanged += new DownloadProgressChangedEventHandler(webClient_DownloadProgressChanged);
            m_webClient.DownloadFileCompleted += new AsyncCompletedEventHandler(webClient_DownloadFileCompleted);
        }

        /// <summary>true when the download ran to its end, false when the dialog was closed before</summary>
        public bool GetDownloadIsCompleted()
        {
            return m_isCompleted;
        }

        /// <summary>(int)StatusCode.success, or (int)StatusCode.generalError when the download failed</summary>
        public int GetDownloadStatus()
        {
            return m_status;
        }

        private void DownloadFileForm_Shown(object sender, EventArgs e)
        {
            try
            {
                // new Uri throws on a malformed URL, and DownloadFileAsync can throw on a bad
                // path. In either case the dialog closes with m_isCompleted true and m_status
                // still generalError.
                m_webClient.DownloadFileAsync(new Uri(m_url), m_savePath);
            }
            catch (Exception)
            {
                m_isCompleted = true;
                this.Close();
            }
        }

        // The download's events come on the thread of the synchronization context that it started with,
        // under Mono always the first UI thread: the dialog is updated and closed on its own thread.
        // Progress that comes after the user closed the dialog finds no window and is dropped.
        private void webClient_DownloadProgressChanged(object sender, DownloadProgressChangedEventArgs e)
        {
            if (this.InvokeRequired)
            {
                if (this.IsHandleCreated)
                {
                    this.BeginInvoke(new DownloadProgressChangedEventHandler(webClient_DownloadProgressChanged), new object[] { sender, e });
                }
                return;
            }
            progressBar1.Value = e.ProgressPercentage;
            label_msg.Text = string.Format("Downloading installer ... {0:D} KB", e.BytesReceived / 1024);
        }

        private void webClient_DownloadFileCompleted(object sender, AsyncCompletedEventArgs e)
        {
            // A cancel only comes from FormClosing, while the form is already closing, so there is
            // nothing to record or close.
            if (e.Cancelled)
            {
                return;
            }
            if (this.InvokeRequired)
            {
                this.BeginInvoke(new AsyncCompletedEventHandler(webClient_DownloadFileCompleted), new object[] { sender, e });
                return;
            }
            m_isCompleted = true;
            // Any error, such as a file missing on the server, gives generalError.
            m_status = (e.Error == null) ? (int)StatusCode.success : (int)StatusCode.generalError;
            this.Close();
        }

        private void DownloadFileForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            // After completion the client is idle, so a cancel is only needed when the user closes
            // the dialog mid-download.
            if (!m_isCompleted)
            {
                m_webClient.CancelAsync();
            }
        }
    }
}
