/*
 * Copies the items of a MenuStrip into a ContextMenuStrip so the same commands can be reached from
 * a right-click menu. Each top-level item is cloned recursively through Clone, which rebuilds menu
 * items, separators and buttons with their visual and check properties. Each clone keeps its
 * source item in Tag, and a shared click handler forwards clicks on the copy to the source with
 * PerformClick. Any later changes to the source items are not carried over to the copies.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace GalnoBex.Controls
{
    public static class MenuStripToContextMenu
    {
        /// <summary>
        /// Appends clones of every top-level item to the end of the context menu; items already in
        /// the context menu are kept. Items whose type Clone does not handle come back as null and
        /// are skipped.
        /// </summary>
        public static void AdjustContextMenu(this MenuStrip menuStrip, ContextMenuStrip contextMenuStrip, Font font)
        {
            foreach (ToolStripItem i in menuStrip.Items)
            {
                ToolStripItem destMenuItem = i.Clone(font);
                if (destMenuItem != null)
                {
                    contextMenuStrip.Items.Add(destMenuItem);
                }
            }
        }
        /// <summary>
        /// Same as the three-argument overload with a null font, so each clone keeps its source
        /// item's own Font and ForeColor.
        /// </summary>
        public static void AdjustContextMenu(this MenuStrip menuStrip, ContextMenuStrip contextMenuStrip)
        {
            AdjustContextMenu(menuStrip, contextMenuStrip, null);
        }

        /// <summary>
        /// Builds a detached copy of a menu item, separator or button and returns null for any
        /// other item type. Menu items recurse into DropDownItems, so a whole submenu tree is
        /// copied and unsupported children are dropped.
        /// </summary>
        public static ToolStripItem Clone(this ToolStripItem sourceItem, Font font)
        {
            ToolStripItem destMenuItem = null;
            
            if(sourceItem is ToolStripMenuItem)
            {
                ToolStripMenuItem sourceMenuItem = (ToolStripMenuItem)sourceItem;
                
                destMenuItem = new ToolStripMenuItem(sourceItem.Text);
                // The copy has no handlers of its own; this handler finds the source through Tag,
                // which is set below, and re-raises the click there.
                destMenuItem.Click += destMenuItem_Click;
                ((ToolStripMenuItem)destMenuItem).ShortcutKeys = sourceMenuItem.ShortcutKeys;
                ((ToolStripMenuItem)destMenuItem).ShowShortcutKeys = sourceMenuItem.ShowShortcutKeys;
                ((ToolStripMenuItem)destMenuItem).Checked = sourceMenuItem.Checked;
                ((ToolStripMenuItem)destMenuItem).CheckOnClick = sourceMenuItem.CheckOnClick;
                ((ToolStripMenuItem)destMenuItem).CheckState = sourceMenuItem.CheckState;

                // Recursion passes the same font down, so the override applies at every submenu
                // depth.
                foreach(ToolStripItem i in sourceMenuItem.DropDownItems)
                {
                    ToolStripItem destMenuItem2 = i.Clone(font);
                    if(destMenuItem2 != null)
                    {
                        ((ToolStripMenuItem)destMenuItem).DropDownItems.Add(destMenuItem2);
                    }
                }
            }
            else if (sourceItem is ToolStripSeparator)
            {
                ToolStripSeparator sourceMenuItem = (ToolStripSeparator)sourceItem;
                destMenuItem = new ToolStripSeparator();
            }
            else if (sourceItem is ToolStripButton)
            {
                ToolStripButton sourceMenuItem = (ToolStripButton)sourceItem;
                destMenuItem = new ToolStripButton(sourceItem.Text);
                destMenuItem.Click += destMenuItem_Click;
                ((ToolStripButton)destMenuItem).Checked = sourceMenuItem.Checked;
                ((ToolStripButton)destMenuItem).CheckOnClick = sourceMenuItem.CheckOnClick;
                ((ToolStripButton)destMenuItem).CheckState = sourceMenuItem.CheckState;
            }
            else
                return null;

            // Tag links the copy back to its source; destMenuItem_Click depends on it to forward
            // clicks.
            destMenuItem.Tag = sourceItem;
            destMenuItem.AccessibleName = sourceItem.AccessibleName;
            destMenuItem.AccessibleName = sourceItem.AccessibleName;
            destMenuItem.AccessibleRole = sourceItem.AccessibleRole;
            destMenuItem.Alignment = sourceItem.Alignment;
            destMenuItem.AllowDrop = sourceItem.AllowDrop;
            destMenuItem.Anchor = sourceItem.Anchor;
            destMenuItem.AutoSize = sourceItem.AutoSize;
            destMenuItem.AutoToolTip = sourceItem.AutoToolTip;
            destMenuItem.BackColor = sourceItem.BackColor;
            destMenuItem.BackgroundImage = sourceItem.BackgroundImage;
            destMenuItem.BackgroundImageLayout = sourceItem.BackgroundImageLayout;
            destMenuItem.DisplayStyle = sourceItem.DisplayStyle;
            destMenuItem.Dock = sourceItem.Dock;
            destMenuItem.DoubleClickEnabled = sourceItem.DoubleClickEnabled;
            destMenuItem.Enabled = sourceItem.Enabled;

            // With an override font, only the bold style is carried over from the source. For
            // example, a bold source with a 9pt override becomes a 9pt bold item, and the text
            // colour is forced to black.
            if(font == null)
            {
                destMenuItem.Font = sourceItem.Font;
                destMenuItem.ForeColor = sourceItem.ForeColor;
            }
            else
            {
                FontStyle style = FontStyle.Regular;
                if (sourceItem.Font.Bold)
                    style = FontStyle.Bold;
                destMenuItem.Font = new Font(font, style);
                destMenuItem.ForeColor = Color.Black;
            }

            destMenuItem.Image = sourceItem.Image;
            destMenuItem.ImageAlign = sourceItem.ImageAlign;
            destMenuItem.ImageScaling = sourceItem.ImageScaling;
            destMenuItem.ImageTransparentColor = sourceItem.ImageTransparentColor;
            destMenuItem.Margin = sourceItem.Margin;
            destMenuItem.MergeAction = sourceItem.MergeAction;
            destMenuItem.MergeIndex = sourceItem.MergeIndex;
            destMenuItem.Name = sourceItem.Name;
            destMenuItem.Overflow = sourceItem.Overflow;
            destMenuItem.Padding = sourceItem.Padding;
            destMenuItem.RightToLeft = sourceItem.RightToLeft;
            destMenuItem.Text = sourceItem.Text;
            destMenuItem.TextAlign = sourceItem.TextAlign;
            destMenuItem.TextDirection = sourceItem.TextDirection;
            destMenuItem.TextImageRelation = sourceItem.TextImageRelation;
            destMenuItem.ToolTipText = sourceItem.ToolTipText;
            destMenuItem.Available = sourceItem.Available;
            // Size is copied only for fixed-size items, because auto-sized items compute their own
            // size from their content.
            if (!sourceItem.AutoSize)
            {
                destMenuItem.Size = sourceItem.Size;
            }

            return destMenuItem;
        }

        /// <summary>
        /// Shared by all clones; clicking a copy calls PerformClick on the source item stored in
        /// Tag, so the source's own Click handlers run. Nothing happens if Tag holds no
        /// ToolStripItem.
        /// </summary>
        static void destMenuItem_Click(object sender, EventArgs e)
        {
            ToolStripItem toolStripItem = (ToolStripItem)sender;
            if (toolStripItem.Tag is ToolStripItem)
            {
                ((ToolStripItem)toolStripItem.Tag).PerformClick();
            }
        }
    }
}
