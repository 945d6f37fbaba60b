using System;
using System.ComponentModel;
using System.Windows;
using Peru;
using VideoConverter.Classes;

namespace VideoConverter.Controls.Dialog
{
    /// <summary>
    /// Picks the target folder. The window is made once and shown again each time; OK stores the
    /// folder, Cancel or losing focus keeps the old one. Either way it hides and calls the closed
    /// handler.
    /// </summary>
    public partial class SelectTargetFolderWindow
    {
        private readonly Action m_closedHandler;

        // The folder shown; it becomes the target folder only on OK.
        private string m_sSelectedPath;
        private bool m_bBrowsing;
        private bool m_bDeinit;

        public SelectTargetFolderWindow(Action closedHandler)
        {
            InitializeComponent();

            m_closedHandler = closedHandler;
            Deactivated += SelectTargetFolderWindow_Deactivated;
            IsVisibleChanged += SelectTargetFolderWindow_IsVisibleChanged;
            Closing += SelectTargetFolderWindow_Closing;
        }

        /// <summary>
        /// Closes the window for good.
        /// </summary>
        public void Deinit()
        {
            m_bDeinit = true;
            Close();
        }

        /// <summary>
        /// Each showing starts from the current target folder.
        /// </summary>
        private void SelectTargetFolderWindow_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (!IsVisible)
            {
                return;
            }

            Peru.Uri targetUri = AppInfo.Instance.MsbObject.TargetUri;
            m_sSelectedPath = targetUri != null ? Pathes.UriToNativePath(targetUri) : "";
            FolderTextBox.Text = m_sSelectedPath;
        }

        private void BrowseButton_Click(object sender, RoutedEventArgs e)
        {
            // The folder dialog takes the focus; that must not count as a cancel.
            m_bBrowsing = true;
            try
            {
                using (var dialog = new System.Windows.Forms.FolderBrowserDialog())
                {
                    dialog.SelectedPath = m_sSelectedPath;
                    if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                    {
                        m_sSelectedPath = dialog.SelectedPath;
                        FolderTextBox.Text = m_sSelectedPath;
                    }
                }
            }
            finally
            {
                m_bBrowsing = false;
            }

            Activate();
        }

        /// <summary>
        /// Stored as the folder's file URI, the form MainPage reads back at start.
        /// </summary>
        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            if (!String.IsNullOrWhiteSpace(m_sSelectedPath))
            {
                Peru.Uri targetUri = Pathes.NativePathToUri(m_sSelectedPath);
                AppInfo.Instance.MsbObject.TargetUri = targetUri;
                Utils.SetRegistryValue(GlobalDefines.REG_LAST_TARGET_FOLDER, targetUri.ToString());
            }

            HandleClose();
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            HandleClose();
        }

        /// <summary>
        /// The IsVisible check skips the Deactivated event that Hide() itself raises.
        /// </summary>
        private void SelectTargetFolderWindow_Deactivated(object sender, EventArgs e)
        {
            if (IsVisible && !m_bBrowsing)
            {
                HandleClose();
            }
        }

        /// <summary>
        /// Closing by the system (Alt+F4) only hides, so the window can be shown again. A window
        /// can't be hidden while it is closing, hence the hide after the event.
        /// </summary>
        private void SelectTargetFolderWindow_Closing(object sender, CancelEventArgs e)
        {
            if (m_bDeinit)
            {
                return;
            }

            e.Cancel = true;
            Dispatcher.BeginInvoke(new Action(HandleClose));
        }

        private void HandleClose()
        {
            Hide();
            m_closedHandler();
        }
    }
}
