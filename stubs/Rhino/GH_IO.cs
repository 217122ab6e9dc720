// Stand-in for Grasshopper's GH_IO serializer: named string items and child chunks, kept as XML.
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace GH_IO.Serialization
{
    public interface GH_IWriter
    {
        void SetString(string name, string value);
        GH_IWriter CreateChunk(string name);
    }

    public interface GH_IReader
    {
        string Name { get; }
        bool ItemExists(string name);
        string GetString(string name);
        GH_IReader FindChunk(string name);
        List<GH_IReader> Chunks { get; }
    }

    public class GH_LooseChunk : GH_IWriter, GH_IReader
    {
        private readonly List<KeyValuePair<string, string>> items = new List<KeyValuePair<string, string>>();
        private readonly List<GH_LooseChunk> chunks = new List<GH_LooseChunk>();

        public GH_LooseChunk(string name) { Name = name ?? "chunk"; }

        public string Name { get; private set; }

        public void SetString(string name, string value)
        {
            items.RemoveAll(i => i.Key == name);
            items.Add(new KeyValuePair<string, string>(name, value));
        }

        public GH_IWriter CreateChunk(string name)
        {
            var chunk = new GH_LooseChunk(name);
            chunks.Add(chunk);
            return chunk;
        }

        public bool ItemExists(string name) => items.Any(i => i.Key == name);
        public string GetString(string name) => items.FirstOrDefault(i => i.Key == name).Value;
        public GH_IReader FindChunk(string name) => chunks.FirstOrDefault(c => c.Name == name);
        public List<GH_IReader> Chunks => chunks.Cast<GH_IReader>().ToList();

        public string Serialize_Xml() => ToXml().ToString();

        public bool Deserialize_Xml(string xml)
        {
            FromXml(XElement.Parse(xml));
            return true;
        }

        private XElement ToXml() => new XElement("chunk", new XAttribute("name", Name),
            items.Select(i => new XElement("item", new XAttribute("name", i.Key), i.Value ?? "")),
            chunks.Select(c => c.ToXml()));

        private void FromXml(XElement element)
        {
            Name = (string)element.Attribute("name");
            items.Clear();
            chunks.Clear();
            foreach (var item in element.Elements("item"))
                items.Add(new KeyValuePair<string, string>((string)item.Attribute("name"), item.Value));
            foreach (var child in element.Elements("chunk"))
            {
                var chunk = new GH_LooseChunk(null);
                chunk.FromXml(child);
                chunks.Add(chunk);
            }
        }
    }

    public class GH_Archive
    {
        private GH_LooseChunk root = new GH_LooseChunk("Archive");

        public GH_IWriter CreateTopLevelNode(string name) => root.CreateChunk(name);
        public string Serialize_Xml() => root.Serialize_Xml();

        public bool Deserialize_Xml(string xml)
        {
            root = new GH_LooseChunk(null);
            return root.Deserialize_Xml(xml);
        }

        /// <summary>Reads the named node into the document, creating its objects by type name.</summary>
        public bool ExtractObject(Grasshopper.Kernel.GH_Document doc, string name)
        {
            var node = root.FindChunk(name);
            if (node == null) return false;
            doc.Read(node);
            return true;
        }
    }
}
