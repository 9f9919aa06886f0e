/*
 * Decides whether a file name's extension belongs to the current Office host, and when it doesn't,
 * writes the document's bytes to disk and hands the file to ExternalAppLauncher.
 * SaveAndLaunchExternally picks where the file goes. With a record id it goes into the repository
 * through LocalFileService. Without one it goes to a uniquely named temp file. It then stamps the
 * custom properties and launches the file. Both public launch routes end in the private
 * LaunchExistingPathExternally, which checks the path against ExternalAppLauncher's prog-id table
 * before TryLaunch. Every outcome comes back as a Result carrying an error code rather than an
 * exception, except where noted below.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace GalriMex.Office.Shared.LocalRepository
{
    /// <summary>
    /// Hands a document to the native Office app for its family when a
    /// universal Open URL's fileName extension doesn't match the current
    /// host (e.g. a .docx URL received while running inside Excel).
    /// </summary>
    public static class CrossAppOpenService
    {
        /// <summary>
        /// Outcome of a save or launch. Ok fills only Path and Extension, and Fail fills only
        /// ErrorCode and ErrorMessage, so the unused pair stays null.
        /// </summary>
        public class Result
        {
            public bool Success { get; set; }
            public string Path { get; set; }
            public string Extension { get; set; }
            public string ErrorCode { get; set; }
            public string ErrorMessage { get; set; }

            public static Result Ok(string path, string extension) =>
                new Result { Success = true, Path = path, Extension = extension };
            public static Result Fail(string code, string message) =>
                new Result { Success = false, ErrorCode = code, ErrorMessage = message };
        }

        public enum HostApp { Word, Excel, PowerPoint }

        /// <summary>
        /// The sets compare ignoring case, so ".DOCX" matches ".docx". Entries keep the leading dot
        /// because SafeExtension returns Path.GetExtension's dotted form.
        /// </summary>
        private static readonly HashSet<string> WordExtensions = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        { ".docx", ".doc", ".dotx", ".dot" };
        private static readonly HashSet<string> ExcelExtensions = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        { ".xlsx", ".xls", ".xltx", ".xlt", ".xlsm" };
        private static readonly HashSet<string> PowerPointExtensions = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        { ".pptx", ".ppt", ".potx", ".pot", ".ppsx" };

        public static bool IsNativeToHost(HostApp host, string fileName)
        {
            var ext = SafeExtension(fileName);
            // For example, "report" or a null name gives "", so no handoff happens. "budget.xlsx"
            // checked against Word gives ".xlsx", which is not in the Word set, so the result is
            // false.
            if (ext.Length == 0) return true; // unknown -> trust the current host
            return NativeExtensionsFor(host).Contains(ext);
        }

        private static HashSet<string> NativeExtensionsFor(HostApp host)
        {
            switch (host)
            {
                case HostApp.Word:
                    return WordExtensions;
                case HostApp.Excel:
                    return ExcelExtensions;
                // Covers PowerPoint and also any HostApp value outside the three declared members.
                default:
                    return PowerPointExtensions;
            }
        }

        /// <summary>
        /// Saves bytes to the local repository (keeping the native file name so
        /// the owning native Office app can route it correctly), then launches
        /// it. Returns a result.
        /// </summary>
        public static Result SaveAndLaunchExternally(
            LocalFileService localFileService,
            byte[] bytes,
            string fileName,
            string recordId,
            IDictionary<string, string> properties)
        {
            var ext = SafeExtension(fileName);
            // Building "document" + ext means only the extension is tested. A null or
            // extensionless fileName gives plain "document", which maps to no prog id, so it fails
            // here with UNSUPPORTED_FILE_TYPE.
            if (ExternalAppLauncher.GetOfficeProgIdForPath("document" + ext) == null)
            {
                return Result.Fail("UNSUPPORTED_FILE_TYPE", "This file type cannot be opened in an Office application: " + ext);
            }
            var fname = string.IsNullOrEmpty(fileName) ? "document" + ext : fileName;
            string path;
            // With a record id, the file is saved under its own name in the repository. Only an
            // IOException, such as another process holding the file open, becomes DOCUMENT_LOCKED;
            // other exceptions reach the caller.
            if (!string.IsNullOrEmpty(recordId))
            {
                try
                {
                    path = localFileService.SaveBytesToRepository(recordId, fname, bytes);
                }
                catch (IOException ioEx)
                {
                    return Result.Fail("DOCUMENT_LOCKED", "The local copy for this document is in use by another process: " + ioEx.Message);
                }
            }
            else
            {
                var dir = System.IO.Path.GetTempPath();
                // The "N" format gives 32 hex digits without hyphens, so each temp name is unique.
                // The extension is appended so the shell and the prog-id lookup still see the file
                // type. A write failure here is not caught.
                path = System.IO.Path.Combine(dir, $"galrimex-open-{Guid.NewGuid():N}{ext}");
                File.WriteAllBytes(path, bytes);
            }

            // Properties are written before launch so that the opening app reads a file that
            // already carries them. The writer's return value is not checked, and the launch goes
            // ahead either way.
            OoxmlCustomPropertyWriter.TryWriteProperties(path, properties);
            return LaunchExistingPathExternally(path, ext);
        }

        public static Result LaunchExistingPathExternally(string path)
        {
            // Derives the extension from the path itself, for files that are already on disk.
            return LaunchExistingPathExternally(path, SafeExtension(path));
        }

        private static Result LaunchExistingPathExternally(string path, string extension)
        {
            // Checked against the real path, which for repository saves is the stored file name
            // rather than the "document" + ext probe.
            if (ExternalAppLauncher.GetOfficeProgIdForPath(path) == null)
            {
                return Result.Fail("UNSUPPORTED_FILE_TYPE", "This file type cannot be opened in an Office application: " + extension);
            }
            string error;
            if (!ExternalAppLauncher.TryLaunch(path, out error))
            {
                return Result.Fail("EXTERNAL_LAUNCH_FAILED", error);
            }
            // The leading dot is removed for the result, so ".xlsx" is reported as "xlsx".
            return Result.Ok(path, extension.TrimStart('.'));
        }

        private static string SafeExtension(string fileName)
        {
            if (string.IsNullOrEmpty(fileName)) return string.Empty;
            // Path.GetExtension returns "" for a name without a dot, so callers only ever see ""
            // or a dotted extension.
            return System.IO.Path.GetExtension(fileName) ?? string.Empty;
        }
    }
}
