using System.IO;
using System.Linq;
using VideoConverter.Classes;
using Xunit;
using static VideoConverter.Enumerations.Categories;

namespace VideoConverter.Tests
{
    [Collection("AppInfo")]
    public class FormatTests
    {
        // Job: the format page lists the formats of a category, read from the shipped profile folder at start.
        [Fact]
        public void FormatList_OfCategory_HoldsTheShippedFormatsOfItsSubtype()
        {
            // an empty user profile folder: the shipped one is read
            TestData.WithLocalAppData(TestData.NewFolder(), () =>
            {
                AppInfo.Instance.ProfileManager = new FormatManager();

                var formats = new FormatFactory().GetFormatList(Category.msb_Devices);

                Assert.Equal(new[] { "mediaplayer", "smartphone" }, formats.Select(f => f.Format.TextId));
            });
        }

        [Fact]
        public void FormatManager_DropsFormatsOfOtherSubtypes()
        {
            string data = TestData.NewFolder();
            string profiles = Path.Combine(data, "Pelmerel", "Pelmerel Video Converter", "Profiles");
            Directory.CreateDirectory(profiles);
            File.WriteAllText(Path.Combine(profiles, "a.xml"),
                "<format textId=\"gif\" text=\"GIF\" subtype=\"SUBTYPE_MEDIA_FORMAT_GIF\" icon=\"g.png\" extension=\".gif\" />");
            File.WriteAllText(Path.Combine(profiles, "b.xml"),
                "<format textId=\"avi\" text=\"AVI\" subtype=\"SUBTYPE_MEDIA_FORMAT_CONVERT\" icon=\"a.png\" extension=\".avi\" />");
            // the user profile folder (local application data; XDG_DATA_HOME on Linux) wins once it holds profiles
            TestData.WithLocalAppData(data, () =>
            {
                var manager = new FormatManager();

                var all = manager.GetConvertFormats().Concat(manager.GetAudioFormats()).Concat(manager.GetDevicesFormats())
                    .Concat(manager.GetUploadFormats()).Concat(manager.GetGamingFormats()).Concat(manager.GetDvdBluRayFormats());
                Assert.Equal(new[] { "avi" }, all.Select(f => f.Format.TextId));
            });
        }
    }
}
