/*
 * Runs the ribbon's lifecycle-complete command against a local archive server that serves records
 * from a JSON data file. The constructor writes a fresh data file and starts a server on a free
 * port for every test, and Dispose stops that server. SignedInExcel points the add-in at the
 * server through a login snapshot. Open profiles workbooks by stamping a record id and a
 * last-synced version, and Dialog polls until the add-in's modal answer appears. Assertions read
 * the data file back through Stored to see what the server recorded, and inspect the repository
 * folder and the host state to see what happened locally.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using GalriMex.Tests.Archive;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace GalriMex.Tests.Excel
{
    /// <summary>
    /// The ribbon's "Mark Completed" through the stand-in Excel, against the archive server stand-in on a
    /// free loopback port, which the add-in finds through the session snapshot the page sends.
    /// </summary>
    public class ExcelLifecycleTests : ExcelTestBase, IDisposable
    {
        /// <summary>
        /// The default last-synced version stamped on opened workbooks. It equals DA-1's modified
        /// value in the seed, so DA-1 counts as up to date. DA-3's later modified value makes a
        /// workbook stamped with this value older than the server copy.
        /// </summary>
        private const string Synced = "2025-01-01 10:00:00.000000";
        /// <summary>
        /// Shared by the constructor, the server and Stored. xUnit builds a new instance per test
        /// and the constructor rewrites the file, so one test's server writes never reach another
        /// test.
        /// </summary>
        private static readonly string DataFile = Path.Combine(Home, "archive-server.json");
        /// <summary>
        /// One port per instance feeds both the server and the base_url in the login snapshot, so
        /// the add-in reaches this test's server.
        /// </summary>
        private readonly int _port = DocumentArchiveLifecycleServiceTests.FreePort();
        private readonly ArchiveServer.Server _server;

        public ExcelLifecycleTests()
        {
            // Seeds one token mapped to a user and three records: DA-1 is open and modified at
            // Synced, DA-2 is already completed with its completion data, and DA-3 is open but
            // modified after Synced. The expected dialog texts depend on these exact values.
            File.WriteAllText(DataFile, @"{
  ""tokens"": { ""token k1:s1"": ""anna@example.com"" },
  ""records"": {
    ""DA-1"": { ""name"": ""DA-1"", ""document_name"": ""Budget.xlsx"", ""project"": ""PRJ-1"", ""modified"": """ + Synced + @""", ""lifecycle_completed"": 0 },
    ""DA-2"": { ""name"": ""DA-2"", ""document_name"": ""Plan.xlsx"", ""modified"": ""2025-02-01 08:00:00.000000"", ""lifecycle_completed"": 1,
               ""lifecycle_completed_on"": ""2025-02-01 08:00:00.000000"", ""lifecycle_completed_by"": ""bob@example.com"" },
    ""DA-3"": { ""name"": ""DA-3"", ""document_name"": ""Forecast.xlsx"", ""modified"": ""2025-03-05 09:30:00.000000"", ""lifecycle_completed"": 0 }
  }
}");
            // Created after the file is written, so the server starts with the seeded records.
            _server = new ArchiveServer.Server(_port, DataFile);
        }

        /// <summary>
        /// xUnit calls this after each test, pairing with the server started in the constructor.
        /// </summary>
        public void Dispose() => _server.Dispose();

        /// <summary>
        /// Rereads the file on every call, so it shows what the server has written since.
        /// DateParseHandling.None keeps timestamps as their raw strings, so they compare exactly
        /// with Synced and ToString snapshots stay byte-for-byte comparable.
        /// </summary>
        private static JObject Stored(string id) =>
            (JObject)JsonConvert.DeserializeObject<JObject>(File.ReadAllText(DataFile),
                new JsonSerializerSettings { DateParseHandling = DateParseHandling.None })["records"][id];

        /// <summary>Opens a repository workbook in the pane's reach and, given an id, has the page stamp it as profiled.</summary>
        private void Open(HostSession excel, string name, string recordId, string lastSynced = Synced)
        {
            // The spec names sheet Q1 with the workbook's own name in A1, so the files differ in
            // content.
            excel.Command("open " + Xlsx(Path.Combine(Repo, name), "Q1|A1=" + name));
            // Opens the pane for the workbook just opened; the property message below goes through
            // that pane.
            excel.Command("ribbon OnOpenGalriMexClick");
            // A null id leaves the workbook unprofiled, which the "not linked" theory case relies
            // on.
            if (recordId != null)
                Page(excel, "SET_DOCUMENT_PROPERTIES", new { properties = new { GalriMex_RecordId = recordId, GalriMex_LastSyncedRemoteVersion = lastSynced } });
        }

        /// <summary>Runs a host command, then waits for the modal dialog the add-in opens once the server has answered.</summary>
        private static string Dialog(HostSession excel, string command)
        {
            // The command's own output is checked first, so a dialog that appears at once needs no
            // wait.
            var lines = excel.Command(command).ToList();
            // Polls at most 50 times at 100 ms each, so it waits about five seconds for the server
            // round trip before giving up.
            for (int i = 0; i < 50 && !lines.Any(l => l.StartsWith("dialog< ")); i++)
            {
                Thread.Sleep(100);
                lines = excel.Command("dialog").ToList();
            }
            // Last throws if no dialog line appeared, which fails the test instead of returning
            // null. If several dialog lines are present, the newest one is returned.
            return lines.Last(l => l.StartsWith("dialog< "));
        }

        /// <summary>
        /// Opens the pane and reports a login whose snapshot carries the loopback URL and the
        /// seeded token, so the server attributes the add-in's requests to that token's user.
        /// </summary>
        private HostSession SignedInExcel()
        {
            var excel = new HostSession("excel");
            excel.Command("ribbon OnOpenGalriMexClick");
            string snapshot = JsonConvert.SerializeObject(new { base_url = "http://127.0.0.1:" + _port, auth_token = "token k1:s1" });
            // A failed login fails here rather than surfacing later as an unrelated dialog.
            Assert.True((bool)Page(excel, "NOTIFY_LOGIN_STATE", new { isLoggedIn = true, sessionSnapshot = snapshot })["success"]);
            return excel;
        }

        [Fact]
        public void MarkCompleted_SavesUploadsCompletesOnTheServer_ClosesAndRemovesTheLocalCopy_StampingNoOtherWorkbook()
        {
            using (var excel = SignedInExcel())
            {
                // A second profiled workbook, opened first so the test can switch to it while the
                // command is in flight.
                Open(excel, "Forecast.xlsx", "DA-3");
                // Opened last, Budget is the active workbook when the button is clicked.
                Open(excel, "Budget.xlsx", "DA-1");
                // Leaves an unsaved edit, which the uploaded file must contain, proving the click
                // saves before uploading.
                excel.Command("type Budget final");
                Assert.Equal("True True Mark Completed", Ribbon(excel, "OnGetLifecycleCompleteEnabled OnGetSaveAsNewVersionEnabled OnGetLifecycleCompleteLabel"));

                // Forecast becomes the active workbook while the server's answer is awaited.
                var addIn = (GalriMex.Excel.VSTO.ThisAddIn)excel.App.AddIn;
                // The click and the switch to Forecast run in one UI callback, so Forecast is
                // active before the confirmation is answered. The command must keep acting on the
                // workbook that was active at the click.
                HostSession.OnUi(() =>
                {
                    addIn.Ribbon.OnLifecycleCompleteClick(null);
                    addIn.Application.Workbooks.Cast<Microsoft.Office.Interop.Excel.Workbook>().Single(w => w.Name == "Forecast.xlsx").Activate();
                    return 0;
                });
                // The first dialog is the confirmation; nothing has been sent to the server yet.
                Assert.StartsWith("dialog< Mark Lifecycle Completed? | ", Dialog(excel, "dialog"));
                // Confirming makes the add-in call the server; the success dialog reports the user
                // the seeded token maps to.
                Assert.StartsWith("dialog< CyreZo | Lifecycle completed successfully.  Completed by: anna@example.com Completed on: ",
                    Dialog(excel, "dialog click Mark Completed"));
                excel.Command("dialog click OK");

                // The server stored the flag as 1 and recorded the token's user as the completer.
                var stored = Stored("DA-1");
                Assert.Equal(new[] { "1", "anna@example.com" }, new[] { (string)stored["lifecycle_completed"], (string)stored["lifecycle_completed_by"] });
                // A changed modified value shows that the upload updated the record.
                Assert.NotEqual(Synced, (string)stored["modified"]);
                // The text after the first comma is decoded as base64 and opened as the xlsx zip.
                string upload = (string)stored["file_attachment"];
                using (var zip = new ZipArchive(new MemoryStream(Convert.FromBase64String(upload.Substring(upload.IndexOf(',') + 1)))))
                using (var sheet = new StreamReader(zip.GetEntry("xl/worksheets/sheet1.xml").Open()))
                    Assert.Contains("Budget final", sheet.ReadToEnd()); // the workbook as saved at the click

                // After completion, the local workbook and its sync file under _sync are deleted,
                // and the host no longer lists the document.
                Assert.False(File.Exists(Path.Combine(Repo, "Budget.xlsx")));
                Assert.False(File.Exists(Path.Combine(Repo, "_sync", "DA-1.galrimex-sync.json")));
                Assert.DoesNotContain(excel.Command("state"), l => l.StartsWith("document Budget.xlsx"));
                // The workbook active at the confirmation stays open and is not stamped completed, and its buttons stay enabled.
                Assert.True(File.Exists(Path.Combine(Repo, "Forecast.xlsx")));
                // Forecast's document properties carry no completion marker, so the stamp went
                // only to Budget.
                Assert.DoesNotContain("GalriMex_LifecycleCompleted", Document(excel, "Forecast.xlsx"));
                Assert.Equal("True True", Ribbon(excel, "OnGetLifecycleCompleteEnabled OnGetSaveAsNewVersionEnabled"));
            }
        }

        /// <summary>
        /// Per case: an unlinked workbook and an already completed record are refused before any
        /// confirmation, and both leave the buttons disabled. DA-3 is confirmed first and then
        /// rejected, because Synced is older than its server modified value, and its buttons stay
        /// enabled.
        /// </summary>
        [Theory]
        [InlineData(null, false, "dialog< CyreZo | This document is not linked to a Document Archive record. | OK", "False False")]
        [InlineData("DA-2", false, "dialog< Lifecycle Completed | This Document Archive lifecycle is already completed.  Completed by: bob@example.com Completed on: 2025-02-01 08:00:00.000000 | OK", "False False")]
        [InlineData("DA-3", true, "dialog< Could not complete lifecycle | A newer version of this document exists on the server. Please resolve the conflict before marking this document as completed. | OK", "True True")]
        public void MarkCompleted_WithoutRecord_AlreadyCompleted_OrNewerOnTheServer_SaysSo_AndLeavesTheWorkbookInPlace(
            string recordId, bool confirms, string message, string enabledAfter)
        {
            using (var excel = SignedInExcel())
            {
                Open(excel, "Forecast.xlsx", recordId);
                // A snapshot of the record before the click; the comparison at the end proves the
                // server record was not written.
                string before = recordId == null ? null : Stored(recordId).ToString();

                string shown = Dialog(excel, "ribbon OnLifecycleCompleteClick");
                // Only the conflict case reaches the confirmation; its answer replaces the shown
                // dialog.
                if (confirms) shown = Dialog(excel, "dialog click Mark Completed");
                Assert.Equal(message, shown);
                excel.Command("dialog click OK");

                // Enabled state after the refusal, as set per case.
                Assert.Equal(enabledAfter, Ribbon(excel, "OnGetLifecycleCompleteEnabled OnGetSaveAsNewVersionEnabled"));
                Assert.True(File.Exists(Path.Combine(Repo, "Forecast.xlsx")));
                Assert.Contains(excel.Command("state"), l => l.StartsWith("document Forecast.xlsx"));
                if (recordId != null) Assert.Equal(before, Stored(recordId).ToString());
            }
        }
    }
}
