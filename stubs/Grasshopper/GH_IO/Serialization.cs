// Stand-in for the Grasshopper SDK: GH_IO serialization (GH_IWriter, GH_IReader, GH_Chunk, GH_Archive, GH_Point3D), an in-memory archive that can be saved as GHX-style XML.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace GH_IO
{
    public interface GH_ISerializable
    {
        bool Write(GH_IO.Serialization.GH_IWriter writer);
        bool Read(GH_IO.Serialization.GH_IReader reader);
    }
}

namespace GH_IO.Types
{
    public struct GH_Point3D
    {
        public double x;
        public double y;
        public double z;

        public GH_Point3D(double x, double y, double z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }
    }
}

namespace GH_IO.Serialization
{
    using GH_IO.Types;

    public interface GH_IChunk
    {
        string Name { get; }
        int Index { get; }
    }

    public interface GH_IWriter : GH_IChunk
    {
        GH_IWriter CreateChunk(string name);
        GH_IWriter CreateChunk(string name, int index);
        void SetBoolean(string name, bool value);
        void SetBoolean(string name, int index, bool value);
        void SetInt32(string name, int value);
        void SetInt32(string name, int index, int value);
        void SetDouble(string name, double value);
        void SetDouble(string name, int index, double value);
        void SetString(string name, string value);
        void SetString(string name, int index, string value);
        void SetGuid(string name, Guid value);
        void SetGuid(string name, int index, Guid value);
        void SetByteArray(string name, byte[] value);
        void SetByteArray(string name, int index, byte[] value);
        void SetPoint3D(string name, GH_Point3D value);
        void SetPoint3D(string name, int index, GH_Point3D value);
    }

    public interface GH_IReader : GH_IChunk
    {
        List<GH_IReader> Chunks { get; }
        GH_IReader FindChunk(string name);
        GH_IReader FindChunk(string name, int index);
        bool ItemExists(string name);
        bool ItemExists(string name, int index);
        bool RemoveItem(string name);
        bool RemoveItem(string name, int index);
        bool GetBoolean(string name);
        bool GetBoolean(string name, int index);
        int GetInt32(string name);
        int GetInt32(string name, int index);
        double GetDouble(string name);
        double GetDouble(string name, int index);
        string GetString(string name);
        string GetString(string name, int index);
        Guid GetGuid(string name);
        Guid GetGuid(string name, int index);
        byte[] GetByteArray(string name);
        byte[] GetByteArray(string name, int index);
        bool TryGetInt32(string name, ref int value);
        bool TryGetInt32(string name, int index, ref int value);
        bool TryGetString(string name, ref string value);
        bool TryGetString(string name, int index, ref string value);
        bool TryGetGuid(string name, ref Guid value);
        bool TryGetGuid(string name, int index, ref Guid value);
        bool TryGetPoint3D(string name, ref GH_Point3D value);
        bool TryGetPoint3D(string name, int index, ref GH_Point3D value);
    }

    /// <summary>One named (and optionally indexed) value in a chunk; <see cref="Raw"/> keeps an XML item of a type this stand-in does not read.</summary>
    public sealed class GH_Item
    {
        public string Name { get; }
        public int Index { get; }
        public object Value { get; internal set; }
        internal XElement Raw { get; set; }

        public GH_Item(string name, int index, object value)
        {
            Name = name;
            Index = index;
            Value = value;
        }
    }

    public class GH_Chunk : GH_IWriter, GH_IReader
    {
        private readonly List<GH_Item> _items = new();
        private readonly List<GH_Chunk> _chunks = new();

        public GH_Chunk(string name) : this(name, -1) { }

        public GH_Chunk(string name, int index)
        {
            Name = name;
            Index = index;
        }

        public string Name { get; }
        public int Index { get; }
        public List<GH_Item> Items => _items;
        public List<GH_IReader> Chunks => _chunks.Cast<GH_IReader>().ToList();

        // ---- writing ----
        public GH_IWriter CreateChunk(string name) => CreateChunk(name, -1);

        public GH_IWriter CreateChunk(string name, int index)
        {
            var chunk = new GH_Chunk(name, index);
            _chunks.Add(chunk);
            return chunk;
        }

        private void Set(string name, int index, object value)
        {
            _items.RemoveAll(i => i.Name == name && i.Index == index);
            _items.Add(new GH_Item(name, index, value));
        }

