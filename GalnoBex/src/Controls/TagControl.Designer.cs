namespace GalnoBex.Controls
{
    partial class TagControl
    {
        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.panelScroll = new System.Windows.Forms.Panel();
            this.panelDummyScroll = new System.Windows.Forms.Panel();
            this.labelDebug = new System.Windows.Forms.Label();
            this.panelScroll.SuspendLayout();
            this.SuspendLayout();
            // 
            // panelScroll
            // 
            this.panelScroll.AutoScroll = true;
            this.panelScroll.Controls.Add(this.panelDummyScroll);
            this.panelScroll.Dock = System.Windows.Forms.DockStyle.Fill;
            this.panelScroll.Location = new System.Drawing.Point(0, 0);
            this.panelScroll.Name = "panelScroll";
            this.panelScroll.Size = new System.Drawing.Size(150, 150);
            this.panelScroll.TabIndex = 0;
            this.panelScroll.Scroll += new System.Windows.Forms.ScrollEventHandler(this.panelScroll_Scroll);
            this.panelScroll.Paint += new System.Windows.Forms.PaintEventHandler(this.panelScroll_Paint);
            this.panelScroll.MouseClick += new System.Windows.Forms.MouseEventHandler(this.panelScroll_MouseClick);
            this.panelScroll.MouseMove += new System.Windows.Forms.MouseEventHandler(this.panelScroll_MouseMove);
            // 
            // panelDummyScroll
            // 
            this.panelDummyScroll.BackColor = System.Drawing.Color.Transparent;
            this.panelDummyScroll.Location = new System.Drawing.Point(83, 95);
            this.panelDummyScroll.Name = "panelDummyScroll";
            this.panelDummyScroll.Size = new System.Drawing.Size(1, 1);
            this.panelDummyScroll.TabIndex = 0;
            // 
            // labelDebug
            // 
            this.labelDebug.AutoSize = true;
            this.labelDebug.Location = new System.Drawing.Point(0, 0);
            this.labelDebug.Name = "labelDebug";
            this.labelDebug.Size = new System.Drawing.Size(35, 13);
            this.labelDebug.TabIndex = 2;
            this.labelDebug.Text = "label1";
            this.labelDebug.Visible = false;
            // 
            // TagControl
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.labelDebug);
            this.Controls.Add(this.panelScroll);
            this.DoubleBuffered = true;
            this.Name = "TagControl";
            this.panelScroll.ResumeLayout(false);
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        private System.Windows.Forms.Panel panelScroll;
        private System.Windows.Forms.Panel panelDummyScroll;
        private System.Windows.Forms.Label labelDebug;
    }
}
