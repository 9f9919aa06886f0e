using System.Threading;
using System.Threading.Tasks;
using GalriMex.Excel.VSTO.Integration;
using GalriMex.Office.Shared.Contracts;
using GalriMex.Office.Shared.Models;

namespace GalriMex.Excel.VSTO.Commands
{
    public class CreateBlankDocumentCommandHandler : ICommandHandler
    {
        private readonly ExcelInteropService _ExcelInteropService;

        public CreateBlankDocumentCommandHandler(ExcelInteropService ExcelInteropService)
        {
            _ExcelInteropService = ExcelInteropService;
        }

        public string Action => "CREATE_BLANK_DOCUMENT";

        public Task<BridgeResponse> HandleAsync(BridgeMessage message, CancellationToken cancellationToken)
        {
            var recordId = message.Payload?["recordId"]?.ToString();
            var suggestedFileName = message.Payload?["fileName"]?.ToString();

            _ExcelInteropService.CreateNewBlankDocument(recordId, suggestedFileName);
            return Task.FromResult(BridgeResponse.Ok(message.Id, Action));
        }
    }
}
