/*
 * frmMain creates, places and counts these windows. Each one reports back only through ShowToFront
 * and its closing, and the closing frees its slot in frmMain's popup list.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace VelbeNor
{
    /// <summary>
    /// A small top-most window for one new event: its customer, time and type. A click brings the
    /// main window to the front and closes it; with a time limit above 0 it closes by itself.
    /// </summary>
    public class frmPopup : Form
    {
        private frmMain m_main;
        private System.ComponentModel.IContainer components;
        private Label labelCustomer;
        private Label labelTime;
        private Label labelType;
        private Timer timerClose;

        /// <summary>
        /// A closeAfterSeconds of 10 sets a 10000 ms timer; 0 or less never starts it. Type 0 is
        /// shown as IP and any other value as Radio.
        /// </summary>
        public frmPopup(frmMain main, PatrolRid rid, int closeAfterSeconds)
        {
            InitializeComponent();
            m_main = main;
            labelCustomer.Text = rid.IdCustomer + " - " + rid.Description;
            labelTime.Text = rid.Timet.ToString();
            labelType.Text = rid.Type == 0 ? "IP" : "Radio";

            if (closeAfterSeconds > 0)
            {
                timerClose.Interval = closeAfterSeconds * 1000;
                timerClose.Start();
            }
        }

        /// <summary>
        /// The labels share this handler because they cover most of the form.
        /// </summary>
        private void frmPopup_Click(object sender, EventArgs e)
        {
            m_main.ShowToFront();
            Close();
        }

        private void timerClose_Tick(object sender, EventArgs e)
        {
            // Stopped first so that no second tick fires while the form closes.
            timerClose.Stop();
            Close();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// The manual start position keeps the Location that frmMain sets.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.labelCustomer = new System.Windows.Forms.Label();
            this.labelTime = new System.Windows.Forms.Label();
            this.labelType = new System.Windows.Forms.Label();
            this.timerClose = new System.Windows.Forms.Timer(this.components);
            this.SuspendLayout();
            // 
            // labelCustomer
            // 
            this.labelCustomer.Font = new System.Drawing.Font(this.Font, System.Drawing.FontStyle.Bold);
            this.labelCustomer.Location = new System.Drawing.Point(12, 9);
            this.labelCustomer.Name = "labelCustomer";
            this.labelCustomer.Size = new System.Drawing.Size(256, 20);
            this.labelCustomer.Click += new System.EventHandler(this.frmPopup_Click);
            // 
            // labelTime
            // 
            this.labelTime.Location = new System.Drawing.Point(12, 33);
            this.labelTime.Name = "labelTime";
            this.labelTime.Size = new System.Drawing.Size(256, 20);
            this.labelTime.Click += new System.EventHandler(this.frmPopup_Click);
            // 
            // labelType
            // 
            this.labelType.Location = new System.Drawing.Point(12, 57);
            this.labelType.Name = "labelType";
            this.labelType.Size = new System.Drawing.Size(256, 20);
            this.labelType.Click += new System.EventHandler(this.frmPopup_Click);
            // 
            // timerClose
            // 
            this.timerClose.Tick += new System.EventHandler(this.timerClose_Tick);
            // 
            // frmPopup
            // 
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.Color.LightYellow;
            this.ClientSize = new System.Drawing.Size(280, 86);
            this.Controls.Add(this.labelType);
            this.Controls.Add(this.labelTime);
            this.Controls.Add(this.labelCustomer);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedToolWindow;
            this.Name = "frmPopup";
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.Manual;
            this.Text = Properties.strings.frmPopupTitle;
            this.TopMost = true;
            this.Click += new System.EventHandler(this.frmPopup_Click);
            this.ResumeLayout(false);

        }
    }
}
