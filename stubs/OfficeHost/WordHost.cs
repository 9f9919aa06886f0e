// The host program's Word: the stand-in Word application with the Word add-in started in it.
using System.Collections.Generic;
using System.Linq;
using Word = Microsoft.Office.Interop.Word;

namespace OfficeHost
{
    public class WordHost : HostedApp
    {
        private readonly Word.Application _application = new Word.Application();

        public override void Start() => AddIn = new GalriMex.Word.VSTO.ThisAddIn(_application);

        public override string RibbonId => "Microsoft.Word.Document";

        public override void New() => _application.Documents.Add();

        public override void Open(string path) => _application.Documents.Open(path);

        public override bool Save(string saveAsPath) => _application.ActiveDocument.SaveByUser(saveAsPath);

        public override void Close() => _application.ActiveDocument.Close();

        public override void Type(string text) => _application.Selection.TypeText(text);

        public override IEnumerable<(string Name, string Path, bool Saved, IDictionary<string, string> Properties)> Documents() =>
            _application.Documents.Cast<Word.Document>().Select(d => (d.Name, d.FullName, d.Saved, Read(d.CustomDocumentProperties)));
    }
}
