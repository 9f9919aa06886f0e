/*
 * Tests for the document and local-repository actions. These cover opening documents from base64,
 * inserting templates, creating blank documents, archive copies, locating and listing records,
 * relocating and importing files, draft answers, reading file bytes and required-field checks.
 * Repo, from the base class, is the repository folder. Files for a record are written there under
 * their file name, while read-only views go to the temp folder. Results are checked through
 * replies, through the documents' `state` lines, and sometimes through a new LocalFileService.
 * That last check shows the add-in and the shared service see the same repository.
 */
using System;
using System.IO;
using System.Linq;
using GalriMex.Office.Shared.LocalRepository;
using GalriMex.Office.Shared.Utilities;
using Newtonsoft.Json.Linq;
using Xunit;

namespace GalriMex.Tests.Word
{
    /// <summary>Opening, creating and inserting documents, and the local repository's jobs.</summary>
    public class WordRepositoryTests : WordTestBase
    {
        /// <summary>
        /// A blank Word document from BlankDocumentResources, encoded as base64, used as the
        /// payload for opens, inserts and archive copies.
        /// </summary>
        private static readonly string BlankBase64 = Convert.ToBase64String(BlankDocumentResources.GetBytes("word"));

        /// <summary>A document of mine outside the repository.</summary>
        private static string Draft()
        {
            // The draft goes in Repo's parent folder, next to the repository rather than inside
            // it. Each call rewrites it as a blank document.
            var path = Path.Combine(Path.GetDirectoryName(Repo), "Draft.docx");
            File.WriteAllBytes(path, BlankDocumentResources.GetBytes("word"));
            return path;
        }

        [Fact]
        public void OpenDocument_ARecordOpensFromTheRepositoryStamped_AReadOnlyOneFromTempWithItsPropertiesInTheFile()
        {
            using (var word = StartWithPane())
            {
                // With a recordId, the file is written to Repo under its given name, and the
                // properties are stamped into the opened document.
                var opened = Ok(Ask(word, "OPEN_DOCUMENT", new { base64 = BlankBase64, fileName = "Case A.docx", recordId = "R7", properties = new { GalriMex_RecordId = "R7" } }));
                Assert.Equal(Path.Combine(Repo, "Case A.docx"), (string)opened["fullPath"]);
                Assert.Equal("R7", (string)Ok(Ask(word, "GET_ACTIVE_DOCUMENT_PROPERTIES"))["properties"]["GalriMex_RecordId"]);

                // A read-only open lands under the temp path. Its state line shows saved=True with
                // the properties, so stamping leaves the document unmodified.
                var readOnly = Ok(Ask(word, "OPEN_DOCUMENT", new { base64 = BlankBase64, fileName = "View.docx", readOnly = true, properties = new { Client = "ACME" } }));
                Assert.StartsWith(Path.GetTempPath(), (string)readOnly["fullPath"]);
                Assert.True((bool)readOnly["isReadOnly"]);
                Assert.Contains(Documents(word), l => l.Contains((string)readOnly["fullPath"] + " | saved=True | {\"Client\":\"ACME\"}"));

                // Not Word's file: saved, then handed to the running Office application, which Mono cannot reach.
                Fails(Ask(word, "OPEN_DOCUMENT", new { base64 = BlankBase64, fileName = "Budget.xlsx", recordId = "R4" }), "EXTERNAL_LAUNCH_FAILED");
                Assert.True(File.Exists(Path.Combine(Repo, "Budget.xlsx")));
            }
        }

