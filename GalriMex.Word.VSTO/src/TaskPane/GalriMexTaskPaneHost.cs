/*
 * Hosts the add-in's web UI in Word on three kinds of surface. Each Word window gets one docked
 * WebView2 task pane, looked up by window handle. There is a single maximized wide window, which
 * is coordinated with other Office processes through CrossProcessSingleWindow. When no shared
 * WebView2 profile is configured, a hidden session-probe browser is started as soon as the host is
 * constructed. The public entry points look at the route key and the login state to decide whether
 * a route opens wide or docked, and they record it in _lastRoute so a later toggle can reopen it.
 * Events are pushed to pages through PostEvent, and lifecycle scripts run inside the active
 * window's pane after the stored session has been imported. Closing a document and Dispose tear
 * down panes, the handle cache and the wide window, while WideDocumentWindow receives routes from
 * other processes through WM_COPYDATA.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows.Forms;
using GalriMex.Office.Shared.Contracts;
using GalriMex.Office.Shared.Configuration;
using GalriMex.Office.Shared.Services;
using GalriMex.Office.Shared.UI;
using System.Diagnostics;
using System.Drawing;
using System.Runtime.InteropServices;
using GalriMex.Office.Shared.Auth;
using GalriMex.Office.Shared.Utilities;
using GalriMex.Word.VSTO.Commands;

namespace GalriMex.Word.VSTO.TaskPane
{
    using Office = Microsoft.Office.Tools;
    using Word = Microsoft.Office.Interop.Word;

    /// <summary>
    /// The constructor passes this instance to CommandRouter.CreateDefault, so the router it
    /// creates holds a reference back to this host.
    /// </summary>
    public class GalriMexTaskPaneHost : IDisposable, ITaskPaneHost
    {
        /// <summary>
        /// Applied only when GetOrCreatePane builds a new pane; a pane that already exists keeps
        /// whatever width it currently has.
        /// </summary>
        private const int NarrowPaneWidth = 475;

        private readonly ThisAddIn _addIn;
        private readonly AddInConfiguration _configuration;
        private readonly CommandRouter _commandRouter;
        /// <summary>
        /// Maps a Word window's Hwnd to its docked pane. A window whose handle reads as 0 is never
        /// stored here and is found by scanning CustomTaskPanes instead. Entries are removed in
        /// HandleDocumentClosing and the whole cache is cleared in Dispose.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<int, Office.CustomTaskPane> _panesByHwnd
            = new System.Collections.Generic.Dictionary<int, Office.CustomTaskPane>();
        /// <summary>
        /// Set only when UseSharedWebView2Profile is on. It is then handed to every pane and wide
        /// control created here. Its null-ness also decides whether SetWideMode copies localStorage
        /// into a new wide control.
        /// </summary>
        private readonly WordWebView2EnvironmentProvider _sharedEnvironmentProvider;

        /// <summary>
        /// Created on the first wide request and reused while it stays open. It is reset to null,
        /// together with _wideControl, when the window closes or is torn down.
        /// </summary>
        private WideDocumentWindow _wideWindow;
        private WebView2HostControl _wideControl;
        /// <summary>
        /// Used only when the shared profile is off. StartSessionProbe fills these fields and
        /// Dispose releases them.
        /// </summary>
        private Form _sessionProbeWindow;
        private WebView2HostControl _sessionProbeControl;
        /// <summary>
        /// Guards StartSessionProbe so that at most one probe window is ever created.
        /// </summary>
        private bool _sessionProbeStarted;

        // Last route successfully navigated — used by ShowForActiveWindow when the user
        // clicks the toggle button while in wide mode (the pane is not visible then).
        private string _lastRoute = "archive";

        // Routes that open the wide/maximized window.
        private static readonly System.Collections.Generic.HashSet<string> WideRouteKeys =
            new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase)
            {
                "open",
                "local-documents",
                "templates",
                "templates-gallery",
                "attach-galrimex",
                "request-client-docs",
                "bulk-creation",
                "answer-pane-wide"
            };

        public GalriMexTaskPaneHost(ThisAddIn addIn, AddInConfiguration configuration)
        {
            _addIn = addIn;
            _configuration = configuration;
            // The router is created before either branch below, because the probe control and
            // every later pane take it as a constructor argument.
            _commandRouter = CommandRouter.CreateDefault(addIn, this);

            // With a shared profile, environment creation starts immediately so the first pane
            // finds it finished or already in progress. The probe is skipped in that case.
            if (_configuration.UseSharedWebView2Profile)
            {
                _sharedEnvironmentProvider = new WordWebView2EnvironmentProvider();
                Trace.WriteLine(string.Format(
                    "[GalriMex] UseSharedWebView2Profile=true for Word. Using persisted native login state and shared UDF: {0}",
                    _sharedEnvironmentProvider.UserDataFolder));
                // Not awaited. If creation fails, the failure is only logged, and the provider
                // replaces a faulted task on the next GetEnvironmentAsync, so a later control
                // triggers a retry.
                FireAndForgetWarmUp(_sharedEnvironmentProvider.GetEnvironmentAsync());
            }
            else
            {
                StartSessionProbe();
            }
        }

        /// <summary>
        /// True only while the wide window exists and is visible. A hidden but still live window
        /// counts as docked mode, which is how SetWideMode detects a mode change.
        /// </summary>
        private bool IsCurrentlyWide
        {
            get { return _wideWindow != null && _wideWindow.Visible; }
        }

        /// <summary>
        /// async void lets the constructor start the warm-up without awaiting it. Catching every
        /// exception here keeps an environment failure from escaping to the UI thread.
        /// </summary>
        private static async void FireAndForgetWarmUp(Task warmUpTask)
        {
            try
            {
                await warmUpTask;
            }
            catch (Exception exception)
            {
                System.Diagnostics.Trace.WriteLine("[GalriMex] WebView2 environment warm-up failed: " + exception);
            }
        }

        /// <summary>
        /// Spins up a hidden WebView2 (off-screen, fully transparent) as soon as the add-in loads —
        /// before the user clicks anything — and keeps it loading the session-probe route for a while.
        /// </summary>
        private async void StartSessionProbe()
        {
            if (_sessionProbeStarted) return;
            // The flag is set before the first await, so a second call made while the probe is
            // still loading returns at once.
            _sessionProbeStarted = true;

            try
            {
                // Given no environment provider, which matches the only case in which this method
                // runs: the shared profile is off.
                _sessionProbeControl = new WebView2HostControl(
                    _configuration,
                    _commandRouter,
                    ResolveRouteUrl("session-probe"),
                    "WordVstoWebView2",
                    null);

                // A 1x1, fully transparent, borderless form with no taskbar entry, placed manually
                // at a far negative position. Showing it creates the browser without the user
                // seeing anything.
                _sessionProbeWindow = new Form
                {
                    FormBorderStyle = FormBorderStyle.None,
                    ShowInTaskbar = false,
                    StartPosition = FormStartPosition.Manual,
                    Location = new Point(-32000, -32000),
                    Size = new Size(1, 1),
                    Opacity = 0
                };

                _sessionProbeWindow.Controls.Add(_sessionProbeControl);
                _sessionProbeControl.Dock = DockStyle.Fill;
                _sessionProbeWindow.Show();

                // Wait for the WebView2 host to initialize, then keep it alive
                // long enough for the page to finish booting.
                var readyWatcher = _sessionProbeControl.Ready;
                // The ready wait is bounded at 8000 ms.
                var timeoutWatcher = Task.Delay(8000);
                // If Ready has not finished within 8000 ms, WhenAny returns the delay task and
                // ready is false. If Ready finished first, its boolean is awaited as well, so a
                // Ready that completed with false also counts as not ready.
                bool ready = (await Task.WhenAny(readyWatcher, timeoutWatcher)) == readyWatcher
                    && await readyWatcher;
                if (ready)
                {
                    // The method ends after this pause without closing anything. The probe window
                    // and control stay alive until Dispose.
                    await Task.Delay(3000);
                }
            }
            catch (Exception ex)
            {
                // Any failure, including one from the control constructor, is only logged.
                // _sessionProbeStarted stays true, so the probe is not retried.
                System.Diagnostics.Trace.WriteLine("[GalriMex] StartSessionProbe failed: " + ex);
            }
        }

        public void CloseActivePane()
        {
            // Closing only hides the pane; no pane or control is disposed here.
            HideActivePane();
        }

        public void SetTaskPaneWidth(bool isWide, string route = null)
        {
            // Returns before the mode switch finishes. Errors from SetWideMode are logged, not
            // returned to the caller.
            FireAndForgetSetWideMode(isWide, route);
        }

        // Called when the user clicks the Toggle button. Re-opens the stored last route (_lastRoute);
        // a wide route that cannot be shown docked falls back to the archive page.
        public void ShowForActiveWindow()
        {
            // A stored wide route reopens wide only if CanOpenWideRoute passes at this moment,
            // that is, while logged in or for local-documents.
            if (CanOpenWideRoute(ExtractRouteKey(_lastRoute)))
            {
                FireAndForgetSetWideMode(true, _lastRoute);
                return;
            }

            // May create a blank document when Word has no active window. Returns null only if
            // Word still reports no active window afterwards.
            Word.Window window = ActiveWindowOrCreateDocument();
            if (window == null) return;

            // For example, a stored "templates" while logged out fails the check above and opens
            // "archive" docked instead. A key that is not in WideRouteKeys is reopened as it is.
            string targetRoute = WideRouteKeys.Contains(ExtractRouteKey(_lastRoute)) ? "archive" : _lastRoute;
            string initialUrl = ResolveRouteUrl(targetRoute);
            // GetOrCreatePane uses initialUrl only when it builds a new pane, so a new pane starts
            // at this URL and is then navigated to the same URL again below.
            Office.CustomTaskPane pane = GetOrCreatePane(window, initialUrl);
            pane.Visible = true;

            // Navigate existing pane back to stored route in case page routed internally
            (pane.Control as WebView2HostControl)?.Navigate(initialUrl);
        }

        public void ReloadActivePane()
        {
            // Does nothing when there is no active window or that window has no pane. It never
            // creates a pane.
            WithActivePane(control => control.Reload());
        }

        public void NavigateActivePaneToRoute(string route)
        {
            string routeKey = ExtractRouteKey(route);

            // A wide-capable route is handed to SetWideMode, which records _lastRoute itself. The
            // check below is therefore never reached for such a route.
            if (CanOpenWideRoute(routeKey))
            {
                FireAndForgetSetWideMode(true, route);
                return;
            }

            // Do NOT persist login-only routes. /login is a transient sign-in entry point;
            // storing it as _lastRoute makes ShowForActiveWindow reopen the login page when
            // the user later chooses Toggle Document Panel.
            if (!string.IsNullOrEmpty(route) && !IsLoginOnlyRoute(routeKey))
            {
                // Only the extracted key is stored, while the URL below is resolved from the full
                // route argument.
                _lastRoute = routeKey;
            }

            Word.Window window = ActiveWindowOrCreateDocument();
            if (window == null) return;

            // Hide (not close) the wide window so it stays available for the next wide route.
            HideWideWindowAcrossProcesses();

            // Navigate to the new route
            string url = ResolveRouteUrl(route);
            // Works like ShowForActiveWindow: a new pane starts at url, and an existing pane is
            // redirected by the Navigate call that follows.
            Office.CustomTaskPane pane = GetOrCreatePane(window, url);
            pane.Visible = true;
            (pane.Control as WebView2HostControl)?.Navigate(url);
        }

        public void HideActivePane()
        {
            // The direct Hide covers this instance's own window. HideWideWindowAcrossProcesses
            // additionally reaches another process's window when this instance has none.
            _wideWindow?.Hide();
            HideWideWindowAcrossProcesses();

            Word.Window window = TryGetActiveWindow();
            Office.CustomTaskPane pane;
            // If the active window has a pane, only that pane is hidden. Otherwise, including when
            // there is no active window, every visible pane in the add-in is hidden.
            if (window != null && TryGetPaneForWindow(window, out pane))
            {
                pane.Visible = false;
                return;
            }

            foreach (Office.CustomTaskPane ctp in _addIn.CustomTaskPanes)
            {
                // An exception from a pane that is being torn down is swallowed, so one bad pane
                // does not stop the loop.
                try { if (ctp.Visible) ctp.Visible = false; }
                catch { /* mid-teardown */ }
            }
        }

        public async Task SetWideMode(bool wide, string route)
        {
            string routeKey = ExtractRouteKey(route);

            // Login-not-required routes (Documents) are the exception: they MAY open maximized
            // even while logged-out.
            if (wide && !_addIn.IsLoggedIn && !IsLocalDocumentsRoute(routeKey))
            {
                // A logged-out request for any other route is downgraded to docked mode rather
                // than refused.
                wide = false;
            }

            // For example, with _lastRoute "archive", route "templates", logged in and the wide
            // window hidden, both routeChanged and modeChanged are true. A null or empty route
            // never counts as a change and leaves _lastRoute untouched.
            bool routeChanged = !string.IsNullOrEmpty(route) && routeKey != _lastRoute;
            bool modeChanged = wide != IsCurrentlyWide;
            // _lastRoute is updated before anything is shown, because every URL below is resolved
            // from it.
            if (!string.IsNullOrEmpty(route)) _lastRoute = routeKey;

            // When nothing changed, wide mode re-maximizes and raises the existing window, for
            // example after it was minimized. Docked mode does nothing, even if the pane is
            // hidden.
            if (!modeChanged && !routeChanged)
            {
                if (wide) _wideWindow?.ShowMaximized();
                return;
            }

            if (wide)
            {
                // Record the caller's state before the single-window gate below runs.
                CrossProcessSingleWindow.LogCallerState("Word", wide, routeKey, _wideWindow == null, _addIn.IsLoggedIn);

                // Cross-application single-window gate. Only tried when this instance has no
                // window of its own.
                if (_wideWindow == null && CrossProcessSingleWindow.TryActivateExisting(WideDocumentWindow.WindowTitle, routeKey))
                {
                    // When the cross-process call reports success, this instance stops here and
                    // creates no wide window of its own.
                    return;
                }

                // Grab the docked pane for this window to host THIS instance's new wide window.
                Word.Window activeWindow = TryGetActiveWindow();

                // The docked pane is remembered, not only hidden, because its control is the
                // possible source of the localStorage copy below.
                Office.CustomTaskPane dockedPane = null;
                Office.CustomTaskPane candidate;
                if (activeWindow != null && TryGetPaneForWindow(activeWindow, out candidate))
                {
                    dockedPane = candidate;
                    dockedPane.Visible = false;
                }

                // Panes of every window are hidden as well, so no docked pane stays open next to
                // the wide window.
                foreach (Office.CustomTaskPane ctp in _addIn.CustomTaskPanes)
                {
                    try { if (ctp.Visible) ctp.Visible = false; }
                    catch { /* mid-teardown */ }
                }

                // The window object is reused across wide sessions. Its two handlers are attached
                // once here and detached when the window closes or is torn down.
                if (_wideWindow == null)
                {
                    _wideWindow = new WideDocumentWindow();
                    _wideWindow.RouteActivationRequested += HandleCrossProcessRouteActivation;
                    _wideWindow.FormClosed += HandleWideWindowClosed;
                }

                if (_wideControl == null)
                {
                    // The first wide showing builds the control directly at _lastRoute's URL, so
                    // this path needs no separate Navigate.
                    _wideControl = new WebView2HostControl(
                        _configuration,
                        _commandRouter,
                        ResolveRouteUrl(_lastRoute),
                        "WordVstoWebView2Wide",
                        _sharedEnvironmentProvider);

                    _wideWindow.SetHostedControl(_wideControl);
                    ShowWideWindow();

                    // Ready yields false if the browser failed to initialize. The localStorage
                    // copy is then skipped and the window stays shown.
                    bool wideReady = await _wideControl.Ready;

                    // Login transfer: if the docked pane has an active session (e.g. user just
                    // logged in from the narrow pane), export its localStorage and import it
                    // into the wide-mode WebView2 so the user stays logged in without re-authenticating.
                    if (_sharedEnvironmentProvider == null && wideReady && dockedPane != null)
                    {
                        // The copy runs only without a shared profile, because with one both
                        // controls are given the same environment provider. A pane whose control
                        // is not a WebView2HostControl is skipped.
                        WebView2HostControl dockedControl = dockedPane.Control as WebView2HostControl;
                        if (dockedControl != null)
                        {
                            // A docked browser that never became ready is skipped, and the wide
                            // page keeps its own storage.
                            bool dockedReady = await dockedControl.Ready;
                            if (dockedReady)
                            {
                                // Export and import are awaited one after the other. An exception
                                // from either leaves SetWideMode and, on the fire-and-forget path,
                                // is only logged.
                                string snapshot = await dockedControl.ExportLocalStorageAsync();
                                await _wideControl.ImportLocalStorageAsync(snapshot);
                                // Reload the wide control so the page reads the injected session on startup
                                _wideControl.Reload();
                            }
                        }
                    }
                }
                else
                {
                    // This reuse path runs both when re-entering wide mode and when only the route
                    // changed while the window was already visible.
                    ShowWideWindow();
                    _wideControl.Navigate(ResolveRouteUrl(_lastRoute));
                    _wideWindow.BringToFront();
                    _wideWindow.Activate();
                }
            }
            else
            {
                _wideWindow?.Hide();
                HideWideWindowAcrossProcesses();

                // Docked mode needs a window, so a blank document is created if none is active.
                Word.Window window = ActiveWindowOrCreateDocument();
                if (window == null) return;

                // A new pane is created straight at _lastRoute and needs no second navigation. An
                // existing pane ignores the initial URL, so it is navigated separately.
                bool needsNavigate = !HasPaneForWindow(window);
                Office.CustomTaskPane pane = GetOrCreatePane(window, needsNavigate ? ResolveRouteUrl(_lastRoute) : null);
                pane.Visible = true;
                if (!needsNavigate)
                {
                    (pane.Control as WebView2HostControl)?.Navigate(ResolveRouteUrl(_lastRoute));
                }
            }
        }

        private void ShowWideWindow()
        {
            // Every show goes through ShowMaximized, so each path gets its first-show and
            // restore-from-minimized handling.
            _wideWindow.ShowMaximized();
        }

        /// <summary>
        /// Another Office process rerouted its wide window here. Navigate this instance's wide
        /// window to the routed destination and bring it to the foreground.
        /// </summary>
        private void HandleCrossProcessRouteActivation(string route)
        {
            // A hide command only hides the window; it must not surface it.
            if (CrossProcessSingleWindow.IsHideWideWindowCommand(route))
            {
                // If this instance has no wide window, the hide command is simply ignored.
                _wideWindow?.Hide();
                return;
            }

            string routeKey = ExtractRouteKey(route);
            // Only a changed key navigates, so repeated activations for the same route do not
            // reload the page. The window is shown either way.
            if (routeKey != _lastRoute)
            {
                _lastRoute = routeKey;
                _wideControl?.Navigate(ResolveRouteUrl(routeKey));
            }

            ShowWideWindow();
        }

        private void HandleWideWindowClosed(object sender, FormClosedEventArgs e)
        {
            WideDocumentWindow closedWindow = sender as WideDocumentWindow;
            // A close from any window other than the current one is ignored, so an old window
            // cannot null out a newer one.
            if (closedWindow == null || !ReferenceEquals(_wideWindow, closedWindow))
            {
                return;
            }

            closedWindow.RouteActivationRequested -= HandleCrossProcessRouteActivation;
            closedWindow.FormClosed -= HandleWideWindowClosed;
            WebView2HostControl hostedControl = _wideControl;
            // The fields are cleared before the control is disposed, so the next wide request
            // builds a fresh window and control.
            _wideWindow = null;
            _wideControl = null;

            try
            {
                hostedControl?.Dispose();
            }
            catch (Exception exception)
            {
                System.Diagnostics.Trace.WriteLine("[GalriMex] Failed to dispose the closed wide-window control: " + exception);
            }
        }

        private void CloseWideWindow()
        {
            WideDocumentWindow window = _wideWindow;
            WebView2HostControl control = _wideControl;
            // The fields are cleared and the handlers detached before Close, so
            // HandleWideWindowClosed does not also run and dispose the same control a second time.
            _wideWindow = null;
            _wideControl = null;

            if (window != null)
            {
                window.RouteActivationRequested -= HandleCrossProcessRouteActivation;
                window.FormClosed -= HandleWideWindowClosed;
                // Removing the control first keeps the form's own disposal from disposing it; the
                // control is disposed explicitly at the end instead.
                try { window.ClearHostedControl(); } catch { /* mid-teardown */ }
                try { window.Close(); } catch { /* may dispose below */ }
                try { window.Dispose(); } catch { }
            }
            try { control?.Dispose(); } catch { /* mid-teardown */ }
        }

        /// <summary>
        /// Hides the single wide window, even if it belongs to another Office process.
        /// A window belonging to THIS instance is hidden through _wideWindow directly.
        /// </summary>
        private void HideWideWindowAcrossProcesses()
        {
            // When this instance has its own window, no cross-process search is made.
            if (_wideWindow != null)
            {
                _wideWindow.Hide();
                return;
            }

            // Without a window of its own, hiding is delegated by window title to whichever
            // process owns one.
            CrossProcessSingleWindow.TryHideExisting(WideDocumentWindow.WindowTitle);
        }

        /// <summary>Awaited SetWideMode for fire-and-forget callers that need to silently
        /// swallow exceptions. Routing code should call SetWideMode directly.</summary>
        private async void FireAndForgetSetWideMode(bool wide, string route)
        {
            // Callers return as soon as SetWideMode first yields. Any later exception is logged
            // and goes no further.
            try { await SetWideMode(wide, route); }
            catch (Exception ex) { System.Diagnostics.Trace.WriteLine("[GalriMex] SetWideMode failed: " + ex); }
        }

        public void NotifyEvent(Word.Window window, string eventName, object data = null)
        {
            Office.CustomTaskPane pane;
            // Reaches only the pane of the given window, never the wide window. The event is
            // dropped when that window has no pane.
            if (window == null || !TryGetPaneForWindow(window, out pane)) return;

            (pane.Control as WebView2HostControl)?.PostEvent(eventName, data);
        }

        public void BroadcastEvent(string eventName, object data = null)
        {
            // Post to narrow panes, one per document
            foreach (Office.CustomTaskPane ctp in _addIn.CustomTaskPanes)
            {
                // Iterates every pane in CustomTaskPanes, not only the cached ones, so hidden
                // panes receive the event too.
                try { (ctp.Control as WebView2HostControl)?.PostEvent(eventName, data); }
                catch { /* Pane may be mid-navigation during broadcast */ }
            }
            // Post to the wide window if open
            _wideControl?.PostEvent(eventName, data);
        }

        public void RequestLogout()
        {
            _addIn.SetLoginState(false, true, false);
            // The event reaches every pane and the wide control while they still exist, before
            // they are hidden below.
            BroadcastEvent("LOGOUT_REQUESTED", null);

            // Close the native doc surfaces here so every page reaches the same empty-pane login state.
            try { _wideWindow?.Hide(); } catch { }
            HideWideWindowAcrossProcesses();
            foreach (Office.CustomTaskPane ctp in _addIn.CustomTaskPanes)
            {
                // Unlike HideActivePane, every pane is set hidden without first checking Visible.
                // A failure on one pane is ignored.
                try { ctp.Visible = false; } catch { }
            }
            ToastNotification.Show("Signed out successfully.", "CyreZo", 2500);
        }

        public void HandleDocumentClosing(Word.Window window, bool isLastDocument)
        {
            // Document is about to close, so release the native pane immediately.
            if (window != null)
            {
                // The pane is hidden, its control disposed and the pane removed from
                // CustomTaskPanes. The handle entry is dropped after the lookup, which would
                // otherwise write it back.
                int closingWindowHandle = GetWindowHandle(window);

                Office.CustomTaskPane pane;
                if (TryGetPaneForWindow(window, out pane))
                {
                    try
                    {
                        // Hide, dispose the control, then remove the pane. A failure at any step
                        // is logged and leaves the later steps undone.
                        pane.Visible = false;
                        (pane.Control as IDisposable)?.Dispose();
                        _addIn.CustomTaskPanes.Remove(pane);
                    }
                    catch (Exception exception)
                    {
                        System.Diagnostics.Trace.WriteLine("[GalriMex] Failed to close the task pane for a closing document: " + exception);
                    }
                }
                // A handle that read as 0 was never cached, so there is nothing to remove for it.
                if (closingWindowHandle != 0) _panesByHwnd.Remove(closingWindowHandle);
            }

            // If this was the last document, also close the wide window
            if (isLastDocument)
                CloseWideWindow();
        }

        private string ResolveRouteUrl(string route)
        {
            // The theme is read on every call, so each URL carries the value current at the moment
            // it is resolved.
            string url = RouteResolver.ResolveRouteUrl(
                _configuration.WebAppUrl,
                route,
                NativeThemeUtility.IsDarkThemeActive() ? "dark" : "light");

            // Either login flag adds the marker. For example, a URL whose query is theme=dark ends
            // with query theme=dark&nativeSessionActive=1, and a URL without a query gets only
            // nativeSessionActive=1.
            if ((_addIn.HasLiveExplicitLogin || _addIn.IsLoggedIn) && !string.IsNullOrEmpty(url))
            {
                var builder = new UriBuilder(url);
                // The leading '?' is trimmed because UriBuilder.Query returns it and the setter
                // adds one, which would otherwise produce "??".
                string query = builder.Query.TrimStart('?');
                builder.Query = string.IsNullOrEmpty(query) ? "nativeSessionActive=1" : query + "&nativeSessionActive=1";
                url = builder.Uri.ToString();
            }

            return url;
        }

        public Task<DocumentArchiveLifecycleState> GetDocumentArchiveLifecycleStateAsync(string recordId)
        {
            return ExecuteLifecycleScriptAsync(
                recordId,
                "get",
                DocumentArchiveLifecycleBrowserClient.BuildGetStateScript(recordId),
                false);
        }

        public Task<DocumentArchiveLifecycleState> MarkDocumentArchiveLifecycleCompletedAsync(string recordId)
        {
            // Passing true makes the raw result go through ParseCompletedResponse instead of
            // ParseResponse.
            return ExecuteLifecycleScriptAsync(
                recordId,
                "complete",
                DocumentArchiveLifecycleBrowserClient.BuildMarkCompletedScript(recordId),
                true);
        }

        private async Task<DocumentArchiveLifecycleState> ExecuteLifecycleScriptAsync(
            string recordId,
            string operation,
            string script,
            bool requireCompleted)
        {
            // Any exception from preparing the control propagates to the caller unchanged, before
            // the script runs.
            WebView2HostControl control = await GetLifecycleControlAsync();
            string rawResult = await control.ExecuteScriptAsync(script);
            // The raw script result is logged before parsing, so the log still holds it when
            // parsing fails.
            DocumentArchiveLifecycleBrowserClient.LogResponse("Word", recordId, operation, rawResult);
            return requireCompleted
                ? DocumentArchiveLifecycleBrowserClient.ParseCompletedResponse(rawResult)
                : DocumentArchiveLifecycleBrowserClient.ParseResponse(rawResult);
        }

        private async Task<WebView2HostControl> GetLifecycleControlAsync()
        {
            // Uses only the active window; unlike the navigation methods, it never creates a
            // document.
            Word.Window window = TryGetActiveWindow();
            if (window == null)
            {
                throw new InvalidOperationException("No active Word document is available.");
            }

            // A missing pane is created at the session-probe route but not made visible. An
            // existing pane is not navigated, so the script runs against whatever page it
            // currently shows.
            bool needsNavigate = !HasPaneForWindow(window);
            Office.CustomTaskPane pane = GetOrCreatePane(window, needsNavigate ? ResolveRouteUrl("session-probe") : null);
            var control = pane.Control as WebView2HostControl;
            if (control == null)
            {
                throw new InvalidOperationException("The CyreZo browser is unavailable.");
            }

            // If Ready has not completed within 10000 ms, WhenAny returns the delay task. If it
            // completed with false, the second await yields false. Both cases throw below.
            bool ready = (await Task.WhenAny(control.Ready, Task.Delay(10000))) == control.Ready;
            if (ready)
            {
                ready = await control.Ready;
            }
            if (!ready)
            {
                throw new InvalidOperationException("The CyreZo browser could not be initialized.");
            }

            // Page readiness gets up to 15000 ms after browser initialization, so a failing call
            // can take about 25 seconds before it throws.
            bool pageReady = (await Task.WhenAny(control.PageReady, Task.Delay(15000))) == control.PageReady;
            if (pageReady)
            {
                pageReady = await control.PageReady;
            }
            if (!pageReady)
            {
                throw new InvalidOperationException("The CyreZo browser could not connect to the application.");
            }

            // The session comes from the shared stored snapshot, not from the page's own storage.
            // An empty or whitespace snapshot fails before any script runs.
            string session = AuthSessionSharedService.LoadSessionSnapshot();
            if (string.IsNullOrWhiteSpace(session))
            {
                throw new InvalidOperationException("Your CyreZo session has expired. Please sign in and try again.");
            }

            // The snapshot is imported on every call, just before the caller runs its script.
            await control.ImportLocalStorageAsync(session);
            return control;
        }

        private static string ExtractRouteKey(string route)
        {
            return RouteResolver.ExtractRouteKey(route);
        }

        // Documents does not require login.
        private static bool IsLocalDocumentsRoute(string routeKey)
        {
            return string.Equals(routeKey, "local-documents", StringComparison.OrdinalIgnoreCase);
        }

        // A bare /login navigation is treated as transient UI, not durable app state.
        private static bool IsLoginOnlyRoute(string routeKey)
        {
            return string.Equals(routeKey, "login", StringComparison.OrdinalIgnoreCase);
        }

        private bool CanOpenWideRoute(string routeKey)
        {
            // For example, "templates" while logged out is false, "local-documents" while logged
            // out is true, and "archive" is always false because it is not in WideRouteKeys.
            return WideRouteKeys.Contains(routeKey) && (_addIn.IsLoggedIn || IsLocalDocumentsRoute(routeKey));
        }

        private void WithActivePane(Action<WebView2HostControl> action)
        {
            Word.Window window = TryGetActiveWindow();
            Office.CustomTaskPane pane;
            // Silently skipped when there is no active window or no pane for it.
            if (window == null || !TryGetPaneForWindow(window, out pane)) return;

            var control = pane.Control as WebView2HostControl;
            if (control != null) action(control);
        }

        private Office.CustomTaskPane GetOrCreatePane(Word.Window window, string initialUrl = null)
        {
            Office.CustomTaskPane existing;
            if (TryGetPaneForWindow(window, out existing))
            {
                return existing;
            }

            // Reached only when no pane is found for the window. If initialUrl is null, the
            // control is built with no initial URL.
            var hostControl = new WebView2HostControl(
                _configuration,
                _commandRouter,
                initialUrl,
                "WordVstoWebView2",
                _sharedEnvironmentProvider);

            const string title = "CyreZo";
            // The pane is bound to the given Word window and docked on the right at the fixed
            // narrow width.
            Office.CustomTaskPane pane = _addIn.CustomTaskPanes.Add(hostControl, title, window);
            pane.Width = NarrowPaneWidth;
            pane.DockPosition = Microsoft.Office.Core.MsoCTPDockPosition.msoCTPDockPositionRight;

            // Fires on every hide, whether the user closed the pane or this host hid it. Ribbon
            // may be null, in which case nothing is called. Because panes are created only here,
            // each pane gets this handler once.
            pane.VisibleChanged += (sender, e) =>
            {
                if (!pane.Visible)
                {
                    _addIn.Ribbon?.CompleteNewDocumentProfile();
                }
            };

            // A pane for a window whose handle reads as 0 is not cached. It is found later by the
            // reference check in TryGetPaneForWindow.
            int windowHandle = GetWindowHandle(window);
            if (windowHandle != 0)
            {
                _panesByHwnd[windowHandle] = pane;
            }

            return pane;
        }

        private bool TryGetPaneForWindow(Word.Window window, out Office.CustomTaskPane pane)
        {
            pane = null;
            if (window == null)
            {
                return false;
            }

            int windowHandle = GetWindowHandle(window);
            // The cache is tried first. A scan is made only on a miss or a zero handle.
            if (windowHandle != 0 && _panesByHwnd.TryGetValue(windowHandle, out pane))
            {
                return true;
            }

            foreach (Office.CustomTaskPane ctp in _addIn.CustomTaskPanes)
            {
                try
                {
                    Word.Window ownerWindow = ctp.Window as Word.Window;
                    if (ownerWindow == null)
                    {
                        continue;
                    }

                    int ownerHandle = GetWindowHandle(ownerWindow);
                    // With a nonzero window handle, only an equal nonzero owner handle matches.
                    // With a zero handle, only the same Window object matches. A match found by
                    // handle is written back to the cache.
                    if ((ownerHandle != 0 && ownerHandle == windowHandle) || (windowHandle == 0 && ReferenceEquals(ctp.Window, window)))
                    {
                        pane = ctp;
                        if (windowHandle != 0)
                        {
                            _panesByHwnd[windowHandle] = ctp;
                        }
                        return true;
                    }
                }
                catch
                {
                }
            }

            return false;
        }

        private bool HasPaneForWindow(Word.Window window)
        {
            Office.CustomTaskPane ignored;
            return TryGetPaneForWindow(window, out ignored);
        }

        private static int GetWindowHandle(Word.Window window)
        {
            // 0 stands for both a null window and any failure to read Hwnd; every caller treats 0
            // as "no handle".
            if (window == null)
            {
                return 0;
            }

            try
            {
                return window.Hwnd;
            }
            catch
            {
                return 0;
            }
        }

        private Word.Window TryGetActiveWindow()
        {
            try
            {
                // Read fresh on each call and never cached, because the active window changes as
                // the user switches documents.
                return _addIn.Application.ActiveWindow;
            }
            catch (COMException)
            {
                // Word can throw when there is no active window (no open documents).
                return null;
            }
        }

        private Word.Window ActiveWindowOrCreateDocument()
        {
            Word.Window window = TryGetActiveWindow();
            if (window != null)
            {
                return window;
            }

            Word.Documents documents = _addIn.Application.Documents;
            object missing = Type.Missing;
            // Passing Type.Missing for all four arguments uses Word's defaults for a new document.
            // The active window is then read again.
            documents.Add(ref missing, ref missing, ref missing, ref missing);
            return TryGetActiveWindow();
        }

        public void Dispose()
        {
            // The probe is released first. Pane controls are disposed but the panes themselves are
            // not removed. The cache is cleared, and the wide window is closed last.
            _sessionProbeControl?.Dispose();
            _sessionProbeControl = null;
            _sessionProbeWindow?.Dispose();
            _sessionProbeWindow = null;

            try
            {
                // A failure while enumerating the panes is logged, and shutdown continues with the
                // cache and the wide window.
                foreach (Office.CustomTaskPane ctp in _addIn.CustomTaskPanes)
                {
                    try { (ctp.Control as IDisposable)?.Dispose(); }
                    catch { }
                }
            }
            catch (Exception exception)
            {
                System.Diagnostics.Trace.WriteLine("[GalriMex] Failed to enumerate CustomTaskPanes during shutdown: " + exception);
            }

            _panesByHwnd.Clear();
            CloseWideWindow();
        }
    }
}

