using System;
using System.Diagnostics;
using System.Windows.Forms;
using GalriMex.PowerPoint.VSTO.Integration;
using Microsoft.Office.Interop.PowerPoint;
using GalriMex.Office.Shared.Auth;

namespace GalriMex.PowerPoint.VSTO.TaskPane
{
    /// <summary>
    /// Gatekeeper for saves: only documents without a CyreZo identity are cancelled and routed
    /// to the pending-save or login view.
    /// </summary>
    public class SaveNudgeService
    {
        private readonly ThisAddIn _addIn;
        private readonly GalriMexTaskPaneHost _taskPaneHost;
        private readonly CustomPropertyService _customPropertyService;
        private readonly CyreZoDocumentPropertiesService _cyreZoPropertiesService;

        public SaveNudgeService(
            ThisAddIn addIn,
            GalriMexTaskPaneHost taskPaneHost,
            CustomPropertyService customPropertyService,
            CyreZoDocumentPropertiesService cyreZoPropertiesService)
        {
            _addIn = addIn;
            _taskPaneHost = taskPaneHost;
            _customPropertyService = customPropertyService;
            _cyreZoPropertiesService = cyreZoPropertiesService;
        }

        public void EvaluateBeforeSave(Presentation document, ref bool cancel)
        {
            // A null presentation is let through without cancelling.
            if (document == null)
            {
                return;
            }

            // 1. Always allow when profiling enforcement is disabled by configuration.
            var enforcementMode = _addIn?.Configuration?.ProfilingEnforcementMode ?? "Strict";
            if (string.Equals(enforcementMode, "Disabled", StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            // 2. Bypass if user has Admin or Projects Manager role
            if ((_addIn != null && _addIn.HasProjectsManagerRole) || AuthSessionSharedService.LoadHasProjectsManagerRole())
            {
                return;
            }

            // 3. Bypass when offline or the server is unreachable
            if (AuthSessionSharedService.IsOfflineOrServerUnreachable())
            {
                return;
            }

            // 4. If the document already has a CyreZo identity, proceed like normal.
            if (_cyreZoPropertiesService.HasCyreZoIdentity(document))
            {
                return;
            }

            // No identity found -> cancel the native save.
            cancel = true;

            // Captured now, before deferral, so the route chosen on idle reflects login state at
            // save time; either the add-in or the shared session can report it.
            var isLoggedIn = (_addIn != null && _addIn.IsLoggedIn) || AuthSessionSharedService.LoadIsLoggedIn();

            EventHandler onIdle = null;
            // Deferred to the first idle tick so navigation runs after PowerPoint has finished
            // handling the cancelled save, not inside the BeforeSave callback. The handler
            // unsubscribes itself first, so it runs once per cancelled save.
            onIdle = (s, e) =>
            {
                System.Windows.Forms.Application.Idle -= onIdle;
                try
                {
                    // Each UI step is isolated so a failure in dismissing the save dialog or
                    // activating the window still lets the pane navigate.
                    try { SendKeys.SendWait("{ESC}"); } catch { }
                    try { _addIn?.Application?.ActiveWindow?.Activate(); } catch { }

                    if (isLoggedIn)
                    {
                        _addIn?.Ribbon?.BeginNewDocumentProfile();
                        _taskPaneHost.NavigateActivePaneToRoute("?route=save-pending");
                    }
                    else
                    {
                        _taskPaneHost.NavigateActivePaneToRoute("?route=login&postLogin=save-pending");
                    }
                }
                catch (Exception ex)
                {
                    Trace.WriteLine("[GalriMex PowerPoint] Failed to navigate task pane on idle: " + ex);
                }
            };
            System.Windows.Forms.Application.Idle += onIdle;
        }
    }
}
