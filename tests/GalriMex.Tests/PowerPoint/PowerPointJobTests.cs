/*
 * Drives the PowerPoint add-in through a HostSession, sending each bridge action as the page in
 * its pane would. Each test checks the answer's success flag, data or error code together with the
 * host's state lines and the files left on disk. Decks are built with Deck, Slide and Sp. Slides
 * reads a deck back as one line per slide: "-: T=Own" for a slide built with Slide(null, Sp("T",
 * "Own")), and "Cover: T=…" for one built with Slide("Section=Cover", …). Most tests first open
 * the pane with OnOpenGalriMexClick; the last theory asks a router directly, because with no
 * presentation open no pane is shown.
 */
using System;
using System.IO;
using System.Linq;
using GalriMex.Office.Shared.Logging;
using GalriMex.Office.Shared.Models;
using GalriMex.Office.Shared.Utilities;
using GalriMex.PowerPoint.VSTO;
using GalriMex.PowerPoint.VSTO.Commands;
using Newtonsoft.Json.Linq;
using Xunit;

namespace GalriMex.Tests.PowerPoint
{
    /// <summary>The bridge actions of the PowerPoint add-in, each sent by the page in its pane.</summary>
    public class PowerPointJobTests : PowerPointTestBase
    {
        /// <summary>
        /// Each row sends an info action with its payload text and reads one field of data as a
        /// string. A bool such as isReachable false therefore reads back as False, and a roles list
        /// holding Projects Manager comes back as hasProjectsManagerRole True.
        /// </summary>
        [Theory]
        [InlineData("NOTIFY_LOGIN_STATE", "{'isLoggedIn':true,'roles':['Projects Manager']}", "hasProjectsManagerRole", "True")]
        [InlineData("GET_ADDIN_INFO", "{}", "environment", "Production")]
        [InlineData("GET_WORD_VERSION", "{}", "version", "16.0")]
        [InlineData("NOTIFY_SERVER_REACHABILITY", "{'isReachable':false}", "isReachable", "False")]
        public void InfoAction_AnswersThePage(string action, string payload, string key, string value)
        {
            using (var powerPoint = new HostSession("powerpoint"))
            {
                powerPoint.Command("ribbon OnOpenGalriMexClick");
                Assert.Equal(value, (string)Send(powerPoint, action, payload)["data"][key]);
            }
        }

        /// <summary>
        /// Before any deck is opened, the active presentation is a new one with no path.
        /// GET_ACTIVE_DOCUMENT_PATH fails for it with DOCUMENT_NOT_SAVED, yet its bytes are still
        /// given under the name Untitled.pptx.
        /// </summary>
        [Fact]
        public void ActiveDocumentActions_DescribeTheNewDeck_ThenTheOpenedOne()
        {
            string path = Deck(Path.Combine(Repo, "Plan.pptx"), Slide(null, Sp("T", "For {{Client}}")));
            using (var powerPoint = new HostSession("powerpoint"))
            {
                powerPoint.Command("ribbon OnOpenGalriMexClick");
                Assert.Equal("DOCUMENT_NOT_SAVED", (string)Send(powerPoint, "GET_ACTIVE_DOCUMENT_PATH")["error"]["code"]);
                Assert.Equal("Untitled.pptx", (string)Send(powerPoint, "GET_ACTIVE_DOCUMENT_BYTES")["data"]["fileName"]);

                powerPoint.Command("open " + path);
                var info = Send(powerPoint, "GET_ACTIVE_DOCUMENT")["data"];
                var bytes = Send(powerPoint, "GET_ACTIVE_DOCUMENT_BYTES")["data"];
                // The properties carry the profile schema as JSON text, so it is parsed again; its
                // one field is keyed by the deck's {{Client}} marker.
                var schema = JObject.Parse((string)Send(powerPoint, "GET_ACTIVE_DOCUMENT_PROPERTIES")["data"]["properties"]["GalriMex_DocumentProfileSchema"]);

                Assert.Equal("Plan.pptx", (string)info["name"]);
                Assert.False((bool)info["isReadOnly"]);
                Assert.Equal(path, (string)Send(powerPoint, "GET_ACTIVE_DOCUMENT_PATH")["data"]["path"]);
                Assert.Equal("Plan.pptx", (string)bytes["fileName"]);
                // Writing the returned base64 to a file lets Slides confirm the bytes are the
                // opened deck with its one slide.
                File.WriteAllBytes(Path.Combine(Repo, "copy.pptx"), Convert.FromBase64String((string)bytes["contentBase64"]));
                Assert.Equal(new[] { "-: T=For {{Client}}" }, Slides(Path.Combine(Repo, "copy.pptx")));
                Assert.Equal("Client", (string)schema["fields"].Single()["key"]);
            }
        }