        [Fact]
        public void InsertTemplate_PutsTheTemplateIntoTheActiveDocument_StampsIt_AndRefusesAReadOnlyOne()
        {
            using (var word = StartWithPane())
            {
                // NewDocumentBase64 makes a document holding the text and returns its bytes. The
                // following "new" makes an empty document the active target.
                var template = NewDocumentBase64(word, "Engagement letter body");
                word.Command("new");

                // Send rather than Ask, so the printed "ribbon< invalidate" line can be seen
                // alongside the reply.
                var lines = Send(word, "INSERT_TEMPLATE", new { base64 = template, fileName = "Letter.docx", properties = new { GalriMex_RecordId = "R1" } });

                Assert.Contains("ribbon< invalidate", lines);
                // The active document's whole text is the template's body, and its properties
                // carry the stamped record id.
                Assert.Equal("Engagement letter body", Text(word));
                Assert.Equal("R1", (string)Ok(Ask(word, "GET_ACTIVE_DOCUMENT_PROPERTIES"))["properties"]["GalriMex_RecordId"]);

                // The read-only view becomes the active document, so inserting into it is refused
                // with DOCUMENT_READ_ONLY.
                Ok(Ask(word, "OPEN_DOCUMENT", new { base64 = BlankBase64, fileName = "View.docx", readOnly = true }));
                Fails(Ask(word, "INSERT_TEMPLATE", new { base64 = template, fileName = "Letter.docx" }), "DOCUMENT_READ_ONLY");
            }
        }

        [Fact]
        public void InsertTemplate_WithNoDocumentOpen_CreatesOne()
        {
            // The session starts with no pane and no document open. INSERT_TEMPLATE then leaves
            // exactly one document.
            using (var word = new HostSession("word"))
            {
                Ok(Ask(word, "INSERT_TEMPLATE", new { base64 = BlankBase64, fileName = "Letter.docx" }));

                Assert.Single(Documents(word));
            }
        }

        [Fact]
        public void CreateBlankDocument_ForARecordIsSavedInTheRepository_ElseLeftUntitled()
        {
            using (var word = StartWithPane())
            {
                // With a recordId, ".docx" is appended to "Fresh" and the file is saved in Repo.
                Ok(Ask(word, "CREATE_BLANK_DOCUMENT", new { recordId = "R9", fileName = "Fresh" }));
                Assert.Equal(Path.Combine(Repo, "Fresh.docx"), (string)Ok(Ask(word, "GET_ACTIVE_DOCUMENT_PATH"))["documentPath"]);

                // With no payload, the new document has no path, so asking for it fails with
                // DOCUMENT_NOT_SAVED.
                Ok(Ask(word, "CREATE_BLANK_DOCUMENT"));
                Fails(Ask(word, "GET_ACTIVE_DOCUMENT_PATH"), "DOCUMENT_NOT_SAVED");
                // Three documents: the one the pane started on, plus the two created here.
                Assert.Equal(3, Documents(word).Count);
            }
        }

        [Fact]
        public void ArchiveCopy_IsListedLocatedAndOpened()
        {
            using (var word = StartWithPane())
            {
                // The archive copy is written from base64 to Repo under fileName, and the reply
                // returns that path.
                var path = (string)Ok(Ask(word, "SAVE_ARCHIVE_COPY_TO_REPOSITORY", new { base64 = BlankBase64, recordId = "R8", fileName = "Archive.docx", properties = new { GalriMex_RecordId = "R8", CyreZo_Client = "ACME" } }))["path"];
                Assert.Equal(Path.Combine(Repo, "Archive.docx"), path);

                var located = Ok(Ask(word, "LOCATE_RECORD", new { recordId = "R8" }));
                // The record is found by its id as a synchronized local repository file. An id
                // with no file reports NotFound.
                Assert.Equal(new[] { "LocalRepository", "Synchronized", path }, new[] { (string)located["status"], (string)located["statusDetail"], (string)located["localPath"] });
                Assert.Equal("NotFound", (string)Ok(Ask(word, "LOCATE_RECORD", new { recordId = "R0" }))["status"]);
                var listed = Ok(Ask(word, "LIST_LOCAL_DOCUMENTS"))["files"].Single();
                // The listing's cyreZoId and client come from the GalriMex_RecordId and
                // CyreZo_Client properties saved in the file. isOpen is false because the copy was
                // only saved, never opened.
                Assert.Equal(new[] { "Archive.docx", "R8", "ACME", "Synchronized" }, new[] { "fileName", "cyreZoId", "client", "syncStatus" }.Select(k => (string)listed[k]));
                Assert.False((bool)listed["isOpen"]);

                // Opening the copy by path adds the extra property. The record then locates as
                // OpenInThisProcess, and the listing marks it open.
                Assert.Equal(path, (string)Ok(Ask(word, "OPEN_LOCAL_COPY", new { path, properties = new { CyreZo_Period = "2025" } }))["fullPath"]);
                Assert.Equal("2025", (string)Ok(Ask(word, "GET_ACTIVE_DOCUMENT_PROPERTIES"))["properties"]["CyreZo_Period"]);
                Assert.Equal("OpenInThisProcess", (string)Ok(Ask(word, "LOCATE_RECORD", new { recordId = "R8" }))["status"]);
                Assert.True((bool)Ok(Ask(word, "LIST_LOCAL_DOCUMENTS"))["files"][0]["isOpen"]);
            }
        }

