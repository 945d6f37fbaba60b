/*
 * Represents one entry in the movie list. Load opens a source file and records its size,
 * resolution, duration, frame rate, pixel aspect and a 16:9 flag. It also takes a still image from
 * the middle of the file and the codec IDs of the first video and audio streams. It returns false
 * when the file cannot be read or lasts under half a second. The item then carries edit settings
 * (rotation, mirroring, colour adjustments), conversion results and localized labels. Its setters
 * raise PropertyChanged for dependent properties such as HasModifications, ResolutionLabel and
 * MovieIcon. FormatProfile.CalculateEstimateSize reads the numeric fields.
 */
using System;
using System.ComponentModel;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Ash_Lang2.Interop;
using Common.Logging.Classes;
using Common.Logging.Interfaces;
using Peru;
using Amf2_Mediainfo.Interop;
using MovieStudio.Interop.Video;

namespace VideoConverter.Classes
{
    ///<summary>
    ///Entry for movie list box.
    ///</summary>
    public class MovieItem : INotifyPropertyChanged
    {
        #region Members

        /// <summary>
        /// Shared by all items; used to log exceptions caught in Load.
        /// </summary>
        private static readonly ILog Log = LogfileManager.Instance.GetCurrentClassLogger();

        private string m_sLabel = "";
        private bool m_bIsSelected;
        private string m_sConvertedResolution;
        private string m_sTargetSize;
        private string m_sConvertedAudioBitrate;
        private bool m_bIsConverted;
        private bool m_bIsSingleFile;
        private double m_fRotation;
        private bool m_isMirrorH;
        private bool m_isMirrorV;

        private int m_brightness;
        private int m_saturation;
        private int m_sharpness;
        private int m_gamma;
        private int m_contrast;

        #endregion Members

        public MovieItem()
        {
            // AudioChannelCount stays -1 and both codecs stay CODEC_ID_NONE until Load sets them.
            AudioChannelCount = -1;
            Resolution = "";
            VideoStreamCodec = Amf2_Mediainfo.Interop.Stream.CodecIDs.CODEC_ID_NONE;
            AudioStreamCodec = Amf2_Mediainfo.Interop.Stream.CodecIDs.CODEC_ID_NONE;
        }

        #region Methods

