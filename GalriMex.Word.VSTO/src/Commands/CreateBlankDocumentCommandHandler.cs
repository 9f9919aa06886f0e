/*
 * Handles the CREATE_BLANK_DOCUMENT bridge message: it reads the optional recordId and fileName
 * from the payload, asks WordInteropService to create a new blank document, and answers with a
 * plain success response.
 */
using System.Threading;
using System.Threading.Tasks;
using GalriMex.Office.Shared.Contracts;
using GalriMex.Office.Shared.Models;
using GalriMex.Word.VSTO.Integration;

namespace GalriMex.Word.VSTO.Commands
{
    public class CreateBlankDocumentCommandHandler : ICommandHandler
    {
        private readonly WordInteropService _wordInteropService;

        public CreateBlankDocumentCommandHandler(WordInteropService wordInteropService)
        {
            _wordInteropService = wordInteropService;
        }

        public string Action { get { return "CREATE_BLANK_DOCUMENT"; } }

        public Task<BridgeResponse> HandleAsync(BridgeMessage message, CancellationToken cancellationToken)
        {
            // A null payload or an absent key leaves recordId null. The value is passed on without
            // checks, so a missing or empty id reaches CreateNewBlankDocument as it is.
            var recordIdToken = message.Payload != null ? message.Payload["recordId"] : null;
            var recordId = recordIdToken == null ? null : recordIdToken.ToString();

            var fileNameToken = message.Payload != null ? message.Payload["fileName"] : null;
            var fileName = fileNameToken == null ? null : fileNameToken.ToString();

            _wordInteropService.CreateNewBlankDocument(recordId, fileName);

            // Exceptions from the interop call are not caught here; they propagate out of
            // HandleAsync instead of becoming a Fail response.
            return Task.FromResult(BridgeResponse.Ok(message.Id, Action));
        }
    }
}