        public void SetBoolean(string name, bool value) => Set(name, -1, value);
        public void SetBoolean(string name, int index, bool value) => Set(name, index, value);
        public void SetInt32(string name, int value) => Set(name, -1, value);
        public void SetInt32(string name, int index, int value) => Set(name, index, value);
        public void SetDouble(string name, double value) => Set(name, -1, value);
        public void SetDouble(string name, int index, double value) => Set(name, index, value);
        public void SetString(string name, string value) => Set(name, -1, value);
        public void SetString(string name, int index, string value) => Set(name, index, value);
        public void SetGuid(string name, Guid value) => Set(name, -1, value);
        public void SetGuid(string name, int index, Guid value) => Set(name, index, value);
        public void SetByteArray(string name, byte[] value) => Set(name, -1, value == null ? null : (byte[])value.Clone());
        public void SetByteArray(string name, int index, byte[] value) => Set(name, index, value == null ? null : (byte[])value.Clone());
        public void SetPoint3D(string name, GH_Point3D value) => Set(name, -1, value);
        public void SetPoint3D(string name, int index, GH_Point3D value) => Set(name, index, value);

        // ---- reading ----
        public GH_IReader FindChunk(string name) => _chunks.FirstOrDefault(c => string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase));

        public GH_IReader FindChunk(string name, int index) =>
            _chunks.FirstOrDefault(c => string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase) && c.Index == index);

        private GH_Item Find(string name, int index) =>
            _items.FirstOrDefault(i => string.Equals(i.Name, name, StringComparison.OrdinalIgnoreCase) && i.Index == index);

        public bool ItemExists(string name) => Find(name, -1) != null;
        public bool ItemExists(string name, int index) => Find(name, index) != null;

        public bool RemoveItem(string name) => RemoveItem(name, -1);

        public bool RemoveItem(string name, int index) =>
            _items.RemoveAll(i => string.Equals(i.Name, name, StringComparison.OrdinalIgnoreCase) && i.Index == index) > 0;

        private T Get<T>(string name, int index)
        {
            var item = Find(name, index);
            if (item == null)
                throw new InvalidOperationException("Item '" + name + (index >= 0 ? "(" + index + ")" : "") + "' does not exist in chunk '" + Name + "'.");
            if (item.Value is T t) return t;
            if (item.Value == null && default(T) == null) return default;
            throw new InvalidCastException("Item '" + name + "' is not of type " + typeof(T).Name + ".");
        }

        private bool TryGet<T>(string name, int index, ref T value)
        {
            var item = Find(name, index);
            if (item == null || item.Value is not T t) return false;
            value = t;
            return true;
        }

        public bool GetBoolean(string name) => Get<bool>(name, -1);
        public bool GetBoolean(string name, int index) => Get<bool>(name, index);
        public int GetInt32(string name) => Get<int>(name, -1);
        public int GetInt32(string name, int index) => Get<int>(name, index);
        public double GetDouble(string name) => Get<double>(name, -1);
        public double GetDouble(string name, int index) => Get<double>(name, index);
        public string GetString(string name) => Get<string>(name, -1);
        public string GetString(string name, int index) => Get<string>(name, index);
        public Guid GetGuid(string name) => Get<Guid>(name, -1);
        public Guid GetGuid(string name, int index) => Get<Guid>(name, index);
        public byte[] GetByteArray(string name) => Get<byte[]>(name, -1);
        public byte[] GetByteArray(string name, int index) => Get<byte[]>(name, index);
        public bool TryGetInt32(string name, ref int value) => TryGet(name, -1, ref value);
        public bool TryGetInt32(string name, int index, ref int value) => TryGet(name, index, ref value);
        public bool TryGetString(string name, ref string value) => TryGet(name, -1, ref value);
        public bool TryGetString(string name, int index, ref string value) => TryGet(name, index, ref value);
        public bool TryGetGuid(string name, ref Guid value) => TryGet(name, -1, ref value);
        public bool TryGetGuid(string name, int index, ref Guid value) => TryGet(name, index, ref value);
        public bool TryGetPoint3D(string name, ref GH_Point3D value) => TryGet(name, -1, ref value);
        public bool TryGetPoint3D(string name, int index, ref GH_Point3D value) => TryGet(name, index, ref value);

        // ---- XML (the layout of a .ghx file) ----
        internal XElement ToXml(string elementName)
        {
            var element = new XElement(elementName, new XAttribute("name", Name));
            if (Index >= 0) element.Add(new XAttribute("index", Index));
            var items = new XElement("items", new XAttribute("count", _items.Count));
            foreach (var item in _items)
                items.Add(ItemToXml(item));
            element.Add(items);
            if (_chunks.Count > 0)
            {
                var chunks = new XElement("chunks", new XAttribute("count", _chunks.Count));
                foreach (var chunk in _chunks)
                    chunks.Add(chunk.ToXml("chunk"));
                element.Add(chunks);
            }
            return element;
        }

        private static XElement ItemToXml(GH_Item item)
        {
            if (item.Raw != null) return new XElement(item.Raw);
            var element = new XElement("item", new XAttribute("name", item.Name));
            if (item.Index >= 0) element.Add(new XAttribute("index", item.Index));
            var ci = CultureInfo.InvariantCulture;
            switch (item.Value)
            {
                case bool b: element.Add(new XAttribute("type_name", "gh_bool"), new XAttribute("type_code", 1), b ? "true" : "false"); break;
                case int i: element.Add(new XAttribute("type_name", "gh_int32"), new XAttribute("type_code", 3), i.ToString(ci)); break;
                case double d: element.Add(new XAttribute("type_name", "gh_double"), new XAttribute("type_code", 6), d.ToString("R", ci)); break;
                case Guid g: element.Add(new XAttribute("type_name", "gh_guid"), new XAttribute("type_code", 9), g.ToString()); break;
                case byte[] bytes: element.Add(new XAttribute("type_name", "gh_bytearray"), new XAttribute("type_code", 20), Convert.ToBase64String(bytes)); break;
                case GH_Point3D p:
                    element.Add(new XAttribute("type_name", "gh_point3d"), new XAttribute("type_code", 51),
                        new XElement("X", p.x.ToString("R", ci)), new XElement("Y", p.y.ToString("R", ci)), new XElement("Z", p.z.ToString("R", ci)));
                    break;
                default: element.Add(new XAttribute("type_name", "gh_string"), new XAttribute("type_code", 10), (string)item.Value ?? ""); break;
            }
            return element;
        }

        internal static GH_Chunk FromXml(XElement element)
        {
            var index = (int?)element.Attribute("index") ?? -1;
            var chunk = new GH_Chunk((string)element.Attribute("name") ?? element.Name.LocalName, index);
            var ci = CultureInfo.InvariantCulture;
            foreach (var x in element.Elements("items").Elements("item"))
            {
                var name = (string)x.Attribute("name") ?? "";
                var itemIndex = (int?)x.Attribute("index") ?? -1;
                var text = x.Value;
                GH_Item item = ((string)x.Attribute("type_name")) switch
                {
                    "gh_bool" => new GH_Item(name, itemIndex, bool.Parse(text)),
                    "gh_int32" => new GH_Item(name, itemIndex, int.Parse(text, ci)),
                    "gh_double" => new GH_Item(name, itemIndex, double.Parse(text, ci)),
                    "gh_guid" => new GH_Item(name, itemIndex, Guid.Parse(text)),
                    "gh_string" => new GH_Item(name, itemIndex, text),
                    "gh_bytearray" => new GH_Item(name, itemIndex, Convert.FromBase64String(text)),
                    "gh_point3d" => new GH_Item(name, itemIndex, new GH_Point3D(
                        double.Parse(x.Element("X")?.Value ?? "0", ci), double.Parse(x.Element("Y")?.Value ?? "0", ci), double.Parse(x.Element("Z")?.Value ?? "0", ci))),
                    _ => new GH_Item(name, itemIndex, null) { Raw = new XElement(x) }
                };
                chunk._items.Add(item);
            }
            foreach (var c in element.Elements("chunks").Elements("chunk"))
                chunk._chunks.Add(FromXml(c));
            return chunk;
        }
    }

    /// <summary>An archive holds one root chunk; files are read and written in the XML (.ghx) layout.</summary>
    public class GH_Archive
    {
        private GH_Chunk _root = new GH_Chunk("Root");

        public GH_Chunk GetRootNode => _root;

        /// <summary>
        /// Any file that is not XML with an Archive root gives false here, so a binary .gh file
        /// fails to parse; Grasshopper's archive reads binary files as well as XML ones.
        /// </summary>
        public bool ReadFromFile(string path)
        {
            try
            {
                var doc = XDocument.Load(path);
                if (doc.Root == null || doc.Root.Name.LocalName != "Archive") return false;
                _root = GH_Chunk.FromXml(doc.Root);
                return true;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Xml.XmlException or FormatException)
            {
                return false;
            }
        }

        /// <summary>
        /// Every path is written as XML here, whereas Grasshopper's archive writes the binary
        /// format unless the path ends in .ghx.
        /// </summary>
        public bool WriteToFile(string path, bool overwrite, bool createBackup)
        {
            try
            {
                if (File.Exists(path))
                {
                    if (!overwrite) return false;
                    if (createBackup) File.Copy(path, path + "_backup", true);
                }
                new XDocument(new XDeclaration("1.0", "utf-8", "yes"), _root.ToXml("Archive")).Save(path);
                return true;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                return false;
            }
        }
    }
}
