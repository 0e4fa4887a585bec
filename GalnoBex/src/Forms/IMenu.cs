using System.Collections.Generic;
using System.Drawing;

namespace GalnoBex.Forms
{
    /// <summary>
    /// Menu interface for setting menu items.
    /// </summary>
    public interface IMenu
    {
        /// <summary>
        /// The display text for the menu item.
        /// </summary>
        string Title { get; set; }

        /// <summary>
        /// The menu icon.
        /// </summary>
        Image GetIcon(IconSize size);

        /// <summary>
        /// True if the menu item should be Enabled.
        /// </summary>
        bool Enabled { get; }

        /// <summary>
        /// Used to return child menu items.
        /// </summary>
        /// <returns>Child menu items</returns>
        List<IMenu> GetChildMenus();
    }
    /// <summary>
    /// Tag is settable from outside, so callers can attach any object before DoAction runs.
    /// </summary>
    public interface IAction
    {
        object Tag { get; set; }

        void DoAction();
    }
    /// <summary>
    /// Both flags are settable independently.
    /// </summary>
    public interface IMenuFlash
    {
        bool Flash { get; set; }
        bool IsOn { get; set; }
    }
}
