/*
 * Answers GET_ACTIVE_DOCUMENT_BYTES by fetching the active document's bytes and file name from
 * WordInteropService and returning the bytes base64-encoded. Failures become error responses: an
 * InvalidOperationException maps to NO_ACTIVE_DOCUMENT and any other exception maps to
 * DOCUMENT_OPEN_FAILED. Both carry a detail string built by FormatDiagnosticDetail.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using GalriMex.Office.Shared.Contracts;
using GalriMex.Office.Shared.Models;
using GalriMex.Word.VSTO.Integration;

namespace GalriMex.Word.VSTO.Commands
{
    /// <summary>
    /// Returns the active Word document's raw bytes (base64) together with its file name.
    /// </summary>
    public class GetActiveDocumentBytesCommandHandler : ICommandHandler
    {
        private readonly WordInteropService _wordInteropService;

        public GetActiveDocumentBytesCommandHandler(WordInteropService wordInteropService)
        {
            _wordInteropService = wordInteropService;
        }

        public string Action { get { return "GET_ACTIVE_DOCUMENT_BYTES"; } }

        public Task<BridgeResponse> HandleAsync(BridgeMessage message, CancellationToken cancellationToken)
        {
            try
            {
                // Item1 is the raw byte array and Item2 is the file name. The bytes are
                // base64-encoded so they survive intact inside the text response.
                var result = _wordInteropService.GetActiveDocumentBytes();
                return Task.FromResult(BridgeResponse.Ok(message.Id, Action, new
                {
                    base64 = Convert.ToBase64String(result.Item1),
                    fileName = result.Item2
                }));
            }
            catch (InvalidOperationException ex)
            {
                return Task.FromResult(BridgeResponse.Fail(message.Id, Action,
                    "NO_ACTIVE_DOCUMENT", FormatDiagnosticDetail(ex)));
            }
            catch (Exception ex)
            {
                return Task.FromResult(BridgeResponse.Fail(message.Id, Action,
                    "DOCUMENT_OPEN_FAILED", FormatDiagnosticDetail(ex)));
            }
        }

        private static string FormatDiagnosticDetail(Exception ex)
        {
            // "ExceptionType: message [first stack frame]" -- surfaces the failing
            // site in the UI error box instead of a bare, unactionable message.
            var firstFrame = ex.StackTrace?.Split('\n').FirstOrDefault()?.Trim();
            // Splitting on '\n' and trimming strips any trailing '\r'. For example, an
            // InvalidOperationException with message "x" and first frame "at A.B()" yields
            // "InvalidOperationException: x [at A.B()]". With no stack trace, the bracketed part
            // is left off.
            return firstFrame != null
                ? ex.GetType().Name + ": " + ex.Message + " [" + firstFrame + "]"
                : ex.GetType().Name + ": " + ex.Message;
        }
    }
}
