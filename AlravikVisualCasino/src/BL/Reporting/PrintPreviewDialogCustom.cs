using System;
using System.Drawing;
using System.Drawing.Design;
using System.Drawing.Imaging;
using System.Drawing.Printing;
using System.Windows.Forms;

// This class derives from the PrintPreviewDialog class and  
// adds a custom print button on it's tool strip at runtime. 
// The custom print button allows the user to specify which printer, paper size, 
// paper source and pages to print - like the PrintDialog.


namespace Alravik.VisualCasino.BL.Reporting
{
    public class PrintPreviewDialogCustom : PrintPreviewDialog
    {
        public PrintPreviewDialogCustom()
        {
            // Attach the Shown event to the dialog.
            this.Shown += new EventHandler(myPrintPreview_Shown);
        }
        // This procedure adds the custom print button onto the tool strip, when the dialog is shown.
        void myPrintPreview_Shown(object sender, EventArgs e)
        {
            ToolStrip TS;
            ToolStripItem TStripItem;
            ToolStripButton TStripButton;

            // Get a reference to the tool strip and store it in TS.
            TS = (ToolStrip)Controls[1];

            // Store a reference to the default print button. 
            TStripItem = TS.Items[0];

            // Create a new dialog button to print and add it's event handler.
            TStripButton = (ToolStripButton)TS.Items.Add(TStripItem.Text, TStripItem.Image,
            new EventHandler(MyPrintItemClicked));

            // Image only, so the replacement looks like the button it replaces. The text is still
            // copied from the original.
            TStripButton.DisplayStyle = ToolStripItemDisplayStyle.Image;

            // Insert the new print button at the beginning of the tool strip.
            TS.Items.Insert(0, TStripButton);

            // Remove the exising print button from the dialog's tool strip. This will
            // ensure that the original print button's event handler is not called.
            TS.Items.Remove(TStripItem);

        }
        // This procedure handles the custom print button's event handler.
        private void MyPrintItemClicked(object sender, EventArgs e)
        {
            PrintDialog dlg = new PrintDialog();

            try
            {                // Set up the print dialog box wiith the option to allow the 
                // the user to select which pages to print. 
                dlg.AllowSelection = false;
                // Lets the user enter a page range. Selection printing stays off.
                dlg.AllowSomePages = true;
                dlg.ShowNetwork = true;

                dlg.Document = this.Document;
                // The dialog edits the document's own PrinterSettings, so the chosen printer and
                // range stay with the document for later prints.
                dlg.PrinterSettings = this.Document.PrinterSettings;

                // Show the customized print dialog box.
                if (dlg.ShowDialog() == DialogResult.OK)
                {
                    this.Document.PrinterSettings = dlg.PrinterSettings;
                    this.Document.PrinterSettings.PrintRange = dlg.PrinterSettings.PrintRange;

                    // Print the document, taking into account the settings chosen 
                    // by the user in the print dialog box.
                    this.Document.Print();
                }
            }
            catch (Exception ex)
            {
                // Print failures are shown to the user and not propagated, so the preview stays
                // open.
                System.Windows.Forms.MessageBox.Show("Print Error: " + ex.Message);
            }
        }
    }
}
