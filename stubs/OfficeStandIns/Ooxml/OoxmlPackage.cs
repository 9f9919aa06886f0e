// Part of the Office stand-ins: reads and writes the OOXML packages (.docx, .xlsx, .pptx) that the
// stand-in documents are opened from and saved to, with their custom properties in docProps/custom.xml.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Xml.Linq;

namespace OfficeStandIns.Ooxml
{
    internal class OoxmlPackage
    {
        private static readonly XNamespace Types = "http://schemas.openxmlformats.org/package/2006/content-types";
        private static readonly XNamespace Rels = "http://schemas.openxmlformats.org/package/2006/relationships";
        private static readonly XNamespace Custom = "http://schemas.openxmlformats.org/officeDocument/2006/custom-properties";
        private static readonly XNamespace Vt = "http://schemas.openxmlformats.org/officeDocument/2006/docPropsVTypes";
        private const string CustomPart = "docProps/custom.xml";
        private const string CustomRelType = "http://schemas.openxmlformats.org/officeDocument/2006/relationships/custom-properties";
        internal const string OfficeDocumentRelType = "http://schemas.openxmlformats.org/officeDocument/2006/relationships/officeDocument";

        /// <summary>Part name (no leading slash) to content, in package order.</summary>
        private readonly Dictionary<string, byte[]> _parts = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);

        public static OoxmlPackage Open(string path)
        {
            var package = new OoxmlPackage();
            using (var zip = ZipFile.OpenRead(path))
            {
                foreach (var entry in zip.Entries.Where(e => !e.FullName.EndsWith("/")))
                {
                    using (var stream = entry.Open())
                    using (var buffer = new MemoryStream())
                    {
                        stream.CopyTo(buffer);
                        package._parts[entry.FullName] = buffer.ToArray();
                    }
                }
            }
            return package;
        }

        /// <summary>A new package whose main part is <paramref name="mainPart"/> of the given content type.</summary>
        public static OoxmlPackage Create(string mainPart, string mainContentType)
        {
            var package = new OoxmlPackage();
            package.SetXml("[Content_Types].xml", new XDocument(new XElement(Types + "Types",
                new XElement(Types + "Default", new XAttribute("Extension", "rels"), new XAttribute("ContentType", "application/vnd.openxmlformats-package.relationships+xml")),
                new XElement(Types + "Default", new XAttribute("Extension", "xml"), new XAttribute("ContentType", "application/xml")))));
            package.SetXml("_rels/.rels", new XDocument(new XElement(Rels + "Relationships")));
            package.SetContentType(mainPart, mainContentType);
            package.AddRelationship("_rels/.rels", OfficeDocumentRelType, mainPart);
            return package;
        }

        public bool Has(string part) => _parts.ContainsKey(part);

        public IEnumerable<string> PartNames => _parts.Keys.ToList();

        public XDocument GetXml(string part)
        {
            using (var stream = new MemoryStream(_parts[part])) return XDocument.Load(stream);
        }

        public void SetXml(string part, XDocument xml)
        {
            using (var stream = new MemoryStream())
            {
                xml.Save(stream);
                _parts[part] = stream.ToArray();
            }
        }

        public byte[] GetBytes(string part) => _parts[part];

        public void SetBytes(string part, byte[] bytes) => _parts[part] = bytes;

        public void Remove(string part) => _parts.Remove(part);

        public void SetContentType(string part, string contentType)
        {
            XDocument types = GetXml("[Content_Types].xml");
            string name = "/" + part;
            XElement existing = types.Root.Elements(Types + "Override")
                .FirstOrDefault(o => string.Equals((string)o.Attribute("PartName"), name, StringComparison.OrdinalIgnoreCase));
            if (existing != null) existing.SetAttributeValue("ContentType", contentType);
            else types.Root.Add(new XElement(Types + "Override", new XAttribute("PartName", name), new XAttribute("ContentType", contentType)));
            SetXml("[Content_Types].xml", types);
        }

        /// <summary>Adds a relationship to a .rels part (made when missing) and returns its id.</summary>
        public string AddRelationship(string relsPart, string type, string target)
        {
            XDocument rels = Has(relsPart) ? GetXml(relsPart) : new XDocument(new XElement(Rels + "Relationships"));
            var ids = new HashSet<string>(rels.Root.Elements(Rels + "Relationship").Select(r => (string)r.Attribute("Id")));
            int n = 1;
            while (ids.Contains("rId" + n)) n++;
            rels.Root.Add(new XElement(Rels + "Relationship", new XAttribute("Id", "rId" + n), new XAttribute("Type", type), new XAttribute("Target", target)));
            SetXml(relsPart, rels);
            return "rId" + n;
        }

        /// <summary>Relationship id to target, of a .rels part.</summary>
        public Dictionary<string, string> Relationships(string relsPart)
        {
            if (!Has(relsPart)) return new Dictionary<string, string>();
            return GetXml(relsPart).Root.Elements(Rels + "Relationship")
                .ToDictionary(r => (string)r.Attribute("Id"), r => (string)r.Attribute("Target"));
        }

        public string MainPart()
        {
            XElement rel = GetXml("_rels/.rels").Root.Elements(Rels + "Relationship")
                .First(r => (string)r.Attribute("Type") == OfficeDocumentRelType);
            return ((string)rel.Attribute("Target")).TrimStart('/');
        }

        public List<KeyValuePair<string, string>> ReadCustomProperties()
        {
            var result = new List<KeyValuePair<string, string>>();
            if (!Has(CustomPart)) return result;
            foreach (XElement property in GetXml(CustomPart).Root.Elements(Custom + "property"))
            {
                result.Add(new KeyValuePair<string, string>((string)property.Attribute("name"), property.Elements().FirstOrDefault()?.Value ?? string.Empty));
            }
            return result;
        }

        public void WriteCustomProperties(IEnumerable<KeyValuePair<string, string>> properties)
        {
            var list = properties.ToList();
            if (list.Count == 0 && !Has(CustomPart)) return;
            int pid = 2;
            SetXml(CustomPart, new XDocument(new XElement(Custom + "Properties",
                new XAttribute(XNamespace.Xmlns + "vt", Vt),
                list.Select(p => new XElement(Custom + "property",
                    new XAttribute("fmtid", "{D5CDD505-2E9C-101B-9397-08002B2CF9AE}"),
                    new XAttribute("pid", pid++),
                    new XAttribute("name", p.Key),
                    new XElement(Vt + "lpwstr", p.Value))))));
            SetContentType(CustomPart, "application/vnd.openxmlformats-officedocument.custom-properties+xml");
            if (!Relationships("_rels/.rels").Values.Any(t => t.TrimStart('/') == CustomPart))
            {
                AddRelationship("_rels/.rels", CustomRelType, CustomPart);
            }
        }

        public void Save(string path)
        {
            string directory = Path.GetDirectoryName(Path.GetFullPath(path));
            if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
            using (var file = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None))
            using (var zip = new ZipArchive(file, ZipArchiveMode.Create))
            {
                foreach (var part in _parts)
                {
                    using (var stream = zip.CreateEntry(part.Key).Open()) stream.Write(part.Value, 0, part.Value.Length);
                }
            }
        }
    }
}
