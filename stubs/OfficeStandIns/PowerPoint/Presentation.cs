// Stand-in for Microsoft.Office.Interop.PowerPoint's Presentation, Slides, Slide and Tags: a real
// .pptx package held in memory. Each slide's XML is kept and edited in place; saving writes the
// slides, the slide list and the custom properties (docProps/custom.xml) back into the package.
// A new presentation starts from the blank deck (master, layout, theme) with no slides.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Xml.Linq;
using Microsoft.Office.Core;
using OfficeStandIns.Ooxml;
using OfficeStandIns.Pdf;

namespace Microsoft.Office.Interop.PowerPoint
{
    public class Presentation
    {
        internal static readonly XNamespace P = "http://schemas.openxmlformats.org/presentationml/2006/main";
        internal static readonly XNamespace A = "http://schemas.openxmlformats.org/drawingml/2006/main";
        internal static readonly XNamespace R = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
        internal static readonly XNamespace Rel = "http://schemas.openxmlformats.org/package/2006/relationships";
        internal const string RelTypes = "http://schemas.openxmlformats.org/officeDocument/2006/relationships/";
        private const string SlideContentType = "application/vnd.openxmlformats-officedocument.presentationml.slide+xml";

        private readonly DocumentProperties _properties = new DocumentProperties();
        private readonly List<Slide> _slides = new List<Slide>();
        private string _path;

        internal Presentation(Application application, string name, string path, bool readOnly)
        {
            Application = application;
            Name = name;
            _path = path;
            ReadOnly = readOnly ? MsoTriState.msoTrue : MsoTriState.msoFalse;
            Slides = new Slides(this, _slides);
            Package = path != null ? OoxmlPackage.Open(path) : Blank();
            if (path != null)
            {
                _properties.Load(Package.ReadCustomProperties());
                string main = Package.MainPart();
                var targets = Package.Relationships(RelsOf(main));
                foreach (XElement id in Package.GetXml(main).Root.Element(P + "sldIdLst")?.Elements(P + "sldId") ?? Enumerable.Empty<XElement>())
                {
                    string part = Resolve(main, targets[(string)id.Attribute(R + "id")]);
                    _slides.Add(new Slide(this, part, Package.GetXml(part)));
                }
            }
            _properties.Changed += MarkDirty;
        }

        public Application Application { get; }
        public string Name { get; private set; }
        public string FullName => _path ?? Name;
        public string Path => _path == null ? string.Empty : System.IO.Path.GetDirectoryName(_path);
        public MsoTriState Saved { get; set; } = MsoTriState.msoTrue;
        public MsoTriState ReadOnly { get; private set; }
        public DocumentWindows Windows { get; } = new DocumentWindows();
        public Slides Slides { get; }
        public object CustomDocumentProperties => _properties;

        internal OoxmlPackage Package { get; }

        /// <summary>Saves to its file; a presentation never saved goes to the Documents folder under its name.</summary>
        public void Save()
        {
            if (!SaveByUser(null)) throw new COMException("Presentation.Save : The save was cancelled.");
        }

        public void SaveAs(string FileName, PpSaveAsFileType FileFormat = PpSaveAsFileType.ppSaveAsDefault, MsoTriState EmbedTrueTypeFonts = MsoTriState.msoTriStateMixed)
        {
            // FileFormat and EmbedTrueTypeFonts are ignored: every format, even ppSaveAsPDF, is
            // written as a .pptx package, unlike PowerPoint, which writes the format asked for.
            if (!SaveByUser(FileName)) throw new COMException("Presentation.SaveAs : The save was cancelled.");
        }

        /// <summary>Writes a copy; the presentation keeps its name, path and saved state.</summary>
        public void SaveCopyAs(string FileName, PpSaveAsFileType FileFormat = PpSaveAsFileType.ppSaveAsDefault, MsoTriState EmbedTrueTypeFonts = MsoTriState.msoTriStateMixed)
        {
            // FileFormat is ignored here too and a .pptx package is always written, where
            // PowerPoint would write the requested format.
            Write(System.IO.Path.GetFullPath(FileName));
        }

