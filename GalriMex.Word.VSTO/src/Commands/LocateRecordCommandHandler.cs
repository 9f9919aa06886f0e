/*
 * Answers LOCATE_RECORD by looking for a record in two places in turn and reporting where it was
 * found. It first asks WordInteropService about a matching document open in this Word process,
 * then asks LocalFileService for a local copy, and otherwise reports NotFound. Every outcome
 * except a missing recordId is a success response, distinguished by its status field.
 */
using System.Threading;
using System.Threading.Tasks;
using GalriMex.Office.Shared.Contracts;
using GalriMex.Office.Shared.Models;
using GalriMex.Office.Shared.LocalRepository;
using GalriMex.Word.VSTO.Integration;

namespace GalriMex.Word.VSTO.Commands
{
    public class LocateRecordCommandHandler : ICommandHandler
    {
        private readonly WordInteropService _wordInteropService;
        private readonly LocalFileService _localFileService;

        public LocateRecordCommandHandler(WordInteropService wordInteropService, LocalFileService localFileService)
        {
            _wordInteropService = wordInteropService;
            _localFileService = localFileService;
        }

        public string Action { get { return "LOCATE_RECORD"; } }

        public Task<BridgeResponse> HandleAsync(BridgeMessage message, CancellationToken cancellationToken)
        {
            var recordIdToken = message.Payload != null ? message.Payload["recordId"] : null;
            var recordId = recordIdToken == null ? null : recordIdToken.ToString();
            // udin takes precedence over documentNumber, which is read only when udin is absent.
            // If both are missing, documentNumber stays null.
            var idToken = message.Payload != null
                ? (message.Payload["udin"] ?? message.Payload["documentNumber"])
                : null;
            var documentNumber = idToken == null ? null : idToken.ToString();

            // recordId is the only required value; an empty string fails the same way as a missing
            // one.
            if (string.IsNullOrEmpty(recordId))
            {
                return Task.FromResult(BridgeResponse.Fail(message.Id, Action,
                    "UNEXPECTED_ERROR", "Payload is missing \"recordId\"."));
            }

            // The open-in-process check runs first, so a document open here takes precedence over
            // any local copy.
            if (_wordInteropService.ActivateIfOpenInThisProcess(recordId, documentNumber))
            {
                return Task.FromResult(BridgeResponse.Ok(message.Id, Action, new { status = "OpenInThisProcess" }));
            }

            var localCopy = _localFileService.FindLocalCopy(recordId, documentNumber);
            if (localCopy.Exists)
            {
                return Task.FromResult(BridgeResponse.Ok(message.Id, Action, new
                {
                    status = "LocalRepository",
                    statusDetail = localCopy.Status,
                    localPath = localCopy.Path
                }));
            }

            // NotFound is still an Ok response, so callers must read status rather than rely on
            // success alone.
            return Task.FromResult(BridgeResponse.Ok(message.Id, Action, new { status = "NotFound" }));
        }
    }
}
