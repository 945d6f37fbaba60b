using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace VideoConverter.Controls
{
    /// <summary>
    /// The list of added movies. Its items raise the three commands below with the MovieItem as
    /// parameter; the owner handles them through CommandBindings. Files and folders dropped on it
    /// are reported through OnFileDrop.
    /// </summary>
    public class MovieListBox : ListBox
    {
        #region commands

        public static readonly RoutedCommand DeleteItemClicked = new RoutedCommand("DeleteItemClicked", typeof(MovieListBox));
        public static readonly RoutedCommand PlayMovieClicked = new RoutedCommand("PlayMovieClicked", typeof(MovieListBox));
        public static readonly RoutedCommand SettingsItemClicked = new RoutedCommand("SettingsItemClicked", typeof(MovieListBox));

        #endregion

        #region file drop

        public class FileDropRoutedEventArgs : RoutedEventArgs
        {
            public FileDropRoutedEventArgs(RoutedEvent routedEvent, string[] droppedPaths)
                : base(routedEvent)
            {
                DroppedPaths = droppedPaths;
            }

            /// <summary>
            /// Files and folders as dropped; folders are not expanded here.
            /// </summary>
            public string[] DroppedPaths { get; private set; }
        }

        public delegate void FileDropRoutedEventHandler(object sender, FileDropRoutedEventArgs e);

        public static readonly RoutedEvent OnFileDropEvent = EventManager.RegisterRoutedEvent(
            "OnFileDrop", RoutingStrategy.Bubble, typeof(FileDropRoutedEventHandler), typeof(MovieListBox));

        public event FileDropRoutedEventHandler OnFileDrop
        {
            add { AddHandler(OnFileDropEvent, value); }
            remove { RemoveHandler(OnFileDropEvent, value); }
        }

        #endregion

        private bool m_bAllowFileDrop;

        public MovieListBox()
        {
            // The item template puts its buttons at the right edge of the row.
            HorizontalContentAlignment = HorizontalAlignment.Stretch;
        }

        /// <summary>
        /// Only file drops (DataFormats.FileDrop) are accepted; any other data is refused.
        /// </summary>
        public bool AllowFileDrop
        {
            get { return m_bAllowFileDrop; }
            set
            {
                m_bAllowFileDrop = value;
                AllowDrop = value;
            }
        }

        protected override void OnDragEnter(DragEventArgs e)
        {
            base.OnDragEnter(e);
            SetDragEffects(e);
        }

        protected override void OnDragOver(DragEventArgs e)
        {
            base.OnDragOver(e);
            SetDragEffects(e);
        }

        protected override void OnDrop(DragEventArgs e)
        {
            base.OnDrop(e);

            if (!m_bAllowFileDrop || !e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                return;
            }

            e.Handled = true;
            string[] paths = (string[])e.Data.GetData(DataFormats.FileDrop);
            if (paths != null && paths.Length > 0)
            {
                RaiseEvent(new FileDropRoutedEventArgs(OnFileDropEvent, paths));
            }
        }

        private void SetDragEffects(DragEventArgs e)
        {
            e.Effects = m_bAllowFileDrop && e.Data.GetDataPresent(DataFormats.FileDrop)
                ? DragDropEffects.Copy
                : DragDropEffects.None;
            e.Handled = true;
        }
    }
}
