/*
 * Popup window that hosts a FormatPage and closes itself in one of two ways. It reports true when
 * the user picks a format, and false when it loses activation while still visible. In both cases
 * the constructor's handler is called before Close.
 */
using System;
using System.Windows;

namespace VideoConverter
{
    public partial class FormatSelectionWindow
    {
        public delegate void FormatSelectionWindowClosed(bool bFormatSelected);
        private readonly FormatSelectionWindowClosed m_closedHandler;

        public FormatSelectionWindow(FormatSelectionWindowClosed closedHandler)
        {
            InitializeComponent();

            m_closedHandler = closedHandler;
            Deactivated += FormatSelectionWindow_Deactivated;

            FormatPage.OnFormatSelected = OnFormatSelected;
        }

        private void OnFormatSelected()
        {
            HandleClose(true);
        }

        private void HandleClose(bool bFormatSelected)
        {
            // The handler can activate another window; that must not report this one again.
            Deactivated -= FormatSelectionWindow_Deactivated;
            m_closedHandler(bFormatSelected);
            Close();
        }

        private void FormatSelectionWindow_Deactivated(object sender, EventArgs e)
        {
            if (IsVisible)
            {
                HandleClose(false);
            }
        }

    }
}
