using System.Collections.ObjectModel;
using System.Windows.Controls;
using MovieStudio.Interop.Profile;
using static VideoConverter.Enumerations.Categories;

namespace VideoConverter.Classes
{
    /// <summary>
    /// Lists the profiles of one format as FormatProfile entries, by their translated text.
    /// </summary>
    public class ProfileBaseControl : ListBox
    {
        #region Members

        private readonly MovieStudio.Interop.Profile.MediaFormat m_format;
        private readonly Category m_category;
        private readonly ObservableCollection<FormatProfile> m_profiles = new ObservableCollection<FormatProfile>();

        #endregion Members

        public ProfileBaseControl(MovieStudio.Interop.Profile.MediaFormat format, Category category)
        {
            m_format = format;
            m_category = category;

            DisplayMemberPath = "TranslatedText";
            ItemsSource = m_profiles;
        }

        #region Methods

        /// <summary>
        /// iconName must contain a '.' (see FormatProfile). The entry starts at full quality, as
        /// the format page stores a picked profile.
        /// </summary>
        public void AddProfile(string text, string translatedText, string iconName, int profileIndex, Profile.ProfileTypeEnum type)
        {
            m_profiles.Add(new FormatProfile(text, translatedText, iconName, profileIndex, 1.0, type));
        }

        #endregion Methods
    }
}