        /// <summary>
        /// OPEN_DOCUMENT writes the deck bytes into Repo under the given file name and opens that
        /// copy, stamped with the given properties and unsaved. For the .docx the test checks only
        /// that it was written to Repo.
        /// </summary>
        [Fact]
        public void OpenDocument_OpensTheBytesAsTheRecordsRepositoryCopy_Stamped_AndHandsOtherFilesOn()
        {
            string deck = Convert.ToBase64String(File.ReadAllBytes(Deck(Path.Combine(AppData, "Budget.pptx"), Slide(null, Sp("T", "Budget")))));
            string memo = Convert.ToBase64String(BlankDocumentResources.GetBytes("word"));
            using (var powerPoint = new HostSession("powerpoint"))
            {
                powerPoint.Command("ribbon OnOpenGalriMexClick");
                var opened = Send(powerPoint, "OPEN_DOCUMENT", "{'base64':'" + deck + "','fileName':'Budget.pptx','recordId':'R-9','properties':{'GalriMex_RecordId':'R-9'}}");
                Send(powerPoint, "OPEN_DOCUMENT", "{'base64':'" + memo + "','fileName':'Memo.docx','recordId':'R-10'}");

                Assert.Equal(Path.Combine(Repo, "Budget.pptx"), (string)opened["data"]["fullPath"]);
                // In the interpolated string {{ and }} are literal braces, so the expected
                // properties text is {"GalriMex_RecordId":"R-9"}.
                Assert.Contains($"document Budget.pptx | {Repo}/Budget.pptx | saved=False | {{\"GalriMex_RecordId\":\"R-9\"}}", powerPoint.Command("state"));
                Assert.True(File.Exists(Path.Combine(Repo, "Memo.docx")));
            }
        }

        /// <summary>
        /// INSERT_TEMPLATE appends the template's two slides after the deck's own one, keeping the
        /// Cover section tag, and a save of the deck then goes through.
        /// </summary>
        [Fact]
        public void InsertTemplate_AddsTheTemplatesSlidesAfterTheDecksOwn_AndStampsIt()
        {
            string path = Deck(Path.Combine(Repo, "Deck.pptx"), Slide(null, Sp("T", "Own")));
            string template = Convert.ToBase64String(File.ReadAllBytes(Deck(Path.Combine(AppData, "Tpl.pptx"),
                Slide("Section=Cover", Sp("T", "Cover {{Client}}")), Slide(null, Sp("T", "Second")))));
            using (var powerPoint = new HostSession("powerpoint"))
            {
                powerPoint.Command("open " + path);
                powerPoint.Command("ribbon OnOpenGalriMexClick");
                Assert.True((bool)Send(powerPoint, "INSERT_TEMPLATE", "{'base64':'" + template + "','fileName':'Tpl.pptx','properties':{'GalriMex_RecordId':'R-2'}}")["success"]);
                Assert.Contains("saved", powerPoint.Command("save"));
            }

            // Reading after the using block, once the session has quit, sees the file as the save
            // wrote it.
            Assert.Equal(new[] { "-: T=Own", "Cover: T=Cover {{Client}}", "-: T=Second" }, Slides(path));
        }

