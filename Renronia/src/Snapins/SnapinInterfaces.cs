/*
 * Contracts between a console and the snap-ins it hosts: a command offers a title, image, tooltip,
 * nested sub-commands and an Invoke action, and the console lets a snap-in browse to a node in the
 * current or a new window or report that a node was added, changed or deleted.
 */
using System;
using System.Collections.Generic;
using System.Drawing;

namespace Renronia.Snapins
{
    /// <summary>
    /// Marks a snap-in viewer; SnapinConsole finds the classes implementing it by name.
    /// </summary>
    public interface ISnapIn
    {
    }

    public interface ISnapInCommand
    {
        string GetTitle();
        Image GetImage();
        string GetTooltip();
        List<ISnapInCommand> GetSubCommands();
        void Invoke();
    }

    public enum BrowseMode { Current, NewWindow }

    public enum ChangeNotifyType { Added, Changed, Deleted }

    public interface ISnapInConsole
    {
        ISnapIn ActiveSnapIn { get; }
        List<Type> GetSnapInViewers();
        void BrowseObject(object sender, BrowseMode browseMode, Guid nodeGuid);
        void ChangeNotify(object sender, ChangeNotifyType changeType, Guid nodeGuid, object data);
        ISnapIn GetActiveSnapIn();
    }
}
