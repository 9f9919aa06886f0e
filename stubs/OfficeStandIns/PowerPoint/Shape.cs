// Stand-in for Microsoft.Office.Interop.PowerPoint's shapes, text, tables and charts, each a view on
// the slide XML it reads and edits (p:sp, p:pic, p:grpSp, p:graphicFrame with a:tbl, table cells).
// A text's paragraphs are separated by '\r', as PowerPoint's TextRange.Text gives them.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Xml.Linq;
using Microsoft.Office.Core;

namespace Microsoft.Office.Interop.PowerPoint
{
    public class Shapes : IEnumerable
    {
        private static readonly string[] ShapeElements = { "sp", "pic", "grpSp", "graphicFrame", "cxnSp" };
        private readonly Slide _slide;
        private readonly XElement _container;

        internal Shapes(Slide slide, XElement container)
        {
            _slide = slide;
            _container = container;
        }

        public int Count => Items().Count;

        /// <summary>
        /// Only a 1-based number is accepted here, and a shape's name fails in Convert.ToInt32,
        /// whereas PowerPoint's Shapes also accepts a shape's name as the index.
        /// </summary>
        public Shape this[object index] => Items()[Convert.ToInt32(index) - 1];

        /// <summary>Embeds the picture in the slide at the given bounds (in points; -1 takes the picture's own size).</summary>
        public Shape AddPicture(string FileName, MsoTriState LinkToFile, MsoTriState SaveWithDocument, float Left, float Top, float Width = -1, float Height = -1)
        {
            // LinkToFile and SaveWithDocument are ignored here, so the picture is always embedded
            // in the package, unlike PowerPoint, which links to the file when LinkToFile is
            // msoTrue.
            if (!File.Exists(FileName)) throw new COMException("Shapes.AddPicture : The specified file wasn't found: " + FileName);
            if (Width < 0 || Height < 0)
            {
                using (var image = System.Drawing.Image.FromFile(FileName))
                {
                    Width = image.Width * 72f / image.HorizontalResolution;
                    Height = image.Height * 72f / image.VerticalResolution;
                }
            }
            string extension = Path.GetExtension(FileName).ToLowerInvariant();
            string media = _slide.Presentation.AddPart("ppt/media/image1" + extension, null, File.ReadAllBytes(FileName),
                "image/" + (extension == ".jpg" ? "jpeg" : extension.TrimStart('.')));
            string id = _slide.Presentation.Package.AddRelationship(Presentation.RelsOf(_slide.PartName), Presentation.RelTypes + "image", Presentation.Relative(_slide.PartName, media));
            int shapeId = _slide.Xml.Descendants(Presentation.P + "cNvPr").Select(e => (int?)e.Attribute("id") ?? 0).DefaultIfEmpty(1).Max() + 1;
            XNamespace p = Presentation.P, a = Presentation.A;
            var picture = new XElement(p + "pic",
                new XElement(p + "nvPicPr",
                    new XElement(p + "cNvPr", new XAttribute("id", shapeId), new XAttribute("name", "Picture " + (shapeId - 1))),
                    new XElement(p + "cNvPicPr", new XElement(a + "picLocks", new XAttribute("noChangeAspect", 1))),
                    new XElement(p + "nvPr")),
                new XElement(p + "blipFill", new XElement(a + "blip", new XAttribute(Presentation.R + "embed", id)), new XElement(a + "stretch", new XElement(a + "fillRect"))),
                new XElement(p + "spPr", new XElement(a + "xfrm"), new XElement(a + "prstGeom", new XAttribute("prst", "rect"), new XElement(a + "avLst"))));
            _container.Add(picture);
            return new Shape(_slide, picture) { Left = Left, Top = Top, Width = Width, Height = Height };
        }

        public IEnumerator GetEnumerator() => Items().GetEnumerator();

        private List<Shape> Items() => _container.Elements().Where(e => e.Name.Namespace == Presentation.P && ShapeElements.Contains(e.Name.LocalName))
            .Select(e => new Shape(_slide, e)).ToList();
    }

