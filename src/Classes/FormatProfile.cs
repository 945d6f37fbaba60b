/*
 * A bindable view model for one profile of a format. It holds the profile's texts, index and type,
 * a normal and a dark icon name, a quality value and an estimated output size. Setting Quality
 * recalculates EstimateSize from the movie list and format held in AppInfo.Instance.MsbObject, and
 * that recalculation raises PropertyChanged for EstimateSize. GetOptimalFramerate picks the
 * standard frame period nearest to an average. updateIcon switches between the two stored icon
 * names.
 */
using System;
using System.ComponentModel;
using Ash_Lang2.Interop;
using static VideoConverter.Enumerations.Categories;
using MovieStudio.Interop.Profile;

namespace VideoConverter.Classes
{
    public class FormatProfile : INotifyPropertyChanged
    {
        #region Members

        /// <summary>
        /// Weight used to interpolate between the bitrate calculator's MinSize and MaxSize: 0 gives
        /// MinSize and 1 gives MaxSize.
        /// </summary>
        private double m_Quality;
        private bool m_IsQualitySet;

        private string m_OriginalText;
        private string m_TranslatedText;
        private string m_IconName;
        private string m_IconNameOriginal;
        /// <summary>
        /// Derived from the icon name in the constructor and kept so that updateIcon can switch
        /// back and forth.
        /// </summary>
        private string m_IconNameDark;

        private int m_ProfileIndex;

        private Profile.ProfileTypeEnum m_ProfileType;

        private long m_EstimateSize;

        #endregion Members

        public FormatProfile(string originalText, string translatedText, string iconName, int profileIndex, double quality, Profile.ProfileTypeEnum profileType, bool isQualitySet = true)
        {
            m_Quality = quality;
            m_IsQualitySet = isQualitySet;
            m_OriginalText = originalText;
            m_TranslatedText = translatedText;
            m_ProfileIndex = profileIndex;
            m_ProfileType = profileType;
            m_IconName = iconName;
            m_IconNameOriginal = iconName;
            // Inserts "_dark" before the last dot, so "mp4.png" becomes "mp4_dark.png". iconName
            // must be non-null and contain a dot, otherwise Insert throws.
            int index = m_IconName.LastIndexOf('.');
            m_IconNameDark = m_IconName.Insert(index, "_dark");
        }

        #region Properties

        public double Quality
        {
            get { return m_Quality; }
            set
            {
                m_Quality = value;
                // Recalculates with the format currently selected in MsbObject; the new size is
                // published through the EstimateSize setter.
                CalculateEstimateSize(AppInfo.Instance.MsbObject.Format);
            }
        }

        public string QualityLabel
        {
            get { return Lang.@_("VideoConverter.ContentPage.Quality", "Quality"); }
        }

        public bool IsQualitySet
        {
            get { return m_IsQualitySet; }
            set { m_IsQualitySet = value; }
        }

        public string TranslatedText
        {
            get { return m_TranslatedText; }
        }

        public string OriginalText
        {
            get { return m_OriginalText; }
        }

        public string IconName
        {
            get{ return m_IconName; }
        }

        public int ProfileIndex
        {
            get { return m_ProfileIndex; }
        }

        public Profile.ProfileTypeEnum ProfileType
        {
            get{ return m_ProfileType; }
        }

        public long EstimateSize
        {
            get { return m_EstimateSize; }
            set
            {
                m_EstimateSize = value;
                OnPropertyChanged("EstimateSize");
            }
                                      
        }

        public string EstimateSizeLabel
        {
            get
            {
                return Lang.@_("VideoConverter.FormatProfile.EstimateSizeLabel",
                               "Estimated target size:");
            }
        }


        #endregion Properties

        #region Methods

