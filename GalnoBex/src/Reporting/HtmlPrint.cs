/*
 * Prints or previews HTML, given as a string or as a local file path, through a WebBrowser control
 * attached to a caller's control, while temporarily overwriting the current user's Internet
 * Explorer PageSetup registry values. Each public entry point takes the shared lock, snapshots the
 * current values into the static originalSettings while writing print values, and then loads the
 * content. When the DocumentCompleted handler fires, it prints or shows the preview dialog,
 * disposes the browser and starts a thread that writes the snapshot back two seconds later.
 * LockIEPrint is shared by both classes, so print setup, handlers and the registry restore never
 * overlap.
 */
using System;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using GalnoBex;

namespace GalnoBex.Reporting
{
    /// <summary>
    /// Prints an HTML string silently using a parent WebBrowser.
    /// </summary>
    public class HtmlPrint
    {
        /// <summary>
        /// Holds only the most recent snapshot, so a handler restores whatever snapshot the latest
        /// Print or PrintUrl call stored.
        /// </summary>
        private static HtmlPrintRegistrySettings originalSettings;
        internal static object LockIEPrint = new object();

        /// <summary>
        /// This is to see how a page will look if you printed it.
        /// </summary>
        public static void PrintPreview(Control parent, string htmlToPrint, bool isLandscape)
        {
            Print(parent, htmlToPrint, isLandscape, true);
        }

        /// <summary>
        /// The bool-before-string parameter order keeps this overload distinct from the
        /// four-argument form.
        /// </summary>
        public static void Print(Control parent, bool isLandscape, string htmlToPrint)
        {
            Print(parent, htmlToPrint, isLandscape, false);
        }

        public static void Print(Control parent, string htmlToPrint, bool isLandscape, bool isPreview)
        {
            lock (LockIEPrint)
            {
                // The constructor inside this call reads the current values before any are
                // overwritten, so the returned object holds the user's settings.
                originalSettings = HtmlPrintRegistrySettings.RemoveHeaderFootersForIEPrint(true);
                WebBrowser webBrowser = new WebBrowser();
                webBrowser.Parent = parent;
                if (isPreview)
                {
                    // The orientation travels to the completion handler in Tag because the handler
                    // gets only the sender and event args.
                    webBrowser.Tag = isLandscape;
                    webBrowser.DocumentCompleted += new WebBrowserDocumentCompletedEventHandler(PrintPreviewDocument);
                }
                else
                {
                    webBrowser.Tag = isLandscape;
                    webBrowser.DocumentCompleted += new WebBrowserDocumentCompletedEventHandler(PrintDocument);
                }
                // Setting DocumentText starts an asynchronous load, and printing happens later in
                // the DocumentCompleted handler, not before this method returns.
                webBrowser.DocumentText = htmlToPrint;
            }
        }

        public static void PrintPreviewUrl(Control parent, string fileName, bool isLandscape)
        {
            PrintUrl(parent, fileName, isLandscape, true);
        }

        public static void PrintUrl(Control parent, bool isLandscape, string fileName)
        {
            PrintUrl(parent, fileName, isLandscape, false);
        }

        public static void PrintUrl(Control parent, string fileName, bool isLandscape, bool isPreview)
        {
            lock (LockIEPrint)
            {
                originalSettings = HtmlPrintRegistrySettings.RemoveHeaderFootersForIEPrint(true);
                WebBrowser webBrowser = new WebBrowser();
                webBrowser.Parent = parent;
                if (isPreview)
                {
                    webBrowser.Tag = isLandscape;
                    webBrowser.DocumentCompleted += new WebBrowserDocumentCompletedEventHandler(PrintPreviewDocument);
                }
                else
                {
                    webBrowser.Tag = isLandscape;
                    webBrowser.DocumentCompleted += new WebBrowserDocumentCompletedEventHandler(PrintDocument);
                }
                Uri localUri = new Uri(fileName);
                webBrowser.Url = new Uri(localUri.AbsoluteUri);
            }
        }

        private static void PrintPreviewDocument(object sender, WebBrowserDocumentCompletedEventArgs e)
        {
            bool isLandscape = false;
            WebBrowser webBrowser = (WebBrowser)sender;
            // Falls back to portrait if Tag does not hold a bool.
            if (webBrowser.Tag is bool) isLandscape = (bool)webBrowser.Tag;
            // The finally block runs even if the dialog throws, so the restore thread is always
            // started once the handler reaches the try block.
            lock (LockIEPrint)
            {
                try
                {
                    webBrowser.ShowPrintPreviewDialog();
                    webBrowser.Dispose();
                }
                finally
                {
                    // Monitor locks are per thread, so the new restore thread blocks until this
                    // handler releases LockIEPrint.
                    originalSettings.RestoreSettingsInThread(isLandscape);
                }
            }
        }

