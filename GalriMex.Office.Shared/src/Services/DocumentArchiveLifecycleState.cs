/*
 * Holds a document archive's name, lifecycle-completion flag and who/when fields, and
 * last-modified details, all as strings except the flag.
 */
namespace GalriMex.Office.Shared.Services
{
    public sealed class DocumentArchiveLifecycleState
    {
        public string Name { get; set; }
        public bool LifecycleCompleted { get; set; }
        public string LifecycleCompletedOn { get; set; }
        public string LifecycleCompletedBy { get; set; }
        public string Modified { get; set; }
        public string ModifiedBy { get; set; }
    }
}
