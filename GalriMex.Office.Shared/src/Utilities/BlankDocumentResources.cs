using System;
using System.IO;

namespace GalriMex.Office.Shared.Utilities
{
    /// <summary>
    /// The blank Word and PowerPoint documents that Excel's "new document for app" opens, shipped
    /// as embedded resources (Resources/Blank.docx, Resources/Blank.pptx).
    /// </summary>
    public static class BlankDocumentResources
    {
        public static byte[] GetBytes(string appKey)
        {
            // The resource name is namespace-qualified. For example, "word" gives
            // "GalriMex.Office.Shared.Resources.Blank.docx", so renaming the file or the default
            // namespace breaks the lookup.
            string resourceName = "GalriMex.Office.Shared.Resources.Blank" + ExtensionFor(appKey);
            using (Stream stream = typeof(BlankDocumentResources).Assembly.GetManifestResourceStream(resourceName))
            using (var buffer = new MemoryStream())
            {
                // A null stream means no embedded resource matched the name.
                if (stream == null) throw new InvalidOperationException("Missing resource " + resourceName);
                stream.CopyTo(buffer);
                return buffer.ToArray();
            }
        }

        public static string FileNameFor(string appKey)
        {
            return "New Document" + ExtensionFor(appKey);
        }

        private static string ExtensionFor(string appKey)
        {
            // Matching ignores case, and null is treated as empty and rejected. Only "word" and
            // "powerpoint" are accepted.
            switch ((appKey ?? string.Empty).ToLowerInvariant())
            {
                case "word": return ".docx";
                case "powerpoint": return ".pptx";
                default: throw new ArgumentException("No blank document for app '" + appKey + "'.", nameof(appKey));
            }
        }
    }
}