        /// <summary>
        /// The narrow pane and the wide window are separate. Widening shows the wide window with
        /// its own route and hides the pane, narrowing brings the pane back, and CLOSE_TASK_PANE
        /// leaves neither visible.
        /// </summary>
        [Fact]
        public void PaneActions_NavigateTheRoute_WidenNarrowAndClose()
        {
            using (var powerPoint = new HostSession("powerpoint"))
            {
                powerPoint.Command("ribbon OnOpenGalriMexClick");
                Send(powerPoint, "NOTIFY_LOGIN_STATE", "{'isLoggedIn':true}");
                Send(powerPoint, "OPEN_TASK_PANE_ROUTE", "{'route':'save-pending'}");
                Assert.Contains(powerPoint.Command("state"), l => l.StartsWith("pane CyreZo | visible=True") && l.Contains("route=save-pending&"));

                Send(powerPoint, "SET_TASK_PANE_WIDTH", "{'wide':true,'route':'templates-gallery'}");
                var wide = powerPoint.Command("state");
                Assert.Contains(wide, l => l.StartsWith("wide CyreZo | visible=True") && l.Contains("route=templates-gallery"));
                Assert.Contains(wide, l => l.StartsWith("pane CyreZo | visible=False"));

                Send(powerPoint, "SET_TASK_PANE_WIDTH", "{'wide':false}");
                Assert.Contains(powerPoint.Command("state"), l => l.StartsWith("pane CyreZo | visible=True"));
                Send(powerPoint, "CLOSE_TASK_PANE");
                Assert.DoesNotContain(powerPoint.Command("state"), l => l.Contains("visible=True"));
            }
        }

        /// <summary>
        /// CREATE_BLANK_DOCUMENT adds .pptx to the given name and saves the new deck at once into
        /// Repo, with no custom properties.
        /// </summary>
        [Fact]
        public void CreateBlankDocument_SavesTheNewDeckIntoTheRepository()
        {
            using (var powerPoint = new HostSession("powerpoint"))
            {
                powerPoint.Command("ribbon OnOpenGalriMexClick");
                Send(powerPoint, "CREATE_BLANK_DOCUMENT", "{'recordId':'R-5','fileName':'Fresh'}");

                Assert.Contains($"document Fresh.pptx | {Repo}/Fresh.pptx | saved=True | {{}}", powerPoint.Command("state"));
                Assert.True(File.Exists(Path.Combine(Repo, "Fresh.pptx")));
            }
        }

        /// <summary>
        /// Import brings the loose deck into Repo under its own name, and relocation renames it
        /// there, after which the file in AppData is gone. LOCATE_RECORD then finds the deck by
        /// record id in the local repository and reports NotFound for an unknown id.
        /// </summary>
        [Fact]
        public void RepositoryActions_Import_Relocate_Locate_ThenCloseAndDelete()
        {
            string loose = Deck(Path.Combine(AppData, "Loose.pptx"), Slide(null, Sp("T", "Loose")));
            using (var powerPoint = new HostSession("powerpoint"))
            {
                powerPoint.Command("open " + loose);
                powerPoint.Command("ribbon OnOpenGalriMexClick");

                Assert.Equal(Path.Combine(Repo, "Loose.pptx"), (string)Send(powerPoint, "IMPORT_TO_REPOSITORY", "{'recordId':'R-6'}")["data"]["localFilePath"]);
                Assert.Equal(Path.Combine(Repo, "Moved.pptx"), (string)Send(powerPoint, "RELOCATE_TO_REPOSITORY", "{'recordId':'R-6','fileName':'Moved'}")["data"]["localFilePath"]);
                Assert.False(File.Exists(loose));
                var found = Send(powerPoint, "LOCATE_RECORD", "{'recordId':'R-6'}")["data"];
                Assert.Equal("LocalRepository", (string)found["source"]);
                Assert.Equal(Path.Combine(Repo, "Moved.pptx"), (string)found["path"]);
                Assert.Equal("NotFound", (string)Send(powerPoint, "LOCATE_RECORD", "{'recordId':'R-404'}")["data"]["source"]);

                // Closing and deleting by record id removes both the open deck and its file in
                // Repo.
                Assert.True((bool)Send(powerPoint, "CLOSE_AND_DELETE_LOCAL_COPY", "{'recordId':'R-6'}")["success"]);
                Assert.DoesNotContain(powerPoint.Command("state"), l => l.Contains("Moved.pptx"));
                Assert.False(File.Exists(Path.Combine(Repo, "Moved.pptx")));
            }
        }

