/*
 * Answers PING with alive = true under the request id, so the client can confirm the bridge and
 * its handler routing respond.
 */
using System.Threading;
using System.Threading.Tasks;
using GalriMex.Office.Shared.Contracts;
using GalriMex.Office.Shared.Models;

namespace GalriMex.Excel.VSTO.Commands
{
    public class PingCommandHandler : ICommandHandler
    {
        public string Action => "PING";

        public Task<BridgeResponse> HandleAsync(BridgeMessage message, CancellationToken cancellationToken)
        {
            var data = new { alive = true };
            return Task.FromResult(BridgeResponse.Ok(message.Id, Action, data));
        }
    }
}