        [Fact]
        public void Relocate_MovesTheDocumentIn_CloseAndDelete_RemovesItsFilesAndDrafts()
        {
            var draft = Draft();
            using (var word = StartWithPane(draft))
            {
                // Relocating moves the open draft into Repo as "Case 5.docx", so the original file
                // is gone. LocalFileService then finds it under R5.
                var path = (string)Ok(Ask(word, "RELOCATE_TO_REPOSITORY", new { recordId = "R5", fileName = "Case 5" }))["path"];
                Assert.Equal(Path.Combine(Repo, "Case 5.docx"), path);
                Assert.False(File.Exists(draft));
                Assert.Equal(path, new LocalFileService().CheckLocalCopy("R5").Path);

                // Draft answers are stored against the record id and come back unchanged as the
                // same JSON string.
                Ok(Ask(word, "SAVE_DRAFT_ANSWERS", new { recordId = "R5", answersJson = "{\"q1\":\"yes\"}" }));
                Assert.Equal("{\"q1\":\"yes\"}", (string)Ok(Ask(word, "GET_DRAFT_ANSWERS", new { recordId = "R5" }))["answersJson"]);

                // Closing and deleting removes the document, its file, the record entry and its
                // draft answers, so answersJson reads back null.
                Ok(Ask(word, "CLOSE_AND_DELETE_LOCAL_COPY", new { recordId = "R5" }));
                Assert.DoesNotContain(Documents(word), l => l.Contains(path));
                Assert.False(File.Exists(path));
                Assert.False(new LocalFileService().CheckLocalCopy("R5").Exists);
                Assert.Null((string)Ok(Ask(word, "GET_DRAFT_ANSWERS", new { recordId = "R5" }))["answersJson"]);
            }
        }

        [Fact]
        public void Import_CopiesTheDocumentIn_AndCloseAndDeleteLeavesADocumentOutsideTheRepositoryAlone()
        {
            var draft = Draft();
            using (var word = StartWithPane(draft))
            {
                word.Command("type Imported text");

                // Importing copies rather than moves. The copy keeps the draft's file name, and
                // the draft stays the active document.
                var path = (string)Ok(Ask(word, "IMPORT_TO_REPOSITORY", new { recordId = "R6" }))["path"];

                Assert.Equal(Path.Combine(Repo, "Draft.docx"), path);
                Assert.Equal(File.ReadAllBytes(draft), File.ReadAllBytes(path));
                // The active document is the draft, not the repository copy, so close-and-delete
                // is refused. Both files survive.
                Fails(Ask(word, "CLOSE_AND_DELETE_LOCAL_COPY", new { recordId = "R6" }), "NO_ACTIVE_DOCUMENT", "not the local repository copy");
                Assert.Equal(draft, (string)Ok(Ask(word, "GET_ACTIVE_DOCUMENT_PATH"))["documentPath"]);
                Assert.True(File.Exists(path));
            }
        }