        /// <summary>
        /// SAVE_ARCHIVE_COPY_TO_REPOSITORY writes the bytes to Repo without opening them.
        /// LIST_LOCAL_DOCUMENTS reports the copy as Synchronized and not open until OPEN_LOCAL_COPY
        /// opens it. GET_LOCAL_FILE_BYTES then gives back as many bytes as the file holds.
        /// </summary>
        [Fact]
        public void ArchiveCopy_IsListed_OpenedLocally_AndReadBack()
        {
            string bytes = Convert.ToBase64String(File.ReadAllBytes(Deck(Path.Combine(AppData, "A.pptx"), Slide(null, Sp("T", "Archived")))));
            string path = Path.Combine(Repo, "Archive.pptx");
            using (var powerPoint = new HostSession("powerpoint"))
            {
                powerPoint.Command("ribbon OnOpenGalriMexClick");
                Send(powerPoint, "SAVE_ARCHIVE_COPY_TO_REPOSITORY", "{'base64':'" + bytes + "','recordId':'R-8','fileName':'Archive.pptx','properties':{'GalriMex_RecordId':'R-8'}}");
                var listed = Send(powerPoint, "LIST_LOCAL_DOCUMENTS")["data"]["documents"].Single();
                // The four fields of the single listed document are read as strings in the order
                // of the keys, so isOpen false becomes False.
                Assert.Equal(new[] { "Archive.pptx", "R-8", "Synchronized", "False" }, new[] { "fileName", "cyreZoId", "syncStatus", "isOpen" }.Select(k => (string)listed[k]));

                Assert.Equal(path, (string)Send(powerPoint, "OPEN_LOCAL_COPY", "{'path':'" + path + "'}")["data"]["fullPath"]);
                Assert.True((bool)Send(powerPoint, "LIST_LOCAL_DOCUMENTS")["data"]["documents"].Single()["isOpen"]);
                var read = Send(powerPoint, "GET_LOCAL_FILE_BYTES", "{'path':'" + path + "'}")["data"];
                Assert.Equal("Archive.pptx", (string)read["name"]);
                Assert.Equal(File.ReadAllBytes(path).Length, Convert.FromBase64String((string)read["fileBase64"]).Length);
            }
        }

        [Fact]
        public void DraftAnswers_AreKeptPerRecord()
        {
            using (var powerPoint = new HostSession("powerpoint"))
            {
                powerPoint.Command("ribbon OnOpenGalriMexClick");
                // The escapes nest: answersJson is itself the text {'Client':'Acme'}, yet it is
                // read back with double quotes, so the stored text is not kept verbatim.
                Send(powerPoint, "SAVE_DRAFT_ANSWERS", "{'recordId':'R-1','answersJson':'{\\'Client\\':\\'Acme\\'}'}");

                Assert.Equal("{\"Client\":\"Acme\"}", (string)Send(powerPoint, "GET_DRAFT_ANSWERS", "{'recordId':'R-1'}")["data"]["json"]);
                // A record with no saved draft answers with a null json.
                Assert.Null((string)Send(powerPoint, "GET_DRAFT_ANSWERS", "{'recordId':'R-2'}")["data"]["json"]);
            }
        }