    public class Shape
    {
        private const float EmuPerPoint = 12700f;
        private static readonly XNamespace P = Presentation.P, A = Presentation.A;
        private readonly Slide _slide;
        private readonly XElement _element;

        internal Shape(Slide slide, XElement element)
        {
            _slide = slide;
            _element = element;
        }

        /// <summary>The nv*Pr element (names, tags); a table cell has none.</summary>
        private XElement NonVisual => _element.Name == A + "tc" ? null : _element.Elements().FirstOrDefault();
        private XElement GraphicData => _element.Element(A + "graphic")?.Element(A + "graphicData");

        public string Name
        {
            get => (string)NonVisual?.Element(P + "cNvPr")?.Attribute("name") ?? string.Empty;
            set { NonVisual?.Element(P + "cNvPr")?.SetAttributeValue("name", value); Changed(); }
        }

        public MsoShapeType Type
        {
            get
            {
                switch (_element.Name.LocalName)
                {
                    case "grpSp": return MsoShapeType.msoGroup;
                    case "pic": return MsoShapeType.msoPicture;
                    case "graphicFrame": return HasTable == MsoTriState.msoTrue ? MsoShapeType.msoTable : HasChart == MsoTriState.msoTrue ? MsoShapeType.msoChart : MsoShapeType.msoGraphic;
                    default:
                        if (NonVisual?.Element(P + "nvPr")?.Element(P + "ph") != null) return MsoShapeType.msoPlaceholder;
                        return (string)NonVisual?.Element(P + "cNvSpPr")?.Attribute("txBox") == "1" ? MsoShapeType.msoTextBox : MsoShapeType.msoAutoShape;
                }
            }
        }

        public Tags Tags => new Tags(_slide, NonVisual?.Element(P + "nvPr"));

        public MsoTriState HasTextFrame => _element.Name == P + "sp" || _element.Name == A + "tc" ? MsoTriState.msoTrue : MsoTriState.msoFalse;

        public TextFrame TextFrame => HasTextFrame == MsoTriState.msoTrue ? new TextFrame(this) : throw new COMException("Shape.TextFrame : This type of shape cannot have text.");

        public MsoTriState HasTable => GraphicData?.Element(A + "tbl") != null ? MsoTriState.msoTrue : MsoTriState.msoFalse;

        public Table Table => HasTable == MsoTriState.msoTrue ? new Table(_slide, GraphicData.Element(A + "tbl")) : throw new COMException("Shape.Table : This shape does not have a table.");

        public MsoTriState HasChart => (string)GraphicData?.Attribute("uri") == "http://schemas.openxmlformats.org/drawingml/2006/chart" ? MsoTriState.msoTrue : MsoTriState.msoFalse;

        /// <summary>
        /// The returned chart reads nothing from the shape's chart part, whereas PowerPoint's Chart
        /// exposes that chart's series, axes and titles.
        /// </summary>
        public Chart Chart => HasChart == MsoTriState.msoTrue ? new Chart() : throw new COMException("Shape.Chart : This shape does not have a chart.");

        public Shapes GroupItems => Type == MsoShapeType.msoGroup ? new Shapes(_slide, _element) : throw new COMException("Shape.GroupItems : This member can only be accessed for a group.");

        public float Left { get => Read("off", "x"); set => Write("off", "x", value); }
        public float Top { get => Read("off", "y"); set => Write("off", "y", value); }
        public float Width { get => Read("ext", "cx"); set => Write("ext", "cx", value); }
        public float Height { get => Read("ext", "cy"); set => Write("ext", "cy", value); }

        public MsoTriState LockAspectRatio
        {
            get => (string)Locks(false)?.Attribute("noChangeAspect") == "1" ? MsoTriState.msoTrue : MsoTriState.msoFalse;
            set { Locks(true).SetAttributeValue("noChangeAspect", value == MsoTriState.msoFalse ? null : "1"); Changed(); }
        }

        public void Delete()
        {
            _element.Remove();
            Changed();
        }

        internal void Changed() => _slide.Presentation.MarkDirty();

