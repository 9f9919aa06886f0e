using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security;
using GalriMex.Excel.VSTO;
using GalriMex.Tests.Shared;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;
using Interop = Microsoft.Office.Interop.Excel;

namespace GalriMex.Tests.Excel
{
    /// <summary>Workbooks made for the Excel tests, and the page messages and host commands the tests send.</summary>
    public abstract class ExcelTestBase : SharedTestBase
    {
        private const string Main = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
        protected static readonly string Home = Path.GetDirectoryName(Repo);
        private int _nextId;

        /// <summary>
        /// Writes a real .xlsx (under HOME unless the path is rooted); each sheet is "Name|A1=value|B2=value",
        /// numbers kept as numbers.
        /// </summary>
        protected static string Xlsx(string name, params string[] sheets)
        {
            string path = Path.Combine(Home, name);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.Delete(path);
            using (ZipArchive zip = ZipFile.Open(path, ZipArchiveMode.Create))
            {
                void Part(string part, string xml)
                {
                    using (var writer = new StreamWriter(zip.CreateEntry(part).Open())) writer.Write(xml);
                }
                string Rels(string type, params string[] targets) =>
                    "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\">" + string.Concat(targets.Select((t, i) =>
                        $"<Relationship Id=\"rId{i + 1}\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/{type}\" Target=\"{t}\"/>")) + "</Relationships>";

                Part("[Content_Types].xml", "<Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\">"
                    + "<Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/><Default Extension=\"xml\" ContentType=\"application/xml\"/>"
                    + "<Override PartName=\"/xl/workbook.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.sheet.main+xml\"/></Types>");
                Part("_rels/.rels", Rels("officeDocument", "xl/workbook.xml"));
                Part("xl/_rels/workbook.xml.rels", Rels("worksheet", sheets.Select((s, i) => $"worksheets/sheet{i + 1}.xml").ToArray()));
                Part("xl/workbook.xml", $"<workbook xmlns=\"{Main}\" xmlns:r=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships\"><sheets>"
                    + string.Concat(sheets.Select((s, i) => $"<sheet name=\"{s.Split('|')[0]}\" sheetId=\"{i + 1}\" r:id=\"rId{i + 1}\"/>")) + "</sheets></workbook>");
                for (int i = 0; i < sheets.Length; i++)
                {
                    string cells = string.Concat(sheets[i].Split('|').Skip(1).Select(c => c.Split(new[] { '=' }, 2)).Select(c =>
                        double.TryParse(c[1], out _) ? $"<row><c r=\"{c[0]}\"><v>{c[1]}</v></c></row>"
                        : $"<row><c r=\"{c[0]}\" t=\"inlineStr\"><is><t>{SecurityElement.Escape(c[1])}</t></is></c></row>"));
                    Part($"xl/worksheets/sheet{i + 1}.xml", $"<worksheet xmlns=\"{Main}\"><sheetData>{cells}</sheetData></worksheet>");
                }
            }
            return path;
        }

        protected static string Base64(string path) => Convert.ToBase64String(File.ReadAllBytes(path));

        /// <summary>Excel started by the host with an appsettings.json that the configuration's search finds first.</summary>
        protected static HostSession ExcelWithEnforcement(string mode)
        {
            string settings = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "appsettings.json");
            File.WriteAllText(settings, JsonConvert.SerializeObject(new { WebAppUrl = "https://localhost:5173/vsto-taskpane.html", ProfilingEnforcementMode = mode }));
            try { return new HostSession("excel"); }
            finally { File.Delete(settings); }
        }

        /// <summary>A message from the page in the visible pane or wide window; returns the add-in's answer.</summary>
        protected JObject Page(HostSession excel, string action, object payload = null) =>
            excel.Page(JsonConvert.SerializeObject(new { id = "m" + ++_nextId, action, payload }));

        protected static string Code(JObject reply) => (string)reply.SelectToken("error.code");

        protected void SignIn(HostSession excel, bool projectsManager = false) =>
            Assert.True((bool)Page(excel, "NOTIFY_LOGIN_STATE", new { isLoggedIn = true, hasProjectsManagerRole = projectsManager })["success"]);

        /// <summary>The answers of the ribbon callbacks named, as the host prints them, joined by spaces.</summary>
        protected static string Ribbon(HostSession excel, string callbacks) =>
            string.Join(" ", callbacks.Split(' ').Select(c => excel.Command("ribbon " + c).Last().Substring("ribbon< ".Length)));

        /// <summary>The "state" line of the visible pane or wide window ("pane …" / "wide …", with its url); null when none is shown.</summary>
        protected static string Shown(HostSession excel) =>
            excel.Command("state").LastOrDefault(l => (l.StartsWith("pane ") || l.StartsWith("wide ")) && l.Contains("visible=True"));

        /// <summary>The "state" line of the open workbook with that name.</summary>
        protected static string Document(HostSession excel, string name) =>
            excel.Command("state").Single(l => l.StartsWith("document " + name + " |"));

        protected static Interop.Workbook Active(HostSession excel) =>
            HostSession.OnUi(() => ((ThisAddIn)excel.App.AddIn).Application.ActiveWorkbook);

        /// <summary>A cell's value on a sheet of the active workbook whose used range starts at A1.</summary>
        protected static object Cell(HostSession excel, int sheet, int row, int column) => HostSession.OnUi(() =>
            ((Interop.Worksheet)Active(excel).Worksheets[sheet]).UsedRange.Value2 is object[,] all ? all[row, column] : ((Interop.Worksheet)Active(excel).Worksheets[sheet]).UsedRange.Value2);

        /// <summary>Puts the add-in in one of the states its save checks tell apart.</summary>
        protected void Arrange(HostSession excel, string state)
        {
            switch (state)
            {
                case "SignedIn": SignIn(excel); break;
                case "ProjectsManager": SignIn(excel, projectsManager: true); break;
                case "Offline": Page(excel, "NOTIFY_SERVER_REACHABILITY", new { isReachable = false }); break;
                case "RecordId": Page(excel, "SET_DOCUMENT_PROPERTIES", new { properties = new { GalriMex_RecordId = "DA-1" } }); break;
            }
        }
    }
}
