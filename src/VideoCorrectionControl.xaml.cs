/*
 * Holds the correction panel's settings in one VideoCorrectionData object that the control creates
 * once and sets as its DataContext, so the panel's bindings and any code reading CorrectionData
 * work on that same object. The two rotate buttons change only Rotation, a quarter turn at a time,
 * through RotateByQuarterTurns, which keeps the angle an exact multiple of π/2.
 */
using System;
using System.ComponentModel;
using System.Windows;

namespace VideoConverter
{
    /// <summary>
    /// The values of the correction panel. The five colour values run from -100 to 100, with 0
    /// meaning unchanged. Each setter raises PropertyChanged on every assignment.
    /// </summary>
    public class VideoCorrectionData : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged(string propertyName)
        {
            // Copying the handler first means a subscriber removed on another thread between the
            // null check and the call can't make this a call on a null delegate.
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null) handler(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// None of the setters checks the -100..100 range, so any int given is stored and announced
        /// as is.
        /// </summary>
        private int m_brightness;
        private int m_contrast;
        private int m_saturation;
        private int m_gamma;
        private int m_sharpness;
        private bool m_isMirrorH;
        private bool m_isMirrorV;
        private double m_fRotation;
        private bool m_bShouldApplyToAllVideos;

        public int Brightness
        {
            get { return m_brightness; }
            set
            {
                m_brightness = value;
                OnPropertyChanged("Brightness");
            }
        }

        public int Contrast
        {
            get { return m_contrast; }
            set
            {
                m_contrast = value;
                OnPropertyChanged("Contrast");
            }
        }

        public int Saturation
        {
            get { return m_saturation; }
            set
            {
                m_saturation = value;
                OnPropertyChanged("Saturation");
            }
        }

        public int Gamma
        {
            get { return m_gamma; }
            set
            {
                m_gamma = value;
                OnPropertyChanged("Gamma");
            }
        }

        public int Sharpness
        {
            get { return m_sharpness; }
            set
            {
                m_sharpness = value;
                OnPropertyChanged("Sharpness");
            }
        }

        public bool IsMirrorH
        {
            get { return m_isMirrorH; }
            set
            {
                m_isMirrorH = value;
                OnPropertyChanged("IsMirrorH");
            }
        }

        public bool IsMirrorV
        {
            get { return m_isMirrorV; }
            set
            {
                m_isMirrorV = value;
                OnPropertyChanged("IsMirrorV");
            }
        }

        /// <summary>
        /// In radians; a positive value turns the picture to the left (MovieItem shows it as
        /// RotateTransform(-degrees)).
        /// </summary>
        public double Rotation
        {
            get { return m_fRotation; }
            set
            {
                m_fRotation = value;
                OnPropertyChanged("Rotation");
            }
        }

        public bool ShouldApplyToAllVideos
        {
            get { return m_bShouldApplyToAllVideos; }
            set
            {
                m_bShouldApplyToAllVideos = value;
                OnPropertyChanged("ShouldApplyToAllVideos");
            }
        }
    }

    public partial class VideoCorrectionControl
    {
        private readonly VideoCorrectionData m_correctionData;

        public VideoCorrectionData CorrectionData { get { return m_correctionData; } }

        public VideoCorrectionControl()
        {
            InitializeComponent();

            // The field is readonly, so this object is never replaced and every reader of
            // CorrectionData shares it with the bindings.
            m_correctionData = new VideoCorrectionData();

            // Set after InitializeComponent, so the bindings of the loaded XAML take their values
            // from this object.
            DataContext = m_correctionData;
        }

        private void RotateLeftButton_Click(object sender, RoutedEventArgs e)
        {
            // Plus one turns the picture to the left, following the sign rule of Rotation.
            RotateByQuarterTurns(1);
        }

        private void RotateRightButton_Click(object sender, RoutedEventArgs e)
        {
            RotateByQuarterTurns(-1);
        }

        /// <summary>
        /// Counts in whole quarter turns and keeps within one turn, so four turns give exactly 0
        /// and not a rounding rest of 2π.
        /// </summary>
        private void RotateByQuarterTurns(int turns)
        {
            // Rotation is first turned back into a whole count of quarters, and Math.Round absorbs
            // any floating error. C#'s % keeps the sign of the left side, so the count stays
            // within -3..3: from π/2 a left turn gives (1+1)%4 = 2, so π; from 3π/2 it gives 4%4 =
            // 0; from 0 a right turn gives -1, so -π/2 and not 3π/2.
            int quarters = ((int)Math.Round(m_correctionData.Rotation / (Math.PI / 2)) + turns) % 4;
            // Rebuilding the angle from the count, rather than adding π/2 to it, keeps each value
            // an exact multiple of a quarter turn.
            m_correctionData.Rotation = quarters * (Math.PI / 2);
        }
    }
}