        /// <summary>The paragraphs' text joined by '\r' (a line break within one is '\v').</summary>
        internal string Text
        {
            get
            {
                XElement body = _element.Element(P + "txBody") ?? _element.Element(A + "txBody");
                return body == null ? string.Empty : string.Join("\r", body.Elements(A + "p").Select(p =>
                    string.Concat(p.Elements().Select(e => e.Name == A + "br" ? "\v" : (string)e.Element(A + "t") ?? string.Empty))));
            }
            set
            {
                XElement body = _element.Element(P + "txBody") ?? _element.Element(A + "txBody");
                if (body == null)
                {
                    body = new XElement(_element.Name == A + "tc" ? A + "txBody" : P + "txBody", new XElement(A + "bodyPr"), new XElement(A + "lstStyle"));
                    if (_element.Name == A + "tc") _element.AddFirst(body); else _element.Add(body);
                }
                // The new paragraphs keep the first paragraph's properties and the first run's format.
                XElement first = body.Element(A + "p");
                XElement paragraphProperties = first?.Element(A + "pPr");
                XElement runProperties = first?.Descendants(A + "rPr").FirstOrDefault() ?? first?.Element(A + "endParaRPr");
                body.Elements(A + "p").Remove();
                foreach (string line in (value ?? string.Empty).Replace("\r\n", "\r").Split('\r', '\n'))
                {
                    body.Add(new XElement(A + "p", paragraphProperties == null ? null : new XElement(paragraphProperties),
                        line.Length == 0 ? null : new XElement(A + "r",
                            runProperties == null ? null : new XElement(A + "rPr", runProperties.Attributes(), runProperties.Elements()),
                            new XElement(A + "t", line))));
                }
                Changed();
            }
        }

        private XElement Transform => _element.Name == P + "graphicFrame"
            ? _element.Element(P + "xfrm")
            : (_element.Element(P + "spPr") ?? _element.Element(P + "grpSpPr"))?.Element(A + "xfrm");

        private float Read(string part, string attribute) => ((long?)Transform?.Element(A + part)?.Attribute(attribute) ?? 0) / EmuPerPoint;

        private void Write(string part, string attribute, float points)
        {
            XElement transform = Transform;
            if (transform == null)
            {
                XElement properties = _element.Element(P + "spPr") ?? _element.Element(P + "grpSpPr") ?? throw new COMException("Shape : This shape cannot be moved or sized.");
                properties.AddFirst(transform = new XElement(A + "xfrm"));
            }
            XElement target = transform.Element(A + part);
            if (target == null)
            {
                target = new XElement(A + part, new XAttribute(part == "off" ? "x" : "cx", 0), new XAttribute(part == "off" ? "y" : "cy", 0));
                if (part == "ext" && transform.Element(A + "off") is XElement offset) offset.AddAfterSelf(target);
                else transform.AddFirst(target);
            }
            target.SetAttributeValue(attribute, (long)Math.Round(points * EmuPerPoint));
            Changed();
        }

        /// <summary>The a:picLocks / a:spLocks / ... element of the shape's cNv*Pr.</summary>
        private XElement Locks(bool create)
        {
            XElement properties = NonVisual?.Elements().ElementAtOrDefault(1);
            if (properties == null) return create ? throw new COMException("Shape.LockAspectRatio : Not available for this shape.") : null;
            string name = _element.Name.LocalName == "pic" ? "picLocks" : _element.Name.LocalName == "grpSp" ? "grpSpLocks"
                : _element.Name.LocalName == "graphicFrame" ? "graphicFrameLocks" : "spLocks";
            XElement locks = properties.Element(A + name);
            if (locks == null && create) properties.AddFirst(locks = new XElement(A + name));
            return locks;
        }
    }

    public class TextFrame
    {
        private readonly Shape _shape;

        internal TextFrame(Shape shape)
        {
            _shape = shape;
        }

        public MsoTriState HasText => _shape.Text.Length > 0 ? MsoTriState.msoTrue : MsoTriState.msoFalse;

        public TextRange TextRange => new TextRange(_shape, 1, -1);
    }

    /// <summary>A run of a shape's text: all of it (length -1), or Length characters from Start (1-based).</summary>
    public class TextRange
    {
        private readonly Shape _shape;
        private readonly int _start;
        private int _length;

