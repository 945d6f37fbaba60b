// Stand-in for the maker's internet services (Ash_Inet): registration (a licence server that
// always refuses), problem and crash reports (kept in a local Reports folder, as the report
// server can't be had) and the maker's menu items.

using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using Ash_Lang2.Interop;
using Common;
using Common.Logging.Classes;
using Common.Logging.Interfaces;

namespace Ash_Inet
{
    public static class Ash_Inet2
    {
        #region Members

        public enum AinetMenuType
        {
            Settings = 0,
            Company = 1,
            Help = 2
        }

        public enum AinetResult
        {
            Done = 0,
            Shutdown = 1
        }

        internal const int MenuItemRegister = 1;
        // the main window sends this report itself
        private const int MenuItemProblemReport = 17;

        private const uint MB_ICONINFORMATION = 0x40;

        private static readonly ILog Log = LogfileManager.Instance.GetCurrentClassLogger();

        private static readonly List<string> s_reportFiles = new List<string>();

        #endregion Members

        #region Registration

        /// <summary>
        /// The licence server stand-in: it always refuses, so this is never the full version.
        /// </summary>
        public static int ainet_RegistrationManagerIsFullVersion()
        {
            return 0;
        }

        public static void ainet_SetProductLang(string languageId)
        {
            Log.Info("product language " + languageId);
        }

        #endregion Registration

        #region Reports

        public static void ainet_ProblemReportClearFiles()
        {
            lock (s_reportFiles)
            {
                s_reportFiles.Clear();
            }
        }

        public static void ainet_ProblemReportAddFile(string file)
        {
            lock (s_reportFiles)
            {
                s_reportFiles.Add(file);
            }
        }

        /// <summary>
        /// Copies the added files into a new dated folder under Reports and tells the user where.
        /// </summary>
        public static void ainet_ProblemReportSend(IntPtr hwnd)
        {
            string folder = SaveReport();
            if (folder != null)
            {
                MessageBox(hwnd, Lang._("Ash_Inet.ProblemReport.Saved", "The problem report was saved in:") + "\n" + folder,
                           Lang._("Ash_Inet.ProblemReport.Caption", "Problem report"), MB_ICONINFORMATION);
            }
        }

        /// <summary>
        /// Copies the added files into a new dated folder under Reports (called from worker
        /// threads too, so it shows nothing).
        /// </summary>
        public static void ainet_CrashReportSend(IntPtr hwnd)
        {
            SaveReport();
        }

        /// <summary>
        /// Copies the listed files that exist and clears the list; the folder, or null when it
        /// could not be written.
        /// </summary>
        private static string SaveReport()
        {
            string[] files;
            lock (s_reportFiles)
            {
                files = s_reportFiles.ToArray();
                s_reportFiles.Clear();
            }

            string dated = Path.Combine(LocalDataFolder.Get("Reports"), DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss", CultureInfo.InvariantCulture));
            string folder = dated;
            // two reports in one second each get their own folder
            for (int n = 2; Directory.Exists(folder); n++)
            {
                folder = dated + "_" + n;
            }

            try
            {
                Directory.CreateDirectory(folder);
                foreach (string file in files)
                {
                    if (File.Exists(file))
                    {
                        File.Copy(file, Path.Combine(folder, Path.GetFileName(file)), true);
                    }
                }
            }
            catch (IOException ex)
            {
                Log.Exception(ex);
                return null;
            }
            catch (UnauthorizedAccessException ex)
            {
                Log.Exception(ex);
                return null;
            }
            Log.Info("report saved in " + folder);
            return folder;
        }

        #endregion Reports

        #region Menus

        public static int ainet_GetMenuItemsCount(AinetMenuType type)
        {
            return GetMenuItems(type).Length;
        }

        public static int ainet_GetMenuItemId(AinetMenuType type, int index)
        {
            return GetMenuItems(type)[index];
        }

        public static string ainet_GetMenuItemText(AinetMenuType type, int index)
        {
            switch (GetMenuItems(type)[index])
            {
                case MenuItemRegister:
                    return Lang._("Ash_Inet.Menu.Register", "Register...");
                default:
                    return Lang._("Ash_Inet.Menu.ProblemReport", "Send problem report");
            }
        }

        /// <summary>
        /// Registering can't be done (the licence server always refuses), which the user is told.
        /// No item answers Shutdown.
        /// </summary>
        public static AinetResult ainet_ProcessMenuItem(IntPtr hwnd, int itemId)
        {
            if (itemId == MenuItemRegister)
            {
                MessageBox(hwnd, Lang._("Ash_Inet.Register.Message", "This version can't be registered."),
                           Lang._("Ash_Inet.Register.Caption", "Registration"), MB_ICONINFORMATION);
            }
            return AinetResult.Done;
        }

        private static int[] GetMenuItems(AinetMenuType type)
        {
            switch (type)
            {
                case AinetMenuType.Company:
                    return new[] { MenuItemRegister };
                case AinetMenuType.Help:
                    return new[] { MenuItemProblemReport };
                default:
                    return new int[0];
            }
        }

        #endregion Menus

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern int MessageBox(IntPtr hWnd, string text, string caption, uint type);
    }
}
