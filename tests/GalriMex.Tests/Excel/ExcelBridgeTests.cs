/*
 * Each test starts an Excel host session, opens the pane with the ribbon's OnOpenGalriMexClick
 * command and sends bridge actions through Page. It then checks the JSON reply, with its success
 * flag, data and error code, against what the host and the disk show afterwards. Command drives
 * the host with open, type, new, close and state lines. Document, Active, Cell and Shown read back
 * a workbook's properties and saved flag, the active workbook, a cell by sheet, row and column,
 * and the visible pane. Workbooks come from Xlsx sheet specs such as "Budget|A1=Client", a sheet
 * name followed by cell=value pairs. Repository files land under Repo, with per-record sidecars in
 * its _sync folder, and sign-in state lives in files under AppData.
 */
using System;
using System.IO;
using System.Linq;
using GalriMex.Office.Shared.Logging;
using Newtonsoft.Json.Linq;
using Xunit;
using Interop = Microsoft.Office.Interop.Excel;

namespace GalriMex.Tests.Excel
{
    /// <summary>The bridge actions of Excel's router, sent from the page through the pane into the stand-in Excel.</summary>
    public class ExcelBridgeTests : ExcelTestBase
    {
        [Fact]
        public void AddInInfoAndVersion_ComeFromTheConfigurationAndExcel()
        {
            using (var excel = new HostSession("excel"))
            {
                excel.Command("ribbon OnOpenGalriMexClick");

                var info = Page(excel, "GET_ADDIN_INFO")["data"];

                Assert.Equal("Production", (string)info["environment"]); // no appsettings.json: Load()'s fallback
                Assert.False(string.IsNullOrEmpty((string)info["addinVersion"]));
                // Excel is asked through GET_WORD_VERSION, and its "16.0" comes back under
                // wordVersion, a key named for Word.
                Assert.Equal("16.0", (string)Page(excel, "GET_WORD_VERSION")["data"]["wordVersion"]);
            }
        }

        /// <summary>
        /// Sign-in state is kept in two AppData files: auth-session.state holds logged-in or
        /// logged-out, and session-snapshot.json holds the snapshot the archive service later
        /// reads, and is deleted again on sign-out.
        /// </summary>
        [Fact]
        public void NotifyLoginState_KeepsTheSessionForTheSaveChecks_AndTheRibbon()
        {
            using (var excel = new HostSession("excel"))
            {
                excel.Command("ribbon OnOpenGalriMexClick");

                // Port 9 is only stored, never contacted; the Projects Manager role is what sets
                // hasProjectsManagerRole.
                var reply = Page(excel, "NOTIFY_LOGIN_STATE", new { isLoggedIn = true, roles = new[] { "Projects Manager" }, sessionSnapshot = "{\"base_url\":\"http://127.0.0.1:9\"}" });

                Assert.True((bool)reply["data"]["hasProjectsManagerRole"]);
                Assert.Equal("logged-in", File.ReadAllText(Path.Combine(AppData, "auth-session.state")));
                Assert.Contains("127.0.0.1:9", File.ReadAllText(Path.Combine(AppData, "session-snapshot.json")));
                // The ribbon reads the same state, so its account button offers Logout while
                // signed in.
                Assert.Equal("Logout", Ribbon(excel, "OnGetAccountButtonLabel"));
                Page(excel, "NOTIFY_LOGIN_STATE", new { isLoggedIn = false });
                Assert.Equal("logged-out", File.ReadAllText(Path.Combine(AppData, "auth-session.state")));
                Assert.False(File.Exists(Path.Combine(AppData, "session-snapshot.json")));
            }
        }

