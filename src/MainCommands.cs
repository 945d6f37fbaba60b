namespace VideoConverter
{
    /// <summary>
    /// Commands of the main window's menus. Values carrying GlobalDefines.ainetprefix are the
    /// maker's menu items (prefix + item id); MainWindow.HandleMainCommand dispatches them.
    /// </summary>
    public enum MainCommands : uint
    {
        exitprogram,
        language,
        helpabout
    }
}
