/*
 * Serves a request for a file's contents. It checks that the payload path is present, lies under
 * the local repository and exists. It then saves the matching open Word document, if there is one,
 * so the file on disk holds its latest edits. It returns the file read from disk as base64 with
 * its file name. Each failed check maps to its own error code, and any exception from saving or
 * reading becomes UNEXPECTED_ERROR with a short diagnostic. The work runs synchronously, and the
 * returned task is already complete.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Office.Interop.Word;
using GalriMex.Office.Shared.Contracts;
using GalriMex.Office.Shared.LocalRepository;
using GalriMex.Office.Shared.Models;
using GalriMex.Word.VSTO.Integration;

namespace GalriMex.Word.VSTO.Commands
{
    /// <summary>
    /// Native-implemented bridge action. Returns the bytes of a local file under the
    /// add-in working repository, base64-encoded, saving it first if it is open in Word.
    /// </summary>
    public class GetLocalFileBytesCommandHandler : ICommandHandler
    {
        private readonly LocalFileService _localFileService;
        private readonly ThisAddIn _addIn;

        public GetLocalFileBytesCommandHandler(LocalFileService localFileService, ThisAddIn addIn)
        {
            _localFileService = localFileService;
            _addIn = addIn;
        }

        public string Action
        {
            get { return "GET_LOCAL_FILE_BYTES"; }
        }

        public Task<BridgeResponse> HandleAsync(BridgeMessage message, CancellationToken cancellationToken)
        {
            // The null-conditional chain yields null when the payload or its "path" entry is
            // absent; both that and an empty string fail the request below.
            var path = message.Payload?["path"]?.ToString();
            if (string.IsNullOrEmpty(path))
            {
                return Task.FromResult(BridgeResponse.Fail(message.Id, Action, "UNEXPECTED_ERROR",
                    "Payload is missing \"path\".", null));
            }

            // The repository check runs before any disk access, so a path outside the repository
            // is rejected without touching the file.
            if (!_localFileService.IsUnderRepository(path))
            {
                return Task.FromResult(BridgeResponse.Fail(message.Id, Action, "INVALID_TARGET_PATH",
                    "The requested path is not under the local CyreZo repository.", null));
            }

            if (!File.Exists(path))
            {
                return Task.FromResult(BridgeResponse.Fail(message.Id, Action, "DOCUMENT_OPEN_FAILED",
                    "The local file no longer exists at the expected path.", null));
            }

            try
            {
                // Null when no open document matches; nothing is saved then, and the file on disk
                // is read as it is.
                var openDoc = FindOpenDocument(path);
                // The add-in's own save passes the save check, as its other saves do.
                WordInteropService.SuppressSaveNudge = true;
                try
                {
                    openDoc?.Save();
                }
                finally
                {
                    // Reset in finally so that a throwing Save does not leave the flag set for
                    // later saves.
                    WordInteropService.SuppressSaveNudge = false;
                }

                var fileName = Path.GetFileName(path);
                var bytes = WordInteropService.ReadFileWithRetry(path, 10, 150);

                return Task.FromResult(BridgeResponse.Ok(message.Id, Action, new
                {
                    base64 = Convert.ToBase64String(bytes),
                    fileName = fileName
                }));
            }
            catch (Exception ex)
            {
                return Task.FromResult(BridgeResponse.Fail(message.Id, Action, "UNEXPECTED_ERROR",
                    FormatDiagnosticDetail(ex), null));
            }
        }

        private Document FindOpenDocument(string path)
        {
            var app = _addIn.Application;
            if (app == null)
            {
                return null;
            }

            foreach (Document doc in app.Documents)
            {
                try
                {
                    // Documents that were never saved have an empty Path and are skipped. Full
                    // names are compared ignoring case but with no path normalization, so the
                    // payload path must be spelled the way Word reports it. The first match wins.
                    if (doc.Path.Length > 0 && string.Equals(doc.FullName, path, StringComparison.OrdinalIgnoreCase))
                    {
                        return doc;
                    }
                }
                catch (Exception)
                {
                    // A document mid-open/close may not expose these properties yet.
                }
            }

            return null;
        }

        private static string FormatDiagnosticDetail(Exception ex)
        {
            // Keeps only the first stack line, e.g. "IOException: The file is in use [at
            // Foo.Bar()]"; with no stack trace the bracketed part is left out.
            var firstFrame = ex.StackTrace?.Split('\n').FirstOrDefault()?.Trim();
            return firstFrame == null ? ex.GetType().Name + ": " + ex.Message : ex.GetType().Name + ": " + ex.Message + " [" + firstFrame + "]";
        }
    }
}
