using System.Windows.Controls;
using Ash_Lang2.Interop;
using VideoConverter.Classes;

namespace VideoConverter
{
    /// <summary>
    /// Builds the main window's menu items; every item's click goes to
    /// MainWindow.HandleMainCommand.
    /// </summary>
    public static class AshInetHelper
    {
        #region Methods

        /// <summary>
        /// The header is read once; the main window drops its menus on a language change, so they
        /// are rebuilt with the new texts.
        /// </summary>
        public static void AddMenuItem(MenuItem item, MainCommands command)
        {
            item.Header = GetCommandText(command);
            item.Click += (sender, e) => AppInfo.Instance.MainWindow.HandleMainCommand(command);
        }

        /// <summary>
        /// Adds the maker's items of the given menu, each commanding ainetprefix plus its id.
        /// </summary>
        public static void CreateAshInetMenu(ContextMenu menu, Ash_Inet.Ash_Inet2.AinetMenuType type)
        {
            int count = Ash_Inet.Ash_Inet2.ainet_GetMenuItemsCount(type);
            for (int i = 0; i < count; i++)
            {
                MainCommands command = (MainCommands)(GlobalDefines.ainetprefix + (uint)Ash_Inet.Ash_Inet2.ainet_GetMenuItemId(type, i));

                MenuItem item = new MenuItem();
                item.Header = Ash_Inet.Ash_Inet2.ainet_GetMenuItemText(type, i);
                item.Click += (sender, e) => AppInfo.Instance.MainWindow.HandleMainCommand(command);
                menu.Items.Add(item);
            }
        }

        private static string GetCommandText(MainCommands command)
        {
            switch (command)
            {
                case MainCommands.exitprogram:
                    return Lang._("VideoConverter.MainCommands.exitprogram", "Exit");
                case MainCommands.language:
                    return Lang._("VideoConverter.MainCommands.language", "Language...");
                case MainCommands.helpabout:
                    return Lang._("VideoConverter.MainCommands.helpabout", "About...");
            }
            return command.ToString();
        }

        #endregion Methods
    }
}
