/*
 * Shows a summary of the currently chosen output format: its name, icon name and short video and
 * audio codec labels, all read from the app-wide selection in AppInfo.Instance.MsbObject.
 * UpdateFromAppInfo must be called to refresh the summary, and it writes the results into one
 * bindable data object that the constructor sets as the panel's DataContext. Each setter on that
 * object raises PropertyChanged, so bound controls update as soon as a value is assigned. Gaming
 * and device formats take their profile from the app's selected profile, and all other formats use
 * profile 0. Every interop object the code reads is disposed once its text has been taken.
 */
using System;
using System.ComponentModel;
using System.Windows;
using Ash_Lang2.Interop;
using Common.Logging.Classes;
using Common.Logging.Interfaces;
using MovieStudio.Interop.Profile;
using VideoConverter.Classes;
using Audio = MovieStudio.Interop.Profile.Audio;
using Cursors = System.Windows.Input.Cursors;
using UserControl = System.Windows.Controls.UserControl;
using Video = MovieStudio.Interop.Profile.Video;
using MediaFormat = MovieStudio.Interop.Profile.MediaFormat;

namespace VideoConverter
{
    public partial class FormatOverviewPanel
    {
        /// <summary>
        /// Bindable state for the panel; every setter stores the value and raises PropertyChanged
        /// with the property's name, even when the value is unchanged, so bindings always re-read
        /// it.
        /// </summary>
        public class OverviewPanelDataContext : INotifyPropertyChanged
        {
            public event PropertyChangedEventHandler PropertyChanged;

            public OverviewPanelDataContext()
            {
                // The quality slider starts at 1; the panel's slider changes it afterwards.
                m_fQualitySlider = 1;
            }

            protected virtual void OnPropertyChanged(string propertyName)
            {
                // Copying the delegate to a local first means a handler removed between the null
                // check and the call cannot turn the call into a null invocation.
                PropertyChangedEventHandler handler = PropertyChanged;
                if (handler != null) handler(this, new PropertyChangedEventArgs(propertyName));
            }

            private string m_formatName;
            private string m_videoCodecName;
            private string m_audioCodecName;
            private string m_iconName;
            private double m_fQualitySlider;

            public string FormatName
            {
                get { return m_formatName; }
                set
                {
                    m_formatName = value;
                    OnPropertyChanged("FormatName");
                }
            }

            public string VideoCodecName
            {
                get { return m_videoCodecName; }
                set
                {
                    m_videoCodecName = value;
                    OnPropertyChanged("VideoCodecName");
                }
            }

            public string AudioCodecName
            {
                get { return m_audioCodecName; }
                set
                {
                    m_audioCodecName = value;
                    OnPropertyChanged("AudioCodecName");
                }
            }

            public string IconName
            {
                get { return m_iconName; }
                set
                {
                    m_iconName = value;
                    OnPropertyChanged("IconName");
                }
            }

            public double QualitySlider
            {
                get { return m_fQualitySlider; }
                set
                {
                    m_fQualitySlider = value;
                    OnPropertyChanged("QualitySlider");
                }
            }

        }

        /// <summary>
        /// Created once in the constructor and also used as the DataContext, so writes through Data
        /// reach the same object the bindings read; readonly keeps the two from diverging.
        /// </summary>
        private readonly OverviewPanelDataContext m_data;

        public OverviewPanelDataContext Data { get { return m_data; }}

        public FormatOverviewPanel()
        {
            InitializeComponent();

            m_data = new OverviewPanelDataContext();

            // Must follow the creation of m_data, otherwise bindings would resolve against a null
            // context.
            DataContext = m_data;
        }

