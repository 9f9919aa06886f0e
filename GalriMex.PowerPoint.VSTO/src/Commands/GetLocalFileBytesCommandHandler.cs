/*
 * Returns the bytes of a file in the local repository as base64 together with its file name. The
 * path is checked in a fixed order: missing, outside the repository, then no longer on disk, and
 * each case gets its own failure code. If PowerPoint already has the file open, the presentation
 * is saved while the save nudge is suppressed, a copy is written to a temp .pptx, and that copy is
 * read and then deleted. Otherwise the file is read straight from disk. Other errors become
 * UNEXPECTED_ERROR, with the exception type, message and first stack line.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using GalriMex.Office.Shared.Contracts;
using GalriMex.Office.Shared.LocalRepository;
using GalriMex.Office.Shared.Models;
using GalriMex.PowerPoint.VSTO.Integration;

namespace GalriMex.PowerPoint.VSTO.Commands
{
    public class GetLocalFileBytesCommandHandler : ICommandHandler
    {
        private readonly LocalFileService _localFileService;
        private readonly ThisAddIn _addIn;

        public GetLocalFileBytesCommandHandler(LocalFileService localFileService, ThisAddIn addIn)
        {
            _localFileService = localFileService;
            _addIn = addIn;
        }

        public string Action => "GET_LOCAL_FILE_BYTES";

        public Task<BridgeResponse> HandleAsync(BridgeMessage message, CancellationToken cancellationToken)
        {
            string path = message.Payload?["path"]?.ToString();

            if (string.IsNullOrEmpty(path))
            {
                return Task.FromResult(
                    BridgeResponse.Fail(message.Id, Action, "UNEXPECTED_ERROR",
                        "Payload is missing \"path\"."));
            }

            // The repository check comes before File.Exists, so a path outside the repository gets
            // INVALID_TARGET_PATH and is never probed on disk.
            if (!_localFileService.IsUnderRepository(path))
            {
                return Task.FromResult(
                    BridgeResponse.Fail(message.Id, Action, "INVALID_TARGET_PATH",
                        "The requested path is not under the local CyreZo repository."));
            }

            if (!File.Exists(path))
            {
                return Task.FromResult(
                    BridgeResponse.Fail(message.Id, Action, "DOCUMENT_OPEN_FAILED",
                        "The local file no longer exists at the expected path."));
            }

            try
            {
                string name = Path.GetFileName(path);
                // An open presentation is read through a saved copy, so the returned bytes match
                // what PowerPoint holds in memory.
                var presentation = FindOpenPresentation(path);

                if (presentation != null)
                {
                    // Save first so the stored file also matches what is returned; the add-in's own
                    // save passes the save check.
                    PowerPointInteropService.SuppressSaveNudge = true;
                    // The finally block resets the flag even when Save throws; that exception then
                    // reaches the outer catch and becomes UNEXPECTED_ERROR.
                    try { presentation.Save(); }
                    finally { PowerPointInteropService.SuppressSaveNudge = false; }

                    // The "N" format gives 32 hex digits without hyphens, so each call gets its
                    // own temp file name.
                    string tempPath = Path.Combine(Path.GetTempPath(),
                        $"galrimex-local-{Guid.NewGuid():N}.pptx");

                    // SaveCopyAs writes the copy without changing the open presentation's own file
                    // path.
                    presentation.SaveCopyAs(
                        tempPath,
                        Microsoft.Office.Interop.PowerPoint.PpSaveAsFileType.ppSaveAsDefault,
                        Microsoft.Office.Core.MsoTriState.msoTriStateMixed);

                    try
                    {
                        // The copy is read with the same retry arguments as the direct read below.
                        byte[] bytes = PowerPointInteropService.ReadFileWithRetry(tempPath, 10, 150);
                        return Task.FromResult(
                            BridgeResponse.Ok(message.Id, Action,
                                new { fileBase64 = Convert.ToBase64String(bytes), name }));
                    }
                    finally
                    {
                        // A failed delete is only traced, so the response already built is still
                        // returned.
                        try
                        {
                            if (File.Exists(tempPath))
                            {
                                File.Delete(tempPath);
                            }
                        }
                        catch (Exception ex)
                        {
                            System.Diagnostics.Trace.WriteLine(
                                "[GalriMex PowerPoint] Failed to delete temporary file: " + ex);
                        }
                    }
                }

                // Reached only when no open presentation matched the path.
                byte[] fileBytes = PowerPointInteropService.ReadFileWithRetry(path, 10, 150);
                return Task.FromResult(
                    BridgeResponse.Ok(message.Id, Action,
                        new { fileBase64 = Convert.ToBase64String(fileBytes), name }));
            }
            catch (Exception ex)
            {
                return Task.FromResult(
                    BridgeResponse.Fail(message.Id, Action, "UNEXPECTED_ERROR",
                        FormatDiagnosticDetail(ex)));
            }
        }

        /// <summary>
        /// Looks for the target among the presentations already open in
        /// PowerPoint. Returns the presentation object, or null.
        /// </summary>
        private Microsoft.Office.Interop.PowerPoint.Presentation FindOpenPresentation(string path)
        {
            // Without an Application object, null is returned and the caller reads the file from
            // disk.
            var app = _addIn.Application;

            if (app == null)
            {
                return null;
            }

            foreach (Microsoft.Office.Interop.PowerPoint.Presentation presentation in app.Presentations)
            {
                try
                {
                    // Presentations that were never saved have an empty Path and are skipped. The
                    // match is an exact, case-insensitive string comparison with no path
                    // normalization, so "C:\A\deck.pptx" matches "c:\a\DECK.PPTX".
                    if (presentation.Path.Length > 0 &&
                        string.Equals(presentation.FullName, path, StringComparison.OrdinalIgnoreCase))
                    {
                        return presentation;
                    }
                }
                catch (Exception)
                {
                    // ignore
                }
            }

            return null;
        }

        private static string FormatDiagnosticDetail(Exception ex)
        {
            // For a stack trace such as "   at X.Run()\r\n   at Y.Go()", the first line trims to
            // "at X.Run()", which gives "IOException: msg [at X.Run()]". A null stack trace leaves
            // out the bracketed part.
            string firstStackLine = ex.StackTrace?.Split('\n').FirstOrDefault()?.Trim();

            return firstStackLine == null
                ? $"{ex.GetType().Name}: {ex.Message}"
                : $"{ex.GetType().Name}: {ex.Message} [{firstStackLine}]";
        }
    }
}
