namespace Renronia.Reporting {
    partial class ListviewReportForm {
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
            this.components = new System.ComponentModel.Container();
            Microsoft.Reporting.WinForms.ReportDataSource reportDataSource1 = new Microsoft.Reporting.WinForms.ReportDataSource();
            Microsoft.Reporting.WinForms.ReportDataSource reportDataSource2 = new Microsoft.Reporting.WinForms.ReportDataSource();
            this.GenericReportBindingSource = new System.Windows.Forms.BindingSource(this.components);
            this.ReportDataBindingSource = new System.Windows.Forms.BindingSource(this.components);
            this.reportViewer1 = new Microsoft.Reporting.WinForms.ReportViewer();
            ((System.ComponentModel.ISupportInitialize)(this.GenericReportBindingSource)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.ReportDataBindingSource)).BeginInit();
            this.SuspendLayout();
            // 
            // GenericReportBindingSource
            // 
            this.GenericReportBindingSource.DataSource = typeof(Renronia.Reporting.GenericReport);
            // 
            // ReportDataBindingSource
            // 
            this.ReportDataBindingSource.DataSource = typeof(Renronia.Reporting.ReportData);
            // 
            // reportViewer1
            // 
            this.reportViewer1.Dock = System.Windows.Forms.DockStyle.Fill;
            reportDataSource1.Name = "Renronia_Reporting_GenericReport";
            reportDataSource1.Value = this.GenericReportBindingSource;
            reportDataSource2.Name = "Renronia_Reporting_ReportData";
            reportDataSource2.Value = this.ReportDataBindingSource;
            this.reportViewer1.LocalReport.DataSources.Add(reportDataSource1);
            this.reportViewer1.LocalReport.DataSources.Add(reportDataSource2);
            this.reportViewer1.LocalReport.ReportEmbeddedResource = "Renronia.Renronia.Reporting.ListviewReport.rdlc";
            this.reportViewer1.Location = new System.Drawing.Point(0, 0);
            this.reportViewer1.Name = "reportViewer1";
            this.reportViewer1.Size = new System.Drawing.Size(732, 297);
            this.reportViewer1.TabIndex = 0;
            this.reportViewer1.ZoomMode = Microsoft.Reporting.WinForms.ZoomMode.PageWidth;
            this.reportViewer1.RenderingComplete += new Microsoft.Reporting.WinForms.RenderingCompleteEventHandler(this.reportViewer1_RenderingComplete);
            // 
            // ListviewReportForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(732, 297);
            this.Controls.Add(this.reportViewer1);
            this.Name = "ListviewReportForm";
            this.ShowIcon = false;
            this.Text = "ListviewReportForm";
            this.WindowState = System.Windows.Forms.FormWindowState.Maximized;
            this.Load += new System.EventHandler(this.ListviewReportForm_Load);
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.ListviewReportForm_FormClosing);
            ((System.ComponentModel.ISupportInitialize)(this.GenericReportBindingSource)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.ReportDataBindingSource)).EndInit();
            this.ResumeLayout(false);
        }

        #endregion

        private Microsoft.Reporting.WinForms.ReportViewer reportViewer1;
        private System.Windows.Forms.BindingSource GenericReportBindingSource;
        private System.Windows.Forms.BindingSource ReportDataBindingSource;
    }
}
