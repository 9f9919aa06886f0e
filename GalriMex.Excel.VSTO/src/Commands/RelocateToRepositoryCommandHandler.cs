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
    /// Handles RELOCATE_TO_REPOSITORY for Excel. It moves the active workbook into the local
    /// repository for the record and returns its new path.
    /// </summary>
    public class RelocateToRepositoryCommandHandler : ICommandHandler
    {
        private readonly ExcelInteropService _excelInteropService;

        public RelocateToRepositoryCommandHandler(ExcelInteropService excelInteropService)
        {
            _excelInteropService = excelInteropService;
        }

        public string Action => "RELOCATE_TO_REPOSITORY";

        public Task<BridgeResponse> HandleAsync(BridgeMessage message, CancellationToken cancellationToken)
        {
            var recordId = message.Payload?["recordId"]?.ToString();
            if (string.IsNullOrEmpty(recordId))
            {
                return Task.FromResult(BridgeResponse.Fail(
                    message.Id,
                    Action,
                    "UNEXPECTED_ERROR",
                    "Payload is missing \"recordId\".",
                    null));
            }

            // fileName is optional and is read only after recordId has passed. A null value goes
            // straight to the interop service.
            var fileName = message.Payload?["fileName"]?.ToString();

            // An InvalidOperationException becomes NO_ACTIVE_DOCUMENT, and anything else becomes
            // UNEXPECTED_ERROR. The response field is "path", while PowerPoint uses
            // "localFilePath".
            try
            {
                var path = _excelInteropService.RelocateActiveDocumentToRepository(recordId!, fileName);
                return Task.FromResult(BridgeResponse.Ok(message.Id, Action, new { path }));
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