        /// <summary>
        /// Any exception is logged and reported as false. Fields assigned before the failure keep
        /// their new values.
        /// </summary>
        public bool Load(Peru.Uri sourceUri)
        {
            try
            {
                m_bIsSelected = false;

                // Written to the backing field, so no TargetSize notification is raised here.
                m_sTargetSize = "0MB";
                SourceUri = sourceUri;

                //Set file size
                long nFileSize = Peru.System.GetFileSize(SourceUri);
                // Integer division truncates to whole mebibytes: 5,500,000 bytes gives 5371, then
                // 5, then "5MB".
                nFileSize = nFileSize / 1024 / 1024;
                FileSize = nFileSize + "MB";

                using (VideoSource source = new VideoSource(SourceUri, false))
                {
                    // Opens the source only if the constructor left it closed.
                    if (!source.IsOpened)
                    {
                        source.Open();
                    }

                    Resolution = source.Width + " x " + source.Height;
                    // The converted resolution starts out equal to the source resolution; its
                    // setter also refreshes ResolutionLabel.
                    ConvertedResolution = Resolution;


                    m_sLabel = Pathes.GetFileNameWithoutExtension(SourceUri);
                    Pathes.GetFilename(SourceUri);

                    Duration = source.Duration;

                    // Load sets 0 here rather than reading a count from the source.
                    AudioChannelCount = 0;
                    FrameRateNum = source.FrameRateNum;
                    FrameRateDen = source.FrameRateDen;
                    Width = source.Width;
                    Height = source.Height;
                    PixelAspectNum = source.PixelAspectNum;
                    PixelAspectDen = source.PixelAspectDen;

                    // The products are computed in int before the cast to double.
                    double fPixelAspect = (double) (source.PixelAspectNum*source.Height)/
                                          (double) (source.PixelAspectDen*source.Width);

                    // Example: 720 x 576 with pixel aspect 16/9 gives fPixelAspect = 9216/6480 ≈
                    // 1.422, so the square-pixel width is 1024 and the height stays 576.
                    SquarePixelWidth = (int) (Width*fPixelAspect);
                    SquarePixelHeight = Height;

                    double fSquareAspectRatio = ((double) source.Width*fPixelAspect)/(double) source.Height;

                    // Ratios from 0 up to about 1.5556 count as not 16:9. Anything above, and any
                    // negative or NaN ratio, falls to the 16:9 branch. In the example above,
                    // 1024/576 ≈ 1.778 gives Is169 true, while 4:3 (1.333) gives false.
                    if ((fSquareAspectRatio >= 0.0) && (fSquareAspectRatio <= 1.555555555555555444))
                    {
                        Is169 = false;
                    }
                    else
                    {
                        Is169 = true;
                    }

                    // ignore very short movies
                    if (source.Duration < 0.5)
                    {
                        source.Close();
                        return false; // unable to load
                    }


                    // Seeks to the midpoint so that the preview still comes from the middle of the
                    // movie.
                    source.SkipToTime(source.Duration/2);

                    using (VideoPicture pic = source.getNextPicture(true))
                    {
                        if (pic != null)
                        {
                            // Both properties refer to the same bitmap at first. Rotation later
                            // builds VideoPicture from OriginalVideoPicture. If no picture is
                            // returned, both stay null.
                            VideoPicture = pic.CreateBitmapSource();
                            OriginalVideoPicture = VideoPicture;
                        }
                    }

                    source.Close();


                    //Get Codecs
                    try
                    {
                        using (var infos = new MediaFile(SourceUri))
                        {
                            if (infos.VideoStreamCount > 0)
                            {
                                using (VideoStream stream = infos.GetVideoStream(0))
                                {
                                    VideoStreamCodec = stream.CodecID;
                                }
                            }


                            if (infos.AudioStreamCount > 0)
                            {
                                using (AudioStream stream = infos.GetAudioStream(0))
                                {
                                    AudioStreamCodec = stream.CodecID;
                                }
                            }
                        }
                    }
                    catch
                    {
                    }
                }
            }
            catch (FileCouldNotBeOpenedException ex)
            {
                Log.Exception(ex);
                return false;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                return false;
            }

            return true;
        }

        public bool IsSingleFile
        {
            get { return m_bIsSingleFile; }
            set
            {
                m_bIsSingleFile = value;
                OnPropertyChanged("IsSingleFile");
            }
        }

        /// <summary>
        /// Raises a change for every localized label property so that bindings call Lang again
        /// after the UI language changes.
        /// </summary>
        public void UpdateLabelsOnLanguageChange()
        {
            OnPropertyChanged("SuccessfullyConvertedLabel");
            OnPropertyChanged("CodecLabel");
            OnPropertyChanged("DurationLabel");
            OnPropertyChanged("ResolutionLabel");
            OnPropertyChanged("SizeLabel");
            OnPropertyChanged("SourceFileLabel");
            OnPropertyChanged("DestinationFileLabel");
        }

        #endregion Methods

        #region Properties
        public Amf2_Mediainfo.Interop.Stream.CodecIDs AudioStreamCodec { get; private set; }
        public Amf2_Mediainfo.Interop.Stream.CodecIDs VideoStreamCodec { get; private set; }
        public BitmapSource OriginalVideoPicture { get; private set; }
        public BitmapSource VideoPicture { get; private set; }

