// Stand-in for the maker's video engine (MovieStudio): not rebuilt; media work is handed to ffmpeg and ffprobe
// (found on PATH), the preview is a plain child window that keeps the player state.

using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Xml;
using System.Xml.Linq;
using Common.Logging.Classes;
using Common.Logging.Interfaces;
using Microsoft.Win32;

namespace MovieStudio.Interop
{
    public enum Filetypes
    {
        FILETYPE_MOVIE,
        FILETYPE_IMAGE
    }

    public enum MovieStudioNvEncSupport
    {
        FALSE,
        TRUE
    }

    /// <summary>
    /// File extensions (".ext") of one file type.
    /// </summary>
    public class FileExtensionList : IEnumerable<string>, IDisposable
    {
        private readonly List<string> m_extensions;

        internal FileExtensionList(IEnumerable<string> extensions)
        {
            m_extensions = new List<string>(extensions);
        }

        public IEnumerator<string> GetEnumerator()
        {
            return m_extensions.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        public void Dispose()
        {
        }
    }

    /// <summary>
    /// The engine singleton: settings, folders and checks the program asks for.
    /// </summary>
    public class Moviestudio
    {
        #region Members

        private const uint ES_CONTINUOUS = 0x80000000;
        private const uint ES_SYSTEM_REQUIRED = 0x00000001;
        private const uint ES_DISPLAY_REQUIRED = 0x00000002;

        // formats ffmpeg reads with a duration (raw .m2v has none); only files with a video stream load as movies
        private static readonly string[] s_movieExtensions =
        {
            ".mp4", ".m4v", ".mov", ".avi", ".mkv", ".webm", ".wmv", ".asf", ".flv", ".mpg", ".mpeg",
            ".vob", ".ts", ".mts", ".m2ts", ".3gp", ".3g2", ".ogv", ".dv", ".mxf", ".gif"
        };
        private static readonly string[] s_imageExtensions =
        {
            ".jpg", ".jpeg", ".png", ".bmp", ".gif", ".tif", ".tiff", ".webp"
        };

        private static readonly Moviestudio s_instance = new Moviestudio();

        // The program reads the language before InitGUI names its key, so the engine keeps its
        // values under a key known from the start.
        private readonly string m_sRegistryKey = "Software\\" + (System.Reflection.Assembly.GetEntryAssembly() ?? typeof(Moviestudio).Assembly).GetName().Name;
        private ILog m_log;

        #endregion Members

        private Moviestudio()
        {
        }

        public static Moviestudio Instance
        {
            get { return s_instance; }
        }

        #region Properties

        public bool IsBoxedEncoder { get; set; }

        public Peru.Uri TempBaseURI { get; set; }

        public Peru.Uri AutosaveURI
        {
            get
            {
                Peru.Uri folder = TempBaseURI ?? Peru.Pathes.NativePathToUri(Path.GetTempPath());
                return new Peru.Uri(folder, new Peru.Uri("autosave.msp"));
            }
        }

        public Peru.Uri PreviewSkinUri
        {
            get { return new Peru.Uri(ApplicationFolder, new Peru.Uri("skins/preview/")); }
        }

        public Peru.Uri EffectBaseURI
        {
            get { return new Peru.Uri(ApplicationFolder, new Peru.Uri("effects/")); }
        }

        /// <summary>
        /// No hardware encoder is used: encoding runs in ffmpeg's software encoders.
        /// </summary>
        public MovieStudioNvEncSupport NvEncSupport
        {
            get { return MovieStudioNvEncSupport.FALSE; }
        }

        public MovieStudioNvEncSupport IntelEncSupport
        {
            get { return MovieStudioNvEncSupport.FALSE; }
        }

        private static Peru.Uri ApplicationFolder
        {
            get { return Peru.Pathes.NativePathToUri(AppDomain.CurrentDomain.BaseDirectory); }
        }

        #endregion Properties

        #region Startup

        /// <summary>
        /// 0 is success; the stand-in has nothing to prepare.
        /// </summary>
        public int OnBeforeStartup(int error, string folder)
        {
            return 0;
        }

        /// <summary>
        /// The pointer is a GCHandle of the program's LogfileManager; engine lines go to its log.
        /// </summary>
        public void OnAddProxyLogManager(IntPtr logManager)
        {
            var manager = GCHandle.FromIntPtr(logManager).Target as LogfileManager;
            m_log = manager != null ? manager.GetCurrentClassLogger() : null;
        }

        public bool Init()
        {
            Log("engine initialised, temp folder " + TempBaseURI);
            return true;
        }

        public void Deinit()
        {
            StopBlockScreensaver();
        }

        /// <summary>
        /// The stand-in has no screens of its own to set up.
        /// </summary>
        public void InitGUI(string appName, string productNumber, string updateVersion, bool bBoxed, string registryKey, string languageId)
        {
        }

        public void SetCurrentLanguage(string languageId)
        {
        }

        /// <summary>
        /// Devices are not checked: the renderer and sound output are not rebuilt.
        /// </summary>
        public bool Check3DDevice()
        {
            return true;
        }

        public bool CheckAudioDevice()
        {
            return true;
        }

        public bool OnWindowShown(Window window)
        {
            return true;
        }

        #endregion Startup

        #region Settings

        /// <summary>
        /// Reads HKEY_CURRENT_USER\Software\&lt;program&gt;; a missing value or an unreadable
        /// registry gives the default.
        /// </summary>
        public string LoadString(string name, string defaultValue)
        {
            // Registry.CurrentUser is null where there is no registry (not Windows)
            if (Registry.CurrentUser == null)
            {
                return defaultValue;
            }
            try
            {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(m_sRegistryKey))
                {
                    string value = key != null ? key.GetValue(name) as string : null;
                    return value ?? defaultValue;
                }
            }
            catch (Exception ex) when (ex is SecurityException || ex is UnauthorizedAccessException ||
                                       ex is IOException || ex is PlatformNotSupportedException)
            {
                return defaultValue;
            }
        }

        /// <summary>
        /// A value that can't be written is dropped.
        /// </summary>
        public void StoreString(string name, string value)
        {
            if (Registry.CurrentUser == null)
            {
                return;
            }
            try
            {
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(m_sRegistryKey))
                {
                    if (key != null)
                    {
                        key.SetValue(name, value ?? "");
                    }
                }
            }
            catch (Exception ex) when (ex is SecurityException || ex is UnauthorizedAccessException ||
                                       ex is IOException || ex is PlatformNotSupportedException)
            {
                Log("can't store " + name + ": " + ex.Message);
            }
        }

        #endregion Settings

        #region Files

        public FileExtensionList GetFileExtensions(Filetypes type)
        {
            return new FileExtensionList(type == Filetypes.FILETYPE_IMAGE ? s_imageExtensions : s_movieExtensions);
        }

