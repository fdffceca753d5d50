/*
 * Turns a source WAV into XMA chunk files. The abstract Encoder holds the shared inputs.
 * XMAEncoder.Encode first runs the external XMA2Encode.exe tool so that an .XMA file sits beside
 * the source, then reads that file back and splits it into format, data and seek chunk files under
 * OutputDirectory, plus a marker chunk when the WAV has markers. When StreamingBlockBytes is zero
 * and iterative encoding is not disabled, the tool runs once per quality setting in a range, all
 * in parallel, and one result is copied into place. Built-asset properties are updated in place
 * with size, sample count, rate and marker entries.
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
    /// Base for platform encoders: every setting arrives once through the constructor, and
    /// subclasses do all their work in Encode.
    /// </summary>
    public abstract class Encoder
    {
        /// <summary>
        /// Zero selects the non-streaming path, which uses the WAV's own loop points, allows
        /// multi-pass encoding and takes the format length from the encoded sample count. Any other
        /// value selects whole-file looping and a length ending at the loop end.
        /// </summary>
        public uint StreamingBlockBytes { get; set; }

        public string OutputDirectory { get; set; }

        public bwWaveFile WaveFile { get; set; }

        public WaveProperties WaveProperties { get; set; }

        /// <summary>
        /// Passed to PlatformSpecific.FixEndian and to the marker chunk, so it decides the byte
        /// order of the multi-byte fields written.
        /// </summary>
        public string Platform { get; set; }

        public bool IsBigEndian { get; set; }

        public abstract void Encode();

        protected Encoder(bwWaveFile waveFile, WaveProperties waveProperties, string platform, bool isBigEndian, string outputDirectory, uint streamingBlockBytes)
        {
            OutputDirectory = outputDirectory;
            WaveFile = waveFile;
            WaveProperties = waveProperties;
            Platform = platform;
            IsBigEndian = isBigEndian;
            StreamingBlockBytes = streamingBlockBytes;
        }
    }

    /// <summary>
    /// Encodes through the external XMA tool, then converts the tool's output file into chunk
    /// files; Encode is the only entry point.
    /// </summary>
    public class XMAEncoder : Encoder
    {
        /// <summary>
        /// Upper-cased source path with .WAV replaced by .XMA; it is the file the tool output must
        /// end up as, the file Encode checks and the file WriteChunks reads and derives chunk names
        /// from.
        /// </summary>
        private readonly string m_xmaFileName;
        private bool m_HasCustomLipsync;

        public XMAEncoder(bwWaveFile waveFile, WaveProperties waveProperties, string platform, bool isBigEndian, string outputDirectory, uint streamingBlockBytes)
            : base(waveFile, waveProperties, platform, isBigEndian, outputDirectory, streamingBlockBytes)
        {
            // Replace is case-sensitive, so upper-casing first lets a source ending in ".wav" in
            // any case match ".WAV".
            m_xmaFileName = WaveFile.FileName.ToUpper().Replace(".WAV", ".XMA");
            m_HasCustomLipsync = waveProperties.BuiltAsset.CustomLipsync;
        }

        /// <summary>
        /// The order matters: BuildXmaFile produces or copies the .XMA file, the existence check
        /// turns a tool that exits cleanly without output into an exception, and only then does
        /// WriteChunks read it.
        /// </summary>
        public override void Encode()
        {                        
            // Generate the XMA file
            BuildXmaFile();

            // Check if the XMA file has been created
            if (!File.Exists(m_xmaFileName))
            {
                throw new Exception("XMA file not found " + m_xmaFileName);
            }

            // Write out the various chunks
            WriteChunks();
        }

        /// <summary>
        /// Runs one encoder process per entry, all at once, writing outputFiles[i] at quality
        /// compressionSettings[i]; the two arrays must have matching length and order. Every
        /// process is awaited before any exit code is checked, so no process is still writing when
        /// outputs are deleted. One nonzero exit code deletes all outputs and throws.
        /// </summary>
        private void EncodeXmaFileMultiple(string inputFile, int blockSize, int[] compressionSettings, string[] outputFiles)
        {
            // Execute the following command
            // xma2encode input.xma /blocksize blockSize /quality c /loopwholefile /verbose /targetfile output            
            int fileCount = compressionSettings.Length;


            ProcessStartInfo[] processInfoArray = new ProcessStartInfo[fileCount];

            StringBuilder stringBuilder = new StringBuilder();
            stringBuilder.Append("\"");
            stringBuilder.Append(inputFile);
            stringBuilder.Append("\"");
            stringBuilder.Append(" /BlockSize ");
            stringBuilder.Append(blockSize);

            // Streaming assets loop the whole file; non-streaming ones keep the loop points stored
            // in the WAV.
            if (StreamingBlockBytes != 0)
            {
                stringBuilder.Append(" /LoopWholeFile");
            }
            else
            {
                stringBuilder.Append(" /UseLoopPoints");
            }
            stringBuilder.Append(" /Verbose");
            // /TargetFile is left last so each process can append its own quoted output path right
            // after it, followed by its quality.
            stringBuilder.Append(" /TargetFile");

            string standardOptions = stringBuilder.ToString();
            Process[] processArray = new Process[fileCount];

            for (int i=0; i < fileCount; i++)
            {
                processInfoArray[i] = new ProcessStartInfo("XMA2Encode.exe");
                processInfoArray[i].Arguments = standardOptions + " \"" + outputFiles[i] + "\" /Quality " + compressionSettings[i];

                Console.WriteLine(processInfoArray[i].Arguments);
                processInfoArray[i].CreateNoWindow = true;
                processInfoArray[i].UseShellExecute = false;
                processInfoArray[i].RedirectStandardError = true;
                processInfoArray[i].RedirectStandardOutput = true;

                processArray[i] = new Process();
                // With several processes running, their output lines reach the console
                // interleaved.
                processArray[i].OutputDataReceived += OutputDataReceived;
                processArray[i].ErrorDataReceived += ErrorDataReceived;
                processArray[i].StartInfo = processInfoArray[i];
                processArray[i].Start();
                // Asynchronous reads start only after Start and keep both redirected pipes
                // drained, so a verbose process cannot stall on a full buffer while the wait loop
                // below blocks.
                processArray[i].BeginOutputReadLine();
                processArray[i].BeginErrorReadLine();
            }

            for (int i = 0; i < fileCount; i++)
            {                
                // Wait for Xma2Encode.exe to finish executing
                processArray[i].WaitForExit();
            }

            for (int i = 0; i < fileCount; i++)
            {
                if (processArray[i].ExitCode != 0)
                {
                    Array.ForEach(outputFiles, File.Delete);
                    throw new Exception("xma2encode.exe returned " + processArray[i].ExitCode);
                }
            }
        }

        /// <summary>
        /// Produces the .XMA file at m_xmaFileName, either by one direct tool run or by a
        /// multi-pass search over quality settings.
        /// </summary>
        private void BuildXmaFile()
        {
            int blockSize = WaveProperties.BuiltAsset.BlockSize;
            // Zero means unset and falls back to a block size of 2.
            if (blockSize == 0)
            {
                blockSize = 2;
            }

            int compression = WaveProperties.BuiltAsset.Compression;

            string encoding = WaveProperties.BuiltAsset.IterativeEncoding;

            string inputFile = WaveFile.FileName;

            // Only non-streaming assets use multiple passes. A null or empty IterativeEncoding
            // still enables them with the default range; only the value "disabled", in any letter
            // case, turns them off.
            bool doMultipleEncode = (StreamingBlockBytes == 0 && !string.Equals(encoding, "disabled", StringComparison.OrdinalIgnoreCase));

            if (doMultipleEncode)
            {
                // Multiple passes

                int compressionMin = compression - 3;
                // The default range starts 3 below and ends 15 above the requested quality.
                int compressionMax = compression + 15;
                if (!String.IsNullOrEmpty(encoding))
                {
                    // The "decrease" and "increase" keys override each side of the range. Math.Abs
                    // makes a negative value act like its positive one, and a non-numeric value
                    // makes Int32.Parse throw.
                    var encodingOptions = rage.ToolLib.Utility.ParseKeyValueString(encoding);
                    if (encodingOptions.ContainsKey("decrease"))
                    {
                        compressionMin = compression - Math.Abs(Int32.Parse(encodingOptions["decrease"]));
                    }
                    if (encodingOptions.ContainsKey("increase"))
                    {
                        compressionMax = compression + Math.Abs(Int32.Parse(encodingOptions["increase"]));
                    }
                }
                // Figure out the file to rename...
                string outputFileNoExtension = inputFile.Substring(0, inputFile.Length - 4);

                // Both ends are clamped to the quality range 1 to 100.
                compressionMin = Math.Max(1, compressionMin);
                compressionMax = Math.Min(100, compressionMax);

                // Settings run from compressionMin to compressionMax - 1. For example, compression
                // 50 with the defaults gives 47 to 65, 18 iterations and settings 47 through 64.
                // If the range collapses, one pass still runs at compressionMin.
                int iterations = Math.Max(1, compressionMax - compressionMin);

                string[] encodingOutputFiles = new string[iterations];
                int[] encodingCompression = new int[iterations];
                int baseEncodingIndex = 0;

                for (int i = 0; i < iterations; i++)
                {
                    encodingCompression[i] = compressionMin + i;
                    encodingOutputFiles[i] = outputFileNoExtension+"_comp_"+encodingCompression[i]+".xma";
                    // If the requested setting falls outside the clamped range, baseEncodingIndex
                    // stays 0.
                    if (encodingCompression[i] == compression)
                    {
                        baseEncodingIndex = i;                     
                    }
                }
                EncodeXmaFileMultiple(inputFile, blockSize, encodingCompression, encodingOutputFiles);

                // Index 0 holds the lowest quality setting. The loop keeps the last, and so
                // highest, setting whose file has exactly that size. For example, if settings 47
                // to 52 all give 40960 bytes and 53 gives more, setting 52 is used.
                FileInfo lowestQualityFile = new FileInfo(encodingOutputFiles[0]);
                string selectedFile = encodingOutputFiles[0];
                FileInfo baseFile = new FileInfo(encodingOutputFiles[baseEncodingIndex]);
                for (int i = 0; i < iterations; i++)
                {
                    FileInfo encodedFile = new FileInfo(encodingOutputFiles[i]);
                    if (encodedFile.Length == lowestQualityFile.Length)
                    {
                        selectedFile = encodingOutputFiles[i];
                    }
                }
                // The reported saving compares the requested setting's output with the lowest
                // setting's output.
                Console.WriteLine("Using encoded file {0} - saved {1} bytes", selectedFile, baseFile.Length - lowestQualityFile.Length);
                // Copy the file over
                if (File.Exists(m_xmaFileName))
                {
                    // The existing target is removed first because File.Copy without overwrite
                    // throws when the destination exists.
                    Console.WriteLine("Deleting {0}", m_xmaFileName);
                    File.Delete(m_xmaFileName);
                }
                File.Copy(selectedFile, m_xmaFileName);
                Console.WriteLine("Copied to {0}", m_xmaFileName);

                foreach (string encodingOutput in encodingOutputFiles)
                {
                    // A failed cleanup only warns, so a leftover temporary file does not fail a
                    // build whose result is already in place.
                    try
                    {
                        Console.WriteLine("Deleting temp file {0}", encodingOutput);
                        File.Delete(encodingOutput);
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine("Warning: XMA encoder failed to clean up temporary file: " + encodingOutput+" "+e.Message);
                    }
                }

            }
            else
            {
                // Single pass

                // Execute the following command
                // xma2encode input.xma /blocksize blockSize /quality compression /loopwholefile /verbose
                var processInfo = new ProcessStartInfo("XMA2Encode.exe");

                StringBuilder stringBuilder = new StringBuilder();
                stringBuilder.Append("\"");
                stringBuilder.Append(inputFile);
                stringBuilder.Append("\"");
                stringBuilder.Append(" /BlockSize ");
                stringBuilder.Append(blockSize);
                // A compression of zero passes no /Quality option at all.
                if (compression != 0)
                {
                    stringBuilder.Append(" /Quality ");
                    stringBuilder.Append(compression);
                }
                if (StreamingBlockBytes != 0)
                {
                    stringBuilder.Append(" /LoopWholeFile");
                }
                else
                {
                    stringBuilder.Append(" /UseLoopPoints");
                }
                // No /TargetFile is passed here, so the output location is left to the tool;
                // Encode then requires the file at m_xmaFileName.
                stringBuilder.Append(" /Verbose");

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

                // Wait for Xma2Encode.exe to finish executing
                process.WaitForExit();
                // Unlike the multi-pass path, nothing is deleted when this run fails.
                if (process.ExitCode != 0)
                {
                    throw new Exception("xma2encode.exe returned " + process.ExitCode);
                }
            }
        }

        // For debugging
        private static void ErrorDataReceived(object sender, DataReceivedEventArgs e)
        {
            // This encoder sends the tool's error lines to standard output as well.
            Console.Out.WriteLine(e.Data);
        }

        // For debugging
        private static void OutputDataReceived(object sender, DataReceivedEventArgs e)
        {
            Console.Out.WriteLine(e.Data);
        }

        /// <summary>
        /// Reads the encoded file, fills the built-asset properties and writes chunk files named
        /// after the .XMA file with the chunk type as extension. OutputDirectory is joined by plain
        /// concatenation, so it must end with a separator.
        /// </summary>
        private void WriteChunks()
        {           
            // Load the XMA file and get some data from it
            bwWaveFile xmaFile = new bwWaveFile(m_xmaFileName, false);

            string outputFileNoExtension = Path.GetFileNameWithoutExtension(m_xmaFileName);            

            // The cast requires the encoded file's format chunk to be a bwXMAFormatChunk, or an
            // InvalidCastException is thrown.
            var xmaFormatChunk = (bwXMAFormatChunk) xmaFile.Format;

            WaveProperties.BuiltAsset.Size = (uint) xmaFile.Data.RawData.Length;
            WaveProperties.BuiltAsset.NumberOfSamples = xmaFormatChunk.SamplesEncoded;
            // SampleRate must be set here, before the marker loop below divides by it.
            WaveProperties.BuiltAsset.SampleRate = (int) WaveFile.Format.SampleRate;

            WaveFormatChunk formatChunk = new WaveFormatChunk();

            // For streaming sounds the loop end point is used as the length so that the block alignment
            // works when looping around; otherwise the encoded sample count is used.
            formatChunk.LengthSamples = StreamingBlockBytes != 0 ? PlatformSpecific.FixEndian(xmaFormatChunk.LoopBegin + xmaFormatChunk.LoopLength, Platform) : PlatformSpecific.FixEndian(xmaFormatChunk.SamplesEncoded, Platform);            

            // Use the WAV loop info - XMA inserts spurious looping information to ensure a nice clean loop...
            if (WaveFile.Sample != null && WaveFile.Sample.Loops.Count == 1)
            {                
                // Only a WAV with exactly one loop supplies a loop start; no loop or several loops
                // give -1.
                formatChunk.LoopPointSamples = (int)PlatformSpecific.FixEndian(WaveFile.Sample.Loops[0].Start, Platform);
            }
            else
            {
                formatChunk.LoopPointSamples = -1;
            }
                        
            // The ushort cast keeps only the low 16 bits, so a rate above 65535 wraps.
            formatChunk.SampleRate = PlatformSpecific.FixEndian((ushort)WaveFile.Format.SampleRate, Platform);
            formatChunk.Format = (byte)AudioCodec.XMA;

            formatChunk.Headroom = PlatformSpecific.FixEndian((ushort)WaveProperties.BuiltAsset.HeadRoom, Platform);
            formatChunk.FirstPeakSample = PlatformSpecific.FixEndian((ushort)WaveProperties.BuiltAsset.FirstPeakSample, Platform);

            // Loop Begin/End are encoded as unsigned bits after we have shifted down 7 bits (the XMA encoding size is 128 samples)
            uint loopBegin = xmaFormatChunk.LoopBegin / 128;
            // The value must be a whole multiple of 128 and must fit 16 bits after division.
            // LoopBegin 384 stores 3, while 400 gives 3 * 128 = 384, which is not 400, so it falls
            // back to 0 with a warning.
            if (loopBegin > 0xFFFF || (loopBegin * 128) != xmaFormatChunk.LoopBegin)
            {
                Console.Error.WriteLine("Warning: Invalid loop begin: " + loopBegin);
                loopBegin = 0;
            }
            formatChunk.LoopBegin = PlatformSpecific.FixEndian((ushort)loopBegin, Platform);

            // The loop end is begin plus length, checked the same way as the loop begin.
            uint loopEnd = (xmaFormatChunk.LoopBegin + xmaFormatChunk.LoopLength) / 128;
            if (loopEnd > 0xFFFF || (loopEnd * 128) != (xmaFormatChunk.LoopBegin + xmaFormatChunk.LoopLength))
            {
                Console.Error.WriteLine("Warning: Invalid loop end: " + loopEnd);
                loopEnd = 0;
            }            
            formatChunk.LoopEnd = PlatformSpecific.FixEndian((ushort)loopEnd, Platform);
            
            // Play Begin is stored in a 8-bit unsigned integer scaled by 128 samples so we need up to 255 * 128 samples
            uint playBegin = xmaFormatChunk.PlayBegin / 128;
            // The limit 0xFF allows at most 255 blocks, which is 32640 samples.
            if (playBegin > 0xFF || (playBegin * 128) != xmaFormatChunk.PlayBegin)
            {
                Console.WriteLine("Warning: Invalid play begin: " + playBegin);
                playBegin = 0;
            }
            // A single byte has no byte order, so no FixEndian call is needed.
            formatChunk.PlayBegin = (byte)playBegin;

            // Play End is stored in a 16-bit unsigned integer scaled by 128 samples so we need up to 65535 * 128 samples
            uint playEnd = (xmaFormatChunk.PlayBegin + xmaFormatChunk.PlayLength) / 128;
            // The play end is begin plus length, and it must land on a 128-sample boundary within
            // 16 bits.
            if (playEnd > 0xFFFF || (playEnd * 128) != (xmaFormatChunk.PlayBegin + xmaFormatChunk.PlayLength))
            {
                Console.Out.WriteLine("warning: Invalid play end: " + playEnd);
                playEnd = 0;
            }

            Console.Out.WriteLine("Samples Encoded: {0} play begin: {1} play end: {2} loop begin {3} loop end {4}", xmaFormatChunk.SamplesEncoded, xmaFormatChunk.PlayBegin, xmaFormatChunk.PlayBegin + xmaFormatChunk.PlayLength, xmaFormatChunk.LoopBegin, xmaFormatChunk.LoopBegin + xmaFormatChunk.LoopLength);
                        
            formatChunk.PlayEnd = PlatformSpecific.FixEndian((ushort)playEnd, Platform);

            formatChunk.HasCustomLipsync = m_HasCustomLipsync;

            formatChunk.Serialize(OutputDirectory + outputFileNoExtension + "." + (Chunks.TYPE.FORMAT).ToString("g"));

            // The DATA chunk is the encoded file's raw data section, written unchanged with no
            // byte-order conversion.
            FileStream outFile = new FileStream(OutputDirectory + outputFileNoExtension + "." + (Chunks.TYPE.DATA).ToString("g"), FileMode.Create, FileAccess.Write);
            BinaryWriter outWriter = new BinaryWriter(outFile);
            outWriter.Write(xmaFile.Data.RawData);
            outWriter.Close();
            outFile.Close();            

            // The seek chunk's bytes are copied as they are.
            bwGenericChunk seektableChunk = (bwGenericChunk) xmaFile.GetChunkByName("seek");
            outFile = new FileStream(OutputDirectory + outputFileNoExtension + "." + (Chunks.TYPE.SEEK).ToString("g"), FileMode.Create, FileAccess.Write);
            outWriter = new BinaryWriter(outFile);
            outWriter.Write(seektableChunk.Bytes);
            outWriter.Close();
            outFile.Close();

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
                    // AddOrUpdateChunk reports success; on success the new entry is looked up
                    // again by name.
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
                // One pass fills two outputs: millisecond entries on the property chunk and sample
                // positions in the serialized META_MARKER chunk.
                WaveMetadataMarkerChunk markerChunk = new WaveMetadataMarkerChunk(Platform);
                foreach (bwMarker marker in WaveFile.Markers)
                {
                    // Converts samples to milliseconds with the rate set above; position 22050 at
                    // 44100 Hz gives 22050 / 44.1 = 500. The uint cast drops any fraction.
                    var milliseconds = (uint)(marker.Position / (WaveProperties.BuiltAsset.SampleRate / 1000.0f));
                    chunk.AddMarker(marker.Name, milliseconds.ToString());

                    markerChunk.Add(marker.Name, marker.Position);
                }
                markerChunk.Serialize(OutputDirectory + outputFileNoExtension + "." + (Chunks.TYPE.META_MARKER).ToString("g"));
            }
        }
    }
}
