/*
 * Plain string-valued holders for a local copy's sync state, with no parsing or checks.
 * LocalCopyStatus adds Exists, Status and Path. SyncSidecar adds FileName and SyncStatus.
 */
namespace GalriMex.Office.Shared.LocalRepository
{
    public class LocalCopyStatus
    {
        public bool Exists { get; set; }
        public string Status { get; set; }
        public string Path { get; set; }
        public string LocalRevision { get; set; }
        public string LastSyncedRevision { get; set; }
        public string LastSyncedRemoteVersion { get; set; }
        public string LastSyncedAt { get; set; }
    }

    /// <summary>
    /// Internal record with the same revision and last-sync fields as LocalCopyStatus, keyed by
    /// FileName rather than by a full path.
    /// </summary>
    internal class SyncSidecar
    {
        public string FileName { get; set; }
        public string SyncStatus { get; set; }
        public string LocalRevision { get; set; }
        public string LastSyncedRevision { get; set; }
        public string LastSyncedRemoteVersion { get; set; }
        public string LastSyncedAt { get; set; }
    }
}
