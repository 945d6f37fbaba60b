/*
 * Runs the video converter's application lifecycle. The constructor hooks BeforeStartup and
 * AfterStartup. The first installs an HTTPS certificate check and asks the engine whether startup
 * may proceed. The second loads languages, creates the temp folder, initialises the engine and
 * GUI, checks the graphics and audio devices, pulls profile updates, then restores favourite and
 * last-used formats from the registry. OnExit saves the current format or profile selection, shuts
 * the engine down and removes its autosave file and temp folder. Format and profile choices are
 * stored as the string form of a TextId hash, so saving and loading must build that key the same
 * way.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Interop;
using Ash_Inet;
using Ash_Lang2;
using Ash_Lang2.Interop;
using Common;
using Common.Logging.Classes;
using Common.Logging.Interfaces;
using LangID2.Interop;
using MovieStudio.Interop;
using Peru;
using VideoConverter.Classes;
using VideoConverter.Enumerations;
using Uri = Peru.Uri;
using Category = VideoConverter.Enumerations.Categories.Category;

namespace VideoConverter
{
    public partial class App : AshApplication
    {
        /// <summary>
        /// Hides the base class singleton with this type. It is assigned in the constructor, so it
        /// stays null until the App has been constructed.
        /// </summary>
        public new static App Instance;

        private static readonly ILog Log =
            LogfileManager.Instance.GetCurrentClassLogger();

        /// <summary>
        /// Holds the first failed hardware check from AfterStartup, or null when every check
        /// passed.
        /// </summary>
        public StartupErrorCheck StartupError { get; private set; }

        [DllImport("kernel32.dll")]
        static extern uint SleepEx(uint dwMilliseconds, bool bAlertable);

        /// <summary>
        /// Accepts a server certificate only when the TLS stack reported no policy errors and the
        /// certificate subject contains the fixed host name. BeforeStartup installs it process-wide
        /// through ServicePointManager, so every HTTPS call made that way is judged by this rule,
        /// and valid certificates for other hosts are refused.
        /// </summary>
        public static bool AcceptPelmerel(object sender, X509Certificate certification,
                                          X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            return sslPolicyErrors == SslPolicyErrors.None
                   && certification != null
                   && certification.Subject.Contains("pelmerel.com");
        }

        /// <summary>
        /// Favourite profile keys as read from the registry. LoadFavoriteProfiles replaces the
        /// whole list, and each change through SetFavoriteProfile or RemoveFavoriteProfile is
        /// written straight back.
        /// </summary>
        List<string> m_aProfiles = new List<string>();

        public App()
            : base(Features.Default)
        {
            BeforeStartup += App_BeforeStartup;
            AfterStartup += App_AfterStartup;

            StartupError = null;

            Instance = this;

            // Runs on every dispatcher idle so the UI thread gets a regular alertable wait.
            ComponentDispatcher.ThreadIdle += ComponentDispatcher_ThreadIdle;
        }

        private void ComponentDispatcher_ThreadIdle(object sender, EventArgs e)
        {
            // A zero-length alertable sleep lets any asynchronous procedure calls queued to the UI
            // thread run, then returns at once.
            SleepEx(0, true);
        }

        public void ShutdownWindows()
        {
            // Asks Windows to power off after a 30-second delay, then ends this application
            // without waiting for that to happen.
            var psi = new ProcessStartInfo("shutdown", "/s /t 30") {CreateNoWindow = true, UseShellExecute = false};
            System.Diagnostics.Process.Start(psi);
            Application.Current.Shutdown();
        }

        #region Overridden properties

        public Uri BaconTrialBarSkinFileUri
        {
            get
            {
                // Resolves the relative skin path against the application folder, turned into a
                // URI.
                return new Uri(Pathes.NativePathToUri(ApplicationPath),
                               new Uri("skins/ash_inet/trialbar/trialbar.html"));
            }
        }

        #endregion

        #region Overridden methods

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            Moviestudio.Instance.IsBoxedEncoder = true;
        }

        protected override void OnExit(ExitEventArgs e)
        {
            base.OnExit(e);
            // Saves the selection before Deinit, because building the saved key reads profiles
            // from the format object.
            SaveLastSelectedProfile();

            Moviestudio.Instance.Deinit();
            // The autosave file is deleted only if it exists, but the temp folder is removed every
            // time.
            if (Peru.System.FileExists(Moviestudio.Instance.AutosaveURI))
            {
                Peru.System.DeleteFile(Moviestudio.Instance.AutosaveURI);
            }
            Peru.System.DeleteNonEmptyFolder(Moviestudio.Instance.TempBaseURI);
        }

        private bool App_BeforeStartup(object sender, StartupEventArgs e)
        {
            // Installed before any engine startup call, so network requests made during startup
            // already use this certificate rule.
            ServicePointManager.ServerCertificateValidationCallback = AcceptPelmerel;

            string sFolder = "";
            int nError = 0;
            int hr = Moviestudio.Instance.OnBeforeStartup(nError, sFolder);
            // A nonzero result aborts startup by returning false; the result code is logged.
            if (hr != 0)
            {
                Log.Warning("BeforeStartup error: " + hr);
                return false;
            }
            return true;
        }

        private bool App_AfterStartup(object sender, StartupEventArgs e)
        {
            Moviestudio.Instance.OnAddProxyLogManager(LogManager.GetGlobalLogmanagerInstancePtr());

            // before_init_startup
            DoOnStartup();

            // init_startup
            Moviestudio.Instance.InitGUI(Allezo.ApplicationName, Allezo.ProductNumber, Allezo.UpdateVersionShort,
                                   false,
                                   Allezo.WindowsRegistryKey,
                                   AshLangManager.CurrentLanguage.FullID);

            #region graphics card 3d/shaders check
            if (!Moviestudio.Instance.Check3DDevice())
            {
                string caption = Lang._("VideoConverter.App.graphics.Caption", "Graphics card not valid");
                string body = Lang._("VideoConverter.App.graphics.Message", "Your graphics card needs at least Pixel- and Vertex-Shader 2.0 support in order to function properly. Please update your graphics drivers or upgrade your graphics card to a newer version.");
                // Only the first failing check is kept, so a graphics failure takes precedence
                // over an audio failure.
                if (StartupError == null)
                    StartupError = new StartupErrorCheck(StartupErrorCheck.StartupErrorType.Error, caption, body, "Graphics card not valid");
            }
            #endregion

            #region audio card check
            if (!Moviestudio.Instance.CheckAudioDevice())
            {
                string caption = Lang._("VideoConverter.App.audio.Caption", "No sound card detected");
                string body = Lang._("VideoConverter.App.audio.Message", "You need a sound card for %APPNAME% to work properly.").Replace("%APPNAME%", Allezo.ApplicationName);
                if (StartupError == null)
                    StartupError = new StartupErrorCheck(StartupErrorCheck.StartupErrorType.Error, caption, body, "No sound card detected");
            }
            #endregion

            #region update profiles
            try
            {
                ProfileUpdateChecker profileUpdateChecker = new ProfileUpdateChecker();
                Version currentProfileVersion = new Version(Utils.GetRegistryStringValue("profile_version", "0.0.0.0"));
                Version currentResourceVersion = new Version(Utils.GetRegistryStringValue("profile_resource_version", "0.0.0.0"));
                // Both checks are requested before either Result is read. Reading Result blocks
                // until that check finishes.
                Task<Version> profileUpdateTask = profileUpdateChecker.CheckForProfileUpdate();
                Task<Version> resourceUpdateTask = profileUpdateChecker.CheckForResourceUpdate();
               
                bool IsUpdate = false;

                if (profileUpdateTask.Result != null && profileUpdateTask.Result > currentProfileVersion)
                {
                    // A failed download leaves the stored version unchanged so it is retried next
                    // start. IsUpdate is still set, though, so the file copy below runs anyway.
                    if (profileUpdateChecker.DownloadProfileUpdate(AppInfo.Instance.ProfileUserPath.ParentFolderURI))
                    {
                        Utils.SetRegistryValue("profile_version", profileUpdateTask.Result.ToString());
                    }
                    IsUpdate = true;
                }
                if (resourceUpdateTask.Result != null && resourceUpdateTask.Result > currentResourceVersion)
                {
                    if (profileUpdateChecker.DownloadResourceUpdate(AppInfo.Instance.ProfileUserPath.ParentFolderURI))
                    {
                        Utils.SetRegistryValue("profile_resource_version", resourceUpdateTask.Result.ToString());
                    }
                    IsUpdate = true;
                }

                if (IsUpdate)
                {
                    // Files from the folder above the base path replace those in the user profile
                    // folder, so the formats read below are the downloaded set.
                    string[] sourceProfiles = Directory.GetFiles(Pathes.UriToNativePath(AppInfo.Instance.GetBasePathReal().ParentFolderURI));
                    foreach (string sourceFile in sourceProfiles)
                    {
                        string userFile = Path.Combine(Pathes.UriToNativePath(AppInfo.Instance.ProfileUserPath), Path.GetFileName(sourceFile));
                        // Overwrites any user profile file that has the same name.
                        File.Copy(sourceFile, userFile, true);
                    }
                }
            }
            catch (Exception)
            {

            }
            #endregion

            // startup app stuff
            AppInfo.Instance.MsbObject = new VideoConverterObject();
            // The selection restored below writes into MsbObject, so MsbObject must exist before
            // LoadLastSelectedProfile runs.
            AppInfo.Instance.ProfileManager = new FormatManager();

            LoadFavoriteProfiles();
            LoadLastSelectedProfile();

            return true;
        }
        #endregion

        #region DoOnStartup()
        /// <summary>
        /// The order matters: language packs load first, the engine initialises second, and the
        /// current language is applied only after the engine is up.
        /// </summary>
        void DoOnStartup()
        {
            InitLangs();
            initDllMainApp();
            setCurrentLanguage();
        }
        private void initDllMainApp()
        {
            // Builds the temp folder path as the system temp folder plus the application name and
            // a trailing slash, for example the temp folder followed by the app name.
            Uri tempBaseURI = new Uri(Pathes.NativePathToUri(Path.GetTempPath()), new Uri(Allezo.ApplicationName + "/"));
            tempBaseURI = Pathes.NativePathToUri(Pathes.UriToNativePath(tempBaseURI)); // url encoding with space!
            Peru.System.CreateFolder(tempBaseURI, false);
            Moviestudio.Instance.TempBaseURI = tempBaseURI;

            Log.Info("VideoConverter App startup");
            if (!Moviestudio.Instance.Init())
            {
                Log.Warning("Error on InitStartup");
                // An engine init failure throws out of AfterStartup rather than returning false.
                throw new Exception("error during init_startup");
            }
        }

        private void setCurrentLanguage()
        {
            // An empty system language falls back to en-us. That value is then only the default
            // passed to LoadString, which returns the stored language setting when one exists.
            string language = LanguageID.SystemLanguageID.FullID;
            if (language.Length == 0)
                language = "en-us";

            language = Moviestudio.Instance.LoadString(GlobalDefines.REG_CURRENT_LANGUAGE, language);

            LanguageID li = new LanguageID(language);
            Log.Info("MS+BApp setting the current language to " + language);
            // InitLangs has already subscribed LanguageChanged, so if this assignment raises that
            // event, the engine is updated too.
            AshLangManager.CurrentLanguage = new LanguageID(language);
            // proxy to Ash_Inet
            Ash_Inet2.ainet_SetProductLang(li.FullID);
        }

        private void InitLangs()
        {
            Log.Info("initializing languages");

            string languagePath = Pathes.NativePathToUri(LanguagePath).ToString();
            // Each call registers one language pack by name, taken from the shared language
            // folder.
            AshLangManager.AddEx(languagePath, "peru");
            AshLangManager.AddEx(languagePath, "amf2");
            AshLangManager.AddEx(languagePath, "portal");
            AshLangManager.AddEx(languagePath, "MovieStudio");
            AshLangManager.AddEx(languagePath, "CommonCS");
            AshLangManager.AddEx(languagePath, "VideoConverterCS");
            AshLangManager.LanguageChanged += AshLangManager_LanguageChanged;
        }

        void AshLangManager_LanguageChanged(object sender, EventArgs e)
        {
            Moviestudio.Instance.SetCurrentLanguage(AshLangManager.CurrentLanguage.FullID);
        }

        #endregion

        #region AddCrashReports
        /// <summary>
        /// Passing true empties the current problem-report file list first; otherwise the log and
        /// crash files are added to whatever is already listed.
        /// </summary>
        public void AddAshInetCrashReports(bool bClear)
        {
            if (bClear)
                Ash_Inet2.ainet_ProblemReportClearFiles();

            string[] fileList = GetLogFileList_AllLogsAndAllCrashes();

            foreach (string file in fileList)
                Ash_Inet2.ainet_ProblemReportAddFile(file);
        }
        #endregion

        public void ShowHelp(string sTopic)
        {
            // Looks for a help file named VideoConverter-<language>.chm. If none is found, it
            // falls back to the en-us file path.
            Uri urlHelp = AshLangManager.FindLocalizedFile(Pathes.NativePathToUri(LanguagePath), "VideoConverter-", string.Empty, ".chm");
            if (urlHelp == null)
                urlHelp = Pathes.NativePathToUri(LanguagePath + "\\VideoConverter-en-us.chm");
            // Help opens only when the file really exists on disk. The URI is disposed either way.
            if (urlHelp != null && Peru.System.FileExists(urlHelp))
            {
                Help help = HelpManager.CreateHelp(urlHelp);
                help.ShowTopic(sTopic);
                help.Dispose();
            }
            if (urlHelp != null)
                urlHelp.Dispose();
        }

        private void LoadLastSelectedProfile()
        {
            // The key is the string form of a hash: either of a format TextId alone, or of the
            // format TextId and profile TextId joined by a hyphen. An empty or blank value selects
            // the default.
            string currentFormat = Utils.GetRegistryStringValue("lastFormat", "826549914");

            if (String.IsNullOrWhiteSpace(currentFormat))
            {
                SelectDefaultProfile();
                return;
            }

            FormatFactory ff = new FormatFactory();
            // Scans every category and format in order. Within each format, the format-only key is
            // tried before the keys of its profiles, and the first match wins.
            foreach (Category category in Enum.GetValues(typeof(Category)))
            {
                foreach (MediaFormat mediaFormat in ff.GetFormatList(category))
                {
                    string formatIdHash = mediaFormat.Format.TextId.GetHashCode().ToString();
                    if (formatIdHash.Equals(currentFormat))
                    {
                        AppInfo.Instance.MsbObject.Format = mediaFormat.Format;
                        AppInfo.Instance.MsbObject.Category =
                            Categories.GetCategoryFromMovieStudioCategory(mediaFormat.Format.MediaFormatSubType);
                        return;
                    }

                    for (int nProfile = 0; nProfile < mediaFormat.Format.ProfileCount; nProfile++)
                    {
                        using (MovieStudio.Interop.Profile.Profile profile = mediaFormat.Format.GetProfile(nProfile))
                        {
                            // For example, format "mp4" with profile "hd" is matched on the hash
                            // of "mp4-hd". This must stay the same as the key built in
                            // SaveLastSelectedProfile.
                            string profileIdHash = (mediaFormat.Format.TextId + "-" + profile.TextId).GetHashCode().ToString();
                            if (profileIdHash.Equals(currentFormat))
                            {
                                AppInfo.Instance.MsbObject.Format = mediaFormat.Format;
                                // nProfile is stored as ProfileIndex so that
                                // SaveLastSelectedProfile can fetch the same profile on exit.
                                AppInfo.Instance.MsbObject.Profile = new FormatProfile(profile.Text, profile.TranslatedText, profile.IconName, nProfile, 1.0, profile.ProfileType, true);
                                AppInfo.Instance.MsbObject.Category =
                                    Categories.GetCategoryFromMovieStudioCategory(mediaFormat.Format.MediaFormatSubType);
                                return;
                            }
                        }
                    }
                }
            }
            // Reached when the saved key matches no format or profile, for example after a profile
            // update removed it.
            SelectDefaultProfile();
        }

        private void SelectDefaultProfile()
        {
            // set first format/profile to App.MsbObject
            FormatFactory ff = new FormatFactory();
            // Tries the msb_None category first and then msb_Convert. If both are empty, nothing
            // is selected and MsbObject is left as it was.
            var firstFormatList = ff.GetFormatList(Category.msb_None);
            if (!firstFormatList.Any())
            {
                firstFormatList = ff.GetFormatList(Category.msb_Convert);
            }

            if (!firstFormatList.Any())
                return;

            MediaFormat firstmf = firstFormatList.First();

            AppInfo.Instance.MsbObject.Format = firstmf.Format;

            if (firstmf.Profile != null)
            {
                // Defaults to index 0 when no profile of the format has the matching TextId.
                int profileIndex = 0;
                for (int j = 0; j < firstmf.Format.ProfileCount; j++)
                {
                    using (MovieStudio.Interop.Profile.Profile profile = firstmf.Format.GetProfile(j))
                    {
                        if (profile.TextId.Equals(firstmf.Profile.TextId))
                        {
                            profileIndex = j;
                            break;
                        }
                    }
                }

                AppInfo.Instance.MsbObject.Profile = new FormatProfile(firstmf.Profile.Text, firstmf.Profile.TranslatedText, firstmf.Profile.IconName, profileIndex, 1.0, firstmf.Profile.ProfileType, true);
            }
        }

        private void SaveLastSelectedProfile()
        {
            string currentFormat = "";
            // Once a profile is selected, the format-and-profile key is saved. With only a format
            // selected, the format-only key is saved. With neither, an empty string is written,
            // which LoadLastSelectedProfile treats as "use the default".
            if (AppInfo.Instance.MsbObject != null && AppInfo.Instance.MsbObject.Profile != null)
            {
                using (MovieStudio.Interop.Profile.Profile profile =
                    AppInfo.Instance.MsbObject.Format.GetProfile(AppInfo.Instance.MsbObject.Profile.ProfileIndex))
                {
                    currentFormat = (AppInfo.Instance.MsbObject.Format.TextId + "-" + profile.TextId).GetHashCode().ToString();
                }
            }
            else if (AppInfo.Instance.MsbObject != null && AppInfo.Instance.MsbObject.Format != null)
            {
                currentFormat = AppInfo.Instance.MsbObject.Format.TextId.GetHashCode().ToString();
            }

            Utils.SetRegistryValue("lastFormat", currentFormat);
        }

        private void LoadFavoriteProfiles()
        {
            // The registry value is a semicolon-separated list of keys, and the default holds five
            // entries. An empty stored value splits into one empty key.
            string favoritesProther = Utils.GetRegistryStringValue(GlobalDefines.RegFavoriteProfiles,
                "826549914;826615450;-378915299;1245097742;2044911446");
            m_aProfiles = new List<string>(favoritesProther.Split(';') as IEnumerable<string>);
        }

        private void StoreFavoriteProfiles()
        {
            // Joins the keys with semicolons, adding a separator only once the string so far is
            // non-empty. So ["a","b"] becomes "a;b", ["a","","b"] becomes "a;;b", and a leading
            // empty key such as ["","b"] becomes just "b".
            string profilesString = "";
            foreach (string s in m_aProfiles)
            {
                if (!String.IsNullOrEmpty(profilesString))
                    profilesString += ";";
                profilesString += s;
            }

            Utils.SetRegistryValue(GlobalDefines.RegFavoriteProfiles, profilesString);
        }

        public bool IsFavoriteProfile(string sKey)
        {
            return m_aProfiles.Contains(sKey);
        }

        public void SetFavoriteProfile(string sKey)
        {
            // Keys already present are ignored, so the list holds no duplicates added here, and
            // the registry is not written again.
            if (m_aProfiles.Contains(sKey))
                return;

            m_aProfiles.Add(sKey);
            StoreFavoriteProfiles();
        }

        public void RemoveFavoriteProfile(string sKey)
        {
            // Unknown keys cause no registry write. Remove deletes only the first occurrence.
            if (!m_aProfiles.Contains(sKey))
                return;

            m_aProfiles.Remove(sKey);
            StoreFavoriteProfiles();
        }
    }
}
