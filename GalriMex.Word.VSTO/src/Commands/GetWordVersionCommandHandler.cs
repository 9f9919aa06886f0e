/*
 * Answers GET_WORD_VERSION with the Version string of the host Word application.
 */
using System.Threading;
using System.Threading.Tasks;
using GalriMex.Office.Shared.Contracts;
using GalriMex.Office.Shared.Models;

namespace GalriMex.Word.VSTO.Commands
{
    public class GetWordVersionCommandHandler : ICommandHandler
    {
        private readonly ThisAddIn _addIn;

        public GetWordVersionCommandHandler(ThisAddIn addIn)
        {
            _addIn = addIn;
        }

        public string Action => "GET_WORD_VERSION";

        public Task<BridgeResponse> HandleAsync(BridgeMessage message, CancellationToken cancellationToken)
        {
            var version = _addIn.Application?.Version;

            // Covers both a null Application and a blank version string. Either is reported as
            // UNEXPECTED_ERROR rather than sending an empty version.
            if (string.IsNullOrEmpty(version))
            {
                return Task.FromResult(BridgeResponse.Fail(message.Id, Action, "UNEXPECTED_ERROR", "Word version could not be read."));
            }

            // The success payload is an object with a single version property.
            return Task.FromResult(BridgeResponse.Ok(message.Id, Action, new { version }));
        }
    }
}
