// Replacement for the Wavelib library, which can't be had here: reads a RIFF WAVE file's chunks,
// with only the members that WaveEncoder and the encoder tool stand-ins call.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace Wavelib
{
    public class bwChunk
    {
        public string Name { get; set; }
    }

    public class bwGenericChunk : bwChunk
    {
        public byte[] Bytes { get; set; }
    }

    public class bwFormatChunk : bwChunk
    {
        public ushort Channels { get; set; }
        public uint SampleRate { get; set; }
        public ushort BlockAlign { get; set; }
    }

    /// <summary>
    /// The format chunk of an XMA2 file: the XMA2WAVEFORMATEX fields after the 18-byte WAVEFORMATEX.
    /// </summary>
    public class bwXMAFormatChunk : bwFormatChunk
    {
        public uint SamplesEncoded { get; set; }
        public uint PlayBegin { get; set; }
        public uint PlayLength { get; set; }
        public uint LoopBegin { get; set; }
        public uint LoopLength { get; set; }
    }

    public class bwDataChunk : bwChunk
    {
        public byte[] RawData { get; set; }

        /// <summary>
        /// Sample frames.
        /// </summary>
        public uint NumSamples { get; set; }
    }

    public class bwSampleLoop
    {
        public uint Start { get; set; }
        public uint End { get; set; }
    }

    public class bwSampleChunk : bwChunk
    {
        public List<bwSampleLoop> Loops { get; } = new List<bwSampleLoop>();
    }

    public class bwMarker
    {
        public string Name { get; set; }

        /// <summary>
        /// Position in samples.
        /// </summary>
        public uint Position { get; set; }
    }

    public class bwWaveFile
    {
        private readonly List<bwChunk> m_chunks = new List<bwChunk>();

        public string FileName { get; }
        public bwFormatChunk Format { get; }
        public bwDataChunk Data { get; }
        public bwSampleChunk Sample { get; }
        public List<bwMarker> Markers { get; } = new List<bwMarker>();

        /// <param name="unused">Every caller passes false.</param>
        public bwWaveFile(string fileName, bool unused)
        {
            FileName = fileName;
            var cuePositions = new Dictionary<uint, uint>();
            var labels = new Dictionary<uint, string>();
            using (var reader = new BinaryReader(File.OpenRead(fileName)))
            {
                string riff = ReadId(reader);
                reader.ReadUInt32();
                if (riff != "RIFF" || ReadId(reader) != "WAVE")
                {
                    throw new InvalidDataException(fileName + " is not a RIFF WAVE file");
                }
                while (reader.BaseStream.Length - reader.BaseStream.Position >= 8)
                {
                    string name = ReadId(reader);
                    byte[] bytes = reader.ReadBytes((int)reader.ReadUInt32());
                    if ((bytes.Length & 1) == 1 && reader.BaseStream.Position < reader.BaseStream.Length)
                    {
                        reader.ReadByte();
                    }
                    var body = new BinaryReader(new MemoryStream(bytes));
                    bwChunk chunk;
                    switch (name)
                    {
                        case "fmt ":
                            chunk = Format = ReadFormat(body);
                            break;
                        case "data":
                            chunk = Data = new bwDataChunk { RawData = bytes };
                            break;
                        case "smpl":
                            chunk = Sample = new bwSampleChunk();
                            body.BaseStream.Position = 28;
                            uint loopCount = body.ReadUInt32();
                            body.ReadUInt32();
                            for (uint i = 0; i < loopCount; i++)
                            {
                                body.ReadBytes(8);
                                Sample.Loops.Add(new bwSampleLoop { Start = body.ReadUInt32(), End = body.ReadUInt32() });
                                body.ReadBytes(8);
                            }
                            break;
                        case "cue ":
                            chunk = new bwGenericChunk { Bytes = bytes };
                            uint cueCount = body.ReadUInt32();
                            for (uint i = 0; i < cueCount; i++)
                            {
                                uint id = body.ReadUInt32();
                                body.ReadBytes(16);
                                cuePositions[id] = body.ReadUInt32();
                            }
                            break;
                        default:
                            chunk = new bwGenericChunk { Bytes = bytes };
                            if (name == "LIST" && bytes.Length >= 4 && ReadId(body) == "adtl")
                            {
                                ReadLabels(body, labels);
                            }
                            break;
                    }
                    chunk.Name = name;
                    m_chunks.Add(chunk);
                }
            }
            if (Format == null || Data == null)
            {
                throw new InvalidDataException(fileName + " has no 'fmt ' or 'data' chunk");
            }
            Data.NumSamples = Format.BlockAlign == 0 ? 0 : (uint)(Data.RawData.Length / Format.BlockAlign);
            foreach (var cue in cuePositions.OrderBy(c => c.Value))
            {
                Markers.Add(new bwMarker { Name = labels.TryGetValue(cue.Key, out string label) ? label : "", Position = cue.Value });
            }
        }

        public bwChunk GetChunkByName(string name)
        {
            return m_chunks.FirstOrDefault(c => c.Name == name);
        }

        private static string ReadId(BinaryReader reader)
        {
            return Encoding.ASCII.GetString(reader.ReadBytes(4));
        }

        private static bwFormatChunk ReadFormat(BinaryReader body)
        {
            ushort formatTag = body.ReadUInt16();
            bwFormatChunk format = formatTag == 0x166 ? new bwXMAFormatChunk() : new bwFormatChunk();
            format.Channels = body.ReadUInt16();
            format.SampleRate = body.ReadUInt32();
            body.ReadUInt32();
            format.BlockAlign = body.ReadUInt16();
            if (format is bwXMAFormatChunk xma)
            {
                // Skips BitsPerSample, cbSize, NumStreams, ChannelMask
                body.BaseStream.Position = 24;
                xma.SamplesEncoded = body.ReadUInt32();
                body.ReadUInt32();
                xma.PlayBegin = body.ReadUInt32();
                xma.PlayLength = body.ReadUInt32();
                xma.LoopBegin = body.ReadUInt32();
                xma.LoopLength = body.ReadUInt32();
            }
            return format;
        }

        private static void ReadLabels(BinaryReader body, Dictionary<uint, string> labels)
        {
            while (body.BaseStream.Length - body.BaseStream.Position >= 8)
            {
                string name = ReadId(body);
                uint size = body.ReadUInt32();
                byte[] bytes = body.ReadBytes((int)(size + (size & 1)));
                if (name == "labl" && size >= 4)
                {
                    labels[BitConverter.ToUInt32(bytes, 0)] = Encoding.ASCII.GetString(bytes, 4, (int)size - 4).TrimEnd('\0');
                }
            }
        }
    }
}
