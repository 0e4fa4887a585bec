/*
 * Exposes the protected DropDownLocation of a ToolStripDropDownButton as a read-only public
 * property.
 */
namespace GalnoBex.Controls
{
    public class ToolStripDropDownButtonCustom : System.Windows.Forms.ToolStripDropDownButton
    {
        public System.Drawing.Point DropDownLocationPublic 
        {
            get
            {
                return this.DropDownLocation;
            }
        }
    }
}
