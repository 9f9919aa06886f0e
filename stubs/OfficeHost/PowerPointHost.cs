// The host program's PowerPoint: the stand-in PowerPoint application with the PowerPoint add-in started in it.
using System.Collections.Generic;
using System.Linq;
using Microsoft.Office.Core;
using PowerPoint = Microsoft.Office.Interop.PowerPoint;

namespace OfficeHost
{
    public class PowerPointHost : HostedApp
    {
        private readonly PowerPoint.Application _application = new PowerPoint.Application();

        public override void Start() => AddIn = new GalriMex.PowerPoint.VSTO.ThisAddIn(_application);

        public override string RibbonId => "Microsoft.PowerPoint.Presentation";

        public override void New() => _application.Presentations.Add(MsoTriState.msoTrue);

        public override void Open(string path) => _application.Presentations.Open(path);

        public override bool Save(string saveAsPath) => _application.ActivePresentation.SaveByUser(saveAsPath);

        public override void Close() => _application.ActivePresentation.Close();

        public override void Type(string text) => _application.ActiveWindow.Selection.TypeByUser(text);

        public override IEnumerable<(string Name, string Path, bool Saved, IDictionary<string, string> Properties)> Documents() =>
            _application.Presentations.Cast<PowerPoint.Presentation>()
                .Select(p => (p.Name, p.FullName, p.Saved == MsoTriState.msoTrue, Read(p.CustomDocumentProperties)));
    }
}