        [Fact]
        public void ActiveDocumentActions_AnswerFromTheOpenWorkbook()
        {
            string path = Xlsx("Budget.xlsx", "Budget|A1=Client|B1={{Client}}|A2=Due {{ Due_Date }}", "Notes|A1={{Client}}");
            using (var excel = new HostSession("excel"))
            {
                excel.Command("ribbon OnOpenGalriMexClick");
                Assert.Equal("DOCUMENT_NOT_SAVED", Code(Page(excel, "GET_ACTIVE_DOCUMENT_PATH"))); // the pane's own Book1
                excel.Command("open " + path);
                // Typing edits the opened workbook, which is why it reports isModified true below.
                excel.Command("type Customer");

                var info = Page(excel, "GET_ACTIVE_DOCUMENT")["data"];
                Assert.Equal(("Budget.xlsx", path, true), ((string)info["name"], (string)info["fullPath"], (bool)info["isModified"]));
                Assert.Equal(path, (string)Page(excel, "GET_ACTIVE_DOCUMENT_PATH")["data"]["filePath"]);

                // The bytes are read after the add-in's own save, which the save check lets pass.
                var bytes = Page(excel, "GET_ACTIVE_DOCUMENT_BYTES")["data"];
                Assert.Equal("Budget.xlsx", (string)bytes["fileName"]);
                Assert.Equal(File.ReadAllBytes(path), Convert.FromBase64String((string)bytes["contentBase64"]));
                // The bytes equal the file on disk only because the add-in saved the edit first,
                // and saved=True shows that save went through.
                Assert.Contains("saved=True", Document(excel, "Budget.xlsx"));

                // Each marker is listed once, with the spaces inside its braces trimmed: Client
                // appears in B1 and again on Notes, Due_Date comes from the inline "Due {{
                // Due_Date }}", and A1's plain Client text is not a marker.
                var properties = Page(excel, "GET_ACTIVE_DOCUMENT_PROPERTIES")["data"]["properties"];
                var fields = JObject.Parse((string)properties["GalriMex_DocumentProfileSchema"])["fields"];
                Assert.Equal(new[] { "Client", "Due_Date" }, fields.Select(f => (string)f["name"]));
            }
        }

        /// <summary>
        /// Here the workbook is opened before the pane, and the record buttons stay disabled until
        /// a record id is stamped.
        /// </summary>
        [Fact]
        public void SetDocumentProperties_StampsTheWorkbook_MirrorsTheSidecar_AndEnablesTheRecordButtons()
        {
            string path = Xlsx(Path.Combine(Repo, "Plan.xlsx"), "Plan|A1=x");
            using (var excel = new HostSession("excel"))
            {
                excel.Command("open " + path);
                excel.Command("ribbon OnOpenGalriMexClick");
                Assert.Equal("False", Ribbon(excel, "OnGetHasRecordIdEnabled"));

                var reply = Page(excel, "SET_DOCUMENT_PROPERTIES", new { properties = new { GalriMex_RecordId = "DA-1", GalriMex_SyncStatus = "PendingUpload" } });

                Assert.True((bool)reply["success"]);
                // The properties land in the workbook as one JSON object in the order sent, and
                // the sidecar in Repo/_sync is named after the record id and mirrors the file name
                // and sync status.
                Assert.Contains("{\"GalriMex_RecordId\":\"DA-1\",\"GalriMex_SyncStatus\":\"PendingUpload\"}", Document(excel, "Plan.xlsx"));
                var sidecar = JObject.Parse(File.ReadAllText(Path.Combine(Repo, "_sync", "DA-1.galrimex-sync.json")));
                Assert.Equal(("Plan.xlsx", "PendingUpload"), ((string)sidecar["FileName"], (string)sidecar["SyncStatus"]));
                Assert.Equal("True", Ribbon(excel, "OnGetHasRecordIdEnabled"));
            }
        }

        /// <summary>
        /// A read-only workbook can only be stamped with a record id: without one the call is
        /// refused with DOCUMENT_READ_ONLY, and with one the workbook moves from Downloads into
        /// Repo, becomes writable and leaves no file behind.
        /// </summary>
        [Fact]
        public void SetDocumentProperties_OnAReadOnlyWorkbook_MovesItIntoTheRepository_OnlyWithARecordId()
        {
            string path = Xlsx("Downloads/Offer.xlsx", "Offer|A1=x");
            File.SetAttributes(path, FileAttributes.ReadOnly);
            using (var excel = new HostSession("excel"))
            {
                excel.Command("open " + path);
                excel.Command("ribbon OnOpenGalriMexClick");

                Assert.Equal("DOCUMENT_READ_ONLY", Code(Page(excel, "SET_DOCUMENT_PROPERTIES", new { properties = new { GalriMex_SyncStatus = "Draft" } })));
                Assert.True((bool)Page(excel, "SET_DOCUMENT_PROPERTIES", new { properties = new { GalriMex_RecordId = "DA-2" } })["success"]);

                var info = Page(excel, "GET_ACTIVE_DOCUMENT")["data"];
                Assert.Equal((Path.Combine(Repo, "Offer.xlsx"), false), ((string)info["fullPath"], (bool)info["isReadOnly"]));
                Assert.Contains("\"GalriMex_RecordId\":\"DA-2\"", Document(excel, "Offer.xlsx"));
                Assert.False(File.Exists(path));
                Assert.True(File.Exists(Path.Combine(Repo, "_sync", "DA-2.galrimex-sync.json")));
            }
        }

