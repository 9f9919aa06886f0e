// Stand-in for Microsoft.Office.Interop.Excel's Workbook: its worksheets' cell values (numbers and
// strings) and custom properties, kept in memory and opened from and saved to a real .xlsx package
// (shared strings read, strings written inline).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Xml.Linq;
using Microsoft.Office.Core;
using OfficeStandIns.Ooxml;
using OfficeStandIns.Pdf;

namespace Microsoft.Office.Interop.Excel
{
    public interface _Workbook
    {
        void Save();
    }

    public class Workbook : _Workbook
    {
        private static readonly XNamespace S = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
        private static readonly XNamespace R = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
        private static readonly XNamespace Rels = "http://schemas.openxmlformats.org/package/2006/relationships";
        private const string RelTypes = "http://schemas.openxmlformats.org/officeDocument/2006/relationships/";
        private const string MainContentType = "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet.main+xml";
        private const string SheetContentType = "application/vnd.openxmlformats-officedocument.spreadsheetml.worksheet+xml";

        private readonly Application _application;
        private readonly DocumentProperties _properties = new DocumentProperties();
        private readonly OoxmlPackage _package;

        internal Workbook(Application application, string name, string path, bool readOnly)
        {
            _application = application;
            Name = name;
            FullName = path ?? name;
            ReadOnly = readOnly;
            Windows = new Windows(new Window(this, application.NextWindowHandle()));
            Worksheets = new Sheets();
            if (path == null)
            {
                _package = OoxmlPackage.Create("xl/workbook.xml", MainContentType);
                _package.SetXml("xl/workbook.xml", new XDocument(new XElement(S + "workbook",
                    new XAttribute(XNamespace.Xmlns + "r", R), new XElement(S + "sheets"))));
                Worksheets.Insert(0, new Worksheet(this, "Sheet1"));
            }
            else
            {
                _package = OoxmlPackage.Open(path);
                _properties.Load(_package.ReadCustomProperties());
                ReadSheets();
            }
            _properties.Changed += () => Saved = false;
        }

        public string Name { get; private set; }
        public string FullName { get; private set; }
        public string Path => FullName.Contains(System.IO.Path.DirectorySeparatorChar) ? System.IO.Path.GetDirectoryName(FullName) : string.Empty;
        public bool ReadOnly { get; private set; }
        public Windows Windows { get; }
        public Sheets Worksheets { get; }
        public object CustomDocumentProperties => _properties;
        public bool Saved { get; set; } = true;

        public void Activate() => _application.Workbooks.Activate(this);

        /// <summary>Saves to its file; a workbook never saved goes to the Documents folder under its name.</summary>
        public void Save()
        {
            if (!SaveByUser(null, Path.Length == 0)) throw new COMException("Command failed: the save was cancelled.");
        }

        public void SaveAs(object Filename, object FileFormat = null, object Password = null, object WriteResPassword = null,
            object ReadOnlyRecommended = null, object CreateBackup = null, XlSaveAsAccessMode AccessMode = XlSaveAsAccessMode.xlNoChange,
            object ConflictResolution = null, object AddToMru = null, object TextCodepage = null, object TextVisualLayout = null, object Local = null)
        {
            // FileFormat, passwords and the other options are ignored, so the file is always
            // written as an .xlsx package, whereas Excel saves in the format asked for.
            if (!SaveByUser(Convert.ToString(Filename), false)) throw new COMException("Command failed: the save was cancelled.");
        }

        /// <summary>Writes a copy to the file; the workbook keeps its own name, path and saved state.</summary>
        public void SaveCopyAs(object Filename) => Write(System.IO.Path.GetFullPath(Convert.ToString(Filename)));

