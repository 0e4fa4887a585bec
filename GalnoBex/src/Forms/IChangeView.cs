/*
 * Contract for a control that switches between named views and reports each switch.
 */
using System;

namespace GalnoBex.Forms
{
    public interface IChangeView
    {
        string CurrentView { get; }

        void ChangeView(string view);

        event EventHandler ChangedView;
    }
}
