/*
 * Hosts the add-in's web UI inside PowerPoint on two surfaces: a narrow WebView2 task pane docked
 * on the right of each document window, and one maximizable wide form that can instead be handed
 * to a matching window in another process. Incoming routes are reduced to keys by ExtractRouteKey,
 * and CanOpenWideRoute decides which surface opens them. SetWideMode hides the narrow panes when
 * the wide form shows, and shows the active window's pane again when it hides. _lastRoute is
 * shared by both paths, and _panesByHwnd caches pane lookups by window handle. Lifecycle scripts
 * run in the active window's pane after a stored session snapshot is imported into it.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Office.Core;
using Microsoft.Office.Interop.PowerPoint;
using GalriMex.Office.Shared.Configuration;
using GalriMex.Office.Shared.Contracts;
using GalriMex.Office.Shared.Services;
using GalriMex.Office.Shared.UI;
using GalriMex.Office.Shared.Utilities;
using GalriMex.PowerPoint.VSTO.Commands;
using Office = Microsoft.Office.Core;
using Font = System.Drawing.Font;

namespace GalriMex.PowerPoint.VSTO.TaskPane
{
    /// <summary>
    /// One instance owns the command router, the per-window pane cache, and at most one wide form
    /// with its hosted control. The form and control are created lazily and are always cleared
    /// together.
    /// </summary>
    public class GalriMexTaskPaneHost : IDisposable, ITaskPaneHost
    {
        private readonly ThisAddIn _addIn;
        private readonly AddInConfiguration _configuration;
        private readonly CommandRouter _commandRouter;
        /// <summary>
        /// Maps DocumentWindow.HWND to its pane. A handle of 0 is never stored. TryGetPaneForWindow
        /// refills missing entries by scanning CustomTaskPanes, and HandleDocumentClosing removes
        /// entries.
        /// </summary>
        private readonly Dictionary<int, Microsoft.Office.Tools.CustomTaskPane> _panesByHwnd = new Dictionary<int, Microsoft.Office.Tools.CustomTaskPane>();
        /// <summary>
        /// Null until the first wide request that is not handed to another process. CloseWideWindow
        /// and HandleWideWindowClosed reset it to null.
        /// </summary>
        private WideDocumentWindow _wideWindow;
        /// <summary>
        /// Created once alongside the wide form and then reused; later wide requests only navigate
        /// it.
        /// </summary>
        private WebView2HostControl _wideControl;

        // Routes that open in the wide window. Local Documents is included; it is
        // a filesystem view that also opens while signed out (see CanOpenWideRoute).
        private static readonly HashSet<string> WideRouteKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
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

        // Narrow task pane width (sidebar mode).
        private const int NarrowPaneWidth = 475;

        /// <summary>
        /// The router is built with this host, so commands raised from either WebView2 surface can
        /// call back into it. Both environments are warmed without being awaited, so the
        /// constructor returns at once.
        /// </summary>
        public GalriMexTaskPaneHost(
            ThisAddIn addIn,
            AddInConfiguration configuration)
        {
            _addIn = addIn;
            _configuration = configuration;
            _commandRouter = CommandRouter.CreateDefault(addIn, this);

            // These two names match the ones passed to the narrow and wide WebView2HostControl
            // constructors further down.
            FireAndForgetWarmUp(WebView2HostControl.WarmUpEnvironmentAsync("PowerPointVstoWebView2"));
            FireAndForgetWarmUp(WebView2HostControl.WarmUpEnvironmentAsync("PowerPointVstoWebView2Wide"));
        }

        /// <summary>
        /// async void lets the constructor start the warm-up without awaiting it. Catching here
        /// means a failed warm-up is only traced and does not escape as an unhandled exception.
        /// </summary>
        private static async void FireAndForgetWarmUp(Task warmUpTask)
        {
            try
            {
                await warmUpTask;
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine("[GalriMex] WebView2 environment warm-up failed: " + ex);
            }
        }
        private void StartSessionProbe()
        {
        }

        public void CloseActivePane()
        {
            HideActivePane();
        }

        /// <summary>
        /// The returned task is not observed; a failure in SetWideMode is only traced by
        /// FireAndForgetSetWideMode.
        /// </summary>
        public void SetTaskPaneWidth(bool isWide, string route = null)
        {
            FireAndForgetSetWideMode(isWide, route);
        }

        /// <summary>
        /// Restores the UI for the current window. If the last route may open wide, it reopens
        /// wide. Otherwise the narrow pane shows the last route, with a wide-only key swapped for
        /// "archive". Example: with _lastRoute "templates" while signed out, CanOpenWideRoute is
        /// false but the key is in WideRouteKeys, so the pane opens at "archive".
        /// </summary>
        public void ShowForActiveWindow()
        {
            // If the last route can be opened in the wide window, go straight
            // back to it.
            if (CanOpenWideRoute(ExtractRouteKey(_lastRoute)))
            {
                FireAndForgetSetWideMode(true, _lastRoute);
                return;
            }

            // Creates a new presentation when none is active. If that still yields no window,
            // nothing is shown.
            DocumentWindow window = ActiveWindowOrCreateDocument();
            if (window == null)
            {
                return;
            }

            // A wide-only route that cannot be opened falls back to Recordings
            // in the narrow pane.
            var defaultRoute = WideRouteKeys.Contains(ExtractRouteKey(_lastRoute))
                ? "archive"
                : _lastRoute;

            var initialUrl = ResolveRouteUrl(defaultRoute);
            var pane = GetOrCreatePane(window, initialUrl);
            pane.Visible = true;
            // Navigate also runs when the pane was just created with the same URL, so a reused
            // pane always leaves its previous page.
            if (pane.Control is WebView2HostControl webView2Control)
            {
                webView2Control.Navigate(initialUrl);
            }
        }

        // Light-touch recovery for a stuck pane: reload the active pane's page in
        // place and leave the session and app state intact.
        public void ReloadActivePane()
        {
            // Reload in place — NEVER remove panes here. Removing them tears
            // down the embedded WebView2 controls. A plain Reload keeps the
            // page's state (login session, open document) intact, which is the
            // least-destructive recovery for a stuck sidebar.
            WithActivePane(control => control.Reload());
        }

        /// <summary>
        /// The route may be a bare key or a URL. The key decides wide versus narrow, while the
        /// original string is what goes to ResolveRouteUrl. Example: "local-documents" opens wide
        /// even when signed out; "open" while signed out falls through and opens in the narrow
        /// pane.
        /// </summary>
        public void NavigateActivePaneToRoute(string route)
        {
            var requestedRoute = ExtractRouteKey(route);

            // Wide routes open in the wide window when they may be opened: the
            // shared routes need a signed-in user, Local Documents works signed out.
            if (CanOpenWideRoute(requestedRoute))
            {
                FireAndForgetSetWideMode(true, route);
                return;
            }

            // The login route is not remembered as the last route.
            if (!string.IsNullOrEmpty(route) && !IsLoginOnlyRoute(requestedRoute))
            {
                // Only the key is stored, so later ResolveRouteUrl(_lastRoute) calls rebuild the
                // URL with the current theme and login flag.
                _lastRoute = requestedRoute;
            }

            var window = ActiveWindowOrCreateDocument();
            if (window == null)
            {
                return;
            }

            // Hide the wide window (if open) but keep reusing it instead of
            // dispose/recreate.
            HideWideWindowAcrossProcesses();

            var initialUrl = ResolveRouteUrl(route);
            var pane = GetOrCreatePane(window, initialUrl);
            pane.Visible = true;
            if (pane.Control is WebView2HostControl webView2Control)
            {
                // Always navigate, even when the pane already exists. Otherwise a
                // reused pane still points at its stale URL (e.g. login).
                webView2Control.Navigate(initialUrl);
            }
        }

        /// <summary>
        /// Shows a login route in the narrow pane without touching the add-in's login state. Unlike
        /// HideActivePane, this hides the wide form only in this process.
        /// </summary>
        public void RequestLogout(string loginRoute)
        {
            var window = ActiveWindowOrCreateDocument();
            if (window == null)
            {
                return;
            }

            _wideWindow?.Hide();

            // Keep the paired narrow pane when one exists, showing login inside it.
            // Only the no-pane path below creates the narrow pane with the login
            // URL as its initial navigation.
            var paneExisted = HasPaneForWindow(window);
            // For an existing pane the null URL is never used, because GetOrCreatePane returns the
            // cached pane unchanged.
            var pane = GetOrCreatePane(window, paneExisted ? null : ResolveRouteUrl(loginRoute));
            pane.Visible = true;

            if (paneExisted)
            {
                (pane.Control as WebView2HostControl)?.Navigate(ResolveRouteUrl(loginRoute));
            }
        }

        /// <summary>
        /// Hides the wide form locally. When no local form exists, the second call asks another
        /// process's window to hide. It then hides the active window's pane, or, if none is found,
        /// every visible pane this add-in holds.
        /// </summary>
        public void HideActivePane()
        {
            _wideWindow?.Hide();
            HideWideWindowAcrossProcesses();
            var window = TryGetActiveWindow();
            if (window != null && TryGetPaneForWindow(window, out var pane))
            {
                pane.Visible = false;
                return;
            }

            // Fallback: window was already closed/closing. Hide every pane we know
            // about so the user doesn't see a stray "CyreZo" pane after closing
            // the last presentation.
            foreach (Microsoft.Office.Tools.CustomTaskPane knownPane in _addIn.CustomTaskPanes)
            {
                // An exception from one pane is ignored, so the loop still reaches the remaining
                // panes.
                try
                {
                    if (knownPane.Visible)
                    {
                        knownPane.Visible = false;
                    }
                }
                catch
                {
                }
            }
        }
        /// <summary>
        /// Switches between the two surfaces. While signed out, a wide request is downgraded to
        /// narrow unless the route is Local Documents. _lastRoute is updated before any early
        /// return, so even a no-op request changes what later calls reopen. Example: with the wide
        /// form visible at "open", a wide request for "templates" sets routeChanged to true, and
        /// the existing control is navigated in the else branch.
        /// </summary>
        public async Task SetWideMode(bool wide, string route)
        {
            var requestedRoute = ExtractRouteKey(route);

            // Shared routes (open / templates / etc.) need a signed-in user for
            // their content to load. Local Documents is exempt: it's a
            // filesystem view that works without a session.
            if (wide && !_addIn.IsLoggedIn && !IsLocalDocumentsRoute(requestedRoute))
            {
                wide = false;
            }

            // Treat the request as a route-change even when wide == IsCurrentlyWide if
            // the caller wants to show a different wide page.
            var routeChanged = !string.IsNullOrEmpty(route) && requestedRoute != _lastRoute;
            // This runs after routeChanged is computed. Swapping the two steps would make every
            // route look unchanged.
            if (!string.IsNullOrEmpty(route))
            {
                _lastRoute = requestedRoute;
            }

            // Nothing to switch. A visible wide form is re-maximized and raised. A narrow request
            // while already narrow returns without touching the pane, even if it is hidden.
            if (wide == IsCurrentlyWide && !routeChanged)
            {
                if (wide)
                {
                    _wideWindow?.ShowMaximized();
                }

                return;
            }

            if (wide)
            {
                // Another installed host may already own the maximized CyreZo window for
                // this desktop session. Hand the requested route to that window and leave this
                // Office process untouched.
                GalriMex.Office.Shared.Utilities.CrossProcessSingleWindow.LogCallerState(
                    "PowerPoint", wide, requestedRoute, _wideWindow == null, _addIn.IsLoggedIn);

                // Handoff is tried only when this process has no wide form. If another process's
                // window accepts the route, nothing local is created or hidden.
                if (_wideWindow == null
                    && GalriMex.Office.Shared.Utilities.CrossProcessSingleWindow.TryActivateExisting(
                        "CyreZo",
                        requestedRoute))
                {
                    return;
                }

                // Capture the currently active document's narrow pane BEFORE we
                // create the wide window.
                var currentWindow = TryGetActiveWindow();
                // The active window's pane is kept so its session can be copied into a newly
                // created wide control below.
                Microsoft.Office.Tools.CustomTaskPane dockedPane = null;
                if (currentWindow != null && TryGetPaneForWindow(currentWindow, out var capturedPane))
                {
                    dockedPane = capturedPane;
                    dockedPane.Visible = false;  // hide the narrow sidebar while wide is open
                }
                // Every visible pane in this process is hidden too, not just the active window's
                // pane.
                foreach (Microsoft.Office.Tools.CustomTaskPane knownPane in _addIn.CustomTaskPanes)
                {
                    try
                    {
                        if (knownPane.Visible)
                        {
                            knownPane.Visible = false;
                        }
                    }
                    catch
                    {
                    }
                }

                // Handlers are attached once per form instance. They are removed again in
                // CloseWideWindow or HandleWideWindowClosed.
                if (_wideWindow == null)
                {
                    _wideWindow = new WideDocumentWindow();
                    _wideWindow.RouteActivationRequested += HandleCrossProcessRouteActivation;
                    _wideWindow.FormClosed += HandleWideWindowClosed;
                }
                if (_wideControl == null)
                {
                    // The control starts at _lastRoute, which was already updated above, so this
                    // path needs no separate Navigate.
                    _wideControl = new WebView2HostControl(
                        _configuration,
                        _commandRouter,
                        ResolveRouteUrl(_lastRoute),
                        "PowerPointVstoWebView2Wide");
                    _wideWindow.SetHostedControl(_wideControl);
                    // The form is shown before Ready is awaited, so it appears while WebView2 is
                    // still initializing.
                    ShowWideWindow();

                    // Copy localStorage (logged-in session) from the narrow pane's WebView2 into
                    // the freshly-created wide one so the user doesn't have to log in again.
                    if (await _wideControl.Ready && dockedPane != null)
                    {
                        // The copy is skipped if either control fails to become ready or no pane
                        // was captured. In that case the wide page loads without the narrow pane's
                        // session.
                        WebView2HostControl dockedControl = dockedPane.Control as WebView2HostControl;
                        if (dockedControl != null)
                        {
                            if (await dockedControl.Ready)
                            {
                                var localStorageJson = await dockedControl.ExportLocalStorageAsync();
                                await _wideControl.ImportLocalStorageAsync(localStorageJson);
                                // Reloading makes the page start again with the imported
                                // localStorage.
                                _wideControl.Reload();
                            }
                        }
                    }
                }
                else
                {
                    // Reused form: the existing control is navigated to the updated _lastRoute
                    // instead of being rebuilt.
                    ShowWideWindow();
                    _wideControl.Navigate(ResolveRouteUrl(_lastRoute));
                    _wideWindow.BringToFront();
                    _wideWindow.Activate();
                }
            }
            else
            {
                // Narrow path: hide the wide form locally and across processes, then show the
                // active window's pane at _lastRoute. A new pane receives that URL at creation; an
                // existing pane is navigated to it.
                _wideWindow?.Hide();
                HideWideWindowAcrossProcesses();
                var window = ActiveWindowOrCreateDocument();
                if (window == null)
                {
                    return;
                }
                var paneExisted = HasPaneForWindow(window);
                // Wide window is closing — show the narrow sidebar again. Route to the user's
                // last-visited page rather than always defaulting to Recordings.
                var pane = GetOrCreatePane(
                    window,
                    paneExisted ? null : ResolveRouteUrl(_lastRoute));
                pane.Visible = true;
                if (paneExisted)
                {
                    (pane.Control as WebView2HostControl)?.Navigate(ResolveRouteUrl(_lastRoute));
                }
            }
        }


        /// <summary>
        /// Called when another process sends this form a route via WM_COPYDATA (see
        /// WideDocumentWindow.WndProc). A hide command only hides the form. Any other route
        /// navigates only when its key differs from _lastRoute, and the form is shown either way.
        /// </summary>
        private void HandleCrossProcessRouteActivation(string route)
        {
            if (CrossProcessSingleWindow.IsHideWideWindowCommand(route))
            {
                _wideWindow?.Hide();
                return;
            }

            var routeKey = ExtractRouteKey(route);
            if (routeKey != _lastRoute)
            {
                _lastRoute = routeKey;
                _wideControl?.Navigate(ResolveRouteUrl(routeKey));
            }

            ShowWideWindow();
        }

        /// <summary>
        /// Callers reach this only after the form exists: right after creating it in SetWideMode,
        /// or from the form's own event.
        /// </summary>
        private void ShowWideWindow()
        {
            _wideWindow.ShowMaximized();
        }


        /// <summary>
        /// A COMException is treated as having no active window. Exceptions of other types
        /// propagate to the caller.
        /// </summary>
        private DocumentWindow TryGetActiveWindow()
        {
            try
            {
                return _addIn.Application.ActiveWindow;
            }
            catch (COMException)
            {
                // No active window/presentation.
                return null;
            }
        }

        /// <summary>
        /// Presentations.Add with msoTrue opens the new presentation in a window. The second lookup
        /// can still return null, and every caller checks for that.
        /// </summary>
        private DocumentWindow ActiveWindowOrCreateDocument()
        {
            var window = TryGetActiveWindow();
            if (window != null)
            {
                return window;
            }

            _addIn.Application.Presentations.Add(Microsoft.Office.Core.MsoTriState.msoTrue);
            return TryGetActiveWindow();
        }

        /// <summary>
        /// Returns 0 for null or when reading HWND throws. Callers treat 0 as "no handle" and never
        /// cache it.
        /// </summary>
        private static int GetWindowHandle(DocumentWindow window)
        {
            if (window == null)
            {
                return 0;
            }

            try
            {
                return window.HWND;
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Looks up the cached handle first. Failing that, it scans CustomTaskPanes, matching by
        /// handle, or by reference when the handle is unreadable. A scan hit with a nonzero handle
        /// is written back to the cache. Example: a pane created while HWND read 0 is missing from
        /// the cache; the first later lookup that can read the handle finds it by scanning and
        /// caches it.
        /// </summary>
        private bool TryGetPaneForWindow(DocumentWindow window, out Microsoft.Office.Tools.CustomTaskPane pane)
        {
            pane = null;
            if (window == null)
            {
                return false;
            }

            var hwnd = GetWindowHandle(window);
            if (hwnd != 0 && _panesByHwnd.TryGetValue(hwnd, out pane))
            {
                return true;
            }

            foreach (Microsoft.Office.Tools.CustomTaskPane candidate in _addIn.CustomTaskPanes)
            {
                try
                {
                    // Panes whose Window is not a DocumentWindow are skipped. Any exception while
                    // reading a candidate is ignored, and the scan moves on.
                    if (!(candidate.Window is DocumentWindow candidateWindow))
                    {
                        continue;
                    }

                    var candidateHwnd = GetWindowHandle(candidateWindow);
                    if ((candidateHwnd != 0 && candidateHwnd == hwnd) || (hwnd == 0 && ReferenceEquals(candidate.Window, window)))
                    {
                        pane = candidate;
                        if (hwnd != 0)
                        {
                            _panesByHwnd[hwnd] = candidate;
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

        private bool HasPaneForWindow(DocumentWindow window)
        {
            return TryGetPaneForWindow(window, out _);
        }

        /// <summary>
        /// Visibility, not mere existence, decides the mode: a hidden form that is kept for reuse
        /// counts as narrow.
        /// </summary>
        private bool IsCurrentlyWide =>
            _wideWindow != null
            && _wideWindow.Visible;
        /// <summary>
        /// Holds a route key, not a URL, and starts at "archive". NavigateActivePaneToRoute never
        /// stores "login" here.
        /// </summary>
        private string _lastRoute = "archive";

        /// <summary>
        /// Same pattern as the warm-up helper: SetWideMode failures are traced instead of escaping
        /// an async void method.
        /// </summary>
        private async void FireAndForgetSetWideMode(bool wide, string route)
        {
            try
            {
                await SetWideMode(wide, route);
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine("[GalriMex] SetWideMode failed: " + ex);
            }
        }

        // ---------------------------------------------------------------------
        // ITaskPaneHost event delivery: posts an event to one window's pane, or
        // to every pane plus the wide window's control.
        public void NotifyEvent(DocumentWindow window, string eventName, object data = null)
        {
            // A null window, or one without a pane, drops the event silently. The wide control is
            // not notified by this method.
            if (window == null || !TryGetPaneForWindow(window, out var pane))
            {
                return;
            }

            (pane.Control as WebView2HostControl)?.PostEvent(eventName, data);
        }

        /// <summary>
        /// Posts to the control of each narrow pane in this process, ignoring per-pane errors, and
        /// then to the wide control if one exists.
        /// </summary>
        public void BroadcastEvent(string eventName, object data = null)
        {
            foreach (Microsoft.Office.Tools.CustomTaskPane pane in _addIn.CustomTaskPanes)
            {
                try
                {
                    (pane.Control as WebView2HostControl)?.PostEvent(eventName, data);
                }
                catch
                {
                }
            }

            _wideControl?.PostEvent(eventName, data);
        }


        // Clear the login state, broadcast LOGOUT_REQUESTED so every WebView2 in
        // this Office instance wipes its session, then hide the wide window and
        // every task pane this host owns.
        public void RequestLogout()
        {
            // Order matters: the login state is cleared first, then LOGOUT_REQUESTED is posted
            // while the panes and wide control still exist, then both surfaces are hidden. Panes
            // are hidden, not removed, so their controls stay alive.
            _addIn.SetLoginState(false, true, false);
            BroadcastEvent("LOGOUT_REQUESTED", null);

            try { _wideWindow?.Hide(); } catch { }
            HideWideWindowAcrossProcesses();
            foreach (Microsoft.Office.Tools.CustomTaskPane pane in _addIn.CustomTaskPanes)
            {
                try { pane.Visible = false; } catch { }
            }

            ToastNotification.Show(
                "Signed out successfully.", "CyreZo", 2500);
        }

        // Called when a document is closing or when the last document is closing.
        public void HandleDocumentClosing(DocumentWindow window, bool isLastDocument)
        {
            if (window != null)
            {
                // The handle is read up front. A 0 handle leaves nothing to remove from the cache.
                var windowHandle = GetWindowHandle(window);
                // The pane is hidden, its control disposed, then the pane is removed from the
                // collection. A failure at any step is traced, and the cache entry is still
                // removed below.
                if (TryGetPaneForWindow(window, out var pane))
                {
                    try
                    {
                        pane.Visible = false;
                        (pane.Control as IDisposable)?.Dispose();
                        _addIn.CustomTaskPanes.Remove(pane);
                    }
                    catch (Exception disposeEx)
                    {
                        System.Diagnostics.Trace.WriteLine("[GalriMex] Failed to close the task pane for a closing document: " + disposeEx);
                    }
                }

                // Dropped after the lookup, which would otherwise write the handle back.
                if (windowHandle != 0)
                {
                    _panesByHwnd.Remove(windowHandle);
                }
            }

            if (isLastDocument)
            {
                // The wide window outlives its presentation otherwise — close it.
                CloseWideWindow();           // closes/disposes; OK here, STA thread
            }
        }

        /// <summary>
        /// Resolves a route key to its CyreZo URL via the shared RouteResolver,
        /// passing the current theme.
        /// </summary>
        private string ResolveRouteUrl(string route)
        {
            // The theme is read on every call, so URLs built later follow a theme change.
            string resolvedUrl = RouteResolver.ResolveRouteUrl(
                _configuration.WebAppUrl, route,
                NativeThemeUtility.IsDarkThemeActive() ? "dark" : "light");

            // Once the user has logged in, the routes we open afterwards mark the
            // page as a native-authenticated shell.
            if (_addIn.HasLiveExplicitLogin || _addIn.IsLoggedIn)
            {
                // UriBuilder.Query returns its leading "?", and assigning to it adds one, so the
                // existing query is trimmed first to avoid "??". Example: a query of "a=1" becomes
                // "a=1&nativeSessionActive=1", and an empty query becomes "nativeSessionActive=1".
                // An empty resolved URL is returned unchanged.
                if (!string.IsNullOrEmpty(resolvedUrl))
                {
                    var builder = new UriBuilder(resolvedUrl);
                    var currentQuery = builder.Query.TrimStart('?');
                    builder.Query = string.IsNullOrEmpty(currentQuery)
                        ? "nativeSessionActive=1"
                        : currentQuery + "&nativeSessionActive=1";
                    resolvedUrl = builder.Uri.ToString();
                }
            }

            return resolvedUrl;
        }

        public Task<DocumentArchiveLifecycleState> GetDocumentArchiveLifecycleStateAsync(string recordId)
        {
            // Reads a record's lifecycle state by running script in the active window's pane. A
            // not-completed state is still parsed and returned.
            return ExecuteLifecycleScriptAsync(
                recordId,
                "get",
                DocumentArchiveLifecycleBrowserClient.BuildGetStateScript(recordId),
                requireCompleted: false);
        }

        public Task<DocumentArchiveLifecycleState> MarkDocumentArchiveLifecycleCompletedAsync(string recordId)
        {
            // Follows the same path as the read, but parses the response with
            // ParseCompletedResponse.
            return ExecuteLifecycleScriptAsync(
                recordId,
                "complete",
                DocumentArchiveLifecycleBrowserClient.BuildMarkCompletedScript(recordId),
                requireCompleted: true);
        }

        /// <summary>
        /// Obtains a ready, session-loaded control, runs the script, logs the raw JSON, then parses
        /// it. Exceptions from GetLifecycleControlAsync propagate unchanged to the caller.
        /// </summary>
        private async Task<DocumentArchiveLifecycleState> ExecuteLifecycleScriptAsync(
            string recordId,
            string operation,
            string script,
            bool requireCompleted)
        {
            var control = await GetLifecycleControlAsync();

            var json = await control.ExecuteScriptAsync(script);
            DocumentArchiveLifecycleBrowserClient.LogResponse("PowerPoint", recordId, operation, json);
            return requireCompleted
                ? DocumentArchiveLifecycleBrowserClient.ParseCompletedResponse(json)
                : DocumentArchiveLifecycleBrowserClient.ParseResponse(json);
        }

        /// <summary>
        /// Unlike the navigation paths, this never creates a presentation: with no active window it
        /// throws. A missing pane is created hidden at "session-probe" and is not shown. Two
        /// bounded waits follow: up to 10000 ms for the control, then up to 15000 ms for the page.
        /// Timing out, or completing with false, throws.
        /// </summary>
        private async Task<WebView2HostControl> GetLifecycleControlAsync()
        {
            var window = TryGetActiveWindow();
            if (window == null)
            {
                throw new InvalidOperationException("No active PowerPoint presentation is available.");
            }

            var paneExisted = HasPaneForWindow(window);
            var pane = GetOrCreatePane(window, paneExisted ? null : ResolveRouteUrl("session-probe"));
            if (!(pane.Control is WebView2HostControl control))
            {
                throw new InvalidOperationException("The CyreZo browser is unavailable.");
            }

            // WhenAny returns whichever task finishes first, so if it is not Ready, the delay won.
            // Example: Ready completing true after 3 s passes both checks, while true after 12 s,
            // or false at once, throws.
            if (await Task.WhenAny(control.Ready, Task.Delay(10000)) != control.Ready || !await control.Ready)
            {
                throw new InvalidOperationException("The CyreZo browser could not be initialized.");
            }

            if (await Task.WhenAny(control.PageReady, Task.Delay(15000)) != control.PageReady || !await control.PageReady)
            {
                throw new InvalidOperationException("The CyreZo browser could not connect to the application.");
            }

            // The snapshot comes from shared storage rather than from the pane, and it is imported
            // on every call, even into a pane that already existed. An empty or whitespace
            // snapshot throws.
            var snapshot = GalriMex.Office.Shared.Auth.AuthSessionSharedService.LoadSessionSnapshot();
            if (string.IsNullOrWhiteSpace(snapshot))
            {
                throw new InvalidOperationException("Your CyreZo session has expired. Please sign in and try again.");
            }

            await control.ImportLocalStorageAsync(snapshot);
            return control;
        }

        // Pulls the actual route identifier out of either a bare key ("open", "templates")
        // or a full URL.
        private static string ExtractRouteKey(string route)
        {
            // Keys produced here are what _lastRoute stores and what WideRouteKeys is checked
            // against.
            return RouteResolver.ExtractRouteKey(route);
        }

        private static bool IsLocalDocumentsRoute(string routeKey)
        {
            // Local Documents — filesystem view that works while logged out.
            return string.Equals(routeKey, "local-documents", StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsLoginOnlyRoute(string routeKey)
        {
            return string.Equals(routeKey, "login", StringComparison.OrdinalIgnoreCase);
        }

        // A "wide" route opens the shared WebView2 page surface: the routes whose
        // content needs a signed-in user, plus Local Documents at any time.
        private bool CanOpenWideRoute(string routeKey)
        {
            // Example: "templates" while signed out gives false; "local-documents" while signed
            // out gives true; "archive" gives false in either state because it is not a wide key.
            return WideRouteKeys.Contains(routeKey)
                && (_addIn.IsLoggedIn || IsLocalDocumentsRoute(routeKey));
        }

        private void WithActivePane(Action<WebView2HostControl> action)
        {
            // Does nothing without an active window or pane, and never creates either.
            var window = TryGetActiveWindow();
            if (window == null || !TryGetPaneForWindow(window, out var pane))
            {
                return;
            }

            if (pane.Control is WebView2HostControl control)
            {
                action(control);
            }
        }

        private Microsoft.Office.Tools.CustomTaskPane GetOrCreatePane(DocumentWindow window, string initialUrl = null)
        {
            // An existing pane is returned untouched, and initialUrl is ignored. A new pane is
            // added hidden at NarrowPaneWidth and docked right, and the caller decides when to
            // show it.
            if (TryGetPaneForWindow(window, out var existingPane))
            {
                return existingPane;
            }

            var control = new WebView2HostControl(_configuration, _commandRouter, initialUrl, "PowerPointVstoWebView2");
            var pane = _addIn.CustomTaskPanes.Add(control, "CyreZo", window);
            pane.Width = NarrowPaneWidth;
            pane.DockPosition = Microsoft.Office.Core.MsoCTPDockPosition.msoCTPDockPositionRight;
            pane.Visible = false;
            // The handler is attached exactly once, when the pane is created.
            pane.VisibleChanged += (sender, eventArgs) =>
            {
                // Whenever the pane becomes hidden, however it was hidden, let the
                // ribbon complete its "New Document" profile.
                if (!pane.Visible)
                {
                    _addIn.Ribbon?.CompleteNewDocumentProfile();
                }
            };

            // A 0 handle is not cached; the scan in TryGetPaneForWindow finds the pane later.
            var hwnd = GetWindowHandle(window);
            if (hwnd != 0)
            {
                _panesByHwnd[hwnd] = pane;
            }

            return pane;
        }

        public void Dispose()
        {
            // Disposes each pane's control but does not remove the panes. If enumeration fails,
            // the error is traced, and the cache and wide form are still cleaned up below.
            try
            {
                foreach (Microsoft.Office.Tools.CustomTaskPane pane in _addIn.CustomTaskPanes)
                {
                    try
                    {
                        (pane.Control as IDisposable)?.Dispose();
                    }
                    catch
                    {
                    }
                }
            }
            catch (Exception disposeEx)
            {
                System.Diagnostics.Trace.WriteLine("[GalriMex] Failed to enumerate CustomTaskPanes during shutdown: " + disposeEx);
            }

            _panesByHwnd.Clear();
            CloseWideWindow();
        }

        // ---- Wide window (separate WebView2 host form) ----

        private void CloseWideWindow()
        {
            // Fields are cleared and handlers detached before Close, so HandleWideWindowClosed
            // does not also run for this form. The control is detached from the form first, so
            // Form.Dispose does not dispose it as a child; it is disposed separately at the end.
            // Each step swallows its own exception.
            var wideForm = _wideWindow;
            var hostedControl = _wideControl;
            _wideWindow = null;
            _wideControl = null;
            if (wideForm != null)
            {
                wideForm.RouteActivationRequested -= HandleCrossProcessRouteActivation;
                wideForm.FormClosed -= HandleWideWindowClosed;
                try { wideForm.ClearHostedControl(); } catch { }
                try { wideForm.Close(); } catch { }
                try { wideForm.Dispose(); } catch { }
            }
            try { hostedControl?.Dispose(); } catch { }
        }

        private void HideWideWindowAcrossProcesses()
        {
            // Hides this process's form when it exists. Only otherwise does it ask a window in
            // another process, found by the shared title, to hide.
            if (_wideWindow != null)
            {
                _wideWindow.Hide();
                return;
            }

            GalriMex.Office.Shared.Utilities.CrossProcessSingleWindow.TryHideExisting("CyreZo");
        }

        /// <summary>
        /// Handles the form closing by other means. It is ignored unless the sender is the current
        /// _wideWindow. This handler disposes only the hosted control and nulls both fields, so the
        /// next wide request builds a new form and control.
        /// </summary>
        private void HandleWideWindowClosed(object sender, FormClosedEventArgs e)
        {
            if (!(sender is WideDocumentWindow closedWindow) || !ReferenceEquals(_wideWindow, closedWindow))
            {
                return;
            }

            closedWindow.RouteActivationRequested -= HandleCrossProcessRouteActivation;
            closedWindow.FormClosed -= HandleWideWindowClosed;

            var hostedControl = _wideControl;
            _wideWindow = null;
            _wideControl = null;
            try
            {
                hostedControl?.Dispose();
            }
            catch (Exception disposeError)
            {
                System.Diagnostics.Trace.WriteLine("[GalriMex PowerPoint] Failed to dispose the closed wide-window control: " + disposeError);
            }
        }
    }

    /// <summary>
    /// Top-level form that hosts the wide WebView2 control. It accepts route handoffs from other
    /// processes through WM_COPYDATA and raises RouteActivationRequested for them.
    /// </summary>
    public class WideDocumentWindow : Form
    {
        /// <summary>
        /// Keep this equal to the "CyreZo" name passed to the CrossProcessSingleWindow calls in
        /// the host.
        /// </summary>
        public const string WindowTitle = "CyreZo";

        /// <summary>
        /// Used once the window handle exists, to turn off DWM transition animations for this form.
        /// </summary>
        [DllImport("dwmapi.dll")]
        private static extern int DwmSetWindowAttribute(IntPtr hwnd, int dwAttribute, ref int pvAttribute, int cbAttribute);
        /// <summary>
        /// Raised from WndProc with the decoded route. The host's handler then navigates, shows, or
        /// hides the form.
        /// </summary>
        public event Action<string> RouteActivationRequested;

        public WideDocumentWindow()
        {
            Text = WindowTitle;
            StartPosition = FormStartPosition.CenterScreen;
            ShowInTaskbar = true;
            // These sizes apply in the normal window state; ShowMaximized maximizes the form on
            // every show.
            ClientSize = new Size(1020, 680);
            MinimumSize = new Size(850, 560);
            // Initial frame color, shown while the WebView2 host control
            // initializes; follows the current theme.
            BackColor = NativeThemeUtility.IsDarkThemeActive()
                ? Color.FromArgb(15, 23, 42)
                : Color.White;
        }

        private const int WM_COPYDATA = 0x4A;
        private const int DWMWA_TRANSITIONS_FORCEDISABLED = 3;

        /// <summary>
        /// Separates the first ShowMaximized call from later ones.
        /// </summary>
        private bool _shownOnce;

        /// <summary>
        /// Runs each time a handle is created and sets DWMWA_TRANSITIONS_FORCEDISABLED to 1. The
        /// HRESULT is not checked, and any exception from the call is ignored.
        /// </summary>
        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);

            try
            {
                var value = 1;
                DwmSetWindowAttribute(Handle, DWMWA_TRANSITIONS_FORCEDISABLED, ref value, sizeof(int));
            }
            catch
            {
            }
        }

        /// <summary>
        /// A WM_COPYDATA whose payload TryDecodeRoute can decode is consumed and answered with 1.
        /// Any other message, including copy data that cannot be decoded, goes to the base handler.
        /// </summary>
        protected override void WndProc(ref Message m)
        {
            if (m.Msg == WM_COPYDATA)
            {
                var route = CrossProcessSingleWindow.TryDecodeRoute(m.LParam);
                if (route != null)
                {
                    RouteActivationRequested?.Invoke(route);
                    m.Result = new IntPtr(1);
                    return;
                }
            }

            base.WndProc(ref m);
        }

        /// <summary>
        /// Removes children without disposing them, so the host can dispose its control itself.
        /// </summary>
        public void ClearHostedControl()
        {
            Controls.Clear();
        }

        /// <summary>
        /// Replaces any existing child. The previous child is removed, not disposed.
        /// </summary>
        public void SetHostedControl(Control control)
        {
            Controls.Clear();
            control.Dock = DockStyle.Fill;
            Controls.Add(control);
        }

        /// <summary>
        /// On the first call the form is set to maximized before Show, so it opens maximized. On
        /// later calls a minimized form is first set to Normal, then shown and maximized again.
        /// Every call brings the form to front and activates it.
        /// </summary>
        public void ShowMaximized()
        {
            if (!_shownOnce)
            {
                _shownOnce = true;
                WindowState = FormWindowState.Maximized;
                Show();
                // On first show, bring to front so the user sees it.
                BringToFront();
                Activate();
                return;
            }

            if (WindowState == FormWindowState.Minimized)
            {
                WindowState = FormWindowState.Normal;
            }

            Show();
            WindowState = FormWindowState.Maximized;
            BringToFront();
            Activate();
        }
    }

    // ---- Save Nudge Dialog (3 buttons: Save to CyreZo, Create Template, Not now) ----

    public class SaveNudgeDialog : Form
    {
        /// <summary>
        /// Defaults to NotNow, so closing with the title-bar close button also reports NotNow.
        /// </summary>
        public SaveNudgeChoice Choice { get; private set; } = SaveNudgeChoice.NotNow;

        /// <summary>
        /// The caller reads Choice after the dialog closes. Each button and the link sets Choice
        /// and then calls Close.
        /// </summary>
        public SaveNudgeDialog(string documentName)
        {
            Text = "CyreZo";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            MinimizeBox = false;
            MaximizeBox = false;
            ShowInTaskbar = false;
            BackColor = Color.White;
            Font = new Font("Segoe UI", 9f);
            ClientSize = new Size(520, 210);

            // The document name is wrapped in curly quotes. The label has a fixed size, so a long
            // name wraps or is clipped within 464 by 64.
            var body = new Label
            {
                Text = "\u201C" + documentName + "\u201D isn\u2019t saved to CyreZo yet.\nSave it now?",
                ForeColor = BodyText,
                Font = new Font("Segoe UI", 12.5f),
                AutoSize = false,
                Location = new Point(28, 24),
                Size = new Size(464, 64)
            };
            Controls.Add(body);

            var saveBtn = new Button
            {
                Text = "Save to CyreZo",
                Location = new Point(28, 104),
                Size = new Size(180, 46),
                FlatStyle = FlatStyle.Flat,
                BackColor = BrandGreen,
                ForeColor = Color.White,
                Font = new Font("Segoe UI Semibold", 10.5f, FontStyle.Bold),
                Cursor = Cursors.Hand
            };
            saveBtn.FlatAppearance.BorderSize = 0;
            saveBtn.FlatAppearance.MouseOverBackColor = BrandGreenHover;
            saveBtn.FlatAppearance.MouseDownBackColor = BrandGreenHover;
            saveBtn.Click += (sender, e) => { Choice = SaveNudgeChoice.SaveToCyreZo; Close(); };
            Controls.Add(saveBtn);

            var templateBtn = new Button
            {
                Text = "Create Template",
                Location = new Point(216, 104),
                Size = new Size(155, 46),
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.White,
                ForeColor = BodyText,
                Font = new Font("Segoe UI Semibold", 10.5f, FontStyle.Bold),
                Cursor = Cursors.Hand
            };
            templateBtn.FlatAppearance.BorderSize = 1;
            templateBtn.FlatAppearance.BorderColor = BorderGray;
            templateBtn.FlatAppearance.MouseOverBackColor = Color.FromArgb(243, 244, 246);
            templateBtn.Click += (sender, e) => { Choice = SaveNudgeChoice.CreateTemplate; Close(); };
            Controls.Add(templateBtn);

            var laterBtn = new Button
            {
                Text = "Not now",
                Location = new Point(379, 104),
                Size = new Size(110, 46),
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.White,
                ForeColor = BodyText,
                Font = new Font("Segoe UI", 10.5f),
                Cursor = Cursors.Hand
            };
            laterBtn.FlatAppearance.BorderSize = 1;
            laterBtn.FlatAppearance.BorderColor = BorderGray;
            laterBtn.FlatAppearance.MouseOverBackColor = Color.FromArgb(243, 244, 246);
            laterBtn.Click += (sender, e) => { Choice = SaveNudgeChoice.NotNow; Close(); };
            Controls.Add(laterBtn);

            var noAskLink = new LinkLabel
            {
                Text = "Don't ask again for this document",
                AutoSize = true,
                Location = new Point(29, 166),
                Font = new Font("Segoe UI", 10f),
                LinkColor = MutedText,
                ActiveLinkColor = BodyText,
                LinkBehavior = LinkBehavior.HoverUnderline,
                VisitedLinkColor = MutedText
            };
            // DontAskAgain is a fourth outcome alongside the three buttons.
            noAskLink.LinkClicked += (sender, e) => { Choice = SaveNudgeChoice.DontAskAgain; Close(); };
            Controls.Add(noAskLink);

            // Enter chooses Save to CyreZo. Esc clicks "Not now", which leaves Choice as
            // NotNow.
            AcceptButton = saveBtn;
            CancelButton = laterBtn;
        }

        /// <summary>
        /// Static readonly fields are initialized before any instance is constructed, so the
        /// constructor above can use them.
        /// </summary>
        private static readonly Color BrandGreen = Color.FromArgb(0x12, 0x8C, 0x7E);
        private static readonly Color BrandGreenHover = Color.FromArgb(0x0F, 0x74, 0x68);
        private static readonly Color BodyText = Color.FromArgb(0x2B, 0x2B, 0x2B);
        private static readonly Color MutedText = Color.FromArgb(0x6B, 0x6B, 0x6B);
        private static readonly Color BorderGray = Color.FromArgb(0xD5, 0xD8, 0xDC);
    }
}