        /// <summary>
        /// For the host: a person's Save (no path) or Save As, which Excel announces with SaveAsUI set.
        /// False when an add-in cancelled it.
        /// </summary>
        public bool SaveByUser(string saveAsPath, bool saveAsUi = true)
        {
            bool untitled = Path.Length == 0;
            if (!_application.RaiseBeforeSave(this, saveAsUi && (saveAsPath != null || untitled))) return false;
            if (saveAsPath == null && !untitled && ReadOnly) throw new COMException("This file is read-only: " + FullName);
            string path = saveAsPath != null
                ? System.IO.Path.GetFullPath(saveAsPath)
                : untitled ? System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), Name + ".xlsx") : FullName;
            Write(path);
            FullName = path;
            Name = System.IO.Path.GetFileName(path);
            ReadOnly = false;
            Saved = true;
            return true;
        }

        public void Close(object SaveChanges = null, object Filename = null, object RouteWorkbook = null)
        {
            if (!_application.RaiseBeforeClose(this)) throw new COMException("Command failed: the close was cancelled.");
            // When SaveChanges is omitted this stub closes without saving, where Excel asks the
            // user; Filename is ignored.
            if (SaveChanges is bool save && save && !Saved) Save();
            _application.Workbooks.Remove(this);
        }

        /// <summary>A PDF with each sheet's name and its used rows, cells separated by tabs.</summary>
        public void ExportAsFixedFormat(XlFixedFormatType Type, object Filename = null, object Quality = null, object IncludeDocProperties = null,
            object IgnorePrintAreas = null, object From = null, object To = null, object OpenAfterPublish = null, object FixedFormatExtClassPtr = null)
        {
            // Type and the other options are ignored, so this stub always writes a plain-text PDF
            // of cell values, whereas Excel honours xlTypeXPS and prints the formatted sheets.
            var lines = new List<string>();
            foreach (Worksheet sheet in Worksheets)
            {
                lines.Add(sheet.Name);
                lines.AddRange(sheet.Values.GroupBy(c => c.Key.Row).Select(row => string.Join("\t", row.Select(c => Range.Text(c.Value)))));
            }
            PdfText.Write(Convert.ToString(Filename), Name, lines);
        }

        private void ReadSheets()
        {
            string main = _package.MainPart();
            var shared = new List<string>();
            var targets = new Dictionary<string, string>();
            foreach (XElement rel in RelsOf(main))
            {
                string target = Resolve(main, (string)rel.Attribute("Target"));
                if ((string)rel.Attribute("Type") == RelTypes + "sharedStrings" && _package.Has(target))
                {
                    shared.AddRange(_package.GetXml(target).Root.Elements(S + "si").Select(si => string.Concat(si.Descendants(S + "t").Select(t => t.Value))));
                }
                targets[(string)rel.Attribute("Id")] = target;
            }
            foreach (XElement element in _package.GetXml(main).Root.Element(S + "sheets")?.Elements(S + "sheet") ?? Enumerable.Empty<XElement>())
            {
                var sheet = new Worksheet(this, (string)element.Attribute("name")) { RelationshipId = (string)element.Attribute(R + "id") };
                sheet.PartName = targets[sheet.RelationshipId];
                foreach (XElement cell in _package.GetXml(sheet.PartName).Descendants(S + "c"))
                {
                    // Formulas are not kept: only a cell's cached value is read, unlike Excel.
                    string type = (string)cell.Attribute("t");
                    string v = (string)cell.Element(S + "v");
                    // Error cells come back as their text here, whereas Excel's Value2 gives an
                    // error code number.
                    object value = type == "inlineStr" ? string.Concat(cell.Descendants(S + "t").Select(t => t.Value))
                        : v == null ? null
                        : type == "s" ? shared[int.Parse(v, CultureInfo.InvariantCulture)]
                        : type == "b" ? (object)(v == "1")
                        : type == "str" || type == "e" ? v
                        : (object)double.Parse(v, CultureInfo.InvariantCulture);
                    if (value != null) sheet.Values[Range.Parse((string)cell.Attribute("r"))] = value;
                }
                Worksheets.Insert(Worksheets.Count, sheet);
            }
        }

        private void Write(string path)
        {
            string main = _package.MainPart();
            string relsPart = RelsPartOf(main);
            XDocument book = _package.GetXml(main);
            XElement sheets = book.Root.Element(S + "sheets");
            foreach (Worksheet sheet in Worksheets)
            {
                if (sheet.PartName == null)
                {
                    int n = 1;
                    while (_package.Has(Resolve(main, "worksheets/sheet" + n + ".xml"))) n++;
                    sheet.PartName = Resolve(main, "worksheets/sheet" + n + ".xml");
                    sheet.RelationshipId = _package.AddRelationship(relsPart, RelTypes + "worksheet", "worksheets/sheet" + n + ".xml");
                    _package.SetContentType(sheet.PartName, SheetContentType);
                    _package.SetXml(sheet.PartName, new XDocument(new XElement(S + "worksheet", new XElement(S + "sheetData"))));
                    int sheetId = sheets.Elements(S + "sheet").Select(e => (int)e.Attribute("sheetId")).DefaultIfEmpty(0).Max() + 1;
                    sheets.Add(new XElement(S + "sheet", new XAttribute("name", sheet.Name), new XAttribute("sheetId", sheetId), new XAttribute(R + "id", sheet.RelationshipId)));
                }
                sheets.Elements(S + "sheet").First(e => (string)e.Attribute(R + "id") == sheet.RelationshipId).SetAttributeValue("name", sheet.Name);
                XDocument xml = _package.GetXml(sheet.PartName);
                // Each row and cell is rebuilt from values alone, so styles, formulas and row
                // settings in the part are lost on save, which Excel keeps.
                xml.Root.Element(S + "sheetData").ReplaceWith(new XElement(S + "sheetData",
                    sheet.Values.GroupBy(c => c.Key.Row).Select(row => new XElement(S + "row", new XAttribute("r", row.Key),
                        row.Select(c => Cell(Range.Address(c.Key.Row, c.Key.Column), c.Value))))));
                _package.SetXml(sheet.PartName, xml);
            }
            _package.SetXml(main, book);
            _package.WriteCustomProperties(_properties.Snapshot());
            _package.Save(path);
        }

        private static XElement Cell(string reference, object value)
        {
            if (value is bool flag) return new XElement(S + "c", new XAttribute("r", reference), new XAttribute("t", "b"), new XElement(S + "v", flag ? "1" : "0"));
            if (value is string text)
            {
                return new XElement(S + "c", new XAttribute("r", reference), new XAttribute("t", "inlineStr"),
                    new XElement(S + "is", new XElement(S + "t", new XAttribute(XNamespace.Xml + "space", "preserve"), text)));
            }
            return new XElement(S + "c", new XAttribute("r", reference), new XElement(S + "v", Convert.ToDouble(value, CultureInfo.InvariantCulture).ToString("R", CultureInfo.InvariantCulture)));
        }

        private static string RelsPartOf(string part) =>
            part.Substring(0, part.LastIndexOf('/') + 1) + "_rels/" + part.Substring(part.LastIndexOf('/') + 1) + ".rels";

        private IEnumerable<XElement> RelsOf(string part) =>
            _package.Has(RelsPartOf(part)) ? _package.GetXml(RelsPartOf(part)).Root.Elements(Rels + "Relationship") : Enumerable.Empty<XElement>();

        private static string Resolve(string fromPart, string target) =>
            target.StartsWith("/") ? target.TrimStart('/') : fromPart.Substring(0, fromPart.LastIndexOf('/') + 1) + target;
    }
}