        /// <summary>
        /// The bytes are saved under the fileName in the payload, not the source's name, then
        /// opened as the active workbook and stamped.
        /// </summary>
        [Fact]
        public void OpenDocument_SavesTheBytesIntoTheRepository_OpensAndStampsThem()
        {
            string bytes = Base64(Xlsx("Offer.xlsx", "Offer|A1=x"));
            using (var excel = new HostSession("excel"))
            {
                excel.Command("ribbon OnOpenGalriMexClick");

                var info = Page(excel, "OPEN_DOCUMENT", new { base64 = bytes, fileName = "Offer 2025.xlsx", recordId = "DA-3", properties = new { GalriMex_RecordId = "DA-3" } })["data"];

                Assert.Equal(Path.Combine(Repo, "Offer 2025.xlsx"), (string)info["fullPath"]);
                Assert.Equal("Offer 2025.xlsx", Active(excel).Name);
                Assert.Contains("{\"GalriMex_RecordId\":\"DA-3\"}", Document(excel, "Offer 2025.xlsx"));
            }
        }

        [Fact]
        public void InsertTemplate_CopiesTheTemplateSheetsAfterTheLastSheet_AndStampsTheWorkbook()
        {
            string template = Base64(Xlsx("Template.xlsx", "Cover|A1={{Project}}", "Data|A1=1"));
            string path = Xlsx("Report.xlsx", "Main|A1=x");
            string other = Xlsx("Other.xlsx", "Main|A1=y");
            using (var excel = new HostSession("excel"))
            {
                excel.Command("open " + path);
                excel.Command("open " + other);
                excel.Command("open " + path); // Report is active again; Other was opened last
                excel.Command("ribbon OnOpenGalriMexClick");

                // The template's sheets follow the active workbook's last sheet, their cells
                // copied as they are, so Cover!A1 still reads {{Project}}; only Report gets the
                // template id.
                var reply = Page(excel, "INSERT_TEMPLATE", new { base64 = template, fileName = "Template.xlsx", properties = new { GalriMex_TemplateId = "T-1" } });

                Assert.Equal((path, true), ((string)reply["data"]["fullPath"], (bool)reply["data"]["isModified"]));
                Assert.Equal(new[] { "Main", "Cover", "Data" }, HostSession.OnUi(() => Active(excel).Worksheets.Cast<Interop.Worksheet>().Select(s => s.Name).ToArray()));
                Assert.Equal("{{Project}}", Cell(excel, 2, 1, 1));
                Assert.Contains("\"GalriMex_TemplateId\":\"T-1\"", Document(excel, "Report.xlsx"));
                Assert.DoesNotContain("GalriMex_TemplateId", Document(excel, "Other.xlsx"));
                Assert.Equal(2, excel.Command("state").Count(l => l.StartsWith("document "))); // the template's own workbook is closed again
            }
        }

