namespace VideoConverter
{
    /// <summary>
    /// Registry value names, help topics, the portals' sign-in values and the prefix of the
    /// maker's menu commands.
    /// </summary>
    public static class GlobalDefines
    {
        #region Registry values

        public const string REG_CURRENT_LANGUAGE = "current_language";
        public const string RegFavoriteProfiles = "favorite_profiles";
        public const string REG_LAST_TARGET_FOLDER = "last_target_folder";
        public const string REG_LAST_PLAYER_VOLUME = "last_player_volume";

        #endregion Registry values

        #region Help topics

        public const string HelpIDMainPage = "mainpage.htm";

        #endregion Help topics

        #region Portals

        // No client id or secret can be had; the sign-in stand-in does not check them.
        public const string YOUTUBE_OAUTH_SCOPE = "https://www.googleapis.com/auth/youtube.upload";
        public const string YOUTUBE_CLIENT_ID = "";
        public const string YOUTUBE_CLIENT_SECRET = "";
        public const string YOUTUBE_CALLBACK_URI = "http://localhost/";

        public const string DAILYMOTION_OAUTH_SCOPE = "manage_videos";
        public const string DAILYMOTION_CLIENT_ID = "";
        public const string DAILYMOTION_CLIENT_SECRET = "";
        public const string DAILYMOTION_CALLBACK_URI = "http://localhost/";

        #endregion Portals

        #region Menu commands

        /// <summary>
        /// MainCommands values carrying these bits are the maker's menu items: prefix + item id.
        /// </summary>
        public const uint ainetprefix = 0x10000;

        #endregion Menu commands
    }
}