        /// <summary>
        /// With placeholder Name the text replaces the {{Name}} marker, and the typed comma lands
        /// right after Ann. With a placeholder not found in the deck, the text goes in at the caret
        /// and inserted is false, giving "Dear Ann, hello".
        /// </summary>
        [Fact]
        public void InsertTextAtSelection_ReplacesTheMarker_ElseWritesAtTheCaret()
        {
            string path = Deck(Path.Combine(Repo, "Letter.pptx"), Slide(null, Sp("T", "Dear {{Name}}")));
            using (var powerPoint = new HostSession("powerpoint"))
            {
                powerPoint.Command("open " + path);
                powerPoint.Command("ribbon OnOpenGalriMexClick");
                Assert.True((bool)Send(powerPoint, "INSERT_TEXT_AT_SELECTION", "{'text':'Ann','placeholder':'Name'}")["data"]["inserted"]);
                powerPoint.Command("type ,");
                Assert.False((bool)Send(powerPoint, "INSERT_TEXT_AT_SELECTION", "{'text':' hello','placeholder':'Missing'}")["data"]["inserted"]);

                File.WriteAllBytes(Path.Combine(Repo, "copy.pptx"), Convert.FromBase64String((string)Send(powerPoint, "GET_ACTIVE_DOCUMENT_BYTES")["data"]["contentBase64"]));
                Assert.Equal(new[] { "-: T=Dear Ann, hello" }, Slides(Path.Combine(Repo, "copy.pptx")));
            }
        }

        /// <summary>
        /// OPEN_LOCAL_DOCUMENTS_FOLDER creates Repo when it is missing; the test checks only that
        /// the folder exists afterwards.
        /// </summary>
        [Fact]
        public void OpenLocalDocumentsFolder_CreatesTheRepository_BeforeTheShellOpensIt()
        {
            using (var powerPoint = new HostSession("powerpoint"))
            {
                powerPoint.Command("ribbon OnOpenGalriMexClick");
                Send(powerPoint, "OPEN_LOCAL_DOCUMENTS_FOLDER");

                Assert.True(Directory.Exists(Repo));
            }
        }

        [Fact]
        public void ExportLogs_TailsWhatTheAddInTraced()
        {
            // FileLogger makes its folder once per process; each test starts without it.
            Directory.CreateDirectory(FileLogger.LogDir);
            using (var powerPoint = new HostSession("powerpoint"))
            {
                powerPoint.Command("ribbon OnOpenGalriMexClick");
                // The operator atLeast is not one the schema runner knows, so it logs that and
                // keeps the slides; EXPORT_LOGS must return a tail holding that line.
                Send(powerPoint, "EXECUTE_PRESENTATION_SCHEMA", "{'schema':{'conditions':[{'slideTag':'X','field':'F','operator':'atLeast','value':1}]},'data':{}}");

                Assert.Contains("Unknown condition operator, slides kept: atLeast", (string)Send(powerPoint, "EXPORT_LOGS")["data"]["tail"]);
            }
        }

        /// <summary>
        /// Without GalriMex_RecordId, property writes to a read-only deck outside Repo are refused.
        /// With one, the deck is moved into Repo under its name and is no longer read-only. It also
        /// gets a sync file at _sync/R-3.galrimex-sync.json and can be saved.
        /// </summary>
        [Fact]
        public void ReadOnlyDeck_IsRefused_WithoutARecordId_AndMovedIntoTheRepositoryWithOne()
        {
            string path = Deck(Path.Combine(AppData, "Locked.pptx"), Slide(null, Sp("T", "Locked")));
            // The read-only file attribute makes the opened deck read-only.
            File.SetAttributes(path, FileAttributes.ReadOnly);
            using (var powerPoint = new HostSession("powerpoint"))
            {
                powerPoint.Command("open " + path);
                powerPoint.Command("ribbon OnOpenGalriMexClick");
                Assert.Equal("DOCUMENT_READ_ONLY", (string)Send(powerPoint, "SET_DOCUMENT_PROPERTIES", "{'properties':{'Client':'Acme'}}")["error"]["code"]);

                Assert.True((bool)Send(powerPoint, "SET_DOCUMENT_PROPERTIES", "{'properties':{'GalriMex_RecordId':'R-3','Client':'Acme'}}")["success"]);
                var info = Send(powerPoint, "GET_ACTIVE_DOCUMENT")["data"];
                Assert.Equal(Path.Combine(Repo, "Locked.pptx"), (string)info["fullPath"]);
                Assert.False((bool)info["isReadOnly"]);
                Assert.True(File.Exists(Path.Combine(Repo, "_sync", "R-3.galrimex-sync.json")));
                Assert.Contains("saved", powerPoint.Command("save"));
            }
        }

