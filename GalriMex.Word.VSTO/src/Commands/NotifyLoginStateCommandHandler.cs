/*
 * Takes the sign-in state pushed by a NOTIFY_LOGIN_STATE message and stores the session snapshot
 * and role set through AuthSessionSharedService. It then updates the add-in through SetLoginState
 * and echoes the resolved flags back.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using GalriMex.Office.Shared.Auth;
using GalriMex.Office.Shared.Contracts;
using GalriMex.Office.Shared.Models;

namespace GalriMex.Word.VSTO.Commands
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
            // Missing or null flags default to false. A value that cannot convert to bool throws
            // and reaches the router as UNEXPECTED_ERROR.
            var isLoggedIn = message?.Payload?["isLoggedIn"]?.Value<bool?>() ?? false;
            var hasManagerRole = message?.Payload?["hasProjectsManagerRole"]?.Value<bool?>() ?? false;

            var roles = new List<string>();
            var rolesToken = message?.Payload?["roles"] as Newtonsoft.Json.Linq.JArray;
            if (rolesToken != null)
            {
                // Null and empty role entries are dropped. A roles value that is not a JSON array
                // is ignored and leaves the list empty.
                roles.AddRange(rolesToken.Select(r => r?.ToString()).Where(s => !string.IsNullOrEmpty(s)));

                // Role names can raise the manager flag: hasProjectsManagerRole false plus a role
                // that IsProjectsManagerRoleName accepts gives true. An explicit true is never
                // turned off by the roles.
                if (!hasManagerRole)
                {
                    if (roles.Any(r => AuthSessionSharedService.IsProjectsManagerRoleName(r)))
                    {
                        hasManagerRole = true;
                    }
                }
            }

            var sessionSnapshotJson = message?.Payload?["sessionSnapshot"]?.Value<string>();

            // A non-empty snapshot is saved even when isLoggedIn is false. The stored snapshot is
            // cleared only when none is sent and the user is logged out, so a logged-in message
            // without a snapshot keeps the previous one.
            if (!string.IsNullOrEmpty(sessionSnapshotJson))
            {
                AuthSessionSharedService.SaveSessionSnapshot(sessionSnapshotJson);
            }
            else if (!isLoggedIn)
            {
                AuthSessionSharedService.ClearSessionSnapshot();
            }

            AuthSessionSharedService.SaveRoles(isLoggedIn, hasManagerRole, roles);

            _addIn.SetLoginState(isLoggedIn, true, hasManagerRole);

            return Task.FromResult(BridgeResponse.Ok(message?.Id, Action, new { success = true, isLoggedIn, hasProjectsManagerRole = hasManagerRole }));
        }
    }
}
