/*
 * Handles the IMPORT_TO_REPOSITORY bridge action. It takes the bytes and file name of the active
 * PowerPoint document from the interop service and passes them to the local file service, which
 * stores them under the record id. The resulting repository path is returned as localFilePath.
 * Interop and file-service calls share a single try, so a failure in either one is mapped to a
 * coded response.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using GalriMex.Office.Shared.Contracts;
using GalriMex.Office.Shared.LocalRepository;
using GalriMex.Office.Shared.Models;
using GalriMex.PowerPoint.VSTO.Integration;

namespace GalriMex.PowerPoint.VSTO.Commands
{
    public class ImportToRepositoryCommandHandler : ICommandHandler
    {
        private readonly PowerPointInteropService _powerPointInteropService;
        private readonly LocalFileService _localFileService;

        public ImportToRepositoryCommandHandler(PowerPointInteropService powerPointInteropService,
                                                LocalFileService localFileService)
        {
            _powerPointInteropService = powerPointInteropService;
            _localFileService = localFileService;
        }

        public string Action => "IMPORT_TO_REPOSITORY";

        public Task<BridgeResponse> HandleAsync(BridgeMessage message, CancellationToken cancellationToken)
        {
            // A null or empty record id is rejected up front, so neither service is ever called
            // without a target record.
            var recordId = message.Payload?["recordId"]?.ToString();

            if (string.IsNullOrEmpty(recordId))
            {
                return Task.FromResult(BridgeResponse.Fail(message.Id, Action,
                    BridgeErrorCodes.UnexpectedError,
                    "Payload is missing \"recordId\"."));
            }

            try
            {
                // The tuple yields bytes first and name second, while SaveBytesToRepository takes
                // name before bytes. Keep that argument order when editing.
                var (docBytes, fileName) = _powerPointInteropService.GetActiveDocumentBytes();
                var repositoryPath = _localFileService.SaveBytesToRepository(recordId, fileName, docBytes);
                return Task.FromResult(BridgeResponse.Ok(message.Id, Action, new { localFilePath = repositoryPath }));
            }
            catch (InvalidOperationException ex)
            {
                // An InvalidOperationException from either call on this path is labelled
                // NoActiveDocument, including one raised by the repository save.
                return Task.FromResult(BridgeResponse.Fail(message.Id, Action,
                    BridgeErrorCodes.NoActiveDocument, ex.Message));
            }
            catch (Exception ex)
            {
                return Task.FromResult(BridgeResponse.Fail(message.Id, Action,
                    BridgeErrorCodes.UnexpectedError, ex.Message));
            }
        }
    }
}
