using System.Threading;
using System.Threading.Tasks;
using GalriMex.Excel.VSTO.Integration;
using GalriMex.Office.Shared.Contracts;
using GalriMex.Office.Shared.LocalRepository;
using GalriMex.Office.Shared.Models;

namespace GalriMex.Excel.VSTO.Commands
{
    /// <summary>
    /// Handles the LOCATE_RECORD action: finds an already-acquired copy of a record,
    /// first among the workbooks open in this Excel process (which is activated),
    /// then in the local GalriMex repository. Never downloads from the server; a
    /// record with no local copy returns location "NotFound" for the caller to handle.
    /// </summary>
    public class LocateRecordCommandHandler : ICommandHandler
    {
        private readonly ExcelInteropService _excelInteropService;
        private readonly LocalFileService _localFileService;

        public LocateRecordCommandHandler(ExcelInteropService excelInteropService, LocalFileService localFileService)
        {
            _excelInteropService = excelInteropService;
            _localFileService = localFileService;
        }

        public string Action => "LOCATE_RECORD";

        public Task<BridgeResponse> HandleAsync(BridgeMessage message, CancellationToken cancellationToken)
        {
            var recordId = message.Payload?["recordId"]?.ToString();
            // The document number is read from "udin", falling back to
            // "documentNumber".
            var documentNumber = message.Payload?["udin"]?.ToString()
                ?? message.Payload?["documentNumber"]?.ToString();

            if (string.IsNullOrEmpty(recordId))
            {
                return Task.FromResult(BridgeResponse.Fail(message.Id, Action, "UNEXPECTED_ERROR", "Payload is missing \"recordId\"."));
            }

            if (_excelInteropService.ActivateIfOpenInThisProcess(recordId, documentNumber))
            {
                return Task.FromResult(BridgeResponse.Ok(message.Id, Action, new
                {
                    location = "OpenInThisProcess"
                }));
            }

            var localCopy = _localFileService.FindLocalCopy(recordId, documentNumber);
            if (localCopy.Exists)
            {
                return Task.FromResult(BridgeResponse.Ok(message.Id, Action, new
                {
                    location = "LocalRepository",
                    status = localCopy.Status,
                    path = localCopy.Path
                }));
            }

            return Task.FromResult(BridgeResponse.Ok(message.Id, Action, new
            {
                location = "NotFound"
            }));
        }
    }
}
