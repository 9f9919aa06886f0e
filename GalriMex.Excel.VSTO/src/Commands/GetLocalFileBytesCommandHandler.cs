using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Office.Interop.Excel;
using GalriMex.Excel.VSTO.Integration;
using GalriMex.Office.Shared.Contracts;
using GalriMex.Office.Shared.LocalRepository;
using GalriMex.Office.Shared.Models;

namespace GalriMex.Excel.VSTO.Commands
{
    /// <summary>
    /// Reads a local-repository file and returns its bytes base64-encoded together with
    /// the file name. When the file is open as a workbook, the workbook is saved first so
    /// that the returned bytes match what the user sees.
    /// </summary>
    public class GetLocalFileBytesCommandHandler : ICommandHandler
    {
        private readonly LocalFileService _localFileService;

        // The add-in singleton provides Application.Workbooks/ActiveWorkbook access.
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
                return Task.FromResult(BridgeResponse.Fail(
                    message.Id, Action, "UNEXPECTED_ERROR", "Payload is missing \"path\"."));
            }

            // The repository check comes before the existence check, so a path outside the
            // repository is refused without revealing whether it exists.
            if (!_localFileService.IsUnderRepository(path))
            {
                return Task.FromResult(BridgeResponse.Fail(
                    message.Id, Action, "INVALID_TARGET_PATH",
                    "The requested path is not under the local CyreZo repository."));
            }

            if (!System.IO.File.Exists(path))
            {
                return Task.FromResult(BridgeResponse.Fail(
                    message.Id, Action, "DOCUMENT_OPEN_FAILED",
                    "The local file no longer exists at the expected path."));
            }

            try
            {
                // Save the in-memory workbook to disk first.
                Workbook workbook = FindOpenWorkbook(path);
                // The add-in's own save passes the save check, as ExcelInteropService's saves do.
                ExcelInteropService.SuppressSaveNudge = true;
                try { workbook?.Save(); }
                finally { ExcelInteropService.SuppressSaveNudge = false; }

                string name = System.IO.Path.GetFileName(path);
                // Excel may still hold the file briefly after saving, so the read is retried; with
                // these settings that is up to 10 attempts spaced 150 ms apart.
                byte[] bytes = ExcelInteropService.ReadFileWithRetry(path, maxAttempts: 10, delayMs: 150);

                return Task.FromResult(BridgeResponse.Ok(message.Id, Action, new
                {
                    fileBytes = Convert.ToBase64String(bytes),
                    name = name
                }));
            }
            catch (Exception ex)
            {
                // Any failure in saving or reading is returned as a response rather than thrown,
                // so the caller always gets an answer for its message id.
                return Task.FromResult(BridgeResponse.Fail(
                    message.Id, Action, "UNEXPECTED_ERROR",
                    FormatDiagnosticDetail(ex)));
            }
        }

        /// <summary>
        /// Finds an open Excel workbook whose FullName matches the requested path (case-
        /// insensitive); returns null when none does.
        /// </summary>
        private Workbook FindOpenWorkbook(string path)
        {
            var app = _addIn.Application;
            if (app == null) return null;

            // A workbook whose properties throw is skipped, so one bad entry does not stop the
            // search.
            foreach (Workbook workbook in app.Workbooks)
            {
                try
                {
                    // Unsaved workbooks have an empty Path; their FullName is just the
                    // title ("Book1"), which is never useful here.
                    if (workbook.Path.Length > 0 &&
                        string.Equals(workbook.FullName, path, StringComparison.OrdinalIgnoreCase))
                    {
                        return workbook;
                    }
                }
                catch (Exception)
                {
                    // skip defunct workbooks
                }
            }
            return null;
        }

        /// <summary>
        /// Adds only the first stack frame, keeping the message short; for example "IOException:
        /// msg [at X.Read()]". Without a stack trace only type and message are returned.
        /// </summary>
        private static string FormatDiagnosticDetail(Exception ex)
        {
            string firstStackFrame = ex.StackTrace?
                .Split(new[] { '\n' })
                .FirstOrDefault()?
                .Trim();
            if (firstStackFrame == null)
            {
                return ex.GetType().Name + ": " + ex.Message;
            }

            return ex.GetType().Name + ": " + ex.Message + " [" + firstStackFrame + "]";
        }
    }
}
