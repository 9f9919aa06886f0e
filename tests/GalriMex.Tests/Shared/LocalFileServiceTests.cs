/*
 * Runs LocalFileService against the real repository folder, CyreZo under the personal folder,
 * whose _sync subfolder holds one sidecar JSON per record. Saving bytes puts the document at the
 * root under its own name. WriteSidecar ties a record id to that name and its sync fields, and
 * CheckLocalCopy, FindLocalCopy and FindFileByRecordId read that tie back. Without a sidecar,
 * FindLocalCopy matches the record id or UDIN in file names. A sidecar placed flat in the root
 * wins over the _sync one and receives later writes.
 */
using System.IO;
using GalriMex.Office.Shared.LocalRepository;
using Xunit;

namespace GalriMex.Tests.Shared
{
    public class LocalFileServiceTests : SharedTestBase
    {
        /// <summary>
        /// xUnit creates a new class instance for each test, so the base constructor's cleanup runs
        /// before this service is used.
        /// </summary>
        private readonly LocalFileService _files = new LocalFileService();

        [Fact]
        public void RepositoryFolder_IsCyreZoUnderPersonal_WithSyncSubfolder()
        {
            _files.EnsureRootFolderExists();

            Assert.Equal(Repo, _files.RootFolder);
            Assert.True(Directory.Exists(Path.Combine(Repo, "_sync")));
        }

        [Fact]
        public void Sidecar_TiesRecordToItsFile()
        {
            var path = _files.SaveBytesToRepository("REC/1", "Case Report.docx", new byte[] { 1 });
            // The last five arguments come back in this order as Status, LocalRevision,
            // LastSyncedRevision, LastSyncedRemoteVersion and LastSyncedAt.
            _files.WriteSidecar("REC/1", "Case Report.docx", "Synchronized", "3", "2", "v7", "2026-01-02");

            var status = _files.CheckLocalCopy("REC/1");

            // In the sidecar's name, REC/1 becomes REC_1, so the slash never creates a subfolder.
            // The document itself keeps its own name at the root.
            Assert.True(File.Exists(Path.Combine(Repo, "_sync", "REC_1.galrimex-sync.json")));
            Assert.True(status.Exists);
            Assert.Equal(Path.Combine(Repo, "Case Report.docx"), path);
            Assert.Equal(path, status.Path);
            Assert.Equal(new[] { "Synchronized", "3", "2", "v7", "2026-01-02" },
                new[] { status.Status, status.LocalRevision, status.LastSyncedRevision, status.LastSyncedRemoteVersion, status.LastSyncedAt });
            Assert.Equal(path, _files.FindFileByRecordId("REC/1"));
        }

        [Fact]
        public void DraftAnswers_RoundTripPerRecord()
        {
            Assert.Null(_files.ReadDraftAnswers("R1"));

            _files.WriteDraftAnswers("R1", "{\"q1\":\"yes\"}");

            Assert.Equal("{\"q1\":\"yes\"}", _files.ReadDraftAnswers("R1"));
            Assert.Null(_files.ReadDraftAnswers("R2"));
        }

        [Theory]
        [InlineData("Plan R-42.docx", "R-42", null, true)]     // record id in the name
        [InlineData("~$Plan R-42.docx", "R-42", null, false)]  // Office owner file is never the copy
        [InlineData("R-42.galrimex-sync.json", "R-42", null, false)] // nor a flat-layout sidecar whose file is gone
        [InlineData("Plan UD-7.docx", "R-1", "UD-7", true)]     // UDIN in the name
        [InlineData("Plan UD.docx", "R-1", "UD", false)]        // a UDIN under 3 characters never matches
        public void FindLocalCopy_WithoutSidecar_ScansFileNames(string fileName, string recordId, string? udin, bool found)
        {
            // A null record id writes no sidecar, which leaves FindLocalCopy only the file names
            // to go on.
            var path = _files.SaveBytesToRepository(null, fileName, new byte[] { 1 });

            var status = _files.FindLocalCopy(recordId, udin);

            Assert.Equal(found, status.Exists);
            Assert.Equal(found ? path : null, status.Path);
        }

