/*
 * Answers PING with the string "pong", letting the caller confirm the bridge is responding.
 */
using System.Threading;
using System.Threading.Tasks;
using GalriMex.Office.Shared.Contracts;
using GalriMex.Office.Shared.Models;

namespace GalriMex.Office.Shared.Commands
{
    public class PingCommandHandler : ICommandHandler
    {
        public string Action
        {
            get { return "PING"; }
        }

        public Task<BridgeResponse> HandleAsync(BridgeMessage message, CancellationToken cancellationToken)
        {
            return Task.FromResult(BridgeResponse.Ok(message?.Id, Action, "pong"));
        }
    }
}
