/*
 * Records whether the web side can reach the server, storing the inverse as an unreachable flag in
 * AuthSessionSharedService.
 */
using System.Threading;
using System.Threading.Tasks;
using GalriMex.Office.Shared.Auth;
using GalriMex.Office.Shared.Contracts;
using GalriMex.Office.Shared.Models;

namespace GalriMex.Office.Shared.Commands
{
    public class NotifyServerReachabilityCommandHandler : ICommandHandler
    {
        public string Action
        {
            get { return "NOTIFY_SERVER_REACHABILITY"; }
        }

        public Task<BridgeResponse> HandleAsync(BridgeMessage message, CancellationToken cancellationToken)
        {
            // A missing message or payload counts as reachable.
            var isReachable = message?.Payload?.Value<bool>("isReachable") ?? true;
            AuthSessionSharedService.SaveServerUnreachable(!isReachable);

            return Task.FromResult(BridgeResponse.Ok(message?.Id, Action, new
            {
                received = true,
                isReachable = isReachable
            }));
        }
    }
}
