using System;
using System.Collections.Generic;
using System.Globalization;
using Microsoft.Win32;
using MovieStudio.Interop.Profile;

namespace VideoConverter.Classes
{
    /// <summary>
    /// Registry values of the program, profile choice by resolution and the mapping of the
    /// correction panel's values.
    /// </summary>
    public static class Utils
    {
        #region Registry

        /// <summary>
        /// The value under HKEY_CURRENT_USER\Allezo.WindowsRegistryKey; the default when it is not
        /// stored or the registry can't be read (no registry on other systems than Windows).
        /// </summary>
        public static string GetRegistryStringValue(string name, string defaultValue)
        {
            try
            {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(Allezo.WindowsRegistryKey))
                {
                    object value = key != null ? key.GetValue(name) : null;
                    return value != null ? value.ToString() : defaultValue;
                }
            }
            catch (Exception)
            {
                return defaultValue;
            }
        }

        /// <summary>
        /// A registry that can't be written is left as it is.
        /// </summary>
        public static void SetRegistryValue(string name, string value)
        {
            try
            {
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(Allezo.WindowsRegistryKey))
                {
                    if (key != null)
                    {
                        key.SetValue(name, value ?? "");
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Stored as text in the invariant culture, so a change of the user's culture reads it the
        /// same.
        /// </summary>
        public static double GetRegistryDoubleValue(string name, double defaultValue)
        {
            double value;
            if (double.TryParse(GetRegistryStringValue(name, ""), NumberStyles.Float, CultureInfo.InvariantCulture, out value))
            {
                return value;
            }
            return defaultValue;
        }

        public static void SetRegistryDoubleValue(string name, double value)
        {
            SetRegistryValue(name, value.ToString("R", CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// defaultValue is text ("true"/"false") like the stored value; unreadable text gives false.
        /// </summary>
        public static bool GetRegistryBooleanValue(string name, string defaultValue)
        {
            bool value;
            if (bool.TryParse(GetRegistryStringValue(name, defaultValue), out value))
            {
                return value;
            }
            if (bool.TryParse(defaultValue, out value))
            {
                return value;
            }
            return false;
        }

        #endregion Registry

        #region Resolution

        /// <summary>
        /// Wider than 14:9 counts as 16:9, the same threshold as MovieItem.Load.
        /// </summary>
        public static bool IsMostly169(int width, int height)
        {
            double fAspectRatio = (double)width / height;
            return !((fAspectRatio >= 0.0) && (fAspectRatio <= 1.555555555555555444));
        }

        /// <summary>
        /// The frame of the profile's video in the 16:9 or 4:3 form; the caller disposes it.
        /// </summary>
        public static VideoAspect GetVideoAspect(Video video, bool is169)
        {
            return new VideoAspect(video, is169);
        }

        /// <summary>
        /// Among the profiles with video, the one with the smallest frame that still holds
        /// width x height; else the one with the largest frame; 0 for a format without video.
        /// </summary>
        public static int GetBestProfileIndexForResolution(MovieStudio.Interop.Profile.MediaFormat format, int width, int height)
        {
            int nBest = -1;
            long nBestArea = long.MaxValue;
            int nLargest = -1;
            long nLargestArea = -1;

            for (int i = 0; i < format.ProfileCount; i++)
            {
                using (Profile profile = format.GetProfile(i))
                {
                    if (profile == null)
                    {
                        continue;
                    }

                    using (Video video = profile.Video)
                    {
                        if (video == null)
                        {
                            continue;
                        }

                        long nArea = (long)video.Width * video.Height;
                        if (video.Width >= width && video.Height >= height && nArea < nBestArea)
                        {
                            nBest = i;
                            nBestArea = nArea;
                        }
                        if (nArea > nLargestArea)
                        {
                            nLargest = i;
                            nLargestArea = nArea;
                        }
                    }
                }
            }

            if (nBest >= 0)
            {
                return nBest;
            }
            return nLargest >= 0 ? nLargest : 0;
        }

        /// <summary>
        /// The largest square-pixel width and the largest square-pixel height among the items.
        /// </summary>
        public static void GetMaxResolutionForMovieItems(IEnumerable<MovieItem> items, out int maxWidth, out int maxHeight)
        {
            maxWidth = 0;
            maxHeight = 0;
            foreach (MovieItem movieItem in items)
            {
                if (movieItem == null)
                {
                    continue;
                }
                maxWidth = Math.Max(maxWidth, movieItem.SquarePixelWidth);
                maxHeight = Math.Max(maxHeight, movieItem.SquarePixelHeight);
            }
        }

        /// <summary>
        /// The frame of profile, or of the best profile for width x height when profile is null;
        /// 0 x 0 for a profile without video. The given profile stays the caller's.
        /// </summary>
        public static void GetTargetResolution(MovieStudio.Interop.Profile.MediaFormat format, Profile profile, int width, int height, out int targetWidth, out int targetHeight)
        {
            if (profile != null)
            {
                GetProfileFrame(profile, out targetWidth, out targetHeight);
                return;
            }

            using (Profile bestProfile = format.GetProfile(GetBestProfileIndexForResolution(format, width, height)))
            {
                GetProfileFrame(bestProfile, out targetWidth, out targetHeight);
            }
        }

        private static void GetProfileFrame(Profile profile, out int frameWidth, out int frameHeight)
        {
            frameWidth = 0;
            frameHeight = 0;
            if (profile == null)
            {
                return;
            }
            using (Video video = profile.Video)
            {
                if (video != null)
                {
                    frameWidth = video.Width;
                    frameHeight = video.Height;
                }
            }
        }

        #endregion Resolution

        #region Audio

        /// <summary>
        /// The audio quality nearest the slider position 0..1 over the qualities in their order:
        /// 0 is the first, 1 the last; halfway goes to the higher one.
        /// </summary>
        public static int GetBestQualityIndexForAudio(Audio audio, double quality)
        {
            int nCount = audio.AudioQualityCount;
            if (nCount <= 1)
            {
                return 0;
            }
            double fQuality = Math.Max(0.0, Math.Min(1.0, quality));
            return (int)Math.Round(fQuality * (nCount - 1), MidpointRounding.AwayFromZero);
        }

        #endregion Audio

        #region Video correction

        // The panel's -100..100 map linearly onto the engine's values, 0 being "unchanged" in
        // every one: -1..1, and 0..1 for sharpness, which can't be lowered.

        public static float CalculateBrightness(int value)
        {
            return value / 100f;
        }

        public static float CalculateContrast(int value)
        {
            return value / 100f;
        }

        public static float CalculateSaturation(int value)
        {
            return value / 100f;
        }

        public static float CalculateGamma(int value)
        {
            return value / 100f;
        }

        public static float CalculateSharpness(int value)
        {
            return value > 0 ? value / 100f : 0f;
        }

        #endregion Video correction
    }
}
