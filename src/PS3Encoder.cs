/*
 * Builds MP3-based chunk files from a source WAV. For non-streaming assets, or when
 * ForceInternalEncoder is set, BuildMP3File runs MP3Encoder.exe, which is expected to leave the
 * .DATA and .SEEKTABLE files itself; its exit code is kept as post-encode headroom. In every other
 * case msenc.exe writes the .DATA file and MP3Parser scans it to write the seek table. Encode
 * checks that both files exist before WriteChunks writes the FORMAT chunk and the marker outputs,
 * and the headroom reaches WriteChunks only through m_postEncodeHeadroom.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Text;
using Wavelib;
using System.IO;
using audAssetBuilderProperties;
using audAssetBuilderCommon;

namespace WaveEncoder
{
    /// <summary>
    /// MP3 counterpart of XMAEncoder; the data and seek table files it builds are named by
    /// upper-casing the source path.
    /// </summary>
    public class PS3Encoder : Encoder
    {
        private readonly string m_mp3FileName;
        private readonly string m_seekTable;
        /// <summary>
        /// Set by BuildMP3File to the internal encoder's exit code, or to 0 on the msenc path;
        /// WriteChunks stores it in the format chunk's LoopBegin field.
        /// </summary>
        private int m_postEncodeHeadroom;
        private bool m_HasCustomLipsync;

        public PS3Encoder(bwWaveFile waveFile, WaveProperties waveProperties, string platform, bool isBigEndian, string outputDirectory, uint streamingBlockBytes)
            : base(waveFile, waveProperties, platform, isBigEndian, outputDirectory, streamingBlockBytes)
        {
            // Upper-casing first lets Replace match ".wav" in any letter case; both paths sit
            // beside the source file.
            m_mp3FileName = WaveFile.FileName.ToUpper().Replace(".WAV", ".DATA");
            m_seekTable = WaveFile.FileName.ToUpper().Replace(".WAV", ".SEEKTABLE");
            m_HasCustomLipsync = waveProperties.BuiltAsset.CustomLipsync;
        }

        /// <summary>
        /// Both existence checks run after the build step, so a tool that exits without error but
        /// writes nothing still fails here before any chunk is written.
        /// </summary>
        public override void Encode()
        {
            // Generate the MP3 file            
            BuildMP3File();

            // Check if the MP3 data file has been created
            if (!File.Exists(m_mp3FileName))
            {
                throw new Exception("MP3 data chunk not found " + m_mp3FileName);
            }

            if (!File.Exists(m_seekTable))
            {
                throw new Exception("MP3 seek table chunk not found " + m_seekTable);
            }

            // Write out the various chunks
            WriteChunks();
        }

        private void BuildMP3File()
        {
            string inputFile = WaveFile.FileName;
            int compression = WaveProperties.BuiltAsset.Compression;

            // A nonzero StreamingBlockBytes uses msenc.exe unless ForceInternalEncoder overrides
            // it.
            if (StreamingBlockBytes == 0 || WaveProperties.BuiltAsset.ForceInternalEncoder)
            {
                var processInfo = new ProcessStartInfo("MP3Encoder.exe");

                StringBuilder stringBuilder = new StringBuilder();
                stringBuilder.Append(" -f ");
                stringBuilder.Append("\"");
                stringBuilder.Append(inputFile);
                stringBuilder.Append("\"");
                stringBuilder.Append(" -c ");
                stringBuilder.Append(compression);
                stringBuilder.Append(" -s ");
                stringBuilder.Append(WaveProperties.BuiltAsset.SampleRate);
                stringBuilder.Append(" -p PS3");

                // Adds the flag only when the property is set; WriteChunks records the same
                // setting in the LoopEnd field.
                if(WaveProperties.BuiltAsset.PreserveTransient) {
                    stringBuilder.Append(" -preserveTransient ");
                }

                processInfo.Arguments = stringBuilder.ToString();

                processInfo.CreateNoWindow = true;
                processInfo.UseShellExecute = false;
                processInfo.RedirectStandardError = true;
                processInfo.RedirectStandardOutput = true;

                var process = new Process();
                process.OutputDataReceived += OutputDataReceived;
                process.ErrorDataReceived += ErrorDataReceived;
                process.StartInfo = processInfo;
                process.Start();
                process.BeginOutputReadLine();
                process.BeginErrorReadLine();

                // Wait for the MP3 encoder to finish executing
                process.WaitForExit();
                // Only negative exit codes count as failures, because zero or positive values
                // carry the headroom.
                if (process.ExitCode < 0)
                {
                    throw new ArgumentException("MP3 encoder returned " + process.ExitCode);
                }

                
                // Keeps an .mp3 copy of the data file; File.Copy without overwrite throws if that
                // copy already exists.
                File.Copy(m_mp3FileName, m_mp3FileName + ".mp3");               
                m_postEncodeHeadroom = process.ExitCode;
            }
            else
            {
                var processInfo = new ProcessStartInfo("msenc.exe");

                StringBuilder stringBuilder = new StringBuilder();
                // Maps compression to a legacy step of 10 - ceil(compression / 10). Compression 75
                // gives ceil(7.5) = 8, so step 2, and compression 100 gives step 0.
                int compressionOffsetLegacy = (int)(10.0f - (float)Math.Ceiling(compression / 10.0f));
                // Compression 0 gives step 10, which is clamped to 9, the narrowest and lowest
                // bitrate range.
                if (compressionOffsetLegacy == 10)
                {
                    compressionOffsetLegacy = 9;
                }

                int compressionFixedMin, compressionFixedMax;
                switch (compressionOffsetLegacy)
                {
                    // Step 0, and any step outside 0 to 9 (compression above 100 gives a negative
                    // step), uses the widest range, 110 to 130 kbps.
                    case 0:
                    default:
                        compressionFixedMin = 110;
                        compressionFixedMax = 130;
                        break;
                    case 1:
                        compressionFixedMin = 95;
                        compressionFixedMax = 125;
                        break;
                    case 2:
                        compressionFixedMin = 85;
                        compressionFixedMax = 105;
                        break;
                    case 3:
                        compressionFixedMin = 75;
                        compressionFixedMax = 98;
                        break;
                    case 4:
                        compressionFixedMin = 40;
                        compressionFixedMax = 96;
                        break;
                    case 5:
                        compressionFixedMin = 48;
                        compressionFixedMax = 80;
                        break;
                    case 6:
                        compressionFixedMin = 40;
                        compressionFixedMax = 64;
                        break;
                    case 7:
                        compressionFixedMin = 40;
                        compressionFixedMax = 60;
                        break;
                    case 8:
                        compressionFixedMin = 35;
                        compressionFixedMax = 50;
                        break;
                    case 9:
                        compressionFixedMin = 22;
                        compressionFixedMax = 42;
                        break;
                }                
                stringBuilder.Append(" -in \"");
                stringBuilder.Append(inputFile);

                stringBuilder.Append("\"");
                stringBuilder.Append(" -out \"");
                stringBuilder.Append(m_mp3FileName);
                stringBuilder.Append("\"");

                stringBuilder.Append(" -mp3 ");
                stringBuilder.Append(compressionFixedMin);

                stringBuilder.Append(" -mp3vbr ");
                stringBuilder.Append(compressionFixedMax);

                // The -loop flag is added unless looping is disabled on the asset.
                stringBuilder.Append(" -nomsf ");
                if (!WaveProperties.BuiltAsset.DisableLooping)
                {
                    stringBuilder.Append(" -loop ");
                }

                processInfo.Arguments = stringBuilder.ToString();

                processInfo.CreateNoWindow = true;
                // Output is not redirected, so msenc.exe writes straight to this console and the
                // debug handlers are not attached.
                processInfo.UseShellExecute = false;

                Console.WriteLine("Requested compression of {0}kbps - {1}kbps", compressionFixedMin, compressionFixedMax);

                var process = new Process();
                process.StartInfo = processInfo;
                process.Start();

                // Wait for msenc.exe to finish executing
                process.WaitForExit();
                if (process.ExitCode != 0)
                {
                    throw new Exception("msenc.exe returned " + process.ExitCode);
                }
                // This path produces no headroom value, so 0 is stored.
                m_postEncodeHeadroom = 0;

                // The seek table path is the data path with .DATA swapped for .SEEKTABLE, the same
                // file Encode then checks as m_seekTable.
                MP3Parser.GenerateSeekTable(m_mp3FileName, m_mp3FileName.Replace(".DATA", ".SEEKTABLE"), Platform);
            }
        }

        // For debugging
        private static void ErrorDataReceived(object sender, DataReceivedEventArgs e)
        {
            // Unlike the XMA encoder, error lines here go to standard error.
            Console.Error.WriteLine(e.Data);
        }

        // For debugging
        private static void OutputDataReceived(object sender, DataReceivedEventArgs e)
        {
            Console.Out.WriteLine(e.Data);
        }

        /// <summary>
        /// Writes only the FORMAT chunk and the marker outputs; the data and seek table files stay
        /// where the build step left them.
        /// </summary>
        private void WriteChunks()
        {
            string outputFileNoExtension = Path.GetFileNameWithoutExtension(WaveFile.FileName);

            WaveFormatChunk formatChunk = new WaveFormatChunk();

            // The length comes from the source WAV's sample count, not from the encoded data.
            formatChunk.LengthSamples = PlatformSpecific.FixEndian(WaveFile.Data.NumSamples, Platform);

            // Use the WAV loop info
            if (WaveFile.Sample != null && WaveFile.Sample.Loops.Count == 1)
            {
                formatChunk.LoopPointSamples = (int)PlatformSpecific.FixEndian(WaveFile.Sample.Loops[0].Start, Platform);
            }
            else
            {
                formatChunk.LoopPointSamples = -1;
            }

            formatChunk.SampleRate = PlatformSpecific.FixEndian((ushort)WaveFile.Format.SampleRate, Platform);
            formatChunk.Format = (byte)AudioCodec.MP3_STANDARD;
            formatChunk.Headroom = PlatformSpecific.FixEndian((ushort)WaveProperties.BuiltAsset.HeadRoom, Platform);
            // LoopBegin is reused to carry the post-encode headroom, truncated to 16 bits.
            formatChunk.LoopBegin = PlatformSpecific.FixEndian((ushort)m_postEncodeHeadroom, Platform);
            // LoopEnd is reused as a flag: 1 when PreserveTransient is set, otherwise 0.
            formatChunk.LoopEnd = PlatformSpecific.FixEndian((ushort)(WaveProperties.BuiltAsset.PreserveTransient ? 1 : 0), Platform);
            
            // Play range fields are always zero for this codec.
            formatChunk.PlayBegin = 0;
            formatChunk.PlayEnd = 0;

            formatChunk.HasCustomLipsync = m_HasCustomLipsync;

            formatChunk.FirstPeakSample = PlatformSpecific.FixEndian((ushort)WaveProperties.BuiltAsset.FirstPeakSample, Platform);

            formatChunk.Serialize(OutputDirectory + outputFileNoExtension + "." + (Chunks.TYPE.FORMAT).ToString("g"));

            // Write out markers in the file (if any)
            if (WaveFile.Markers.Count > 0)
            {
                // Markers are nice.  Write out a metadata chunk to let us know.
                // First check if the user has added a MARKERS chunk manually.  
                // If so, the can write to MARKERS just as if it was a regular RIFF chunk.
                ChunkProperties chunk = WaveProperties.BuiltAsset.Chunks.FirstOrDefault(c => c.Name == "MARKERS");

                // Otherwise, we need to add our own MARKER chunk serialization.
                if (chunk == null)
                {
                    if (WaveProperties.BuiltAsset.AddOrUpdateChunk("MARKERS", 0))
                    {
                        chunk = WaveProperties.BuiltAsset.Chunks.First(c => c.Name == "MARKERS");
                    }
                    else
                    {
                        throw new Exception("Failed to add new MARKERS chunk");
                    }
                }

                // First, remove any MARKERS the user may have entered earlier...
                chunk.ChunkMarkers.Clear();
                WaveMetadataMarkerChunk markerChunk = new WaveMetadataMarkerChunk(Platform);
                foreach (bwMarker marker in WaveFile.Markers)
                {
                    // Converts samples to milliseconds using the asset's SampleRate property,
                    // which this class does not set itself; for example, 44100 Hz turns position
                    // 441 into 10.
                    var milliseconds = (uint)(marker.Position / (WaveProperties.BuiltAsset.SampleRate / 1000.0f));
                    chunk.AddMarker(marker.Name, milliseconds.ToString());

                    markerChunk.Add(marker.Name, marker.Position);
                }
                markerChunk.Serialize(OutputDirectory + outputFileNoExtension + "." + (Chunks.TYPE.META_MARKER).ToString("g"));
            }
        }
    }
}
