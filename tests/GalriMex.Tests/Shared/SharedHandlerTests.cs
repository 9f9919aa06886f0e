/*
 * Runs the shared command handlers through SharedTestBase.Run and checks the JSON replies the pane
 * would read. The documents used are real blank packages stamped with custom properties and given
 * fixed write times, so listing order and metadata come from the files themselves, with any
 * sidecar laid over them. The log export reads the log file back with secrets redacted. The
 * archive save either decodes base64 into the repository or refuses the payload without writing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using GalriMex.Office.Shared.Commands;
using GalriMex.Office.Shared.LocalRepository;
using GalriMex.Office.Shared.Logging;
using Xunit;

namespace GalriMex.Tests.Shared
{
    /// <summary>The shared handlers a router registers: EXPORT_LOGS, LIST_LOCAL_DOCUMENTS, SAVE_ARCHIVE_COPY_TO_REPOSITORY.</summary>
    public class SharedHandlerTests : SharedTestBase
    {
        private readonly LocalFileService _files = new LocalFileService();

        /// <summary>
        /// Builds a stamped document whose write time is ageMinutes in the past, which fixes the
        /// newest-first order. Names ending in .pptx get the PowerPoint blank and all others the
        /// Word one.
        /// </summary>
        private static string Doc(string name, Dictionary<string, string> props, int ageMinutes)
        {
            var path = Blank(name.EndsWith(".pptx") ? "powerpoint" : "word", name);
            OoxmlCustomPropertyWriter.TryWriteProperties(path, props);
            File.SetLastWriteTimeUtc(path, DateTime.UtcNow.AddMinutes(-ageMinutes));
            return path;
        }

        [Fact]
        public void ExportLogs_ReturnsLast500RedactedLines()
        {
            Directory.CreateDirectory(FileLogger.LogDir); // the class constructor removed it
            for (var i = 0; i <= 500; i++) FileLogger.Warn("line-" + i + ";");
            FileLogger.Warn("password=hunter2 Authorization: token k1:s1");

            var reply = Run(new ExportLogsCommandHandler(), "{\"openFolder\":false}");

            var tail = (string)reply["data"]["tail"];
            Assert.True((bool)reply["success"]);
            Assert.Equal(Path.Combine(AppData, "logs", "cyrezo-vsto.log"), (string)reply["data"]["logPath"]);
            // Splitting on \n gives exactly 500 pieces, so the tail carries no trailing newline.
            Assert.Equal(500, tail.Split('\n').Length);
            Assert.DoesNotContain("line-1;", tail);
            Assert.Contains("line-2;", tail);
            // The password pair comes out as "password: [REDACTED]", and the Authorization value
            // is hidden beyond its scheme word as well.
            Assert.Contains("password: [REDACTED]", tail);
            Assert.DoesNotContain("hunter2", tail);
            Assert.DoesNotContain("k1:s1", tail); // the token after the header's scheme word
        }

        [Fact]
        public void ListLocalDocuments_ListsOfficeFilesNewestFirstWithSidecarState()
        {
            Doc("old.pptx", new Dictionary<string, string> { ["X"] = "1" }, 60);
            var path = Doc("Case.docx", new Dictionary<string, string>
            {
                ["CyreZo_ID"] = "R1", ["CyreZo_Client"] = "ACME", ["GalriMex_SyncStatus"] = "PendingUpload", ["GalriMex_LocalRevision"] = "1"
            }, 1);
            _files.WriteSidecar("R1", "Case.docx", "Synchronized", "4", "3", null, null);
            // The ~$ owner file and the .txt note must both be left out of the listing.
            File.WriteAllBytes(Path.Combine(Repo, "~$Case.docx"), new byte[] { 1 });
            File.WriteAllText(Path.Combine(Repo, "notes.txt"), "x");

            // The delegate reports only Case.docx as open by the first value of its pair; the
            // second value is false for every path.
            var reply = Run(new ListLocalDocumentsCommandHandler(_files, p => (p == path, false)), null);

            var docs = reply["data"]["documents"];
            Assert.Equal(Repo, (string)reply["data"]["rootFolder"]);
            // Case.docx, written a minute ago, is listed before old.pptx from an hour ago.
            Assert.Equal(new[] { "Case.docx", "old.pptx" }, docs.Select(d => (string)d["fileName"]));
            // Record id and client come from the file's CyreZo_ID and CyreZo_Client. Sync status
            // and both revisions come from R1's sidecar, replacing the file's PendingUpload and
            // revision 1. documentName is the file name without its extension.
            Assert.Equal(new[] { "R1", "ACME", "Synchronized", "4", "3", "Case" },
                new[] { "cyreZoId", "client", "syncStatus", "localRevision", "lastSyncedRevision", "documentName" }.Select(k => (string)docs[0][k]));
            Assert.True((bool)docs[0]["isOpen"] && (bool)docs[0]["hasMetadata"]);
            // old.pptx carries only an unrelated property, so it is reported as having no
            // metadata.
            Assert.False((bool)docs[1]["isOpen"] || (bool)docs[1]["hasMetadata"]);
        }

        [Fact]
        public void ListLocalDocuments_RecordWithoutSidecar_KeepsFilesOwnSyncStatus()
        {
            // With no sidecar for R9, the file's own GalriMex_SyncStatus is reported.
            // GalriMex_RecordId fills cyreZoId just as CyreZo_ID does in the test above.
            Doc("Case.docx", new Dictionary<string, string> { ["GalriMex_RecordId"] = "R9", ["GalriMex_SyncStatus"] = "PendingUpload" }, 0);

            var doc = Run(new ListLocalDocumentsCommandHandler(_files), null)["data"]["documents"][0];

            Assert.Equal("R9", (string)doc["cyreZoId"]);
            Assert.Equal("PendingUpload", (string)doc["syncStatus"]);
        }

        [Fact]
        public void ListLocalDocuments_UnreadablePackageIsListedWithError()
        {
            Directory.CreateDirectory(Repo);
            // A .docx that is not a zip is still listed. It is flagged transientReadError with a
            // message rather than being dropped or failing the whole reply.
            File.WriteAllText(Path.Combine(Repo, "broken.docx"), "not a zip");

            var doc = Run(new ListLocalDocumentsCommandHandler(_files), null)["data"]["documents"].Single();

            Assert.Equal("broken.docx", (string)doc["fileName"]);
            Assert.True((bool)doc["transientReadError"]);
            Assert.False(string.IsNullOrEmpty((string)doc["error"]));
        }

        [Fact]
        public void SaveArchiveCopy_WritesBytesUnderRepository()
        {
            var bytes = new byte[] { 80, 75, 3, 4 };

            // A recordId is sent, but the file still lands at the root under its given name,
            // spaces kept.
            var reply = Run(new SaveArchiveCopyToRepositoryCommandHandler(_files),
                "{\"fileBytesBase64\":\"" + Convert.ToBase64String(bytes) + "\",\"fileName\":\"Q1 Report.docx\",\"recordId\":\"R1\"}");

            var path = Path.Combine(Repo, "Q1 Report.docx");
            Assert.True((bool)reply["data"]["saved"]);
            Assert.Equal(path, (string)reply["data"]["path"]);
            Assert.Equal(bytes, File.ReadAllBytes(path));
        }

        /// <summary>
        /// A missing payload, missing bytes, a missing name, or a name of .. that resolves outside
        /// the root all give INVALID_PARAMETERS. Text that does not decode as base64 gives
        /// UNEXPECTED_ERROR instead.
        /// </summary>
        [Theory]
        [InlineData(null, "INVALID_PARAMETERS")]
        [InlineData("{\"fileBytesBase64\":\"AQID\"}", "INVALID_PARAMETERS")]
        [InlineData("{\"fileName\":\"a.docx\"}", "INVALID_PARAMETERS")]
        [InlineData("{\"fileBytesBase64\":\"AQID\",\"fileName\":\"..\"}", "INVALID_PARAMETERS")] // escapes the root
        [InlineData("{\"fileBytesBase64\":\"%%%\",\"fileName\":\"a.docx\"}", "UNEXPECTED_ERROR")]
        public void SaveArchiveCopy_RefusesBadPayloadAndWritesNothing(string? payload, string code)
        {
            var reply = Run(new SaveArchiveCopyToRepositoryCommandHandler(_files), payload);

            Assert.False((bool)reply["success"]);
            Assert.Equal(code, (string)reply["error"]["code"]);
            // Either the root was never created or it holds no files, so no refused payload left
            // anything behind.
            Assert.True(!Directory.Exists(Repo) || Directory.GetFiles(Repo).Length == 0);
        }
    }
}
