/*
 * Handles the CLOSE_AND_DELETE_LOCAL_COPY bridge action. It reads a record id from the message
 * payload and asks the Word interop service to close the active document and delete that record's
 * local copy. The work runs synchronously, and the result is wrapped in a completed task; failures
 * inside the try block become Fail responses rather than thrown exceptions.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using GalriMex.Office.Shared;
using GalriMex.Office.Shared.Contracts;
using GalriMex.Office.Shared.Models;
using GalriMex.Word.VSTO.Integration;

namespace GalriMex.Word.VSTO.Commands
{
    public class CloseAndDeleteLocalCopyCommandHandler : ICommandHandler
    {
        private readonly WordInteropService _wordInteropService;

        public CloseAndDeleteLocalCopyCommandHandler(WordInteropService wordInteropService)
        {
            _wordInteropService = wordInteropService;
        }

        public string Action => "CLOSE_AND_DELETE_LOCAL_COPY";

        public Task<BridgeResponse> HandleAsync(BridgeMessage message, CancellationToken cancellationToken)
        {
            // The payload or the key may be absent, and either case yields null. The check below
            // rejects that null along with an empty string.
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
                // An InvalidOperationException from this call is reported as NO_ACTIVE_DOCUMENT.
                // Any other exception is reported as UNEXPECTED_ERROR with its message.
                _wordInteropService.CloseActiveDocumentAndDeleteLocalCopy(recordId!);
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
