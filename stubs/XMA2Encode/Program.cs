// Stand-in for XMA2Encode.exe, the Xbox 360 encoder tool that can't be had here; it is not an XMA
// encoder. It writes a RIFF WAVE file of the XMA2 shape that WaveEncoder reads: the XMA2 format
// fields taken from the source wave, 'data' that grows with the quality in whole 2048-byte
// packets, and a 'seek' table with one entry for each block.
using System;
using System.IO;
using System.Text;
using Wavelib;

namespace XMA2Encode
{
    public class Program
    {
        private const int PacketBytes = 2048;

        static int Main(string[] args)
        {
            string input = args[0];
            string target = Path.ChangeExtension(input, ".XMA");
            int blockSize = 2, quality = 60;
            bool loopWholeFile = false, useLoopPoints = false;
            for (int i = 1; i < args.Length; i++)
            {
                switch (args[i].ToLower())
                {
                    case "/blocksize":
                        blockSize = int.Parse(args[++i]);
                        break;
                    case "/quality":
                        quality = int.Parse(args[++i]);
                        break;
                    case "/targetfile":
                        target = args[++i];
                        break;
                    case "/loopwholefile":
                        loopWholeFile = true;
                        break;
                    case "/uselooppoints":
                        useLoopPoints = true;
                        break;
                }
            }

            bwWaveFile wave;
            try
            {
                wave = new bwWaveFile(input, false);
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("XMA2Encode: can't read " + input + ": " + e.Message);
                return 1;
            }

            byte[] pcm = wave.Data.RawData;
            uint samples = wave.Data.NumSamples;
            var data = new byte[(1 + (long)pcm.Length * quality / (100 * PacketBytes)) * PacketBytes];
            // The PCM bytes are copied as they are, cut short or zero-padded to the packet-rounded
            // length; the real XMA2Encode writes compressed XMA2 packets instead.
            Array.Copy(pcm, data, Math.Min(pcm.Length, data.Length));

            uint loopBegin = 0, loopLength = 0;
            if (loopWholeFile)
            {
                loopLength = samples;
            }
            else if (useLoopPoints && wave.Sample != null && wave.Sample.Loops.Count == 1)
            {
                loopBegin = wave.Sample.Loops[0].Start;
                loopLength = wave.Sample.Loops[0].End + 1 - loopBegin;
            }

            int blockBytes = blockSize * 1024;
            int blockCount = (data.Length + blockBytes - 1) / blockBytes;
            var format = new BinaryWriter(new MemoryStream());
            format.Write((ushort)0x166);
            format.Write((ushort)wave.Format.Channels);
            format.Write(wave.Format.SampleRate);
            format.Write((uint)((long)data.Length * wave.Format.SampleRate / Math.Max(1, samples)));
            format.Write((ushort)blockBytes);
            format.Write((ushort)16);
            format.Write((ushort)34);
            format.Write((ushort)((wave.Format.Channels + 1) / 2));
            format.Write(0u);
            format.Write(samples);
            format.Write((uint)blockBytes);
            format.Write(0u);
            format.Write(samples);
            format.Write(loopBegin);
            format.Write(loopLength);
            format.Write((byte)(loopLength == 0 ? 0 : 255));
            format.Write((byte)4);
            format.Write((ushort)blockCount);

            // Each entry is the number of samples decoded by the end of its block, big-endian.
            var seek = new byte[blockCount * 4];
            for (int i = 0; i < blockCount; i++)
            {
                long blockEnd = Math.Min((long)(i + 1) * blockBytes, data.Length);
                byte[] entry = BitConverter.GetBytes((uint)(samples * blockEnd / data.Length));
                Array.Reverse(entry);
                entry.CopyTo(seek, i * 4);
            }

            using (var writer = new BinaryWriter(File.Create(target)))
            {
                writer.Write(Encoding.ASCII.GetBytes("RIFF"));
                writer.Write(0u);
                writer.Write(Encoding.ASCII.GetBytes("WAVE"));
                WriteChunk(writer, "fmt ", ((MemoryStream)format.BaseStream).ToArray());
                WriteChunk(writer, "data", data);
                WriteChunk(writer, "seek", seek);
                writer.Seek(4, SeekOrigin.Begin);
                writer.Write((uint)writer.BaseStream.Length - 8);
            }
            Console.WriteLine("Encoded {0} samples at quality {1} to {2} ({3} bytes)", samples, quality, target, data.Length);
            return 0;
        }

        private static void WriteChunk(BinaryWriter writer, string name, byte[] bytes)
        {
            writer.Write(Encoding.ASCII.GetBytes(name));
            writer.Write((uint)bytes.Length);
            writer.Write(bytes);
        }
    }
}
