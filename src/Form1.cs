/*
 * Shows the result of an online version check in a fixed dialog: the current version, a status
 * message chosen from a ReturnCode, and three tabs for the latest version, the latest patch and a
 * chosen related tool, each filled from VersionInfo records held by an OnlineUpdater. A package
 * button either opens its Tag URL in the browser when no download name is known, or starts one
 * background thread. That thread downloads the Tag URL to a zip under a temp folder, extracts it,
 * and launches the first .msi or .msp found, or else lets the user move the extracted folder
 * elsewhere. The temp folder path is built and emptied on Load and removed on close. Static fields
 * carry the download name, button text and thread between the click handlers and the worker.
 * Closing through the Close button writes the check period back through the updater.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Drawing;
using System.Windows.Forms;
using System.Timers;
using System.Net.NetworkInformation;
using System.Windows.Forms.VisualStyles;

namespace MelleRix
{
    /// <summary>
    /// The ref-taking constructor is the one that fills the controls; the parameterless one only
    /// builds the layout, and the package handlers depend on m_updaterInstance and
    /// runGetInstallerStart, which are set only in the full constructor.
    /// </summary>
    public class Form1 : Form
    {
        /// <summary>
        /// Compared with == against Path.GetExtension of each extracted file, so the match is exact
        /// and case-sensitive, dot included.
        /// </summary>
        private static string[] strInstallerExtName = { ".msi", ".msp" };
        private static string strTempFolderName = "GPTemp";
        /// <summary>
        /// Set in Form1_Load to the system temp path plus strTempFolderName plus a trailing
        /// backslash, so file names can be appended directly; empty until Load runs.
        /// </summary>
        private static string strTempFolderPath = "";
        /// <summary>
        /// Temp folder plus a random name; the download is written to this path plus .zip, and the
        /// extracted files are then read from the directory at this path itself.
        /// </summary>
        private static string strTempFilePath = "";
        /// <summary>
        /// Copied from the chosen VersionInfo by a click handler before the worker starts; used as
        /// the folder name under the directory the user picks.
        /// </summary>
        private static string strDownloadName = "";
        /// <summary>
        /// Button text saved before it is changed to "Upgrading ...", and restored by the worker
        /// when it finishes.
        /// </summary>
        private static string strButtonText = "";
        /// <summary>
        /// Null means no download is running; set by a click handler and reset to null only at the
        /// end of RunGetInstallerFlow, so a second click meanwhile gets a wait message.
        /// </summary>
        private static Thread runGetInstaller = null;
        /// <summary>
        /// Built once in the full constructor and reused for every new worker thread, which
        /// receives the clicked button as its argument.
        /// </summary>
        private static ParameterizedThreadStart runGetInstallerStart = null;
        /// <summary>
        /// Delegate types used to re-enter the two UI-touching methods on the form's thread through
        /// Invoke when they are called from the worker.
        /// </summary>
        private delegate void openFolderBrowserDialogCallBack();
        private delegate void updatePackageButtonStatusCallBack(bool enable, string text, Button button);

        private System.ComponentModel.IContainer components = null;
        private Label label1;
        private Label label_ToolName;
        private Label label2;
        private Label label_CurVer;
        private Label label_msg;
        private CheckBox checkBox1;
        private TextBox textBox_period;
        private Label label3;
        private Label label4;
        private LinkLabel linkLabel1;
        private TabControl tabControl1;
        private TabPage tabPage1;
        private TabPage tabPage2;
        private TabPage tabPage3;
        private Button button_Close;
        private Label label_NewVer1;
        private Label label6;
        private Label label5;
        private RichTextBox richTextBox_NewNote1;
        private RichTextBox richTextBox_NewNote2;
        private Label label_NewVer2;
        private Label label8;
        private Label label9;
        private Button button_package1;
        private Button button_package2;
        private ComboBox comboBox_rel;
        private Button button_package3;
        private RichTextBox richTextBox_NewNote3;
        private Label label_NewVer3;
        private Label label10;
        private Label label11;
        private Label label_releaseDate2;
        private Label label_releaseDate3;
        private Label label_releaseDate1;
        /// <summary>
        /// Source of every displayed value and target of the period write-back; assigned only by
        /// the full constructor.
        /// </summary>
        private OnlineUpdater m_updaterInstance;

        /// <summary>
        /// Disposes the designer component container when disposing; the child controls are
        /// released by the base Form.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Designer layout: builds the labels, the period text box (at most 4 characters, clipboard
        /// shortcuts off), three tab pages each with a version label, release date, note box and
        /// package button, and wires the click, combo selection, Load and FormClosed handlers used
        /// below.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(Form1));
            this.label1 = new System.Windows.Forms.Label();
            this.label_ToolName = new System.Windows.Forms.Label();
            this.label2 = new System.Windows.Forms.Label();
            this.label_CurVer = new System.Windows.Forms.Label();
            this.label_msg = new System.Windows.Forms.Label();
            this.checkBox1 = new System.Windows.Forms.CheckBox();
            this.textBox_period = new System.Windows.Forms.TextBox();
            this.label3 = new System.Windows.Forms.Label();
            this.label4 = new System.Windows.Forms.Label();
            this.linkLabel1 = new System.Windows.Forms.LinkLabel();
            this.tabControl1 = new System.Windows.Forms.TabControl();
            this.tabPage1 = new System.Windows.Forms.TabPage();
            this.label_releaseDate1 = new System.Windows.Forms.Label();
            this.button_package1 = new System.Windows.Forms.Button();
            this.richTextBox_NewNote1 = new System.Windows.Forms.RichTextBox();
            this.label_NewVer1 = new System.Windows.Forms.Label();
            this.label6 = new System.Windows.Forms.Label();
            this.label5 = new System.Windows.Forms.Label();
            this.tabPage2 = new System.Windows.Forms.TabPage();
            this.label_releaseDate2 = new System.Windows.Forms.Label();
            this.button_package2 = new System.Windows.Forms.Button();
            this.richTextBox_NewNote2 = new System.Windows.Forms.RichTextBox();
            this.label_NewVer2 = new System.Windows.Forms.Label();
            this.label8 = new System.Windows.Forms.Label();
            this.label9 = new System.Windows.Forms.Label();
            this.tabPage3 = new System.Windows.Forms.TabPage();
            this.label_releaseDate3 = new System.Windows.Forms.Label();
            this.button_package3 = new System.Windows.Forms.Button();
            this.richTextBox_NewNote3 = new System.Windows.Forms.RichTextBox();
            this.label_NewVer3 = new System.Windows.Forms.Label();
            this.label10 = new System.Windows.Forms.Label();
            this.label11 = new System.Windows.Forms.Label();
            this.comboBox_rel = new System.Windows.Forms.ComboBox();
            this.button_Close = new System.Windows.Forms.Button();
            this.tabControl1.SuspendLayout();
            this.tabPage1.SuspendLayout();
            this.tabPage2.SuspendLayout();
            this.tabPage3.SuspendLayout();
            this.SuspendLayout();
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Font = new System.Drawing.Font("Microsoft Sans Serif", 9F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(136)));
            this.label1.Location = new System.Drawing.Point(12, 9);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(89, 15);
            this.label1.TabIndex = 0;
            this.label1.Text = "Tool Name : ";
            // 
            // label_ToolName
            // 
            this.label_ToolName.AutoSize = true;
            this.label_ToolName.Font = new System.Drawing.Font("Microsoft Sans Serif", 9F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(136)));
            this.label_ToolName.ForeColor = System.Drawing.Color.FromArgb(0, 51, 153);
            this.label_ToolName.Location = new System.Drawing.Point(131, 9);
            this.label_ToolName.Name = "label_ToolName";
            this.label_ToolName.Size = new System.Drawing.Size(30, 15);
            this.label_ToolName.TabIndex = 1;
            this.label_ToolName.Text = "- - -";
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Font = new System.Drawing.Font("Microsoft Sans Serif", 9F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(136)));
            this.label2.Location = new System.Drawing.Point(12, 32);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(118, 15);
            this.label2.TabIndex = 2;
            this.label2.Text = "Current Version : ";
            // 
            // label_CurVer
            // 
            this.label_CurVer.AutoSize = true;
            this.label_CurVer.Font = new System.Drawing.Font("Microsoft Sans Serif", 9F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(136)));
            this.label_CurVer.ForeColor = System.Drawing.Color.FromArgb(0, 170, 192);
            this.label_CurVer.Location = new System.Drawing.Point(131, 32);
            this.label_CurVer.Name = "label_CurVer";
            this.label_CurVer.Size = new System.Drawing.Size(30, 15);
            this.label_CurVer.TabIndex = 3;
            this.label_CurVer.Text = "- - -";
            // 
            // label_msg
            // 
            this.label_msg.AutoSize = true;
            this.label_msg.Font = new System.Drawing.Font("Microsoft Sans Serif", 9F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(136)));
            this.label_msg.ForeColor = System.Drawing.Color.FromArgb(200, 0, 70);
            this.label_msg.Location = new System.Drawing.Point(12, 83);
            this.label_msg.MinimumSize = new System.Drawing.Size(440, 45);
            this.label_msg.Name = "label_msg";
            this.label_msg.Size = new System.Drawing.Size(440, 45);
            this.label_msg.TabIndex = 4;
            this.label_msg.Text = "- - -";
            // 
            // checkBox1
            // 
            this.checkBox1.AutoSize = true;
            this.checkBox1.Checked = true;
            this.checkBox1.CheckState = System.Windows.Forms.CheckState.Checked;
            this.checkBox1.Location = new System.Drawing.Point(15, 58);
            this.checkBox1.Name = "checkBox1";
            this.checkBox1.Size = new System.Drawing.Size(156, 19);
            this.checkBox1.TabIndex = 5;
            this.checkBox1.Text = "Check tool version every";
            this.checkBox1.UseVisualStyleBackColor = true;
            // 
            // textBox_period
            // 
            this.textBox_period.Location = new System.Drawing.Point(172, 57);
            this.textBox_period.MaxLength = 4;
            this.textBox_period.Name = "textBox_period";
            this.textBox_period.ShortcutsEnabled = false;
            this.textBox_period.Size = new System.Drawing.Size(45, 21);
            this.textBox_period.TabIndex = 6;
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.Location = new System.Drawing.Point(220, 60);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(32, 15);
            this.label3.TabIndex = 7;
            this.label3.Text = "days";
            // 
            // label4
            // 
            this.label4.AutoSize = true;
            this.label4.Location = new System.Drawing.Point(12, 479);
            this.label4.Name = "label4";
            this.label4.Size = new System.Drawing.Size(243, 15);
            this.label4.TabIndex = 8;
            this.label4.Text = "* If there are any problems, please email to ";
            // 
            // linkLabel1
            // 
            this.linkLabel1.AutoSize = true;
            this.linkLabel1.Location = new System.Drawing.Point(253, 479);
            this.linkLabel1.Name = "linkLabel1";
            this.linkLabel1.Size = new System.Drawing.Size(128, 15);
            this.linkLabel1.TabIndex = 9;
            this.linkLabel1.TabStop = true;
            this.linkLabel1.Text = "support@vendor.example";
            // 
            // tabControl1
            // 
            this.tabControl1.Controls.Add(this.tabPage1);
            this.tabControl1.Controls.Add(this.tabPage2);
            this.tabControl1.Controls.Add(this.tabPage3);
            this.tabControl1.Location = new System.Drawing.Point(15, 132);
            this.tabControl1.Name = "tabControl1";
            this.tabControl1.SelectedIndex = 0;
            this.tabControl1.Size = new System.Drawing.Size(443, 344);
            this.tabControl1.TabIndex = 10;
            // 
            // tabPage1
            // 
            this.tabPage1.Controls.Add(this.label_releaseDate1);
            this.tabPage1.Controls.Add(this.button_package1);
            this.tabPage1.Controls.Add(this.richTextBox_NewNote1);
            this.tabPage1.Controls.Add(this.label_NewVer1);
            this.tabPage1.Controls.Add(this.label6);
            this.tabPage1.Controls.Add(this.label5);
            this.tabPage1.Location = new System.Drawing.Point(4, 24);
            this.tabPage1.Name = "tabPage1";
            this.tabPage1.Padding = new System.Windows.Forms.Padding(3);
            this.tabPage1.Size = new System.Drawing.Size(435, 316);
            this.tabPage1.TabIndex = 0;
            this.tabPage1.Text = "Latest Version";
            this.tabPage1.UseVisualStyleBackColor = true;
            // 
            // label_releaseDate1
            // 
            this.label_releaseDate1.AutoSize = true;
            this.label_releaseDate1.ForeColor = System.Drawing.Color.Firebrick;
            this.label_releaseDate1.Location = new System.Drawing.Point(101, 34);
            this.label_releaseDate1.Name = "label_releaseDate1";
            this.label_releaseDate1.Size = new System.Drawing.Size(25, 15);
            this.label_releaseDate1.TabIndex = 16;
            this.label_releaseDate1.Text = "- - -";
            // 
            // button_package1
            // 
            this.button_package1.AutoSize = true;
            this.button_package1.Location = new System.Drawing.Point(272, 4);
            this.button_package1.Name = "button_package1";
            this.button_package1.Size = new System.Drawing.Size(149, 25);
            this.button_package1.TabIndex = 4;
            this.button_package1.Text = "Get Installation Package";
            this.button_package1.UseVisualStyleBackColor = true;
            this.button_package1.Click += new System.EventHandler(this.button_package1_Click);
            // 
            // richTextBox_NewNote1
            // 
            this.richTextBox_NewNote1.Location = new System.Drawing.Point(13, 55);
            this.richTextBox_NewNote1.Name = "richTextBox_NewNote1";
            this.richTextBox_NewNote1.Size = new System.Drawing.Size(409, 251);
            this.richTextBox_NewNote1.TabIndex = 3;
            this.richTextBox_NewNote1.Text = "";
            // 
            // label_NewVer1
            // 
            this.label_NewVer1.AutoSize = true;
            this.label_NewVer1.Font = new System.Drawing.Font("Microsoft Sans Serif", 9F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(136)));
            this.label_NewVer1.ForeColor = System.Drawing.Color.Red;
            this.label_NewVer1.Location = new System.Drawing.Point(99, 9);
            this.label_NewVer1.Name = "label_NewVer1";
            this.label_NewVer1.Size = new System.Drawing.Size(34, 15);
            this.label_NewVer1.TabIndex = 2;
            this.label_NewVer1.Text = " - - -";
            // 
            // label6
            // 
            this.label6.AutoSize = true;
            this.label6.Location = new System.Drawing.Point(9, 33);
            this.label6.Name = "label6";
            this.label6.Size = new System.Drawing.Size(88, 15);
            this.label6.TabIndex = 1;
            this.label6.Text = "Release Note :";
            // 
            // label5
            // 
            this.label5.AutoSize = true;
            this.label5.Location = new System.Drawing.Point(9, 9);
            this.label5.Name = "label5";
            this.label5.Size = new System.Drawing.Size(90, 15);
            this.label5.TabIndex = 0;
            this.label5.Text = "Latest Version :";
            // 
            // tabPage2
            // 
            this.tabPage2.Controls.Add(this.label_releaseDate2);
            this.tabPage2.Controls.Add(this.button_package2);
            this.tabPage2.Controls.Add(this.richTextBox_NewNote2);
            this.tabPage2.Controls.Add(this.label_NewVer2);
            this.tabPage2.Controls.Add(this.label8);
            this.tabPage2.Controls.Add(this.label9);
            this.tabPage2.Location = new System.Drawing.Point(4, 24);
            this.tabPage2.Name = "tabPage2";
            this.tabPage2.Padding = new System.Windows.Forms.Padding(3);
            this.tabPage2.Size = new System.Drawing.Size(435, 316);
            this.tabPage2.TabIndex = 1;
            this.tabPage2.Text = "Latest Patch";
            this.tabPage2.UseVisualStyleBackColor = true;
            // 
            // label_releaseDate2
            // 
            this.label_releaseDate2.AutoSize = true;
            this.label_releaseDate2.ForeColor = System.Drawing.Color.Firebrick;
            this.label_releaseDate2.Location = new System.Drawing.Point(100, 33);
            this.label_releaseDate2.Name = "label_releaseDate2";
            this.label_releaseDate2.Size = new System.Drawing.Size(25, 15);
            this.label_releaseDate2.TabIndex = 15;
            this.label_releaseDate2.Text = "- - -";
            // 
            // button_package2
            // 
            this.button_package2.AutoSize = true;
            this.button_package2.Location = new System.Drawing.Point(271, 4);
            this.button_package2.Name = "button_package2";
            this.button_package2.Size = new System.Drawing.Size(149, 25);
            this.button_package2.TabIndex = 8;
            this.button_package2.Text = "Get Installation Package";
            this.button_package2.UseVisualStyleBackColor = true;
            this.button_package2.Click += new System.EventHandler(this.button_package2_Click);
            // 
            // richTextBox_NewNote2
            // 
            this.richTextBox_NewNote2.Location = new System.Drawing.Point(13, 55);
            this.richTextBox_NewNote2.Name = "richTextBox_NewNote2";
            this.richTextBox_NewNote2.Size = new System.Drawing.Size(409, 251);
            this.richTextBox_NewNote2.TabIndex = 7;
            this.richTextBox_NewNote2.Text = "";
            // 
            // label_NewVer2
            // 
            this.label_NewVer2.AutoSize = true;
            this.label_NewVer2.Font = new System.Drawing.Font("Microsoft Sans Serif", 9F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(136)));
            this.label_NewVer2.ForeColor = System.Drawing.Color.Red;
            this.label_NewVer2.Location = new System.Drawing.Point(97, 9);
            this.label_NewVer2.Name = "label_NewVer2";
            this.label_NewVer2.Size = new System.Drawing.Size(34, 15);
            this.label_NewVer2.TabIndex = 6;
            this.label_NewVer2.Text = " - - -";
            // 
            // label8
            // 
            this.label8.AutoSize = true;
            this.label8.Location = new System.Drawing.Point(9, 33);
            this.label8.Name = "label8";
            this.label8.Size = new System.Drawing.Size(88, 15);
            this.label8.TabIndex = 5;
            this.label8.Text = "Release Note :";
            // 
            // label9
            // 
            this.label9.AutoSize = true;
            this.label9.Location = new System.Drawing.Point(9, 9);
            this.label9.Name = "label9";
            this.label9.Size = new System.Drawing.Size(80, 15);
            this.label9.TabIndex = 4;
            this.label9.Text = "Latest Patch :";
            // 
            // tabPage3
            // 
            this.tabPage3.AutoScroll = true;
            this.tabPage3.Controls.Add(this.label_releaseDate3);
            this.tabPage3.Controls.Add(this.button_package3);
            this.tabPage3.Controls.Add(this.richTextBox_NewNote3);
            this.tabPage3.Controls.Add(this.label_NewVer3);
            this.tabPage3.Controls.Add(this.label10);
            this.tabPage3.Controls.Add(this.label11);
            this.tabPage3.Controls.Add(this.comboBox_rel);
            this.tabPage3.Location = new System.Drawing.Point(4, 24);
            this.tabPage3.Name = "tabPage3";
            this.tabPage3.Size = new System.Drawing.Size(435, 316);
            this.tabPage3.TabIndex = 2;
            this.tabPage3.Text = "Relevant Tools";
            this.tabPage3.UseVisualStyleBackColor = true;
            // 
            // label_releaseDate3
            // 
            this.label_releaseDate3.AutoSize = true;
            this.label_releaseDate3.ForeColor = System.Drawing.Color.Firebrick;
            this.label_releaseDate3.Location = new System.Drawing.Point(104, 58);
            this.label_releaseDate3.Name = "label_releaseDate3";
            this.label_releaseDate3.Size = new System.Drawing.Size(25, 15);
            this.label_releaseDate3.TabIndex = 14;
            this.label_releaseDate3.Text = "- - -";
            // 
            // button_package3
            // 
            this.button_package3.AutoSize = true;
            this.button_package3.Location = new System.Drawing.Point(269, 34);
            this.button_package3.Name = "button_package3";
            this.button_package3.Size = new System.Drawing.Size(149, 25);
            this.button_package3.TabIndex = 13;
            this.button_package3.Text = "Get Installation Package";
            this.button_package3.UseVisualStyleBackColor = true;
            this.button_package3.Click += new System.EventHandler(this.button_package3_Click);
            // 
            // richTextBox_NewNote3
            // 
            this.richTextBox_NewNote3.Location = new System.Drawing.Point(8, 78);
            this.richTextBox_NewNote3.Name = "richTextBox_NewNote3";
            this.richTextBox_NewNote3.Size = new System.Drawing.Size(417, 234);
            this.richTextBox_NewNote3.TabIndex = 12;
            this.richTextBox_NewNote3.Text = "";
            // 
            // label_NewVer3
            // 
            this.label_NewVer3.AutoSize = true;
            this.label_NewVer3.Font = new System.Drawing.Font("Microsoft Sans Serif", 9F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(136)));
            this.label_NewVer3.ForeColor = System.Drawing.Color.Red;
            this.label_NewVer3.Location = new System.Drawing.Point(102, 37);
            this.label_NewVer3.Name = "label_NewVer3";
            this.label_NewVer3.Size = new System.Drawing.Size(34, 15);
            this.label_NewVer3.TabIndex = 11;
            this.label_NewVer3.Text = " - - -";
            // 
            // label10
            // 
            this.label10.AutoSize = true;
            this.label10.Location = new System.Drawing.Point(10, 58);
            this.label10.Name = "label10";
            this.label10.Size = new System.Drawing.Size(88, 15);
            this.label10.TabIndex = 10;
            this.label10.Text = "Release Note :";
            // 
            // label11
            // 
            this.label11.AutoSize = true;
            this.label11.Location = new System.Drawing.Point(10, 37);
            this.label11.Name = "label11";
            this.label11.Size = new System.Drawing.Size(90, 15);
            this.label11.TabIndex = 9;
            this.label11.Text = "Latest Version :";
            // 
            // comboBox_rel
            // 
            this.comboBox_rel.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.comboBox_rel.FormattingEnabled = true;
            this.comboBox_rel.Location = new System.Drawing.Point(9, 8);
            this.comboBox_rel.Name = "comboBox_rel";
            this.comboBox_rel.Size = new System.Drawing.Size(159, 23);
            this.comboBox_rel.TabIndex = 1;
            this.comboBox_rel.SelectedIndexChanged += new System.EventHandler(this.comboBox_rel_SelectedIndexChanged);
            // 
            // button_Close
            // 
            this.button_Close.Location = new System.Drawing.Point(198, 517);
            this.button_Close.Name = "button_Close";
            this.button_Close.Size = new System.Drawing.Size(75, 23);
            this.button_Close.TabIndex = 11;
            this.button_Close.Text = "Close";
            this.button_Close.UseVisualStyleBackColor = true;
            this.button_Close.Click += new System.EventHandler(this.button_Close_Click);
            // 
            // Form1
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(7F, 15F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.AutoScroll = true;
            this.ClientSize = new System.Drawing.Size(470, 552);
            this.Controls.Add(this.button_Close);
            this.Controls.Add(this.tabControl1);
            this.Controls.Add(this.linkLabel1);
            this.Controls.Add(this.label4);
            this.Controls.Add(this.label3);
            this.Controls.Add(this.textBox_period);
            this.Controls.Add(this.checkBox1);
            this.Controls.Add(this.label_msg);
            this.Controls.Add(this.label_CurVer);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.label_ToolName);
            this.Controls.Add(this.label1);
            this.Font = new System.Drawing.Font("Microsoft Sans Serif", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(136)));
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
            this.MaximizeBox = false;
            this.Name = "Form1";
            this.SizeGripStyle = System.Windows.Forms.SizeGripStyle.Hide;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "ELMERIA SW Tool Online Updater";
            this.Load += new System.EventHandler(this.Form1_Load);
            this.FormClosed += new System.Windows.Forms.FormClosedEventHandler(this.Form1_FormClosed);
            this.tabControl1.ResumeLayout(false);
            this.tabPage1.ResumeLayout(false);
            this.tabPage1.PerformLayout();
            this.tabPage2.ResumeLayout(false);
            this.tabPage2.PerformLayout();
            this.tabPage3.ResumeLayout(false);
            this.tabPage3.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        public Form1()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Fills the dialog from updaterInstance; rstCode only selects the status message, and a
        /// code not listed here leaves label_msg at its designer text.
        /// </summary>
        public Form1(ref ReturnCode rstCode, ref OnlineUpdater updaterInstance) : this()
        {
            m_updaterInstance = updaterInstance;

            label_CurVer.Text = TranslateVersionNumber(m_updaterInstance.CurrentVerNum);
            // A stored duration of 0 turns periodic checks off, so the box is unchecked; the
            // number is still shown in the text box either way.
            if (updaterInstance.Duration != 0)
            {
                checkBox1.Checked = true;
            }
            else
            {
                checkBox1.Checked = false;
            }
            textBox_period.Text = updaterInstance.Duration.ToString();
            label_ToolName.Text = updaterInstance.ToolName;
            if (rstCode == ReturnCode.queryWebService)
            {   // cannot get version info.
                label_msg.Text = "Fail to retrieve data from ELMERIA Server!";
            }
            else if (rstCode == ReturnCode.getLatestVer)
            {   // cannot get version info.
                label_msg.Text = "Fail to parse version info. data !";
            }
            else if (rstCode == ReturnCode.scanVerNum_ErrCurVer)
            {   // invalid current ver.
                label_msg.Text = "Cannot analyze current version number!";
            }
            else if (rstCode == ReturnCode.scanVerNum_ErrLatestVer)
            {   // invalid lastest ver.
                label_msg.Text = "Cannot retrieve the latest version number of this tool!";
            }
            else if (rstCode == ReturnCode.scanVerNum_OKOlder)
            {   // new ver. found.
                label_msg.Text = "New version detected!\nPlease contact your Solbenia sales representatives\n or email to support@vendor.example to get the latest tool!";
            }
            else if (rstCode == ReturnCode.scanVerNum_OKNewer)
            {   // no new ver.
                // Only this branch reads LatestVersion here, to put the tool name in the message.
                label_msg.Text = string.Format("{0:s} is up-to-date!", updaterInstance.LatestVersion.csSWToolName);
            }

            // One combo item is added per RelativeTools entry, with "---" for a null entry or one
            // without a name, so combo indices stay equal to list indices; button_package3_Click
            // and UpdateTab3 rely on that.
            comboBox_rel.Items.Clear();
            if (updaterInstance.RelativeTools.Count != 0)
            {
                for (int i = 0; i < updaterInstance.RelativeTools.Count; i++)
                {
                    VersionInfo viTools = (VersionInfo)updaterInstance.RelativeTools[i];
                    if (viTools != null && viTools.csSWToolName != null)
                    {
                        comboBox_rel.Items.Add(viTools.csSWToolName);
                    }
                    else
                    {
                        comboBox_rel.Items.Add("---");
                    }
                }
            }

            // The tabs are filled after the combo items exist, because UpdateTab3 returns early on
            // an empty combo.
            UpdateTab1();
            UpdateTab2();
            UpdateTab3();

            runGetInstallerStart = new ParameterizedThreadStart(RunGetInstallerFlow);
        }

        private void button_package1_Click(object sender, EventArgs e)
        {
            // The message treats an empty download name as not logged in: the Tag URL is opened
            // through the shell so the user can log in, and the click does nothing else.
            if (string.IsNullOrEmpty(m_updaterInstance.LatestVersion.csDownloadName))
            {
                MessageBox.Show("If not logged in yet, account/password required at first.\nAfter logging in, please click again to get download URL!", "Remind", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                Process.Start(button_package1.Tag.ToString());
                return;
            }

            // Recreates the temp folder if it was removed since Load; errors are ignored, and in
            // that case strDownloadName keeps its earlier value.
            try
            {
                if (!Directory.Exists(strTempFolderPath))
                {
                    Directory.CreateDirectory(strTempFolderPath);
                }
                strDownloadName = m_updaterInstance.LatestVersion.csDownloadName;
            }
            catch
            {
            }

            // One worker at a time: the thread is started with this button as its argument, and
            // the button is disabled right after so it cannot be clicked again until the worker
            // re-enables it.
            if (runGetInstaller == null)
            {
                strButtonText = button_package1.Text;
                runGetInstaller = new Thread(runGetInstallerStart);
                runGetInstaller.Start(button_package1);
                updatePackageButtonStatus(false, "Upgrading ...", button_package1);
            }
            else
            {
                MessageBox.Show("The download process is running, please wait.", "Please wait", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
            }
        }

        private void button_package2_Click(object sender, EventArgs e)
        {
            // Same flow as button_package1_Click, reading LatestPatch instead of LatestVersion.
            if (string.IsNullOrEmpty(m_updaterInstance.LatestPatch.csDownloadName))
            {
                MessageBox.Show("If not logged in yet, account/password required at first.\nAfter logging in, please click again to get download URL!", "Remind", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                Process.Start(button_package2.Tag.ToString());
                return;
            }

            try
            {
                if (!Directory.Exists(strTempFolderPath))
                {
                    Directory.CreateDirectory(strTempFolderPath);
                }
                strDownloadName = m_updaterInstance.LatestPatch.csDownloadName;
            }
            catch
            {
            }
            if (runGetInstaller == null)
            {
                strButtonText = button_package2.Text;
                runGetInstaller = new Thread(runGetInstallerStart);
                runGetInstaller.Start(button_package2);
                updatePackageButtonStatus(false, "Upgrading ...", button_package2);
            }
            else
            {
                MessageBox.Show("The download process is running, please wait.", "Please wait", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
            }
        }

        private void button_package3_Click(object sender, EventArgs e)
        {
            ArrayList relTools = m_updaterInstance.RelativeTools;
            // SelectedIndex indexes RelativeTools directly because the combo holds one item per
            // entry; the button is only enabled after UpdateTab3 has set a valid index.
            VersionInfo viTool = (VersionInfo)relTools[comboBox_rel.SelectedIndex];
            if (string.IsNullOrEmpty(viTool.csDownloadName))
            {
                MessageBox.Show("If not logged in yet, account/password required at first.\nAfter logging in, please click again to get download URL!", "Remind", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                Process.Start(button_package3.Tag.ToString());
                return;
            }

            try
            {
                if (!Directory.Exists(strTempFolderPath))
                {
                    Directory.CreateDirectory(strTempFolderPath);
                }
                strDownloadName = viTool.csDownloadName;
            }
            catch
            {
            }

            if (runGetInstaller == null)
            {
                strButtonText = button_package3.Text;
                runGetInstaller = new Thread(runGetInstallerStart);
                runGetInstaller.Start(button_package3);
                updatePackageButtonStatus(false, "Upgrading ...", button_package3);
            }
            else
            {
                MessageBox.Show("The download process is running, please wait.", "Please wait", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
            }
        }

        /// <summary>
        /// Runs on the worker thread: downloads, extracts, then either launches an installer or
        /// offers to save the folder, and at the end restores the button and clears
        /// runGetInstaller.
        /// </summary>
        private void RunGetInstallerFlow(object o)
        {
            Button button = (Button)o;
            // GetRandomFileName returns a bare name with no folder, and strTempFolderPath ends
            // with a backslash, so the result stays inside the temp folder.
            strTempFilePath = strTempFolderPath + Path.GetRandomFileName();

            // The download dialog is shown modally from this worker thread, so the form's own
            // thread is not blocked by it; the button's Tag supplies the URL.
            DownloadFileForm dfForm = new DownloadFileForm(button.Tag.ToString(), strTempFilePath + ".zip");
            dfForm.ShowDialog();
            dfForm.Dispose();

            // Only a completed download with success status goes on to extraction; an incomplete
            // download or generalError shows the error box, and any other status shows nothing.
            if (dfForm.GetDownloadIsCompleted() == true)
            {
                switch (dfForm.GetDownloadStatus())
                {
                    case (int)StatusCode.success:
                        {
                            try
                            {
                                // Extracts the zip with an empty second argument; the code after
                                // it expects the files in the directory at strTempFilePath.
                                UnCompressionForm uncForm = new UnCompressionForm(strTempFilePath + ".zip", "");
                                uncForm.ShowDialog();
                                uncForm.Dispose();

                                if (uncForm.GetUncompressStatus() != (int)StatusCode.success)
                                {
                                    MessageBox.Show("Extract file fail. Please check!", "Error", MessageBoxButtons.OK, MessageBoxIcon.Stop);
                                    break;
                                }

                                // Only the top level of that directory is listed, not subfolders.
                                string[] files = Directory.GetFiles(strTempFilePath);
                                bool isInstallerFound = false;

                                // The loop stops at the first file whose extension matches an
                                // entry in strInstallerExtName and starts it through the shell in
                                // a normal window; e.g. files a.txt, setup.msi, b.msp launch
                                // setup.msi only.
                                for (int i = 0; i < files.Length; i++)
                                {
                                    for (int j = 0; j < strInstallerExtName.Length; j++)
                                    {
                                        if (Path.GetExtension(files[i]) == strInstallerExtName[j])
                                        {
                                            isInstallerFound = true;
                                        }
                                    }

                                    if (isInstallerFound)
                                    {
                                        ProcessStartInfo processInfo = new ProcessStartInfo(files[i]);
                                        processInfo.WindowStyle = ProcessWindowStyle.Normal;
                                        Process.Start(processInfo);
                                        break;
                                    }
                                }

                                // When no installer is present, the user is asked where to keep
                                // the extracted files instead.
                                if (!isInstallerFound)
                                {
                                    OpenFolderBrowserDialog();
                                }
                            }
                            catch (Exception)
                            {
                                MessageBox.Show("Download installer fail. Please contact with SolbeNia!", "Error", MessageBoxButtons.OK, MessageBoxIcon.Stop);
                            }

                            break;
                        }
                    case (int)StatusCode.generalError:
                        {
                            MessageBox.Show("Download installer fail. Please contact with SolbeNia!", "Error", MessageBoxButtons.OK, MessageBoxIcon.Stop);
                            break;
                        }
                    default:
                        {
                            break;
                        }
                }
            }
            else
            {
                MessageBox.Show("Download installer fail. Please contact with SolbeNia!", "Error", MessageBoxButtons.OK, MessageBoxIcon.Stop);
            }

            // Marshalled to the UI thread; clearing runGetInstaller last lets the next click start
            // a new worker.
            updatePackageButtonStatus(true, strButtonText, button);
            runGetInstaller = null;
        }

        /// <summary>
        /// Called from the worker; off the UI thread it re-calls itself through Invoke, which
        /// blocks the worker until the dialog work is done.
        /// </summary>
        private void OpenFolderBrowserDialog()
        {
            if (this.InvokeRequired)
            {
                openFolderBrowserDialogCallBack d = new openFolderBrowserDialogCallBack(OpenFolderBrowserDialog);
                this.Invoke(d, new object[] { } );
            }
            else
            {
                try
                {
                    // Listing the folder first makes a missing extraction directory throw into the
                    // catch before any dialog is shown.
                    string[] files = Directory.GetFiles(strTempFilePath);

                    FolderBrowserDialog fbDlg = new FolderBrowserDialog();
                    fbDlg.Description = "Select the save folder";
                    DialogResult folderResult = fbDlg.ShowDialog();

                    if (folderResult == DialogResult.OK)
                    {
                        // An existing folder with the download name under the chosen path is
                        // deleted with its contents, then the extracted directory is moved there;
                        // e.g. picking C:\Out with name ToolX gives C:\Out\ToolX. On cancel
                        // nothing moves and the files stay in the temp folder.
                        if (Directory.Exists(fbDlg.SelectedPath + "\\" + strDownloadName))
                        {
                            Directory.Delete(fbDlg.SelectedPath + "\\" + strDownloadName, true);
                        }

                        Microsoft.VisualBasic.FileIO.FileSystem.MoveDirectory(strTempFilePath, fbDlg.SelectedPath + "\\" + strDownloadName);
                    }
                }
                catch
                {
                    MessageBox.Show("Save file fail. Please check!", "Error", MessageBoxButtons.OK, MessageBoxIcon.Stop);
                }
            }
        }


        /// <summary>
        /// Sets the given button's text and enabled state on the UI thread, going through the
        /// synchronous Invoke when called from the worker.
        /// </summary>
        private void updatePackageButtonStatus(bool enable, string text, Button button)
        {
            if (this.InvokeRequired)
            {
                updatePackageButtonStatusCallBack d = new updatePackageButtonStatusCallBack(updatePackageButtonStatus);
                this.Invoke(d, new object[] { enable, text, button });
            }
            else
            {
                button.Text = text;
                button.Enabled = enable;
            }
        }

        /// <summary>
        /// Reads the ulong as four 16-bit parts, high to low; the lowest part picks the format: 0
        /// gives three parts, 1 to 999 gives four, and 1000 and up gives a Patch suffix of that
        /// value modulo 1000.
        /// </summary>
        private string TranslateVersionNumber(ulong ulVer)
        {
            // A ulong cannot be negative, so this only catches 0, which the tab methods also treat
            // as no version.
            if (ulVer <= 0)
            {
                return "---";
            }

            // e.g. 0x0002000500010000: major = 0x00020005 and minor = 0x00010000; the low part is
            // 0, so the result is "2.5.1".
            int major = (int)((ulVer >> 32) & 0xffffffff);
            int minor = (int)(ulVer & 0xffffffff);

            if ((short)minor == 0)
            {
                return string.Format("{0:D}.{1:D}.{2:D}",
                    (major >> 16) & 0xffff,
                    (short)major,
                    (minor >> 16) & 0xffff);
            }
            else if ((short)minor < 1000)
            {
                return string.Format("{0:D}.{1:D}.{2:D}.{3:D}",
                    (major >> 16) & 0xffff,
                    (short)major,
                    (minor >> 16) & 0xffff,
                    (short)minor);
            }
            else
            {
                // e.g. a low part of 1003 gives "2.5.1 Patch 003", since {3:D3} pads 3 to three
                // digits.
                return string.Format("{0:D}.{1:D}.{2:D} Patch {3:D3}",
                    (major >> 16) & 0xffff,
                    (short)major,
                    (minor >> 16) & 0xffff,
                    (short)minor % 1000);
            }
        }

        /// <summary>
        /// A nonzero version enables the button; its Tag takes csDownloadURL when present (text
        /// "Update"), or else csFileURL.
        /// </summary>
        private void UpdateTab1()
        {
            VersionInfo viTemp = m_updaterInstance.LatestVersion;
            label_NewVer1.Text = TranslateVersionNumber(viTemp.lLatestVersion);
            label_releaseDate1.Text = viTemp.csReleaseDate;
            richTextBox_NewNote1.Text = viTemp.csDescription;

            if (viTemp.lLatestVersion != 0)
            {
                button_package1.Enabled = true;
                if (string.IsNullOrEmpty(viTemp.csDownloadURL))
                {
                    button_package1.Text = "Get Installation Package";
                    button_package1.Tag = viTemp.csFileURL;
                }
                else
                {
                    button_package1.Text = "Update";
                    button_package1.Tag = viTemp.csDownloadURL;
                }
            }
            else
            {
                button_package1.Enabled = false;
                button_package1.Tag = null;
            }
            // Checked last, so it disables the button even when a version and csDownloadURL were
            // set above.
            if (string.IsNullOrEmpty(viTemp.csFileURL))
            {
                button_package1.Enabled = false;
                button_package1.Tag = null;
            }
        }

        /// <summary>
        /// A version of 0 means no patch: the label says so, while the release date and notes keep
        /// their designer text.
        /// </summary>
        private void UpdateTab2()
        {
            VersionInfo viTemp = m_updaterInstance.LatestPatch;
            if (viTemp.lLatestVersion == 0)
            {
                label_NewVer2.Text = "No patch existed.";
                button_package2.Enabled = false;
                button_package2.Tag = null;
                return;
            }

            label_NewVer2.Text = TranslateVersionNumber(viTemp.lLatestVersion);
            label_releaseDate2.Text = viTemp.csReleaseDate;
            richTextBox_NewNote2.Text = viTemp.csDescription;
            // Unlike the first tab, the missing csFileURL case is decided before the Tag is
            // chosen, with the same outcome.
            if (string.IsNullOrEmpty(viTemp.csFileURL))
            {
                button_package2.Enabled = false;
                button_package2.Tag = null;
                return;
            }
            else
            {
                button_package2.Enabled = true;
                if (string.IsNullOrEmpty(viTemp.csDownloadURL))
                {
                    button_package2.Text = "Get Installation Package";
                    button_package2.Tag = viTemp.csFileURL;
                    return;
                }
                else
                {
                    button_package2.Text = "Update";
                    button_package2.Tag = viTemp.csDownloadURL;
                    return;
                }
            }
        }

        /// <summary>
        /// The button starts disabled on every call, and only a selected tool with a version and a
        /// csFileURL enables it.
        /// </summary>
        private void UpdateTab3()
        {
            button_package3.Tag = null;
            button_package3.Enabled = false;

            ArrayList relTools = m_updaterInstance.RelativeTools;
            // An empty list also disables the combo for the rest of the dialog's life.
            if (relTools.Count == 0)
            {
                label_NewVer3.Text = "No relative tools existed.";
                button_package3.Enabled = false;
                button_package3.Tag = null;
                comboBox_rel.Enabled = false;
                return;
            }

            if (comboBox_rel.Items.Count == 0)
            {
                return;
            }

            // Assigning SelectedIndex raises SelectedIndexChanged, which calls this method again
            // with a valid index; the outer call then carries on and repeats the same fill.
            if (comboBox_rel.SelectedIndex < 0)
            {
                comboBox_rel.SelectedIndex = 0;
            }
            // Clamps to the last entry if the combo holds more items than the list.
            if (comboBox_rel.SelectedIndex >= relTools.Count)
            {
                comboBox_rel.SelectedIndex = relTools.Count - 1;
            }

            VersionInfo viTemp = (VersionInfo)relTools[comboBox_rel.SelectedIndex];
            if (viTemp.lLatestVersion == 0)
            {
                label_NewVer3.Text = "No tool info.";
                label_releaseDate3.Text = "";
                richTextBox_NewNote3.Text = "";
                button_package3.Enabled = false;
                button_package3.Tag = null;
                return;
            }

            label_NewVer3.Text = TranslateVersionNumber(viTemp.lLatestVersion);
            label_releaseDate3.Text = viTemp.csReleaseDate;
            richTextBox_NewNote3.Text = viTemp.csDescription;
            if (string.IsNullOrEmpty(viTemp.csFileURL))
            {
                button_package3.Enabled = false;
                button_package3.Tag = null;
                return;
            }
            else
            {
                button_package3.Enabled = true;
                // This first Tag is replaced in both branches below.
                button_package3.Tag = viTemp.csFileURL;
                if (string.IsNullOrEmpty(viTemp.csDownloadURL))
                {
                    button_package3.Text = "Get Installation Package";
                    button_package3.Tag = viTemp.csFileURL;
                    return;
                }
                else
                {
                    button_package3.Text = "Update";
                    button_package3.Tag = viTemp.csDownloadURL;
                    return;
                }
            }
        }

        /// <summary>
        /// Unchecked writes a period of 0; checked writes the parsed number (e.g. "30" gives 30),
        /// while text that does not parse writes nothing. Closing by the title bar skips this
        /// write.
        /// </summary>
        private void button_Close_Click(object sender, EventArgs e)
        {
            int period = 0;
            if (checkBox1.Checked == false)
            {
                m_updaterInstance.RestoreRegPeriod(ref period);
            }
            else
            {
                if (int.TryParse(textBox_period.Text, out period))
                {
                    m_updaterInstance.RestoreRegPeriod(ref period);
                }
            }
            this.Close();
        }

        /// <summary>
        /// Refreshes the third tab for the newly chosen tool.
        /// </summary>
        private void comboBox_rel_SelectedIndexChanged(object sender, EventArgs e)
        {
            UpdateTab3();
        }

        private void Form1_Load(object sender, EventArgs e)
        {
            // Built here rather than in the constructor; any earlier folder of the same name is
            // deleted with its contents before being recreated, and failures are ignored.
            strTempFolderPath = Path.GetTempPath() + strTempFolderName + "\\";

            try
            {
                if (Directory.Exists(strTempFolderPath))
                {
                    Directory.Delete(strTempFolderPath, true);
                }
                Directory.CreateDirectory(strTempFolderPath);
            }
            catch
            {
            }
 
        }

        /// <summary>
        /// Removes the temp folder and everything downloaded or extracted into it; errors, such as
        /// files still in use, are ignored.
        /// </summary>
        private void Form1_FormClosed(object sender, FormClosedEventArgs e)
        {
            try
            {
                if (Directory.Exists(strTempFolderPath))
                {
                    Directory.Delete(strTempFolderPath, true);
                }
            }
            catch (Exception)
            { 
                
            }
        }
    }
}