        /// <summary>
        /// Writes and deletes a probe file in the folder.
        /// </summary>
        public bool WriteInDirectoryAllowed(Peru.Uri folder)
        {
            string probe = Path.Combine(Peru.Pathes.UriToNativePath(folder.FolderURI), "~write_probe_" + Guid.NewGuid().ToString("N") + ".tmp");
            try
            {
                File.WriteAllBytes(probe, new byte[] { 0 });
                File.Delete(probe);
                return true;
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is SecurityException)
            {
                return false;
            }
        }

        #endregion Files

        #region Screensaver

        [DllImport("kernel32.dll")]
        private static extern uint SetThreadExecutionState(uint flags);

        /// <summary>
        /// Keeps Windows and the display awake while the calling (UI) thread converts.
        /// </summary>
        public void StartBlockScreensaver()
        {
            SetThreadExecutionState(ES_CONTINUOUS | ES_SYSTEM_REQUIRED | ES_DISPLAY_REQUIRED);
        }

        public void StopBlockScreensaver()
        {
            SetThreadExecutionState(ES_CONTINUOUS);
        }

        #endregion Screensaver

        internal void Log(string text)
        {
            if (m_log != null)
            {
                m_log.Info(text);
            }
        }
    }

    /// <summary>
    /// ffmpeg / ffprobe runs shared by the engine parts.
    /// </summary>
    internal static class MediaTools
    {
        internal const string FFmpeg = "ffmpeg";
        internal const string FFprobe = "ffprobe";

        internal static Process Start(string exe, string arguments)
        {
            var info = new ProcessStartInfo(exe, arguments)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            return Process.Start(info);
        }

        /// <summary>
        /// Runs the tool to its end; stdout as bytes, stderr collected. Null when it can't be started.
        /// </summary>
        internal static byte[] Run(string exe, string arguments, out int exitCode, out string errors)
        {
            var errorText = new StringBuilder();
            exitCode = -1;
            errors = "";
            Process process;
            try
            {
                process = Start(exe, arguments);
            }
            catch (Win32Exception ex)
            {
                errors = exe + ": " + ex.Message;
                return null;
            }
            using (process)
            {
                process.ErrorDataReceived += (s, e) => { if (e.Data != null) lock (errorText) errorText.AppendLine(e.Data); };
                process.BeginErrorReadLine();
                var output = new MemoryStream();
                process.StandardOutput.BaseStream.CopyTo(output);
                process.WaitForExit();
                exitCode = process.ExitCode;
                lock (errorText)
                {
                    errors = errorText.ToString();
                }
                return output.ToArray();
            }
        }

        /// <summary>
        /// ffprobe's streams and format of a file, or null when ffprobe can't read it.
        /// </summary>
        internal static ProbeResult Probe(string path)
        {
            int exitCode;
            string errors;
            byte[] output = Run(FFprobe, "-v error -show_format -show_streams -of flat " + Quote(path), out exitCode, out errors);
            if (output == null || exitCode != 0)
            {
                return null;
            }
            return new ProbeResult(Encoding.UTF8.GetString(output));
        }

        /// <summary>
        /// One argument quoted for the command line (Windows C runtime rules, which .NET also
        /// applies on other systems).
        /// </summary>
        internal static string Quote(string argument)
        {
            if (argument.Length > 0 && argument.IndexOfAny(new[] { ' ', '\t', '"' }) < 0)
            {
                return argument;
            }
            var sb = new StringBuilder("\"");
            int nBackslashes = 0;
            foreach (char c in argument)
            {
                if (c == '\\')
                {
                    nBackslashes++;
                    continue;
                }
                sb.Append('\\', c == '"' ? nBackslashes * 2 + 1 : nBackslashes);
                sb.Append(c);
                nBackslashes = 0;
            }
            sb.Append('\\', nBackslashes * 2);
            sb.Append('"');
            return sb.ToString();
        }

        internal static string Number(double value)
        {
            return value.ToString("0.######", CultureInfo.InvariantCulture);
        }

        internal static bool TryParseRatio(string text, char separator, out int num, out int den)
        {
            num = 0;
            den = 0;
            if (string.IsNullOrEmpty(text))
            {
                return false;
            }
            string[] parts = text.Split(separator);
            return parts.Length == 2 &&
                   int.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out num) &&
                   int.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out den) &&
                   num > 0 && den > 0;
        }
    }

    /// <summary>
    /// ffprobe's flat output ("streams.stream.0.codec_name=...", "format.duration=...").
    /// </summary>
    internal class ProbeResult
    {
        private readonly Dictionary<string, string> m_values = new Dictionary<string, string>();

        internal ProbeResult(string flatOutput)
        {
            foreach (string line in flatOutput.Split('\n'))
            {
                int index = line.IndexOf('=');
                if (index <= 0)
                {
                    continue;
                }
                string value = line.Substring(index + 1).TrimEnd('\r');
                if (value.Length >= 2 && value[0] == '"' && value[value.Length - 1] == '"')
                {
                    value = value.Substring(1, value.Length - 2).Replace("\\\"", "\"").Replace("\\\\", "\\");
                }
                m_values[line.Substring(0, index)] = value;
            }
        }

        internal string Stream(int index, string key)
        {
            string value;
            return m_values.TryGetValue("streams.stream." + index + "." + key, out value) ? value : null;
        }

        internal double StreamNumber(int index, string key)
        {
            double value;
            return double.TryParse(Stream(index, key), NumberStyles.Float, CultureInfo.InvariantCulture, out value) ? value : 0;
        }

        /// <summary>
        /// ffprobe stream indexes of one codec type ("video", "audio"); cover pictures are no video.
        /// </summary>
        internal List<int> StreamsOfType(string codecType)
        {
            var result = new List<int>();
            for (int i = 0; Stream(i, "index") != null; i++)
            {
                if (Stream(i, "codec_type") == codecType && Stream(i, "disposition.attached_pic") != "1")
                {
                    result.Add(i);
                }
            }
            return result;
        }

        /// <summary>
        /// Seconds: the container's duration, else the longest stream's, else 0.
        /// </summary>
        internal double Duration
        {
            get
            {
                double value;
                string format;
                if (m_values.TryGetValue("format.duration", out format) &&
                    double.TryParse(format, NumberStyles.Float, CultureInfo.InvariantCulture, out value))
                {
                    return value;
                }
                double longest = 0;
                for (int i = 0; Stream(i, "index") != null; i++)
                {
                    longest = Math.Max(longest, StreamNumber(i, "duration"));
                }
                return longest;
            }
        }
    }

    /// <summary>
    /// Writes one file from the engine items with a format's profile by running ffmpeg.
    /// </summary>
    public static class VideoEncoder
    {
        /// progress 0..1; return true to stop.
        public delegate bool ProgressHandler(double progress);

        #region Members

        private const int SampleRate = 48000;

        // picture sizes H.263 allows
        private static readonly int[,] s_h263Sizes = { { 128, 96 }, { 176, 144 }, { 352, 288 }, { 704, 576 }, { 1408, 1152 } };

        // frame rates MPEG-2 allows
        private static readonly int[,] s_mpeg2Rates = { { 24000, 1001 }, { 24, 1 }, { 25, 1 }, { 30000, 1001 }, { 30, 1 }, { 50, 1 }, { 60000, 1001 }, { 60, 1 } };
        private static readonly int[,] s_h263Rates = { { 25, 1 }, { 30000, 1001 } };

        #endregion Members

        /// Runs ffmpeg; true when the file was written. On stop/failure the partial file is deleted.
        public static bool Encode(MovieStudio.Interop.ItemData.VideoItemData[] items,
                                  MovieStudio.Interop.Profile.MediaFormat format, int profileIndex,
                                  double videoQuality, int audioQualityIndex, Peru.Uri targetFile,
                                  ProgressHandler progress)
        {
            string target = Peru.Pathes.UriToNativePath(targetFile);
            Profile.Profile profile = format.GetProfile(profileIndex);
            // -n would refuse anyway; returning here keeps the existing file out of the cleanup
            if (profile == null || items.Length == 0 || File.Exists(target))
            {
                return false;
            }

            var sources = new List<ProbeResult>();
            double totalDuration = 0;
            foreach (var item in items)
            {
                ProbeResult probe = MediaTools.Probe(Peru.Pathes.UriToNativePath(item.Source));
                if (probe == null)
                {
                    Moviestudio.Instance.Log("encoder: can't read " + item.Source);
                    return false;
                }
                sources.Add(probe);
                totalDuration += item.Duration > 0 ? item.Duration : probe.Duration;
            }

            string arguments = BuildArguments(items, sources, profile, videoQuality, audioQualityIndex, target);
            Moviestudio.Instance.Log("encoder: ffmpeg " + arguments);
            return RunEncoder(arguments, target, totalDuration, progress);
        }

        #region Command line

        private static string BuildArguments(MovieStudio.Interop.ItemData.VideoItemData[] items, List<ProbeResult> sources,
                                             Profile.Profile profile, double videoQuality, int audioQualityIndex, string target)
        {
            Profile.Video video = profile.Video;
            Profile.Audio audio = profile.Audio;

            var args = new StringBuilder("-hide_banner -nostdin -v error -n");
            foreach (var item in items)
            {
                args.Append(" -i ").Append(MediaTools.Quote(Peru.Pathes.UriToNativePath(item.Source)));
            }

            int width = 0, height = 0, rateNum = 25, rateDen = 1;
            if (video != null)
            {
                GetFrameSize(video, out width, out height);
                GetFrameRate(video, sources[0], out rateNum, out rateDen);
            }

            var graph = new StringBuilder();
            var concatInputs = new StringBuilder();
            for (int i = 0; i < items.Length; i++)
            {
                if (video != null)
                {
                    List<int> videoStreams = sources[i].StreamsOfType("video");
                    string input = videoStreams.Count > 0
                        ? "[" + i + ":" + videoStreams[0] + "]"
                        : "color=c=black:s=" + width + "x" + height + ":d=" + MediaTools.Number(SourceDuration(items[i], sources[i])) + ",";
                    graph.Append(input).Append(VideoFilters(items[i], width, height, rateNum, rateDen)).Append("[v" + i + "];");
                    concatInputs.Append("[v" + i + "]");
                }
                if (audio != null)
                {
                    List<int> audioStreams = sources[i].StreamsOfType("audio");
                    // concat needs an audio part from every item: a source without one gives silence
                    string input = audioStreams.Count > 0
                        ? "[" + i + ":" + audioStreams[0] + "]"
                        : "anullsrc=r=" + SampleRate + ":cl=stereo,atrim=duration=" + MediaTools.Number(SourceDuration(items[i], sources[i])) + ",";
                    graph.Append(input).Append("aformat=sample_rates=" + SampleRate + ":channel_layouts=stereo[a" + i + "];");
                    concatInputs.Append("[a" + i + "]");
                }
            }
            graph.Append(concatInputs).Append("concat=n=" + items.Length + ":v=" + (video != null ? 1 : 0) + ":a=" + (audio != null ? 1 : 0));
            graph.Append(video != null ? "[outv]" : "").Append(audio != null ? "[outa]" : "");
            args.Append(" -filter_complex ").Append(MediaTools.Quote(graph.ToString()));

            if (video != null)
            {
                double kbits = video.MinBitrate + (video.MaxBitrate - video.MinBitrate) * Math.Max(0, Math.Min(1, videoQuality));
                args.Append(" -map [outv] -c:v ").Append(VideoCodec(video.VideoType));
                args.Append(" -b:v ").Append((int)Math.Round(kbits)).Append("k -pix_fmt yuv420p");
                args.Append(VideoCodecOptions(video.VideoType));
            }
            if (audio != null)
            {
                args.Append(" -map [outa] -c:a ").Append(AudioCodec(audio.AudioType));
                if (audio.AudioType != Profile.Audio.AudioTypeEnum.msmPcm && audio.AudioQualityCount > 0)
                {
                    int index = audioQualityIndex >= 0
                        ? audioQualityIndex
                        : (int)Math.Round(Math.Max(0, Math.Min(1, videoQuality)) * (audio.AudioQualityCount - 1));
                    index = Math.Max(0, Math.Min(audio.AudioQualityCount - 1, index));
                    args.Append(" -b:a ").Append(audio.GetAudioQuality(index).Bitrate).Append("k");
                }
                args.Append(" -ac ").Append(audio.Channels).Append(" -ar ").Append(SampleRate);
            }
            args.Append(" -progress pipe:1 -nostats ").Append(MediaTools.Quote(target));
            return args.ToString();
        }

        private static double SourceDuration(MovieStudio.Interop.ItemData.VideoItemData item, ProbeResult source)
        {
            return item.Duration > 0 ? item.Duration : source.Duration;
        }

        /// <summary>
        /// Square pixels, colour, mirror, rotation (positive radians turn counter-clockwise, as the
        /// preview shows it), then fit into the profile's frame with black bars.
        /// </summary>
        private static string VideoFilters(MovieStudio.Interop.ItemData.VideoItemData item, int width, int height, int rateNum, int rateDen)
        {
            var filters = new List<string> { "scale=trunc(iw*sar/2)*2:ih", "setsar=1" };
            foreach (var effect in item.Effects.OfType<MovieStudio.Interop.ItemData.VideoColorCorrectionEffect>())
            {
                // the engine's values are 0 = unchanged; eq's neutral values are 0, 1, 1, 1
                if (effect.Brightness != 0 || effect.Contrast != 0 || effect.Saturation != 0 || effect.Gamma != 0)
                {
                    filters.Add("eq=brightness=" + MediaTools.Number(effect.Brightness * 0.5) +
                                ":contrast=" + MediaTools.Number(1 + effect.Contrast) +
                                ":saturation=" + MediaTools.Number(1 + effect.Saturation) +
                                ":gamma=" + MediaTools.Number(Math.Pow(2, effect.Gamma)));
                }
                if (effect.Sharpness > 0)
                {
                    filters.Add("unsharp=5:5:" + MediaTools.Number(effect.Sharpness * 1.5));
                }
            }

            if (item.IsMirrorHorizontal)
            {
                filters.Add("hflip");
            }
            if (item.IsMirrorVertical)
            {
                filters.Add("vflip");
            }

            double angle = item.RotationAngleRadian;
            double quarterTurns = Math.Round(angle / (Math.PI / 2));
            if (Math.Abs(angle - quarterTurns * Math.PI / 2) < 0.01)
            {
                switch ((((int)quarterTurns % 4) + 4) % 4)
                {
                    case 1: filters.Add("transpose=cclock"); break;
                    case 2: filters.Add("hflip"); filters.Add("vflip"); break;
                    case 3: filters.Add("transpose=clock"); break;
                }
            }
            else
            {
                // ffmpeg's rotate turns clockwise
                string a = MediaTools.Number(-angle);
                filters.Add("rotate=a=" + a + ":ow=rotw(" + a + "):oh=roth(" + a + "):c=black");
            }

            filters.Add("scale=" + width + ":" + height + ":force_original_aspect_ratio=decrease:force_divisible_by=2");
            filters.Add("pad=" + width + ":" + height + ":(ow-iw)/2:(oh-ih)/2:black");
            filters.Add("setsar=1");
            filters.Add("fps=" + rateNum + "/" + rateDen);
            filters.Add("format=yuv420p");
            return string.Join(",", filters);
        }

        private static void GetFrameSize(Profile.Video video, out int width, out int height)
        {
            width = video.Width;
            height = video.Height;
            if (video.VideoType != Profile.Video.VideoTypeEnum.msmH263)
            {
                return;
            }
            int best = 0;
            for (int i = 1; i < s_h263Sizes.GetLength(0); i++)
            {
                if (Math.Abs(s_h263Sizes[i, 0] * s_h263Sizes[i, 1] - width * height) <
                    Math.Abs(s_h263Sizes[best, 0] * s_h263Sizes[best, 1] - width * height))
                {
                    best = i;
                }
            }
            width = s_h263Sizes[best, 0];
            height = s_h263Sizes[best, 1];
        }

        /// <summary>
        /// The first source's frame rate; MPEG-2 and H.263 take the nearest rate they allow.
        /// </summary>
        private static void GetFrameRate(Profile.Video video, ProbeResult source, out int num, out int den)
        {
            List<int> streams = source.StreamsOfType("video");
            int index = streams.Count > 0 ? streams[0] : -1;
            if (index < 0 ||
                (!MediaTools.TryParseRatio(source.Stream(index, "avg_frame_rate"), '/', out num, out den) &&
                 !MediaTools.TryParseRatio(source.Stream(index, "r_frame_rate"), '/', out num, out den)))
            {
                num = 25;
                den = 1;
            }

            int[,] allowed = video.VideoType == Profile.Video.VideoTypeEnum.msmMpeg2 ? s_mpeg2Rates
                           : video.VideoType == Profile.Video.VideoTypeEnum.msmH263 ? s_h263Rates
                           : null;
            if (allowed == null)
            {
                return;
            }
            double rate = (double)num / den;
            int best = 0;
            for (int i = 1; i < allowed.GetLength(0); i++)
            {
                if (Math.Abs((double)allowed[i, 0] / allowed[i, 1] - rate) < Math.Abs((double)allowed[best, 0] / allowed[best, 1] - rate))
                {
                    best = i;
                }
            }
            num = allowed[best, 0];
            den = allowed[best, 1];
        }

        private static string VideoCodec(Profile.Video.VideoTypeEnum type)
        {
            switch (type)
            {
                case Profile.Video.VideoTypeEnum.msmH264: return "libx264";
                case Profile.Video.VideoTypeEnum.msmH265: return "libx265";
                case Profile.Video.VideoTypeEnum.msmVP8: return "libvpx";
                case Profile.Video.VideoTypeEnum.msmVP9: return "libvpx-vp9";
                case Profile.Video.VideoTypeEnum.msmMpeg4: return "mpeg4";
                case Profile.Video.VideoTypeEnum.msmMpeg2: return "mpeg2video";
                case Profile.Video.VideoTypeEnum.msmWmv9: return "wmv2";
                case Profile.Video.VideoTypeEnum.msmH263: return "h263";
                default: return "libx264";
            }
        }

        private static string VideoCodecOptions(Profile.Video.VideoTypeEnum type)
        {
            switch (type)
            {
                case Profile.Video.VideoTypeEnum.msmH265: return " -x265-params log-level=error";
                case Profile.Video.VideoTypeEnum.msmVP8: return " -deadline good -cpu-used 4";
                case Profile.Video.VideoTypeEnum.msmVP9: return " -deadline good -cpu-used 4 -row-mt 1";
                default: return "";
            }
        }

        private static string AudioCodec(Profile.Audio.AudioTypeEnum type)
        {
            switch (type)
            {
                case Profile.Audio.AudioTypeEnum.msmMp3Audio: return "libmp3lame";
                case Profile.Audio.AudioTypeEnum.msmMpAudio: return "mp2";
                case Profile.Audio.AudioTypeEnum.msmAac: return "aac";
                case Profile.Audio.AudioTypeEnum.msmVorbis: return "libvorbis";
                case Profile.Audio.AudioTypeEnum.msmOpus: return "libopus";
                case Profile.Audio.AudioTypeEnum.msmPcm: return "pcm_s16le";
                case Profile.Audio.AudioTypeEnum.msmDolby: return "ac3";
                case Profile.Audio.AudioTypeEnum.msmWinMediaAudio:
                case Profile.Audio.AudioTypeEnum.msmWmv3Audio: return "wmav2";
                default: return "aac";
            }
        }

        #endregion Command line

        #region Run

        private static bool RunEncoder(string arguments, string target, double totalDuration, ProgressHandler progress)
        {
            var errors = new StringBuilder();
            Process process;
            try
            {
                process = MediaTools.Start(MediaTools.FFmpeg, arguments);
            }
            catch (Win32Exception ex)
            {
                Moviestudio.Instance.Log("encoder: ffmpeg can't be started: " + ex.Message);
                return false;
            }

            bool bStopped = false;
            using (process)
            {
                process.ErrorDataReceived += (s, e) => { if (e.Data != null) lock (errors) errors.AppendLine(e.Data); };
                process.BeginErrorReadLine();

                string line;
                while ((line = process.StandardOutput.ReadLine()) != null)
                {
                    double fraction;
                    if (!TryReadProgress(line, totalDuration, out fraction) || progress == null || !progress(fraction))
                    {
                        continue;
                    }
                    bStopped = true;
                    try
                    {
                        process.Kill();
                    }
                    catch (InvalidOperationException)
                    {
                        // already ended
                    }
                    break;
                }
                process.WaitForExit();

                if (!bStopped && process.ExitCode == 0 && File.Exists(target))
                {
                    return true;
                }
                lock (errors)
                {
                    Moviestudio.Instance.Log(bStopped ? "encoder: stopped" : "encoder: ffmpeg failed (" + process.ExitCode + "): " + errors);
                }
            }

            // the target did not exist before this run, so whatever is there is the partial file
            try
            {
                File.Delete(target);
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
            return false;
        }

        /// <summary>
        /// "out_time_us=" (or the older "out_time_ms=", also microseconds) against the total
        /// duration; "progress=end" is 1.
        /// </summary>
        private static bool TryReadProgress(string line, double totalDuration, out double fraction)
        {
            fraction = 0;
            if (line == "progress=end")
            {
                fraction = 1;
                return true;
            }
            string value = line.StartsWith("out_time_us=") ? line.Substring(12)
                         : line.StartsWith("out_time_ms=") ? line.Substring(12)
                         : null;
            long microseconds;
            if (value == null || totalDuration <= 0 ||
                !long.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out microseconds))
            {
                return false;
            }
            fraction = Math.Max(0, Math.Min(1, microseconds / 1e6 / totalDuration));
            return true;
        }

        #endregion Run
    }
}