namespace GalriMex.Word.VSTO.TaskPane
{
    /// <summary>
    /// Resizable secondary window used for wide mode routes in Word.
    /// </summary>
    public class WideDocumentWindow : Form
    {
        /// <summary>
        /// Another process sends the route to this window's handle in this message type.
        /// </summary>
        private const int WM_COPYDATA = 0x004A;   // WinUser.h
        /// <summary>
        /// Also passed to CrossProcessSingleWindow as the title used to find a wide window in any
        /// process, so every wide window shares this title.
        /// </summary>
        public const string WindowTitle = "CyreZo";

        // DWMWA_TRANSITIONS_FORCEDISABLED: disables the minimize/maximize animation.
        private const int DWMWA_TRANSITIONS_FORCEDISABLED = 3;

        /// <summary>
        /// Lets ShowMaximized treat the very first showing differently from later ones.
        /// </summary>
        private bool _shownOnce;

        // Fired on the UI thread when another Office process has rerouted its wide window here.
        // See HandleCrossProcessRouteActivation.
        public event Action<string> RouteActivationRequested;

        public WideDocumentWindow()
        {
            this.Text = WindowTitle;
            StartPosition = FormStartPosition.CenterScreen;
            ShowInTaskbar = true;
            // 1020x680 is the size only before the first maximize or after a restore. Users cannot
            // shrink the window below 850x560.
            ClientSize = new Size(1020, 680);
            this.MinimumSize = new Size(850, 560);
            // The background is chosen once, at construction, from the theme active at that
            // moment.
            BackColor = NativeThemeUtility.IsDarkThemeActive() ? Color.FromArgb(15, 23, 42) : Color.White;
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            // Runs on every handle creation, so a recreated handle gets the attribute again. The
            // return code of the call is not checked.
            base.OnHandleCreated(e);
            // Eliminate the DWM transition animation on this window.
            try
            {
                int disableTransitions = 1;
                DwmSetWindowAttribute(
                    this.Handle,
                    DWMWA_TRANSITIONS_FORCEDISABLED,
                    ref disableTransitions,
                    sizeof(int));
            }
            catch
            {
                // Swallow rather than crash the wide window bring-up.
            }
        }

