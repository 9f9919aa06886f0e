/*
 * Handles the RELOCATE_TO_REPOSITORY bridge action. It has the interop service move the active
 * document into the repository slot for a record id, optionally under a requested file name, and
 * returns the new location as localFilePath. Only the record id is required. Interop exceptions
 * are mapped to coded failure responses.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using GalriMex.Office.Shared.Contracts;
using GalriMex.Office.Shared.Models;
using GalriMex.PowerPoint.VSTO.Integration;

namespace GalriMex.PowerPoint.VSTO.Commands
{
    public class RelocateToRepositoryCommandHandler : ICommandHandler
    {
        private readonly PowerPointInteropService _powerPointInteropService;

        public RelocateToRepositoryCommandHandler(PowerPointInteropService powerPointInteropService)
        {
            _powerPointInteropService = powerPointInteropService;
        }

        public string Action => "RELOCATE_TO_REPOSITORY";

        public Task<BridgeResponse> HandleAsync(BridgeMessage message, CancellationToken cancellationToken)
        {
            // A null payload or an absent key gives null. Null and empty ids are both rejected
            // before the interop service is called.
            var recordId = message.Payload?["recordId"]?.ToString();

            if (string.IsNullOrEmpty(recordId))
            {
                return Task.FromResult(BridgeResponse.Fail(message.Id, Action,
                    BridgeErrorCodes.UnexpectedError,
                    "Payload is missing \"recordId\"."));
            }

            // Unlike recordId, fileName is never validated. A missing value reaches the interop
            // service as null.
            var fileName = message.Payload?["fileName"]?.ToString();

            try
            {
                var newPath = _powerPointInteropService.RelocateActiveDocumentToRepository(recordId, fileName);
                return Task.FromResult(BridgeResponse.Ok(message.Id, Action, new { localFilePath = newPath }));
            }
            catch (InvalidOperationException ex)
            {
                // InvalidOperationException and its subclasses become NoActiveDocument. All other
                // exceptions fall through to UnexpectedError below.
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