namespace MovieStudio.Interop.Profile
{
    /// <summary>
    /// All formats of a profile folder: every .xml file in it holds one &lt;format&gt;.
    /// </summary>
    public class MediaFormats : IDisposable
    {
        private readonly List<MediaFormat> m_formats = new List<MediaFormat>();

        public MediaFormats(Peru.Uri profileFolder)
        {
            string folder = Peru.Pathes.UriToNativePath(profileFolder);
            if (!Directory.Exists(folder))
            {
                return;
            }
            string[] files = Directory.GetFiles(folder, "*.xml");
            Array.Sort(files, StringComparer.Ordinal);
            foreach (string file in files)
            {
                try
                {
                    m_formats.Add(new MediaFormat(XDocument.Load(file).Root));
                }
                catch (Exception ex) when (ex is XmlException || ex is FormatException || ex is IOException || ex is UnauthorizedAccessException)
                {
                    // a broken file (e.g. a failed update) leaves out only its own format
                    Moviestudio.Instance.Log("profile file skipped: " + file + ": " + ex.Message);
                }
            }
        }

        public int FormatCount
        {
            get { return m_formats.Count; }
        }

        public MediaFormat GetFormat(int index)
        {
            return m_formats[index];
        }

        public void Dispose()
        {
        }

        #region XML

