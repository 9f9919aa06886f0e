/*
 * Answers GET_ACTIVE_DOCUMENT with the info object WordInteropService reports for the active Word
 * document, or with a NO_ACTIVE_DOCUMENT failure when that info is null.
 */
using System.Threading;
using System.Threading.Tasks;
using GalriMex.Office.Shared.Contracts;
using GalriMex.Office.Shared.Models;
using GalriMex.Word.VSTO.Integration;

namespace GalriMex.Word.VSTO.Commands
{
    public class GetActiveDocumentCommandHandler : ICommandHandler
    {
        private readonly WordInteropService _wordInteropService;

        public GetActiveDocumentCommandHandler(WordInteropService wordInteropService)
        {
            _wordInteropService = wordInteropService;
        }

        public string Action => "GET_ACTIVE_DOCUMENT";

        /// <summary>
        /// Runs synchronously and wraps the result in a completed task. message is not null-checked
        /// because RouteAsync rejects null messages first.
        /// </summary>
        public Task<BridgeResponse> HandleAsync(BridgeMessage message, CancellationToken cancellationToken)
        {
            var info = _wordInteropService.GetActiveDocumentInfo();

            if (info == null)
            {
                return Task.FromResult(BridgeResponse.Fail(message.Id, Action, "NO_ACTIVE_DOCUMENT", "No document is currently open in Word."));
            }

            return Task.FromResult(BridgeResponse.Ok(message.Id, Action, info));
        }
    }
}
