using System;
using System.Collections.Generic;
using System.IO;
using audAssetBuilderCommon;

namespace WaveEncoder
{
    public class MP3Parser
    {
        // Tables and Constants 
        static readonly int[] ms_mpegVersionTable = { 2, -1, 1, 0 };
        static readonly int[] ms_mpegLayerTable = { -1, 2, 1, 0 };
        /// <summary>
        /// Padding slot size per layer index: 4 bytes for Layer I, 1 byte otherwise.
        /// </summary>
        static readonly int[] ms_mpegSlotBytes = { 4, 1, 1 };

        static readonly int[][] ms_mpeg1BitrateTable = new int[][]
        {
            new int[] {-1, -1, -1},
            new int[] {32, 32, 32},
            new int[] {64, 48, 40},
            new int[] {96, 56, 48},
            new int[] {128, 64, 56},
            new int[] {160, 80, 64},
            new int[] {192, 96, 80},
            new int[] {224, 112, 96},
            new int[] {256, 128, 112},
            new int[] {288, 160, 128},
            new int[] {320, 192, 160},
            new int[] {352, 224, 192},
            new int[] {384, 256, 224},
            new int[] {416, 320, 256},
            new int[] {448, 384, 320},
            new int[] {-1, -1, -1}            
        };

        static readonly int[][] ms_mpeg2BitrateTable = new int[][]
        {
            new int[] {-1, -1, -1},
            new int[] {32, 8, 8},
            new int[] {48, 16, 16},
            new int[] {56, 24, 24},
            new int[] {64, 32, 32},
            new int[] {80, 40, 40},
            new int[] {96, 48, 48},
            new int[] {112, 56, 56},
            new int[] {128, 64, 64},
            new int[] {144, 80, 80},
            new int[] {160, 96, 96},
            new int[] {176, 112, 112},
            new int[] {192, 128, 128},
            new int[] {224, 144, 144},
            new int[] {256, 160, 160},
            new int[] {-1, -1, -1}            
        };

        /// <summary>
        /// Rows are the two sample-rate bits, columns the version index; the last row is reserved.
        /// </summary>
        static readonly int[][] ms_mpegSampleRateTable = new int[][]
        {
            new int[] {44100, 22050, 11025},
            new int[] {48000, 24000, 12000},
            new int[] {32000, 16000, 8000},
            new int[] {-1, -1, -1},
        };

        private enum audMpegVersions
        {
            Mpeg1 = 0,
            Mpeg2 = 1,
            Mpeg2_5 = 2,
        }

        private enum audMpegLayers
        {
            Layer1 = 0,
            Layer2 = 1,
            Layer3 = 2,
        }
        
        // Functions
        static public void GenerateSeekTable(string mp3File, string seekFile, string platform)
        {
            // Reads the whole MP3 into memory; the int cast limits it to files under 2 GB.
            FileStream file = new FileStream(mp3File, FileMode.Open, FileAccess.Read);
            byte[] data = new byte[file.Length];
            file.Read(data, 0, (int)file.Length);
            file.Close();

            List<UInt16> seekTable = GenerateSeekTable(data);

            // CreateNew throws if the seek file already exists.
            file = new FileStream(seekFile, FileMode.CreateNew, FileAccess.Write);
            BinaryWriter fileData = new BinaryWriter(file);

            for (int i = 0; i < seekTable.Count; i++)
            {
                // Each entry is one frame's byte length, written in the platform's byte order.
                fileData.Write(PlatformSpecific.FixEndian(seekTable[i], platform));
            }
            fileData.Close();
            file.Close();
        }       

        // Important functions
        static List<UInt16> GenerateSeekTable(byte[] mp3Data)
        {
            List<UInt16> seekTable = new List<UInt16>();

            // Scan through the MP3 data
            for (int i = 0; i < mp3Data.Length - 2; i++)
            {
                // Attempt to locate the beginning of a MPEG frame by locating the 
                // frame sync (0xFF) bits.                    
                if (mp3Data[i] == 0xFF && (mp3Data[i + 1] & 0xE0) == 0xE0)
                {
                    // Extract the version bits
                    int versionVal = (mp3Data[i + 1] >> 3) & 0x3;

                    // Make sure the version is valid and a supported type.
                    int version = ms_mpegVersionTable[versionVal];
                    if (version == -1)
                    {
                        throw new Exception("Invalid MPEG version");
                    }

                    // Extract the layer bits and make sure the layer is valid and supported
                    int layerVal = (mp3Data[i + 1] >> 1) & 0x3;
                    int layer = ms_mpegLayerTable[layerVal];
                    if (layer < 0)
                    {
                        throw new Exception("Error: Invalid MPEG layer");
                    }

                    // Extract the bit rate bits and use the appropriate bitrate table to 
                    // look up the actual bit rate.
                    int bitrateVal = (mp3Data[i + 2] >> 4) & 0xF;
                    int bitrate;
                    // Version index 0 is MPEG-1; MPEG-2 and 2.5 share the second table.
                    if (version == (int)audMpegVersions.Mpeg1)
                        bitrate = ms_mpeg1BitrateTable[bitrateVal][layer] * 1000;
                    else
                        bitrate = ms_mpeg2BitrateTable[bitrateVal][layer] * 1000;

                    // Check if the bit rate is valid
                    if (bitrate < 0)
                    {
                        throw new Exception("Error: Invalid MPEG bitrate");
                    }

                    // Extract the sampling rate bits and use the mpeg tables to 
                    // look up the actual sampling rate.
                    int sampleRateVal = (mp3Data[i + 2] >> 2) & 0x3;
                    int sampleRate = ms_mpegSampleRateTable[sampleRateVal][version];
                    if (sampleRate < 0)
                    {
                        throw new Exception("Error: Invalid MPEG sample rate");
                    }

                    // Extract the padding bit
                    int paddingBit = (mp3Data[i + 2] >> 1) & 0x01;
                    int paddingSlotBytes = paddingBit * ms_mpegSlotBytes[layer];

                    // Samples per frame; MPEG-2 and 2.5 Layer III frames hold half as many
                    int samplesPerFrame = (version != (int)audMpegVersions.Mpeg1 && layer == (int)audMpegLayers.Layer3) ? 576 : 1152;

                    // Calculate frame length
                    int frameLength = ((samplesPerFrame / 8 * bitrate) / sampleRate) + paddingSlotBytes;

                    seekTable.Add((ushort)frameLength);
                    // Skips to the next frame; the loop's own increment supplies the final +1.
                    i = i + frameLength - 1;
                }                        
            }

            return seekTable;
        }
    }
}
