using System;

namespace GalriMex.Office.Shared.LocalRepository
{
    /// <summary>
    /// The local copy of a document is held open by another process.
    /// </summary>
    public class LocalCopyLockedException : Exception
    {
        public LocalCopyLockedException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
