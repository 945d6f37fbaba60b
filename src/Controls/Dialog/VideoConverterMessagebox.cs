using System.Windows;

namespace VideoConverter.Controls.Dialog
{
    /// <summary>
    /// The program's message box: an OK box, or a Yes/No question.
    /// </summary>
    public static class VideoConverterMessagebox
    {
        /// <summary>
        /// Returns true for OK or Yes. Without an owner the box is shown unowned.
        /// </summary>
        public static bool ShowMessage(Window owner, string caption, string message, bool yesNo)
        {
            MessageBoxButton buttons = yesNo ? MessageBoxButton.YesNo : MessageBoxButton.OK;
            MessageBoxImage image = yesNo ? MessageBoxImage.Question : MessageBoxImage.Information;

            MessageBoxResult result = owner != null
                ? MessageBox.Show(owner, message, caption, buttons, image)
                : MessageBox.Show(message, caption, buttons, image);

            return result == MessageBoxResult.OK || result == MessageBoxResult.Yes;
        }
    }
}
