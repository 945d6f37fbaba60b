/*
 * Encodes a real clip and checks what lands on disk. ClipFixture makes a one-second clip once for
 * the whole class and deletes it at the end. Each test gets a fresh target folder and sets the
 * shared AppInfo object to an mp4 Convert object. NewProject then fills m_rows, and the test calls
 * Convert on a row and checks the written file, the progress, the abort path or the file naming.
 * The AppInfo collection keeps these tests from running alongside the other tests that set
 * AppInfo.Instance.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using MovieStudio.Interop.Profile;
using Peru;
using VideoConverter.Classes;
using VideoConverter.Interfaces;
using Xunit;
using static VideoConverter.Enumerations.Categories;

namespace VideoConverter.Tests
{
    /// <summary>
    /// A 1 s 320x240 clip with sound, made with ffmpeg.
    /// </summary>
    public class ClipFixture : IDisposable
    {
        public readonly string Folder = TestData.NewFolder();

        public ClipFixture()
        {
            // Builds a 320x240 test pattern at 25 fps and a sine tone, each one second long,
            // encoded as H.264 in yuv420p with AAC. The path is quoted so a temp folder with
            // spaces still works.
            TestData.Run("ffmpeg", "-v error -f lavfi -i testsrc=size=320x240:rate=25:duration=1 -f lavfi -i sine=duration=1 " +
                                   "-c:v libx264 -pix_fmt yuv420p -c:a aac \"" + File + "\"");
        }

        public string File
        {
            get { return Path.Combine(Folder, "clip.mp4"); }
        }

        public void Dispose()
        {
            // Runs once, after every test of the class, and removes the clip together with its
            // folder.
            Directory.Delete(Folder, true);
        }
    }

    // Shipped mp4 profiles: 854x480, 1280x720, 1920x1080, H.264/AAC.
    [Collection("AppInfo")]
    public class ConvertTests : IClassFixture<ClipFixture>, IDisposable
    {
        /// <summary>
        /// Passed to the project as the slider value; every row's profile is expected to carry it.
        /// </summary>
        private const double Quality = 0.25;

        private readonly ClipFixture m_clip;
        /// <summary>
        /// A new folder per test, because xUnit builds one class instance per test; Dispose deletes
        /// it.
        /// </summary>
        private readonly string m_target = TestData.NewFolder();
        private readonly ObservableCollection<IProgressBaseItem> m_rows = new ObservableCollection<IProgressBaseItem>();

        public ConvertTests(ClipFixture clip)
        {
            m_clip = clip;
            // Set before the project is built, since NewProject reads the format from this object.
            AppInfo.Instance.MsbObject = new VideoConverterObject { Category = Category.msb_Convert, Format = TestData.Format("mp4") };
        }

        public void Dispose()
        {
            Directory.Delete(m_target, true);
        }

        // Job: Convert builds the rows, each row encodes into the target folder (as Run calls it) and is marked converted.
        [Fact]
        public void Convert_WritesTheMovieInTheProfilesCodecAndFrame_IntoTheTargetFolder()
        {
            MovieItem movie = ClipMovie();
            var project = NewProject(false, null, movie);
            var reported = new List<double>();
            // Records the row's progress at each check and answers false so encoding goes on; the
            // last recorded value must be 1.
            project.IsProgressAbort += () => { reported.Add(m_rows[0].Progress); return false; };

            string output;
            // Single also checks that one movie without merging gives exactly one row.
            Assert.True(m_rows.Single().Convert(m_rows[0].Profile, TargetUri, out output, -1));
            m_rows[0].RunFinish();

            string file = Path.Combine(m_target, "clip.mp4");
            Assert.Equal(Pathes.NativePathToUri(file).ToString(), output);
            // ffprobe prints one csv line per stream: the video's codec, width and height, then
            // the audio codec alone. A 320x240 clip is expected to get the smallest profile,
            // 854x480.
            Assert.Equal("h264,854,480\naac\n", TestData.Run("ffprobe", "-v error -show_entries stream=codec_name,width,height -of csv=p=0 \"" + file + "\""));
            Assert.Equal(1, reported.LastOrDefault());   // the encoder's reports reach the row, up to the end
            Assert.Equal(1, m_rows[0].Progress);
            Assert.True(movie.IsConverted);
        }

        [Theory]
        [InlineData(false, null, new[] { 0, 1 })]   // one row per movie, profile picked by its own size
        [InlineData(true, null, new[] { 1 })]       // one merged row, profile picked by the largest movie
        [InlineData(false, 2, new[] { 2, 2 })]      // the given profile in every row
        public void Project_BuildsRows_AndPicksAProfileWhenNoneIsGiven(bool merge, int? profileIndex, int[] rowProfiles)
        {
            FormatProfile profile = profileIndex.HasValue
                ? new FormatProfile("p", "p", "p.png", profileIndex.Value, 1, Profile.ProfileTypeEnum.PROFILE_TYPE_VIDEO)
                : null;

            // 640x360 picks profile 0 and 1280x720 profile 1; merged, the larger picks 1.
            // Durations 10 + 20 give 30 either way.
            NewProject(merge, profile, TestData.Movie("small", 10, 640, 360), TestData.Movie("large", 20, 1280, 720));

            Assert.Equal(rowProfiles, m_rows.Select(r => r.Profile.ProfileIndex));
            Assert.All(m_rows, r => Assert.Equal(Quality, r.Profile.Quality));   // the slider's, a given profile's too
            Assert.Equal(30, m_rows.Sum(r => r.ItemDuration));
        }

        [Fact]
        public void Convert_StopsOnAbort_WithoutLeavingAFile()
        {
            MovieItem movie = ClipMovie();
            var project = NewProject(false, null, movie);
            // Answering true at the first check stops the encode, so Convert returns false.
            project.IsProgressAbort += () => true;

            string output;
            Assert.False(m_rows[0].Convert(m_rows[0].Profile, TargetUri, out output, -1));
            m_rows[0].RunFinish();

            Assert.Empty(Directory.GetFileSystemEntries(m_target));
            Assert.False(m_rows[0].HasError);   // stopped, not failed
            Assert.False(movie.IsConverted);
        }

        [Fact]
        public void Convert_OfTheSameLabelAgain_WritesANumberedFile_AndKeepsTheFirst()
        {
            NewProject(false, null, ClipMovie());
            string first = Path.Combine(m_target, "clip.mp4");
            string output;
            Assert.True(m_rows[0].Convert(m_rows[0].Profile, TargetUri, out output, -1));
            var stamp = new DateTime(2000, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            // Backdates the first file so the later check proves the second Convert never rewrote
            // it.
            File.SetLastWriteTimeUtc(first, stamp);

            Assert.True(m_rows[0].Convert(m_rows[0].Profile, TargetUri, out output, -1));

            // The taken name gets " (1)" before the extension.
            Assert.Equal(Pathes.NativePathToUri(Path.Combine(m_target, "clip (1).mp4")).ToString(), output);
            Assert.True(File.Exists(Path.Combine(m_target, "clip (1).mp4")));
            Assert.Equal(stamp, File.GetLastWriteTimeUtc(first));
        }

        private Peru.Uri TargetUri
        {
            // The folder exists, so the URI ends in '/' and a file name resolved against it lands
            // inside the folder.
            get { return Pathes.NativePathToUri(m_target); }
        }

        private MovieItem ClipMovie()
        {
            // Label, duration in seconds and frame size match the fixture's clip.
            return TestData.Movie("clip", 1, 320, 240, m_clip.File);
        }

        private ProgressVideoEncoderProject NewProject(bool merge, FormatProfile profile, params MovieItem[] movies)
        {
            return new ProgressVideoEncoderProject(new ObservableCollection<MovieItem>(movies), m_rows, AppInfo.Instance.MsbObject.Format,
                                                   profile, TargetUri, -1, merge, Quality);
        }
    }
}