        /// <summary>
        /// The value is in radians, and the sign is flipped on conversion to degrees, so π/2
        /// becomes a -90° RotateTransform. The mirror scale is applied before the rotation, and
        /// VideoPicture is rebuilt here from the original picture using the mirror flags current at
        /// that moment.
        /// </summary>
        public double Rotation
        {
            get { return m_fRotation; }
            set
            {
                m_fRotation = value;

                var group = new TransformGroup();
                group.Children.Add(new ScaleTransform(IsMirrorH ? -1 : 1, IsMirrorV ? -1 : 1));
                group.Children.Add(new RotateTransform(-Rotation*180.0/Math.PI));

                VideoPicture = new TransformedBitmap(OriginalVideoPicture, group);
                OnPropertyChanged("Rotation");
                OnPropertyChanged("HasRotation");
                OnPropertyChanged("VideoPicture");
                OnPropertyChanged("HasModifications");
            }
        }

        public bool HasRotation
        {
            // Values within 0.01 radians of zero count as no rotation; HasModifications uses the
            // same tolerance.
            get { return Math.Abs(m_fRotation) > 0.01; }
        }

        public Peru.Uri SourceUri { get; set; }
        public Peru.Uri TargetFileUriAfterConversion { get; set; }

        public bool IsConverted
        {
            get { return m_bIsConverted; }
            set
            {
                m_bIsConverted = value;
                OnPropertyChanged("IsConverted");
            }
        }

        public string SuccessfullyConvertedLabel
        {
            get
            {
                return Lang.@_("VideoConverter.MovieItem.SuccessfullyConverter",
                               "Video was converted successfully!");
            }
        }

        public string CodecLabel
        {
            get { return Lang.@_("VideoConverter.MovieItem.Codec", "Codec (V/A):"); }
        }

        public string Label
        {
            get { return m_sLabel; }

            set { m_sLabel = value; }
        }

        public double Duration { get; set; }

        public string DurationLabel
        {
            get { return Lang.@_("VideoConverter.MovieItem.Duration", "Duration:"); }
        }

        public string Resolution { get; set; }

        public string ResolutionLabel
        {
            get
            {
                // A non-null ConvertedResolution takes priority. After Load it is set, so the
                // resolution label is shown unless it is later set to null and an audio bitrate is
                // present. With neither set, the label is empty.
                if (ConvertedResolution != null)
                {
                    return Lang.@_("VideoConverter.MovieItem.Resolution", "Resolution:");
                }
                if (ConvertedAudioBitrate != null)
                {
                    return Lang.@_("VideoConverter.MovieItem.Bitrate", "Bitrate:");
                }
                return "";
            }
        }

        public string DestinationFileLabel
        {
            get { return Lang.@_("VideoConverter.MovieItem.DestinationFile", "After conversion"); }
        }

        public string ConvertedResolution
        {
            get { return m_sConvertedResolution; }

            set
            {
                m_sConvertedResolution = value;
                OnPropertyChanged("ConvertedResolution");
                // ResolutionLabel depends on this value, so its binding is refreshed as well.
                OnPropertyChanged("ResolutionLabel");
            }
        }

        public string ConvertedAudioBitrate
        {
            get { return m_sConvertedAudioBitrate; }

            set
            {
                m_sConvertedAudioBitrate = value;
                OnPropertyChanged("ConvertedAudioBitrate");
                // ResolutionLabel depends on this value, so its binding is refreshed as well.
                OnPropertyChanged("ResolutionLabel");
            }
        }

        public int AudioChannelCount { get; set; }
        public string FileSize { get; private set; }

        public string SizeLabel
        {
            get { return Lang.@_("VideoConverter.MovieItem.Size", "Size:"); }
        }

        public string SourceFileLabel
        {
            get { return Lang.@_("VideoConverter.MovieItem.SourceFile", "Source file"); }
        }

        public string TargetSize
        {
            get { return m_sTargetSize; }

            set
            {
                m_sTargetSize = value;
                OnPropertyChanged("TargetSize");
            }
        }

        public bool Is169 { get; private set; }

        public int FrameRateNum { get; private set; }
        public int FrameRateDen { get; private set; }
        public int PixelAspectNum { get; private set; }
        public int PixelAspectDen { get; private set; }
        public int Width { get; private set; }
        public int Height { get; private set; }
        public int SquarePixelWidth { get; private set; }
        public int SquarePixelHeight { get; private set; }

