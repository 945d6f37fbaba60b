using System.Collections.ObjectModel;
using MovieStudio.Interop.Profile;
using VideoConverter.Classes;
using Xunit;
using static VideoConverter.Enumerations.Categories;

namespace VideoConverter.Tests
{
    // Shipped mp4 profiles: 854x480, 1280x720, 1920x1080; mp3 audio qualities: 96, 128, 192, 256, 320 kbit/s.
    [Collection("AppInfo")]
    public class ProfileTests
    {
        [Theory]
        [InlineData("mp4", 640, 360, 0)]      // smallest frame that holds it
        [InlineData("mp4", 1000, 400, 1)]     // too wide for 854x480
        [InlineData("mp4", 800, 600, 1)]      // too high for 854x480
        [InlineData("mp4", 1280, 720, 1)]     // exact fit
        [InlineData("mp4", 4000, 3000, 2)]    // larger than all: largest
        [InlineData("mp3", 640, 360, 0)]      // no video
        public void BestProfileIndexForResolution(string format, int width, int height, int index)
        {
            Assert.Equal(index, Utils.GetBestProfileIndexForResolution(TestData.Format(format), width, height));
        }

        [Theory]
        [InlineData(2, 1920, 1080)]           // the given profile's frame
        [InlineData(null, 854, 480)]          // else the best profile's for 640x360
        public void TargetResolution(int? profileIndex, int width, int height)
        {
            var format = TestData.Format("mp4");
            int actualWidth, actualHeight;
            Utils.GetTargetResolution(format, profileIndex.HasValue ? format.GetProfile(profileIndex.Value) : null, 640, 360,
                                      out actualWidth, out actualHeight);
            Assert.Equal((width, height), (actualWidth, actualHeight));
        }

        [Theory]
        [InlineData("mp3", 0.4, 2)]           // 1.6 of 0..4: nearest
        [InlineData("wav", 1.0, 0)]           // a single quality
        public void BestQualityIndexForAudio(string format, double quality, int index)
        {
            Assert.Equal(index, Utils.GetBestQualityIndexForAudio(TestData.Format(format).GetProfile(0).Audio, quality));
        }

        [Theory]
        [InlineData(15555, 10000, false)]     // threshold 1.5556
        [InlineData(15557, 10000, true)]
        public void Mostly169(int width, int height, bool is169)
        {
            Assert.Equal(is169, Utils.IsMostly169(width, height));
        }

        // Job: the estimate follows the quality; (video + audio kbit/s) * 100 s / 8 / 1024, rounded to whole MB.
        [Theory]
        [InlineData(0.0, 10)]                 // (700 + 128) kbit/s: 10.1 MB
        [InlineData(1.0, 33)]                 // (2500 + 192) kbit/s: 32.9 MB
        public void EstimateSize_FollowsQuality_FromLowestToHighestBitrates(double quality, long megabytes)
        {
            var profile = SetUpMp4Job();

            profile.Quality = quality;

            Assert.Equal(megabytes * 1024 * 1024, profile.EstimateSize);
        }

        private static FormatProfile SetUpMp4Job()
        {
            AppInfo.Instance.MsbObject = new VideoConverterObject
            {
                Category = Category.msb_Convert,
                Format = TestData.Format("mp4"),
                MovieItemList = new ObservableCollection<MovieItem> { TestData.Movie("a", 40, 1280, 720), TestData.Movie("b", 60, 1280, 720) }
            };
            return new FormatProfile("480p SD", "480p SD", "profile_sd.png", 0, 0.5, Profile.ProfileTypeEnum.PROFILE_TYPE_VIDEO);
        }
    }
}
