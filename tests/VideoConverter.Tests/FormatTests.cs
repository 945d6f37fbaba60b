using System;
using System.IO;
using System.Linq;
using VideoConverter.Classes;
using Xunit;
using static VideoConverter.Enumerations.Categories;
using SubType = MovieStudio.Interop.Profile.MediaFormat.MediaFormatSubTypeEnum;

namespace VideoConverter.Tests
{
    [Collection("AppInfo")]
    public class FormatTests
    {
        // Job: the format page lists the formats of a category, read from the shipped profile folder at start.
        [Theory]
        [InlineData(Category.msb_Convert, SubType.SUBTYPE_MEDIA_FORMAT_CONVERT, 2)]
        [InlineData(Category.msb_AudioConvert, SubType.SUBTYPE_MEDIA_FORMAT_AUDIO_CONVERT, 2)]
        [InlineData(Category.msb_Devices, SubType.SUBTYPE_MEDIA_FORMAT_DEVICE, 2)]
        [InlineData(Category.msb_Upload, SubType.SUBTYPE_MEDIA_FORMAT_ONLINE_UPLOAD, 2)]
        [InlineData(Category.msb_Gaming, SubType.SUBTYPE_MEDIA_FORMAT_GAMING, 1)]
        [InlineData(Category.msb_DVD_BluRay, SubType.SUBTYPE_MEDIA_FORMAT_DVD, 0)]
        public void FormatList_OfCategory_HoldsTheShippedFormatsOfItsSubtype(Category category, SubType subType, int count)
        {
            AppInfo.Instance.ProfileManager = new FormatManager();

            var formats = new FormatFactory().GetFormatList(category);

            Assert.Equal(count, formats.Count);
            Assert.All(formats, f => Assert.Equal(subType, f.Format.MediaFormatSubType));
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
            string saved = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", data);
            try
            {
                var manager = new FormatManager();

                var all = manager.GetConvertFormats().Concat(manager.GetAudioFormats()).Concat(manager.GetDevicesFormats())
                    .Concat(manager.GetUploadFormats()).Concat(manager.GetGamingFormats()).Concat(manager.GetDvdBluRayFormats());
                Assert.Equal(new[] { "avi" }, all.Select(f => f.Format.TextId));
            }
            finally
            {
                Environment.SetEnvironmentVariable("XDG_DATA_HOME", saved);
                Directory.Delete(data, true);
            }
        }

        [Theory]
        [InlineData(SubType.SUBTYPE_MEDIA_FORMAT_NONE, Category.msb_None)]
        [InlineData(SubType.SUBTYPE_MEDIA_FORMAT_CONVERT, Category.msb_Convert)]
        [InlineData(SubType.SUBTYPE_MEDIA_FORMAT_AUDIO_CONVERT, Category.msb_AudioConvert)]
        [InlineData(SubType.SUBTYPE_MEDIA_FORMAT_DVD, Category.msb_DVD_BluRay)]
        [InlineData(SubType.SUBTYPE_MEDIA_FORMAT_BLU_RAY, Category.msb_DVD_BluRay)]
        [InlineData(SubType.SUBTYPE_MEDIA_FORMAT_DEVICE, Category.msb_Devices)]
        [InlineData(SubType.SUBTYPE_MEDIA_FORMAT_ONLINE_UPLOAD, Category.msb_Upload)]
        [InlineData(SubType.SUBTYPE_MEDIA_FORMAT_GAMING, Category.msb_Gaming)]
        public void Category_OfEngineSubtype(SubType subType, Category category)
        {
            Assert.Equal(category, GetCategoryFromMovieStudioCategory(subType));
        }

        [Fact]
        public void Category_OfGifSubtype_Throws()
        {
            Assert.Throws<ArgumentOutOfRangeException>(() => GetCategoryFromMovieStudioCategory(SubType.SUBTYPE_MEDIA_FORMAT_GIF));
        }
    }
}
