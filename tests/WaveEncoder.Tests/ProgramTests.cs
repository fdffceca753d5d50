using Xunit;

namespace WaveEncoder.Tests
{
    public class ProgramTests
    {
        [Theory]
        [InlineData("-wave TONE.WAV -properties TONE.xml -platform PS2 -output OUT", "Unknown platform PS2")]
        [InlineData("-wave MISSING.WAV -properties TONE.xml -platform PS3 -output OUT", "MISSING.WAV")]
        [InlineData("-wave TONE.WAV -properties TONE.xml -platform", "Missing value for -platform")]
        public void Failure_PrintsErrorAndExitsWithMinusOne(string args, string error)
        {
            using (var run = new WaveRun())
            {
                run.WriteWave(16000, null, false);
                run.WriteProperties("");

                Assert.Equal(255, run.Start(args));
                Assert.Contains(error, run.Errors);
            }
        }
    }
}
