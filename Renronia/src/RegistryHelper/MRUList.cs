using System;
using System.Collections.Generic;
using Microsoft.Win32;

namespace Renronia.RegistryHelper
{
    /// <summary>
    /// A most-recently-used list kept under HKEY_CURRENT_USER\regKey as values "0", "1", ...
    /// (newest first, at most MaxEntries).
    /// </summary>
    public static class MRUList
    {
        public const int MaxEntries = 10;

        public static List<string> FetchList(string regKey)
        {
            List<string> list = new List<string>();
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(regKey))
            {
                for (int i = 0; key != null && key.GetValue(i.ToString()) is string value; i++)
                    list.Add(value);
            }
            return list;
        }

        /// <summary>
        /// Puts value first; an equal entry (ignoring case) further down is dropped.
        /// </summary>
        public static void Add(string regKey, string value)
        {
            List<string> list = FetchList(regKey);
            list.RemoveAll(item => string.Equals(item, value, StringComparison.OrdinalIgnoreCase));
            list.Insert(0, value);
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(regKey))
            {
                for (int i = 0; i < list.Count && i < MaxEntries; i++)
                    key.SetValue(i.ToString(), list[i]);
            }
        }
    }
}
