/*
 * Answers GET_ACTIVE_DOCUMENT_PATH with the active document's full path. It checks two failure
 * cases first: no active document gives NO_ACTIVE_DOCUMENT, and a document without a path gives
 * DOCUMENT_NOT_SAVED.
 */
using System.Threading;
using System.Threading.Tasks;
using GalriMex.Office.Shared.Contracts;
using GalriMex.Office.Shared.Models;
using GalriMex.Word.VSTO.Integration;

namespace GalriMex.Word.VSTO.Commands
{
    /// <summary>Returns the full path of the active Word document.</summary>
    public class GetActiveDocumentPathCommandHandler : ICommandHandler
    {
        private readonly WordInteropService _wordInteropService;

        public GetActiveDocumentPathCommandHandler(WordInteropService wordInteropService)
        {
            _wordInteropService = wordInteropService;
        }

        public string Action { get { return "GET_ACTIVE_DOCUMENT_PATH"; } }

        public Task<BridgeResponse> HandleAsync(BridgeMessage message, CancellationToken cancellationToken)
        {
            var info = _wordInteropService.GetActiveDocumentInfo();
            // A null result from GetActiveDocumentInfo means no document is open. It has to be
            // checked before FullPath is read.
            if (info == null)
            {
                return Task.FromResult(BridgeResponse.Fail(message.Id, Action,
                    "NO_ACTIVE_DOCUMENT", "No document is currently open in Word."));
            }

            // A null or empty FullPath is treated as a document that was never saved, so
            // documentPath in a success response is always non-empty.
            if (string.IsNullOrEmpty(info.FullPath))
            {
                return Task.FromResult(BridgeResponse.Fail(message.Id, Action,
                    "DOCUMENT_NOT_SAVED", "The active document has never been saved."));
            }

            return Task.FromResult(BridgeResponse.Ok(message.Id, Action, new
            {
                documentPath = info.FullPath
            }));
        }
    }
}