        internal static string Attribute(XElement element, string name)
        {
            XAttribute attribute = element.Attribute(name);
            if (attribute == null)
            {
                throw new FormatException("<" + element.Name + "> lacks " + name);
            }
            return attribute.Value;
        }

        internal static int IntAttribute(XElement element, string name)
        {
            int value;
            if (!int.TryParse(Attribute(element, name), NumberStyles.Integer, CultureInfo.InvariantCulture, out value))
            {
                throw new FormatException("<" + element.Name + "> " + name + " is no number");
            }
            return value;
        }

        internal static T EnumAttribute<T>(XElement element, string name) where T : struct
        {
            T value;
            string text = Attribute(element, name);
            if (!Enum.TryParse(text, false, out value) || !Enum.IsDefined(typeof(T), value))
            {
                throw new FormatException("<" + element.Name + "> " + name + " '" + text + "' is unknown");
            }
            return value;
        }

        #endregion XML
    }

    public class MediaFormat : IEnumerable<Profile>
    {
        public enum MediaFormatSubTypeEnum
        {
            SUBTYPE_MEDIA_FORMAT_NONE,
            SUBTYPE_MEDIA_FORMAT_CONVERT,
            SUBTYPE_MEDIA_FORMAT_AUDIO_CONVERT,
            SUBTYPE_MEDIA_FORMAT_DVD,
            SUBTYPE_MEDIA_FORMAT_BLU_RAY,
            SUBTYPE_MEDIA_FORMAT_DEVICE,
            SUBTYPE_MEDIA_FORMAT_ONLINE_UPLOAD,
            SUBTYPE_MEDIA_FORMAT_GAMING,
            SUBTYPE_MEDIA_FORMAT_GIF
        }

