// The host program's Excel: the stand-in Excel application with the Excel add-in started in it.
using System;
using System.Collections.Generic;
using System.Linq;
using Excel = Microsoft.Office.Interop.Excel;

namespace OfficeHost
{
    public class ExcelHost : HostedApp
    {
        private readonly Excel.Application _application = new Excel.Application();

        public override void Start() => AddIn = new GalriMex.Excel.VSTO.ThisAddIn(_application);

        public override string RibbonId => "Microsoft.Excel.Workbook";

        public override void New() => _application.Workbooks.Add();

        public override void Open(string path) => _application.Workbooks.Open(path);

        public override bool Save(string saveAsPath) => Active().SaveByUser(saveAsPath);

        public override void Close() => Active().Close();

        /// <summary>Types into the active cell.</summary>
        public override void Type(string text) => (_application.ActiveCell ?? throw new InvalidOperationException("No workbook is open.")).Value2 = text;

        public override IEnumerable<(string Name, string Path, bool Saved, IDictionary<string, string> Properties)> Documents() =>
            _application.Workbooks.Cast<Excel.Workbook>().Select(w => (w.Name, w.FullName, w.Saved, Read(w.CustomDocumentProperties)));

        private Excel.Workbook Active() => _application.ActiveWorkbook ?? throw new InvalidOperationException("No workbook is open.");
    }
}