        /// <summary>
        /// The narrow pane is 475 wide; a wide request while signed out still navigates but keeps
        /// the narrow pane, and only after SignIn does it open the wide window.
        /// </summary>
        [Fact]
        public void PaneActions_NavigateThePane_OpenTheWideWindowWhenSignedIn_AndClose()
        {
            using (var excel = new HostSession("excel"))
            {
                excel.Command("ribbon OnOpenGalriMexClick");

                Page(excel, "OPEN_TASK_PANE_ROUTE", new { route = "?route=profile" });
                Assert.StartsWith("pane CyreZo | visible=True | width=475", Shown(excel));
                // The trailing & checks that route is a parameter of its own, with more of the
                // query after it.
                Assert.Contains("route=profile&", Shown(excel));
                Page(excel, "SET_TASK_PANE_WIDTH", new { wide = true, route = "templates" }); // signed out: the narrow pane
                Assert.StartsWith("pane ", Shown(excel));
                Assert.Contains("route=templates&", Shown(excel));

                SignIn(excel);
                Page(excel, "SET_TASK_PANE_WIDTH", new { wide = true, route = "bulk-creation" });
                Assert.StartsWith("wide CyreZo | visible=True", Shown(excel));
                Assert.Contains("route=bulk-creation&", Shown(excel));
                Page(excel, "SET_TASK_PANE_WIDTH", new { wide = false, route = "archive" });
                Assert.StartsWith("pane ", Shown(excel));
                Assert.Contains("route=archive&", Shown(excel));

                Page(excel, "CLOSE_TASK_PANE");
                Assert.Null(Shown(excel));
            }
        }

        /// <summary>
        /// Given a record id and a bare name, the blank workbook is saved as Repo/Forecast.xlsx
        /// with the extension added; with no payload it stays unsaved, so its Path is empty.
        /// </summary>
        [Fact]
        public void CreateBlankDocument_PreSavesANamedWorkbookIntoTheRepository_PastTheSaveCheck()
        {
            using (var excel = new HostSession("excel"))
            {
                excel.Command("ribbon OnOpenGalriMexClick");

                Assert.True((bool)Page(excel, "CREATE_BLANK_DOCUMENT", new { recordId = "DA-4", fileName = "Forecast" })["success"]);
                Assert.Equal(Path.Combine(Repo, "Forecast.xlsx"), Active(excel).FullName);
                Assert.True(File.Exists(Path.Combine(Repo, "Forecast.xlsx")));

                Page(excel, "CREATE_BLANK_DOCUMENT");
                Assert.Equal("", Active(excel).Path);
            }
        }

        /// <summary>
        /// Ledger is stamped with record DA-5 and document number UD-5, then a new workbook takes
        /// focus, so locating has to find Ledger and reactivate it.
        /// </summary>
        [Fact]
        public void LocateRecord_FindsAnOpenWorkbook_ThenARepositoryCopy_ElseNotFound()
        {
            string copy = Xlsx(Path.Combine(Repo, "DA-6 Report.xlsx"), "S|A1=x");
            string open = Xlsx(Path.Combine(Repo, "Ledger.xlsx"), "S|A1=x");
            using (var excel = new HostSession("excel"))
            {
                excel.Command("open " + open);
                excel.Command("ribbon OnOpenGalriMexClick");
                Page(excel, "SET_DOCUMENT_PROPERTIES", new { properties = new { GalriMex_RecordId = "DA-5", GalriMex_DocNumber = "UD-5" } });
                excel.Command("new");

                // DA-0 matches nothing, so the hit comes from the udin UD-5, which matches
                // Ledger's document number.
                Assert.Equal("OpenInThisProcess", (string)Page(excel, "LOCATE_RECORD", new { recordId = "DA-0", udin = "UD-5" })["data"]["location"]);
                Assert.Equal("Ledger.xlsx", Active(excel).Name);
                // DA-6 is not open, but a repository file whose name carries it exists, so its
                // path comes back; DA-9 matches neither.
                var local = Page(excel, "LOCATE_RECORD", new { recordId = "DA-6" })["data"];
                Assert.Equal(("LocalRepository", copy), ((string)local["location"], (string)local["path"]));
                Assert.Equal("NotFound", (string)Page(excel, "LOCATE_RECORD", new { recordId = "DA-9" })["data"]["location"]);
            }
        }

