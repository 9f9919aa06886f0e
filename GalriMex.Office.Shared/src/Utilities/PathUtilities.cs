using System;

namespace GalriMex.Office.Shared.Utilities
{
    public static class PathUtilities
    {
        /// <summary>
        /// True for a document that lives at an http(s) address (OneDrive, SharePoint) rather than
        /// in a local or UNC path.
        /// </summary>
        public static bool IsCloudUrl(string path)
        {
            return !string.IsNullOrEmpty(path)
                && (path.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
                    || path.StartsWith("https://", StringComparison.OrdinalIgnoreCase));
        }
    }
}
