/*
 * Stops a workbook save before it runs and sends the user through the add-in's own save flow
 * instead. Nothing is blocked when enforcement is "Disabled", when the user has the
 * projects-manager role, or when the server is offline or unreachable. Otherwise Save As is always
 * cancelled, and so is any save of a workbook without a CyreZo identity. The follow-up work is
 * deferred to the next Windows Forms idle pass, after Excel's BeforeSave handling has returned. On
 * that pass it shows a choice dialog for Save As, or moves the task pane to a profiling or login
 * route.
 */
using System;
using System.Diagnostics;
using System.Windows.Forms;
using GalriMex.Excel.VSTO.Ribbon;
using GalriMex.Excel.VSTO.Integration;
using GalriMex.Office.Shared.UI;
using GalriMex.Office.Shared.Auth;

namespace GalriMex.Excel.VSTO.TaskPane
{
    using Excel = Microsoft.Office.Interop.Excel;

    public class SaveNudgeService
    {
        private readonly ThisAddIn _addIn;
        private readonly GalriMexTaskPaneHost _taskPaneHost;
        private readonly CustomPropertyService _customPropertyService;
        private readonly CyreZoDocumentPropertiesService _cyreZoPropertiesService;

        public SaveNudgeService(ThisAddIn addIn, GalriMexTaskPaneHost taskPaneHost, CustomPropertyService customPropertyService, CyreZoDocumentPropertiesService cyreZoPropertiesService)
        {
            _addIn = addIn;
            _taskPaneHost = taskPaneHost;
            _customPropertyService = customPropertyService;
            _cyreZoPropertiesService = cyreZoPropertiesService;
        }

        public void EvaluateBeforeSave(Excel.Workbook document, ref bool cancel, ref bool saveAsUi)
        {
            if (document == null) return;

            // With no configuration the mode falls back to "Strict", so only an explicit
            // "Disabled" (any letter case) skips the checks.
            var enforcement = _addIn?.Configuration?.ProfilingEnforcementMode ?? "Strict";
            if (string.Equals(enforcement, "Disabled", StringComparison.OrdinalIgnoreCase)) return;
            // The role is taken from the running add-in first, then from the stored session.
            if ((_addIn != null && _addIn.HasProjectsManagerRole) || AuthSessionSharedService.LoadHasProjectsManagerRole()) return;
            if (AuthSessionSharedService.IsOfflineOrServerUnreachable()) return;

            bool isProfiled = _cyreZoPropertiesService.HasCyreZoIdentity(document);
            bool isSaveAs = saveAsUi;
            // An ordinary save of a profiled workbook goes ahead untouched. Every other case
            // cancels the save and turns off Excel's own Save As dialog.
            if (isSaveAs || !isProfiled)
            {
                cancel = true;
                saveAsUi = false;
            }
            else
            {
                return;
            }

            // The name and login state are read now, so the deferred handler uses their values
            // from the moment of the save attempt.
            string docName = document.Name;
            bool isLoggedIn = (_addIn != null && _addIn.IsLoggedIn) || AuthSessionSharedService.LoadIsLoggedIn();

            // Setting the handler to null first lets the lambda refer to itself when it
            // unsubscribes.
            EventHandler onIdle = null;
            onIdle = (s, e) =>
            {
                // Unsubscribing before any other work means the handler runs only once, even if a
                // later step throws.
                Application.Idle -= onIdle;
                try
                {
                    // Dismiss the native Save As menu before showing the modal dialog
                    try { System.Windows.Forms.SendKeys.SendWait("{ESC}"); } catch { }
                    try { _addIn?.Application?.ActiveWindow?.Activate(); } catch { }

                    // isSaveAs holds saveAsUi as it was before it was set to false.
                    if (isSaveAs)
                    {
                        SaveAsChoice choice;
                        using (var choiceDialog = new SaveAsChoiceDialog(docName, isProfiled))
                        {
                            choiceDialog.ShowDialog();
                            choice = choiceDialog.Choice;
                        }

                        switch (choice)
                        {
                            case SaveAsChoice.UpdateToCyreZo:
                                // An unprofiled workbook starts a new profile and goes to
                                // save-pending; a profiled one goes to checkout. When logged out,
                                // the route opens login with postLogin naming that destination.
                                if (!isProfiled)
                                {
                                    if (isLoggedIn) _addIn?.Ribbon?.BeginNewDocumentProfile();
                                    _taskPaneHost.NavigateActivePaneToRoute(
                                        isLoggedIn ? "?route=save-pending" : "?route=login&postLogin=save-pending");
                                }
                                else
                                {
                                    _taskPaneHost.NavigateActivePaneToRoute(
                                        isLoggedIn ? "?route=checkout" : "?route=login&postLogin=checkout");
                                }
                                break;
                            case SaveAsChoice.SaveAsNewDocument:
                                _taskPaneHost.NavigateActivePaneToRoute(
                                    isLoggedIn ? "?route=save-copy" : "?route=login&postLogin=save-copy");
                                break;
                            case SaveAsChoice.SaveAsTemplate:
                                _taskPaneHost.NavigateActivePaneToRoute(
                                    isLoggedIn ? "?route=archive-template" : "?route=login&postLogin=archive-template");
                                break;
                            case SaveAsChoice.SaveAsPdf:
                                // PDF export runs directly, with no task pane navigation.
                                GalriMexRibbon.ExportDocumentAsPdf(document);
                                break;
                            // Cancel — save is already cancelled, nothing more to do
                        }
                    }
                    else
                    {
                        // A plain save of an unprofiled workbook begins a profile only for a
                        // logged-in user.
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
                }
                catch (Exception ex)
                {
                    // Failures are only traced, and the original save stays cancelled.
                    Trace.WriteLine("[GalriMex Excel] Failed to navigate task pane on idle: " + ex);
                }
            };

            // The handler runs once the message loop goes idle, after this method has returned.
            Application.Idle += onIdle;
        }
    }
}
