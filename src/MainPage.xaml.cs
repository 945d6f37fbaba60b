/*
 * Runs the converter's main page. The user adds movie files through a file dialog, by dropping
 * them on the list or by choosing folders, and a background worker loads them into the observable
 * list that ContentList shows. A hosted preview either plays one item or lets the user edit its
 * colour, rotation and mirror settings. A second background worker runs a conversion or upload
 * project over the items not yet converted. A non-null worker field means an add or a conversion
 * is running, and both the window-closing handler and the Convert button depend on that field.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Ash_Lang2.Interop;
using Common;
using Common.Logging.Classes;
using Common.Logging.Interfaces;
using MovieStudio.Interop;
using MovieStudio.Interop.Constants;
using MovieStudio.Interop.ItemData;
using MovieStudio.Interop.Profile;
using MovieStudio.Interop.VideoPreview;
using Peru;
using VideoConverter.Classes;
using VideoConverter.Controls;
using VideoConverter.Controls.Dialog;
using VideoConverter.Interfaces;
using Application = System.Windows.Application;
using Button = System.Windows.Controls.Button;
using FlowDirection = System.Windows.FlowDirection;
using Path = System.IO.Path;
using Uri = Peru.Uri;
using MediaFormat = MovieStudio.Interop.Profile.MediaFormat;
using UserControl = System.Windows.Controls.UserControl;

namespace VideoConverter
{
    /// <summary>
    /// A UserControl derived class representing the MainPage Page of the Allezo VideoConverter application.
    /// </summary>
    public partial class MainPage : UserControl, IWizardPage
    //==============================================================
    {
        //--------------------------------------------------------------

        #region class (private)

        private class BackgroundWorkerResult
        {
            //-------------------------------------------------------------
            public readonly List<string> FailedItem = new();
            /// <summary>
            /// Filled on the add worker's thread: paths that failed to load go into FailedItem and
            /// loaded items into MovieItems. The completion handler reads both lists and adds the
            /// loaded items to the page list only at that point.
            /// </summary>
            public readonly List<MovieItem> MovieItems = new();
            //-------------------------------------------------------------
        }

        #endregion

        //--------------------------------------------------------------

        #region public defines, enums, struct

        #endregion

        //--------------------------------------------------------------

        #region public events

        #endregion

        //--------------------------------------------------------------

        #region public Properties

        #endregion

        //--------------------------------------------------------------

        #region public|internal methods

        public MainPage()
        {
            // InitializeComponent must run first, because every following step uses named XAML
            // elements such as ContentList, FolderTextBox and FormatPanel.
            InitializeComponent();

            // Registers this page on the AppInfo singleton, so other code can reach it through
            // AppInfo.Instance.MainPage.
            AppInfo.Instance.MainPage = this;

            // ContentList binds directly to m_movieItems, so adding or removing items in the
            // collection updates the list on screen without further code.
            ContentList.ItemsSource = m_movieItems;
            // Dropping files or folders on the list goes through ContentList_OnFileDrop, which
            // follows the same AddMovieItems path as the file dialog.
            ContentList.AllowFileDrop = true;
            ContentList.OnFileDrop += ContentList_OnFileDrop;

            // Initial save path is legacy path for Allezo upgrades from previous versions
            var sSaveFolder = Utils.GetRegistryStringValue(GlobalDefines.REG_LAST_TARGET_FOLDER, "");
            // Stays null unless the stored registry value is a file-scheme URI whose folder still
            // exists; any other value falls through to the default below.
            Uri targetFolderUri = null;
            if (!String.IsNullOrWhiteSpace(sSaveFolder))
            {
                // This first Uri is only used to check the scheme and that the folder exists; the
                // value actually kept is built again from the same string.
                var valuePath = new Uri(sSaveFolder);
                if (valuePath.Scheme.Equals("file") && Peru.System.FolderExists(valuePath))
                {
                    targetFolderUri = new Uri(sSaveFolder);
                }
            }
            // Covers three cases: no registry value, a value that failed the checks, or a URI that
            // reports itself empty. Each of them falls back to the user's Videos folder.
            if (targetFolderUri == null || targetFolderUri.IsEmpty)
            {
                // default save path is user's file folder (e.g. Documents or Music)
                targetFolderUri = Peru.System.GetUserFilesFolder(Peru.System.UserFilesFolderTypes.Videos);
            }
            // The target folder lives on the shared MsbObject. StartConversion and
            // OnTargetWindowClosed read it from there, not from the text box.
            AppInfo.Instance.MsbObject.TargetUri = targetFolderUri;

            // Shows the folder shortened with a leading "..." when its full path would be wider
            // than m_fMaxTextBoxTextWidth.
            FolderTextBox.Text = ClipFolderTextBoxString(targetFolderUri);

            // From here on, every add or remove on the list updates the empty-state visuals and
            // the size estimates.
            m_movieItems.CollectionChanged += m_movieItems_CollectionChanged;

            // Only the QualitySlider property of the format panel data triggers a new estimate;
            // see Data_PropertyChanged.
            FormatPanel.Data.PropertyChanged += Data_PropertyChanged;

            // Loads the format panel from AppInfo before any estimate is computed.
            FormatPanel.UpdateFromAppInfo();
            // A single preview host is created here and kept for the page's lifetime. Both the
            // play and the settings commands reuse it.
            m_preview = new VideoPreviewHwndHost(Moviestudio.Instance.PreviewSkinUri, Moviestudio.Instance.EffectBaseURI);
            VideoPreviewPanel.Content = m_preview;

            // These four elements are switched off while a conversion runs and on again when it
            // completes, through EnableEncodingButtons.
            m_disabledElementsDuringEncoding.Add(CreateSingleFileCheckBox);

            m_disabledElementsDuringEncoding.Add(FormatPanel);
            m_disabledElementsDuringEncoding.Add(SelectFormatButton);
            m_disabledElementsDuringEncoding.Add(BrowseOutputDirectoryButton);

            ((MainWindow)App.Instance.MainWindow).MainWindowClosing += MainPage_MainWindowClosing;

            // When the UI language changes, the labels each MovieItem builds are refreshed through
            // AshLangManager_LanguageChanged.
            Ash_Lang2.AshLangManager.LanguageChanged += AshLangManager_LanguageChanged;
        }


        /// <summary>
        /// Asks every loaded item to rebuild its localized labels. Items that are still being
        /// loaded by the add worker are not in m_movieItems yet, so they are not refreshed here.
        /// </summary>
        private void AshLangManager_LanguageChanged(object sender, EventArgs e)
        {
            foreach (var movie in m_movieItems)
            {
                movie.UpdateLabelsOnLanguageChange();
            }

        }

        /// <summary>
        /// Cancels closing of the main window while either background worker field is non-null,
        /// that is, while files are being added or a conversion is running. The %APPLICATION%
        /// placeholder in both texts is replaced with the application name.
        /// </summary>
        private void MainPage_MainWindowClosing(object sender, CancelEventArgs e)
        {
            if (m_convertWorker != null || m_addMovieWorker != null)
            {
                var caption = Lang._("VideoConverter.MainPage.CloseDuringProcess.Caption", "Can't close %APPLICATION%");
                caption = caption.Replace("%APPLICATION%", Allezo.ApplicationName);

                var message = Lang._("VideoConverter.MainPage.CloseDuringProcess.Message", "%APPLICATION% can't be closed at the moment, because a conversion is in progress. To exit the programm abort the conversion process first.");
                message = message.Replace("%APPLICATION%", Allezo.ApplicationName);

                VideoConverterMessagebox.ShowMessage(App.Instance.MainWindow, caption, message, false);
                e.Cancel = true;
            }
        }


        /// <summary>
        /// Sets IsEnabled on each element registered in the constructor. StartConversion passes
        /// false and the conversion completion handler passes true.
        /// </summary>
        private void EnableEncodingButtons(bool bEnabled)
        {
            foreach (var disabledElementsDuringEncoding in m_disabledElementsDuringEncoding)
            {
                disabledElementsDuringEncoding.IsEnabled = bEnabled;
            }
        }

        /// <summary>
        /// Measures the text's rendered width and height in the text box's own font family, style,
        /// weight, stretch and size, using the current UI culture and left-to-right flow. The
        /// result is only compared against m_fMaxTextBoxTextWidth.
        /// </summary>
        private Size MeasureString(string candidate)
        {
            var formattedText = new FormattedText((string)candidate, System.Globalization.CultureInfo.CurrentUICulture,
            FlowDirection.LeftToRight,
            new Typeface((FolderTextBox.FontFamily), FolderTextBox.FontStyle, FolderTextBox.FontWeight, FolderTextBox.FontStretch),
            FolderTextBox.FontSize, Brushes.Black);
            return new Size(formattedText.Width, formattedText.Height);
        }

        /// <summary>
        /// Builds a list that starts with the full native path and then holds each parent path in
        /// turn, up to the point where a parent is empty or repeats the previous one. It then
        /// shortens the text by cutting off a parent's prefix and putting "..." in front of the
        /// rest.
        /// </summary>
        private string ClipFolderTextBoxString(Uri inputUri)
        {
            // Index 0 always holds the full path, and later entries get shorter as they go up the
            // folder tree.
            var parents = new List<string> { Pathes.UriToNativePath(inputUri) };

            // Returns the full path unchanged when it is narrower than the limit, so the parent
            // walk only runs for wide paths.
            var textWidht = MeasureString(parents[0]);
            if (textWidht.Width < m_fMaxTextBoxTextWidth)
            {
                return parents[0];
            }

            var currentUri = inputUri;
            // Goes up the tree one folder at a time. It stops at the root, or when the native path
            // comes back empty or the same as the last one added, so the same root is never added
            // twice.
            while (currentUri.HasParentFolder)
            {
                currentUri = currentUri.ParentFolderURI;
                var parentDirectory = Pathes.UriToNativePath(currentUri);
                if (String.IsNullOrWhiteSpace(parentDirectory) || parentDirectory.Equals(parents[parents.Count - 1]))
                {
                    break;
                }
                parents.Add(parentDirectory);
            }

            // The do/while runs at least once. It starts with the last (shortest) parent, which
            // removes the most text, and moves on to longer parents while the result is still too
            // wide. Index 0 is never used as the cut. For example, with five entries it tries
            // index 4, then 3, 2 and 1, and stops as soon as the text fits.
            Size textWidth;
            string resultText;
            // When there is no parent, parentCount is 0 and the single pass keeps only the last
            // character of the path after the "...".
            var parentCount = parents.Count - 1;
            do
            {
                // The cut falls one character before the end of the chosen parent path, so that
                // character is kept just after the "...".
                resultText = "..." + parents[0].Substring(parents[parentCount].Length - 1);
                textWidth = MeasureString(resultText);
            }
            while (--parentCount > 0 && m_fMaxTextBoxTextWidth < textWidth.Width);
            return resultText;
        }


        #endregion

        //--------------------------------------------------------------

        #region private methods

        #endregion

        //--------------------------------------------------------------

        #region private Properties

        #endregion

        //--------------------------------------------------------------

        #region private members

        private readonly ObservableCollection<MovieItem> m_movieItems = new();
        /// <summary>
        /// Non-null from AddMovieItems until the add finishes. The closing handler checks it, and
        /// statusWin_ProgressAbort cancels it.
        /// </summary>
        private AshBackgroundWorker m_addMovieWorker;
        /// <summary>
        /// The progress window for an add. The add worker writes Value to it after each file, and
        /// the completion handler hides it.
        /// </summary>
        private StatusWindow m_statusWin;
        /// <summary>
        /// Width limit for the folder text, in WPF device-independent units. MeasureString results
        /// are compared against it.
        /// </summary>
        private double m_fMaxTextBoxTextWidth = 235;
        /// <summary>
        /// Filled once in the constructor and toggled by EnableEncodingButtons around a conversion.
        /// </summary>
        private readonly List<UIElement> m_disabledElementsDuringEncoding = new();

        private static readonly ILog Log = LogfileManager.Instance.GetCurrentClassLogger();

        /// <summary>
        /// Created on the first browse click and reused after that. Deinit forwards to it.
        /// </summary>
        private SelectTargetFolderWindow m_targetFolderWindow;

        /// <summary>
        /// The preview host shared by the play and the settings commands.
        /// </summary>
        private readonly VideoPreviewHwndHost m_preview;
        /// <summary>
        /// Only one polling timer is kept at a time, either the one from the play command or the
        /// one from the settings command. SwitchToListMode stops it and clears it.
        /// </summary>
        private System.Windows.Forms.Timer m_previewStatusTimer;
        /// <summary>
        /// Set by the settings command. SendUpdatePreviewCommand adds a "-0" suffix to it when it
        /// targets the shader parameters.
        /// </summary>
        private string m_filterItemDataId;
        /// <summary>
        /// Set by the settings command. It is the target for the rotation and mirror commands.
        /// </summary>
        private string m_videoItemDataId;

        /// <summary>
        /// The item whose settings the editor panel is showing. The OK handler writes the panel's
        /// values back into it.
        /// </summary>
        private MovieItem m_editedMovieItem;

        /// <summary>
        /// Built by StartConversion and run on the conversion worker's thread through Run.
        /// </summary>
        private IProgressProject m_progressProject;
        /// <summary>
        /// Bound to ProgressList while a conversion runs. StartConversion treats a null or empty
        /// list as "nothing to convert".
        /// </summary>
        private ObservableCollection<IProgressBaseItem> m_progressList;
        /// <summary>
        /// Non-null while a conversion runs. ConvertButton_Click relies on it to choose between
        /// starting and aborting, and it is cleared at the end of m_convertWorker_DoWork.
        /// </summary>
        private AshBackgroundWorker m_convertWorker;

        private void ContentList_OnFileDrop(object sender, MovieListBox.FileDropRoutedEventArgs e)
        {
            // Dropped paths may be files or folders; AddMovieItems expands folders.
            AddMovieItems(e.DroppedPaths);
        }

        private void Data_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Other property changes on the panel data, if any, do not trigger a new estimate.
            if (e.PropertyName.Equals("QualitySlider"))
            {
                UpdateMovieItemInfos();
            }
        }

        private void m_movieItems_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            // The drag hint, the large add button and the dashed area are visible only while the
            // list is empty.
            DragVideosLabel.Visibility = m_movieItems.Count == 0 ? Visibility.Visible : Visibility.Hidden;
            AddFilesButton.Visibility = m_movieItems.Count == 0 ? Visibility.Visible : Visibility.Hidden;
            DashGrid.Visibility = m_movieItems.Count == 0 ? Visibility.Visible : Visibility.Hidden;
            // The corner add button needs both conditions: at least one item, and the video
            // preview not showing.
            AddFilesCornerButton.Visibility = m_movieItems.Count > 0 &&
                                              VideoPreviewGrid.Visibility != Visibility.Visible
                ? Visibility.Visible
                : Visibility.Hidden;

            // The Convert button style follows the corner button. With no items, or while the
            // preview is showing, the button gets the disabled style.
            if (AddFilesCornerButton.Visibility == Visibility.Visible)
            {
                ConvertButton.Style = (Style)Application.Current.Resources["VideoConverter.Style.Button.BlueIcon"];
            }
            else
            {
                ConvertButton.Style = (Style)Application.Current.Resources["VideoConverter.Style.Button.BlueIcon.Disabled"];
            }


            // Estimates are recomputed on Add and Remove, as single-file mode sums the durations.
            if (e == null || (e.Action != System.Collections.Specialized.NotifyCollectionChangedAction.Add &&
                              e.Action != System.Collections.Specialized.NotifyCollectionChangedAction.Remove))
            {
                // SwitchToListMode calls this handler with null arguments just to refresh the
                // visuals, so the early return skips the estimate in that case. It is also skipped
                // for Replace, Move and Reset.
                return;
            }

            UpdateMovieItemInfos();
        }


        #endregion

        //--------------------------------------------------------------

        #region IWizardPage Members

        /// <summary>
        /// Returns true if the user is allowed to leave the page.
        /// </summary>
        /// <param name="nextPage">true if is leaving and go to the next page.</param>
        /// <returns>true if the user is allowed to leave the page. otherwise false.</returns>
        //------------------------------------------------------------------------------
        public bool CanLeavePage(bool nextPage)
        {
            // Leaving the page is never blocked, in either direction.
            return true;
        }

        /// <summary>
        /// Property to get the Help Topic for this page.
        /// </summary>
        //-------------------------------------------------
        public string HelpTopic
        {
            get { return GlobalDefines.HelpIDMainPage; }
        }


        /// <summary>
        /// Gets/sets the next page.
        /// </summary>
        //----------------------------
        public IWizardPage Next { get; set; }


        /// <summary>
        /// This method is called directly after the Page is loaded.
        /// </summary>
        /// <param name="nextPage">is true if wee are entering the page by going to the next page</param>
        //----------------------------------------------------------------------------------------------
        public void OnEnter(bool nextPage)
        {
            // Clears the theme manager, stops the screensaver block and drops both wizard links
            // when the page is entered.
            Log.Info("Clear MainPage");

            AppInfo.Instance.ThemeManager = null;

            // Undoes any StartBlockScreensaver call that was still active.
            Moviestudio.Instance.StopBlockScreensaver();

            // forward and backward must be set to null
            Next = null;
            // Both links are cleared on every entry.
            Prev = null;

            // Collect/release all garbage now
            System.GC.Collect();
            // Waiting for pending finalizers right after the forced collection makes objects with
            // finalizers complete their cleanup before OnEnter returns.
            System.GC.WaitForPendingFinalizers();
        }


        /// <summary>
        /// This method is called directly after the page has been entered
        /// </summary>
        /// <param name="nextPage">is true if wee are entering the page by going to the next page</param>
        //---------------------------------------------------------------------------------------------
        public void OnEntered(bool nextPage)
        {
        }


        /// <summary>
        /// This method is called directly after the page is left.
        /// </summary>
        /// <param name="nextPage">true if is leaving and go to the next page.</param>
        //-------------------------------------------------------------------------
        public void OnLeave(bool nextPage)
        {
        }


        /// <summary>
        /// Gets/sets the precious page.
        /// </summary>
        //---------------------------------
        public IWizardPage Prev { get; set; }

        #endregion

        //--------------------------------------------------------------
        private void OpenFileDialog()
        {
            // Builds the filter from the movie extensions the studio reports, separated by
            // semicolons. For example, the extensions ".mp4" and ".mov" would give
            // "Movies|*.mp4;*.mov".
            var openFileDialog = new OpenFileDialog();

            var sExt = "";

            // The extension collection is disposable and is released as soon as the filter string
            // has been built.
            using (var fileExtensions = Moviestudio.Instance.GetFileExtensions(Filetypes.FILETYPE_MOVIE))
            {
                foreach (var ext in fileExtensions)
                {
                    // Adds a separator before every extension except the first.
                    if (sExt.Length > 0)
                    {
                        sExt += ";";
                    }
                    sExt = sExt + "*" + ext;
                }
            }

            openFileDialog.Filter = "Movies|" + sExt;
            openFileDialog.Multiselect = true;
            openFileDialog.Title = Lang._("VideoConverter.ContentPage.ExplorerFile", "Select movies");

            // Cancelling the dialog adds nothing and starts no worker.
            if (openFileDialog.ShowDialog() != DialogResult.OK)
            {
                return;
            }
            Log.Info("Add movies via 'Add File'");
            AddMovieItems(openFileDialog.FileNames);
        }


        /// <summary>
        /// Called by the progress window. Only a true argument requests cancellation, and the null
        /// check skips it when no add is running.
        /// </summary>
        void statusWin_ProgressAbort(bool isAbort)
        {
            if (isAbort)
                m_addMovieWorker?.CancelAsync();
        }


        /// <summary>
        /// Expands folders into file paths, then loads all files on a background worker while the
        /// status window shows progress. Items appear in the list only in the completion handler,
        /// all at once.
        /// </summary>
        void AddMovieItems(string[] files)
        {
            var resolvedFiles = new List<string>();
            foreach (var file in files)
            {
                // A folder is expanded recursively, and any other path is passed on as a file
                // without checking that it exists. Failed loads are reported later.
                if (System.IO.Directory.Exists(file))
                {
                    ProcessDirectory(file, resolvedFiles);
                }
                else
                {
                    resolvedFiles.Add(file);
                }
            }

            Log.Info("addMovieItems_count:" + resolvedFiles.Count);


            // The progress maximum is the number of resolved files, which matches the number of
            // increments m_Worker_DoWork makes when it is not cancelled.
            m_statusWin = new StatusWindow(AppInfo.Instance.MainWindow)
            {
                Owner = Application.Current.MainWindow,
                Maximum = resolvedFiles.Count,
            };
            // The abort event from the status window cancels only the add worker, never the
            // conversion worker.
            m_statusWin.ProgressAbort += statusWin_ProgressAbort;



            m_addMovieWorker = new AshBackgroundWorker();
            m_addMovieWorker.DoWork += m_Worker_DoWork;
            m_addMovieWorker.RunWorkerCompleted += m_Worker_RunWorkerCompleted;
            // Cancellation support is required, otherwise the worker would not accept
            // statusWin_ProgressAbort's CancelAsync call.
            m_addMovieWorker.WorkerSupportsCancellation = true;

            // The resolved paths are passed as a string array, which m_Worker_DoWork casts back
            // from e.Argument.
            m_addMovieWorker.RunWorkerAsync(resolvedFiles.ToArray());

            m_statusWin.ShowWindow();
        }

        /// <summary>
        /// Depth-first order: the files directly in a folder are added first, then the contents of
        /// each subfolder one after another.
        /// </summary>
        private static void ProcessDirectory(string file, List<string> resolvedFiles)
        {
            resolvedFiles.AddRange(System.IO.Directory.GetFiles(file));
            foreach (var directory in System.IO.Directory.GetDirectories(file))
            {
                // recursion
                ProcessDirectory(directory, resolvedFiles);
            }
        }

        /// <summary>
        /// Runs inside the GUI thread when the second thread is complete.
        /// </summary>
        /// <param name="sender">Calling Object</param>
        /// <param name="e">Arguments. e.Result contains the calculated data for the control</param>
        //---------------------------------------------------------------------------------------------
        void m_Worker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {

            // Clears both fields first, so that closing the window and new adds are allowed again
            // whatever the outcome.
            if (m_statusWin != null)
                m_statusWin.HideWindow();
            m_statusWin = null;
            m_addMovieWorker = null;

            // When the add was cancelled, even items that had already loaded are thrown away,
            // because result is read only in this branch.
            if (!e.Cancelled)
            {
                var result = (BackgroundWorkerResult)e.Result;

                Log.Info("Failed - MovieItems_count:" + result.FailedItem.Count);
                Log.Info("LoadOK - MovieItems_count:" + result.MovieItems.Count);

                // Shows one message for all failed files, with %NUM% replaced by the number of
                // failures, and logs each failed path separately.
                if (result.FailedItem.Count > 0)
                {
                    var message = Lang._("VideoConverter.CodecNotSupported.Message",
                        "Could not open %NUM% video files.\nThe format is not supported because the codec is missing on your system or the file is corrupted.");
                    message = message.Replace("%NUM%", result.FailedItem.Count.ToString());
                    VideoConverterMessagebox.ShowMessage(AppInfo.Instance.MainWindow,
                        Lang._("VideoConverter.CodecNotSupported.Caption", "Could not open video file"),
                        message, false);

                    foreach (var s in result.FailedItem)
                    {
                        Log.Info("Can't load Movie: " + s);
                    }
                }

                // to set only one then when ALL Movies are finished.
                foreach (var movieItem in result.MovieItems)
                {
                    // Each Add raises CollectionChanged, so the estimates are recomputed once per
                    // added item.
                    m_movieItems.Add(movieItem);
                }
                Log.Info("Add result.movieItems to MovieItems");
            }
        }

        /// <summary>
        /// Executes in a separate thread for background operations.
        /// Performs the heavy calculations to keep the GUI thread responsive.
        /// </summary>
        /// <param name="sender">Calling Object</param>
        /// <param name="e">Arguments. e.Argument contains the paths of the files to load</param>
        //----------------------------------------------------------------------------
        void m_Worker_DoWork(object sender, DoWorkEventArgs e)
        {
            // Runs on the worker thread. e.Result is set before the loop, so if an exception is
            // caught part-way, the items loaded up to that point still reach the completion
            // handler.
            var worker = (AshBackgroundWorker)sender;
            try
            {
                var result = new BackgroundWorkerResult();
                e.Result = result;

                // get all paths for the new movies
                var savePathes = (string[])e.Argument;

                var progressCounter = 0;

                // pathes
                foreach (var savePath in savePathes)
                {
                    // Check for cancellation

                    if (worker.CancellationPending)
                    {
                        e.Cancel = true;
                        return;
                    }

                    // Converts each native path to a Uri before MovieItem.Load. A false return
                    // puts the path on the failed list instead of the items list.
                    var uri = Pathes.NativePathToUri(savePath);

                    // create new movie item
                    var movieItem = new MovieItem();
                    if (movieItem.Load(uri))
                    {
                        result.MovieItems.Add(movieItem);
                    }
                    else
                    {
                        result.FailedItem.Add(savePath);
                    }

                    // increment progessbar
                    m_statusWin.Value = ++progressCounter;
                } // foreach (savePath..)

                // A cancel requested after the last file has loaded still marks the run as
                // cancelled, and the completion handler then discards all items.
                if (worker.CancellationPending)
                {
                    e.Cancel = true;
                    return;
                }

                m_addMovieWorker = null;
            }
            catch (Exception exception)
            {
                Log.Exception(exception);
            }
        }

        /// <summary>
        /// The command parameter is the MovieItem from the clicked row. Any other parameter is
        /// ignored. Removing the item raises CollectionChanged, which updates the estimates.
        /// </summary>
        private void DeleteItemClicked_CommandExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            if (e.Parameter is not MovieItem movieItem)
            {
                return;
            }

            m_movieItems.Remove(movieItem);
        }


        /// <summary>
        /// Delete is always allowed, and the event is marked handled so no other handler decides
        /// this.
        /// </summary>
        private void DeleteItemClicked_CommandCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.Handled = true;
            e.CanExecute = true;
        }


        /// <summary>
        /// Opens the editor for one item. The preview plays two item datas: the source video, and
        /// an item that carries a colour-correction effect and is labelled with the localized
        /// "Original" and "Edited" texts. The panel's correction values are loaded from the item
        /// and sent to the preview. After that, every panel change is sent again until
        /// SwitchToListMode unsubscribes.
        /// </summary>
        void SettingsItemClicked_CommandExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            if (e.Parameter is not MovieItem movieItem)
            {
                return;
            }

            SwitchToVideoMode(true);

            // The volume last saved by StartPreviewStoppedTimer is restored, with 0.75 as the
            // default when nothing has been saved.
            var volume = Utils.GetRegistryDoubleValue(GlobalDefines.REG_LAST_PLAYER_VOLUME, 0.75);
            m_preview.Preview.Volume = volume;

            var item = new VideoItemData();
            item.Init(movieItem.SourceUri, movieItem.Duration);
            item.RotationAngleRadian = movieItem.Rotation;
            // The ids of both item datas are stored so that later commands can reach them in the
            // running preview.
            m_videoItemDataId = item.UniqueIdAsString;

            // The second item covers the same time range as the video, with its sort index one
            // higher.
            var filterItem = new SplitVideoItemData
            {
                StartTime = item.StartTime,
                Duration = item.Duration,
                SortIndex = item.SortIndex + 1,
                OriginalText = Lang._("VideoConverter.MainPage.OriginalVideo", "Original"),
                ConvertedText = Lang._("VideoConverter.MainPage.EditedVideo", "Edited"),
                OriginalTextColor = new MovieStudioColor(131, 200, 68, 255),
                ConvertedTextColor = new MovieStudioColor(50, 151, 222, 255)
            };

            var colorCorrection = new VideoColorCorrectionEffect();
            filterItem.AddEffect(colorCorrection);


            // Index 0 is the video and index 1 is the filter item. PlayItemDatas is given this
            // array and start index 0.
            var items = new ItemData[2];
            items[0] = item;
            items[1] = filterItem;
            m_filterItemDataId = filterItem.UniqueIdAsString;

            m_editedMovieItem = movieItem;

            // The panel is filled from the item before the PropertyChanged subscription below, so
            // filling it does not send a preview update per property.
            VideoCorrection.CorrectionData.Brightness = movieItem.Brightness;
            VideoCorrection.CorrectionData.Contrast = movieItem.Contrast;
            VideoCorrection.CorrectionData.Saturation = movieItem.Saturation;
            VideoCorrection.CorrectionData.Gamma = movieItem.Gamma;
            VideoCorrection.CorrectionData.Sharpness = movieItem.Sharpness;
            VideoCorrection.CorrectionData.IsMirrorH = movieItem.IsMirrorH;
            VideoCorrection.CorrectionData.IsMirrorV = movieItem.IsMirrorV;
            VideoCorrection.CorrectionData.Rotation = movieItem.Rotation;

            // Unlike the play command, the editor preview does not show the volume control.
            m_preview.Preview.SetControlsVisible(Controlflags.CONTROLFLAG_COLORS |
                                                 Controlflags.CONTROLFLAG_PLAYBUTTON |
                                                 Controlflags.CONTROLFLAG_SEEKSLIDER |
                                                 Controlflags.CONTROLFLAG_TIME);

            m_preview.Preview.PlayItemDatas(items, 0);
            m_preview.Preview.SetControlAlwaysVisible(true);

            // Sends the values loaded from the item once, right away, before any user change.
            SendUpdatePreviewCommand();

            VideoCorrection.CorrectionData.PropertyChanged += CorrectionData_PropertyChanged;

            // Keeps the editor preview playing; see StartPreviewStoppedTimerVideoEditor.
            StartPreviewStoppedTimerVideoEditor();
        }

        /// <summary>
        /// Any property change on the panel data sends the full set of parameters again, not only
        /// the one that changed.
        /// </summary>
        private void CorrectionData_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            SendUpdatePreviewCommand();
        }

        /// <summary>
        /// Sends three commands: shader parameters, each converted by its Utils.Calculate helper,
        /// to the filter item id with "-0" appended; the rotation in radians to the video item; and
        /// both mirror flags to the video item.
        /// </summary>
        private void SendUpdatePreviewCommand()
        {
            var command = new SetShaderParameterCommand(m_filterItemDataId + "-0");

            command.AddParameter("fAmount", Utils.CalculateSharpness(VideoCorrection.CorrectionData.Sharpness));
            command.AddParameter("fSaturation", Utils.CalculateSaturation(VideoCorrection.CorrectionData.Saturation));
            command.AddParameter("fContrast", Utils.CalculateContrast(VideoCorrection.CorrectionData.Contrast));
            command.AddParameter("fBrightness", Utils.CalculateBrightness(VideoCorrection.CorrectionData.Brightness));
            command.AddParameter("fGamma", Utils.CalculateGamma(VideoCorrection.CorrectionData.Gamma));

            m_preview.Preview.ProcessCommand(command);

            var rotationCommand = new SetVideoRotationCommand(m_videoItemDataId)
                {RotationRadians = VideoCorrection.CorrectionData.Rotation};

            m_preview.Preview.ProcessCommand(rotationCommand);

            var mirrorCommand = new SetVideoMirrorCommand(m_videoItemDataId)
                {IsMirrorV = VideoCorrection.CorrectionData.IsMirrorV, IsMirrorH = VideoCorrection.CorrectionData.IsMirrorH };

            m_preview.Preview.ProcessCommand(mirrorCommand);
        }

        /// <summary>
        /// Polls every 250 ms. When the preview reports stopped, but neither end of file nor
        /// running, it calls Play again. This timer does not stop itself; SwitchToListMode stops
        /// it.
        /// </summary>
        private void StartPreviewStoppedTimerVideoEditor()
        {
            m_previewStatusTimer = new System.Windows.Forms.Timer();

            m_previewStatusTimer.Tick += (timer, args) =>
            {
                // Nothing happens unless the preview reports stopped.
                if (!m_preview.Preview.QueryBoolAttribute(VideoPreview.Attribute.ATTRIBUTE_STOPPED)) return;

                // Playback is not restarted at end of file, or while the preview still reports
                // running.
                if (m_preview.Preview.QueryBoolAttribute(VideoPreview.Attribute.ATTRIBUTE_EOF) ||
                    m_preview.Preview.QueryBoolAttribute(VideoPreview.Attribute.ATTRIBUTE_RUNNING)) return;

                m_preview.Preview.Play();
            };

            m_previewStatusTimer.Interval = 250;
            m_previewStatusTimer.Start();
        }

        /// <summary>
        /// Polls every 250 ms. The first time the preview reports stopped, it saves the volume to
        /// the registry, returns the page to list mode and stops itself.
        /// </summary>
        private void StartPreviewStoppedTimer()
        {
            m_previewStatusTimer = new System.Windows.Forms.Timer();

            m_previewStatusTimer.Tick += (timer, args) =>
            {
                if (!m_preview.Preview.QueryBoolAttribute(VideoPreview.Attribute.ATTRIBUTE_STOPPED)) return;

                // Saves the volume the user last set, so the next play or edit starts at that
                // volume.
                Utils.SetRegistryDoubleValue(GlobalDefines.REG_LAST_PLAYER_VOLUME, m_preview.Preview.Volume);

                // SwitchToListMode also stops the timer and clears the field. Because the lambda
                // stops its own sender, the timer stops even though the field is already null.
                SwitchToListMode();
                ((System.Windows.Forms.Timer)timer).Stop();
            };
            m_previewStatusTimer.Interval = 250;
            m_previewStatusTimer.Start();
        }

        /// <summary>
        /// Plays one item with its saved rotation, mirror flags and colour settings baked into a
        /// single item data. There is no editor panel, and the page returns to list mode when
        /// playback stops.
        /// </summary>
        private void PlayMovieClicked_CommandExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            if (e.Parameter is not MovieItem movieItem)
            {
                return;
            }

            // Passing false hides the correction panel and keeps the output format area visible.
            SwitchToVideoMode(false);

            var volume = Utils.GetRegistryDoubleValue(GlobalDefines.REG_LAST_PLAYER_VOLUME, 0.75);
            m_preview.Preview.Volume = volume;

            var item = new VideoItemData();
            item.Init(movieItem.SourceUri, movieItem.Duration);
            item.RotationAngleRadian = movieItem.Rotation;
            item.IsMirrorVertical = movieItem.IsMirrorV;
            item.IsMirrorHorizontal = movieItem.IsMirrorH;

            // The colour values go through the same Utils.Calculate helpers that
            // SendUpdatePreviewCommand uses for the shader parameters.
            var colorCorrection = new VideoColorCorrectionEffect
            {
                Sharpness = Utils.CalculateSharpness(movieItem.Sharpness),
                Brightness = Utils.CalculateBrightness(movieItem.Brightness),
                Contrast = Utils.CalculateContrast(movieItem.Contrast),
                Gamma = Utils.CalculateGamma(movieItem.Gamma),
                Saturation = Utils.CalculateSaturation(movieItem.Saturation)
            };
            item.AddEffect(colorCorrection);

            var items = new ItemData[1];
            items[0] = item;

            m_preview.Preview.SetControlsVisible(Controlflags.CONTROLFLAG_COLORS |
                                                 Controlflags.CONTROLFLAG_VOLUME |
                                                 Controlflags.CONTROLFLAG_PLAYBUTTON |
                                                 Controlflags.CONTROLFLAG_SEEKSLIDER |
                                                 Controlflags.CONTROLFLAG_TIME);

            m_preview.Preview.PlayItemDatas(items, 0);
            m_preview.Preview.SetControlAlwaysVisible(true);

            // StartPreviewStoppedTimer returns the page to list mode when playback stops.
            StartPreviewStoppedTimer();
        }

        /// <summary>
        /// Restores the list view: it unsubscribes the panel handler, forgets the edited item,
        /// refreshes the empty-state visuals, hides the preview and correction grids, stops the
        /// preview and stops and clears the polling timer.
        /// </summary>
        private void SwitchToListMode()
        {
            // Without this unsubscribe, later panel changes would still send commands to a stopped
            // preview, and each edit session would add one more handler.
            VideoCorrection.CorrectionData.PropertyChanged -= CorrectionData_PropertyChanged;

            m_editedMovieItem = null;

            // Null arguments refresh the visibility and style without recomputing estimates,
            // because the handler returns early for a null event.
            m_movieItems_CollectionChanged(null, null);

            OutputFormatGrid.Visibility = Visibility.Visible;
            ContentList.Visibility = Visibility.Visible;
            VideoPreviewGrid.Visibility = Visibility.Hidden;
            VideoCorrectionGrid.Visibility = Visibility.Hidden;

            // The preview grid is now hidden, so this gives the same result as the
            // collection-changed rule, which depends only on whether there are items.
            AddFilesCornerButton.Visibility = m_movieItems.Any() ? Visibility.Visible : Visibility.Hidden;

            ConvertButton.Style = m_movieItems.Any() ? (Style)Application.Current.Resources["VideoConverter.Style.Button.BlueIcon"] : (Style)Application.Current.Resources["VideoConverter.Style.Button.BlueIcon.Disabled"];

            // Stopping the preview makes it report stopped on the next poll. The timer is stopped
            // and cleared right after, so no further tick can act on that state.
            m_preview.Preview.Stop();
            if (m_previewStatusTimer != null)
            {
                m_previewStatusTimer.Stop();
            }

            m_previewStatusTimer = null;
        }

        /// <summary>
        /// Hides the list and shows the preview. The correction panel and the output format area
        /// are shown as alternatives, and the corner add button is hidden while the preview is up.
        /// </summary>
        private void SwitchToVideoMode(bool bShowEditorPanel)
        {
            ContentList.Visibility = Visibility.Hidden;
            VideoPreviewGrid.Visibility = Visibility.Visible;
            VideoCorrectionGrid.Visibility = bShowEditorPanel ? Visibility.Visible : Visibility.Hidden;

            OutputFormatGrid.Visibility = !bShowEditorPanel ? Visibility.Visible : Visibility.Hidden;
            AddFilesCornerButton.Visibility = Visibility.Hidden;
            // The Convert button gets the bordered style while the preview is showing.
            ConvertButton.Style = (Style)Application.Current.Resources["VideoConverter.Style.Button.BlueIcon.Border"];
        }

        /// <summary>
        /// Reads profile 0 of the current format, not the chosen profile index. The cudaLogoBorder
        /// is shown for H.265 when NvEncSupport is TRUE. Otherwise, the intelLogoBorder is shown
        /// for H.265 or H.264 when IntelEncSupport is TRUE. Both fade in with the fadeIn
        /// storyboard.
        /// </summary>
        public void ShowCudaLogo()
        {
            // get current profile
            if (AppInfo.Instance.MsbObject.Format == null)
                return;
            // Profile and video are disposable and are released when the method returns, including
            // on the early returns.
            using var profile = AppInfo.Instance.MsbObject.Format.GetProfile(0);

            if (profile == null)
                return;

            using var video = profile.Video;

            if (video == null)
                return;

            // Show CUDA logo if 
            // 1) is H.265
            // 2) NvEncSupport is supported
            if (video.VideoType == Video.VideoTypeEnum.msmH265 &&
                Moviestudio.Instance.NvEncSupport == MovieStudioNvEncSupport.TRUE)
            {
                cudaLogoBorder.Visibility = Visibility.Visible;
                cudaLogoBorder.BeginStoryboard((Storyboard)Resources["fadeIn"]); // fadeIn is defined in UserControl.Resources
            }

            // Show Intel logo if Intel encoding is supported and the CUDA logo is not shown
            if (Moviestudio.Instance.IntelEncSupport == MovieStudioNvEncSupport.TRUE && Visibility.Visible != cudaLogoBorder.Visibility )
            {
                if (video.VideoType == Video.VideoTypeEnum.msmH265 ||
                    video.VideoType == Video.VideoTypeEnum.msmH264)
                {
                    intelLogoBorder.Visibility = Visibility.Visible;
                    intelLogoBorder.BeginStoryboard((Storyboard)Resources["fadeIn"]); // fadeIn is defined in UserControl.Resources
                }
            }
        }

        /// <summary>
        /// Both borders are collapsed together when the fade-out completes, and the fade is started
        /// only on the borders that are currently visible.
        /// </summary>
        public void HideCudaLogo()
        {
            var storyboard = (Storyboard)Resources["fadeOut"];
            var storyboardClone = storyboard.Clone(); // Clone so we can remove event handler later
            storyboardClone.Completed += (s, e) =>
            {
                cudaLogoBorder.Visibility = Visibility.Collapsed;
                intelLogoBorder.Visibility = Visibility.Collapsed;
            };

            // When neither border is visible, no storyboard is started and nothing changes.
            if ( Visibility.Visible == cudaLogoBorder.Visibility ) { 
                cudaLogoBorder.BeginStoryboard(storyboardClone); // fadeOut is defined in UserControl.Resources
            }

            if (Visibility.Visible == intelLogoBorder.Visibility)
            {
                intelLogoBorder.BeginStoryboard(storyboardClone); // fadeOut is defined in UserControl.Resources
            }

        }

        /// <summary>
        /// Play is always allowed, and the event is marked handled.
        /// </summary>
        private void PlayMovieClicked_CommandCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.Handled = true;
            e.CanExecute = true;
        }

        //======================
        // page 2 methods
        //======================

        private void OnFormatSelectionWindowClosed(bool bFormatSelected)
        {
            // Choosing a new format marks every item as not converted, so the next conversion
            // includes all of them again.
            if (bFormatSelected)
            {
                foreach (var movieItem in m_movieItems)
                {
                    movieItem.IsConverted = false;
                }
            }

            ((MainWindow)Application.Current.MainWindow).RevertBackground();

            // The panel is refreshed before the estimate because UpdateMovieItemInfos reads
            // FormatPanel.Data.QualitySlider.
            FormatPanel.UpdateFromAppInfo();
            UpdateMovieItemInfos();
        }

        /// <summary>
        /// Fills each item's TargetSize, ConvertedResolution and ConvertedAudioBitrate from the
        /// current format, the quality slider and the single-file checkbox. Audio formats compute
        /// the size from an audio bitrate; video formats use a profile, a target resolution and
        /// BitrateCalculator.
        /// </summary>
        private void UpdateMovieItemInfos()
        {
            // Update Info overlays on thumbnails

            var mediaFormat = AppInfo.Instance.MsbObject.Format;
            // In single-file mode every item shows the estimate for the merged file, because
            // summedDuration is the total of all durations.
            var bIsCreateSingle = CreateSingleFileCheckBox.IsChecked == true;
            var summedDuration = 0.0;

            if (bIsCreateSingle)
            {
                summedDuration = m_movieItems.Sum(movieItem => movieItem.Duration);
            }

            // Audio conversion always uses profile 0, whatever profile is chosen.
            if (mediaFormat.MediaFormatSubType == MediaFormat.MediaFormatSubTypeEnum.SUBTYPE_MEDIA_FORMAT_AUDIO_CONVERT)
            {
                foreach (var movieItem in m_movieItems)
                {
                    // In separate-file mode each item's own duration is used.
                    if (!bIsCreateSingle)
                    {
                        summedDuration = movieItem.Duration;
                    }

                    movieItem.IsSingleFile = bIsCreateSingle;

                    // The profile, its audio part and the quality are fetched again for each item
                    // and released at the end of each pass.
                    using var profile = mediaFormat.GetProfile(0);

                    using var audio = profile.Audio;
                    // Maps the slider to a quality index of the audio profile. StartConversion
                    // uses the same mapping, so the estimate and the conversion use the same
                    // quality.
                    var qualityIndex = Utils.GetBestQualityIndexForAudio(audio, FormatPanel.Data.QualitySlider);

                    using var audioQuality = audio.GetAudioQuality(qualityIndex);

                    var bitrate = audioQuality.Bitrate;
                    // Duration times bitrate, divided by 8 and by 1024, then truncated. For
                    // example, 600 and 192 give 115200 / 8 / 1024 = 14.06, shown as "14MB". A
                    // result of 0 is raised to 1, so every item shows at least "1MB".
                    var size = (int)((summedDuration * bitrate) / 8.0 / 1024.0);
                    if (size == 0)
                    {
                        size = 1;
                    }

                    movieItem.TargetSize = size + "MB";
                    movieItem.ConvertedResolution = null;
                    movieItem.ConvertedAudioBitrate = bitrate + "Kbit";
                }
            }
            else
            {
                // A non-null chosen profile is used for every item. When it is null, a profile is
                // picked per resolution further below.
                var formatProfile = AppInfo.Instance.MsbObject.Profile;

                // The profile obtained here may be replaced per item, and whichever one is held
                // last is disposed after the loop.
                Profile profile = null;
                if (formatProfile != null)
                {
                    profile = mediaFormat.GetProfile(formatProfile.ProfileIndex);
                }

                var targetWidth = 0;
                var targetHeight = 0;
                var targetFrameRateNum = 0;
                var targetFrameRateDen = 0;

                // When merging, the largest resolution among the items picks the profile, as the
                // conversion does, and the first item's frame rate is used for all items.
                if (bIsCreateSingle)
                {
                    // With an empty list the targets stay 0, but the loop below then has no items
                    // to update.
                    if (m_movieItems.Any())
                    {
                        int maxWidth, maxHeight;
                        // The largest width and height among all items decide the one output
                        // resolution shared by the merged file.
                        Utils.GetMaxResolutionForMovieItems(m_movieItems, out maxWidth, out maxHeight);
                        Utils.GetTargetResolution(mediaFormat, profile, maxWidth, maxHeight, out targetWidth, out targetHeight);
                        // Without a chosen profile, the best profile for the largest resolution is
                        // picked.
                        if (profile == null)
                        {
                            profile = mediaFormat.GetProfile(Utils.GetBestProfileIndexForResolution(mediaFormat, maxWidth, maxHeight));
                        }

                        // If no profile matches, no estimates are updated at all.
                        if (profile == null)
                            return;

                        // The merged file takes its frame rate from the first item in the list.
                        targetFrameRateNum = m_movieItems[0].FrameRateNum;
                        targetFrameRateDen = m_movieItems[0].FrameRateDen;
                    }
                }

                // In single-file mode each item gets the same resolution text and the same size
                // estimate.
                foreach (var movieItem in m_movieItems)
                {
                    movieItem.IsSingleFile = bIsCreateSingle;

                    if (bIsCreateSingle)
                    {
                        movieItem.ConvertedResolution = targetWidth + " x " + targetHeight;
                        movieItem.ConvertedAudioBitrate = null;
                    }
                    else
                    {
                        // Without a chosen profile, each item gets the best one for its own
                        // resolution, as its conversion does.
                        if (formatProfile == null)
                        {
                            // The previous per-item profile is disposed before it is replaced.
                            // When a profile is chosen, the same instance is reused and not
                            // disposed here.
                            profile?.Dispose();
                            profile = mediaFormat.GetProfile(Utils.GetBestProfileIndexForResolution(mediaFormat, movieItem.SquarePixelWidth, movieItem.SquarePixelHeight));
                        }

                        // Square-pixel dimensions are the input for the target resolution and for
                        // the choice of profile.
                        Utils.GetTargetResolution(mediaFormat, profile, movieItem.SquarePixelWidth, movieItem.SquarePixelHeight, out targetWidth, out targetHeight);
                        movieItem.ConvertedResolution = targetWidth + " x " + targetHeight;
                        movieItem.ConvertedAudioBitrate = null;

                        summedDuration = movieItem.Duration;
                        targetFrameRateNum = movieItem.FrameRateNum;
                        targetFrameRateDen = movieItem.FrameRateDen;
                    }

                    // When no profile is available for an item, its size estimate keeps its
                    // previous value.
                    if (profile != null)
                    {
                        using var audio = profile.Audio;
                        using var video = profile.Video;
                        // The aspect depends on whether the item's own square-pixel size is mostly
                        // 16:9, even in single-file mode.
                        using var aspect = Utils.GetVideoAspect(video, Utils.IsMostly169(movieItem.SquarePixelWidth, movieItem.SquarePixelHeight));

                        using (var c = new BitrateCalculator(aspect, audio, summedDuration, targetFrameRateNum, targetFrameRateDen, 2))
                        {
                            // Interpolates linearly between the calculator's minimum and maximum
                            // by the slider value. For example, MinSize 20, MaxSize 120 and a
                            // slider of 0.25 give 20 + 100 × 0.25 = 45.
                            var bitrate = c.MinSize + (c.MaxSize - c.MinSize) * FormatPanel.Data.QualitySlider;
                            // Adding 0.5 before the cast rounds to the nearest whole number, so
                            // 45.6 becomes 46. A result of 0 is shown as "1MB".
                            var size = (int)(0.5 + bitrate);
                            if (size == 0)
                            {
                                size = 1;
                            }
                            movieItem.TargetSize = size + "MB";
                        }
                    }
                }

                // The last profile used in this branch is disposed after all items.
                profile?.Dispose();
            }
        }

        //======================
        // page 3 methods
        //======================
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            // Closes any preview first, so the format window never opens over the video view.
            SwitchToListMode();

            ((MainWindow)Application.Current.MainWindow).BlurBackground();

            // OnFormatSelectionWindowClosed runs when this window closes. It restores the
            // background and recomputes the estimates.
            var selectFormatWindow = new FormatSelectionWindow(OnFormatSelectionWindowClosed)
            {
                Width = 1000,
                Height = 500,
                Topmost = true,
                ShowInTaskbar = false
            };

            // The button's top-left corner is converted to main-window coordinates to place the
            // popup.
            var senderButton = (Button)sender;
            var point = senderButton.TransformToAncestor(Application.Current.MainWindow).Transform(new Point(0, 0));
            // Lines up the window's right edge with the button's right edge. For example, window
            // Left 200, button X 900 and width 150 give 200 + 900 + 150 − 1000 = 250.
            selectFormatWindow.Left = Application.Current.MainWindow.Left + point.X + senderButton.ActualWidth - selectFormatWindow.Width;
            // The popup's top edge sits at the button's bottom edge.
            selectFormatWindow.Top = Application.Current.MainWindow.Top + point.Y + senderButton.ActualHeight;
            selectFormatWindow.Show();
        }

        //======================
        // page 3 methods
        //======================

        /// <summary>
        /// called when the select target window is closed.
        /// </summary>
        //--------------------------------------------------
        void OnTargetWindowClosed()
        {
            // The folder window has updated MsbObject.TargetUri by this point, so the text box is
            // shortened from that value.
            FolderTextBox.Text = ClipFolderTextBoxString(AppInfo.Instance.MsbObject.TargetUri);

            ((MainWindow)Application.Current.MainWindow).RevertBackground();
        }
        /// <summary>
        /// Returns to list mode, blurs the background and shows the shared target-folder window
        /// above the button.
        /// </summary>
        private void BrowseOutputDirectoryButton_Click(object sender, RoutedEventArgs e)
        {
            // Closes any preview first, as the format button does.
            SwitchToListMode();

            ((MainWindow)Application.Current.MainWindow).BlurBackground();

            // The window is created once, and later clicks show the same instance again.
            if (m_targetFolderWindow == null)
            {
                m_targetFolderWindow = new SelectTargetFolderWindow(OnTargetWindowClosed)
                {
                    Width = 600,
                    Height = 400,
                    Topmost = true,
                    ShowInTaskbar = false
                };
            }

            var point = ((Button)sender).TransformToAncestor(Application.Current.MainWindow).Transform(new Point(0, 0));


            // Position the window right-aligned above the button
            m_targetFolderWindow.Left = Application.Current.MainWindow.Left + Application.Current.MainWindow.ActualWidth - m_targetFolderWindow.Width - 5;
            // For example, with main window Left 100 and ActualWidth 1200, Left = 100 + 1200 − 600
            // − 5 = 695. Top = main Top + button Y − 400, so the window's bottom edge is at the
            // button's top.
            m_targetFolderWindow.Top = Application.Current.MainWindow.Top + point.Y - m_targetFolderWindow.Height;

            m_targetFolderWindow.Show();
        }


        /// <summary>
        /// Nothing is done when the folder window was never opened.
        /// </summary>
        public void Deinit()
        {
            if (m_targetFolderWindow != null) 
                m_targetFolderWindow.Deinit();
        }

        //======================
        // page 4 methods
        //======================

        private void ConvertButton_Click(object sender, RoutedEventArgs e)
        {
            // The worker field decides what the click does: while it is null the button starts a
            // conversion, otherwise it requests an abort.
            if (m_convertWorker == null)
            {
                StartConversion();
            }
            else
            {
                AbortConversion();
            }
        }

        /// <summary>
        /// Only requests cancellation. The running project polls for it through
        /// project_IsProgressAbort, and the UI is reset in the completion handler.
        /// </summary>
        private void AbortConversion()
        {
            m_convertWorker?.CancelAsync();
        }

        /// <summary>
        /// Collects the unconverted items, builds an upload or encoder project for them and starts
        /// it on a background worker. Before starting, it checks that there is work to do and that
        /// the target folder is writable, and then switches the page into its converting state.
        /// </summary>
        private void StartConversion()
        {
            // Cleared first, so that a subtype not in the list below ends up at the "No movie
            // added" message.
            m_progressList = null;

            // A project is built for every subtype the format page offers; online upload formats
            // convert and then upload to the portal the format names.
            if (AppInfo.Instance.MsbObject.Format.MediaFormatSubType == MediaFormat.MediaFormatSubTypeEnum.SUBTYPE_MEDIA_FORMAT_DVD ||
                AppInfo.Instance.MsbObject.Format.MediaFormatSubType == MediaFormat.MediaFormatSubTypeEnum.SUBTYPE_MEDIA_FORMAT_AUDIO_CONVERT ||
                AppInfo.Instance.MsbObject.Format.MediaFormatSubType == MediaFormat.MediaFormatSubTypeEnum.SUBTYPE_MEDIA_FORMAT_CONVERT ||
                AppInfo.Instance.MsbObject.Format.MediaFormatSubType == MediaFormat.MediaFormatSubTypeEnum.SUBTYPE_MEDIA_FORMAT_BLU_RAY ||
                AppInfo.Instance.MsbObject.Format.MediaFormatSubType == MediaFormat.MediaFormatSubTypeEnum.SUBTYPE_MEDIA_FORMAT_DEVICE ||
                AppInfo.Instance.MsbObject.Format.MediaFormatSubType == MediaFormat.MediaFormatSubTypeEnum.SUBTYPE_MEDIA_FORMAT_GAMING ||
                AppInfo.Instance.MsbObject.Format.MediaFormatSubType == MediaFormat.MediaFormatSubTypeEnum.SUBTYPE_MEDIA_FORMAT_ONLINE_UPLOAD)
            {
                // Items already marked IsConverted are left out, so running Convert again only
                // processes items that are new or were changed.
                AppInfo.Instance.MsbObject.MovieItemList.Clear();
                foreach (var movieItem in m_movieItems)
                {
                    if (!movieItem.IsConverted)
                    {
                        AppInfo.Instance.MsbObject.MovieItemList.Add(movieItem);
                    }
                }

                // Stays −1 for every subtype except audio conversion.
                var qualityIndex = -1;

                // Uses the same profile 0 and slider mapping as the audio estimate.
                if (AppInfo.Instance.MsbObject.Format.MediaFormatSubType == MediaFormat.MediaFormatSubTypeEnum.SUBTYPE_MEDIA_FORMAT_AUDIO_CONVERT)
                {
                    using var profile = AppInfo.Instance.MsbObject.Format.GetProfile(0);
                    using var audio = profile.Audio;
                    qualityIndex = Utils.GetBestQualityIndexForAudio(audio, FormatPanel.Data.QualitySlider);
                }

                if (AppInfo.Instance.MsbObject.MovieItemList.Any())
                {
                    m_progressList = new ObservableCollection<IProgressBaseItem>();
                    // Upload formats get a ProgressUploadProject built from the format's TextId.
                    // Every other listed subtype gets a ProgressVideoEncoderProject.
                    if (AppInfo.Instance.MsbObject.Format.MediaFormatSubType == MediaFormat.MediaFormatSubTypeEnum.SUBTYPE_MEDIA_FORMAT_ONLINE_UPLOAD)
                    {
                        var uploadProject = new ProgressUploadProject(AppInfo.Instance.MsbObject.Format.TextId, AppInfo.Instance.MsbObject.MovieItemList,
                                                                      m_progressList, AppInfo.Instance.MsbObject.Profile, AppInfo.Instance.MsbObject.TargetUri);
                        uploadProject.IsProgressAbort += project_IsProgressAbort;
                        m_progressProject = uploadProject;
                    }
                    else
                    {
                        // Passes the single-file flag and the slider value, so the conversion sees
                        // the same inputs as the estimate.
                        var project = new ProgressVideoEncoderProject(
                            AppInfo.Instance.MsbObject.MovieItemList,
                            m_progressList,
                            AppInfo.Instance.MsbObject.Format,
                            AppInfo.Instance.MsbObject.Profile,
                            AppInfo.Instance.MsbObject.TargetUri,
                            qualityIndex,
                            CreateSingleFileCheckBox.IsChecked == true,
                            FormatPanel.Data.QualitySlider
                        );
                        project.IsProgressAbort += project_IsProgressAbort;
                        m_progressProject = project;
                    }
                }
            }

            // Covers an empty list, a list where every item is already converted, an unlisted
            // subtype, and a project that added no progress entries.
            if (m_progressList == null || !m_progressList.Any())
            {
                VideoConverterMessagebox.ShowMessage(Application.Current.MainWindow, Lang._("VideoConverter.MainPage.NoMovieAdded.Caption", "No movie added"), Lang._("VideoConverter.MainPage.NoMovieAdded.Message", "Please add at least one movie"), false);
                return;
            }


            // The writability check runs after the project is built, so a project is created even
            // when the folder turns out not to be writable.
            if (!Moviestudio.Instance.WriteInDirectoryAllowed(
                AppInfo.Instance.MsbObject.TargetUri))
            {
                VideoConverterMessagebox.ShowMessage(Application.Current.MainWindow, Lang._("VideoConverter.MainPage.TargetNotWritable.Caption", "Target folder is not writable"), Lang._("VideoConverter.MainPage.TargetNotWritable.Message", "The selected target folder is not writeable. Please select a writable folder."), false);
                return;
            }

            // Leaves any preview before the progress list replaces the content list.
            SwitchToListMode();
            // Disables the format controls, the single-file box and the browse button for the
            // whole run.
            EnableEncodingButtons(false);

            Moviestudio.Instance.StartBlockScreensaver();

            // Cancellation must be supported, because AbortConversion calls CancelAsync on this
            // worker.
            m_convertWorker = new AshBackgroundWorker();
            m_convertWorker.DoWork += m_convertWorker_DoWork;
            m_convertWorker.RunWorkerCompleted += m_convertWorker_RunWorkerCompleted;
            m_convertWorker.WorkerSupportsCancellation = true;
            m_convertWorker.RunWorkerAsync();

            // The button now reads "Abort". ConvertButton_Click aborts instead of starting while
            // m_convertWorker is non-null.
            ConvertButton.Content = Lang._to("VideoConverter.MainPage.Abort", "Abort", ConvertButton, ContentProperty);

            // The project fills m_progressList, and the list view shows it in place of the content
            // list.
            ProgressList.ItemsSource = m_progressList;
            ProgressList.Visibility = Visibility.Visible;
            ContentList.Visibility = Visibility.Hidden;
            AddFilesCornerButton.Visibility = Visibility.Hidden;
            ConvertButton.Style = (Style)Application.Current.Resources["VideoConverter.Style.Button.BlueIcon"];

            // Profile 0 of the format decides which encoder logo, if any, is shown during the run.
            ShowCudaLogo();

        }

        /// <summary>
        /// Polled by the running project. It returns true only while a worker exists and has a
        /// cancel pending.
        /// </summary>
        private bool project_IsProgressAbort()
        {
            return m_convertWorker is { CancellationPending: true };
        }

        /// <summary>
        /// Restores the page whether the run completed, was aborted or had nothing to do. Windows
        /// is shut down only when the run was not cancelled and the shutdown box is checked.
        /// </summary>
        private void m_convertWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {

            Moviestudio.Instance.StopBlockScreensaver();

            EnableEncodingButtons(true);

            ConvertButton.Content = Lang._to("VideoConverter.MainPage.Convert", "Convert", ConvertButton, ContentProperty);

            // Unbinding the progress list detaches the UI from m_progressList.
            ProgressList.ItemsSource = null;
            ProgressList.Visibility = Visibility.Hidden;
            ContentList.Visibility = Visibility.Visible;
            AddFilesCornerButton.Visibility = Visibility.Visible;
            ConvertButton.Style = (Style)Application.Current.Resources["VideoConverter.Style.Button.BlueIcon"];

            HideCudaLogo();

            // DoWork marks the run as cancelled whenever Run returns false, so that case also
            // skips the shutdown.
            if (!e.Cancelled)
            {
                if (ShutdownCheckBox.IsChecked == true)
                {
                    App.Instance.ShutdownWindows();
                }
            }
        }

        /// <summary>
        /// Runs the project on the worker thread and passes it the event args. A false result from
        /// Run, or a missing project, sets Cancel.
        /// </summary>
        private void m_convertWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            var alWorkToDo = false;

            if (m_progressProject != null)
            {
                alWorkToDo = m_progressProject.Run(e);
            }

            if (!alWorkToDo)
            {
                e.Cancel = true;
            }
            // Clearing the field at the end of the work lets the Convert button start again and
            // lets the main window close.
            m_convertWorker = null;

        }

        private void AddFilesButton_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog();
        }


        /// <summary>
        /// Copies every value from the correction panel into the item, and clears IsConverted so
        /// the next conversion includes the item again.
        /// </summary>
        void UpdateMovieItem(MovieItem item)
        {
            item.Saturation = VideoCorrection.CorrectionData.Saturation;
            item.Brightness = VideoCorrection.CorrectionData.Brightness;
            item.Gamma = VideoCorrection.CorrectionData.Gamma;
            item.Sharpness = VideoCorrection.CorrectionData.Sharpness;
            item.Contrast = VideoCorrection.CorrectionData.Contrast;
            item.IsMirrorH = VideoCorrection.CorrectionData.IsMirrorH;
            item.IsMirrorV = VideoCorrection.CorrectionData.IsMirrorV;
            // Set after the mirror flags, since its setter rebuilds the picture from them.
            item.Rotation = VideoCorrection.CorrectionData.Rotation;
            item.IsConverted = false;
        }

        /// <summary>
        /// Writes the panel values into the edited item. When ShouldApplyToAllVideos is set, the
        /// same values go to every item, so the edited item is written twice with the same values.
        /// </summary>
        private void VideoPreviewPanel_OkButtonClick(object sender, RoutedEventArgs e)
        {
            UpdateMovieItem(m_editedMovieItem);

            if (VideoCorrection.CorrectionData.ShouldApplyToAllVideos)
            {
                foreach (var movieItem in m_movieItems)
                {
                    UpdateMovieItem(movieItem);
                }
            }

            m_editedMovieItem = null;
            SwitchToListMode();
        }

        private void VideoPreviewPanel_CancelButtonClick(object sender, RoutedEventArgs e)
        {
            // Discards the panel values. The item keeps its previous settings, because only the OK
            // path calls UpdateMovieItem.
            m_editedMovieItem = null;
            SwitchToListMode();
        }

        private void CreateSingleFileCheckBox_Checked(object sender, RoutedEventArgs e)
        {
            // Switching between single-file and separate-file mode changes durations, resolutions
            // and frame rates, so all estimates are computed again.
            UpdateMovieItemInfos();
        }
    }
}
