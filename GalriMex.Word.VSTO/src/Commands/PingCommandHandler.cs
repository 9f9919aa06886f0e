using System.Threading;
using System.Threading.Tasks;
using GalriMex.Office.Shared.Contracts;
using GalriMex.Office.Shared.Models;

namespace GalriMex.Word.VSTO.Commands
{
    public class PingCommandHandler : ICommandHandler
    {
        public string Action => "PING";

        public Task<BridgeResponse> HandleAsync(BridgeMessage message, CancellationToken cancellationToken)
        {
            // The message is non-null here because the router rejects null messages before
            // dispatch. The payload is ignored.
            return Task.FromResult(BridgeResponse.Ok(message.Id, Action, new { pong = true }));
        }
    }
}