        internal TextRange(Shape shape, int start, int length)
        {
            _shape = shape;
            _start = start;
            _length = length;
        }

        public int Start => _start;
        public int Length => _length < 0 ? _shape.Text.Length : _length;

        public string Text
        {
            get
            {
                string all = _shape.Text;
                return _length < 0 ? all : all.Substring(Math.Min(_start - 1, all.Length), Math.Max(0, Math.Min(_length, all.Length - _start + 1)));
            }
            set
            {
                string text = value ?? string.Empty;
                if (_length < 0)
                {
                    _shape.Text = text;
                    return;
                }
                string all = _shape.Text;
                int from = Math.Min(_start - 1, all.Length);
                _shape.Text = all.Substring(0, from) + text + all.Substring(Math.Min(all.Length, from + _length));
                _length = text.Length;
            }
        }

        /// <summary>The first occurrence after character After (0: from the start) of this range; null when there is none.</summary>
        public TextRange Find(string FindWhat, int After = 0, MsoTriState MatchCase = MsoTriState.msoFalse, MsoTriState WholeWords = MsoTriState.msoFalse)
        {
            string text = Text;
            if (string.IsNullOrEmpty(FindWhat) || After < 0 || After > text.Length) return null;
            // WholeWords is ignored here, so a match may lie inside a longer word; PowerPoint's
            // Find honours WholeWords.
            int index = text.IndexOf(FindWhat, After, MatchCase == MsoTriState.msoFalse ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);
            return index < 0 ? null : new TextRange(_shape, _start + index, FindWhat.Length);
        }
    }

    public class Table
    {
        private readonly Slide _slide;
        private readonly XElement _table;

        internal Table(Slide slide, XElement table)
        {
            _slide = slide;
            _table = table;
        }

        public Rows Rows => new Rows(_slide, _table);
        public Columns Columns => new Columns(_table);

        public Cell Cell(int Row, int Column) =>
            new Cell(new Shape(_slide, _table.Elements(Presentation.A + "tr").ElementAt(Row - 1).Elements(Presentation.A + "tc").ElementAt(Column - 1)));
    }

    public class Rows
    {
        private readonly Slide _slide;
        private readonly XElement _table;

        internal Rows(Slide slide, XElement table)
        {
            _slide = slide;
            _table = table;
        }

        public int Count => _table.Elements(Presentation.A + "tr").Count();

        /// <summary>A row like the last one, with empty cells, before BeforeRow (-1: at the end).</summary>
        public void Add(int BeforeRow = -1)
        {
            List<XElement> rows = _table.Elements(Presentation.A + "tr").ToList();
            var row = new XElement(rows.Last());
            foreach (XElement cell in row.Elements(Presentation.A + "tc")) new Shape(_slide, cell).Text = string.Empty;
            if (BeforeRow < 1 || BeforeRow > rows.Count) rows.Last().AddAfterSelf(row);
            else rows[BeforeRow - 1].AddBeforeSelf(row);
        }
    }

    public class Columns
    {
        private readonly XElement _table;

        internal Columns(XElement table)
        {
            _table = table;
        }

        public int Count => _table.Element(Presentation.A + "tblGrid")?.Elements(Presentation.A + "gridCol").Count() ?? 0;
    }

    public class Cell
    {
        internal Cell(Shape shape)
        {
            Shape = shape;
        }

        public Shape Shape { get; }
    }

    /// <summary>A chart on a slide. Its data workbook needs Excel, which this stand-in does not open.</summary>
    public class Chart
    {
        public ChartData ChartData { get; } = new ChartData();

        /// <summary>
        /// Refresh does nothing in this stub, while PowerPoint's redraws the chart from its data.
        /// </summary>
        public void Refresh() { }
    }

    public class ChartData
    {
        /// <summary>
        /// Activate does nothing in this stub, while PowerPoint's opens the chart's data workbook.
        /// </summary>
        public void Activate() { }

        public object Workbook => throw new COMException("ChartData.Workbook : The chart's data workbook cannot be opened without Excel.");
    }
}
