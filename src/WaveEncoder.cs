/*
 * Turns flag/value pairs from the command line into paths, a platform and an optional streaming
 * block size. It then loads the wave and its XML properties, runs the platform's encoder and
 * serializes the same properties object back over the file it came from. The constructor checks
 * only that the arguments pair up and that the four required values are present; Execute checks
 * the platform name later. The encoder receives the properties object itself, so its changes reach
 * the file only because the save follows Encode.
 */
using System;
using System.IO;
using System.Xml.Serialization;
using Wavelib;
using audAssetBuilderProperties;

namespace WaveEncoder
{
    /// <summary>
    /// Reads the command line, runs the platform's encoder on the wave and writes the properties
    /// the encoder filled in back to their file.
    /// </summary>
    public class WaveEncoder
    {
        private const string Usage = "Usage: WaveEncoder -wave FILE -properties FILE -platform XBOX360|PS3 -output DIR [-streamingblockbytes N]";

        private readonly string m_waveFile;
        private readonly string m_propertiesFile;
        private readonly string m_platform;
        private readonly string m_outputDirectory;
        private readonly uint m_streamingBlockBytes;

        public WaveEncoder(string[] args)
        {
            // Steps two at a time, so an odd count throws: for '-wave a.wav -platform' the loop
            // reaches i = 2, where i + 1 equals the length 3. Flag names are case-insensitive, and
            // a repeated flag keeps its last value.
            for (int i = 0; i < args.Length; i += 2)
            {
                if (i + 1 == args.Length)
                {
                    throw new ArgumentException("Missing value for " + args[i] + "\n" + Usage);
                }
                switch (args[i].ToLower())
                {
                    case "-wave":
                        m_waveFile = args[i + 1];
                        break;
                    case "-properties":
                        m_propertiesFile = args[i + 1];
                        break;
                    case "-platform":
                        m_platform = args[i + 1];
                        break;
                    case "-output":
                        // The encoders concatenate the directory with file names.
                        m_outputDirectory = args[i + 1].EndsWith(Path.DirectorySeparatorChar.ToString()) ? args[i + 1] : args[i + 1] + Path.DirectorySeparatorChar;
                        break;
                    case "-streamingblockbytes":
                        // Throws on a negative or non-numeric value; when the flag is left out,
                        // the field keeps 0.
                        m_streamingBlockBytes = UInt32.Parse(args[i + 1]);
                        break;
                    default:
                        throw new ArgumentException("Unknown argument " + args[i] + "\n" + Usage);
                }
            }
            if (m_waveFile == null || m_propertiesFile == null || m_platform == null || m_outputDirectory == null)
            {
                throw new ArgumentException(Usage);
            }
        }

        public void Execute()
        {
            var waveFile = new bwWaveFile(m_waveFile, false);
            var serializer = new XmlSerializer(typeof(WaveProperties));
            WaveProperties waveProperties;
            using (var reader = File.OpenRead(m_propertiesFile))
            {
                waveProperties = (WaveProperties)serializer.Deserialize(reader);
            }

            Encoder encoder;
            // Unlike the flag names, the platform value is matched case-sensitively, so 'ps3'
            // passes the constructor but throws here.
            switch (m_platform)
            {
                case "XBOX360":
                    encoder = new XMAEncoder(waveFile, waveProperties, m_platform, true, m_outputDirectory, m_streamingBlockBytes);
                    break;
                case "PS3":
                    encoder = new PS3Encoder(waveFile, waveProperties, m_platform, true, m_outputDirectory, m_streamingBlockBytes);
                    break;
                default:
                    throw new ArgumentException("Unknown platform " + m_platform);
            }
            encoder.Encode();

            // The encoder fills in the sizes, sample rate and markers.
            using (var writer = File.Create(m_propertiesFile))
            {
                // Reached only after Encode returns, so an encoder exception leaves the properties
                // file as it was read.
                serializer.Serialize(writer, waveProperties);
            }
        }
    }
}
