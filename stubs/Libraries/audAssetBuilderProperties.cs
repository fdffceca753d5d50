// Replacement for the audAssetBuilderProperties library, which can't be had here: a wave's built
// asset properties, read from and written back to XML with XmlSerializer.
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;

namespace audAssetBuilderProperties
{
    public class WaveProperties
    {
        public BuiltAssetProperties BuiltAsset { get; set; } = new BuiltAssetProperties();
    }

    public class BuiltAssetProperties
    {
        public int Compression { get; set; }
        public int BlockSize { get; set; }
        public string IterativeEncoding { get; set; }
        public int HeadRoom { get; set; }
        public int FirstPeakSample { get; set; }
        public bool CustomLipsync { get; set; }
        public bool ForceInternalEncoder { get; set; }
        public bool PreserveTransient { get; set; }
        public bool DisableLooping { get; set; }
        public int SampleRate { get; set; }
        public uint Size { get; set; }
        public uint NumberOfSamples { get; set; }

        [XmlArrayItem("Chunk")]
        public List<ChunkProperties> Chunks { get; set; } = new List<ChunkProperties>();

        public bool AddOrUpdateChunk(string name, int size)
        {
            ChunkProperties chunk = Chunks.FirstOrDefault(c => c.Name == name);
            if (chunk == null)
            {
                chunk = new ChunkProperties { Name = name };
                Chunks.Add(chunk);
            }
            chunk.Size = size;
            return true;
        }
    }

    public class ChunkProperties
    {
        [XmlAttribute]
        public string Name { get; set; }

        [XmlAttribute]
        public int Size { get; set; }

        [XmlArrayItem("Marker")]
        public List<MarkerProperties> ChunkMarkers { get; set; } = new List<MarkerProperties>();

        public void AddMarker(string name, string value)
        {
            ChunkMarkers.Add(new MarkerProperties { Name = name, Value = value });
        }
    }

    public class MarkerProperties
    {
        [XmlAttribute]
        public string Name { get; set; }

        [XmlAttribute]
        public string Value { get; set; }
    }
}
