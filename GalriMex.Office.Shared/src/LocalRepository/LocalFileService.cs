using System;
using System.IO;
using Newtonsoft.Json;

namespace GalriMex.Office.Shared.LocalRepository
{
    /// <summary>
    /// Offline local-first repository for editable documents.
    ///
    /// Each synced document lives as a normal editable file in
    /// <c>Documents\CyreZo</c>, using its ORIGINAL filename (e.g.
    /// "Case Report.docx"). The GalriMex record identity — the record id /
    /// UDIN plus the latest remote version / revision metadata — is stored in
    /// a companion sidecar JSON file. The sidecar is how the add-in knows
    /// which server document a repository file belongs to.
    ///
    /// Repository paths are deterministic:
    ///   <c>{CyreZo}\{OriginalFileName}</c>
    ///
    /// Record resolution rules (see <see cref="FindLocalCopy"/>):
    ///   1. Read the sidecar <c>{recordId}.galrimex-sync.json</c> in the
    ///      CyreZo folder. If its filename exists, that's the local copy.
    ///      Sidecars live in the <c>_sync</c> subfolder; the legacy flat
    ///      layout (alongside the document) is still read.
    ///   2. Otherwise, scan the folder for files whose name contains the
    ///      record id or UDIN.
    ///   3. Otherwise, report no local copy.
    /// </summary>
    public class LocalFileService
    {
        private const string SidecarFileSuffix = ".galrimex-sync.json";
        private const string AnswersSidecarFileSuffix = ".galrimex-answers.json";
        /// <summary>
        /// Sidecars normally live in this subfolder. ResolveSidecarPath still prefers a flat-layout
        /// sidecar beside the documents when one exists.
        /// </summary>
        private const string SidecarFolderName = "_sync";

        private readonly string _rootFolder;

        public LocalFileService() : this(DefaultRootFolder()) { }

        /// <summary>Internal constructor that allows tests to redirect the
        /// CyreZo folder at a temp directory without impersonating the
        /// user's real Documents folder.</summary>
        internal LocalFileService(string rootFolder)
        {
            _rootFolder = rootFolder;
        }

        public string RootFolder => _rootFolder;

        /// <summary>
        /// Hidden metadata subfolder (<c>CyreZo\_sync</c>) holding
        /// per-record sidecars and drafts.
        /// </summary>
        private string SidecarFolder => Path.Combine(_rootFolder, SidecarFolderName);

