/*
 * Answers GET_ACTIVE_DOCUMENT_PROPERTIES by reading custom properties through
 * CustomPropertyService and returning them under a properties field.
 */
using System.Threading;
using System.Threading.Tasks;
using GalriMex.Office.Shared.Contracts;
using GalriMex.Office.Shared.Models;
using GalriMex.Word.VSTO.Integration;

namespace GalriMex.Word.VSTO.Commands
{
    public class GetActiveDocumentPropertiesCommandHandler : ICommandHandler
    {
        private readonly CustomPropertyService _customPropertyService;

        public GetActiveDocumentPropertiesCommandHandler(CustomPropertyService customPropertyService)
        {
            _customPropertyService = customPropertyService;
        }

        public string Action { get { return "GET_ACTIVE_DOCUMENT_PROPERTIES"; } }

        public Task<BridgeResponse> HandleAsync(BridgeMessage message, CancellationToken cancellationToken)
        {
            // There is no error mapping here: an exception from ReadProperties propagates out of
            // HandleAsync rather than becoming a Fail response.
            var properties = _customPropertyService.ReadProperties(null);
            return Task.FromResult(BridgeResponse.Ok(message.Id, Action, new
            {
                properties = properties
            }));
        }
    }
}
