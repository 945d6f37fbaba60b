/*
 * Loads every available format once, at construction, from the profile base path, and sorts each
 * one into one of six category collections by its MediaFormatSubType. DVD and Blu-ray subtypes go
 * to a shared list through the lookup array. The other subtypes each map to a single list, and
 * formats with any other subtype are left out. The public getters reset every entry's icon to its
 * unselected state and then return the stored collection itself, not a copy. Every caller,
 * including FormatFactory, therefore works on the same instances, and changes made through one
 * getter are seen by the next.
 */
using System.Collections.ObjectModel;

using MovieStudio.Interop.Profile;

namespace VideoConverter.Classes
{
    /// <summary>
    /// This class stores all available formats.
    /// </summary>
    public class FormatManager
    {
        /// <summary>
        /// Subtypes that are routed to the DVD/Blu-ray collection.
        /// </summary>
        private readonly MovieStudio.Interop.Profile.MediaFormat.MediaFormatSubTypeEnum[] m_dvdBluRayArray = new[] { MovieStudio.Interop.Profile.MediaFormat.MediaFormatSubTypeEnum.SUBTYPE_MEDIA_FORMAT_DVD, MovieStudio.Interop.Profile.MediaFormat.MediaFormatSubTypeEnum.SUBTYPE_MEDIA_FORMAT_BLU_RAY };

        private readonly ObservableCollection<MediaFormat> m_dvdBluRayFormats = new ObservableCollection<MediaFormat>();
        private readonly ObservableCollection<MediaFormat> m_devicesFormats = new ObservableCollection<MediaFormat>();
        private readonly ObservableCollection<MediaFormat> m_uploadFormats = new ObservableCollection<MediaFormat>();
        private readonly ObservableCollection<MediaFormat> m_convertFormats = new ObservableCollection<MediaFormat>();
        private readonly ObservableCollection<MediaFormat> m_audioFormats = new ObservableCollection<MediaFormat>();
        private readonly ObservableCollection<MediaFormat> m_gamingFormats = new ObservableCollection<MediaFormat>();

        /// <summary>
        /// The MediaFormats reader is disposed at the end of the using block, after every format
        /// has been wrapped in a MediaFormat and stored.
        /// </summary>
        public FormatManager()
        {
            using (MediaFormats mediaFormats = new MediaFormats(AppInfo.Instance.ProfileBasePath))
            {
                for (int i = 0; i < mediaFormats.FormatCount; i++)
                {
                    MovieStudio.Interop.Profile.MediaFormat format = mediaFormats.GetFormat(i);
                    format.IgnoreDefaultDestructorWarnings = true;

                    // Stops at the first matching subtype, so a format is added to the DVD/Blu-ray
                    // list at most once.
                    for (int j = 0; j < m_dvdBluRayArray.Length;j++ )
                    {
                        if(format.MediaFormatSubType == m_dvdBluRayArray[j])
                        {
                            m_dvdBluRayFormats.Add(new MediaFormat(format));
                            break;
                        }
                    }

                    // A format has one subtype, so after a match the continue statements skip the
                    // remaining checks.
                    if (format.MediaFormatSubType == MovieStudio.Interop.Profile.MediaFormat.MediaFormatSubTypeEnum.SUBTYPE_MEDIA_FORMAT_DEVICE)
                    {
                        m_devicesFormats.Add(new MediaFormat(format));
                        continue;
                    }
                    if (format.MediaFormatSubType ==
                        MovieStudio.Interop.Profile.MediaFormat.MediaFormatSubTypeEnum.SUBTYPE_MEDIA_FORMAT_ONLINE_UPLOAD)
                    {
                        m_uploadFormats.Add(new MediaFormat(format));
                        continue;
                    }
                    if (format.MediaFormatSubType == MovieStudio.Interop.Profile.MediaFormat.MediaFormatSubTypeEnum.SUBTYPE_MEDIA_FORMAT_CONVERT)
                    {
                        m_convertFormats.Add(new MediaFormat(format));
                        continue;
                    }
                    if (format.MediaFormatSubType ==
                        MovieStudio.Interop.Profile.MediaFormat.MediaFormatSubTypeEnum.SUBTYPE_MEDIA_FORMAT_AUDIO_CONVERT)
                    {
                        m_audioFormats.Add(new MediaFormat(format));
                        continue;
                    }
                    if (format.MediaFormatSubType == MovieStudio.Interop.Profile.MediaFormat.MediaFormatSubTypeEnum.SUBTYPE_MEDIA_FORMAT_GAMING)
                    {
                        m_gamingFormats.Add(new MediaFormat(format));
                        continue;
                    }
                }
            }
        }

        public ObservableCollection<MediaFormat> GetDvdBluRayFormats()
        {
            return getDefaultList(m_dvdBluRayFormats);
        }

        public ObservableCollection<MediaFormat> GetDevicesFormats()
        {
            return getDefaultList(m_devicesFormats);
        }

        public ObservableCollection<MediaFormat> GetUploadFormats()
        {
            return getDefaultList(m_uploadFormats);
        }

        public ObservableCollection<MediaFormat> GetConvertFormats()
        {
            return getDefaultList(m_convertFormats);
        }

        public ObservableCollection<MediaFormat> GetAudioFormats()
        {
            return getDefaultList(m_audioFormats);
        }

        /// <summary>
        /// Calls UpdateIcon(false) on every entry so that icons selected in an earlier view start
        /// out unselected. The same collection instance is returned to the caller.
        /// </summary>
        private ObservableCollection<MediaFormat> getDefaultList(ObservableCollection<MediaFormat> list)
        {
            foreach (MediaFormat format in list)
            {
                format.UpdateIcon(false);
            }
            return list;
        }

        public ObservableCollection<MediaFormat> GetGamingFormats()
        {
            return getDefaultList(m_gamingFormats);
        }
    }
}
