using System.IO;
using System.Linq;
using Xunit;

namespace WaveEncoder.Tests
{
    public class XMAEncoderTests
    {
        private const string Args = "-wave TONE.WAV -properties TONE.xml -platform XBOX360 -output OUT";

        [Fact]
        public void Streamed_EncodesOnceAndWritesBigEndianChunks()
        {
            using (var run = new WaveRun())
            {
                run.WriteWave(16000, null, false);
                run.WriteProperties("<Compression>20</Compression>");

                Assert.Equal(0, run.Start(Args + " -streamingblockbytes 2048"));

                Assert.Single(run.Output.Split('\n'), l => l.StartsWith("Encoded"));
                Assert.Equal(2048, run.Read("OUT/TONE.DATA").Length);
                Assert.Equal(4, run.Read("OUT/TONE.SEEK").Length);
                // The whole-file loop gives the length; then the sample rate and no loop point.
                byte[] format = run.Read("OUT/TONE.FORMAT");
                Assert.Equal(new byte[] { 0, 0, 0x10, 0, 0xFF, 0xFF, 0xFF, 0xFF, 0xAC, 0x44 }, format.Take(10));
                Assert.Equal("2048", run.Property("Size"));
                Assert.Equal("4096", run.Property("NumberOfSamples"));
                Assert.Equal("44100", run.Property("SampleRate"));
            }
        }

        [Fact]
        public void Iterative_PicksHighestQualityAsSmallAsTheLowest()
        {
            using (var run = new WaveRun())
            {
                run.WriteWave(16000, null, false);
                // Qualities 18 to 27; the stand-in needs a second packet from 25.
                run.WriteProperties("<Compression>20</Compression><IterativeEncoding>decrease=-2,increase=8</IterativeEncoding>");

                Assert.Equal(0, run.Start(Args));

                Assert.Contains("/Quality 18\n", run.Output);
                Assert.Contains("/Quality 27\n", run.Output);
                Assert.DoesNotContain("/Quality 28\n", run.Output);
                Assert.Contains("Using encoded file TONE_comp_24.xma", run.Output);
                Assert.Empty(Directory.GetFiles(run.Folder, "*_comp_*"));
                Assert.True(File.Exists(Path.Combine(run.Folder, "TONE.XMA")));
                Assert.Equal(2048, run.Read("OUT/TONE.DATA").Length);
                Assert.Equal("2048", run.Property("Size"));
            }
        }

        [Theory]
        [InlineData(2, "", 1, 16)]
        [InlineData(99, "increase=4", 96, 99)]
        public void Iterative_QualityRangeIsClamped(int compression, string encoding, int first, int last)
        {
            using (var run = new WaveRun())
            {
                run.WriteWave(16000, null, false);
                run.WriteProperties("<Compression>" + compression + "</Compression><IterativeEncoding>" + encoding + "</IterativeEncoding>");

                Assert.Equal(0, run.Start(Args));

                Assert.Contains("/Quality " + first + "\n", run.Output);
                Assert.Contains("/Quality " + last + "\n", run.Output);
                Assert.DoesNotContain("/Quality " + (first - 1) + "\n", run.Output);
                Assert.DoesNotContain("/Quality " + (last + 1) + "\n", run.Output);
            }
        }

        [Fact]
        public void Markers_ReplaceEarlierOnesInMilliseconds()
        {
            using (var run = new WaveRun())
            {
                run.WriteWave(16000, 128, true);
                run.WriteProperties("<IterativeEncoding>disabled</IterativeEncoding><Chunks><Chunk Name=\"MARKERS\"><ChunkMarkers><Marker Name=\"OLD\" Value=\"1\" /></ChunkMarkers></Chunk></Chunks>");

                Assert.Equal(0, run.Start(Args));

                Assert.Equal(new[] { "HIT=50" }, run.Markers());
                Assert.Equal(new byte[] { 0, 0, 0, 1, (byte)'H', (byte)'I', (byte)'T', 0, 0, 0, 0x08, 0x9D }, run.Read("OUT/TONE.META_MARKER"));
                // Loop point 128, loop begin block 1, loop end block 32.
                byte[] format = run.Read("OUT/TONE.FORMAT");
                Assert.Equal(128, WaveRun.BigEndian16(format, 6));
                Assert.Equal(1, WaveRun.BigEndian16(format, 12));
                Assert.Equal(32, WaveRun.BigEndian16(format, 14));
            }
        }

        [Fact]
        public void UnalignedLoopBegin_WarnsAndFallsBackToZero()
        {
            using (var run = new WaveRun())
            {
                run.WriteWave(16000, 100, false);
                run.WriteProperties("<IterativeEncoding>disabled</IterativeEncoding>");

                Assert.Equal(0, run.Start(Args));

                Assert.Contains("Warning: Invalid loop begin", run.Errors);
                byte[] format = run.Read("OUT/TONE.FORMAT");
                Assert.Equal(0, WaveRun.BigEndian16(format, 12));
                Assert.Equal(32, WaveRun.BigEndian16(format, 14));
            }
        }
    }
}