        /// <summary>
        /// The properties are written into the file before it opens, and readOnly is honoured; a
        /// path that does not exist gives DOCUMENT_OPEN_FAILED.
        /// </summary>
        [Fact]
        public void OpenLocalCopy_WritesThePropertiesIntoTheFile_ThenOpensIt()
        {
            string path = Xlsx(Path.Combine(Repo, "Copy.xlsx"), "S|A1=x");
            using (var excel = new HostSession("excel"))
            {
                excel.Command("ribbon OnOpenGalriMexClick");

                var info = Page(excel, "OPEN_LOCAL_COPY", new { path, readOnly = true, properties = new { GalriMex_RecordId = "DA-7" } })["data"];

                Assert.Equal((path, true), ((string)info["fullPath"], (bool)info["isReadOnly"]));
                Assert.Contains("{\"GalriMex_RecordId\":\"DA-7\"}", Document(excel, "Copy.xlsx"));
                Assert.Equal("DOCUMENT_OPEN_FAILED", Code(Page(excel, "OPEN_LOCAL_COPY", new { path = Path.Combine(Repo, "Gone.xlsx") })));
            }
        }

        /// <summary>
        /// Import copies a workbook from outside into Repo under its own name, saving the edit
        /// first; Relocate moves the workbook and renames it to the given name plus .xlsx.
        /// </summary>
        [Fact]
        public void ImportAndRelocate_BringTheActiveWorkbookIntoTheRepository()
        {
            string imported = Xlsx("Elsewhere.xlsx", "S|A1=x");
            string moved = Xlsx("Draft.xlsx", "S|A1=x");
            using (var excel = new HostSession("excel"))
            {
                excel.Command("open " + imported);
                excel.Command("ribbon OnOpenGalriMexClick");
                excel.Command("type edited");

                // The unprofiled workbook is saved first by the add-in itself, past the save check.
                Assert.Equal(Path.Combine(Repo, "Elsewhere.xlsx"), (string)Page(excel, "IMPORT_TO_REPOSITORY", new { recordId = "DA-8" })["data"]["path"]);
                Assert.Contains("saved=True", Document(excel, "Elsewhere.xlsx"));
                // The repository copy matches the original file byte for byte, so the copy was
                // taken after the save.
                Assert.Equal(File.ReadAllBytes(imported), File.ReadAllBytes(Path.Combine(Repo, "Elsewhere.xlsx")));

                excel.Command("open " + moved);
                Assert.Equal(Path.Combine(Repo, "Final.xlsx"), (string)Page(excel, "RELOCATE_TO_REPOSITORY", new { recordId = "DA-9", fileName = "Final" })["data"]["path"]);
                Assert.Equal(Path.Combine(Repo, "Final.xlsx"), Active(excel).FullName);
                // Relocating removes the file at the old path and writes the record's sidecar.
                Assert.False(File.Exists(moved));
                Assert.True(File.Exists(Path.Combine(Repo, "_sync", "DA-9.galrimex-sync.json")));
            }
        }

        /// <summary>
        /// Mine.xlsx sits outside Repo and carries no record id, so the action answers
        /// NO_ACTIVE_DOCUMENT and the file stays.
        /// </summary>
        [Fact]
        public void CloseAndDeleteLocalCopy_ClosesARepositoryWorkbook_AndDeletesItsFiles_ButNoOtherFile()
        {
            string mine = Xlsx("Mine.xlsx", "S|A1=x");
            string copy = Xlsx(Path.Combine(Repo, "Copy.xlsx"), "S|A1=x");
            using (var excel = new HostSession("excel"))
            {
                excel.Command("open " + mine);
                excel.Command("ribbon OnOpenGalriMexClick");
                Assert.Equal("NO_ACTIVE_DOCUMENT", Code(Page(excel, "CLOSE_AND_DELETE_LOCAL_COPY", new { recordId = "DA-10" })));
                Assert.True(File.Exists(mine));

                excel.Command("open " + copy);
                Page(excel, "SET_DOCUMENT_PROPERTIES", new { properties = new { GalriMex_RecordId = "DA-10" } });
                Page(excel, "SAVE_DRAFT_ANSWERS", new { recordId = "DA-10", answersJson = "{}" });

                Assert.True((bool)Page(excel, "CLOSE_AND_DELETE_LOCAL_COPY", new { recordId = "DA-10" })["success"]);
                Assert.Equal("Mine.xlsx", Active(excel).Name);
                // No file of any kind is left under Repo, sidecar included, and focus returns to
                // Mine.xlsx; only files are counted, so emptied folders such as _sync may remain.
                Assert.Empty(Directory.GetFiles(Repo, "*", SearchOption.AllDirectories));
            }
        }