        [Fact]
        public void LocalFileBytes_SaveAnOpenCopyFirst_AndOnlyUnderTheRepository()
        {
            using (var word = StartWithPane())
            {
                Ok(Ask(word, "CREATE_BLANK_DOCUMENT", new { recordId = "R9", fileName = "Fresh" }));
                word.Command("type Unsaved edit");

                // Fresh.docx is open with an unsaved edit. The returned bytes match the file on
                // disk, and the state then shows saved=True, so the open copy is saved before it
                // is read.
                var bytes = Ok(Ask(word, "GET_LOCAL_FILE_BYTES", new { path = Path.Combine(Repo, "Fresh.docx") }));

                Assert.Equal("Fresh.docx", (string)bytes["fileName"]);
                Assert.Equal(File.ReadAllBytes(Path.Combine(Repo, "Fresh.docx")), Convert.FromBase64String((string)bytes["base64"]));
                Assert.Contains(Documents(word), l => l.StartsWith("document Fresh.docx") && l.Contains("saved=True"));
                // A path outside Repo is refused with INVALID_TARGET_PATH. A missing file inside
                // Repo fails with DOCUMENT_OPEN_FAILED.
                Fails(Ask(word, "GET_LOCAL_FILE_BYTES", new { path = Draft() }), "INVALID_TARGET_PATH");
                Fails(Ask(word, "GET_LOCAL_FILE_BYTES", new { path = Path.Combine(Repo, "Gone.docx") }), "DOCUMENT_OPEN_FAILED");
            }
        }

        [Fact]
        public void OpenLocalDocumentsFolder_MakesTheFolderAndHandsItToTheShell()
        {
            using (var word = StartWithPane())
            {
                // The reply is not checked, since it depends on the shell. Only the folder's
                // creation is.
                Ask(word, "OPEN_LOCAL_DOCUMENTS_FOLDER");

                Assert.True(Directory.Exists(Repo));
            }
        }

        /// <summary>
        /// Each row gives an action, a payload with one required field missing or empty, and that
        /// field's name. JObject.Parse accepts the single-quoted JSON. An empty string counts as
        /// missing, as with recordId '' or base64 ''.
        /// </summary>
        [Theory]
        [InlineData("LOCATE_RECORD", "{'udin':'U1'}", "recordId")]
        [InlineData("IMPORT_TO_REPOSITORY", "{}", "recordId")]
        [InlineData("RELOCATE_TO_REPOSITORY", "{'fileName':'x'}", "recordId")]
        [InlineData("CLOSE_AND_DELETE_LOCAL_COPY", "{'recordId':''}", "recordId")]
        [InlineData("SAVE_DRAFT_ANSWERS", "{'answersJson':'{}'}", "recordId")]
        [InlineData("GET_DRAFT_ANSWERS", "{}", "recordId")]
        [InlineData("OPEN_LOCAL_COPY", "{'readOnly':true}", "path")]
        [InlineData("GET_LOCAL_FILE_BYTES", "{}", "path")]
        [InlineData("OPEN_DOCUMENT", "{'fileName':'a.docx','recordId':'R1'}", "base64")]
        [InlineData("INSERT_TEMPLATE", "{'base64':''}", "base64")]
        [InlineData("SAVE_ARCHIVE_COPY_TO_REPOSITORY", "{'base64':'AAAA','fileName':'a.docx'}", "recordId")]
        [InlineData("SAVE_ARCHIVE_COPY_TO_REPOSITORY", "{'base64':'AAAA','recordId':'R1'}", "fileName")]
        [InlineData("SET_DOCUMENT_PROPERTIES", "{}", "properties")]
        public void EmptyField_IsRefusedBeforeAnythingIsTouched(string action, string payload, string field)
        {
            using (var word = StartWithPane())
            {
                // Every row fails with UNEXPECTED_ERROR, and the message names the field in double
                // quotes.
                Fails(Ask(word, action, JObject.Parse(payload)), "UNEXPECTED_ERROR", "\"" + field + "\"");

                // The repository either does not exist or holds no files, and only the starting
                // document is open, so nothing was written or opened before the refusal.
                Assert.False(Directory.Exists(Repo) && Directory.EnumerateFiles(Repo, "*", SearchOption.AllDirectories).Any());
                Assert.Single(Documents(word));
            }
        }
    }
}
