// Replacement for MP3Encoder.exe, the PS3 MP3 encoder tool that can't be had here. It hands the
// encoding on to lame, writes raw MP3 frames beside the wave as .DATA and their seek table as
// .SEEKTABLE through WaveEncoder's own MP3Parser, and exits with the post-encode headroom in
// whole decibels, or a negative code on failure.
using System;
using System.Globalization;
using System.IO;
using Wavelib;
using WaveEncoder;

namespace MP3Encoder
{
    public class Program
    {
        static int Main(string[] args)
        {
            try
            {
                string input = null, platform = null;
                int compression = 0;
                uint sampleRate = 0;
                for (int i = 0; i < args.Length; i++)
                {
                    switch (args[i])
                    {
                        case "-f":
                            input = args[++i];
                            break;
                        case "-c":
                            compression = int.Parse(args[++i]);
                            break;
                        case "-s":
                            sampleRate = uint.Parse(args[++i]);
                            break;
                        case "-p":
                            platform = args[++i];
                            break;
                    }
                }
                if (sampleRate == 0)
                {
                    sampleRate = new bwWaveFile(input, false).Format.SampleRate;
                }

                // Bitrate rises with compression as msenc's bands do, from 23 to 130 kbps; lame
                // takes the nearest valid one.
                string dataFile = Path.ChangeExtension(input, ".DATA");
                string resample = (sampleRate / 1000.0).ToString(CultureInfo.InvariantCulture);
                Lame.Run("-t --cbr -b " + (22 + compression * 108 / 100) + " --resample " + resample + " \"" + input + "\" \"" + dataFile + "\"");

                string seekTable = Path.ChangeExtension(input, ".SEEKTABLE");
                File.Delete(seekTable);
                MP3Parser.GenerateSeekTable(dataFile, seekTable, platform);

                string decoded = dataFile + ".decoded.wav";
                Lame.Run("--decode \"" + dataFile + "\" \"" + decoded + "\"");
                byte[] pcm = new bwWaveFile(decoded, false).Data.RawData;
                File.Delete(decoded);
                int peak = 1;
                for (int i = 0; i + 1 < pcm.Length; i += 2)
                {
                    peak = Math.Max(peak, Math.Abs((int)BitConverter.ToInt16(pcm, i)));
                }
                return (int)(20 * Math.Log10(32768.0 / peak));
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("MP3Encoder: " + e.Message);
                return -1;
            }
        }
    }
}
