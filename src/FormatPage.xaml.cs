/*
 * Lets the user pick an output format in two steps. The first step is a category list built from
 * the Category enum, with each device format as its own entry and DVD/Blu-ray left out. The second
 * is a format list filled for the selected category. The constructor selects the category that
 * holds the current app-wide format, then fills the format list. UpdateFormatList preselects a
 * matching entry and writes the choice back to AppInfo.Instance.MsbObject. While code changes
 * selections, m_bInUpdate makes the SelectionChanged handlers return early; only a user pick in
 * the format list saves the selection and invokes OnFormatSelected.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Common.Logging.Classes;
using Common.Logging.Interfaces;
using Portal;
using Portal.Dailymotion;
using Portal.Youtube;
using Youtube = Portal.Youtube.Youtube;
using Dailymotion = Portal.Dailymotion.Dailymotion;
using MediaFormat = VideoConverter.Classes.MediaFormat;
using VideoConverter.Classes;
using Ash_Lang2.Interop;
using MovieStudio.Interop.Profile;
using static VideoConverter.Enumerations.Categories;

namespace VideoConverter
{
    public partial class FormatPage : UserControl
    {
        /// <summary>
        /// One entry of the category list. For devices, Title holds a device format's translated
        /// text, and that text is later compared with format names to tell entries of the same
        /// Category apart.
        /// </summary>
        public class ProfileListHeaderItem
        {
            public ProfileListHeaderItem(string title, Category category)
            {
                Title = title;
                Category = category;
            }

            public string Title { get; private set; }
            public Category Category { get; private set; }
        }

        /// <summary>
        /// Entries keep the enum order. SelectCurrentProfile selects index 0 for favourite formats
        /// and as its fallback.
        /// </summary>
        private readonly ObservableCollection<ProfileListHeaderItem> m_profileTypeList = new ObservableCollection<ProfileListHeaderItem>();

        public delegate void OnFormatSelectedDelegate();
        /// <summary>
        /// Invoked only after the user changes the format-list selection, never during programmatic
        /// updates.
        /// </summary>
        public OnFormatSelectedDelegate OnFormatSelected { get; set; }

        private static readonly ILog Log = LogfileManager.Instance.GetCurrentClassLogger();

        /// <summary>
        /// True while code is setting selections; both SelectionChanged handlers return early while
        /// it is set, so UpdateFormatList is not re-entered and no selection is reported.
        /// </summary>
        private bool m_bInUpdate;
        private readonly FormatFactory m_profileFactory;

        public FormatPage()
        {
            InitializeComponent();

            m_bInUpdate = false;

            m_profileFactory = new FormatFactory();

            // Enum.GetValues returns values in ascending numeric order, which fixes the order of
            // the category list.
            foreach (Category oCategory in Enum.GetValues(typeof(Category)))
            {
                if (oCategory == Category.msb_DVD_BluRay)
                {
                    continue; // behaves different
                }

                if (oCategory == Category.msb_Devices)
                {
                    // Each device format becomes its own entry under the same Category, e.g. two
                    // device formats give two entries told apart only by their titles.
                    ObservableCollection<MediaFormat> deviceFormats = m_profileFactory.GetFormatList(oCategory);
                    foreach (MediaFormat format in deviceFormats)
                    {
                        m_profileTypeList.Add(new ProfileListHeaderItem(format.Format.TranslatedText, oCategory));
                    }

                    continue; // behaves different
                }

                string sTitle;

                switch (oCategory)
                {
                    case Category.msb_None:
                        sTitle = Lang._("VideoConverter.FormatPage.Favorites", "Favorites");
                        break;
                    case Category.msb_DVD_BluRay:
                        sTitle = Lang._("VideoConverter.FormatPage.DVDBluray", "DVD/Blu-ray");
                        break;
                    case Category.msb_Upload:
                        sTitle = Lang._("VideoConverter.FormatPage.Upload", "Upload");
                        break;
                    case Category.msb_Convert:
                        sTitle = Lang._("VideoConverter.FormatPage.fileformats", "File formats");
                        break;
                    case Category.msb_AudioConvert:
                        sTitle = Lang._("VideoConverter.FormatPage.audioformats", "Audio formats");
                        break;
                    case Category.msb_Gaming:
                        sTitle = Lang._("VideoConverter.FormatPage.gaming", "Gaming");
                        break;
                    case Category.msb_Devices:
                        throw new Exception("devices should be handled above!");
                    default:
                        throw new ArgumentOutOfRangeException();
                }

                m_profileTypeList.Add(new ProfileListHeaderItem(sTitle, oCategory));
            }

            ProfileTypeListBox.ItemsSource = m_profileTypeList;

            // The category must be selected before the format list is filled, because
            // UpdateFormatList casts SelectedItem and reads its Category.
            SelectCurrentProfile();

            UpdateFormatList();
        }

        /// <summary>
        /// in some cases multiples categories display the very same format types, but only one is valid for a given mediaFormatSubType
        /// </summary>
        private bool IsSameCategory(Category category, MovieStudio.Interop.Profile.MediaFormat.MediaFormatSubTypeEnum subType)
        {
            // DVD and Blu-ray subtypes both map to msb_DVD_BluRay, and msb_None never matches any
            // subtype, so the favourites entry is chosen only through the Favorite flag.
            return  (category == Category.msb_Convert && subType == MovieStudio.Interop.Profile.MediaFormat.MediaFormatSubTypeEnum.SUBTYPE_MEDIA_FORMAT_CONVERT) ||
                    (category == Category.msb_DVD_BluRay && (subType == MovieStudio.Interop.Profile.MediaFormat.MediaFormatSubTypeEnum.SUBTYPE_MEDIA_FORMAT_DVD || subType == MovieStudio.Interop.Profile.MediaFormat.MediaFormatSubTypeEnum.SUBTYPE_MEDIA_FORMAT_BLU_RAY)) ||
                    (category == Category.msb_Devices && subType == MovieStudio.Interop.Profile.MediaFormat.MediaFormatSubTypeEnum.SUBTYPE_MEDIA_FORMAT_DEVICE) ||
                    (category == Category.msb_Upload && subType == MovieStudio.Interop.Profile.MediaFormat.MediaFormatSubTypeEnum.SUBTYPE_MEDIA_FORMAT_ONLINE_UPLOAD) ||
                    (category == Category.msb_Gaming && subType == MovieStudio.Interop.Profile.MediaFormat.MediaFormatSubTypeEnum.SUBTYPE_MEDIA_FORMAT_GAMING) ||
                    (category == Category.msb_AudioConvert && subType == MovieStudio.Interop.Profile.MediaFormat.MediaFormatSubTypeEnum.SUBTYPE_MEDIA_FORMAT_AUDIO_CONVERT);
                    
        }

        /// <summary>
        /// Picks the category entry for the app's current format: the first entry when no format is
        /// set or the format is a favourite, otherwise the entry whose category matches the
        /// format's subtype.
        /// </summary>
        private void SelectCurrentProfile()
        {
            MovieStudio.Interop.Profile.MediaFormat rawFormatObject = AppInfo.Instance.MsbObject.Format;

            if (rawFormatObject == null)
            {
                ProfileTypeListBox.SelectedItem = m_profileTypeList[0];

                return;
            }

            MediaFormat mediaFormat;
            if (AppInfo.Instance.MsbObject.Profile != null)
            {
                // The format is wrapped together with its selected profile, so that Favorite is
                // checked for that profile rather than for the bare format.
                mediaFormat = new MediaFormat(rawFormatObject, rawFormatObject.GetProfile(AppInfo.Instance.MsbObject.Profile.ProfileIndex));
            }
            else
            {
                mediaFormat = new MediaFormat(rawFormatObject);
            }

            bool bFavorite = mediaFormat.Favorite;
            // The profile was fetched for this check alone.
            if (mediaFormat.Profile != null)
            {
                mediaFormat.Profile.Dispose();
            }

            if (bFavorite)
            {
                ProfileTypeListBox.SelectedItem = m_profileTypeList[0];
                return;
            }

            // Cleared so that the check after the loop can tell whether any entry matched.
            ProfileTypeListBox.SelectedItem = null;

            foreach (ProfileListHeaderItem oItem in m_profileTypeList)
            {
                if (IsSameCategory(oItem.Category, rawFormatObject.MediaFormatSubType))
                {
                    // Device entries share one Category, so the format's translated text decides
                    // which entry is chosen; with entries "X" and "Y", a format titled "Y" skips
                    // "X".
                    if (oItem.Category == Category.msb_Devices)
                    {
                        if (!object.Equals(oItem.Title, rawFormatObject.TranslatedText))
                        {
                            continue;
                        }

                        ProfileTypeListBox.SelectedItem = oItem;
                        break;
                    }
                    ProfileTypeListBox.SelectedItem = oItem;
                    break;
                }
            }

            // Reached, for example, by DVD or Blu-ray formats, whose category is never added to
            // the list; the first entry is used instead.
            if (ProfileTypeListBox.SelectedItem == null)
            {
                ProfileTypeListBox.SelectedItem = m_profileTypeList[0];
            }
        }

        /// <summary>
        /// ouch, cannot remove raw profiles of the original result from the media library since the whole list is destroyed right after the result object has been created
        /// in other words: you have to copy the raw profile while iterating over the formats, before the format list object is destroyed
        /// </summary>
        public void UpdateFormatList()
        {
            // Setting ItemsSource and SelectedItem below raises SelectionChanged; with the flag
            // set, the handlers ignore those events.
            m_bInUpdate = true;
            
            // A category must be selected here; a null item would throw when its Category is read.
            ProfileListHeaderItem item = (ProfileListHeaderItem)ProfileTypeListBox.SelectedItem;

            // The chosen category is written to the app-wide state on every call, even when no
            // format ends up selected.
            AppInfo.Instance.MsbObject.Category = item.Category;

            ObservableCollection<MediaFormat> availableFormats;

            if (item.Category == Category.msb_Devices)
            {
                ObservableCollection<MediaFormat> devicesFormats = m_profileFactory.GetFormatList(item.Category);
                availableFormats = new ObservableCollection<MediaFormat>();

                foreach (MediaFormat format in devicesFormats)
                {
                    if (format.Format.TranslatedText == item.Title)
                    {
                        // Each profile of the matching device format becomes its own list entry
                        // paired with the parent format, e.g. a format with three profiles gives
                        // three entries.
                        foreach (Profile profile in format.Format)
                        {
                            profile.IgnoreDefaultDestructorWarnings = true;
                            availableFormats.Add(new MediaFormat(format.Format, profile));
                        }
                    }
                }
            }
            else if (item.Category == Category.msb_Gaming)
            {
                // For gaming, the profiles of every gaming format are flattened into one list, one
                // entry per profile.
                ObservableCollection<MediaFormat> gamingFormats = m_profileFactory.GetFormatList(item.Category);
                availableFormats = new ObservableCollection<MediaFormat>();

                foreach (MediaFormat gamingFormat in gamingFormats)
                {
                    foreach (Profile profile in gamingFormat.Format)
                    {
                        profile.IgnoreDefaultDestructorWarnings = true;
                        availableFormats.Add(new MediaFormat(gamingFormat.Format, profile));
                    }
                }
            }
            else
            {
                // Other categories use the factory's list as returned, which may be null; the
                // check below handles that case.
                availableFormats = m_profileFactory.GetFormatList(item.Category);
            }

            if (availableFormats != null)
            {
                FormatListView.ItemsSource = availableFormats;
                FormatListView.SelectedItem = null;

                // Only these categories are matched against the selected profile's translated
                // text, before the format-level match below is tried.
                if (item.Category == Category.msb_None || item.Category == Category.msb_Devices || item.Category == Category.msb_Gaming)
                {
                    // we might have a profile, try to select it
                    FormatProfile formatProfileInfo = AppInfo.Instance.MsbObject.Profile;
                    if (formatProfileInfo != null)
                    {
                        foreach (MediaFormat profile in availableFormats)
                        {
                            if (object.Equals(profile.TranslatedText, formatProfileInfo.TranslatedText))
                            {
                                FormatListView.SelectedItem = profile;
                                break;
                            }
                        }
                    }
                }

                // Second attempt: match the app's current format by its translated text.
                if (FormatListView.SelectedItem == null)
                {
                    // we might have only a format, try to select a linked format
                    MovieStudio.Interop.Profile.MediaFormat oFormat = AppInfo.Instance.MsbObject.Format;
                    if (oFormat != null)
                    {
                        foreach (MediaFormat format in availableFormats)
                        {
                            if (object.Equals(oFormat.TranslatedText, format.TranslatedText)) 
                            {
                                FormatListView.SelectedItem = format;
                                break;
                            }
                        }
                    }
                }

                // Last fallback is the first entry; an empty list leaves the selection null.
                if (FormatListView.SelectedItem == null) // select element 0
                {
                    if (availableFormats.Count > 0)
                    {
                        FormatListView.SelectedItem = availableFormats[0];
                    }
                }

            } else
            {
                // we leave the selected item null, we have no formats available in this category, but it seems to be valid to have no formats in some categories
            }

            // Writes the resulting selection to the app-wide state; when nothing is selected,
            // UpdateGlobalSelection leaves the stored format and profile unchanged. The flag is
            // then cleared.
            UpdateGlobalSelection();
            m_bInUpdate = false;
        }

        /// <summary>
        /// Creates the portal by name, sets its OAuth scope, client id, client secret and redirect
        /// URL from GlobalDefines, and returns the result of Login with a zero window handle.
        /// Throws if the name does not yield a Youtube instance.
        /// </summary>
        private bool LoginYoutube()
        {
            Youtube portal = PortalManager.CreatePortalByName("youtube") as Youtube;

            if (portal == null)
            {
                throw new Exception("unknown portal string: youtube");
            }

            portal.SetParam(Portal.Types.Param.OAUTH_USER_SCOPE, GlobalDefines.YOUTUBE_OAUTH_SCOPE);
            portal.SetParam(Portal.Types.Param.OAUTH_CLIENT_ID, GlobalDefines.YOUTUBE_CLIENT_ID);
            portal.SetParam(Portal.Types.Param.OAUTH_CLIENT_SECRET, GlobalDefines.YOUTUBE_CLIENT_SECRET);
            portal.SetParam(Portal.Types.Param.OREDIRECT_URL, GlobalDefines.YOUTUBE_CALLBACK_URI);

            return portal.Login(IntPtr.Zero);
        }

        /// <summary>
        /// Same sequence as LoginYoutube, using the Dailymotion portal and its GlobalDefines
        /// values.
        /// </summary>
        private bool LoginDailymotion()
        {
            Dailymotion portal = PortalManager.CreatePortalByName("dailymotion") as Dailymotion;

            if (portal == null)
            {
                throw new Exception("unknown portal string: dailymotion");
            }

            portal.SetParam(Portal.Types.Param.OAUTH_USER_SCOPE, GlobalDefines.DAILYMOTION_OAUTH_SCOPE);
            portal.SetParam(Portal.Types.Param.OAUTH_CLIENT_ID, GlobalDefines.DAILYMOTION_CLIENT_ID);
            portal.SetParam(Portal.Types.Param.OAUTH_CLIENT_SECRET, GlobalDefines.DAILYMOTION_CLIENT_SECRET);
            portal.SetParam(Portal.Types.Param.OREDIRECT_URL, GlobalDefines.DAILYMOTION_CALLBACK_URI);

            return portal.Login(IntPtr.Zero);
        }

        /// <summary>
        /// Category changes made by code are ignored; a user change rebuilds the format list.
        /// </summary>
        private void profileTypeListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (m_bInUpdate)
            {
                return;
            }

            UpdateFormatList();
        }

        private void FormatListView_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (m_bInUpdate)
            {
                return;
            }

            // Stores the user's pick in the app-wide state before notifying the owner;
            // FormatSelectionWindow closes itself through this callback.
            UpdateGlobalSelection();

            if (OnFormatSelected != null)
            {
                OnFormatSelected();
            }
        }

        /// <summary>
        /// Copies the selected entry to AppInfo: the format always, and the profile as a new
        /// FormatProfile carrying its index within the format. An entry with no profile clears the
        /// stored profile.
        /// </summary>
        private void UpdateGlobalSelection()
        {
            MediaFormat format = (MediaFormat) FormatListView.SelectedItem;

            if (format != null)
            {
                AppInfo.Instance.MsbObject.Format = format.Format;

                if (format.Profile != null)
                {
                    //search index for profile id
                    int index = -1;

                    // Recovers the profile's index by comparing TextId, e.g. a match on the third
                    // profile gives index 2. Each fetched profile is disposed, and if none matches
                    // the index stays -1 and is stored as it is.
                    for (int i = 0; i < format.Format.ProfileCount; i++)
                    {
                        using (Profile profile = format.Format.GetProfile(i))
                        {
                            if (profile.TextId == format.Profile.TextId)
                            {
                                index = i;
                                break;
                            }
                        }
                    }

                    AppInfo.Instance.MsbObject.Profile = new FormatProfile(
                        format.Profile.Text, format.Profile.TranslatedText, format.Profile.IconName, index, 1.0,
                        format.Profile.ProfileType, true);
                }
                else
                {
                    AppInfo.Instance.MsbObject.Profile = null;
                }
            }
        }

        private void FormatListView_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            Image image = e.OriginalSource as Image;
            if (image != null && image.Width < 30) // 30 is hard coded in the xaml package
            {
                // allow the user to click on the profile decription in the viewer
                // to initialize a new realtime conversion
                return;
            }

            // Clearing the selection under the guard makes the click that follows select the entry
            // again with the guard off. Clicking the already selected entry therefore still raises
            // SelectionChanged, which saves the selection and calls OnFormatSelected.
            m_bInUpdate = true;
            FormatListView.SelectedItem = null;
            m_bInUpdate = false;
        }

        /// <summary>
        /// The star's own toggle is empty, so its click flips the entry's favourite here; the
        /// star follows through its binding.
        /// </summary>
        private void FavoriteButton_Click(object sender, RoutedEventArgs e)
        {
            // The button's DataContext is the list entry it belongs to.
            MediaFormat format = (MediaFormat)((FrameworkElement)sender).DataContext;
            format.Favorite = !format.Favorite;
        }
    }
}
