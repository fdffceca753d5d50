// Replacement for the audAssetBuilderCommon library, which can't be had here: the byte order of
// the platforms and the chunk files the encoders write, with only the members they call.
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace audAssetBuilderCommon
{
    public enum AudioCodec
    {
        MP3_STANDARD,
        XMA,
    }

    public static class Chunks
    {
        /// <summary>
        /// The encoders use the names as file extensions.
        /// </summary>
        public enum TYPE
        {
            FORMAT,
            DATA,
            SEEK,
            META_MARKER,
        }
    }

    public static class PlatformSpecific
    {
        public static ushort FixEndian(ushort value, string platform)
        {
            return IsBigEndian(platform) ? (ushort)((value >> 8) | (value << 8)) : value;
        }

        public static uint FixEndian(uint value, string platform)
        {
            return IsBigEndian(platform) ? (value >> 24) | ((value >> 8) & 0xFF00) | ((value << 8) & 0xFF0000) | (value << 24) : value;
        }

        private static bool IsBigEndian(string platform)
        {
            return platform == "XBOX360" || platform == "PS3";
        }
    }

    /// <summary>
    /// The encoders set the fields in the platform's byte order already, so they are written as
    /// they are.
    /// </summary>
    public class WaveFormatChunk
    {
        public uint LengthSamples;
        public int LoopPointSamples;
        public ushort SampleRate;
        public ushort Headroom;
        public ushort LoopBegin;
        public ushort LoopEnd;
        public ushort PlayEnd;
        public byte PlayBegin;
        public byte Format;
        public ushort FirstPeakSample;
        public bool HasCustomLipsync;

        public void Serialize(string path)
        {
            using (var writer = new BinaryWriter(File.Create(path)))
            {
                writer.Write(LengthSamples);
                writer.Write(LoopPointSamples);
                writer.Write(SampleRate);
                writer.Write(Headroom);
                writer.Write(LoopBegin);
                writer.Write(LoopEnd);
                writer.Write(PlayEnd);
                writer.Write(PlayBegin);
                writer.Write(Format);
                writer.Write(FirstPeakSample);
                writer.Write(HasCustomLipsync);
            }
        }
    }

    /// <summary>
    /// The marker count, then each marker's zero-terminated name and sample position, numbers in
    /// the platform's byte order.
    /// </summary>
    public class WaveMetadataMarkerChunk
    {
        private readonly string m_platform;
        private readonly List<KeyValuePair<string, uint>> m_markers = new List<KeyValuePair<string, uint>>();

        public WaveMetadataMarkerChunk(string platform)
        {
            m_platform = platform;
        }

        public void Add(string name, uint position)
        {
            m_markers.Add(new KeyValuePair<string, uint>(name, position));
        }

        public void Serialize(string path)
        {
            using (var writer = new BinaryWriter(File.Create(path)))
            {
                writer.Write(PlatformSpecific.FixEndian((uint)m_markers.Count, m_platform));
                foreach (var marker in m_markers)
                {
                    writer.Write(Encoding.ASCII.GetBytes(marker.Key + "\0"));
                    writer.Write(PlatformSpecific.FixEndian(marker.Value, m_platform));
                }
            }
        }
    }
}
