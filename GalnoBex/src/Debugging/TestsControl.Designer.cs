using System.ComponentModel;
using System.Windows.Forms;

namespace GalnoBex.Debugging
{
    partial class TestsControl
    {
        /// <summary> 
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary> 
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code

        /// <summary> 
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.panelTop = new System.Windows.Forms.Panel();
            this.labelTitle = new System.Windows.Forms.Label();
            this.panelTests = new System.Windows.Forms.Panel();
            this.panelBottom = new System.Windows.Forms.Panel();
            this.checkBoxTLS = new System.Windows.Forms.CheckBox();
            this.checkBoxSSL = new System.Windows.Forms.CheckBox();
            this.panel1 = new System.Windows.Forms.Panel();
            this.buttonForceStop = new System.Windows.Forms.Button();
            this.buttonStop = new System.Windows.Forms.Button();
            this.buttonStart = new System.Windows.Forms.Button();
            this.buttonCopyResults = new System.Windows.Forms.Button();
            this.saveFileDialog = new System.Windows.Forms.SaveFileDialog();
            this.buttonViewResults = new System.Windows.Forms.Button();
            this.panelTop.SuspendLayout();
            this.panelBottom.SuspendLayout();
            this.panel1.SuspendLayout();
            this.SuspendLayout();
            // 
            // panelTop
            // 
            this.panelTop.Controls.Add(this.labelTitle);
            this.panelTop.Dock = System.Windows.Forms.DockStyle.Top;
            this.panelTop.Location = new System.Drawing.Point(0, 0);
            this.panelTop.Name = "panelTop";
            this.panelTop.Size = new System.Drawing.Size(608, 33);
            this.panelTop.TabIndex = 0;
            // 
            // labelTitle
            // 
            this.labelTitle.AutoSize = true;
            this.labelTitle.Font = new System.Drawing.Font("Microsoft Sans Serif", 20F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.labelTitle.Location = new System.Drawing.Point(3, 0);
            this.labelTitle.Name = "labelTitle";
            this.labelTitle.Size = new System.Drawing.Size(82, 31);
            this.labelTitle.TabIndex = 0;
            this.labelTitle.Text = "Tests";
            // 
            // panelTests
            // 
            this.panelTests.AutoScroll = true;
            this.panelTests.Dock = System.Windows.Forms.DockStyle.Fill;
            this.panelTests.Location = new System.Drawing.Point(0, 33);
            this.panelTests.Name = "panelTests";
            this.panelTests.Size = new System.Drawing.Size(608, 257);
            this.panelTests.TabIndex = 1;
            // 
            // panelBottom
            // 
            this.panelBottom.Controls.Add(this.buttonViewResults);
            this.panelBottom.Controls.Add(this.buttonCopyResults);
            this.panelBottom.Controls.Add(this.checkBoxTLS);
            this.panelBottom.Controls.Add(this.checkBoxSSL);
            this.panelBottom.Controls.Add(this.panel1);
            this.panelBottom.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.panelBottom.Location = new System.Drawing.Point(0, 290);
            this.panelBottom.Name = "panelBottom";
            this.panelBottom.Size = new System.Drawing.Size(608, 37);
            this.panelBottom.TabIndex = 2;
            // 
            // checkBoxTLS
            // 
            this.checkBoxTLS.AutoSize = true;
            this.checkBoxTLS.Checked = true;
            this.checkBoxTLS.CheckState = System.Windows.Forms.CheckState.Checked;
            this.checkBoxTLS.Location = new System.Drawing.Point(61, 10);
            this.checkBoxTLS.Name = "checkBoxTLS";
            this.checkBoxTLS.Size = new System.Drawing.Size(46, 17);
            this.checkBoxTLS.TabIndex = 5;
            this.checkBoxTLS.Text = "TLS";
            this.checkBoxTLS.UseVisualStyleBackColor = true;
            this.checkBoxTLS.Visible = false;
            this.checkBoxTLS.CheckedChanged += new System.EventHandler(this.checkBox1_CheckedChanged);
            // 
            // checkBoxSSL
            // 
            this.checkBoxSSL.AutoSize = true;
            this.checkBoxSSL.Checked = true;
            this.checkBoxSSL.CheckState = System.Windows.Forms.CheckState.Checked;
            this.checkBoxSSL.Location = new System.Drawing.Point(9, 10);
            this.checkBoxSSL.Name = "checkBoxSSL";
            this.checkBoxSSL.Size = new System.Drawing.Size(46, 17);
            this.checkBoxSSL.TabIndex = 4;
            this.checkBoxSSL.Text = "SSL";
            this.checkBoxSSL.UseVisualStyleBackColor = true;
            this.checkBoxSSL.Visible = false;
            this.checkBoxSSL.CheckedChanged += new System.EventHandler(this.checkBox1_CheckedChanged);
            // 
            // panel1
            // 
            this.panel1.Controls.Add(this.buttonForceStop);
            this.panel1.Controls.Add(this.buttonStop);
            this.panel1.Controls.Add(this.buttonStart);
            this.panel1.Dock = System.Windows.Forms.DockStyle.Right;
            this.panel1.Location = new System.Drawing.Point(304, 0);
            this.panel1.Name = "panel1";
            this.panel1.Size = new System.Drawing.Size(304, 37);
            this.panel1.TabIndex = 3;
            // 
            // buttonForceStop
            // 
            this.buttonForceStop.Location = new System.Drawing.Point(212, 6);
            this.buttonForceStop.Name = "buttonForceStop";
            this.buttonForceStop.Size = new System.Drawing.Size(84, 23);
            this.buttonForceStop.TabIndex = 2;
            this.buttonForceStop.Text = "Force Stop All";
            this.buttonForceStop.UseVisualStyleBackColor = true;
            this.buttonForceStop.Click += new System.EventHandler(this.button1_Click);
            // 
            // buttonStop
            // 
            this.buttonStop.Location = new System.Drawing.Point(131, 6);
            this.buttonStop.Name = "buttonStop";
            this.buttonStop.Size = new System.Drawing.Size(75, 23);
            this.buttonStop.TabIndex = 1;
            this.buttonStop.Text = "Stop All";
            this.buttonStop.UseVisualStyleBackColor = true;
            this.buttonStop.Click += new System.EventHandler(this.buttonStop_Click);
            // 
            // buttonStart
            // 
            this.buttonStart.Location = new System.Drawing.Point(50, 6);
            this.buttonStart.Name = "buttonStart";
            this.buttonStart.Size = new System.Drawing.Size(75, 23);
            this.buttonStart.TabIndex = 0;
            this.buttonStart.Text = "Start All";
            this.buttonStart.UseVisualStyleBackColor = true;
            this.buttonStart.Click += new System.EventHandler(this.buttonStart_Click);
            // 
            // buttonCopyResults
            // 
            this.buttonCopyResults.Location = new System.Drawing.Point(3, 6);
            this.buttonCopyResults.Name = "buttonCopyResults";
            this.buttonCopyResults.Size = new System.Drawing.Size(134, 23);
            this.buttonCopyResults.TabIndex = 6;
            this.buttonCopyResults.Text = "Save Detailed Results";
            this.buttonCopyResults.UseVisualStyleBackColor = true;
            this.buttonCopyResults.Click += new System.EventHandler(this.buttonCopyResults_Click);
            // 
            // buttonViewResults
            // 
            this.buttonViewResults.Location = new System.Drawing.Point(143, 6);
            this.buttonViewResults.Name = "buttonViewResults";
            this.buttonViewResults.Size = new System.Drawing.Size(137, 23);
            this.buttonViewResults.TabIndex = 7;
            this.buttonViewResults.Text = "View Detailed Results";
            this.buttonViewResults.UseVisualStyleBackColor = true;
            this.buttonViewResults.Click += new System.EventHandler(this.buttonViewResults_Click);
            // 
            // TestsControl
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.panelTests);
            this.Controls.Add(this.panelBottom);
            this.Controls.Add(this.panelTop);
            this.Name = "TestsControl";
            this.Size = new System.Drawing.Size(608, 327);
            this.panelTop.ResumeLayout(false);
            this.panelTop.PerformLayout();
            this.panelBottom.ResumeLayout(false);
            this.panelBottom.PerformLayout();
            this.panel1.ResumeLayout(false);
            this.ResumeLayout(false);

        }

        #endregion

        private System.Windows.Forms.Panel panelTop;
        private System.Windows.Forms.Label labelTitle;
        private System.Windows.Forms.Panel panelTests;
        private System.Windows.Forms.Panel panelBottom;
        private System.Windows.Forms.Button buttonStop;
        private System.Windows.Forms.Button buttonStart;
        private System.Windows.Forms.Panel panel1;
        private System.Windows.Forms.Button buttonForceStop;
        private System.Windows.Forms.CheckBox checkBoxSSL;
        private System.Windows.Forms.CheckBox checkBoxTLS;
        private System.Windows.Forms.Button buttonCopyResults;
        private System.Windows.Forms.SaveFileDialog saveFileDialog;
        private System.Windows.Forms.Button buttonViewResults;
    }
}
