using System;

namespace GalnoBex.Forms
{
    /// <summary>
    /// FormIdentifier names the kind of form, and ItemIdentifier the item it shows.
    /// </summary>
    public interface IModeless
    {
        /// <summary>
        /// Used to group modeless forms    
        /// </summary>
        string Category { set; get; }
        /// <summary>
        /// Used to display to the user.
        /// </summary>
        string Title { set; get; }
        /// <summary>
        /// Is the type of form this modeless form is showing.
        /// </summary>
        string FormIdentifier { get; }
        /// <summary>
        /// Uniquely identifies the modeless form being displayed.
        /// </summary>
        object ItemIdentifier { get; }

        event System.EventHandler AfterClose;
        event System.EventHandler AfterUpdate;
    }
}
