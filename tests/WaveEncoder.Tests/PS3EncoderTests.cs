/*
 * Runs the tool end to end for PS3 on a generated tone through the WaveRun helper, once without a
 * streaming block size and twice with one. The tests check the exit code, the log and the files
 * left in the run's folder. Without -streamingblockbytes, the test expects the MP3, its seek table
 * and a FORMAT chunk file. With it, the tests expect a seek table covering the data and marker
 * output, and a failed build when the encoder tool fails.
 */
using System.IO;
using Xunit;

namespace WaveEncoder.Tests
{
    public class PS3EncoderTests
    {
        private const string Args = "-wave TONE.WAV -properties TONE.xml -platform PS3 -output OUT";

        [Fact]
        public void NotStreamed_StoresHeadroomAndPreserveTransient()
        {
            using (var run = new WaveRun())
            {
                // Peak 16000 lies about 6 dB below full scale.
                run.WriteWave(16000, null, false);
                run.WriteProperties("<Compression>50</Compression><SampleRate>44100</SampleRate><PreserveTransient>true</PreserveTransient>");

                Assert.Equal(0, run.Start(Args));

                Assert.Equal(run.Read("TONE.DATA"), run.Read("TONE.DATA.mp3"));
                Assert.True(run.Read("TONE.SEEKTABLE").Length > 0);
                byte[] format = run.Read("OUT/TONE.FORMAT");
                // 20 · log10(32768 / 16000) ≈ 6.2, stored as 6.
                Assert.Equal(6, WaveRun.BigEndian16(format, 12));
                Assert.Equal(1, WaveRun.BigEndian16(format, 14));
            }
        }

        [Fact]
        public void Streamed_SeekTableCoversTheFramesAndMarkersAreWritten()
        {
            using (var run = new WaveRun())
            {
                run.WriteWave(16000, null, true);
                run.WriteProperties("<Compression>50</Compression><SampleRate>44100</SampleRate>");

                Assert.Equal(0, run.Start(Args + " -streamingblockbytes 2048"));

                Assert.Contains("Requested compression of 48kbps - 80kbps", run.Output);
                byte[] seekTable = run.Read("TONE.SEEKTABLE");
                int total = 0;
                // Each two-byte big-endian entry is one frame's length, so their sum must equal
                // the DATA size.
                for (int i = 0; i < seekTable.Length; i += 2)
                {
                    total += WaveRun.BigEndian16(seekTable, i);
                }
                Assert.Equal(run.Read("TONE.DATA").Length, total);
                Assert.False(File.Exists(Path.Combine(run.Folder, "TONE.DATA.mp3")));
                Assert.True(File.Exists(Path.Combine(run.Folder, "OUT/TONE.FORMAT")));
                // One marker takes 12 bytes: a 4-byte count, 'HIT' plus its terminator, and a
                // 4-byte position.
                Assert.Equal(12, run.Read("OUT/TONE.META_MARKER").Length);
                Assert.Equal(new[] { "HIT=50" }, run.Markers());
            }
        }

        [Fact]
        public void Streamed_EncoderFailureFailsTheBuild()
        {
            using (var run = new WaveRun())
            {
                run.WriteWave(16000, null, false);
                // Three channels, which the stream encoder can't take.
                byte[] wave = run.Read("TONE.WAV");
                // Offset 22 is the low byte of the channel count when 'fmt ' follows the 12-byte
                // RIFF header: 8 chunk header bytes plus the 2-byte format tag.
                wave[22] = 3;
                File.WriteAllBytes(Path.Combine(run.Folder, "TONE.WAV"), wave);
                run.WriteProperties("");

                Assert.Equal(255, run.Start(Args + " -streamingblockbytes 2048"));
                Assert.Contains("msenc.exe returned 1", run.Errors);
            }
        }
    }
}
