/*
 * Answers a bridge request for the active workbook's contents. It reads the bytes and file name
 * through ExcelInteropService, Base64-encodes the bytes next to the name, and replies under the
 * request's id. Failures never escape: an InvalidOperationException is reported as
 * NO_ACTIVE_DOCUMENT and any other exception as DOCUMENT_OPEN_FAILED, each with the one-line
 * detail built by FormatDiagnosticDetail.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using GalriMex.Office.Shared.Contracts;
using GalriMex.Office.Shared.Models;
using GalriMex.Excel.VSTO.Integration;

namespace GalriMex.Excel.VSTO.Commands
{
    public class GetActiveDocumentBytesCommandHandler : ICommandHandler
    {
        private readonly ExcelInteropService _excelInteropService;

        public GetActiveDocumentBytesCommandHandler(ExcelInteropService excelInteropService)
        {
            _excelInteropService = excelInteropService;
        }

        public string Action => "GET_ACTIVE_DOCUMENT_BYTES";

        public Task<BridgeResponse> HandleAsync(BridgeMessage message, CancellationToken cancellationToken)
        {
            try
            {
                // Null bytes would make Convert.ToBase64String throw ArgumentNullException, which
                // falls to the general catch and is reported as DOCUMENT_OPEN_FAILED.
                var (bytes, fileName) = _excelInteropService.GetActiveDocumentBytes();
                var data = new
                {
                    contentBase64 = Convert.ToBase64String(bytes),
                    fileName = fileName
                };
                return Task.FromResult(BridgeResponse.Ok(message.Id, Action, data));
            }
            catch (InvalidOperationException ex)
            {
                return Task.FromResult(BridgeResponse.Fail(
                    message.Id,
                    Action,
                    "NO_ACTIVE_DOCUMENT",
                    FormatDiagnosticDetail(ex)));
            }
            catch (Exception ex)
            {
                return Task.FromResult(BridgeResponse.Fail(
                    message.Id,
                    Action,
                    "DOCUMENT_OPEN_FAILED",
                    FormatDiagnosticDetail(ex)));
            }
        }

        // Same pattern as CommandRouter.RouteAsync: cap at a single short line so the
        // full stack trace is never sent back across the WebView2 bridge to the client.
        private static string FormatDiagnosticDetail(Exception ex)
        {
            // StackTrace is null for an exception that was never thrown, giving only type and
            // message. Otherwise the text before the first newline, trimmed, becomes the bracketed
            // frame, as in "InvalidOperationException: No workbook [at X.Get()]".
            string firstFrame = ex.StackTrace?.Split('\n')[0]?.Trim();
            return firstFrame != null
                ? ex.GetType().Name + ": " + ex.Message + " [" + firstFrame + "]"
                : ex.GetType().Name + ": " + ex.Message;
        }
    }
}
