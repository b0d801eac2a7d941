/*
 * Defines a hidden tool window containing a read-only text box that accumulates log lines appended
 * from any thread.
 */
using System;
using System.Windows.Forms;

namespace Torritix.NamedPipeRPC
{
    public class NamedPipeMainForm : Form
    {
        private System.ComponentModel.IContainer components;
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private System.Windows.Forms.RichTextBox logText;
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(NamedPipeMainForm));
            this.logText = new System.Windows.Forms.RichTextBox();
            this.SuspendLayout();
            // 
            // logText
            // 
            resources.ApplyResources(this.logText, "logText");
            this.logText.Name = "logText";
            this.logText.ReadOnly = true;
            // 
            // NamedPipeMainForm
            // 
            resources.ApplyResources(this, "$this");
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ControlBox = false;
            this.Controls.Add(this.logText);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.SizableToolWindow;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "NamedPipeMainForm";
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.ResumeLayout(false);

        }

        public NamedPipeMainForm()
        {
            InitializeComponent();
            this.Load += new EventHandler(NamedPipeMainForm_Load);
            // Zero opacity, together with the off-screen position set on load, keeps the form
            // invisible even when shown.
            this.Opacity = 0;
        }

        void NamedPipeMainForm_Load(object sender, EventArgs e)
        {
            // Moves the form up and left by twice its own size, so a 300x200 form goes to (-600,
            // -400).
            this.Location = new System.Drawing.Point(-this.Size.Width * 2, -this.Size.Height * 2);
        }

        private delegate void AppendStringDelegate(string str);

        /// <summary>
        /// Calls from other threads are reposted to the UI thread with BeginInvoke and return
        /// immediately. On the UI thread, the line is appended, separated from earlier text by
        /// CRLF.
        /// </summary>
        public void AppendString(string str)
        {
            if (this.InvokeRequired)
            {
                base.BeginInvoke(new AppendStringDelegate(AppendString), str);
                return;
            }
            if (string.IsNullOrEmpty(logText.Text))
                logText.Text = str;
            else
                logText.Text += "\r\n" + str;
        }
    }
}
