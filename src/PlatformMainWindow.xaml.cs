/*
 * Runs the main window. The constructor registers the window in AppInfo, installs a wizard that
 * starts on MainPage, and hooks Loaded, Closing and ContentRendered. After the first render, work
 * queued on the dispatcher offers crash and startup-error reports through Ash_Inet, lets the movie
 * studio interop stop startup, and shows a trial bar unless the registration reports a full
 * version. Window bounds are restored from the registry on render and stored when the window
 * closes. The title-bar buttons build their context menus on first use and cache them until
 * ResetMenus clears them.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shell;

using Ash_Lang2.Interop;
using Common;
using Common.Logging.Classes;
using Common.Logging.Interfaces;
using VideoConverter.Classes;
using VideoConverter.Controls.Dialog;

namespace VideoConverter
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : ChromelessWindow
    {
        private static readonly ILog Log = LogfileManager.Instance.GetCurrentClassLogger();

        /// <summary>
        /// Set only in the work that MainWindow_ContentRendered queues, and null before that.
        /// SendReport calls EnsureHandle on it, so it must exist first.
        /// </summary>
        private WindowInteropHelper m_ashInetWindowInteropHelper;
        /// <summary>
        /// Stored by RevertBackground, then run once and cleared when the revert storyboard
        /// completes.
        /// </summary>
        private FinishedTransition m_nextRevertFinishedTransition;
        /// <summary>
        /// Created only when the version is not Full and null otherwise, which is why the size
        /// handler checks it before calling Layout.
        /// </summary>
        private BantContentControl m_bantControl;

        public delegate void FinishedTransition();

        /// <summary>
        /// Unknown means the registration query threw, and Trial means it returned anything other
        /// than 1.
        /// </summary>
        public enum VersionFeatures
        {
            Unknown,
            Trial,
            Full
        }

        /// <summary>
        /// Raised before anything else in MainWindow_Closing. A subscriber can set Cancel to keep
        /// the window open, and then the menus are left as they are.
        /// </summary>
        public event CancelEventHandler MainWindowClosing;

        /// <summary>
        /// Stays false until ContentRendered reads App.HasCrashLogs.
        /// </summary>
        public bool HadCrashLastTime { get; set; }

        public WindowInteropHelper AshInetInteropWindow
        {
            get { return m_ashInetWindowInteropHelper; }
        }

        /// <summary>
        /// The window is registered in AppInfo before the XAML and the wizard are built, so any
        /// code run during setup that reads AppInfo.Instance.MainWindow gets this instance.
        /// </summary>
        public MainWindow()
        {
            Log.Info("Start - MainWindows");
            AppInfo.Instance.MainWindow = this;
            InitializeComponent();
            Init();
            SizeChanged += MainWindow_SizeChanged;
        }

        private void MainWindow_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (m_bantControl != null)
            {
                m_bantControl.Layout();
            }
        }

        /// <summary>
        /// Hides the base Init with new but calls it first. It then sets the chrome behaviour,
        /// hooks the lifecycle events, and makes a DefaultWizard the window content, with a new
        /// MainPage as its current page.
        /// </summary>
        private new void Init()
        {
            base.Init();
            Moveable = true;
            Resizable = true;
            ResizeBorderSize = 5;
            TopMovableArea = 50;
            AllowsTransparency = false;

            Log.Info("init()");

            Loaded += MainWindow_Loaded;
            Closing += MainWindow_Closing;
            ContentRendered += MainWindow_ContentRendered;

            IWizardPage startPage = new MainPage();
            AppInfo.Instance.Wizard = new Common.Wizard.DefaultWizard { CurrentPage = startPage };
            AppInfo.Instance.Wizard.HelpClick += Wizard_HelpClick;
            AppInfo.Instance.Wizard.HideNavigationControl(false);
            MainContent.Content = AppInfo.Instance.Wizard;
        }

        /// <summary>
        /// Subscribers run first. If any of them cancels, the method returns early and the cached
        /// menus stay in place for the window that remains open.
        /// </summary>
        private void MainWindow_Closing(object sender, CancelEventArgs e)
        {
            if (MainWindowClosing != null)
            {
                MainWindowClosing(sender, e);
            }

            if (e.Cancel)
            {
                return;
            }

            ResetMenus();
        }

        private void Wizard_HelpClick(object sender, string sHelpTopic)
        {
            ShowHelp(sHelpTopic);
        }

        /// <summary>
        /// Creating TaskbarItemInfo is guarded, so a failure is only logged and loading carries on.
        /// </summary>
        private void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            Title = Allezo.ApplicationName;

            try
            {
                Log.Info("Init TaskbarItemInfo");
                TaskbarItemInfo = new TaskbarItemInfo();
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
        }

        /// <summary>
        /// A native result of 1 gives Full and any other value gives Trial. Any exception is logged
        /// and gives Unknown, which callers treat like Trial because they only test for Full.
        /// </summary>
        public static VersionFeatures GetVersionFeatures()
        {
            try
            {
                return Ash_Inet.Ash_Inet2.ainet_RegistrationManagerIsFullVersion() == 1 ? VersionFeatures.Full : VersionFeatures.Trial;
            }
            catch (Exception ex)
            {
                Log.Info("WARNING: Can not get Version features\n" + ex.Message + "\n" + ex.StackTrace);
                return VersionFeatures.Unknown;
            }
        }

        /// <summary>
        /// Subscribes to language changes only while the modal dialog is open, so the native
        /// product language follows each change as it happens. On confirm, the language id is saved
        /// through StoreString and the menus are reset so they are rebuilt with the new texts. The
        /// last ainet_SetProductLang call, after unsubscribing, matches the native side to the
        /// current language, including after a cancelled dialog.
        /// </summary>
        private void OnChangeLanguage()
        {
            Ash_Lang2.AshLangManager.LanguageChanged += AshLangManagerChanged;

            LanguageDialog dialog = new LanguageDialog("VideoConverterCS", "", "");
            dialog.Title = Lang._("VideoConverter.MainWindow.LanguageDialog.Title", "Select language...");
            dialog.CenterOnParent(this);

            if (dialog.HandleShowModal())
            {
                StoreString(GlobalDefines.REG_CURRENT_LANGUAGE, Ash_Lang2.AshLangManager.CurrentLanguage.FullID);
                Ash_Inet.Ash_Inet2.ainet_SetProductLang(Ash_Lang2.AshLangManager.CurrentLanguage.FullID);
                ResetMenus();
            }

            Ash_Lang2.AshLangManager.LanguageChanged -= AshLangManagerChanged;
            Ash_Inet.Ash_Inet2.ainet_SetProductLang(Ash_Lang2.AshLangManager.CurrentLanguage.FullID);
        }

        private void AshLangManagerChanged(object sender, EventArgs e)
        {
            Ash_Inet.Ash_Inet2.ainet_SetProductLang(Ash_Lang2.AshLangManager.CurrentLanguage.FullID);
        }

        /// <summary>
        /// HadCrashLastTime is read at once. The rest is queued with BeginInvoke and runs after
        /// this handler returns, so RestoreWindowCoordinates has already applied the saved bounds
        /// by then.
        /// </summary>
        private void MainWindow_ContentRendered(object sender, EventArgs e)
        {
            if (Application.Current != null)
            {
                HadCrashLastTime = ((App)Application.Current).HasCrashLogs();
            }

            Dispatcher.BeginInvoke(new Action(() =>
            {
                // Created once the window exists, and later supplies the owner handle for problem
                // reports.
                m_ashInetWindowInteropHelper = new WindowInteropHelper(this);

                // Crash logs are offered for upload and then cleaned up whether or not the user
                // agrees, so the same logs are not offered again. Any exception is logged and
                // startup continues.
                try
                {
                    if (((App)Application.Current).HasCrashLogs())
                    {
                        string text = Lang._("VideoConverter.Crash.Text", "%APPNAME% had a problem and crashed during the last session.\n\nTo help us diagnose and fix the problem, you can send us a crash report.\n\nDo you want to send a problem report now?");
                        text = text.Replace("%APPNAME%", Allezo.ApplicationName);

                        if (VideoConverterMessagebox.ShowMessage(AppInfo.Instance.MainWindow, Lang._("VideoConverter.Crash.Caption", "Crash detected"), text, true))
                        {
                            AppInfo.Instance.MainWindow.SendReport("crash detected after restart", "Crash Report %APPNAME%", false);
                        }

                        ((App)Application.Current).CleanupLastCrashes();
                    }
                }
                catch (Exception ex)
                {
                    Log.Exception(ex);
                }

                // Every startup error is reported, but only StartupErrorType.Error makes startup
                // fatal.
                bool startupErrorFatal = false;
                if (((App)Application.Current).StartupError != null)
                {
                    StartupErrorCheck startupError = ((App)Application.Current).StartupError;
                    Log.Error(startupError.ErrorType.ToString());
                    Log.Error(startupError.ErrorDescription);

                    string question = Lang._("VideoConverter.SendpropblemReport", "To help us diagnose and fix the problem, you can send us a crash report.\n\nDo you want to send a problem report now?");
                    string caption = startupError.ErrorCaption;
                    string message = startupError.ErrorMessage + "\n\n" + question;

                    if (VideoConverterMessagebox.ShowMessage(AppInfo.Instance.MainWindow, caption, message, true))
                    {
                        // Passing true forces all logs and all crashes into the report.
                        AppInfo.Instance.MainWindow.SendReport(startupError.ErrorType.ToString() + " " + startupError.ErrorDescription, "Crash Report %APPNAME%", true);
                    }

                    startupErrorFatal = startupError.ErrorType == StartupErrorCheck.StartupErrorType.Error;
                }

                // The non-short-circuit | runs OnWindowShown even when the startup error is
                // already fatal. The app closes if the interop returns false or the error was
                // fatal.
                if (!MovieStudio.Interop.Moviestudio.Instance.OnWindowShown(AppInfo.Instance.MainWindow) | startupErrorFatal)
                {
                    CloseApp();
                    return;
                }

                // Any result other than Full, including Unknown, hides the corner grabber and puts
                // the trial bar in a 70-unit border. The early return skips collapsing the bar.
                if (GetVersionFeatures() != VersionFeatures.Full)
                {
                    CornerGrabber.Visibility = Visibility.Hidden;

                    m_bantControl = new BantContentControl(App.Instance.BaconTrialBarSkinFileUri)
                    {
                        HorizontalAlignment = HorizontalAlignment.Stretch,
                        VerticalAlignment = VerticalAlignment.Stretch
                    };

                    TrialBarBorder.Height = 70;
                    TrialBarBorder.Child = m_bantControl;
                    m_bantControl.OnEvent += bantControl_OnEvent;
                    m_bantControl.Layout();

                    SizeChanged += (o, args) =>
                    {
                        if (m_bantControl != null && m_bantControl.IsVisible)
                        {
                            m_bantControl.Layout();
                        }
                    };
                    return;
                }

                // In the full version both trial bar containers are collapsed, so they take no
                // space.
                TrialBarBorder.Visibility = Visibility.Collapsed;
                TrialBarGrid.Visibility = Visibility.Collapsed;
            }));

            RestoreWindowCoordinates();
        }

        /// <summary>
        /// The maximized flag is always stored, but the position only when the window is not
        /// maximized, so the last normal bounds carry over a session that ends maximized. For
        /// example, a 1024 by 768 window at 100,50 is stored as "100,50,1024,768", with fractional
        /// values truncated.
        /// </summary>
        private void StoreWindowCoordinates()
        {
            Utils.SetRegistryValue("maximized", Maximized ? "true" : "false");

            if (!Maximized)
            {
                Utils.SetRegistryValue("position", string.Format("{0},{1},{2},{3}", (int)Left, (int)Top, (int)Width, (int)Height));
            }
        }

        /// <summary>
        /// The window defaults to maximized when no value is stored. Each position part that fails
        /// to parse falls back on its own to 0, 0, 800 or 600 before correctWindowCoordinates
        /// adjusts the values. For example, "abc,20,900,x" gives left 0, top 20, width 900 and
        /// height 600.
        /// </summary>
        private void RestoreWindowCoordinates()
        {
            bool maximized = Utils.GetRegistryBooleanValue("maximized", "true");
            string position = Utils.GetRegistryStringValue("position", "");

            if (!string.IsNullOrWhiteSpace(position))
            {
                string[] parts = position.Split(',');
                int value;
                int width = 800;
                int height = 600;
                int left = 0;
                int top = 0;

                if (int.TryParse(parts[0], out value))
                {
                    left = value;
                }
                if (int.TryParse(parts[1], out value))
                {
                    top = value;
                }
                if (int.TryParse(parts[2], out value))
                {
                    width = value;
                }
                if (int.TryParse(parts[3], out value))
                {
                    height = value;
                }

                correctWindowCoordinates(ref left, ref top, ref width, ref height, false);

                Left = left;
                Top = top;
                Width = width;
                Height = height;
            }

            if (maximized)
            {
                Maximized = true;
            }

            // Sets the maximize and restore buttons to match the restored state.
            UpdateMaximizeButton();
        }

        /// <summary>
        /// Handles only a "license-update" event, in any case, and collapses the bar only if the
        /// registration now reports Full.
        /// </summary>
        private void bantControl_OnEvent(string sEvent)
        {
            if (sEvent.ToLower().Equals("license-update") && GetVersionFeatures() == VersionFeatures.Full)
            {
                TrialBarBorder.Visibility = Visibility.Collapsed;
                TrialBarGrid.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Clears any files queued earlier. When forced, it attaches all logs and all crashes;
        /// otherwise it attaches the current log and all crashes, but only if crash logs exist.
        /// Without crash logs and without force, the report is sent with no files.
        /// </summary>
        public void SendReport(string sThoughts, string sSpecialTitle, bool bForceAllFiles)
        {
            Ash_Inet.Ash_Inet2.ainet_ProblemReportClearFiles();

            App app = (App)Application.Current;
            if (bForceAllFiles || app.HasCrashLogs())
            {
                var files = bForceAllFiles ? app.GetLogFileList_AllLogsAndAllCrashes() : app.GetLogFileList_ActualLogAndAllCrashes();
                foreach (string file in files)
                {
                    Ash_Inet.Ash_Inet2.ainet_ProblemReportAddFile(file);
                }
            }

            Ash_Inet.Ash_Inet2.ainet_ProblemReportSend(m_ashInetWindowInteropHelper.EnsureHandle());
        }

        /// <summary>
        /// A command is a native menu item when its bits include all of GlobalDefines.ainetprefix.
        /// The prefix is subtracted to get the native id, except for prefix + 17, which sends a
        /// forced report instead. A native result of 1 shuts the application down. Other commands
        /// go to the switch, and values it does not list do nothing.
        /// </summary>
        public void HandleMainCommand(MainCommands command)
        {
            if (((uint)command & GlobalDefines.ainetprefix) == GlobalDefines.ainetprefix)
            {
                if ((uint)command == GlobalDefines.ainetprefix + 17)
                {
                    AppInfo.Instance.MainWindow.SendReport("", "", true);
                    return;
                }

                WindowInteropHelper helper = new WindowInteropHelper(AppInfo.Instance.MainWindow);
                if (Ash_Inet.Ash_Inet2.ainet_ProcessMenuItem(helper.EnsureHandle(), (int)command - (int)GlobalDefines.ainetprefix) == (Ash_Inet.Ash_Inet2.AinetResult)1)
                {
                    Application.Current.Shutdown();
                }
                return;
            }

            switch (command)
            {
                case MainCommands.exitprogram:
                    CloseApp();
                    break;
                case MainCommands.language:
                    OnChangeLanguage();
                    break;
                case MainCommands.helpabout:
                    ShowAboutDialog();
                    break;
            }
        }

        /// <summary>
        /// Stores the value through the movie studio interop, not through the registry helpers used
        /// for window coordinates.
        /// </summary>
        public void StoreString(string sName, string sValue)
        {
            MovieStudio.Interop.Moviestudio.Instance.StoreString(sName, sValue);
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            CloseApp();
        }

        /// <summary>
        /// Close raises Closing, so MainWindowClosing subscribers can still cancel an exit.
        /// </summary>
        private void CloseApp()
        {
            Close();
        }

        public void ShowHelp(string sHelpTopic)
        {
            ((App)Application.Current).ShowHelp(sHelpTopic);
        }

        public void ShowAboutDialog()
        {
            AboutDialog dialog = new AboutDialog(false);
            dialog.CenterOnParent(this);
            dialog.Title = Allezo.ApplicationName + " (" + Allezo.VersionLong + ")";
            dialog.ProductText = Allezo.ApplicationName + " (" + Allezo.VersionLong + ")";
            dialog.ProductCopyright = Allezo.ApplicationCopyright;
            dialog.Width = 500;
            dialog.Height = 300;
            dialog.Foreground = Brushes.White;
            dialog.addStaticTextBlock("Ogg Vorbis (http://www.vorbis.com)");
            dialog.addFfmpegText();
            dialog.ShowDialog();
        }

        /// <summary>
        /// Adds a blur effect and then runs the darkenAndBlurBackground storyboard from the window
        /// resources. RevertBackground undoes it.
        /// </summary>
        public void BlurBackground()
        {
            MainContentGrid.Effect = new BlurEffect();
            BeginStoryboard((Storyboard)Resources["darkenAndBlurBackground"]);
        }

        public void RevertBackground()
        {
            RevertBackground(null);
        }

        /// <summary>
        /// Each call starts a fresh clone of the storyboard, so the Completed handler attached here
        /// stays off the shared resource. A blur effect is created if none exists before the
        /// storyboard starts. A second call before the first completes replaces the pending
        /// callback.
        /// </summary>
        public void RevertBackground(FinishedTransition finishedTransition)
        {
            m_nextRevertFinishedTransition = finishedTransition;

            if (MainContentGrid.Effect == null)
            {
                MainContentGrid.Effect = new BlurEffect();
            }

            Storyboard storyboard = ((Storyboard)Resources["revertBackground"]).Clone();
            storyboard.Completed += OnRevertBackgroundCompleted;
            BeginStoryboard(storyboard);
        }

        /// <summary>
        /// Detaches the handler when the sender is a Storyboard, removes the blur, then runs the
        /// stored callback once and clears it.
        /// </summary>
        private void OnRevertBackgroundCompleted(object s, EventArgs e)
        {
            Storyboard storyboard = s as Storyboard;
            if (storyboard != null)
            {
                storyboard.Completed -= OnRevertBackgroundCompleted;
            }

            MainContentGrid.Effect = null;

            if (m_nextRevertFinishedTransition != null)
            {
                m_nextRevertFinishedTransition();
            }
            m_nextRevertFinishedTransition = null;
        }

        /// <summary>
        /// Dropping the cached menus makes the next button click rebuild them with the current
        /// language.
        /// </summary>
        private void ResetMenus()
        {
            SettingsButton.ContextMenu = null;
            PelmerelButton.ContextMenu = null;
            HelpButton.ContextMenu = null;
        }

        /// <summary>
        /// The menu is built on the first click and cached. The language item always comes first,
        /// and native settings items follow a separator only when the native side reports any.
        /// </summary>
        private void SettingsButton_Click(object sender, EventArgs e)
        {
            if (SettingsButton.ContextMenu == null)
            {
                ContextMenu menu = new ContextMenu();

                MenuItem languageItem = new MenuItem();
                AshInetHelper.AddMenuItem(languageItem, MainCommands.language);
                menu.Items.Add(languageItem);

                if (Ash_Inet.Ash_Inet2.ainet_GetMenuItemsCount((Ash_Inet.Ash_Inet2.AinetMenuType)0) > 0)
                {
                    menu.Items.Add(new Separator());
                    AshInetHelper.CreateAshInetMenu(menu, (Ash_Inet.Ash_Inet2.AinetMenuType)0);
                }

                SettingsButton.ContextMenu = menu;
            }

            SettingsButton.ContextMenu.IsOpen = true;
        }

        /// <summary>
        /// Native help items come first, followed by a separator only if there were any, and the
        /// About item always ends the menu.
        /// </summary>
        private void HelpButton_Click(object sender, EventArgs e)
        {
            if (HelpButton.ContextMenu == null)
            {
                ContextMenu menu = new ContextMenu();
                AshInetHelper.CreateAshInetMenu(menu, (Ash_Inet.Ash_Inet2.AinetMenuType)2);

                if (menu.Items.Count > 0)
                {
                    menu.Items.Add(new Separator());
                }

                MenuItem aboutItem = new MenuItem();
                AshInetHelper.AddMenuItem(aboutItem, MainCommands.helpabout);
                menu.Items.Add(aboutItem);

                HelpButton.ContextMenu = menu;
            }

            HelpButton.ContextMenu.IsOpen = true;
        }

        /// <summary>
        /// Holds only native items, and may be empty.
        /// </summary>
        private void PelmerelButton_Click(object sender, EventArgs e)
        {
            if (PelmerelButton.ContextMenu == null)
            {
                ContextMenu menu = new ContextMenu();
                AshInetHelper.CreateAshInetMenu(menu, (Ash_Inet.Ash_Inet2.AinetMenuType)1);
                PelmerelButton.ContextMenu = menu;
            }

            PelmerelButton.ContextMenu.IsOpen = true;
        }

        private void MaximizeButton_Click(object sender, EventArgs e)
        {
            Maximized = !Maximized;
            UpdateMaximizeButton();
        }

        private void UpdateMaximizeButton()
        {
            if (Maximized)
            {
                MaximizeButton.Visibility = Visibility.Collapsed;
                ToWindowButton.Visibility = Visibility.Visible;
                return;
            }

            MaximizeButton.Visibility = Visibility.Visible;
            ToWindowButton.Visibility = Visibility.Collapsed;
        }

        private void MinimizeButton_Click(object sender, EventArgs e)
        {
            Minimized = true;
        }

        /// <summary>
        /// Saves the window bounds, then deinitializes the main page and removes the theme and
        /// profile managers from AppInfo.
        /// </summary>
        private void MainWindow_Closed(object sender, EventArgs e)
        {
            StoreWindowCoordinates();
            ((MainPage)AppInfo.Instance.MainPage).Deinit();
            AppInfo.Instance.ThemeManager = null;
            AppInfo.Instance.ProfileManager = null;
        }
    }
}
