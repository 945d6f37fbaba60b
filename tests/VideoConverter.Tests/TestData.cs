using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using MovieStudio.Interop.Profile;
using Peru;
using VideoConverter.Classes;
using Xunit;
using EngineFormat = MovieStudio.Interop.Profile.MediaFormat;

namespace VideoConverter.Tests
{
    // AppInfo, the language, the engine and XDG_DATA_HOME are process-wide: these tests run one at a time.
    [CollectionDefinition("AppInfo")]
    public class AppInfoCollection
    {
    }

    internal static class TestData
    {
        public static string BaseFolder
        {
            get { return AppDomain.CurrentDomain.BaseDirectory; }
        }

        /// <summary>
        /// A format of the shipped Profiles folder.
        /// </summary>
        public static EngineFormat Format(string textId)
        {
            var formats = new MediaFormats(Pathes.NativePathToUri(Path.Combine(BaseFolder, "Profiles") + "/"));
            return Enumerable.Range(0, formats.FormatCount).Select(formats.GetFormat).Single(f => f.TextId == textId);
        }

        /// <summary>
        /// A movie as MovieItem.Load leaves it; the square-pixel size has a private setter.
        /// </summary>
        public static MovieItem Movie(string label, double seconds, int width, int height, string file = null)
        {
            var movie = new MovieItem { Label = label, Duration = seconds, SourceUri = file != null ? new Peru.Uri(file) : null };
            typeof(MovieItem).GetProperty("SquarePixelWidth").SetValue(movie, width);
            typeof(MovieItem).GetProperty("SquarePixelHeight").SetValue(movie, height);
            return movie;
        }

        public static string NewFolder()
        {
            string folder = Path.Combine(Path.GetTempPath(), "vctest_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        /// <summary>
        /// Runs action with the local application data (XDG_DATA_HOME on Linux) in folder, then deletes folder.
        /// </summary>
        public static void WithLocalAppData(string folder, Action action)
        {
            string saved = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", folder);
            try
            {
                action();
            }
            finally
            {
                Environment.SetEnvironmentVariable("XDG_DATA_HOME", saved);
                Directory.Delete(folder, true);
            }
        }

        public static string Run(string program, string arguments)
        {
            var info = new ProcessStartInfo(program, arguments) { RedirectStandardOutput = true, RedirectStandardError = true };
            using (Process process = Process.Start(info))
            {
                string output = process.StandardOutput.ReadToEnd();
                process.StandardError.ReadToEnd();
                process.WaitForExit();
                Assert.True(process.ExitCode == 0, program + " " + arguments);
                return output;
            }
        }
    }
}