        protected override void WndProc(ref Message m)
        {
            if (m.Msg == WM_COPYDATA)
            {
                // Copy-data that TryDecodeRoute rejects falls through to default handling, like
                // every other message.
                string route = CrossProcessSingleWindow.TryDecodeRoute(m.LParam);
                if (route != null)
                {
                    var handler = RouteActivationRequested;
                    // The handler runs synchronously while the message is processed. Result 1 is
                    // returned to the sender even when no handler is attached.
                    if (handler != null) handler(route);
                    m.Result = new IntPtr(1);
                    return;
                }
            }

            base.WndProc(ref m);
        }

        public void ClearHostedControl()
        {
            // Child controls are removed but not disposed; disposing them is left to the caller.
            Controls.Clear();
        }

        public void SetHostedControl(Control control)
        {
            // Any previous children are removed without being disposed before the new control
            // fills the window.
            Controls.Clear();
            control.Dock = DockStyle.Fill;
            Controls.Add(control);
        }

        public void ShowMaximized()
        {
            // The first showing sets Maximized before Show, so the window appears maximized
            // directly.
            if (!_shownOnce)
            {
                _shownOnce = true;
                WindowState = FormWindowState.Maximized;
                Show();
                BringToFront();
                Activate();
                return;
            }

            if (WindowState == FormWindowState.Minimized)
            {
                // A minimized window is first restored to Normal, then maximized again after Show.
                WindowState = FormWindowState.Normal;
            }

            Show();
            WindowState = FormWindowState.Maximized;
            BringToFront();
            Activate();
        }

        [System.Runtime.InteropServices.DllImport("dwmapi.dll", SetLastError = false)]
        private static extern int DwmSetWindowAttribute(
            IntPtr hwnd,
            int dwAttribute,
            ref int pvAttribute,
            int cbAttribute);
    }
}
