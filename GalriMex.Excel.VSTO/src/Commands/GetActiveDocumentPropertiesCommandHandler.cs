/*
 * Answers the GET_ACTIVE_DOCUMENT_PROPERTIES bridge action by reading custom properties through
 * the injected service and returning them in a successful response tied to the request's id.
 */
using System.Threading;
using System.Threading.Tasks;
using GalriMex.Excel.VSTO.Integration;
using GalriMex.Office.Shared.Contracts;
using GalriMex.Office.Shared.Models;

namespace GalriMex.Excel.VSTO.Commands
{
    public class GetActiveDocumentPropertiesCommandHandler : ICommandHandler
    {
        private readonly CustomPropertyService _customPropertyService;

        public GetActiveDocumentPropertiesCommandHandler(CustomPropertyService customPropertyService)
        {
            _customPropertyService = customPropertyService;
        }

        public string Action => "GET_ACTIVE_DOCUMENT_PROPERTIES";

        public Task<BridgeResponse> HandleAsync(BridgeMessage message, CancellationToken cancellationToken)
        {
            var properties = _customPropertyService.ReadProperties(null);

            // The read is synchronous, so the result is returned as an already completed task and
            // the cancellation token is never checked; the payload has a single member named
            // properties.
            return Task.FromResult(
                BridgeResponse.Ok(message.Id, Action, new { properties }));
        }
    }
}
