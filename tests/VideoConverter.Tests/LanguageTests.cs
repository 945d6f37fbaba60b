/*
 * Registers the shipped Languages folder under "VideoConverterCS", switches AshLangManager's
 * current language and checks that a profile's QualityLabel follows the switch to German and back.
 */
using System.IO;
using Ash_Lang2;
using LangID2.Interop;
using MovieStudio.Interop.Profile;
using Peru;
using VideoConverter.Classes;
using Xunit;

namespace VideoConverter.Tests
{
    [Collection("AppInfo")]
    public class LanguageTests
    {
        // Job: the chosen language's file (shipped Languages folder) gives the program's texts; en-us the defaults.
        [Fact]
        public void ProgramTexts_FollowTheCurrentLanguage()
        {
            var profile = new FormatProfile("p", "p", "p.png", 0, 1, Profile.ProfileTypeEnum.PROFILE_TYPE_VIDEO);
            AshLangManager.AddEx(Pathes.NativePathToUri(Path.Combine(TestData.BaseFolder, "Languages")).ToString(), "VideoConverterCS");
            try
            {
                AshLangManager.CurrentLanguage = new LanguageID("de-de");
                Assert.Equal("Qualität", profile.QualityLabel);

                AshLangManager.CurrentLanguage = new LanguageID("en-us");
                Assert.Equal("Quality", profile.QualityLabel);
            }
            finally
            {
                // Restores en-us even when an assert fails, so later tests in the AppInfo
                // collection read English texts.
                AshLangManager.CurrentLanguage = new LanguageID("en-us");
            }
        }
    }
}
