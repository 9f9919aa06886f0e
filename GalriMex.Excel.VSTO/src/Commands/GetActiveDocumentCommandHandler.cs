/*
 * Answers the GET_ACTIVE_DOCUMENT bridge action by asking the Excel interop service for the active
 * document's info, then wrapping it in an Ok response or, when none is returned, a
 * NO_ACTIVE_DOCUMENT failure; it completes synchronously through Task.FromResult.
 */
using System.Threading;
using System.Threading.Tasks;
using GalriMex.Office.Shared.Contracts;
using GalriMex.Office.Shared.Models;
using GalriMex.Excel.VSTO.Integration;

namespace GalriMex.Excel.VSTO.Commands
{
    public class GetActiveDocumentCommandHandler : ICommandHandler
    {
        private readonly ExcelInteropService _excelInteropService;

        public GetActiveDocumentCommandHandler(ExcelInteropService excelInteropService)
        {
            _excelInteropService = excelInteropService;
        }

        public string Action => "GET_ACTIVE_DOCUMENT";

        public Task<BridgeResponse> HandleAsync(BridgeMessage message, CancellationToken cancellationToken)
        {
            // Unlike the bytes handler, nothing here catches exceptions, so any thrown by this
            // call propagate out of HandleAsync.
            ActiveDocumentInfo info = _excelInteropService.GetActiveDocumentInfo();
            // A null result is reported as a NO_ACTIVE_DOCUMENT failure rather than as an Ok
            // response with no data.
            if (info == null)
            {
                return Task.FromResult(BridgeResponse.Fail(
                    message.Id,
                    Action,
                    "NO_ACTIVE_DOCUMENT",
                    "No document is currently open in Word."));
            }

            // The info object becomes the response data unchanged.
            return Task.FromResult(BridgeResponse.Ok(message.Id, Action, info));
        }
    }
}
