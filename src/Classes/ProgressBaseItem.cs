using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using Common.Logging.Classes;
using Common.Logging.Interfaces;
using MovieStudio.Interop;
using MovieStudio.Interop.ItemData;
using Peru;
using VideoConverter.Enumerations;
using VideoConverter.Interfaces;

namespace VideoConverter.Classes
{
    /// <summary>
    /// Progress row that encodes its movies, joined, into one file of the selected format.
    /// </summary>
    public class ProgressBaseItem : IProgressBaseItem
    {
        public delegate bool ProgressAbortHandler();

        #region Members

        private static readonly ILog Log = LogfileManager.Instance.GetCurrentClassLogger();

        // Target files chosen by rows still encoding; parallel rows with the same label must
        // not pick the same name before either file exists.
        private static readonly HashSet<string> m_reservedTargets = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        private readonly List<MovieItem> m_movies;
        private FormatProfile m_profile;
        private int m_indexPriority;
        private EncoderPhases.EncoderPhase m_phase;
        private bool m_hasError;
        private bool m_isSucceeded;
        private bool m_isAborted;
        private Peru.Uri m_targetFileUri;

        protected double m_progress;

        #endregion Members

        public event ProgressAbortHandler IsProgressAbort;

        /// <summary>
        /// profile null: Convert picks the best profile for the first movie's square-pixel size.
        /// indexPriority is the row's place in the queue.
        /// </summary>
        public ProgressBaseItem(List<MovieItem> movies, FormatProfile profile, int indexPriority)
        {
            m_movies = movies;
            m_profile = profile;
            m_indexPriority = indexPriority;
            m_phase = EncoderPhases.EncoderPhase.Waiting;
        }

        #region Properties

        public virtual double Progress
        {
            get { return m_progress; }
            set
            {
                m_progress = value;
                OnPropertyChanged("Progress");
            }
        }

        public EncoderPhases.EncoderPhase Phase
        {
            get { return m_phase; }
            set
            {
                m_phase = value;
                OnPropertyChanged("Phase");
            }
        }

        public bool HasError
        {
            get { return m_hasError; }
            private set
            {
                m_hasError = value;
                OnPropertyChanged("HasError");
            }
        }

        public string Label
        {
            get { return m_movies.Count > 0 ? m_movies[0].Label : ""; }
        }

        /// <summary>
        /// Seconds of all its movies.
        /// </summary>
        public double ItemDuration
        {
            get { return m_movies.Sum(movieItem => movieItem.Duration); }
        }

        public FormatProfile Profile
        {
            get { return m_profile; }
        }

        public int IndexPriority
        {
            get { return m_indexPriority; }
            set
            {
                m_indexPriority = value;
                OnPropertyChanged("IndexPriority");
            }
        }

        #endregion Properties

        #region Methods

        public bool Convert(FormatProfile profile, Peru.Uri target)
        {
            string output;
            return Convert(profile, target, out output, -1);
        }

        public bool Convert(FormatProfile profile, Peru.Uri target, out string outputPath)
        {
            return Convert(profile, target, out outputPath, -1);
        }