        [Fact]
        public void FindLocalCopy_UsesUdinSidecarWhenRecordHasNone()
        {
            var path = _files.SaveBytesToRepository("R-1", "Other name.docx", new byte[] { 1 });
            // The sidecar is filed under the UDIN, and the file name holds neither id. The lookup
            // therefore has to fall back to UD-7's sidecar when R-1 has none.
            _files.WriteSidecar("UD-7", "Other name.docx", "Synchronized", null, null, null, null);

            Assert.Equal(path, _files.FindLocalCopy("R-1", "UD-7").Path);
        }

        /// <summary>
        /// A sidecar without a Status still counts and is reported as LocalOnly. A named file that
        /// is missing, an empty name, or unparseable JSON each mean there is no local copy.
        /// </summary>
        [Theory]
        [InlineData("{\"FileName\":\"a.docx\"}", "LocalOnly")] // no status stored
        [InlineData("{\"FileName\":\"gone.docx\"}", null)]     // stale: file no longer there
        [InlineData("{\"FileName\":\"\"}", null)]
        [InlineData("not json", null)]
        public void CheckLocalCopy_ReadsSidecarRules(string sidecar, string? expectedStatus)
        {
            _files.EnsureRootFolderExists();
            File.WriteAllBytes(Path.Combine(Repo, "a.docx"), new byte[] { 1 });
            // The sidecar is written by hand so that its content can be malformed. The a.docx
            // written above makes the first case's file exist.
            File.WriteAllText(Path.Combine(Repo, "_sync", "R1.galrimex-sync.json"), sidecar);

            var status = _files.CheckLocalCopy("R1");

            Assert.Equal(expectedStatus != null, status.Exists);
            Assert.Equal(expectedStatus, status.Status);
        }

        [Fact]
        public void FlatLayoutSidecar_WinsAndIsRewrittenInPlace()
        {
            _files.SaveBytesToRepository("R1", "a.docx", new byte[] { 1 });
            _files.SaveBytesToRepository("R1", "b.docx", new byte[] { 1 });
            _files.WriteSidecar("R1", "b.docx", "Synchronized", null, null, null, null);
            // This flat sidecar in the root points at a.docx and takes precedence over the _sync
            // sidecar, which points at b.docx.
            File.WriteAllText(Path.Combine(Repo, "R1.galrimex-sync.json"), "{\"FileName\":\"a.docx\"}");

            Assert.Equal(Path.Combine(Repo, "a.docx"), _files.CheckLocalCopy("R1").Path);

            // The rewrite goes to the flat sidecar rather than to _sync, so that file now names
            // b.docx with the new status.
            _files.WriteSidecar("R1", "b.docx", "PendingUpload", null, null, null, null);

            Assert.Equal("PendingUpload", _files.CheckLocalCopy("R1").Status);
            Assert.Contains("b.docx", File.ReadAllText(Path.Combine(Repo, "R1.galrimex-sync.json")));
        }

        /// <summary>
        /// Only paths strictly inside the root count. The root itself, a sibling whose name begins
        /// with the root's name, and a .. that climbs out are all refused. A plain string-prefix
        /// test would wrongly accept the sibling.
        /// </summary>
        [Theory]
        [InlineData("a.docx", true)]
        [InlineData(".", false)]                 // the root itself
        [InlineData("../CyreZo2/a.docx", false)] // sibling folder sharing the prefix
        [InlineData("sub/../../x.docx", false)]  // ".." climbing out
        public void IsUnderRepository_OnlyInsideTheRoot(string relative, bool expected)
        {
            Assert.Equal(expected, _files.IsUnderRepository(Path.Combine(Repo, relative)));
        }

        [Fact]
        public void DeleteRecord_RemovesFileAndSidecarsOnly()
        {
            var path = _files.SaveBytesToRepository("R1", "a.docx", new byte[] { 1 });
            var other = _files.SaveBytesToRepository("R2", "b.docx", new byte[] { 1 });
            _files.WriteSidecar("R1", "a.docx", "Synchronized", null, null, null, null);
            _files.WriteDraftAnswers("R1", "{}");

            // Deleting R1 removes its file, its sidecar and its draft answers. R2's file is left
            // in place.
            _files.DeleteRecord("R1");

            Assert.False(File.Exists(path));
            Assert.False(_files.CheckLocalCopy("R1").Exists);
            Assert.Null(_files.ReadDraftAnswers("R1"));
            Assert.True(File.Exists(other));
        }
    }
}
