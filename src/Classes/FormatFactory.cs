/*
 * Supplies the list of media formats shown for a category, and builds the control that lists one
 * format's profiles. Most categories are served straight from the profile manager's stored
 * collections. The msb_None category instead returns favorites gathered from every other category,
 * sorted by translated text. For the Devices and Gaming categories, favorites are checked per
 * profile: each profile of a format is wrapped in its own MediaFormat before its Favorite flag is
 * read.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Linq;
using static VideoConverter.Enumerations.Categories;
using MovieStudio.Interop.Profile;

namespace VideoConverter.Classes
{
    public class FormatFactory
    {
        /// <summary>
        /// Uses the category currently held in AppInfo.Instance.MsbObject, so an msb_None selection
        /// yields the favorites list.
        /// </summary>
        public ObservableCollection<MediaFormat> GetFormatList()
        {
            return GetFormatList(AppInfo.Instance.MsbObject.Category);
        }

        private ObservableCollection<MediaFormat> GetFavorites()
        {
            var allFavorites = new List<MediaFormat>();

            foreach (Category category in Enum.GetValues(typeof(Category)))
            {
                if (category == Category.msb_None) continue;
                // Formats in these two categories are split into one MediaFormat per profile, so
                // Favorite is tested for each format and profile pair rather than for the whole
                // format.
                if (category == Category.msb_Devices || category == Category.msb_Gaming)
                {
                    foreach (MediaFormat format1 in GetFormatList(category))
                    {
                        foreach (Profile profile in format1.Format)
                        {
                            format1.Format.IgnoreDefaultDestructorWarnings = true;
                            profile.IgnoreDefaultDestructorWarnings = true;
                            MediaFormat format2 = new MediaFormat(format1.Format, profile);

                            if (format2.Favorite) allFavorites.Add(format2);
                        }
                    }
                    continue;
                }
                // For the remaining categories, Favorite is read on the format entries as the
                // profile manager returns them.
                foreach (MediaFormat format2 in GetFormatList(category))
                {
                    if (format2.Favorite) allFavorites.Add(format2);
                }
            }
            // OrderBy is a stable sort, so entries with equal translated text keep the order in
            // which the categories were enumerated.
            return
                new ObservableCollection<MediaFormat>(
                    allFavorites.OrderBy(element => element.TranslatedText).ToList());
        }

        public ObservableCollection<MediaFormat> GetFormatList(Category category)
        {
            // msb_None is the favorites pseudo-category, so it is handled before the switch over
            // real categories.
            if (category == Category.msb_None) return GetFavorites();
            switch (category)
            {
                case Category.msb_DVD_BluRay:
                    return AppInfo.Instance.ProfileManager.GetDvdBluRayFormats();
                case Category.msb_Devices:
                    return AppInfo.Instance.ProfileManager.GetDevicesFormats();
                case Category.msb_Upload:
                    return AppInfo.Instance.ProfileManager.GetUploadFormats();
                case Category.msb_Convert:
                    return AppInfo.Instance.ProfileManager.GetConvertFormats();
                case Category.msb_AudioConvert:
                    return AppInfo.Instance.ProfileManager.GetAudioFormats();
                case Category.msb_Gaming:
                    return AppInfo.Instance.ProfileManager.GetGamingFormats();
            }
            // Any category not listed in the switch yields null rather than an empty collection.
            return null;
        }

        public ProfileBaseControl GetProfileControl(MovieStudio.Interop.Profile.MediaFormat format)
        {
            if (format == null) return null;
            ProfileBaseControl profileControl = new ProfileBaseControl(format,
                                                                       AppInfo.Instance.MsbObject.Category);
            // The profileIndex passed to AddProfile is the position inside the format. A skipped
            // profile therefore leaves a gap in the indexes rather than shifting later ones.
            for (int profileIndex = 0; profileIndex < format.ProfileCount; profileIndex++)
            {
                try
                {
                    // Each interop profile is disposed as soon as its text, icon name and type
                    // have been copied into the control.
                    using (Profile vcProfile = format.GetProfile(profileIndex))
                    {
                        profileControl.AddProfile(vcProfile.Text, vcProfile.TranslatedText,
                                                  vcProfile.IconName, profileIndex, vcProfile.ProfileType);
                    }
                }
                catch (Exception)
                {
                }
            }

            return profileControl;
        }
    }
}