        /// <summary>
        /// SpecialFolder.Personal is the user's Documents folder, so the default root is
        /// Documents\CyreZo.
        /// </summary>
        private static string DefaultRootFolder()
        {
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.Personal),
                "CyreZo");
        }

        /// <summary>
        /// CreateDirectory does nothing for folders that already exist, so this can be called on
        /// every start.
        /// </summary>
        public void EnsureRootFolderExists()
        {
            Directory.CreateDirectory(_rootFolder);
            Directory.CreateDirectory(SidecarFolder);
        }

        /// <summary>Full path where a record's bytes live (original filename).</summary>
        public string GetRepositoryFilePath(string recordId, string fileName)
        {
            // Only invalid file-name characters change, e.g. "Q1: Plan?.docx" becomes "Q1_
            // Plan_.docx".
            var name = SanitizeForPath(fileName);
            return Path.Combine(_rootFolder, name);
        }

        // Backward-compatible alias: older code used this name.
        public string GetWorkingFilePath(string recordId, string fileName)
        {
            return GetRepositoryFilePath(recordId, fileName);
        }

        /// <summary>
        /// Resolves which repository file already exists on disk for a record.
        /// Returns null when nothing exists.
        /// </summary>
        public string FindFileByRecordId(string recordId)
        {
            // Only the sidecar is consulted here. The filename scan in FindLocalCopy is not used.
            var status = CheckLocalCopy(recordId);
            return status?.Path;
        }

        /// <summary>Returns true if the given path is inside the CyreZo repository folder.</summary>
        public bool IsUnderRepository(string filePath)
        {
            if (string.IsNullOrEmpty(filePath)) return false;
            try
            {
                // GetFullPath collapses ".." segments, so "CyreZo\..\x" resolves outside the
                // root and is rejected.
                var full = Path.GetFullPath(filePath);
                var root = Path.GetFullPath(_rootFolder);
                // The trailing separator stops a sibling such as "CyreZo2\a.docx" from matching
                // by prefix, and the root folder itself never counts as inside.
                return full.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// Locates an existing local copy for a record or UDIN by scanning the
        /// local repository. Checks the sidecar first, then falls
        /// back to a filename-based heuristic.
        /// </summary>
        public LocalCopyStatus FindLocalCopy(string recordId, string udin = null)
        {
            // The record id's sidecar is tried before the UDIN's. A UDIN is looked up as a sidecar
            // key in the same way.
            if (!string.IsNullOrEmpty(recordId))
            {
                var status = CheckLocalCopy(recordId);
                if (status.Exists) return status;
            }

            if (!string.IsNullOrEmpty(udin))
            {
                var status = CheckLocalCopy(udin);
                if (status.Exists) return status;
            }

            // Fallback: scan the repository for a file whose name contains
            // the record id or UDIN.
            try
            {
                // GetFiles without a search option lists only the top level, so the _sync folder's
                // contents are never scanned.
                if (Directory.Exists(_rootFolder))
                {
                    foreach (var file in Directory.GetFiles(_rootFolder))
                    {
                        var fileName = Path.GetFileName(file);
                        // "~$" files are Office owner or lock files created while a document is
                        // open, and flat-layout sidecars are named after the record id. Neither
                        // may be reported as the copy.
                        if (fileName.StartsWith("~$") || fileName.EndsWith(SidecarFileSuffix, StringComparison.OrdinalIgnoreCase)
                            || fileName.EndsWith(AnswersSidecarFileSuffix, StringComparison.OrdinalIgnoreCase)) continue;

                        bool matches = false;
                        if (!string.IsNullOrEmpty(recordId) &&
                            fileName.IndexOf(recordId, StringComparison.OrdinalIgnoreCase) >= 0)
                            matches = true;
                        // A UDIN shorter than 3 characters never matches by name. A record id has
                        // no minimum length.
                        if (!string.IsNullOrEmpty(udin) &&
                            udin.Length >= 3 &&
                            fileName.IndexOf(udin, StringComparison.OrdinalIgnoreCase) >= 0)
                            matches = true;

                        // The first match wins. GetFiles gives no guaranteed order, so with
                        // several matches the result is unspecified.
                        if (matches)
                        {
                            return new LocalCopyStatus
                            {
                                Exists = true,
                                Status = "Local",
                                Path = file
                            };
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // A scan failure is logged and reported as no local copy.
                System.Diagnostics.Trace.WriteLine("[GalriMex] FindLocalCopy scan error: " + ex);
            }

            return new LocalCopyStatus { Exists = false };
        }

        /// <summary>Checks whether a sidecar declares a local copy for this record.</summary>
        public LocalCopyStatus CheckLocalCopy(string recordId)
        {
            var sidecarPath = SidecarPath(recordId);
            if (!File.Exists(sidecarPath))
            {
                return new LocalCopyStatus { Exists = false };
            }

            try
            {
                var json = File.ReadAllText(sidecarPath);
                var sidecar = JsonConvert.DeserializeObject<SyncSidecar>(json);
                if (string.IsNullOrEmpty(sidecar?.FileName))
                {
                    return new LocalCopyStatus { Exists = false };
                }

                // The stored name is sanitized the same way SaveBytesToRepository does, so both
                // resolve to the same path.
                var filePath = Path.Combine(_rootFolder, SanitizeForPath(sidecar.FileName));
                if (!File.Exists(filePath))
                {
                    // The sidecar is stale; the document isn't in the local repository.
                    return new LocalCopyStatus { Exists = false };
                }

                return new LocalCopyStatus
                {
                    Exists = true,
                    Status = string.IsNullOrEmpty(sidecar.SyncStatus) ? "LocalOnly" : sidecar.SyncStatus,
                    Path = filePath,
                    LocalRevision = sidecar.LocalRevision,
                    LastSyncedRevision = sidecar.LastSyncedRevision,
                    LastSyncedRemoteVersion = sidecar.LastSyncedRemoteVersion,
                    LastSyncedAt = sidecar.LastSyncedAt
                };
            }
            catch (Exception)
            {
                // An unreadable or malformed sidecar counts as no local copy rather than an error.
                return new LocalCopyStatus { Exists = false };
            }
        }

        /// <summary>
        /// Saves materialized document bytes into the local repository at the
        /// path given by <paramref name="fileName"/>. Returns the full path.
        /// </summary>
        public string SaveBytesToRepository(string recordId, string fileName, byte[] bytes)
        {
            Directory.CreateDirectory(_rootFolder);
            // An existing file with the same sanitized name is overwritten.
            var path = Path.Combine(_rootFolder, SanitizeForPath(fileName));
            File.WriteAllBytes(path, bytes);
            return path;
        }

        /// <summary>Writes (or overwrites) the sync sidecar for a record.</summary>
        public void WriteSidecar(string recordId, string fileName, string syncStatus,
            string localRevision, string lastSyncedRevision,
            string lastSyncedRemoteVersion, string lastSyncedAt)
        {
            Directory.CreateDirectory(SidecarFolder);
            // FileName is stored as given. It is sanitized only when resolved in CheckLocalCopy.
            var sidecar = new SyncSidecar
            {
                FileName = fileName,
                SyncStatus = syncStatus,
                LocalRevision = localRevision,
                LastSyncedRevision = lastSyncedRevision,
                LastSyncedRemoteVersion = lastSyncedRemoteVersion,
                LastSyncedAt = lastSyncedAt
            };
            // If a flat-layout sidecar already exists, it is overwritten in place rather than
            // moved into _sync.
            File.WriteAllText(SidecarPath(recordId), JsonConvert.SerializeObject(sidecar));
        }

        /// <summary>
        /// Reads the raw draft-answers sidecar JSON for a record, or null when
        /// no draft exists.
        /// </summary>
        public string ReadDraftAnswers(string recordId)
        {
            var path = AnswersSidecarPath(recordId);
            if (!File.Exists(path)) return null;
            try
            {
                return File.ReadAllText(path);
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>Writes (or overwrites) the draft-answers sidecar for a record.</summary>
        public void WriteDraftAnswers(string recordId, string answersJson)
        {
            Directory.CreateDirectory(SidecarFolder);
            // A null draft is stored as an empty file, so ReadDraftAnswers then returns "" rather
            // than null.
            File.WriteAllText(AnswersSidecarPath(recordId), answersJson ?? string.Empty);
        }

        /// <summary>
        /// Removes the local repository file and its sidecars for a record.
        /// Best effort: a missing file is not an error.
        /// </summary>
        public void DeleteRecord(string recordId)
        {
            // The document path is resolved through the sidecar before the sidecar is deleted. In
            // the other order the path would be lost.
            var status = CheckLocalCopy(recordId);
            if (status.Exists)
            {
                TryDeleteFile(status.Path);
            }
            TryDeleteFile(SidecarPath(recordId));
            TryDeleteFile(AnswersSidecarPath(recordId));
        }

        private static void TryDeleteFile(string path)
        {
            try
            {
                if (!string.IsNullOrEmpty(path) && File.Exists(path))
                    File.Delete(path);
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine("[GalriMex] Could not delete local repository file " + path + ": " + ex);
            }
        }

        private string SidecarPath(string recordId)
        {
            // Sidecar names use the sanitized key, e.g. record "a/b" gives
            // "a_b.galrimex-sync.json". A null or empty id gives "document.galrimex-sync.json".
            return ResolveSidecarPath(SanitizeForPath(recordId) + SidecarFileSuffix);
        }

        private string AnswersSidecarPath(string recordId)
        {
            return ResolveSidecarPath(SanitizeForPath(recordId) + AnswersSidecarFileSuffix);
        }

        private string ResolveSidecarPath(string fileName)
        {
            // Legacy flat layout: sidecar sits next to the document itself.
            var old = Path.Combine(_rootFolder, fileName);
            // When both layouts hold a sidecar, the flat one wins.
            if (File.Exists(old)) return old;
            return Path.Combine(SidecarFolder, fileName);
        }

        public static string SanitizeForPath(string value)
        {
            // Null or empty input becomes "document", so callers always get a usable name.
            if (string.IsNullOrEmpty(value)) return "document";
            var invalid = Path.GetInvalidFileNameChars();
            var chars = value.ToCharArray();
            for (var i = 0; i < chars.Length; i++)
            {
                if (Array.IndexOf(invalid, chars[i]) >= 0) chars[i] = '_';
            }
            return new string(chars);
        }
    }
}
