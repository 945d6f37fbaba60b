using System;
using System.IO;
using System.Linq;
using Common;
using Peru;

namespace VideoConverter.Classes
{
    /// <summary>
    /// The application's shared state: the current job, the formats, the main window and its
    /// pages, and the profile folders.
    /// </summary>
    public class AppInfo
    {
        #region Members

        private static readonly AppInfo m_instance = new AppInfo();

        private VideoConverterObject m_msbObject;
        private FormatManager m_profileManager;
        private MainWindow m_mainWindow;
        private IWizardPage m_mainPage;
        private Common.Wizard.DefaultWizard m_wizard;
        private object m_themeManager;

        #endregion Members

        private AppInfo()
        {
        }

        #region Properties

        public static AppInfo Instance
        {
            get { return m_instance; }
        }

        public VideoConverterObject MsbObject
        {
            get { return m_msbObject; }
            set { m_msbObject = value; }
        }

        public FormatManager ProfileManager
        {
            get { return m_profileManager; }
            set { m_profileManager = value; }
        }

        public MainWindow MainWindow
        {
            get { return m_mainWindow; }
            set { m_mainWindow = value; }
        }

        public IWizardPage MainPage
        {
            get { return m_mainPage; }
            set { m_mainPage = value; }
        }

        public Common.Wizard.DefaultWizard Wizard
        {
            get { return m_wizard; }
            set { m_wizard = value; }
        }

        /// <summary>
        /// No theme manager exists; the main window and page only clear it.
        /// </summary>
        public object ThemeManager
        {
            get { return m_themeManager; }
            set { m_themeManager = value; }
        }

        /// <summary>
        /// Seconds of all movies in MsbObject.MovieItemList; 0 without a job.
        /// </summary>
        public double CompleteDuration
        {
            get
            {
                if (m_msbObject == null || m_msbObject.MovieItemList == null)
                {
                    return 0;
                }
                return m_msbObject.MovieItemList.Where(movieItem => movieItem != null).Sum(movieItem => movieItem.Duration);
            }
        }

        /// <summary>
        /// The user's profile folder: "Profiles" in the product's folder under the local
        /// application data. Profile updates are downloaded into its parent.
        /// </summary>
        public Peru.Uri ProfileUserPath
        {
            get { return Pathes.NativePathToUri(GetProfileUserFolder() + Path.DirectorySeparatorChar); }
        }

        /// <summary>
        /// The folder the engine reads: the user's profile folder once it holds profile files,
        /// else the profiles shipped beside the program.
        /// </summary>
        public Peru.Uri ProfileBasePath
        {
            get
            {
                string userFolder = GetProfileUserFolder();
                if (Directory.Exists(userFolder) && Directory.GetFiles(userFolder, "*.xml").Length > 0)
                {
                    return Pathes.NativePathToUri(userFolder + Path.DirectorySeparatorChar);
                }
                // The base directory, not AshApplication.ApplicationPath, so no WPF type is
                // needed to find the shipped profiles.
                string shippedFolder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Profiles");
                return Pathes.NativePathToUri(shippedFolder + Path.DirectorySeparatorChar);
            }
        }

        #endregion Properties

        #region Methods

        /// <summary>
        /// The user's profile folder as a real folder, created when missing, so downloaded files
        /// can be copied into it.
        /// </summary>
        public Peru.Uri GetBasePathReal()
        {
            string userFolder = GetProfileUserFolder();
            Directory.CreateDirectory(userFolder);
            return Pathes.NativePathToUri(userFolder + Path.DirectorySeparatorChar);
        }

        private static string GetProfileUserFolder()
        {
            // The registry key names the product's folder; its separators are made native.
            string productFolder = Allezo.WindowsRegistryKeyNoSoftware.Replace('\\', Path.DirectorySeparatorChar);
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                                productFolder, "Profiles");
        }

        #endregion Methods
    }
}
