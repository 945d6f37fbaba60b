using System;

namespace VideoConverter
{
    /// <summary>
    /// Fixed product identity and version strings; WindowsRegistryKey and
    /// WindowsRegistryKeyNoSoftware must name the same key, the first with the leading "Software\\"
    /// and the second without it.
    /// </summary>
    public static class Allezo
    {
        /// <summary>
        /// The product number.
        /// </summary>
        public static string ProductNumber = "0096";

        public static string ObjectName = "VideoConverter";

        public static string ModuleName = "VideoConverter";

        /// <summary>
        /// The version string in the form a.b.c
        /// </summary>
        public static string VersionShort = "1.0.2";

        /// <summary>
        /// The version string in the form a.b.c.d (0096)
        /// </summary>
        public static string VersionLong = "1.0.2.1 (0096)";

        /// <summary>
        /// Target version used for online update
        /// </summary>
        public static string UpdateVersionShort = "1.0.2";

        /// <summary>
        /// Version string shown on screen in short form (a.b.c)
        /// </summary>
        public static string DisplayVersionShort = "1.0.2";

        /// <summary>
        /// Version string shown on screen in long form (a.b.c.d)
        /// </summary>
        public static string DisplayVersionLong = "1.0.2.1 (0096)";

        /// <summary>
        /// The windows registry key
        /// </summary>
        public static string WindowsRegistryKey = "Software\\Pelmerel\\Pelmerel Video Converter";

        /// <summary>
        /// The windows registry key excluding the starting "Software"
        /// </summary>
        public static string WindowsRegistryKeyNoSoftware = "Pelmerel\\Pelmerel Video Converter";

        /// <summary>
        /// This name replaces %APPNAME% in user-facing texts and is the window title.
        /// </summary>
        public static string ApplicationName = "Pelmerel Video Converter";

        public static string ApplicationNameNoSpace = "PelmerelVideoConverter";

        public static string ApplicationCompany = "Pelmerel";

        public static string ApplicationCopyright = "Copyright (C) 2008-2017 Pelmerel Technology GmbH Co. KG";
    }
}
