/*
 * Designer part of the results control. It creates the tree docked to fill the control and an
 * image list of 16-by-16, 8-bit icons, and it wires column clicks to the sorting handler. Dispose
 * releases the components container, which owns the image list.
 */
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using TreeListViewControls;
namespace GalnoBex.Controls
{
    partial class TreeListViewSearchCriteria
    {
        private System.ComponentModel.IContainer components;
        protected TreeListViewControls.TreeListView lvResults;

        /// <summary>
        /// Handed to the column controller's InitImageList each time the columns are rebuilt.
        /// </summary>
        private System.Windows.Forms.ImageList imageList;
        private System.Windows.Forms.ColumnHeader columnHeader1;
        private System.Windows.Forms.ColumnHeader columnHeader2;

        /// <summary> 
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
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
            this.components = new System.ComponentModel.Container();
            this.imageList = new System.Windows.Forms.ImageList(this.components);
            this.lvResults = new TreeListViewControls.TreeListView();
            this.columnHeader1 = new System.Windows.Forms.ColumnHeader();
            this.columnHeader2 = new System.Windows.Forms.ColumnHeader();
            this.SuspendLayout();
            // 
            // imageList
            // 
            this.imageList.ColorDepth = System.Windows.Forms.ColorDepth.Depth8Bit;
            this.imageList.ImageSize = new System.Drawing.Size(16, 16);
            this.imageList.TransparentColor = System.Drawing.Color.Transparent;
            // 
            // lvResults
            // 
            this.lvResults.Dock = System.Windows.Forms.DockStyle.Fill;
            this.lvResults.Location = new System.Drawing.Point(0, 0);
            this.lvResults.Name = "lvResults";
            this.lvResults.Size = new System.Drawing.Size(823, 150);
            this.lvResults.TabIndex = 0;
            this.lvResults.ColumnClick += new System.Windows.Forms.ColumnClickEventHandler(this.lvResults_ColumnClick);
            // 
            // TreeListViewSearchCriteria
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.lvResults);
            this.Name = "TreeListViewSearchCriteria";
            this.Size = new System.Drawing.Size(823, 150);
            this.ResumeLayout(false);

        }
        #endregion
    }
}