        private readonly List<Profile> m_profiles = new List<Profile>();

        internal MediaFormat(XElement element)
        {
            if (element.Name != "format")
            {
                throw new FormatException("root element is not <format>");
            }
            TextId = MediaFormats.Attribute(element, "textId");
            Text = MediaFormats.Attribute(element, "text");
            MediaFormatSubType = MediaFormats.EnumAttribute<MediaFormatSubTypeEnum>(element, "subtype");
            IconName = MediaFormats.Attribute(element, "icon");
            FileExtension = MediaFormats.Attribute(element, "extension");
            foreach (XElement profile in element.Elements("profile"))
            {
                m_profiles.Add(new Profile(profile));
            }
        }

        public string TextId { get; private set; }

        public string Text { get; private set; }

        public string TranslatedText
        {
            get { return Ash_Lang2.Interop.Lang._(TextId, Text); }
        }

        public string IconName { get; private set; }

        /// <summary>
        /// The extension of written files, with its dot (".mp4").
        /// </summary>
        public string FileExtension { get; private set; }

        public MediaFormatSubTypeEnum MediaFormatSubType { get; private set; }

        public int ProfileCount
        {
            get { return m_profiles.Count; }
        }

        /// <summary>
        /// Null for an index the format does not have.
        /// </summary>
        public Profile GetProfile(int index)
        {
            return index >= 0 && index < m_profiles.Count ? m_profiles[index] : null;
        }

        // the data lives in managed memory: there is no native object to warn about
        public bool IgnoreDefaultDestructorWarnings { set { } }