        [Fact]
        public void DraftAnswers_AreKeptPerRecord()
        {
            using (var excel = new HostSession("excel"))
            {
                excel.Command("ribbon OnOpenGalriMexClick");

                Page(excel, "SAVE_DRAFT_ANSWERS", new { recordId = "DA-11", answersJson = "{\"Client\":\"ACME\"}" });

                Assert.Equal("{\"Client\":\"ACME\"}", (string)Page(excel, "GET_DRAFT_ANSWERS", new { recordId = "DA-11" })["data"]["answersJson"]);
                // A record with no saved draft answers gives a JSON null, not an empty string.
                Assert.Equal(JTokenType.Null, Page(excel, "GET_DRAFT_ANSWERS", new { recordId = "DA-12" })["data"]["answersJson"].Type);
            }
        }

        /// <summary>
        /// Open.xlsx was opened and edited, while Closed.xlsx exists only on disk; keying the
        /// entries by fileName makes the test fail if two of them share a name.
        /// </summary>
        [Fact]
        public void ListLocalDocuments_TellsWhichRepositoryWorkbooksExcelHasOpenAndModified()
        {
            string open = Xlsx(Path.Combine(Repo, "Open.xlsx"), "S|A1=x");
            Xlsx(Path.Combine(Repo, "Closed.xlsx"), "S|A1=x");
            using (var excel = new HostSession("excel"))
            {
                excel.Command("open " + open);
                excel.Command("ribbon OnOpenGalriMexClick");
                excel.Command("type edited");

                var documents = Page(excel, "LIST_LOCAL_DOCUMENTS")["data"]["documents"].ToDictionary(d => (string)d["fileName"]);

                Assert.Equal((true, true), ((bool)documents["Open.xlsx"]["isOpen"], (bool)documents["Open.xlsx"]["isModified"]));
                Assert.False((bool)documents["Closed.xlsx"]["isOpen"]);
            }
        }

        /// <summary>
        /// The base64 bytes are written to Repo under the given file name, unchanged.
        /// </summary>
        [Fact]
        public void SaveArchiveCopy_WritesTheBytesIntoTheRepository()
        {
            string source = Xlsx("Archived.xlsx", "S|A1=x");
            using (var excel = new HostSession("excel"))
            {
                excel.Command("ribbon OnOpenGalriMexClick");

                var reply = Page(excel, "SAVE_ARCHIVE_COPY_TO_REPOSITORY", new { fileBytesBase64 = Base64(source), fileName = "Archive.xlsx", recordId = "DA-13" });

                Assert.Equal(Path.Combine(Repo, "Archive.xlsx"), (string)reply["data"]["path"]);
                Assert.Equal(File.ReadAllBytes(source), File.ReadAllBytes(Path.Combine(Repo, "Archive.xlsx")));
            }
        }

        /// <summary>
        /// An edited, unprofiled repository workbook is saved before its bytes are read, and the
        /// pane keeps its archive route; a path outside Repo is refused with INVALID_TARGET_PATH.
        /// </summary>
        [Fact]
        public void GetLocalFileBytes_SavesTheOpenUnprofiledWorkbookFirst_PastTheSaveCheck_OnlyInTheRepository()
        {
            string path = Xlsx(Path.Combine(Repo, "Local.xlsx"), "S|A1=x");
            string outside = Xlsx("Outside.xlsx", "S|A1=x");
            using (var excel = new HostSession("excel"))
            {
                excel.Command("open " + path);
                excel.Command("ribbon OnOpenGalriMexClick");
                excel.Command("type edited");

                var reply = Page(excel, "GET_LOCAL_FILE_BYTES", new { path });

                // The error message, if any, becomes the assertion's failure text.
                Assert.True((bool)reply["success"], (string)reply.SelectToken("error.message"));
                Assert.Equal("Local.xlsx", (string)reply["data"]["name"]);
                Assert.Equal(File.ReadAllBytes(path), Convert.FromBase64String((string)reply["data"]["fileBytes"]));
                Assert.Contains("saved=True", Document(excel, "Local.xlsx"));
                Assert.Contains("route=archive&", Shown(excel)); // no save-pending detour
                Assert.Equal("INVALID_TARGET_PATH", Code(Page(excel, "GET_LOCAL_FILE_BYTES", new { path = outside })));
            }
        }