        /// <summary>For the host: a person's Save (no path) or Save As. False when an add-in cancelled it.</summary>
        public bool SaveByUser(string saveAsPath)
        {
            if (!Application.RaiseBeforeSave(this)) return false;
            if (saveAsPath == null && _path != null && ReadOnly == MsoTriState.msoTrue) throw new COMException("This presentation is read-only: " + FullName);
            string path = saveAsPath != null
                ? System.IO.Path.GetFullPath(saveAsPath)
                : _path ?? System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), Name + ".pptx");
            Write(path);
            _path = path;
            Name = System.IO.Path.GetFileName(path);
            ReadOnly = MsoTriState.msoFalse;
            Saved = MsoTriState.msoTrue;
            return true;
        }

        /// <summary>Closes without asking, discarding unsaved changes, as PowerPoint's Close does.</summary>
        public void Close()
        {
            Application.RaiseClose(this);
            Application.Presentations.Remove(this);
        }

        /// <summary>A PDF with the text of each slide's shapes.</summary>
        public void ExportAsFixedFormat(string Path, PpFixedFormatType FixedFormatType, PpFixedFormatIntent Intent = PpFixedFormatIntent.ppFixedFormatIntentScreen,
            MsoTriState FrameSlides = MsoTriState.msoFalse, PpPrintHandoutOrder HandoutOrder = PpPrintHandoutOrder.ppPrintHandoutVerticalFirst,
            PpPrintOutputType OutputType = PpPrintOutputType.ppPrintOutputSlides, MsoTriState PrintHiddenSlides = MsoTriState.msoFalse,
            PrintRange PrintRange = null, PpPrintRangeType RangeType = PpPrintRangeType.ppPrintAll, string SlideShowName = "",
            bool IncludeDocProps = false, bool KeepIRMSettings = true, bool DocStructureTags = true, bool BitmapMissingFonts = true,
            bool UseISO19005_1 = false, object ExternalExporter = null)
        {
            // Only the text of shapes with a text frame is written, one PDF line per paragraph,
            // and FixedFormatType and every other option are ignored, so ppFixedFormatTypeXPS also
            // gives a PDF; PowerPoint renders the slides themselves in the chosen format.
            PdfText.Write(Path, Name, _slides.SelectMany(s => s.Shapes.Cast<Shape>())
                .Where(s => s.HasTextFrame == MsoTriState.msoTrue).SelectMany(s => s.TextFrame.TextRange.Text.Split('\r')));
        }

        internal void MarkDirty() => Saved = MsoTriState.msoFalse;

        /// <summary>
        /// Adds a copy of a slide (of this or another package) at the 0-based position: its XML,
        /// and its related parts (a picture, tags); its layout becomes this deck's first layout when
        /// it comes from another deck, and its notes stay behind.
        /// </summary>
        internal Slide ImportSlide(XDocument xml, OoxmlPackage source, string sourcePart, int position)
        {
            int n = 1;
            while (Package.Has("ppt/slides/slide" + n + ".xml") || _slides.Any(s => s.PartName == "ppt/slides/slide" + n + ".xml")) n++;
            string part = "ppt/slides/slide" + n + ".xml";
            XDocument rels = source.Has(RelsOf(sourcePart)) ? source.GetXml(RelsOf(sourcePart)) : new XDocument(new XElement(Rel + "Relationships"));
            foreach (XElement rel in rels.Root.Elements(Rel + "Relationship").ToList())
            {
                string type = (string)rel.Attribute("Type");
                if (type == RelTypes + "notesSlide") rel.Remove();
                else if (ReferenceEquals(source, Package) || (string)rel.Attribute("TargetMode") == "External") continue;
                else if (type == RelTypes + "slideLayout")
                    rel.SetAttributeValue("Target", Relative(part, Package.PartNames.Where(p => p.StartsWith("ppt/slideLayouts/") && p.EndsWith(".xml")).OrderBy(p => p.Length).ThenBy(p => p).First()));
                else
                    rel.SetAttributeValue("Target", Relative(part, AddPart(Resolve(sourcePart, (string)rel.Attribute("Target")), source)));
            }
            Package.SetXml(RelsOf(part), rels);
            Package.SetContentType(part, SlideContentType);
            var slide = new Slide(this, part, new XDocument(xml));
            _slides.Insert(position, slide);
            MarkDirty();
            return slide;
        }

        /// <summary>Copies a part of another package into this one under a free name; returns the name.</summary>
        internal string AddPart(string sourcePart, OoxmlPackage source, byte[] bytes = null, string contentType = null)
        {
            string stem = sourcePart.Substring(0, sourcePart.Length - System.IO.Path.GetExtension(sourcePart).Length);
            string part = sourcePart;
            for (int n = 2; Package.Has(part); n++) part = stem + "_" + n + System.IO.Path.GetExtension(sourcePart);
            Package.SetBytes(part, bytes ?? source.GetBytes(sourcePart));
            Package.SetContentType(part, contentType ?? ContentType(source, sourcePart));
            return part;
        }

        internal static string RelsOf(string part)
        {
            int slash = part.LastIndexOf('/');
            return part.Substring(0, slash + 1) + "_rels/" + part.Substring(slash + 1) + ".rels";
        }

        internal static string Resolve(string fromPart, string target) =>
            Uri.UnescapeDataString(new Uri(new Uri("http://package/" + fromPart), target).AbsolutePath.TrimStart('/'));

        internal static string Relative(string fromPart, string toPart) =>
            Uri.UnescapeDataString(new Uri("http://package/" + fromPart).MakeRelativeUri(new Uri("http://package/" + toPart)).ToString());

        private static string ContentType(OoxmlPackage package, string part)
        {
            XNamespace types = "http://schemas.openxmlformats.org/package/2006/content-types";
            XElement root = package.GetXml("[Content_Types].xml").Root;
            return (string)root.Elements(types + "Override").FirstOrDefault(o => string.Equals((string)o.Attribute("PartName"), "/" + part, StringComparison.OrdinalIgnoreCase))?.Attribute("ContentType")
                ?? (string)root.Elements(types + "Default").FirstOrDefault(d => string.Equals("." + (string)d.Attribute("Extension"), System.IO.Path.GetExtension(part), StringComparison.OrdinalIgnoreCase))?.Attribute("ContentType")
                ?? "application/octet-stream";
        }

        private static OoxmlPackage Blank()
        {
            var package = new OoxmlPackage();
            using (Stream stream = typeof(Presentation).Assembly.GetManifestResourceStream("OfficeStandIns.Blank.pptx"))
            using (var zip = new ZipArchive(stream, ZipArchiveMode.Read))
            {
                foreach (ZipArchiveEntry entry in zip.Entries.Where(e => !e.FullName.EndsWith("/")))
                {
                    using (Stream part = entry.Open())
                    using (var buffer = new MemoryStream())
                    {
                        part.CopyTo(buffer);
                        package.SetBytes(entry.FullName, buffer.ToArray());
                    }
                }
            }
            return package;
        }

        /// <summary>Writes the slides (in their order, without the deleted ones) and the properties into the package, and the package to the path.</summary>
        private void Write(string path)
        {
            string main = Package.MainPart();
            XDocument rels = Package.GetXml(RelsOf(main));
            var ids = new Dictionary<string, string>();
            foreach (XElement rel in rels.Root.Elements(Rel + "Relationship").Where(r => (string)r.Attribute("Type") == RelTypes + "slide").ToList())
            {
                string part = Resolve(main, (string)rel.Attribute("Target"));
                if (_slides.Any(s => s.PartName == part)) { ids[part] = (string)rel.Attribute("Id"); continue; }
                rel.Remove();
                Package.Remove(part);
                Package.Remove(RelsOf(part));
                XDocument types = Package.GetXml("[Content_Types].xml");
                types.Root.Elements().Where(o => string.Equals((string)o.Attribute("PartName"), "/" + part, StringComparison.OrdinalIgnoreCase)).Remove();
                Package.SetXml("[Content_Types].xml", types);
            }
            Package.SetXml(RelsOf(main), rels);
            foreach (Slide slide in _slides)
            {
                Package.SetXml(slide.PartName, slide.Xml);
                if (!ids.ContainsKey(slide.PartName)) ids[slide.PartName] = Package.AddRelationship(RelsOf(main), RelTypes + "slide", Relative(main, slide.PartName));
            }
            XDocument presentation = Package.GetXml(main);
            // Slide ids are renumbered from 256 in deck order on every save, while PowerPoint
            // keeps each slide's id unchanged for the slide's lifetime.
            var list = new XElement(P + "sldIdLst", _slides.Select((s, i) => new XElement(P + "sldId", new XAttribute("id", 256 + i), new XAttribute(R + "id", ids[s.PartName]))));
            XElement old = presentation.Root.Element(P + "sldIdLst");
            if (old != null) old.ReplaceWith(list);
            else if (presentation.Root.Element(P + "sldMasterIdLst") is XElement masters) masters.AddAfterSelf(list);
            else presentation.Root.AddFirst(list);
            Package.SetXml(main, presentation);
            Package.WriteCustomProperties(_properties.Snapshot());
            Package.Save(path);
        }
    }

    public class Slides : IEnumerable
    {
        private readonly Presentation _presentation;
        private readonly List<Slide> _slides;

        internal Slides(Presentation presentation, List<Slide> slides)
        {
            _presentation = presentation;
            _slides = slides;
        }

        public int Count => _slides.Count;

        public Slide this[object index] => _slides[Convert.ToInt32(index) - 1];

        /// <summary>Inserts slides SlideStart..SlideEnd (-1: to the last) of a .pptx after slide Index; returns how many.</summary>
        public int InsertFromFile(string FileName, int Index, int SlideStart = 1, int SlideEnd = -1)
        {
            if (!File.Exists(FileName)) throw new COMException("Slides.InsertFromFile : PowerPoint can't open this file: " + FileName);
            var source = new Presentation(_presentation.Application, Path.GetFileName(FileName), Path.GetFullPath(FileName), true);
            int last = SlideEnd < 0 ? source.Slides.Count : Math.Min(SlideEnd, source.Slides.Count);
            int inserted = 0;
            for (int i = SlideStart; i <= last; i++)
            {
                Slide slide = source.Slides[i];
                _presentation.ImportSlide(slide.Xml, source.Package, slide.PartName, Index + inserted++);
            }
            return inserted;
        }

        public IEnumerator GetEnumerator() => _slides.ToList().GetEnumerator();

        internal void Remove(Slide slide) => _slides.Remove(slide);

        internal void Move(Slide slide, int position)
        {
            _slides.Remove(slide);
            _slides.Insert(position, slide);
        }

        internal int IndexOf(Slide slide) => _slides.IndexOf(slide) + 1;
    }

    public class Slide
    {
        internal Slide(Presentation presentation, string partName, XDocument xml)
        {
            Presentation = presentation;
            PartName = partName;
            Xml = xml;
        }

        internal string PartName { get; }
        internal XDocument Xml { get; }
        internal XElement CommonData => Xml.Root.Element(Presentation.P + "cSld");

        public Presentation Presentation { get; }
        public int SlideIndex => Presentation.Slides.IndexOf(this);
        public Shapes Shapes => new Shapes(this, CommonData.Element(Presentation.P + "spTree"));
        public Tags Tags => new Tags(this, CommonData);

        public void Delete()
        {
            Presentation.Slides.Remove(this);
            Presentation.MarkDirty();
        }

        /// <summary>A copy of the slide, placed right after it.</summary>
        public SlideRange Duplicate() => new SlideRange(Presentation.ImportSlide(Xml, Presentation.Package, PartName, SlideIndex));

        public void MoveTo(int toPos)
        {
            // A toPos outside 1..Count throws ArgumentOutOfRangeException from the list rather
            // than a COMException as in PowerPoint.
            Presentation.Slides.Move(this, toPos - 1);
            Presentation.MarkDirty();
        }
    }

    public class SlideRange : IEnumerable
    {
        private readonly List<Slide> _slides;

        internal SlideRange(params Slide[] slides)
        {
            _slides = slides.ToList();
        }

        public int Count => _slides.Count;

        public Slide this[object index] => _slides[Convert.ToInt32(index) - 1];

        public IEnumerator GetEnumerator() => _slides.GetEnumerator();
    }

    /// <summary>
    /// The tags of a slide or shape, stored as in OOXML: a p:custDataLst/p:tags element whose
    /// relationship points at a ppt/tags/tagN.xml part holding p:tagLst/p:tag name and val.
    /// </summary>
    public class Tags
    {
        private readonly Slide _slide;
        private readonly XElement _owner;

        internal Tags(Slide slide, XElement owner)
        {
            _slide = slide;
            _owner = owner;
        }

        public int Count => List().Count;

        public string Name(int Index) => (string)List()[Index - 1].Attribute("name");

        public string Value(int Index) => (string)List()[Index - 1].Attribute("val");

        private List<XElement> List()
        {
            var targets = _slide.Presentation.Package.Relationships(Presentation.RelsOf(_slide.PartName));
            return (_owner?.Element(Presentation.P + "custDataLst")?.Elements(Presentation.P + "tags") ?? Enumerable.Empty<XElement>())
                .Select(t => targets.TryGetValue((string)t.Attribute(Presentation.R + "id") ?? string.Empty, out string target) ? Presentation.Resolve(_slide.PartName, target) : null)
                .Where(part => part != null && _slide.Presentation.Package.Has(part))
                .SelectMany(part => _slide.Presentation.Package.GetXml(part).Root.Elements(Presentation.P + "tag")).ToList();
        }
    }
}