        public IEnumerator<Profile> GetEnumerator()
        {
            return m_profiles.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public class Profile : IDisposable
    {
        public enum ProfileTypeEnum
        {
            PROFILE_TYPE_VIDEO,
            PROFILE_TYPE_AUDIO
        }

        internal Profile(XElement element)
        {
            TextId = MediaFormats.Attribute(element, "textId");
            Text = MediaFormats.Attribute(element, "text");
            IconName = MediaFormats.Attribute(element, "icon");
            ProfileType = MediaFormats.EnumAttribute<ProfileTypeEnum>(element, "type");
            XElement video = element.Element("video");
            XElement audio = element.Element("audio");
            Video = video != null ? new Video(video) : null;
            Audio = audio != null ? new Audio(audio) : null;
        }

        public string TextId { get; private set; }

        public string Text { get; private set; }

        public string TranslatedText
        {
            get { return Ash_Lang2.Interop.Lang._(TextId, Text); }
        }

        public string IconName { get; private set; }

        public ProfileTypeEnum ProfileType { get; private set; }

        /// <summary>
        /// Null for an audio-only profile.
        /// </summary>
        public Video Video { get; private set; }

        public Audio Audio { get; private set; }

        public bool IgnoreDefaultDestructorWarnings { set { } }

        public void Dispose()
        {
        }
    }

    public class Video : IDisposable
    {
        public enum VideoTypeEnum
        {
            msmVideoUnknown,
            msmMpeg4,
            msmMpeg2,
            msmWmv9,
            msmH263,
            msmH264,
            msmH265,
            msmVP8,
            msmVP9
        }

        internal Video(XElement element)
        {
            VideoType = MediaFormats.EnumAttribute<VideoTypeEnum>(element, "type");
            Width = MediaFormats.IntAttribute(element, "width");
            Height = MediaFormats.IntAttribute(element, "height");
            MinBitrate = MediaFormats.IntAttribute(element, "minKbps");
            MaxBitrate = MediaFormats.IntAttribute(element, "maxKbps");
        }

        public VideoTypeEnum VideoType { get; private set; }

        /// <summary>
        /// The frame written; a picture of another shape gets black bars.
        /// </summary>
        public int Width { get; private set; }

        public int Height { get; private set; }

        /// <summary>
        /// kbit/s at quality 0.
        /// </summary>
        internal int MinBitrate { get; private set; }

        /// <summary>
        /// kbit/s at quality 1.
        /// </summary>
        internal int MaxBitrate { get; private set; }

        public void Dispose()
        {
        }
    }

    public class Audio : IDisposable
    {
        public enum AudioTypeEnum
        {
            msmAudioUnknown,
            msmMpAudio,
            msmMp3Audio,
            msmDolby,
            msmWinMediaAudio,
            msmPcm,
            msmWmv3Audio,
            msmAac,
            msmVorbis,
            msmOpus
        }

        private readonly List<AudioQuality> m_qualities = new List<AudioQuality>();

        internal Audio(XElement element)
        {
            AudioType = MediaFormats.EnumAttribute<AudioTypeEnum>(element, "type");
            Channels = MediaFormats.IntAttribute(element, "channels");
            foreach (XElement quality in element.Elements("quality"))
            {
                m_qualities.Add(new AudioQuality(MediaFormats.IntAttribute(quality, "kbps")));
            }
        }

        public AudioTypeEnum AudioType { get; private set; }

        internal int Channels { get; private set; }

        /// <summary>
        /// The qualities, lowest kbit/s first as the profile file lists them.
        /// </summary>
        public int AudioQualityCount
        {
            get { return m_qualities.Count; }
        }

        public AudioQuality GetAudioQuality(int index)
        {
            return m_qualities[index];
        }

        public void Dispose()
        {
        }
    }

    public class AudioQuality : IDisposable
    {
        internal AudioQuality(int bitrate)
        {
            Bitrate = bitrate;
        }

        /// <summary>
        /// kbit/s.
        /// </summary>
        public int Bitrate { get; private set; }

        public void Dispose()
        {
        }
    }

    /// <summary>
    /// The picture a profile writes for a source of the given shape; the profile's frame is fixed,
    /// so the shape changes only the bars, not the bitrate.
    /// </summary>
    public class VideoAspect : IDisposable
    {
        /// <param name="video">the profile's video part; null for an audio-only profile</param>
        public VideoAspect(Video video, bool is169)
        {
            Video = video;
        }

        internal Video Video { get; private set; }

        public void Dispose()
        {
        }
    }

    /// <summary>
    /// Output size in MB: the profile's lowest (MinSize) and highest (MaxSize) video kbit/s plus
    /// the lowest / highest audio kbit/s, over the duration.
    /// </summary>
    public class BitrateCalculator : IDisposable
    {
        public BitrateCalculator(VideoAspect aspect, Audio audio, double durationSeconds, int frameRateNum, int frameRateDen, int channelCount)
        {
            Video video = aspect != null ? aspect.Video : null;
            double minKbits = video != null ? video.MinBitrate : 0;
            double maxKbits = video != null ? video.MaxBitrate : 0;
            if (audio != null && audio.AudioQualityCount > 0)
            {
                minKbits += audio.GetAudioQuality(0).Bitrate;
                maxKbits += audio.GetAudioQuality(audio.AudioQualityCount - 1).Bitrate;
            }
            // kbit/s * s / 8 = kB; / 1024 = MB
            MinSize = minKbits * durationSeconds / 8.0 / 1024.0;
            MaxSize = maxKbits * durationSeconds / 8.0 / 1024.0;
        }

        public double MinSize { get; private set; }

        public double MaxSize { get; private set; }

        public void Dispose()
        {
        }
    }
}

namespace MovieStudio.Interop.Video
{
    /// <summary>
    /// A movie file read with ffprobe; pictures are grabbed with ffmpeg.
    /// </summary>
    public class VideoSource : IDisposable
    {
        #region Members

        private readonly Peru.Uri m_file;
        private bool m_bOpened;
        private double m_fTime;

        #endregion Members

        public VideoSource(Peru.Uri file, bool bOpen)
        {
            m_file = file;
            if (bOpen)
            {
                Open();
            }
        }

        #region Properties

        public bool IsOpened
        {
            get { return m_bOpened; }
        }

        public int Width { get; private set; }

        public int Height { get; private set; }

        /// <summary>
        /// Seconds of the video stream, else of the container (the sound can run longer).
        /// </summary>
        public double Duration { get; private set; }

        public int FrameRateNum { get; private set; }

        public int FrameRateDen { get; private set; }

        /// <summary>
        /// The picture's display aspect (e.g. 16/9): storage size times sample aspect.
        /// </summary>
        public int PixelAspectNum { get; private set; }

        public int PixelAspectDen { get; private set; }

        #endregion Properties

