using System.ComponentModel;
using MovieStudio.Interop.Profile;

namespace VideoConverter.Classes
{
    /// <summary>
    /// An entry of the format lists: an engine format, or one of its profiles (devices, gaming,
    /// favourites).
    /// </summary>
    public class MediaFormat : INotifyPropertyChanged
    {
        #region Members

        private readonly MovieStudio.Interop.Profile.MediaFormat m_format;
        private readonly Profile m_profile;

        private string m_iconName;
        private readonly string m_iconNameOriginal;
        private readonly string m_iconNameDark;

        #endregion Members

        public MediaFormat(MovieStudio.Interop.Profile.MediaFormat format)
            : this(format, null)
        {
        }

        /// <summary>
        /// profile null makes a format entry. The dark icon is the icon name with "_dark" before
        /// its last dot ("icon.png" gives "icon_dark.png"), or at its end when it has none.
        /// </summary>
        public MediaFormat(MovieStudio.Interop.Profile.MediaFormat format, Profile profile)
        {
            m_format = format;
            m_profile = profile;

            m_iconNameOriginal = (profile != null ? profile.IconName : format.IconName) ?? "";
            m_iconName = m_iconNameOriginal;
            int index = m_iconNameOriginal.LastIndexOf('.');
            m_iconNameDark = index >= 0 ? m_iconNameOriginal.Insert(index, "_dark") : m_iconNameOriginal + "_dark";
        }

        #region Properties

        public MovieStudio.Interop.Profile.MediaFormat Format
        {
            get { return m_format; }
        }

        /// <summary>
        /// null for a format entry.
        /// </summary>
        public Profile Profile
        {
            get { return m_profile; }
        }

        public string TranslatedText
        {
            get { return m_profile != null ? m_profile.TranslatedText : m_format.TranslatedText; }
        }

        public string IconName
        {
            get { return m_iconName; }
        }

        /// <summary>
        /// Kept by App in the registry under the same key app.xaml.cs stores for the last format.
        /// </summary>
        public bool Favorite
        {
            get { return App.Instance.IsFavoriteProfile(FavoriteKey); }
            set
            {
                if (value)
                {
                    App.Instance.SetFavoriteProfile(FavoriteKey);
                }
                else
                {
                    App.Instance.RemoveFavoriteProfile(FavoriteKey);
                }
                OnPropertyChanged("Favorite");
            }
        }

        /// <summary>
        /// Built exactly as app.xaml.cs builds its keys: the hash of the format's TextId, or of
        /// "FormatTextId-ProfileTextId" for a profile entry.
        /// </summary>
        private string FavoriteKey
        {
            get
            {
                if (m_profile == null)
                {
                    return m_format.TextId.GetHashCode().ToString();
                }
                return (m_format.TextId + "-" + m_profile.TextId).GetHashCode().ToString();
            }
        }

        #endregion Properties

        #region Methods

        /// <summary>
        /// true selects the dark icon name, false restores the original.
        /// </summary>
        public void UpdateIcon(bool isSelected)
        {
            if (isSelected)
            {
                m_iconName = m_iconNameDark;
            }
            else
            {
                m_iconName = m_iconNameOriginal;
            }
            OnPropertyChanged("IconName");
        }

        #endregion Methods

        #region INotifyPropertyChanged members

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string name)
        {
            if (this.PropertyChanged != null)
            {
                this.PropertyChanged(this, new PropertyChangedEventArgs(name));
            }
        }

        #endregion INotifyPropertyChanged members
    }
}