        /// <summary>
        /// Typed fields write values of their type. The whole-cell {{Amount}} in B1 and on Other
        /// becomes the number 1200, and the whole-cell {{Due}} in B3 becomes the OLE date serial
        /// for 2025-03-01. The inline marker in B2 keeps its text and reads "Due 2025-03-01".
        /// </summary>
        [Fact]
        public void InsertText_FillsTypedWholeCellMarkers_InlineMarkers_OrTheActiveCell()
        {
            string path = Xlsx("Form.xlsx", "Form|A1=Name|B1={{Amount}}|B2=Due {{Due}}|B3={{Due}}", "Other|A1={{Amount}}");
            using (var excel = new HostSession("excel"))
            {
                excel.Command("open " + path);
                excel.Command("ribbon OnOpenGalriMexClick");

                Assert.True((bool)Page(excel, "INSERT_TEXT_AT_SELECTION", new { placeholder = "Amount", text = "1200", fieldtype = "Int" })["data"]["result"]);
                Assert.True((bool)Page(excel, "INSERT_TEXT_AT_SELECTION", new { placeholder = "Due", text = "2025-03-01", fieldtype = "Date" })["data"]["result"]);
                Assert.False((bool)Page(excel, "INSERT_TEXT_AT_SELECTION", new { placeholder = "Missing", text = "x" })["data"]["result"]);
                // A placeholder found nowhere answers false, and with no placeholder the text goes
                // into the active cell, here A1, whose Name becomes Client.
                Page(excel, "INSERT_TEXT_AT_SELECTION", new { text = "Client" });

                Assert.Equal(new object[] { "Client", 1200d, "Due 2025-03-01", new DateTime(2025, 3, 1).ToOADate() },
                    new[] { Cell(excel, 1, 1, 1), Cell(excel, 1, 1, 2), Cell(excel, 1, 2, 2), Cell(excel, 1, 3, 2) });
                Assert.Equal(1200d, Cell(excel, 2, 1, 1));
            }
        }

        [Fact]
        public void ExportLogs_ReturnsWhatTheAddInTraced()
        {
            Directory.CreateDirectory(FileLogger.LogDir); // the test base removed it
            using (var excel = new HostSession("excel"))
            {
                excel.Command("ribbon OnOpenGalriMexClick");
                SignIn(excel);
                Page(excel, "SET_TASK_PANE_WIDTH", new { wide = true, route = "templates" });

                string tail = (string)Page(excel, "EXPORT_LOGS")["data"]["tail"];

                // The wide-mode request, made after signing in, leaves this trace in the log tail.
                Assert.Contains("[GalriMex] Excel wide-mode request: wide=True, route=templates", tail);
            }
        }

        /// <summary>
        /// Each listed action sent without its required field fails with UNEXPECTED_ERROR and a
        /// message quoting that field's name; the action goes into the compared pair so that a
        /// failure names it.
        /// </summary>
        [Fact]
        public void UnknownActionAndMissingFields_AreRefusedWithTheirCodes()
        {
            using (var excel = new HostSession("excel"))
            {
                excel.Command("ribbon OnOpenGalriMexClick");

                Assert.Equal("UNKNOWN_COMMAND", Code(Page(excel, "NO_SUCH_ACTION")));
                foreach (var (action, field) in new[] { ("SET_DOCUMENT_PROPERTIES", "properties"), ("OPEN_DOCUMENT", "base64"), ("INSERT_TEMPLATE", "base64"),
                    ("LOCATE_RECORD", "recordId"), ("OPEN_LOCAL_COPY", "path"), ("IMPORT_TO_REPOSITORY", "recordId"), ("CLOSE_AND_DELETE_LOCAL_COPY", "recordId"),
                    ("RELOCATE_TO_REPOSITORY", "recordId"), ("SAVE_DRAFT_ANSWERS", "recordId"), ("GET_DRAFT_ANSWERS", "recordId"), ("GET_LOCAL_FILE_BYTES", "path") })
                {
                    var reply = Page(excel, action, new { });
                    Assert.Equal((action, "UNEXPECTED_ERROR"), (action, Code(reply)));
                    Assert.Contains("\"" + field + "\"", (string)reply["error"]["message"]);
                }
                // SAVE_ARCHIVE_COPY_TO_REPOSITORY without a file name or record id answers
                // INVALID_PARAMETERS instead.
                Assert.Equal("INVALID_PARAMETERS", Code(Page(excel, "SAVE_ARCHIVE_COPY_TO_REPOSITORY", new { fileBytesBase64 = "AA==" })));
            }
        }