        /// <summary>
        /// Brightness, Saturation, Sharpness, Gamma and Contrast treat 0 as unchanged. Their
        /// setters notify only HasModifications, not their own property names.
        /// </summary>
        public int Brightness
        {
            get { return m_brightness; }
            set
            {
                m_brightness = value;
                OnPropertyChanged("HasModifications");
            }
        }

        public int Saturation
        {
            get { return m_saturation; }
            set
            {
                m_saturation = value;
                OnPropertyChanged("HasModifications");
            }
        }

        public int Sharpness
        {
            get { return m_sharpness; }
            set
            {
                m_sharpness = value;
                OnPropertyChanged("HasModifications");
            }
        }

        public int Gamma
        {
            get { return m_gamma; }
            set
            {
                m_gamma = value;
                OnPropertyChanged("HasModifications");
            }
        }

        public int Contrast
        {
            get { return m_contrast; }
            set
            {
                m_contrast = value;
                OnPropertyChanged("HasModifications");
            }
        }

        public string DurationTimeString
        {
            // Uses the hours component only, so days are dropped: 3725.4 seconds gives "01:02:05",
            // and 90000 seconds gives "01:00:00".
            get { return TimeSpan.FromSeconds(Duration).ToString("hh\\:mm\\:ss"); }
        }


        public bool IsSelected
        {
            get { return m_bIsSelected; }
            set
            {
                // The icon depends on selection, so MovieIcon is refreshed and no IsSelected
                // notification is raised.
                m_bIsSelected = value;
                OnPropertyChanged("MovieIcon");
            }
        }

        public ImageSource MovieIcon
        {
            get
            {
                string iconName;

                // Chooses the icon by width: 1440 and wider is FullHD, 960 to 1439 is HD, and
                // anything narrower is SD. A 1280-wide selected item uses
                // "VideoConverter.Style.ContentPage.HD.Selected".
                if (Width >= 1440)
                {
                    iconName = "VideoConverter.Style.ContentPage.FullHD";
                }
                else if (Width >= 960)
                {
                    iconName = "VideoConverter.Style.ContentPage.HD";
                }
                else
                {
                    iconName = "VideoConverter.Style.ContentPage.SD";
                }

                if (iconName.Length > 0)
                {
                    if (IsSelected)
                    {
                        iconName += ".Selected";
                    }
                    // The icon is looked up by key in the application-wide resources.
                    return (System.Windows.Media.ImageSource) (System.Windows.Application.Current.Resources[iconName]);
                }
                return null;
            }
        }

        #endregion Properties

        public override string ToString()
        {
            return Label;
        }

        #region NTVector.cs stuff

        /// <summary>
        /// Returns the item itself, so that bindings can pass the whole entry through a property
        /// path.
        /// </summary>
        public MovieItem ThisItem
        {
            get { return this; }
        }

        #endregion NTVector.cs stuff

        #region Movie Props

        public bool IsMirrorH
        {
            get { return m_isMirrorH; }
            set
            {
                m_isMirrorH = value;

                OnPropertyChanged("HasModifications");
            }
        }

        public bool IsMirrorV
        {
            get { return m_isMirrorV; }
            set
            {
                m_isMirrorV = value;

                OnPropertyChanged("HasModifications");
            }
        }

        public bool HasModifications
        {
            get
            {
                // True when any edit setting differs from its neutral value; rotation uses the
                // same 0.01-radian tolerance as HasRotation.
                return IsMirrorH || IsMirrorV || Brightness != 0 || Saturation != 0 || Sharpness != 0 || Gamma != 0 ||
                       Contrast != 0 || Math.Abs(Rotation) > 0.01;
            }
        }

        #endregion

        #region INotifyPropertyChanged members

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string name)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(name));
            }
        }

        #endregion INotifyPropertyChanged members
    }
}
