namespace Renronia.Logging {
    partial class FormLogsLive {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing) {
            if (disposing && (components != null)) {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent() {
            this.listviewLogsLive1 = new Renronia.Logging.ListviewLogsLive();
            this.panelButtons = new System.Windows.Forms.Panel();
            this.checkBoxAutoScroll = new System.Windows.Forms.CheckBox();
            this.buttonSave = new System.Windows.Forms.Button();
            this.saveFileDialog = new System.Windows.Forms.SaveFileDialog();
            this.panelButtons.SuspendLayout();
            this.SuspendLayout();
            // 
            // listviewLogsLive1
            // 
            this.listviewLogsLive1.AutoScroll = true;
            this.listviewLogsLive1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.listviewLogsLive1.Location = new System.Drawing.Point(0, 22);
            this.listviewLogsLive1.Name = "listviewLogsLive1";
            this.listviewLogsLive1.Size = new System.Drawing.Size(726, 321);
            this.listviewLogsLive1.TabIndex = 0;
            this.listviewLogsLive1.LogDoubleClick += new System.EventHandler(this.listviewLogsLive1_LogDoubleClick);
            // 
            // panelButtons
            // 
            this.panelButtons.Controls.Add(this.buttonSave);
            this.panelButtons.Controls.Add(this.checkBoxAutoScroll);
            this.panelButtons.Dock = System.Windows.Forms.DockStyle.Top;
            this.panelButtons.Location = new System.Drawing.Point(0, 0);
            this.panelButtons.Name = "panelButtons";
            this.panelButtons.Padding = new System.Windows.Forms.Padding(5, 0, 0, 0);
            this.panelButtons.Size = new System.Drawing.Size(726, 22);
            this.panelButtons.TabIndex = 3;
            // 
            // checkBoxAutoScroll
            // 
            this.checkBoxAutoScroll.AutoSize = true;
            this.checkBoxAutoScroll.Checked = true;
            this.checkBoxAutoScroll.CheckState = System.Windows.Forms.CheckState.Checked;
            this.checkBoxAutoScroll.Dock = System.Windows.Forms.DockStyle.Left;
            this.checkBoxAutoScroll.Location = new System.Drawing.Point(5, 0);
            this.checkBoxAutoScroll.Name = "checkBoxAutoScroll";
            this.checkBoxAutoScroll.Size = new System.Drawing.Size(77, 22);
            this.checkBoxAutoScroll.TabIndex = 1;
            this.checkBoxAutoScroll.Text = "Auto Scroll";
            this.checkBoxAutoScroll.UseVisualStyleBackColor = true;
            this.checkBoxAutoScroll.CheckedChanged += new System.EventHandler(this.checkBoxAutoScroll_CheckedChanged);
            // 
            // buttonSave
            // 
            this.buttonSave.Dock = System.Windows.Forms.DockStyle.Left;
            this.buttonSave.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.buttonSave.Location = new System.Drawing.Point(82, 0);
            this.buttonSave.Name = "buttonSave";
            this.buttonSave.Size = new System.Drawing.Size(75, 22);
            this.buttonSave.TabIndex = 2;
            this.buttonSave.Text = "Save";
            this.buttonSave.UseVisualStyleBackColor = true;
            this.buttonSave.Click += new System.EventHandler(this.buttonSave_Click);
            // 
            // FormLogsLive
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(726, 343);
            this.Controls.Add(this.listviewLogsLive1);
            this.Controls.Add(this.panelButtons);
            this.Name = "FormLogsLive";
            this.Text = "Application Logs";
            this.TopMost = true;
            this.panelButtons.ResumeLayout(false);
            this.panelButtons.PerformLayout();
            this.ResumeLayout(false);
        }

        #endregion

        private ListviewLogsLive listviewLogsLive1;
        protected System.Windows.Forms.Panel panelButtons;
        private System.Windows.Forms.Button buttonSave;
        private System.Windows.Forms.CheckBox checkBoxAutoScroll;
        private System.Windows.Forms.SaveFileDialog saveFileDialog;
    }
}
