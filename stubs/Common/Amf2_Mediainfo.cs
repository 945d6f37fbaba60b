// Stand-in for the maker's media information library (Amf2_Mediainfo): not rebuilt; the streams of a file
// are read with ffprobe.

using System;
using System.Collections.Generic;
using MovieStudio.Interop;

namespace Amf2_Mediainfo.Interop
{
    /// <summary>
    /// A stream of a media file.
    /// </summary>
    public class Stream : IDisposable
    {
        /// <summary>
        /// The codecs by ffprobe's codec names ("h264" is CODEC_ID_H264); one it does not list is
        /// CODEC_ID_NONE.
        /// </summary>
        public enum CodecIDs
        {
            CODEC_ID_NONE,
            // video
            CODEC_ID_H264,
            CODEC_ID_HEVC,
            CODEC_ID_MPEG4,
            CODEC_ID_MPEG2VIDEO,
            CODEC_ID_MPEG1VIDEO,
            CODEC_ID_H263,
            CODEC_ID_VP8,
            CODEC_ID_VP9,
            CODEC_ID_AV1,
            CODEC_ID_WMV1,
            CODEC_ID_WMV2,
            CODEC_ID_WMV3,
            CODEC_ID_VC1,
            CODEC_ID_MSMPEG4V3,
            CODEC_ID_MJPEG,
            CODEC_ID_PRORES,
            CODEC_ID_DVVIDEO,
            CODEC_ID_THEORA,
            CODEC_ID_FLV1,
            CODEC_ID_GIF,
            CODEC_ID_RAWVIDEO,
            // audio
            CODEC_ID_AAC,
            CODEC_ID_MP3,
            CODEC_ID_MP2,
            CODEC_ID_AC3,
            CODEC_ID_EAC3,
            CODEC_ID_DTS,
            CODEC_ID_VORBIS,
            CODEC_ID_OPUS,
            CODEC_ID_FLAC,
            CODEC_ID_ALAC,
            CODEC_ID_WMAV1,
            CODEC_ID_WMAV2,
            CODEC_ID_WMAPRO,
            CODEC_ID_AMR_NB,
            CODEC_ID_PCM_S16LE,
            CODEC_ID_PCM_S16BE,
            CODEC_ID_PCM_S24LE,
            CODEC_ID_PCM_U8
        }

        internal Stream(string codecName)
        {
            CodecIDs codec;
            CodecID = !string.IsNullOrEmpty(codecName) &&
                      Enum.TryParse("CODEC_ID_" + codecName.ToUpperInvariant(), false, out codec) &&
                      Enum.IsDefined(typeof(CodecIDs), codec)
                ? codec
                : CodecIDs.CODEC_ID_NONE;
        }

        public CodecIDs CodecID { get; private set; }

        public void Dispose()
        {
        }
    }

    public class VideoStream : Stream
    {
        internal VideoStream(string codecName)
            : base(codecName)
        {
        }
    }

    public class AudioStream : Stream
    {
        internal AudioStream(string codecName)
            : base(codecName)
        {
        }
    }

    /// <summary>
    /// The video and audio streams of a file.
    /// </summary>
    public class MediaFile : IDisposable
    {
        private readonly List<string> m_videoCodecs = new List<string>();
        private readonly List<string> m_audioCodecs = new List<string>();

        /// <summary>
        /// Throws Peru.FileCouldNotBeOpenedException when ffprobe can't read the file.
        /// </summary>
        public MediaFile(Peru.Uri file)
        {
            string path = Peru.Pathes.UriToNativePath(file);
            ProbeResult probe = MediaTools.Probe(path);
            if (probe == null)
            {
                throw new Peru.FileCouldNotBeOpenedException("the file can't be read: " + path);
            }
            foreach (int index in probe.StreamsOfType("video"))
            {
                m_videoCodecs.Add(probe.Stream(index, "codec_name"));
            }
            foreach (int index in probe.StreamsOfType("audio"))
            {
                m_audioCodecs.Add(probe.Stream(index, "codec_name"));
            }
        }

        public int VideoStreamCount
        {
            get { return m_videoCodecs.Count; }
        }

        public int AudioStreamCount
        {
            get { return m_audioCodecs.Count; }
        }

        public VideoStream GetVideoStream(int index)
        {
            return new VideoStream(m_videoCodecs[index]);
        }

        public AudioStream GetAudioStream(int index)
        {
            return new AudioStream(m_audioCodecs[index]);
        }

        public void Dispose()
        {
        }
    }
}