        private static void PrintDocument(object sender, WebBrowserDocumentCompletedEventArgs e)
        {
            lock (LockIEPrint)
            {
                try
                {
                    ((WebBrowser)sender).Print();
                    ((WebBrowser)sender).Dispose();
                }
                finally
                {
                    // Passes false, so no keystroke is sent after a direct print.
                    originalSettings.RestoreSettingsInThread(false);
                }
            }
        }
    }

    /// <summary>
    /// Snapshots the seven PageSetup string values and writes them back later; absent values are
    /// captured as empty strings and are restored as empty strings.
    /// </summary>
    internal class HtmlPrintRegistrySettings
    {
        public string Header { get; set; }
        public string Footer { get; set; }
        public string Margin_Top { get; set; }
        public string Margin_Bottom { get; set; }
        public string Margin_Left { get; set; }
        public string Margin_Right { get; set; }
        public string Print_Background { get; set; }

        /// <summary>
        /// Set by RestoreSettingsInThread just before the thread starts and read by
        /// RestoreSettingsWithDelay.
        /// </summary>
        private bool isLandscape;

        public HtmlPrintRegistrySettings()
        {
            LoadSettings();
        }

        // Read the current settings so they can be restored after printing is complete.
        public void LoadSettings()
        {
            // Opens the key read-only; the PageSetup key must exist, because a null key would fail
            // in GetString.
            using (RegistryKey myKey = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Internet Explorer\PageSetup", false))
            {
                Header = GetString(myKey, "header");
                Footer = GetString(myKey, "footer");
                Margin_Top = GetString(myKey, "margin_top");
                Margin_Bottom = GetString(myKey, "margin_bottom");
                Margin_Left = GetString(myKey, "margin_left");
                Margin_Right = GetString(myKey, "margin_right");
                Print_Background = GetString(myKey, "Print_Background");
            }
        }

        private string GetString(RegistryKey myKey, string name)
        {
            // A value that exists but is not a string, such as a DWORD, throws
            // InvalidCastException at the cast below.
            Object value = myKey.GetValue(name);
            if (value == null)
            {
                return "";
            }
            else
            {
                return (String)value;
            }
        }

        private int GetInt(RegistryKey myKey, string name)
        {
            Object value = myKey.GetValue(name);
            if (value == null)
            {
                // -1 marks a missing value, and a value that is not a boxed int throws when cast.
                return -1;
            }
            else
            {
                return (int)value;
            }
        }

        // Put the old settings back into the registry.
        public void RestoreSettings()
        {
            // Reentrant when called from RestoreSettingsWithDelay, which already holds this lock
            // on the same thread.
            lock (HtmlPrint.LockIEPrint)
            {
                using (RegistryKey myKey = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Internet Explorer\PageSetup", true))
                {
                    myKey.SetValue("header", Header);
                    myKey.SetValue("footer", Footer);
                    myKey.SetValue("margin_top", Margin_Top);
                    myKey.SetValue("margin_bottom", Margin_Bottom);
                    myKey.SetValue("margin_left", Margin_Left);
                    myKey.SetValue("margin_right", Margin_Right);
                    myKey.SetValue("Print_Background", Print_Background);
                }
            }
        }

        // The thread that waits to restore the original printer settings.
        private void RestoreSettingsWithDelay()
        {
            lock (HtmlPrint.LockIEPrint)
            {
                // Sleeps while still holding the lock, so any new print request waits at least two
                // seconds behind a pending restore.
                Thread.Sleep(2000);
                if (isLandscape)
                {
                    // Sends Alt+L to whichever window is active when the delay ends.
                    SendKeys.SendWait("%(L)");
                }
                RestoreSettings();
            }
        }

        // Start a thread that will restore the original printer settings after a delay.
        public void RestoreSettingsInThread(bool isLandscape)
        {
            this.isLandscape = isLandscape;
            Thread Demo = new Thread(new ThreadStart(RestoreSettingsWithDelay));
            Demo.Start();
        }

        // Remove the header and footer from Print output.
        public static HtmlPrintRegistrySettings RemoveHeaderFootersForIEPrint(bool isLandscape)
        {
            // Must be created before the writes below, since its constructor loads the values
            // being replaced.
            HtmlPrintRegistrySettings settings = new HtmlPrintRegistrySettings();

            using (RegistryKey myKey = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Internet Explorer\PageSetup", true))
            {
                myKey.SetValue("header", "");
                myKey.SetValue("footer", "&bPage &p of &P&b");
                myKey.SetValue("margin_top", "0");
                myKey.SetValue("margin_left", "0");

                // Both branches write the same zero margins for right and bottom.
                if (isLandscape)
                {
                    myKey.SetValue("margin_right", "0");
                    myKey.SetValue("margin_bottom", "0");
                }
                else
                {
                    myKey.SetValue("margin_right", "0");
                    myKey.SetValue("margin_bottom", "0");
                }

                myKey.SetValue("Print_Background", "yes");
            }

            return settings;
        }
    }
}
