/*
 * Each test opens a Word host session, fills the document with typing or opening commands, sends
 * bridge actions, and checks the replies against the document lines and text the session reports.
 * Paths and sidecars are checked against the repository folder directly, using LocalFileService to
 * read what a property write left on disk. Several actions depend on the document's state: whether
 * it is saved, open, read-only or placed under the repository.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using GalriMex.Office.Shared.LocalRepository;
using GalriMex.Office.Shared.Utilities;
using Xunit;

namespace GalriMex.Tests.Word
{
    /// <summary>The active document's jobs: info, path, bytes, properties and text.</summary>
    public class WordDocumentTests : WordTestBase
    {
        [Fact]
        public void ActiveDocument_InfoPathAndBytes_TheBytesSaveEditsPastTheSaveCheck()
        {
            var path = Blank("word", "Memo.docx");
            using (var word = StartWithPane(path))
            {
                // Typing leaves the document modified, which the next reply reports as isModified
                // true.
                word.Command("type Quarterly figures");

                var info = Ok(Ask(word, "GET_ACTIVE_DOCUMENT"));
                Assert.Equal(new[] { "Memo.docx", path, "docx" }, new[] { (string)info["name"], (string)info["fullPath"], (string)info["format"] });
                Assert.True((bool)info["isModified"]);
                Assert.Equal(path, (string)Ok(Ask(word, "GET_ACTIVE_DOCUMENT_PATH"))["documentPath"]);

                // The document is unprofiled: a person's save would be stopped, the add-in's own passes.
                var bytes = Ok(Ask(word, "GET_ACTIVE_DOCUMENT_BYTES"));
                Assert.Equal("Memo.docx", (string)bytes["fileName"]);
                // The returned bytes are a zip whose document.xml holds the typed text, so the
                // unsaved edit went into the bytes.
                using (var zip = new ZipArchive(new MemoryStream(Convert.FromBase64String((string)bytes["base64"]))))
                using (var reader = new StreamReader(zip.GetEntry("word/document.xml").Open()))
                    Assert.Contains("Quarterly figures", reader.ReadToEnd());
                // The session lists the document as saved=True at its own path afterwards, which
                // shows that fetching the bytes saved the file.
                Assert.Contains(Documents(word), l => l.StartsWith("document Memo.docx | " + path + " | saved=True"));

                // A new document that was never saved has no full path, so the path request fails.
                // Import still writes it into the repository as Document1.docx for R2.
                word.Command("new");
                Assert.Null((string)Ok(Ask(word, "GET_ACTIVE_DOCUMENT"))["fullPath"]);
                Fails(Ask(word, "GET_ACTIVE_DOCUMENT_PATH"), "DOCUMENT_NOT_SAVED");
                Assert.Equal(Path.Combine(Repo, "Document1.docx"), (string)Ok(Ask(word, "IMPORT_TO_REPOSITORY", new { recordId = "R2" }))["path"]);
            }
        }

        [Theory]
        [InlineData("GET_ACTIVE_DOCUMENT")]
        [InlineData("GET_ACTIVE_DOCUMENT_PATH")]
        [InlineData("GET_ACTIVE_DOCUMENT_BYTES")]
        [InlineData("SET_DOCUMENT_PROPERTIES")]
        [InlineData("INSERT_TEXT_AT_SELECTION")]
        [InlineData("IMPORT_TO_REPOSITORY")]
        [InlineData("RELOCATE_TO_REPOSITORY")]
        [InlineData("CLOSE_AND_DELETE_LOCAL_COPY")]
        public void NoDocumentOpen_ActiveDocumentJobsAnswerNoActiveDocument(string action)
        {
            // With no document open, only the page Word keeps loaded out of sight (the session probe) can ask.
            using (var word = new HostSession("word"))
            {
                // Every action gets a payload with recordId, properties and text, so a missing
                // argument cannot be why it fails.
                Fails(Ask(word, action, new { recordId = "R1", properties = new { A = "1" }, text = "x" }), "NO_ACTIVE_DOCUMENT");
                // No job opened or created a document along the way.
                Assert.Empty(Documents(word));
            }
        }

        [Fact]
        public void Properties_LongerThanOneChunk_AreSplitOnWriteAndJoinedOnRead()
        {
            // 200 a's, 200 b's and "tail" make 404 characters. Three chunks, the last being
            // "tail", put 400 characters in the first two.
            var notes = new string('a', 200) + new string('b', 200) + "tail";
            using (var word = StartWithPane())
            {
                Ok(Ask(word, "SET_DOCUMENT_PROPERTIES", new { properties = new { Notes = notes, Client = "ACME" } }));

                var read = Ok(Ask(word, "GET_ACTIVE_DOCUMENT_PROPERTIES"))["properties"];
                Assert.Equal(notes, (string)read["Notes"]);
                Assert.Equal("ACME", (string)read["Client"]);
                // The read joins the parts back under Notes and hides the __chunkCount helper key.
                Assert.Null(read["Notes__chunkCount"]);
                var stored = Documents(word).Single();
                // The stored list as the session prints it keeps the count and the indexed parts,
                // for example Notes__chunk2 holding "tail".
                Assert.Contains("\"Notes__chunkCount\":\"3\"", stored);
                Assert.Contains("\"Notes__chunk2\":\"tail\"", stored);

                // Back under one chunk: the parts go.
                Ok(Ask(word, "SET_DOCUMENT_PROPERTIES", new { properties = new { Notes = "short" } }));
                // A value that fits in one chunk is stored whole, and every old __chunk part is
                // removed.
                Assert.Equal("short", (string)Ok(Ask(word, "GET_ACTIVE_DOCUMENT_PROPERTIES"))["properties"]["Notes"]);
                Assert.DoesNotContain("__chunk", Documents(word).Single());
            }
        }

        [Fact]
        public void Properties_PlaceholdersGiveASchema_AndARecordIdUnderTheRepositoryGetsItsSidecar()
        {
            using (var word = StartWithPane(Blank("word", "Letter.docx")))
            {
                // Each placeholder in double braces becomes a schema key. Spaces inside the braces
                // are trimmed, so {{ RECORD_ID }} gives RECORD_ID.
                word.Command("type Dear {{CLIENT_NAME}}, about {{ RECORD_ID }}");

                var schema = (string)Ok(Ask(word, "GET_ACTIVE_DOCUMENT_PROPERTIES"))["properties"]["GalriMex_DocumentProfileSchema"];
                Assert.Contains("\"key\":\"CLIENT_NAME\"", schema);
                Assert.Contains("\"key\":\"RECORD_ID\"", schema);

                // Setting a record id on a document saved in the repository invalidates the ribbon
                // and writes R1's sidecar from the sync fields just set.
                var lines = Send(word, "SET_DOCUMENT_PROPERTIES", new { properties = new { GalriMex_RecordId = "R1", GalriMex_SyncStatus = "PendingUpload", GalriMex_LocalRevision = "4" } });

                Assert.Contains("ribbon< invalidate", lines);
                var sidecar = new LocalFileService().CheckLocalCopy("R1");
                Assert.Equal(new[] { Path.Combine(Repo, "Letter.docx"), "PendingUpload", "4" }, new[] { sidecar.Path, sidecar.Status, sidecar.LocalRevision });
            }
        }

        [Fact]
        public void ReadOnlyDocument_IsMovedIntoTheRepositoryUnderItsRecordBeforeStamping()
        {
            using (var word = StartWithPane())
            {
                // The document opens read-only from base64 bytes at a path outside the repository,
                // as the move checked below confirms.
                var opened = Ok(Ask(word, "OPEN_DOCUMENT", new { base64 = Convert.ToBase64String(BlankDocumentResources.GetBytes("word")), fileName = "Case.docx", readOnly = true }));
                var original = (string)opened["fullPath"];
                Assert.True((bool)opened["isReadOnly"]);

                // Without a record id, the read-only document refuses properties. With one, it is
                // moved into the repository under the same name, made writable, tied to R3 by a
                // sidecar, and only then stamped.
                Fails(Ask(word, "SET_DOCUMENT_PROPERTIES", new { properties = new { Client = "ACME" } }), "DOCUMENT_READ_ONLY");
                Ok(Ask(word, "SET_DOCUMENT_PROPERTIES", new { properties = new { GalriMex_RecordId = "R3", Client = "ACME" } }));

                var moved = Ok(Ask(word, "GET_ACTIVE_DOCUMENT"));
                var path = Path.Combine(Repo, Path.GetFileName(original));
                Assert.Equal(path, (string)moved["fullPath"]);
                Assert.False((bool)moved["isReadOnly"]);
                // The move removes the original file rather than leaving a copy behind.
                Assert.False(File.Exists(original));
                Assert.Equal(path, new LocalFileService().CheckLocalCopy("R3").Path);
                Assert.Equal("ACME", (string)Ok(Ask(word, "GET_ACTIVE_DOCUMENT_PROPERTIES"))["properties"]["Client"]);
            }
        }

        /// <summary>
        /// With no placeholder, or one absent from the text, NEW is inserted at the selection,
        /// which after typing is the end of the text. A found placeholder has every occurrence
        /// replaced.
        /// </summary>
        [Theory]
        [InlineData(null, false, "Dear {{Client}} of {{Client}}NEW")]
        [InlineData("Client", true, "Dear NEW of NEW")]
        [InlineData("Missing", false, "Dear {{Client}} of {{Client}}NEW")]
        public void InsertText_ReplacesAFoundPlaceholder_ElseInsertsAtTheSelection(string placeholder, bool replaced, string text)
        {
            using (var word = StartWithPane())
            {
                word.Command("type Dear {{Client}} of {{Client}}");

                Assert.Equal(replaced, (bool)Ok(Ask(word, "INSERT_TEXT_AT_SELECTION", new { text = "NEW", placeholder }))["replaced"]);
                Assert.Equal(text, Text(word));
            }
        }
    }
}
