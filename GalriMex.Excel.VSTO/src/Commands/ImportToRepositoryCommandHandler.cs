using System;
using System.Threading;
using System.Threading.Tasks;
using GalriMex.Office.Shared;
using GalriMex.Office.Shared.Contracts;
using GalriMex.Office.Shared.LocalRepository;
using GalriMex.Office.Shared.Models;
using GalriMex.Excel.VSTO.Integration;

namespace GalriMex.Excel.VSTO.Commands
{
    /// <summary>
    /// Handles IMPORT_TO_REPOSITORY for Excel. It copies the bytes of the active workbook into the
    /// local repository under the record and returns the saved path.
    /// </summary>
    public class ImportToRepositoryCommandHandler : ICommandHandler
    {
        private readonly ExcelInteropService _excelInteropService;
        private readonly LocalFileService _localFileService;

        public ImportToRepositoryCommandHandler(ExcelInteropService excelInteropService, LocalFileService localFileService)
        {
            _excelInteropService = excelInteropService;
            _localFileService = localFileService;
        }

        public string Action => "IMPORT_TO_REPOSITORY";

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

            try
            {
                // The bytes are read before anything is written, so a failure here leaves the
                // repository untouched. An InvalidOperationException from either call is reported
                // as NO_ACTIVE_DOCUMENT.
                var (fileBytes, fileName) = _excelInteropService.GetActiveDocumentBytes();
                var path = _localFileService.SaveBytesToRepository(recordId!, fileName, fileBytes);
                // The response field is "path". The PowerPoint handler names it "localFilePath".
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
