using System;
using System.Windows;

namespace VideoConverter.Controls.Dialog
{
    /// <summary>
    /// Progress of a background job with a Cancel button. It has no close box: the job's owner
    /// calls HideWindow when the job ends, also after a cancel. A window serves one job.
    /// </summary>
    public partial class StatusWindow
    {
        public delegate void ProgressAbortHandler(bool isAbort);

        /// <summary>
        /// Raised with true when the user presses Cancel. The window stays open until HideWindow.
        /// </summary>
        public event ProgressAbortHandler ProgressAbort;

        private double m_fMaximum;
        private double m_fValue;

        public StatusWindow(Window owner)
        {
            InitializeComponent();

            Owner = owner;
        }

        public double Maximum
        {
            get { return m_fMaximum; }
            set
            {
                m_fMaximum = value;
                StatusProgressBar.Maximum = value;
            }
        }

        /// <summary>
        /// Set from the worker thread, so the bar is updated on the window's own thread.
        /// </summary>
        public double Value
        {
            get { return m_fValue; }
            set
            {
                m_fValue = value;
                Dispatcher.BeginInvoke(new Action(() => StatusProgressBar.Value = value));
            }
        }

        /// <summary>
        /// Modal, so no second job starts while this one runs; HideWindow ends it.
        /// </summary>
        public void ShowWindow()
        {
            ShowDialog();
        }

        /// <summary>
        /// Closes the window for good; the next job makes a new one.
        /// </summary>
        public void HideWindow()
        {
            Close();
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            if (ProgressAbort != null)
            {
                ProgressAbort(true);
            }
        }
    }
}