        /// <summary>
        /// Refreshes the four display strings from the app-wide selection; QualitySlider is never
        /// touched here. Call it after the selected format or profile changes.
        /// </summary>
        public void UpdateFromAppInfo()
        {
            MediaFormat rawMediaFormat = AppInfo.Instance.MsbObject.Format;

            if (rawMediaFormat == null)
            {
                // With no format selected, each field is blanked so no text from an earlier format
                // remains on screen.
                m_data.FormatName = "";
                m_data.IconName = "";
                m_data.VideoCodecName = "";
                m_data.AudioCodecName = "";

                return;
            }

            //formats with multiple profiles, like gaming and devices have a single entry in formats list
            //at least in this combination of panels the profile selection from app_info should be used for this panel
            if(rawMediaFormat.MediaFormatSubType == MediaFormat.MediaFormatSubTypeEnum.SUBTYPE_MEDIA_FORMAT_GAMING ||
                rawMediaFormat.MediaFormatSubType == MediaFormat.MediaFormatSubTypeEnum.SUBTYPE_MEDIA_FORMAT_DEVICE)
            {
                // Name is format text plus profile text, e.g. format "A" with profile "B" gives "A
                // B", and the icon is taken from the profile rather than the format.
                FormatProfile profileInfo = AppInfo.Instance.MsbObject.Profile;

                m_data.FormatName = rawMediaFormat.TranslatedText + " " + profileInfo.TranslatedText;
                m_data.IconName = profileInfo.IconName;

                // The profile is disposable; the using block releases it once both codec labels
                // have been read from it.
                using (Profile profile = rawMediaFormat.GetProfile(profileInfo.ProfileIndex))
                {
                    m_data.VideoCodecName = GetVideoFormatString(profile);
                    m_data.AudioCodecName = GetAudioFromatString(profile);
                }
            }
            else
            {
                m_data.FormatName = rawMediaFormat.TranslatedText;
                m_data.IconName = rawMediaFormat.IconName;

                //formats seem to have at least the default (profile 0) set
                using (Profile profile = rawMediaFormat.GetProfile(0))
                {
                    m_data.VideoCodecName = GetVideoFormatString(profile);
                    m_data.AudioCodecName = GetAudioFromatString(profile);
                }
            }
        }

        /// <summary>
        /// Maps the profile's audio type to a short label, where only Unknown is localized. Any
        /// type not listed throws ArgumentOutOfRangeException, so each new enum member needs a case
        /// here. The Audio object is disposed when the method returns.
        /// </summary>
        private string GetAudioFromatString(Profile rawProfile)
        {
            using (Audio rawAudio = rawProfile.Audio)
            {
                switch (rawAudio.AudioType)
                {
                    case Audio.AudioTypeEnum.msmAudioUnknown: return Lang._("VideoConverter.FormatOverviewPanel.UnknownAudioFormat", "Unknown");
                    case Audio.AudioTypeEnum.msmMpAudio: return "Mp2";
                    case Audio.AudioTypeEnum.msmMp3Audio: return "Mp3";
                    case Audio.AudioTypeEnum.msmDolby: return "Ac3";
                    case Audio.AudioTypeEnum.msmWinMediaAudio: return "Wma";
                    case Audio.AudioTypeEnum.msmPcm: return "Wav";
                    case Audio.AudioTypeEnum.msmWmv3Audio: return "Wmv3";
                    case Audio.AudioTypeEnum.msmAac: return "Aac";
                    case Audio.AudioTypeEnum.msmVorbis: return "Vorbis";
                    case Audio.AudioTypeEnum.msmOpus: return "Opus";
                    default:
                        throw new ArgumentOutOfRangeException();
                }
            }
        }

        /// <summary>
        /// Same mapping for video. A profile whose Video is null yields "-" instead of a codec
        /// label. Video is read twice, and only the object from the second read is disposed by the
        /// using block.
        /// </summary>
        private string GetVideoFormatString(Profile rawProfile)
        {
            if (rawProfile.Video == null)
            {
                return "-";
            }

            using (Video rawVideo = rawProfile.Video)
            {
                switch (rawVideo.VideoType)
                {
                    case Video.VideoTypeEnum.msmVideoUnknown: return Lang._("VideoConverter.FormatOverviewPanel.UnknownVideoFormat", "Unknown");
                    case Video.VideoTypeEnum.msmMpeg4: return "Mpeg4";
                    case Video.VideoTypeEnum.msmMpeg2: return "Mpeg2";
                    // The label differs from the enum member name: msmWmv9 is shown as "Vc1".
                    case Video.VideoTypeEnum.msmWmv9: return "Vc1";
                    case Video.VideoTypeEnum.msmH263: return "H263";
                    case Video.VideoTypeEnum.msmH264: return "H264";
                    case Video.VideoTypeEnum.msmVP8: return "Vp8";
                    case Video.VideoTypeEnum.msmVP9: return "Vp9";
                    default:
                        throw new ArgumentOutOfRangeException();
                }
            }
        }
    }
}