        /// <summary>
        /// The close command closes the only workbook, so every document action below finds none,
        /// even with a full payload.
        /// </summary>
        [Fact]
        public void WithNoWorkbookOpen_DocumentActionsAnswerNoActiveDocument_AndATemplateGetsANewWorkbook()
        {
            string template = Base64(Xlsx("Tpl.xlsx", "Cover|A1=x"));
            using (var excel = new HostSession("excel"))
            {
                excel.Command("ribbon OnOpenGalriMexClick");
                SignIn(excel);
                excel.Command("close");
                excel.Command("ribbon OnNavigateButtonClick btnAutomation"); // the wide window needs no workbook
                Assert.StartsWith("wide ", Shown(excel));

                foreach (string action in new[] { "GET_ACTIVE_DOCUMENT", "GET_ACTIVE_DOCUMENT_PATH", "GET_ACTIVE_DOCUMENT_BYTES", "SET_DOCUMENT_PROPERTIES",
                    "IMPORT_TO_REPOSITORY", "RELOCATE_TO_REPOSITORY", "CLOSE_AND_DELETE_LOCAL_COPY" })
                {
                    var reply = Page(excel, action, new { recordId = "DA-1", properties = new { GalriMex_RecordId = "DA-1" } });
                    Assert.Equal((action, "NO_ACTIVE_DOCUMENT"), (action, Code(reply)));
                }

                // INSERT_TEMPLATE instead creates a workbook, saved in Repo under the template's
                // file name, whose Sheet1 is followed by the template's Cover.
                var info = Page(excel, "INSERT_TEMPLATE", new { base64 = template, fileName = "Tpl.xlsx" })["data"];
                Assert.Equal(Path.Combine(Repo, "Tpl.xlsx"), (string)info["fullPath"]);
                Assert.Equal(new[] { "Sheet1", "Cover" }, HostSession.OnUi(() => Active(excel).Worksheets.Cast<Interop.Worksheet>().Select(s => s.Name).ToArray()));
            }
        }

        /// <summary>
        /// A .docx sent through Excel's bridge belongs to another Office application, so each of
        /// the three actions goes as far as handing it over and answers EXTERNAL_LAUNCH_FAILED.
        /// </summary>
        [Fact]
        public void OtherAppsDocuments_RunToTheHandOff_AndReportThatThisMachineHasNoRunningOffice()
        {
            string letter = Path.Combine(Home, "Letter.docx");
            File.WriteAllBytes(letter, GalriMex.Office.Shared.Utilities.BlankDocumentResources.GetBytes("word"));
            using (var excel = new HostSession("excel"))
            {
                excel.Command("ribbon OnOpenGalriMexClick");

                // Marshal.GetActiveObject is not implemented under Mono; the code reports it as a failed launch.
                foreach (var reply in new[] { Page(excel, "OPEN_DOCUMENT", new { base64 = Base64(letter), fileName = "Letter.docx", recordId = "DA-14" }),
                    Page(excel, "INSERT_TEMPLATE", new { base64 = Base64(letter), fileName = "Letter.docx" }), Page(excel, "OPEN_LOCAL_COPY", new { path = letter }) })
                {
                    Assert.Equal("EXTERNAL_LAUNCH_FAILED", Code(reply));
                    Assert.StartsWith("Could not connect to the running Office application", (string)reply["error"]["message"]);
                }
                Assert.True(File.Exists(Path.Combine(Repo, "Letter.docx"))); // saved to the repository before the launch
            }
        }
    }
}
