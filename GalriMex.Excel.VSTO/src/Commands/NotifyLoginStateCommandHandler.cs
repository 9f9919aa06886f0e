/*
 * Takes the web client's login report, stores it through AuthSessionSharedService and pushes it
 * into the add-in. The session snapshot is saved, cleared or kept, and the roles are stored; only
 * then is the add-in told the login state is ready. The reply echoes the resolved flags.
 */
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using GalriMex.Office.Shared.Auth;
using GalriMex.Office.Shared.Contracts;
using GalriMex.Office.Shared.Models;

namespace GalriMex.Excel.VSTO.Commands
{
    public class NotifyLoginStateCommandHandler : ICommandHandler
    {
        private readonly ThisAddIn _addIn;

        public NotifyLoginStateCommandHandler(ThisAddIn addIn)
        {
            _addIn = addIn;
        }

        public string Action => "NOTIFY_LOGIN_STATE";

        public Task<BridgeResponse> HandleAsync(BridgeMessage message, CancellationToken cancellationToken)
        {
            // Value<bool?> gives null for a missing key, so comparing with true turns missing,
            // null and false alike into false.
            bool isLoggedIn = message?.Payload?.Value<bool?>("isLoggedIn") == true;
            bool hasProjectsManagerRole = message?.Payload?.Value<bool?>("hasProjectsManagerRole") == true;
            List<string> roles = new List<string>();
            if (message?.Payload?["roles"] is JArray rolesArray)
            {
                roles.AddRange(rolesArray.Select(r => r?.ToString()).Where(s => !string.IsNullOrEmpty(s)));
                // The role list can only raise the manager flag, never lower one the payload
                // already set; null and empty entries were dropped just above.
                if (!hasProjectsManagerRole && roles.Any(r => AuthSessionSharedService.IsProjectsManagerRoleName(r)))
                {
                    hasProjectsManagerRole = true;
                }
            }

            string sessionSnapshot = message?.Payload?.Value<string>("sessionSnapshot");
            // A logged-in report without a snapshot keeps the stored one; only a logged-out report
            // with no snapshot clears it.
            if (!string.IsNullOrEmpty(sessionSnapshot))
            {
                AuthSessionSharedService.SaveSessionSnapshot(sessionSnapshot);
            }
            else if (!isLoggedIn)
            {
                AuthSessionSharedService.ClearSessionSnapshot();
            }
            AuthSessionSharedService.SaveRoles(isLoggedIn, hasProjectsManagerRole, roles);

            _addIn.SetLoginState(isLoggedIn, loginStateReady: true, hasProjectsManagerRole: hasProjectsManagerRole);

            var data = new { acknowledged = true, isLoggedIn, hasProjectsManagerRole };
            return Task.FromResult(BridgeResponse.Ok(message?.Id, Action, data));
        }
    }
}
