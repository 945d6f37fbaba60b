/*
 * Holds the state of one conversion session: the chosen category, the format and profile, the
 * movie list, the target location and the upload type. Other classes reach it through
 * AppInfo.Instance.MsbObject. FormatFactory reads the category from it, and FormatProfile reads
 * its movie list and format to estimate output size. Clear resets the session on the UI thread.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using static VideoConverter.Enumerations.Categories;
using MovieStudio.Interop.Profile;
using System.Windows;

namespace VideoConverter.Classes
{
    public class VideoConverterObject
    {
        private ObservableCollection<MovieItem> m_movieItemList = new ObservableCollection<MovieItem>();
        private Category m_category;
        private MovieStudio.Interop.Profile.MediaFormat m_format;
        private FormatProfile m_profile;
        private Peru.Uri m_targetUri;
        private UploadType m_uploadType;

        public void DeleteMovieItem(MovieItem deleteItem)
        {
            this.m_movieItemList.Remove(deleteItem);
        }

        public void Clear()
        {
            // Dispatcher.Invoke runs the reset synchronously on the UI thread, so the change
            // notifications from clearing the observable movie list are raised on the thread its
            // bindings belong to. Resetting the category to msb_None makes FormatFactory return
            // favorites. UploadType is not reset.
            Application.Current.Dispatcher.Invoke(new Action(() =>
            {
                m_category = Category.msb_None;
                m_format = null;
                m_profile = null;
                m_movieItemList.Clear();
                m_targetUri = null;
            }), new object[0]);
        }

        #region Properties

        public Category Category
        {
            get { return m_category; }
            set { m_category = value; }
        }

        public MovieStudio.Interop.Profile.MediaFormat Format
        {
            get { return m_format; }
            set { m_format = value; }
        }
        public FormatProfile Profile
        {
            get { return m_profile; }
            set { m_profile = value; }
        }

        /// <summary>
        /// The setter replaces the collection instance itself.
        /// </summary>
        public ObservableCollection<MovieItem> MovieItemList
        {
            get { return m_movieItemList; }
            set { m_movieItemList = value; }
        }

        public Peru.Uri TargetUri
        {
            get { return m_targetUri; }
            set { m_targetUri = value; }
        }

        public UploadType UploadType
        {
            get { return m_uploadType; }
            set { m_uploadType = value; }
        }

        #endregion Properties

    }
}
