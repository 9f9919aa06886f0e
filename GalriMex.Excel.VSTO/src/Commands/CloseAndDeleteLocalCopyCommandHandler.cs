using System;
using System.Threading;
using System.Threading.Tasks;
using GalriMex.Office.Shared;
using GalriMex.Office.Shared.Contracts;
using GalriMex.Office.Shared.Models;
using GalriMex.Excel.VSTO.Integration;

namespace GalriMex.Excel.VSTO.Commands
{
    /// <summary>
    /// Handles CLOSE_AND_DELETE_LOCAL_COPY for Excel. It closes the active workbook and removes the
    /// local copy kept for the given record.
    /// </summary>
    public class CloseAndDeleteLocalCopyCommandHandler : ICommandHandler
    {
        private readonly ExcelInteropService _excelInteropService;

        public CloseAndDeleteLocalCopyCommandHandler(ExcelInteropService excelInteropService)
        {
            _excelInteropService = excelInteropService;
        }

        public string Action => "CLOSE_AND_DELETE_LOCAL_COPY";

        public Task<BridgeResponse> HandleAsync(BridgeMessage message, CancellationToken cancellationToken)
        {
            var recordId = message.Payload?["recordId"]?.ToString();
            // A null or empty recordId is rejected before Excel is touched. It is reported as
            // UNEXPECTED_ERROR, since there is no dedicated validation code.
            if (string.IsNullOrEmpty(recordId))
            {
                return Task.FromResult(BridgeResponse.Fail(
                    message.Id,
                    Action,
                    "UNEXPECTED_ERROR",
                    "Payload is missing \"recordId\".",
                    null));
            }

            // An InvalidOperationException from the interop service becomes NO_ACTIVE_DOCUMENT.
            // Any other exception becomes UNEXPECTED_ERROR. The specific catch must stay above the
            // general one.
            try
            {
                _excelInteropService.CloseActiveDocumentAndDeleteLocalCopy(recordId!);
                return Task.FromResult(BridgeResponse.Ok(message.Id, Action, null));
            }
            catch (InvalidOperationException invEx)
            {
                return Task.FromResult(BridgeResponse.Fail(
                    message.Id,
                    Action,
                    "NO_ACTIVE_DOCUMENT",
                    invEx.Message,
                    null));
            }
            catch (Exception ex)
            {
                return Task.FromResult(BridgeResponse.Fail(
                    message.Id,
                    Action,
                    "UNEXPECTED_ERROR",
                    ex.Message,
                    null));
            }
        }
    }
}
