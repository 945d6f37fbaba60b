/*
 * Runs batch jobs over a list of movie items: one class converts each item and uploads the result
 * to a video portal named by a string, another converts items to files using per-item or merged
 * profiles, and a third gathers image file paths from folders. Both project classes fill a shared
 * ObservableCollection of progress items in their constructors. Run then walks that collection,
 * four at a time in parallel when the encoder is boxed and one by one otherwise. It checks the
 * abort event before each item and sends finish calls and window-bound work to the dispatcher.
 * CompleteProgress weights each item's progress by its duration and divides by the application's
 * total duration. The file manager walks folders breadth-first and filters by image extensions,
 * which it loads once into a static list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Threading;
using System.IO;
using System.ComponentModel;
using System.Collections.ObjectModel;
using Common.Logging.Classes;
using Common.Logging.Interfaces;
using MovieStudio.Interop;
using MovieStudio.Interop.Profile;
using Peru;
using Portal.Types;
using VideoConverter;
using VideoConverter.Enumerations;
using VideoConverter.Interfaces;

namespace VideoConverter.Classes
{
    /// <summary>
    /// Converts each movie item, then uploads the converted file to the portal chosen in the
    /// constructor. Each movie gets its own UploadItem, whose shown progress blends conversion and
    /// upload.
    /// </summary>
    class ProgressUploadProject : IProgressProject
    {
        /// <summary>
        /// Returns true when the run should stop; it is consulted before each item and from the
        /// upload callbacks.
        /// </summary>
        public delegate bool ProgressAbortHandler();

        private readonly FormatProfile                      m_profile;
        private readonly ObservableCollection<IProgressBaseItem>  m_progressList;
        /// <summary>
        /// When null, Run creates a temporary folder for each item and deletes it after the upload.
        /// </summary>
        private Peru.Uri                                    m_targetUri;
        /// <summary>
        /// Last answer from the abort handler; item_IsProgressAbort returns it unchanged when no
        /// handler is attached, false at start.
        /// </summary>
        private bool                                        m_runAbort = false;
        /// <summary>
        /// Run compares it case-sensitively with "youtube" and "dailymotion"; any other value
        /// converts without uploading.
        /// </summary>
        private readonly string                             m_portal;

        /// <summary>
        /// Receives the video returned by the YouTube upload; a non-null value marks that upload as
        /// successful.
        /// </summary>
        private Portal.Video m_uploadedVideo;

        /// <summary>
        /// Progress item for a single movie that counts conversion and upload as two equal halves.
        /// </summary>
        private class UploadItem : ProgressBaseItem
        {
            private double m_fUploadProgress;

            /// <summary>
            /// Passes a one-element movie list and no profile; Run hands the project's profile to
            /// Convert explicitly instead.
            /// </summary>
            public UploadItem(MovieItem item)
                : base(new List<MovieItem>(new MovieItem[] { item }), null, 10)
            {
                m_fUploadProgress = 0;
            }

            public void SetUploadProgress(double fProgress)
            {
                m_fUploadProgress = fProgress;
                // Raises a change on Progress itself, so bindings refresh when only the upload
                // half moves.
                this.OnPropertyChanged("Progress");
            }

            public override double Progress
            {
                // Both parts are fractions from 0 to 1, so a finished conversion with the upload
                // at 0.4 shows 0.5 + 0.2 = 0.7.
                get { return m_progress * 0.5 + m_fUploadProgress * 0.5; }
                set
                {
                    // Stores only the conversion half; the upload half changes only through
                    // SetUploadProgress.
                    m_progress = value;
                    this.OnPropertyChanged("Progress");
                }
            }
        }


        /// <summary>
        /// A true result from any subscriber cancels the run and, during an upload, stops the
        /// transfer.
        /// </summary>
        public event ProgressAbortHandler IsProgressAbort;

        public ProgressUploadProject(
                                        string                                  portal,
                                        ObservableCollection<MovieItem>         movieItems,
                                        ObservableCollection<IProgressBaseItem> progressList,
                                        FormatProfile                           profile,
                                        Peru.Uri                                targetUri
                                    )
        {
            m_progressList   = progressList;
            m_profile        = profile;
            m_targetUri      = targetUri;
            m_portal = portal;

            // Appends one UploadItem per movie to whatever the list already holds; Run later
            // processes every entry in it.
            foreach (var movieItem in movieItems)
            {
                var item = new UploadItem(movieItem);
                // Items ask the project, which forwards the question to IsProgressAbort and caches
                // the answer.
                item.IsProgressAbort += new ProgressBaseItem.ProgressAbortHandler(item_IsProgressAbort);
                m_progressList.Add(item);
            }
        }

        private bool item_IsProgressAbort()
        {
            if (IsProgressAbort != null)
                m_runAbort = IsProgressAbort();
            return m_runAbort;
        }

        // Progress
        public bool Run(DoWorkEventArgs e)
        {
            bool bResult = false;

            // A boxed encoder runs up to four items at once; otherwise the items run one after
            // another on the calling worker thread.
            if (Moviestudio.Instance.IsBoxedEncoder)
            {
                ParallelOptions option = new ParallelOptions
                {
                    MaxDegreeOfParallelism = 4
                };
                // Returning from the lambda skips only this item; every other item checks the
                // abort handler on its own and stops the same way.
                Parallel.ForEach(m_progressList, option, (progress) =>
                {
                    if ((IsProgressAbort != null) && IsProgressAbort())
                    {
                        e.Cancel = true;
                        return;
                    }

                    // if run directly from bin folder
                    bool bDeleteFolder = false;
                    // Each item decides separately whether it needs a temporary folder, so
                    // parallel items never share one.
                    Peru.Uri targetUri = m_targetUri;
                    if (targetUri == null)
                    {
                        bDeleteFolder = true;
                        targetUri = Peru.System.CreateTempFolder("ash", "msb");
                    }

                    string output;
                    // bResult is written by each item, so Run reports whichever item wrote it last
                    // rather than a combined result.
                    bResult = progress.Convert(m_profile, targetUri, out output);
                    // Each parallel item uploads its own converted file.
                    var outputUri = new Peru.Uri(output);

                    if (bResult)
                    {
                        // The phase is switched before the upload starts, so the item shows it is
                        // uploading while the portal call blocks.
                        progress.Phase = VideoConverter.Enumerations.EncoderPhases.EncoderPhase.Uploading;

                        // Exact string match; an unknown name leaves bResult at the conversion's
                        // result and skips the upload.
                        if (m_portal.Equals("youtube"))
                        {
                            DoYoutubeUpload(ref bResult, progress, outputUri);
                        }
                        else if (m_portal.Equals("dailymotion"))
                        {
                            DoDailymotionUpload(ref bResult, progress, outputUri);
                        }

                    }

                    // if run directly from bin folder
                    if (bDeleteFolder)
                    {
                        // Removes the folder holding the output, which is the temporary folder
                        // created above, after the upload has read the file.
                        Peru.System.DeleteNonEmptyFolder(outputUri.FolderURI);
                    }

                    // RunFinish runs on the UI thread; Invoke blocks this worker until it returns.
                    Application.Current.Dispatcher.Invoke(DispatcherPriority.Normal, new Action(progress.RunFinish)); 
                });
            }
            else
            {
                // In this branch, break on abort stops every remaining item, not just the current
                // one.
                foreach (var progress in m_progressList)
                {
                    if ((IsProgressAbort != null) && IsProgressAbort())
                    {
                        e.Cancel = true;
                        break;
                    }

                    bool bDeleteFolder = false;
                    Peru.Uri targetUri = m_targetUri;
                    if (targetUri == null)
                    {
                        bDeleteFolder = true;
                        targetUri = Peru.System.CreateTempFolder("ash", "msb");
                    }

                    string output;
                    // In this branch Run returns the result of the last item processed.
                    bResult = progress.Convert(m_profile, targetUri, out output);
                    var outputUri = new Peru.Uri(output);

                    if (bResult)
                    {
                        progress.Phase = VideoConverter.Enumerations.EncoderPhases.EncoderPhase.Uploading;

                        if (m_portal.Equals("youtube"))
                        {
                            DoYoutubeUpload(ref bResult, progress, outputUri);
                        }
                        else if (m_portal.Equals("dailymotion"))
                        {
                            DoDailymotionUpload(ref bResult, progress, outputUri);
                        }
                    }

                    if (bDeleteFolder)
                    {
                        // The file has already been uploaded at this point, so deleting its folder
                        // does not affect the upload.
                        Peru.System.DeleteNonEmptyFolder(outputUri.FolderURI);
                    }

                    // Local copy gives the lambda its own captured variable instead of the loop
                    // variable.
                    var progress1 = progress;
                    Application.Current.Dispatcher.Invoke(DispatcherPriority.Normal, new Action(() => { progress1.RunFinish(); })); 

                }
            }

            // Runs after all items have finished and sends at most one crash report, however many
            // items failed.
            foreach (var progressItem in m_progressList)
            {
                if (progressItem.HasError)
                {
                    // The window handle can only be read on the UI thread.
                    Application.Current.Dispatcher.Invoke(DispatcherPriority.Normal, new Action(() =>
                        Ash_Inet.Ash_Inet2.ainet_CrashReportSend(AppInfo.Instance.MainWindow.AshInetInteropWindow.EnsureHandle())));
                    break;
                }
            }
            return bResult;
        }

        /// <summary>
        /// Creates the portal, sets its OAuth parameters, hooks upload progress, logs in on the UI
        /// thread and uploads. If login fails, bResult is left as it was, which keeps the
        /// conversion's true.
        /// </summary>
        private void DoYoutubeUpload(ref bool bResult, IProgressBaseItem progress, Peru.Uri videoUri)
        {
            // The as-cast yields null when the name maps to another portal type. The exception
            // thrown here leaves Run; in the parallel branch, Parallel.ForEach wraps it in an
            // AggregateException.
            var portal = Portal.PortalManager.CreatePortalByName(m_portal) as Portal.Youtube.Youtube;

            if (portal == null)
            {
                throw new Exception("unknown portal string: " + m_portal);
            }


            // These parameters are set before Login, which the call order here requires.
            portal.SetParam(Param.OAUTH_USER_SCOPE, GlobalDefines.YOUTUBE_OAUTH_SCOPE);
            portal.SetParam(Param.OAUTH_CLIENT_ID, GlobalDefines.YOUTUBE_CLIENT_ID);
            portal.SetParam(Param.OAUTH_CLIENT_SECRET, GlobalDefines.YOUTUBE_CLIENT_SECRET);
            portal.SetParam(Param.OREDIRECT_URL, GlobalDefines.YOUTUBE_CALLBACK_URI);

            // Converts byte counts to a fraction; 25 of 100 MB gives 0.25, so a converted item
            // shows 0.625. Setting e.Result to false asks the portal to stop.
            portal.Callback += (sender, e) =>
            {
                ((UploadItem)progress).SetUploadProgress(e.Data.CurrentBytes / (double)e.Data.TotalBytes);
                if (IsProgressAbort != null)
                {
                    e.Result = !IsProgressAbort();
                }
            };

            bool    bLoginSuccessful = false;

            // Login runs on the dispatcher with a zero window handle, and the worker waits for its
            // answer before uploading.
            Application.Current.Dispatcher.Invoke(DispatcherPriority.Normal, new Action(() => { bLoginSuccessful = portal.Login(IntPtr.Zero); })); 


            if (bLoginSuccessful)
            {
                // The tag list holds only the application name, and the description passed is
                // empty.
                var DefaultTags = new List<string> { Allezo.ApplicationName };

                m_uploadedVideo = (portal as Portal.Youtube.Youtube).uploadVideo(videoUri, progress.Label, "", DefaultTags);

                // A null video from the portal counts as a failed upload.
                bResult = (m_uploadedVideo != null);
            }
        }

        /// <summary>
        /// Same sequence as the YouTube upload, except that this portal's upload call returns
        /// success as a bool directly.
        /// </summary>
        private void DoDailymotionUpload(ref bool bResult, IProgressBaseItem progress, Peru.Uri videoUri)
        {
            var portal = Portal.PortalManager.CreatePortalByName(m_portal) as Portal.Dailymotion.Dailymotion;

            if (portal == null)
            {
                throw new Exception("unknown portal string: " + m_portal);
            }

            portal.SetParam(Param.OAUTH_USER_SCOPE, GlobalDefines.DAILYMOTION_OAUTH_SCOPE);
            portal.SetParam(Param.OAUTH_CLIENT_ID, GlobalDefines.DAILYMOTION_CLIENT_ID);
            portal.SetParam(Param.OAUTH_CLIENT_SECRET, GlobalDefines.DAILYMOTION_CLIENT_SECRET);
            portal.SetParam(Param.OREDIRECT_URL, GlobalDefines.DAILYMOTION_CALLBACK_URI);

            portal.Callback += (sender, e) =>
            {
                ((UploadItem)progress).SetUploadProgress(e.Data.CurrentBytes / (double)e.Data.TotalBytes);
                if (IsProgressAbort != null)
                {
                    e.Result = !IsProgressAbort();
                }
            };

            bool bLoginSuccessful = false;

            Application.Current.Dispatcher.Invoke(DispatcherPriority.Normal, new Action(() => { bLoginSuccessful = portal.Login(IntPtr.Zero); })); 

            if (bLoginSuccessful)
            {
                // bResult changes only after a successful login; otherwise it keeps the
                // conversion's result.
                bResult = portal.uploadVideo(videoUri, progress.Label, "");
            }
        }

        /// <summary>
        /// Weights each item by its duration. For example, a 60 s item at 1.0 and a 30 s item at
        /// 0.5 against a total of 90 give (60 + 15) / 90 ≈ 0.83.
        /// </summary>
        public double CompleteProgress
        {
            get
            {
                double fCompleteProgress = 0;
                foreach(var progressItem in m_progressList)
                {
                    fCompleteProgress += progressItem.ItemDuration * progressItem.Progress;
                }
                // The divisor comes from AppInfo and is not summed from this list.
                return fCompleteProgress / AppInfo.Instance.CompleteDuration;
            }
        }
    }
    /// <summary>
    /// Converts movie items into output files, either one file per movie or one merged file, with a
    /// profile chosen per item when none is given.
    /// </summary>
    public class ProgressVideoEncoderProject : IProgressProject
    {
        public delegate bool ProgressAbortHandler();

        private readonly ObservableCollection<IProgressBaseItem> m_progressList;
        private readonly Peru.Uri m_targetUri;
        private bool m_runAbort = false;
        /// <summary>
        /// Passed unchanged to every Convert call.
        /// </summary>
        private readonly int m_nSelectedAudioQuality;

        public event ProgressAbortHandler IsProgressAbort;

        public ProgressVideoEncoderProject(
                                            ObservableCollection<MovieItem> movieItems,
                                            ObservableCollection<IProgressBaseItem> progressList,
                                            MovieStudio.Interop.Profile.MediaFormat format,
                                            FormatProfile profile,
                                            Peru.Uri targetUri,
                                            int nSelectedAudioQuality,
                                            bool bMergeMovies,
                                            double fQuality
                                            )
        {
            m_progressList  = progressList;
            m_targetUri     = targetUri;
            m_nSelectedAudioQuality = nSelectedAudioQuality;

            // A chosen profile is stored at full quality; its rows encode at the slider's, as
            // the estimates do.
            if (profile != null)
            {
                // Copies every field except quality, which is replaced by fQuality.
                profile = new FormatProfile(profile.OriginalText, profile.TranslatedText, profile.IconName, profile.ProfileIndex, fQuality,
                                            profile.ProfileType);
            }

            // Merging produces a single progress item that covers all movies.
            if (bMergeMovies)
            {
                if (profile == null)
                {
                    int nProfile;
                    if (format.MediaFormatSubType == MovieStudio.Interop.Profile.MediaFormat.MediaFormatSubTypeEnum.SUBTYPE_MEDIA_FORMAT_GIF)
                    {
                        // Only one profile
                        nProfile = 0;
                    }
                    else
                    {
                        int nMaxWidth, nMaxHeight;
                        // The profile is chosen for the largest width and height among all movies,
                        // so one profile fits the whole merged output.
                        Utils.GetMaxResolutionForMovieItems(movieItems, out nMaxWidth, out nMaxHeight);
                        nProfile = Utils.GetBestProfileIndexForResolution(format, nMaxWidth, nMaxHeight);
                    }
                    // The interop profile is disposed as soon as its fields have been copied into
                    // a FormatProfile.
                    using (var mspprofile = format.GetProfile(nProfile))
                    {
                        profile = new FormatProfile(mspprofile.Text, mspprofile.TranslatedText, mspprofile.IconName, nProfile, fQuality,
                                                    mspprofile.ProfileType);
                    }
                }

                // The item gets its own copy of the movie list, so later changes to movieItems do
                // not reach it.
                var item = new ProgressBaseItem(new List<MovieItem>(movieItems), profile, 10);
                item.IsProgressAbort += new ProgressBaseItem.ProgressAbortHandler(item_IsProgressAbort);
                m_progressList.Add(item);
            }
            else
            {
                foreach (var movieItem in movieItems)
                {
                    // A given profile is shared by all items; otherwise each movie's profile comes
                    // from its own square-pixel width and height.
                    var itemProfile = profile;
                    if (itemProfile == null)
                    {
                        int nProfile;
                        if (format.MediaFormatSubType == MovieStudio.Interop.Profile.MediaFormat.MediaFormatSubTypeEnum.SUBTYPE_MEDIA_FORMAT_GIF)
                        {
                            // Only one profile
                            nProfile = 0;
                        }
                        else
                        {
                            nProfile = Utils.GetBestProfileIndexForResolution(format,
                                                                              movieItem.SquarePixelWidth,
                                                                              movieItem.SquarePixelHeight);
                        }
                        using (var mspprofile = format.GetProfile(nProfile))
                        {
                            itemProfile = new FormatProfile(mspprofile.Text, mspprofile.TranslatedText, mspprofile.IconName, nProfile, fQuality,
                                                        mspprofile.ProfileType);
                        }
                    }

                    var item = new ProgressBaseItem(new List<MovieItem>(new[] { movieItem }),
                                                    itemProfile, 10);
                    item.IsProgressAbort += new ProgressBaseItem.ProgressAbortHandler(item_IsProgressAbort);
                    m_progressList.Add(item);
                }
            }
        }

        /// <summary>
        /// Same caching as in the upload project: without a handler, items receive the last answer,
        /// which is false at start.
        /// </summary>
        private bool item_IsProgressAbort()
        {
            if (IsProgressAbort != null)
                m_runAbort = IsProgressAbort();
            return m_runAbort;
        }

        // Progress
        public bool Run(DoWorkEventArgs e)
        {
            bool bResult = false;

            if (Moviestudio.Instance.IsBoxedEncoder)
            {
                ParallelOptions option = new ParallelOptions
                    {
                        MaxDegreeOfParallelism = 4, 
                    };
                // Iterates a snapshot because the lambda reorders m_progressList on the UI thread,
                // and enumerating the live collection while it is being moved would throw.
                Parallel.ForEach(m_progressList.ToList(), option, (progress) =>
                {

                    // Moves the item that is starting to the top of the list, so running items
                    // appear first. The search compares references.
                    Application.Current.Dispatcher.Invoke(DispatcherPriority.Normal, new Action(() =>
                    {
                        int nIndexwork = -1;
                        for (int n = 0; n < m_progressList.Count; n++)
                        {
                            if (progress == m_progressList[n])
                            {
                                nIndexwork = n;
                                break;
                            }
                        }
                        // The index stays -1 when the item is no longer in the list, and no move
                        // happens.
                        if (nIndexwork >= 0)
                        {
                            m_progressList.Move(nIndexwork, 0);
                        }
                    }));

                    if ((IsProgressAbort != null) && IsProgressAbort())
                    {
                        e.Cancel = true;
                        return;
                    }

                    string output;
                    // Each item converts with its own Profile, set when it was built in the
                    // constructor.
                    bResult = progress.Convert(progress.Profile, m_targetUri, out output, m_nSelectedAudioQuality);

                    Application.Current.Dispatcher.Invoke(DispatcherPriority.Normal, new Action(progress.RunFinish));
                });
            }
            else
            {
                // Here the live collection is enumerated directly; nothing reorders it in this
                // branch.
                foreach (var progress in m_progressList)
                {
                    if ((IsProgressAbort != null) && IsProgressAbort())
                    {
                        e.Cancel = true;
                        break;
                    }

                    string output;
                    bResult = progress.Convert(progress.Profile, m_targetUri, out output, m_nSelectedAudioQuality);
                    var progress1 = progress;
                    Application.Current.Dispatcher.Invoke(DispatcherPriority.Normal, new Action(() => progress1.RunFinish()));
                }
            }

            // Crash reports are added before sending, on the UI thread, at most once per run.
            foreach (var progressItem in m_progressList)
            {
                if (progressItem.HasError)
                {
                    Application.Current.Dispatcher.Invoke(DispatcherPriority.Normal, new Action(() => {
                        ((App)Application.Current).AddAshInetCrashReports(false);
                        Ash_Inet.Ash_Inet2.ainet_CrashReportSend(AppInfo.Instance.MainWindow.AshInetInteropWindow.EnsureHandle());
                    }));
                    break;
                }
            }
            return bResult;
        }

        /// <summary>
        /// Same duration-weighted formula as the upload project, written with Sum.
        /// </summary>
        public double CompleteProgress
        {
            get
            {
                return m_progressList.Sum(progress => progress.ItemDuration * progress.Progress) / AppInfo.Instance.CompleteDuration;
            }
        }
    }


    /// <summary>
    /// Collects the paths of files whose extension is among the application's image types. Folder
    /// entries are searched recursively, and other entries are treated as single files.
    /// </summary>
    public class FileListManager
    {
        /// <summary>
        /// Each entry may be a folder or a file path.
        /// </summary>
        private string[] folder = null;
        public FileListManager(string[] folder)
        {
            this.folder = folder;
        }

        public FileListManager(string folder)
        {
            this.folder = new String[]{ folder };

        }
        /// <summary>
        /// Matches build up in the picturePathes field, so each call returns the same list object
        /// and a second call appends its matches again.
        /// </summary>
        public List<string> GetFilelist(){
            // The extension list is static, so the first call from any instance loads it and later
            // instances reuse it.
            if (m_aValidExtensions == null)
            {
                initExtensions();
            }
            if (folder != null)
            {
                foreach (var pathItem in folder)
                {
                    if (Directory.Exists(pathItem))
                    {
                        foreach (var o in subFolders(pathItem))
                        {
                            try
                            {
                                string[] files = Directory.GetFiles(o);
                                for (int i = 0; i < files.Length; i++)
                                {
                                    FileInfo fi = new FileInfo(files[i]);
                                    // Extensions are compared in lowercase, and names beginning
                                    // with "$" are skipped.
                                    if (isValidExtension(fi.Extension) && !fi.Name.StartsWith("$"))
                                    {
                                        picturePathes.Add(files[i]);
                                    }
                                }
                            }
                            catch (System.UnauthorizedAccessException)
                            {
                                // GetFiles throws before the loop runs, so no file from an
                                // unreadable folder is added; the walk goes on to the next folder.
                                log.Info("Isn't ImageBitmap(Unauthorized): " + o);

                            }
                            catch (Exception e)
                            {
                                log.Info("Isn't ImageBitmap: " + o);
                                log.Exception(e);
                                new Peru.Uri(o);
                                continue;
                            }
                        }
                    }
                    else
                    {
                        // A path that is not an existing folder is taken as a file. Existence is
                        // not checked, so a missing path with a matching extension is still added.
                        try {
                            FileInfo fi = new FileInfo(pathItem);
                            if (isValidExtension(fi.Extension)&& !fi.Name.StartsWith("$"))
                            {
                                picturePathes.Add(pathItem);
                            }
                        }
                        catch (Exception e)
                        {
                            log.Info("Isn't ImageBitmap: " + pathItem);
                            log.Exception(e);
                            new Peru.Uri(pathItem);
                            continue;
                        }
                     
                    }
                }
            }
            return picturePathes;
        }
        private static readonly ILog log = LogfileManager.Instance.GetCurrentClassLogger();
        /// <summary>
        /// Shared by all instances, and filled with lowercased entries.
        /// </summary>
        private static List<string> m_aValidExtensions; 
        private List<string> picturePathes = new List<string>();
        /// <summary>
        /// Linear scan; the input is lowercased to match the lowercased stored entries.
        /// </summary>
        private bool isValidExtension(string sExtension)
        {
            string sExt = sExtension.ToLower();
            foreach (var a in m_aValidExtensions)
            {
                if (a.Equals(sExt))
                {
                        return true;
                }
            }
            return false;
        }
        private void initExtensions()
        {
            m_aValidExtensions = new List<string>();
            // The extension collection is disposed once its entries have been copied.
            using (var extensions = Moviestudio.Instance.GetFileExtensions(Filetypes.FILETYPE_IMAGE))
            {
                foreach (var extension in extensions)
                {
                    m_aValidExtensions.Add(extension.ToLower());
                }
            }
        }
        /// <summary>
        /// Breadth-first walk that uses the list as its own queue. A root with children A and B,
        /// where A contains C, yields [root, A, B, C]; the root is always first.
        /// </summary>
        private List<string> subFolders(string path)
        {
            var dirs = new List<string>();
            dirs.Add(path);

            int i = 0;
            while (i < dirs.Count)
            {
                try
                {
                    var dir = dirs[i];
                    DirectoryInfo di = new DirectoryInfo(dir);

                    // Reparse points and folders marked NotContentIndexed are still listed, so
                    // their files are read, but their subfolders are not added.
                    if (di.Attributes.HasFlag(FileAttributes.Directory) && !di.Attributes.HasFlag(FileAttributes.ReparsePoint) && !di.Attributes.HasFlag(FileAttributes.NotContentIndexed))
                    {
                        var subDirs = Directory.GetDirectories(dir);
                        if (subDirs.Length > 0)
                        {
                            for (int j = 0; j < subDirs.Length; j++)
                            {
                                dirs.Add(subDirs[j]);
                            }
                        }
                    }

                    // The index advances in both the try and the catch, so an unreadable folder
                    // cannot stall the loop.
                    i++;
                }
                catch (System.UnauthorizedAccessException e)
                {
                    log.Exception(e);
                    i++;
                }
            }
            // Contains every folder reached, whether or not reading its subfolders succeeded.
            return dirs;
        }
    }
}