        /// <summary>
        /// Runs on a worker thread. Writes into the folder target names (a file URI gives its
        /// folder), as "label.ext", or "label (n).ext" when that exists. outputPath is the target
        /// file's URI string, also on failure, so a caller can still find its folder.
        /// </summary>
        public bool Convert(FormatProfile profile, Peru.Uri target, out string outputPath, int audioQualityIndex)
        {
            Phase = EncoderPhases.EncoderPhase.Encoding;
            m_isSucceeded = false;
            m_isAborted = false;
            m_targetFileUri = null;
            outputPath = target.ToString();
            Progress = 0;

            string targetPath = null;
            try
            {
                MovieStudio.Interop.Profile.MediaFormat format = AppInfo.Instance.MsbObject.Format;

                if (profile == null)
                {
                    profile = m_profile ?? CreateBestProfile(format);
                }
                m_profile = profile;

                targetPath = ReserveTargetPath(Pathes.UriToNativePath(target.FolderURI), format.FileExtension);
                m_targetFileUri = Pathes.NativePathToUri(targetPath);
                outputPath = m_targetFileUri.ToString();

                m_isSucceeded = VideoEncoder.Encode(CreateItems(), format, profile.ProfileIndex, profile.Quality,
                                                    audioQualityIndex, m_targetFileUri, OnEncoderProgress);
                if (m_isSucceeded)
                {
                    Progress = 1;
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                m_isSucceeded = false;
            }
            finally
            {
                if (targetPath != null)
                {
                    lock (m_reservedTargets)
                    {
                        m_reservedTargets.Remove(targetPath);
                    }
                }
            }
            return m_isSucceeded;
        }

        /// <summary>
        /// Runs on the UI thread: marks the movies converted, or the row failed unless it was
        /// stopped.
        /// </summary>
        public void RunFinish()
        {
            if (m_isSucceeded)
            {
                foreach (MovieItem movieItem in m_movies)
                {
                    movieItem.TargetFileUriAfterConversion = m_targetFileUri;
                    movieItem.IsConverted = true;
                }
            }
            else if (!m_isAborted)
            {
                HasError = true;
            }
        }

        private bool OnEncoderProgress(double progress)
        {
            Progress = progress;
            if (IsProgressAbort != null && IsProgressAbort())
            {
                m_isAborted = true;
            }
            return m_isAborted;
        }

        /// <summary>
        /// The engine items, one per movie in order, with its rotation, mirror and colour values.
        /// </summary>
        private VideoItemData[] CreateItems()
        {
            var items = new VideoItemData[m_movies.Count];
            for (int i = 0; i < m_movies.Count; i++)
            {
                MovieItem movieItem = m_movies[i];

                var item = new VideoItemData();
                item.Init(movieItem.SourceUri, movieItem.Duration);
                item.RotationAngleRadian = movieItem.Rotation;
                item.IsMirrorVertical = movieItem.IsMirrorV;
                item.IsMirrorHorizontal = movieItem.IsMirrorH;
                item.AddEffect(new VideoColorCorrectionEffect
                {
                    Sharpness = Utils.CalculateSharpness(movieItem.Sharpness),
                    Brightness = Utils.CalculateBrightness(movieItem.Brightness),
                    Contrast = Utils.CalculateContrast(movieItem.Contrast),
                    Gamma = Utils.CalculateGamma(movieItem.Gamma),
                    Saturation = Utils.CalculateSaturation(movieItem.Saturation)
                });
                items[i] = item;
            }
            return items;
        }

        /// <summary>
        /// The best profile for the first movie's square-pixel size, at full quality.
        /// </summary>
        private FormatProfile CreateBestProfile(MovieStudio.Interop.Profile.MediaFormat format)
        {
            MovieItem firstMovie = m_movies[0];
            int nProfile = Utils.GetBestProfileIndexForResolution(format, firstMovie.SquarePixelWidth, firstMovie.SquarePixelHeight);
            using (var mspprofile = format.GetProfile(nProfile))
            {
                return new FormatProfile(mspprofile.Text, mspprofile.TranslatedText, mspprofile.IconName, nProfile, 1.0,
                                         mspprofile.ProfileType);
            }
        }

        /// <summary>
        /// "label.ext" in folder, or the first free "label (n).ext"; kept reserved until the
        /// encoder has run.
        /// </summary>
        private string ReserveTargetPath(string folder, string extension)
        {
            lock (m_reservedTargets)
            {
                string path = Path.Combine(folder, Label + extension);
                for (int n = 1; File.Exists(path) || Directory.Exists(path) || m_reservedTargets.Contains(path); n++)
                {
                    path = Path.Combine(folder, Label + " (" + n + ")" + extension);
                }
                m_reservedTargets.Add(path);
                return path;
            }
        }

        #endregion Methods

        #region INotifyPropertyChanged members

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string name)
        {
            if (this.PropertyChanged != null)
            {
                this.PropertyChanged(this, new PropertyChangedEventArgs(name));
            }
        }

        #endregion INotifyPropertyChanged members
    }
}