        /// <summary>
        /// Throws FileCouldNotBeOpenedException when there is no video stream to read.
        /// </summary>
        public void Open()
        {
            string path = Peru.Pathes.UriToNativePath(m_file);
            ProbeResult probe = MediaTools.Probe(path);
            List<int> streams = probe != null ? probe.StreamsOfType("video") : new List<int>();
            if (streams.Count == 0)
            {
                throw new Peru.FileCouldNotBeOpenedException("no video stream can be read: " + path);
            }
            int index = streams[0];

            int width = (int)probe.StreamNumber(index, "width");
            int height = (int)probe.StreamNumber(index, "height");
            if (width <= 0 || height <= 0)
            {
                throw new Peru.FileCouldNotBeOpenedException("no picture size: " + path);
            }
            int sarNum, sarDen;
            if (!MediaTools.TryParseRatio(probe.Stream(index, "sample_aspect_ratio"), ':', out sarNum, out sarDen))
            {
                sarNum = sarDen = 1;
            }
            // ffmpeg turns pictures by the rotation the file carries, so the size turns as well
            // (the side data where there is any, else the older rotate tag)
            double rotation = probe.StreamNumber(index, "side_data_list.side_data.0.rotation");
            if (rotation == 0)
            {
                rotation = probe.StreamNumber(index, "tags.rotate");
            }
            rotation = Math.Abs(rotation);
            if ((int)Math.Round(rotation) % 180 == 90)
            {
                int swap = width;
                width = height;
                height = swap;
                swap = sarNum;
                sarNum = sarDen;
                sarDen = swap;
            }
            Width = width;
            Height = height;

            long aspectNum = (long)width * sarNum;
            long aspectDen = (long)height * sarDen;
            long divisor = Gcd(aspectNum, aspectDen);
            PixelAspectNum = (int)(aspectNum / divisor);
            PixelAspectDen = (int)(aspectDen / divisor);

            int rateNum, rateDen;
            if (!MediaTools.TryParseRatio(probe.Stream(index, "avg_frame_rate"), '/', out rateNum, out rateDen) &&
                !MediaTools.TryParseRatio(probe.Stream(index, "r_frame_rate"), '/', out rateNum, out rateDen))
            {
                rateNum = 25;
                rateDen = 1;
            }
            FrameRateNum = rateNum;
            FrameRateDen = rateDen;

            double videoDuration = probe.StreamNumber(index, "duration");
            // Matroska keeps a stream's length only in a tag, e.g. "00:00:01.023000000" (TimeSpan reads 7 decimals)
            string tag = probe.Stream(index, "tags.DURATION");
            TimeSpan tagged;
            if (videoDuration <= 0 && tag != null && TimeSpan.TryParse(tag.Substring(0, Math.Min(tag.Length, 16)), CultureInfo.InvariantCulture, out tagged))
            {
                videoDuration = tagged.TotalSeconds;
            }
            Duration = videoDuration > 0 ? videoDuration : probe.Duration;
            m_fTime = 0;
            m_bOpened = true;
        }

        public void Close()
        {
            m_bOpened = false;
        }

        public void SkipToTime(double seconds)
        {
            m_fTime = Math.Max(0, seconds);
        }

        /// <summary>
        /// The picture at the current time (then one frame on), or null when there is none.
        /// </summary>
        /// <param name="bAccurate">false lets ffmpeg take the key frame before the time</param>
        public VideoPicture getNextPicture(bool bAccurate)
        {
            if (!m_bOpened)
            {
                return null;
            }
            string seek = " -ss " + MediaTools.Number(m_fTime);
            string input = " -i " + MediaTools.Quote(Peru.Pathes.UriToNativePath(m_file));
            string output = " -frames:v 1 -vf scale=" + Width + ":" + Height + " -f rawvideo -pix_fmt bgra -";
            int exitCode;
            string errors;
            byte[] pixels = MediaTools.Run(MediaTools.FFmpeg, "-v error -nostdin" + (bAccurate ? "" : " -noaccurate_seek") + seek + input + output, out exitCode, out errors);
            // seeking the input can give no frame (e.g. a .ts with few key frames); decoding up to the time does
            if (pixels != null && exitCode == 0 && pixels.Length == 0)
            {
                pixels = MediaTools.Run(MediaTools.FFmpeg, "-v error -nostdin" + input + seek + output, out exitCode, out errors);
            }
            m_fTime += (double)FrameRateDen / FrameRateNum;
            if (pixels == null || exitCode != 0 || pixels.Length != Width * Height * 4)
            {
                return null;
            }
            return new VideoPicture(pixels, Width, Height);
        }

        public void Dispose()
        {
            Close();
        }

        private static long Gcd(long a, long b)
        {
            while (b != 0)
            {
                long t = a % b;
                a = b;
                b = t;
            }
            return a == 0 ? 1 : a;
        }
    }

    /// <summary>
    /// One BGRA picture.
    /// </summary>
    public class VideoPicture : IDisposable
    {
        private readonly byte[] m_pixels;
        private readonly int m_nWidth;
        private readonly int m_nHeight;

        internal VideoPicture(byte[] pixels, int width, int height)
        {
            m_pixels = pixels;
            m_nWidth = width;
            m_nHeight = height;
        }

        /// <summary>
        /// Frozen, so a worker thread can make it and the UI thread show it.
        /// </summary>
        public BitmapSource CreateBitmapSource()
        {
            BitmapSource bitmap = BitmapSource.Create(m_nWidth, m_nHeight, 96, 96, PixelFormats.Bgra32, null, m_pixels, m_nWidth * 4);
            bitmap.Freeze();
            return bitmap;
        }

        public void Dispose()
        {
        }
    }
}

namespace MovieStudio.Interop.ItemData
{
    /// <summary>
    /// A part of a preview or encoder timeline.
    /// </summary>
    public abstract class ItemData
    {
        private static int s_nLastId;
        private readonly List<ItemEffect> m_effects = new List<ItemEffect>();

        protected ItemData()
        {
            UniqueIdAsString = "item" + Interlocked.Increment(ref s_nLastId).ToString(CultureInfo.InvariantCulture);
        }

        public string UniqueIdAsString { get; private set; }

        /// <summary>
        /// Seconds on the timeline.
        /// </summary>
        public double StartTime { get; set; }

        public double Duration { get; set; }

        public int SortIndex { get; set; }

        public void AddEffect(ItemEffect effect)
        {
            m_effects.Add(effect);
        }

        internal IList<ItemEffect> Effects
        {
            get { return m_effects; }
        }
    }

    public class VideoItemData : ItemData
    {
        public void Init(Peru.Uri source, double durationSeconds)
        {
            Source = source;
            StartTime = 0;
            Duration = durationSeconds;
        }

        internal Peru.Uri Source { get; private set; }

        /// <summary>
        /// Positive turns counter-clockwise.
        /// </summary>
        public double RotationAngleRadian { get; set; }

        public bool IsMirrorVertical { get; set; }

        public bool IsMirrorHorizontal { get; set; }
    }

    /// <summary>
    /// The split-screen overlay of the editor preview ("Original" | "Edited").
    /// </summary>
    public class SplitVideoItemData : ItemData
    {
        public string OriginalText { get; set; }

        public string ConvertedText { get; set; }

        public MovieStudioColor OriginalTextColor { get; set; }

        public MovieStudioColor ConvertedTextColor { get; set; }
    }

    public abstract class ItemEffect
    {
    }

    /// <summary>
    /// 0 is unchanged in every value: Brightness, Contrast, Saturation, Gamma -1..1, Sharpness 0..1.
    /// </summary>
    public class VideoColorCorrectionEffect : ItemEffect
    {
        public float Brightness { get; set; }

        public float Contrast { get; set; }

