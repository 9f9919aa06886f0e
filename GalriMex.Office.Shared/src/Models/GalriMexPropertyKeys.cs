/*
 * String constants for the custom document property names that tie a document to a form record,
 * plus an array of them for bulk handling.
 */
namespace GalriMex.Office.Shared.Models
{
    /// <summary>
    /// Names of the custom document properties that track a form record. The shared "GalriMex_"
    /// prefix keeps them apart from any other custom properties a document carries.
    /// </summary>
    public static class GalriMexPropertyKeys
    {
        public const string Signature = "GalriMex_Signature";
        public const string Origin = "GalriMex_Origin";
        public const string RecordId = "GalriMex_RecordId";
        public const string DocNumber = "GalriMex_DocNumber";
        public const string TemplateId = "GalriMex_TemplateId";
        public const string TemplateName = "GalriMex_TemplateName";
        public const string TemplateCategory = "GalriMex_TemplateCategory";
        public const string DocumentProfileSchema = "GalriMex_DocumentProfileSchema";
        public const string DocumentProfileData = "GalriMex_DocumentProfileData";
        public const string IsReadOnly = "GalriMex_IsReadOnly";
        public const string LifecycleCompleted = "GalriMex_LifecycleCompleted";
        public const string DraftAnswers = "GalriMex_DraftAnswers";
        public const string PendingUpload = "GalriMex_PendingUpload";
        public const string SyncStatus = "GalriMex_SyncStatus";
        public const string LocalRevision = "GalriMex_LocalRevision";
        public const string LastSyncedRevision = "GalriMex_LastSyncedRevision";
        public const string LastSyncedRemoteVersion = "GalriMex_LastSyncedRemoteVersion";
        public const string NudgeDismissed = "GalriMex_NudgeDismissed";
        /// <summary>
        /// This key is declared but not listed in All, so code that walks All does not see it.
        /// </summary>
        public const string PendingCrossAppProfile = "GalriMex_PendingCrossAppProfile";

        /// <summary>
        /// Holds 18 of the 19 keys, everything except PendingCrossAppProfile, for code that handles
        /// the whole set at once.
        /// </summary>
        public static readonly string[] All = new[]
        {
            Signature, Origin, RecordId, DocNumber, TemplateId, TemplateName,
            TemplateCategory, DocumentProfileSchema, DocumentProfileData,
            IsReadOnly, LifecycleCompleted, DraftAnswers, PendingUpload,
            SyncStatus, LocalRevision, LastSyncedRevision, LastSyncedRemoteVersion, NudgeDismissed
        };
    }
}
