/*
 * Answers GET_ACTIVE_DOCUMENT_PATH from the shared interop service's active-document snapshot. It
 * separates three outcomes: no active document, a document with no saved path, and a saved
 * document whose path is returned as filePath.
 */
using System.Threading;
using System.Threading.Tasks;
using GalriMex.Office.Shared.Contracts;
using GalriMex.Office.Shared.Models;
using GalriMex.Excel.VSTO.Integration;

namespace GalriMex.Excel.VSTO.Commands
{
    public class GetActiveDocumentPathCommandHandler : ICommandHandler
    {
        private readonly ExcelInteropService _excelInteropService;

        public GetActiveDocumentPathCommandHandler(ExcelInteropService excelInteropService)
        {
            _excelInteropService = excelInteropService;
        }

        public string Action => "GET_ACTIVE_DOCUMENT_PATH";

        /// <summary>
        /// Runs synchronously and wraps each result in an already-completed task; the cancellation
        /// token is not consulted.
        /// </summary>
        public Task<BridgeResponse> HandleAsync(BridgeMessage message, CancellationToken cancellationToken)
        {
            ActiveDocumentInfo info = _excelInteropService.GetActiveDocumentInfo();
            if (info == null)
            {
                return Task.FromResult(BridgeResponse.Fail(
                    message.Id,
                    Action,
                    "NO_ACTIVE_DOCUMENT",
                    "No document is currently open in Word."));
            }

            // An empty path is treated as a document that was never saved, and it is reported
            // separately from having no document.
            if (string.IsNullOrEmpty(info.FullPath))
            {
                return Task.FromResult(BridgeResponse.Fail(
                    message.Id,
                    Action,
                    "DOCUMENT_NOT_SAVED",
                    "The active document has never been saved."));
            }

            // The success payload is an anonymous object with the single member filePath.
            return Task.FromResult(BridgeResponse.Ok(message.Id, Action, new { filePath = info.FullPath }));
        }
    }
}