        /// <summary>
        /// Each row pairs a bad message with its error code. The rows are an unknown action,
        /// payloads missing what the action needs, a path that does not exist, and a path outside
        /// the repository. LOCATE_RECORD, for example, is given udin rather than recordId.
        /// </summary>
        [Theory]
        [InlineData("NO_SUCH_ACTION", "{}", "UNKNOWN_COMMAND")]
        [InlineData("LOCATE_RECORD", "{'udin':'U-1'}", "UNEXPECTED_ERROR")]
        [InlineData("SAVE_DRAFT_ANSWERS", "{'answersJson':'{}'}", "UNEXPECTED_ERROR")]
        [InlineData("SET_DOCUMENT_PROPERTIES", "{}", "UNEXPECTED_ERROR")]
        [InlineData("OPEN_DOCUMENT", "{'fileName':'a.pptx'}", "UNEXPECTED_ERROR")]
        [InlineData("OPEN_LOCAL_COPY", "{'path':'/nowhere/gone.pptx'}", "DOCUMENT_OPEN_FAILED")]
        [InlineData("GET_LOCAL_FILE_BYTES", "{'path':'/etc/hostname'}", "INVALID_TARGET_PATH")]
        public void RejectedMessage_FailsWithItsCode(string action, string payload, string code)
        {
            using (var powerPoint = new HostSession("powerpoint"))
            {
                powerPoint.Command("ribbon OnOpenGalriMexClick");
                var reply = Send(powerPoint, action, payload);

                Assert.False((bool)reply["success"]);
                Assert.Equal(code, (string)reply["error"]["code"]);
            }
        }

        /// <summary>
        /// With no presentation open no pane is shown, so a router built as the panes' is
        /// (CommandRouter.CreateDefault) is asked directly, with the message a page would send.
        /// </summary>
        [Theory]
        [InlineData("GET_ACTIVE_DOCUMENT", "NO_ACTIVE_DOCUMENT")]
        [InlineData("GET_ACTIVE_DOCUMENT_BYTES", "NO_ACTIVE_DOCUMENT")]
        [InlineData("IMPORT_TO_REPOSITORY", "NO_ACTIVE_DOCUMENT")]
        [InlineData("RELOCATE_TO_REPOSITORY", "NO_ACTIVE_DOCUMENT")]
        [InlineData("CLOSE_AND_DELETE_LOCAL_COPY", "NO_ACTIVE_DOCUMENT")]
        [InlineData("EXECUTE_PRESENTATION_SCHEMA", "UNEXPECTED_ERROR")]
        public void WithNoPresentationOpen_ActionFailsWithItsCode(string action, string code)
        {
            using (var powerPoint = new HostSession("powerpoint"))
            {
                var addIn = (ThisAddIn)powerPoint.App.AddIn;
                // One payload serves every row, with a recordId for the repository actions and an
                // empty schema; EXECUTE_PRESENTATION_SCHEMA still fails, but with UNEXPECTED_ERROR
                // rather than NO_ACTIVE_DOCUMENT.
                var message = new BridgeMessage { Id = "1", Action = action, Payload = JObject.Parse("{\"recordId\":\"R-1\",\"schema\":{}}") };
                // RouteAsync is called inside OnUi, on the UI thread where the add-in's own code
                // runs, and its result is taken there with .Result.
                var reply = HostSession.OnUi(() => CommandRouter.CreateDefault(addIn, addIn.TaskPaneHost).RouteAsync(message, default).Result);

                // Error?.Code is null for a successful reply, which then fails the comparison with
                // the expected code.
                Assert.Equal(code, reply.Error?.Code);
            }
        }
    }
}
