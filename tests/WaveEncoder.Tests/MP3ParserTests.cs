/*
 * Feeds MP3Parser.GenerateSeekTable hand-built frames and checks the PS3 seek table byte for byte,
 * or the message of the exception a bad header raises. Each frame is its header bytes followed by
 * zeros, and the frames are written back to back to a temp file whose table is written beside it.
 * Both files are deleted in finally, also when the parser throws.
 */
using System;
using System.IO;
using Xunit;

namespace WaveEncoder.Tests
{
    public class MP3ParserTests
    {
        private static byte[] SeekTable(params byte[][] frames)
        {
            string mp3 = Path.GetTempFileName(), seek = mp3 + ".SEEKTABLE";
            try
            {
                using (var file = File.Create(mp3))
                {
                    foreach (byte[] frame in frames)
                    {
                        file.Write(frame, 0, frame.Length);
                    }
                }
                MP3Parser.GenerateSeekTable(mp3, seek, "PS3");
                return File.ReadAllBytes(seek);
            }
            finally
            {
                File.Delete(mp3);
                File.Delete(seek);
            }
        }

        private static byte[] Frame(int length, params byte[] header)
        {
            var frame = new byte[length];
            header.CopyTo(frame, 0);
            return frame;
        }

        [Fact]
        public void FrameLengths_CountPaddingAndAreBigEndianForPS3()
        {
            // MPEG-1 Layer III, 128 kbps, 44100 Hz: 417 bytes, 418 with the padding bit.
            byte[] table = SeekTable(Frame(417, 0xFF, 0xFB, 0x90), Frame(418, 0xFF, 0xFB, 0x92), Frame(417, 0xFF, 0xFB, 0x90));

            // Two bytes per frame, holding its length: 0x01A1 = 417, 0x01A2 = 418.
            Assert.Equal(new byte[] { 0x01, 0xA1, 0x01, 0xA2, 0x01, 0xA1 }, table);
        }

        [Fact]
        public void Mpeg2Layer3Frames_HoldHalfTheSamples()
        {
            // MPEG-2 Layer III, 64 kbps, 22050 Hz: 576 samples in 208 bytes.
            byte[] table = SeekTable(Frame(208, 0xFF, 0xF3, 0x80), Frame(208, 0xFF, 0xF3, 0x80));

            // Each entry is still the frame's byte length: 0x00D0 = 208.
            Assert.Equal(new byte[] { 0x00, 0xD0, 0x00, 0xD0 }, table);
        }

        [Theory]
        [InlineData(0xE8, 0x90, "Invalid MPEG version")]
        [InlineData(0xF9, 0x90, "Invalid MPEG layer")]
        [InlineData(0xFB, 0xF0, "Invalid MPEG bitrate")]
        [InlineData(0xFB, 0x9C, "Invalid MPEG sample rate")]
        public void BadHeader_Throws(byte second, byte third, string error)
        {
            var exception = Assert.Throws<Exception>(() => SeekTable(Frame(417, 0xFF, second, third)));

            Assert.Contains(error, exception.Message);
        }
    }
}
