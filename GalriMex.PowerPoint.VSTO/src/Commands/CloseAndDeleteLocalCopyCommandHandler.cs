/*
 * Handles the CLOSE_AND_DELETE_LOCAL_COPY bridge action. It checks for a record id, then has the
 * PowerPoint interop service close the active document and delete the local copy for that record.
 * The outcome becomes a success response or a coded failure, returned as an already-completed
 * task.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using GalriMex.Office.Shared.Contracts;
using GalriMex.Office.Shared.Models;
using GalriMex.PowerPoint.VSTO.Integration;

namespace GalriMex.PowerPoint.VSTO.Commands
{
    public class CloseAndDeleteLocalCopyCommandHandler : ICommandHandler
    {
        private readonly PowerPointInteropService _powerPointInteropService;

        public CloseAndDeleteLocalCopyCommandHandler(PowerPointInteropService powerPointInteropService)
        {
            _powerPointInteropService = powerPointInteropService;
        }

        public string Action => "CLOSE_AND_DELETE_LOCAL_COPY";

        public Task<BridgeResponse> HandleAsync(BridgeMessage message, CancellationToken cancellationToken)
        {
            // A null payload or an absent key both give null here. A null or empty id fails before
            // any document is touched.
            var recordId = message.Payload?["recordId"]?.ToString();

            if (string.IsNullOrEmpty(recordId))
            {
                return Task.FromResult(BridgeResponse.Fail(message.Id, Action,
                    BridgeErrorCodes.UnexpectedError,
                    "Payload is missing \"recordId\"."));
            }

            try
            {
                _powerPointInteropService.CloseActiveDocumentAndDeleteLocalCopy(recordId);
                return Task.FromResult(BridgeResponse.Ok(message.Id, Action));
            }
            catch (InvalidOperationException ex)
            {
                // An InvalidOperationException, or any subclass of it, is reported as
                // NoActiveDocument. This catch must stay ahead of the general Exception catch,
                // which maps everything else to UnexpectedError.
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