        public void CalculateEstimateSize(MovieStudio.Interop.Profile.MediaFormat format)
        {
            // No estimate is produced for discs; EstimateSize keeps its previous value.
            if(AppInfo.Instance.MsbObject.Category == Category.msb_DVD_BluRay)
            {
                //DVD/Blu-Ray Format, EstimateSize is calculated when writing the disk.
                return;
            }

            int nFullHD = 0;
            int nHD = 0;
            bool bIs169 = false;
            double fSum = 0;
            double fDurationSum = 0;
            int nChannelCount = 0;
            int itemCount = 0;
            long nEstimatedSize = 0;
            int num1, num2;

            foreach (MovieItem movieItem in AppInfo.Instance.MsbObject.MovieItemList)
            {
                if (movieItem != null)
                {
                    // Counts 16:9 items against other items for the majority vote further down.
                    if (movieItem.Is169)
                    {
                        nFullHD++;
                    }
                    else
                    {
                        nHD++;
                    }

                    // With this pixel aspect, Width times dPixelAspect divided by Height reduces
                    // to PixelAspectNum/PixelAspectDen. For example, 16/9 adds about 1.78 to fSum.
                    double dPixelAspect = (double)(movieItem.PixelAspectNum * movieItem.Height) /
                                      (movieItem.PixelAspectDen * movieItem.Width);

                    fSum += movieItem.Width * dPixelAspect / movieItem.Height;

                    // FrameRateNum/FrameRateDen is summed as a time per frame; averaged below, it
                    // is matched against periods such as 1001/30000.
                    fDurationSum += (movieItem.FrameRateNum) / (double)(movieItem.FrameRateDen);

                    // Keeps the largest channel count seen, capped at 2. Items still at -1 cannot
                    // lower it below the starting 0.
                    nChannelCount = Math.Min(2, Math.Max(nChannelCount, movieItem.AudioChannelCount));

                    itemCount++;
                }
            }

            // Majority vote on aspect; a tie counts as 16:9.
            if (nHD > nFullHD)
            {
                bIs169 = false;
            }
            else
            {
                bIs169 = true;
            }

            // With no non-null items these divisions give NaN. GetOptimalFramerate then matches no
            // candidate and falls back to its first entry, 1001/24000.
            fSum /= itemCount;

            fDurationSum = fDurationSum / itemCount;

            FormatProfile.GetOptimalFramerate(fDurationSum, -1, out num1, out num2);

            // The profile is looked up by this object's ProfileIndex in the given format; the
            // Video, Audio, calculator and profile objects are all disposed before the method
            // returns.
            using (Profile profile = format.GetProfile(this.ProfileIndex))
            {
                VideoAspect aspect;
                using (Video video = profile.Video)
                {
                    aspect = Utils.GetVideoAspect(video, bIs169);
                }
                using (Audio audio = profile.Audio)
                {
                    using (var bitrateCalculator = new BitrateCalculator(aspect, audio, AppInfo.Instance.CompleteDuration, num1, num2, nChannelCount))
                    {
                        // Linear interpolation: with MinSize 10, MaxSize 50 and Quality 0.5,
                        // bitrate is 30.
                        double bitrate = bitrateCalculator.MinSize + (bitrateCalculator.MaxSize - bitrateCalculator.MinSize) * Quality;
                        // The cast applies to (0.5 + bitrate) alone, which rounds to the nearest
                        // whole value before it is multiplied by 1024*1024 in long arithmetic.
                        // 30.4 gives 30 * 1048576 = 31457280.
                        nEstimatedSize = (long) (0.5+bitrate)*1024*1024;
                        // A result of zero, for example when bitrate is below 0.5, is raised to 1.
                        if (nEstimatedSize == 0)
                        {
                            nEstimatedSize = 1;
                        }
                    }
                }
                aspect.Dispose();
            }
            this.EstimateSize = nEstimatedSize;
        }

        /// <summary>
        /// Picks the candidate period closest to fAverageTimePerFrame by absolute difference. The
        /// candidates are 1001/24000, 1001/30000, 1/25 and 1/24 seconds per frame. When fMinDelta
        /// is positive, candidates farther away than it are ignored. If none qualifies, the method
        /// returns false and still outputs the first candidate. Ties keep the earlier entry because
        /// the comparison is strict. For example, 0.04 gives a difference of 0 for 1/25, so 1 and
        /// 25 are returned.
        /// </summary>
        public static bool GetOptimalFramerate(double fAverageTimePerFrame, double fMinDelta, out int nFrameRateNum,
                                               out int nFrameRateDen)
        {
            int[] nFrameRateNumArr = new[] {1001, 1001, 1, 1};
            int[] nFrameRateDenArr = new[] {24000, 30000, 25, 24};

            int nBest = 0;
            // A sentinel that any finite difference beats.
            double fBestValue = 999999;
            bool bSucceeded = false;

            for (int i = 0; i < nFrameRateNumArr.Length; i++)
            {
                double fValue = Math.Abs(fAverageTimePerFrame - (double) nFrameRateNumArr[i]/nFrameRateDenArr[i]);

                if (fMinDelta > 0 && fValue > fMinDelta)
                {
                    continue;
                }

                if (fValue < fBestValue)
                {
                    fBestValue = fValue;
                    nBest = i;
                    bSucceeded = true;
                }
            }

            nFrameRateNum = nFrameRateNumArr[nBest];
            nFrameRateDen = nFrameRateDenArr[nBest];

            return bSucceeded;
        }

        /// <summary>
        /// Chooses the dark icon name for the selected state and the original name otherwise, then
        /// notifies bindings of IconName.
        /// </summary>
        public void updateIcon(bool isSelected)
        {
            if (isSelected)
            {
                m_IconName = m_IconNameDark;
            }
            else
            {
                m_IconName = m_IconNameOriginal;
            }
            OnPropertyChanged("IconName");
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
