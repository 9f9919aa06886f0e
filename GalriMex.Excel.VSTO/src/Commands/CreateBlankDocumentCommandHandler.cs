/*
 * Answers a CREATE_BLANK_DOCUMENT bridge message by passing an optional record id and file name
 * from the payload to the interop service. The service creates the blank workbook, and the handler
 * then replies with success.
 */
using System.Threading;
using System.Threading.Tasks;
using GalriMex.Excel.VSTO.Integration;
using GalriMex.Office.Shared.Contracts;
using GalriMex.Office.Shared.Models;

namespace GalriMex.Excel.VSTO.Commands
{
    public class CreateBlankDocumentCommandHandler : ICommandHandler
    {
        private readonly ExcelInteropService _excelInteropService;

        public CreateBlankDocumentCommandHandler(ExcelInteropService excelInteropService)
        {
            _excelInteropService = excelInteropService;
        }

        public string Action => "CREATE_BLANK_DOCUMENT";

        public Task<BridgeResponse> HandleAsync(BridgeMessage message, CancellationToken cancellationToken)
        {
            // A missing payload or key gives null here, and the nulls are passed on to the service
            // without being checked.
            var recordId = message.Payload?["recordId"]?.ToString();
            var suggestedFileName = message.Payload?["fileName"]?.ToString();

            _excelInteropService.CreateNewBlankDocument(recordId, suggestedFileName);
            return Task.FromResult(BridgeResponse.Ok(message.Id, Action));
        }
    }
}