        public float Saturation { get; set; }

        public float Gamma { get; set; }

        public float Sharpness { get; set; }
    }

    public class MovieStudioColor
    {
        private readonly byte[] m_rgba;

        public MovieStudioColor(int r, int g, int b, int a)
        {
            m_rgba = new[] { (byte)r, (byte)g, (byte)b, (byte)a };
        }
    }
}

namespace MovieStudio.Interop.Constants
{
    public static class Controlflags
    {
        public const int CONTROLFLAG_COLORS = 1;
        public const int CONTROLFLAG_VOLUME = 2;
        public const int CONTROLFLAG_PLAYBUTTON = 4;
        public const int CONTROLFLAG_SEEKSLIDER = 8;
        public const int CONTROLFLAG_TIME = 16;
    }
}

namespace MovieStudio.Interop.VideoPreview
{
    /// <summary>
    /// The renderer is not rebuilt: a plain child window under the parent that keeps the player
    /// state. Playing runs for the items' duration, then the player is stopped at the end.
    /// </summary>
    public class VideoPreview : IDisposable
    {
        public enum Attribute
        {
            ATTRIBUTE_STOPPED,
            ATTRIBUTE_EOF,
            ATTRIBUTE_RUNNING
        }

        #region Members

        private const int WS_CHILD = 0x40000000;
        private const int WS_VISIBLE = 0x10000000;
        private const int WS_CLIPSIBLINGS = 0x04000000;
        private const int SS_BLACKRECT = 0x00000004;

        private IntPtr m_hwnd;
        private readonly Stopwatch m_clock = new Stopwatch();
        private double m_fDuration;
        private bool m_bRunning;
        private bool m_bEof;

        private readonly Dictionary<string, float> m_shaderParameters = new Dictionary<string, float>();
        private double m_fRotation;
        private bool m_bMirrorH;
        private bool m_bMirrorV;
        private int m_nControlFlags;
        private bool m_bControlAlwaysVisible;

        #endregion Members

        public VideoPreview(IntPtr parentHwnd, Peru.Uri skinPath, Peru.Uri effectPath)
        {
            m_hwnd = CreateWindowEx(0, "STATIC", "", WS_CHILD | WS_VISIBLE | WS_CLIPSIBLINGS | SS_BLACKRECT,
                                    0, 0, 1, 1, parentHwnd, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero);
            if (m_hwnd == IntPtr.Zero)
            {
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }
            Volume = 1;
        }

        public IntPtr NativeHandle
        {
            get { return m_hwnd; }
        }

        public double Volume { get; set; }

        public void SetControlsVisible(int flags)
        {
            m_nControlFlags = flags;
        }

        public void SetControlAlwaysVisible(bool bAlwaysVisible)
        {
            m_bControlAlwaysVisible = bAlwaysVisible;
        }

        #region Playback

        /// <summary>
        /// Plays from the item at startIndex to the end of the last item.
        /// </summary>
        public void PlayItemDatas(MovieStudio.Interop.ItemData.ItemData[] items, int startIndex)
        {
            double start = startIndex < items.Length ? items[startIndex].StartTime : 0;
            m_fDuration = 0;
            for (int i = startIndex; i < items.Length; i++)
            {
                m_fDuration = Math.Max(m_fDuration, items[i].StartTime + items[i].Duration - start);
            }
            m_bEof = false;
            m_bRunning = true;
            m_clock.Restart();
        }

        /// <summary>
        /// Goes on where it stopped; at the end it starts again.
        /// </summary>
        public void Play()
        {
            Update();
            if (m_bRunning)
            {
                return;
            }
            if (m_bEof)
            {
                m_clock.Reset();
                m_bEof = false;
            }
            m_bRunning = true;
            m_clock.Start();
        }

        public void Stop()
        {
            Update();
            m_bRunning = false;
            m_bEof = false;
            m_clock.Reset();
        }

        public bool QueryBoolAttribute(Attribute attribute)
        {
            Update();
            switch (attribute)
            {
                case Attribute.ATTRIBUTE_STOPPED: return !m_bRunning;
                case Attribute.ATTRIBUTE_EOF: return m_bEof;
                case Attribute.ATTRIBUTE_RUNNING: return m_bRunning;
                default: return false;
            }
        }

        private void Update()
        {
            if (m_bRunning && m_clock.Elapsed.TotalSeconds >= m_fDuration)
            {
                m_clock.Stop();
                m_bRunning = false;
                m_bEof = true;
            }
        }

        #endregion Playback

        /// <summary>
        /// Keeps the last shader parameters, rotation and mirror values.
        /// </summary>
        public void ProcessCommand(PreviewCommand command)
        {
            var shader = command as SetShaderParameterCommand;
            if (shader != null)
            {
                foreach (var parameter in shader.Parameters)
                {
                    m_shaderParameters[parameter.Key] = parameter.Value;
                }
            }
            var rotation = command as SetVideoRotationCommand;
            if (rotation != null)
            {
                m_fRotation = rotation.RotationRadians;
            }
            var mirror = command as SetVideoMirrorCommand;
            if (mirror != null)
            {
                m_bMirrorH = mirror.IsMirrorH;
                m_bMirrorV = mirror.IsMirrorV;
            }
        }

        public void Dispose()
        {
            if (m_hwnd != IntPtr.Zero)
            {
                DestroyWindow(m_hwnd);
                m_hwnd = IntPtr.Zero;
            }
        }

        [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern IntPtr CreateWindowEx(int exStyle, string className, string windowName, int style,
                                                    int x, int y, int width, int height, IntPtr parent,
                                                    IntPtr menu, IntPtr instance, IntPtr param);

        [DllImport("user32.dll")]
        private static extern bool DestroyWindow(IntPtr hwnd);
    }

    /// <summary>
    /// A command for one item of the preview timeline.
    /// </summary>
    public abstract class PreviewCommand
    {
        protected PreviewCommand(string itemId)
        {
            ItemId = itemId;
        }

        internal string ItemId { get; private set; }
    }

    public class SetShaderParameterCommand : PreviewCommand
    {
        private readonly Dictionary<string, float> m_parameters = new Dictionary<string, float>();

        public SetShaderParameterCommand(string itemId)
            : base(itemId)
        {
        }

        public void AddParameter(string name, float value)
        {
            m_parameters[name] = value;
        }

        internal IDictionary<string, float> Parameters
        {
            get { return m_parameters; }
        }
    }

    public class SetVideoRotationCommand : PreviewCommand
    {
        public SetVideoRotationCommand(string itemId)
            : base(itemId)
        {
        }

        public double RotationRadians { get; set; }
    }

    public class SetVideoMirrorCommand : PreviewCommand
    {
        public SetVideoMirrorCommand(string itemId)
            : base(itemId)
        {
        }

        public bool IsMirrorV { get; set; }

        public bool IsMirrorH { get; set; }
    }
}
