// Stand-in for Microsoft.Office.Interop.Word's Document: its text (paragraphs separated by '\r', as
// Word's Range.Text gives them) and custom properties, kept in memory and saved to a real .docx.
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Xml.Linq;
using Microsoft.Office.Core;
using OfficeStandIns.Ooxml;
using OfficeStandIns.Pdf;

namespace Microsoft.Office.Interop.Word
{
    public class Document
    {
        private static readonly XNamespace W = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";
        private const string MainContentType = "application/vnd.openxmlformats-officedocument.wordprocessingml.document.main+xml";

        private readonly Application _application;
        private readonly DocumentProperties _properties = new DocumentProperties();
        private OoxmlPackage _package;
        private string _text = string.Empty;

        internal Document(Application application, string name, string path, bool readOnly)
        {
            _application = application;
            Name = name;
            FullName = path ?? name;
            ReadOnly = readOnly;
            ActiveWindow = new Window(this, application.NextWindowHandle());
            if (path != null)
            {
                _package = OoxmlPackage.Open(path);
                _properties.Load(_package.ReadCustomProperties());
                _text = string.Join("\r", _package.GetXml(_package.MainPart()).Descendants(W + "p")
                    .Select(p => string.Concat(p.Descendants(W + "t").Select(t => t.Value))));
            }
            _properties.Changed += () => Saved = false;
        }

        public Application Application => _application;
        public string Name { get; private set; }
        public string FullName { get; private set; }
        public string Path => FullName.Contains(System.IO.Path.DirectorySeparatorChar) ? System.IO.Path.GetDirectoryName(FullName) : string.Empty;
        public bool Saved { get; set; } = true;
        public bool ReadOnly { get; private set; }
        public Window ActiveWindow { get; }
        public object CustomDocumentProperties => _properties;
        public Range Content => new Range(this, 0, _text.Length);
        public Characters Characters => new Characters(_text.Length);

        internal string Text
        {
            get => _text;
            set
            {
                _text = value ?? string.Empty;
                Saved = false;
            }
        }

        public void Activate() => _application.Documents.Activate(this);

        /// <summary>Saves to its file; a document never saved goes to the Documents folder under its name.</summary>
        public void Save()
        {
            if (!SaveByUser(null, Path.Length == 0)) throw new COMException("Command failed: the save was cancelled.");
        }

        /// <summary>
        /// FileFormat is ignored: this stub always writes a .docx package, where Word saves in the
        /// format requested.
        /// </summary>
        public void SaveAs2(object FileName, object FileFormat = null)
        {
            if (!SaveByUser(Convert.ToString(FileName), false)) throw new COMException("Command failed: the save was cancelled.");
        }

        /// <summary>
        /// For the host: a person's Save (no path) or Save As, which Word announces with SaveAsUI set.
        /// False when an add-in cancelled it.
        /// </summary>
        public bool SaveByUser(string saveAsPath, bool saveAsUi = true)
        {
            bool untitled = Path.Length == 0;
            if (!_application.RaiseBeforeSave(this, saveAsUi && (saveAsPath != null || untitled))) return false;
            if (saveAsPath == null && !untitled && ReadOnly) throw new COMException("This file is read-only: " + FullName);
            Write(saveAsPath != null
                ? System.IO.Path.GetFullPath(saveAsPath)
                : untitled ? System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), Name + ".docx") : FullName);
            return true;
        }

        public void Close(object SaveChanges = null, object OriginalFormat = null, object RouteDocument = null)
        {
            if (!_application.RaiseBeforeClose(this)) throw new COMException("Command failed: the close was cancelled.");
            // Only wdSaveChanges saves here; any other value, or none, closes without saving or
            // asking, where Word asks by default.
            if (SaveChanges is WdSaveOptions options && options == WdSaveOptions.wdSaveChanges && !Saved) Save();
            _application.Documents.Remove(this);
        }

        public void ExportAsFixedFormat(string OutputFileName, WdExportFormat ExportFormat, bool OpenAfterExport = false)
        {
            // ExportFormat and OpenAfterExport are ignored: a PDF of the plain paragraph text is
            // written every time, where Word can write XPS and keeps the layout.
            PdfText.Write(OutputFileName, Name, _text.Split('\r'));
        }

        private void Write(string path)
        {
            OoxmlPackage package = _package ?? OoxmlPackage.Create("word/document.xml", MainContentType);
            string mainPart = package.MainPart();
            // Only the old body's section properties survive; each paragraph becomes one plain
            // run, so formatting Word would keep is lost.
            XElement oldBody = package.Has(mainPart) ? package.GetXml(mainPart).Root?.Element(W + "body") : null;
            package.SetXml(mainPart, new XDocument(new XElement(W + "document", new XAttribute(XNamespace.Xmlns + "w", W),
                new XElement(W + "body",
                    _text.Split('\r').Select(p => new XElement(W + "p", new XElement(W + "r",
                        new XElement(W + "t", new XAttribute(XNamespace.Xml + "space", "preserve"), p)))),
                    oldBody?.Element(W + "sectPr")))));
            package.WriteCustomProperties(_properties.Snapshot());
            package.Save(path);
            _package = package;
            FullName = path;
            Name = System.IO.Path.GetFileName(path);
            ReadOnly = false;
            Saved = true;
        }
    }

    public class Characters
    {
        internal Characters(int count) { Count = count; }
        public int Count { get; }
    }
}
