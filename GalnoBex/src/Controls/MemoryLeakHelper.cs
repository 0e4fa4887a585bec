/*
 * Detaches controls from Microsoft.Win32.SystemEvents.UserPreferenceChanged before disposing them,
 * so the static event no longer holds references to them. UnhookObject reads the private handler
 * table of SystemEvents through reflection. It picks the list whose first entry is a
 * UserPreferenceChangedEventHandler and removes every handler whose target is the given object.
 * The DisposeLeak extensions apply this to a menu strip, its overflow drop-down and each menu item
 * and its drop-down, going into sub-menus before anything is disposed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Win32;
using System.Collections;
using System.Reflection;

namespace GalnoBex.Controls
{
    public static class MemoryLeakHelper
    {
        public static void DisposeLeak(this MenuStrip menuStrip, ContainerControl container)
        {
            // The strip is taken out of the container, when one is given, and hidden before its
            // parts are unhooked.
            if (container != null)
            {
                container.Controls.Remove(menuStrip);
            }
            menuStrip.Visible = false;
            ToolStripOverflow overflow = menuStrip.OverflowButton.DropDown as ToolStripOverflow;
            if (overflow != null)
            {
                MemoryLeakHelper.UnhookObject(overflow);
                overflow.Dispose();
            }
            MemoryLeakHelper.UnhookObject(menuStrip);
            // Walks from the last item down, so an item that leaves Items while it is disposed
            // does not shift the ones still to visit.
            for (int i = menuStrip.Items.Count - 1; i >= 0; i--)
            {
                ToolStripItem item = menuStrip.Items[i];
                if (item is ToolStripMenuItem)
                {
                    ((ToolStripMenuItem)item).DisposeLeak();
                }
                else
                {
                    MemoryLeakHelper.UnhookObject(item);
                    item.Dispose();
                }
            }
            menuStrip.Dispose();
        }
        /// <summary>
        /// Sub-items are handled before the item's own drop-down and the item itself are disposed.
        /// </summary>
        public static void DisposeLeak(this ToolStripMenuItem item)
        {
            if (item.DropDown != null)
            {
                MemoryLeakHelper.UnhookObject(item.DropDown);
            }
            for (int i = item.DropDownItems.Count - 1; i >= 0; i--)
            {
                ToolStripItem item2 = item.DropDownItems[i];
                if (item2 is ToolStripMenuItem)
                {
                    ((ToolStripMenuItem)item2).DisposeLeak();
                }
                else
                {
                    MemoryLeakHelper.UnhookObject(item2);
                    item2.Dispose();
                }
            }
            if (item.DropDown != null)
            {
                item.DropDown.Dispose();
            }
            MemoryLeakHelper.UnhookObject(item);
            item.Dispose();
        }

        public static void UnhookObject(object pObjectToUnhook)
        {
            MemoryLeakHelper.SearchListAndRemoveEventHandlers(pObjectToUnhook);
        }

        /// <summary>
        /// Static function to return the static list of handlers attached to SystemEvents.UserPreferenceChanged.  There can be more than one list if handlers are removed
        /// from the end of the list.  In this case, we want the list that starts with the UserPreferenceChangedHandler
        /// </summary>
        /// <returns></returns>
        private static IList GetUserPreferenceChangedList()
        {
            // Reads the private static _handlers dictionary of SystemEvents. It returns the first
            // list whose first entry wraps a UserPreferenceChangedEventHandler, or null if no list
            // does.
            foreach (DictionaryEntry entry in typeof(SystemEvents).GetField("_handlers",
                                                                            BindingFlags.NonPublic | BindingFlags.GetField | BindingFlags.Static | BindingFlags.FlattenHierarchy)
                                                                  .GetValue(null) as IDictionary)
            {
                IList invokeInfoList = entry.Value as IList;

                if (invokeInfoList.Count > 0
                    && invokeInfoList[0] != null
                    && GetDelegateFromSystemEventInvokeInfo(invokeInfoList[0]) is UserPreferenceChangedEventHandler)
                {
                    return invokeInfoList;
                }
            }
            return null;
        }
        private static void SearchListAndRemoveEventHandlers(object pObjectToUnhook)
        {
            IList invokeInfoList = GetUserPreferenceChangedList();
            if (invokeInfoList == null)
            {
                return;
            }

            // Matches are collected first and removed afterwards, so the list is not changed while
            // it is being enumerated.
            List<UserPreferenceChangedEventHandler> handlersToRemove = new List<UserPreferenceChangedEventHandler>();

            foreach (object invokeInfo in invokeInfoList)
            {
                UserPreferenceChangedEventHandler handler = GetDelegateFromSystemEventInvokeInfo(invokeInfo) as UserPreferenceChangedEventHandler;
                // Target is compared by reference, so only handlers bound to this very object
                // match.
                if (handler != null && handler.Target == pObjectToUnhook)
                {
                    handlersToRemove.Add(handler);
                }
            }

            foreach (UserPreferenceChangedEventHandler handler in handlersToRemove)
            {
                // Removing through the public event lets SystemEvents take the handler out of its
                // own list.
                Microsoft.Win32.SystemEvents.UserPreferenceChanged -= handler;
            }
        }

        private static Delegate GetDelegateFromSystemEventInvokeInfo(object pSystemEventInvokeInfo)
        {
            // Each list entry keeps its delegate in a private _delegate field.
            return pSystemEventInvokeInfo
                .GetType()
                .GetField("_delegate", BindingFlags.NonPublic | BindingFlags.GetField | BindingFlags.Instance | BindingFlags.FlattenHierarchy)
                .GetValue(pSystemEventInvokeInfo) as Delegate;
        }

    }
}
