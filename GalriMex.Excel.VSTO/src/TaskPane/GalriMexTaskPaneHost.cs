using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Office.Core;
using Microsoft.Office.Interop.Excel;
using Microsoft.Office.Tools;
using System.Diagnostics;
using GalriMex.Excel.VSTO.Commands;
using GalriMex.Office.Shared.Configuration;
using GalriMex.Office.Shared.Contracts;
using GalriMex.Office.Shared.Services;
using GalriMex.Office.Shared.UI;
using GalriMex.Office.Shared.Utilities;
using GalriMex.Office.Shared.Auth;

namespace GalriMex.Excel.VSTO.TaskPane
{
    /// <summary>Hosts the CyreZo web app for Excel in one of two modes: a narrow task pane
    /// (exactly 475 px) per Excel.Window, or a maximized wide window used for the wide-only
    /// routes. Every narrow pane is created at the 475 px width.</summary>
    public class GalriMexTaskPaneHost : IDisposable, ITaskPaneHost
    {
        /// <summary>
        /// Applied only when a pane is created in GetOrCreatePane. Nothing here resets it later, so
        /// a pane the user resizes keeps its new width.
        /// </summary>
        private const int NarrowPaneWidth = 475;

        private readonly ThisAddIn _addIn;
        private readonly AddInConfiguration _configuration;
        private readonly CommandRouter _commandRouter;

        /// <summary>
        /// Narrow panes keyed by the Excel window's HWND. A zero handle is never stored; such
        /// windows are found by enumerating CustomTaskPanes instead.
        /// </summary>
        private readonly Dictionary<int, CustomTaskPane> _panesByHwnd = new Dictionary<int, CustomTaskPane>();
        /// <summary>Routes that open in the wide window instead of the narrow task pane.</summary>
        private static readonly HashSet<string> WideRouteKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "open", "local-documents", "templates", "templates-gallery", "attach-galrimex", "request-client-docs", "bulk-creation", "answer-pane-wide",
        };
        /// <summary>
        /// Holds a route key as returned by ExtractRouteKey, not a full route. URLs are rebuilt
        /// from it through ResolveRouteUrl.
        /// </summary>
        private string _lastRoute = "archive";
        /// <summary>The standalone, maximized window (own WebView2) used for the wide routes.
        /// Created on first demand, then shown and hidden on later transitions; it is only
        /// disposed when it is closed or the last document closes.</summary>
        private WideDocumentWindow _wideWindow;
        /// <summary>
        /// Set and cleared together with _wideWindow in both close paths below.
        /// </summary>
        private WebView2HostControl _wideControl;

        public GalriMexTaskPaneHost(ThisAddIn addIn, AddInConfiguration configuration)
        {
            _addIn = addIn;
            _configuration = configuration;
            _commandRouter = CommandRouter.CreateDefault(addIn, this);
            // Uses the same folder names that are later passed as webViewContextFolder to the
            // narrow panes and the wide control. The constructor does not wait for either warm-up.
            FireAndForgetWarmUp(WebView2HostControl.WarmUpEnvironmentAsync("ExcelVstoWebView2"));
            FireAndForgetWarmUp(WebView2HostControl.WarmUpEnvironmentAsync("ExcelVstoWebView2Wide"));
        }

        /// <summary>
        /// An exception escaping an async void method is raised on the synchronization context, so
        /// it is caught and only traced here.
        /// </summary>
        private static async void FireAndForgetWarmUp(Task warmUpTask)
        {
            try { await warmUpTask; }
            catch (Exception ex) { Trace.WriteLine("[GalriMex] WebView2 environment warm-up failed: " + ex); }
        }

        private void StartSessionProbe()
        {
        }

        // A wide-only last route re-opens the dedicated wide window instead of falling back
        // to the narrow pane; in the narrow pane a wide-only route is replaced by archive.
        public void ShowForActiveWindow()
        {
            string lastRouteKey = ExtractRouteKey(_lastRoute);
            if (CanOpenWideRoute(lastRouteKey))
            {
                FireAndForgetSetWideMode(true, _lastRoute);
                return;
            }

            var window = ActiveWindowOrCreateDocument();
            if (window == null) return;
            // A wide key reaches this point only when CanOpenWideRoute refused it, meaning the
            // user is signed out and the route is not local-documents.
            string routeToShow = WideRouteKeys.Contains(lastRouteKey) ? "archive" : _lastRoute;
            string url = ResolveRouteUrl(routeToShow);
            CustomTaskPane pane = GetOrCreatePane(window, url);
            pane.Visible = true;
            (pane.Control as WebView2HostControl)?.Navigate(url);
        }

        public void ReloadActivePane()
        {
            WithActivePane(control => control.Reload());
        }

        /// <summary>A wide-only route that may be opened is sent through SetWideMode. Any other
        /// route shows the pane for the active Excel.Window, created on demand, and navigates it.</summary>
        public void NavigateActivePaneToRoute(string route)
        {
            string routeKey = ExtractRouteKey(route);
            if (CanOpenWideRoute(routeKey))
            {
                FireAndForgetSetWideMode(true, route);
                return;
            }

            // The login route is not remembered, so the route chosen before signing in is kept.
            if (!string.IsNullOrEmpty(route) && !IsLoginOnlyRoute(routeKey))
            {
                // Only the key is kept, so ShowForActiveWindow later rebuilds the URL from the key
                // alone.
                _lastRoute = routeKey;
            }
            var window = ActiveWindowOrCreateDocument();
            if (window == null) return;
            // The wide window is hidden, not closed, whether this process or another host owns it,
            // so it can be shown again with its page intact.
            HideWideWindowAcrossProcesses();
            string url = ResolveRouteUrl(route);
            CustomTaskPane pane = GetOrCreatePane(window, url);
            pane.Visible = true;
            (pane.Control as WebView2HostControl)?.Navigate(url);
        }

        public void CloseActivePane()
        {
            HideActivePane();
        }

        public void SetTaskPaneWidth(bool isWide, string route = null)
        {
            FireAndForgetSetWideMode(isWide, route);
        }

        public void HideActivePane()
        {
            _wideWindow?.Hide();
            HideWideWindowAcrossProcesses();
            // When the active window's pane can be found, only that pane is hidden; panes of other
            // workbooks keep their visibility.
            var window = TryGetActiveWindow();
            if (window != null && TryGetPaneForWindow(window, out CustomTaskPane pane))
            {
                pane.Visible = false;
                return;
            }

            // No pane is identifiable for an active Excel.Window, so collapse every known pane
            // for this add-in.
            foreach (CustomTaskPane existing in _addIn.CustomTaskPanes)
            {
                try { if (existing.Visible) existing.Visible = false; }
                catch { /* ignore */ }
            }
        }

        private Window TryGetActiveWindow()
        {
            // A COM failure while reading ActiveWindow is treated as no active window.
            try { return _addIn.Application.ActiveWindow; }
            catch (COMException) { return null; }
        }

        private Window ActiveWindowOrCreateDocument()
        {
            var window = TryGetActiveWindow();
            if (window != null) return window;
            // Adds a blank workbook so a pane has a window to attach to. The second lookup can
            // still yield null, and every caller checks for it.
            _addIn.Application.Workbooks.Add();
            return TryGetActiveWindow();
        }

        private static int GetWindowHandle(Window window)
        {
            // Zero stands for "no usable handle" and is never used as a cache key.
            if (window == null) return 0;
            try { return window.Hwnd; }
            catch { return 0; }
        }

        // An Excel.Window wrapper instance is not guaranteed to be the *same* RCW instance
        // across add-in events (e.g. the WindowActivate event handler's argument versus the
        // `ActiveWindow` getter), so COM reference equality alone can wrongly report
        // "no pane for this window" even when one was already created here — which would then
        // Add() a duplicate CyreZo pane on the same window on every activation. HWND is the
        // stable identity.
        private bool TryGetPaneForWindow(Window window, out CustomTaskPane pane)
        {
            pane = null;
            if (window == null) return false;
            int hwnd = GetWindowHandle(window);
            if (hwnd != 0 && _panesByHwnd.TryGetValue(hwnd, out pane)) return true;

            // Fallback for a cache miss, including panes whose window had no handle when they were
            // created.
            foreach (CustomTaskPane candidate in _addIn.CustomTaskPanes)
            {
                try
                {
                    object candidateWindow = candidate.Window;
                    if (candidateWindow is Window w)
                    {
                        int candidateHwnd = GetWindowHandle(w);
                        // When the requested window has no handle, only reference equality can
                        // match, and per the note above that can miss.
                        if ((candidateHwnd != 0 && candidateHwnd == hwnd) || (hwnd == 0 && ReferenceEquals(candidateWindow, window)))
                        {
                            pane = candidate;
                            // Caches the match so the next lookup for this window takes the
                            // dictionary path.
                            if (hwnd != 0) _panesByHwnd[hwnd] = candidate;
                            return true;
                        }
                    }
                }
                catch
                {
                    // A stale/disposed COM reference while enumerating unrelated panes;
                    // keep checking the rest rather than aborting the whole lookup.
                }
            }
            return false;
        }

        private bool HasPaneForWindow(Window window) => TryGetPaneForWindow(window, out _);

        /// <summary>
        /// Reflects only this process's window; a wide window owned by another host counts as not
        /// wide here.
        /// </summary>
        private bool IsCurrentlyWide => _wideWindow != null && _wideWindow.Visible;

        public async Task SetWideMode(bool wide, string route)
        {
            string routeKey = ExtractRouteKey(route);
            if (wide && !_addIn.IsLoggedIn && !IsLocalDocumentsRoute(routeKey))
            {
                // No session and no guest workspace: fall back to the narrow pane (which shows
                // the embedded sign-in) instead of opening the wide window unauthenticated.
                wide = false;
            }
            // A null or empty route never counts as a change and leaves _lastRoute as it is. Keys
            // are compared case-sensitively.
            bool routeChanged = !string.IsNullOrEmpty(route) && routeKey != _lastRoute;
            bool stateChanged = wide != IsCurrentlyWide;
            if (!string.IsNullOrEmpty(route))
            {
                _lastRoute = routeKey;
            }
            // When nothing changed, a wide request still re-shows an existing window, for example
            // a minimized one. A narrow request returns without touching any pane, so
            // SetWideMode(false, null) while already narrow does not show the pane.
            if (!stateChanged && !routeChanged)
            {
                if (wide) _wideWindow?.ShowMaximized();
                return;
            }

            if (wide)
            {
                GalriMex.Office.Shared.Utilities.CrossProcessSingleWindow.LogCallerState(
                    "Excel",
                    wide,
                    routeKey,
                    _wideWindow == null,
                    _addIn.IsLoggedIn);

                // Single CyreZo window across the Office hosts: if another host already
                // has the maximized workspace up, reuse it and stop here.
                if (_wideWindow == null
                    && GalriMex.Office.Shared.Utilities.CrossProcessSingleWindow.TryActivateExisting(
                        WideDocumentWindow.WindowTitle,
                        routeKey))
                {
                    // Another host's window now shows the route. This process creates no window,
                    // yet _lastRoute was already updated above.
                    return;
                }
                // A narrow task pane that was already open for this same workbook is hidden, and
                // its browser storage is handed to the new wide window instead of starting it
                // from scratch.
                var sourceWindow = TryGetActiveWindow();
                CustomTaskPane dockedPane = null;
                if (sourceWindow != null && TryGetPaneForWindow(sourceWindow, out dockedPane))
                {
                    dockedPane.Visible = false;
                }
                // Hide every other narrow pane (other open workbooks each get one too) before the
                // wide window takes over, so only one CyreZo surface is visible at a time.
                foreach (CustomTaskPane existing in _addIn.CustomTaskPanes)
                {
                    try { if (existing.Visible) existing.Visible = false; }
                    catch { /* ignore */ }
                }
                // Created once; both handlers are removed again in HandleWideWindowClosed and
                // CloseWideWindow.
                if (_wideWindow == null)
                {
                    _wideWindow = new WideDocumentWindow();
                    _wideWindow.RouteActivationRequested += HandleCrossProcessRouteActivation;
                    _wideWindow.FormClosed += HandleWideWindowClosed;
                }
                if (_wideControl == null)
                {
                    // The route is given as the initial URL, so this branch makes no Navigate
                    // call.
                    _wideControl = new WebView2HostControl(
                        _configuration,
                        _commandRouter,
                        ResolveRouteUrl(_lastRoute),
                        webViewContextFolder: "ExcelVstoWebView2Wide");
                    _wideWindow.SetHostedControl(_wideControl);
                    // Shown before awaiting Ready, so the window appears while WebView2 is still
                    // starting.
                    ShowWideWindow();
                    // The storage hand-off runs only when both browsers report ready. A false
                    // Ready skips it, and a faulted Ready throws out of SetWideMode.
                    if (await _wideControl.Ready && dockedPane != null && dockedPane.Control is WebView2HostControl dockedControl && await dockedControl.Ready)
                    {
                        string localStorageJson = await dockedControl.ExportLocalStorageAsync();
                        await _wideControl.ImportLocalStorageAsync(localStorageJson);
                        // Reload lets the page start again with the imported storage.
                        _wideControl.Reload();
                    }
                }
                else
                {
                    // An existing control is reused and navigated rather than rebuilt.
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
                var window = ActiveWindowOrCreateDocument();
                if (window == null) return;
                // A new pane loads the route as its initial URL and only an existing pane is
                // navigated, so the route is not loaded twice.
                bool isNew = !HasPaneForWindow(window);
                CustomTaskPane pane = GetOrCreatePane(window, isNew ? ResolveRouteUrl(_lastRoute) : null);
                pane.Visible = true;
                if (!isNew)
                {
                    (pane.Control as WebView2HostControl)?.Navigate(ResolveRouteUrl(_lastRoute));
                }
            }
        }

        /// <summary>
        /// Raised from WideDocumentWindow.WndProc on WM_COPYDATA, so it runs on that window's UI
        /// thread.
        /// </summary>
        private void HandleCrossProcessRouteActivation(string route)
        {
            // Another host process asks the process that owns the wide window to hide it, or
            // to show it at a given route.
            if (GalriMex.Office.Shared.Utilities.CrossProcessSingleWindow.IsHideWideWindowCommand(route))
            {
                _wideWindow?.Hide();
                return;
            }
            string routeKey = ExtractRouteKey(route);
            // For the same key there is no navigation; the window is only shown again.
            if (routeKey != _lastRoute)
            {
                _lastRoute = routeKey;
                _wideControl?.Navigate(ResolveRouteUrl(routeKey));
            }
            ShowWideWindow();
        }

        private void ShowWideWindow()
        {
            _wideWindow.ShowMaximized();
        }

        private void HandleWideWindowClosed(object sender, FormClosedEventArgs e)
        {
            if (!(sender is WideDocumentWindow form))
            {
                return;
            }

            // A close from a window that is no longer the current one leaves the fields alone.
            if (!ReferenceEquals(_wideWindow, form))
            {
                return;
            }

            form.RouteActivationRequested -= HandleCrossProcessRouteActivation;
            form.FormClosed -= HandleWideWindowClosed;
            // The fields are cleared before Dispose, so even if Dispose throws, the next
            // SetWideMode builds a fresh window and control.
            var disposedControl = _wideControl;
            _wideWindow = null;
            _wideControl = null;
            try
            {
                disposedControl?.Dispose();
            }
            catch (Exception ex)
            {
                Trace.WriteLine("[GalriMex Excel] Failed to dispose the closed wide-window control: " + ex);
            }
        }

        private void CloseWideWindow()
        {
            var form = _wideWindow;
            var control = _wideControl;
            // Fields are cleared first and handlers are removed before Close, so
            // HandleWideWindowClosed does not run for this close.
            _wideWindow = null;
            _wideControl = null;
            if (form != null)
            {
                form.RouteActivationRequested -= HandleCrossProcessRouteActivation;
                form.FormClosed -= HandleWideWindowClosed;
                // Detaching first keeps Form.Dispose from disposing the control. The control is
                // disposed once below, even if Close or Dispose throws.
                try { form.ClearHostedControl(); } catch { /* ignore */ }
                try { form.Close(); } catch { /* ignore */ }
                try { form.Dispose(); } catch { /* ignore */ }
            }
            try { control?.Dispose(); }
            catch
            {
            }
        }

        /// <summary>Cross-process single-window: the maximized workspace may be owned by another
        /// host process. If this process owns it, it is hidden here; otherwise the owning window
        /// is told to hide, not to close.</summary>
        private void HideWideWindowAcrossProcesses()
        {
            if (_wideWindow != null)
            {
                _wideWindow.Hide();
                return;
            }
            // Reached only when this process has no wide window; another host's window, if any, is
            // told to hide.
            GalriMex.Office.Shared.Utilities.CrossProcessSingleWindow.TryHideExisting(WideDocumentWindow.WindowTitle);
        }

        /// <summary>Fire-and-forget from a synchronous caller. A failure here (WebView2 never
        /// initialized, e.g.) must not take the whole call down with it.</summary>
        private async void FireAndForgetSetWideMode(bool wide, string route)
        {
            try
            {
                await SetWideMode(wide, route);
            }
            catch (Exception ex)
            {
                Trace.WriteLine("[GalriMex] SetWideMode failed: " + ex);
            }
        }

        public void NotifyEvent(Window window, string eventName, object data = null)
        {
            // Dropped silently when the window has no pane; the wide window never receives it.
            if (window == null || !TryGetPaneForWindow(window, out var pane)) return;
            (pane.Control as WebView2HostControl)?.PostEvent(eventName, data);
        }

        public void BroadcastEvent(string eventName, object data = null)
        {
            // A failing pane does not stop the others. The wide control in this process is reached
            // last; a wide window in another host process is not reached.
            foreach (CustomTaskPane pane in _addIn.CustomTaskPanes)
            {
                try { (pane.Control as WebView2HostControl)?.PostEvent(eventName, data); }
                catch { /* ignore */ }
            }
            _wideControl?.PostEvent(eventName, data);
        }

        public void RequestLogout()
        {
            // Native confirmationless sign-out: every open surface is told and then hidden.
            _addIn.SetLoginState(false, true, false);
            BroadcastEvent("LOGOUT_REQUESTED", null);
            try { _wideWindow?.Hide(); } catch { /* ignore */ }
            HideWideWindowAcrossProcesses();
            foreach (CustomTaskPane pane in _addIn.CustomTaskPanes)
            {
                try { pane.Visible = false; } catch { /* ignore */ }
            }
            ToastNotification.Show("Signed out successfully.", "CyreZo", 2500);
        }

        public void HandleDocumentClosing(Window window, bool isLastDocument)
        {
            if (window != null)
            {
                int hwnd = GetWindowHandle(window);
                if (TryGetPaneForWindow(window, out var pane))
                {
                    try
                    {
                        pane.Visible = false;
                        (pane.Control as IDisposable)?.Dispose();
                        _addIn.CustomTaskPanes.Remove(pane);
                    }
                    catch (Exception ex)
                    {
                        Trace.WriteLine("[GalriMex] Failed to close the task pane for a closing document: " + ex);
                    }
                }
                // Dropped after the lookup, which would otherwise write the handle back.
                if (hwnd != 0) _panesByHwnd.Remove(hwnd);
            }

            // The wide window is shared by all workbooks, so it is closed only with the last
            // document.
            if (isLastDocument)
            {
                CloseWideWindow();
            }
        }

        private string ResolveRouteUrl(string route)
        {
            // The theme is read when the URL is built, so an open page does not follow a later
            // theme change.
            string url = RouteResolver.ResolveRouteUrl(_configuration.WebAppUrl, route, NativeThemeUtility.IsDarkThemeActive() ? "dark" : "light");
            // Flag that the host will import the native session, so the page doesn't bounce
            // to native sign-in.
            if ((_addIn.HasLiveExplicitLogin || _addIn.IsLoggedIn) && !string.IsNullOrEmpty(url))
            {
                var builder = new UriBuilder(url);
                // UriBuilder.Query returns a leading '?' and its setter adds one, so the '?' is
                // trimmed first to avoid "??". For example, "…/x?a=1" becomes
                // "…/x?a=1&nativeSessionActive=1", and with no query the result is
                // "…/x?nativeSessionActive=1".
                string query = builder.Query.TrimStart('?');
                builder.Query = string.IsNullOrEmpty(query)
                    ? "nativeSessionActive=1"
                    : query + "&nativeSessionActive=1";
                url = builder.Uri.ToString();
            }
            return url;
        }

        // ---------------------------------------------------------------
        // ITaskPaneHost — document archive lifecycle
        // ---------------------------------------------------------------

        public Task<DocumentArchiveLifecycleState> GetDocumentArchiveLifecycleStateAsync(string recordId)
            => ExecuteLifecycleScriptAsync(
                recordId,
                "get",
                DocumentArchiveLifecycleBrowserClient.BuildGetStateScript(recordId),
                requireCompleted: false);

        public Task<DocumentArchiveLifecycleState> MarkDocumentArchiveLifecycleCompletedAsync(string recordId)
            => ExecuteLifecycleScriptAsync(
                recordId,
                "complete",
                DocumentArchiveLifecycleBrowserClient.BuildMarkCompletedScript(recordId),
                requireCompleted: true);

        private async Task<DocumentArchiveLifecycleState> ExecuteLifecycleScriptAsync(
            string recordId,
            string operation,
            string script,
            bool requireCompleted)
        {
            // Can create a pane for the active window; that pane stays hidden, since nothing here
            // sets Visible.
            WebView2HostControl control = await GetLifecycleControlAsync();
            string scriptResult = await control.ExecuteScriptAsync(script);
            DocumentArchiveLifecycleBrowserClient.LogResponse("Excel", recordId, operation, scriptResult);
            return requireCompleted
                ? DocumentArchiveLifecycleBrowserClient.ParseCompletedResponse(scriptResult)
                : DocumentArchiveLifecycleBrowserClient.ParseResponse(scriptResult);
        }

        private async Task<WebView2HostControl> GetLifecycleControlAsync()
        {
            Window activeWindow = TryGetActiveWindow();
            if (activeWindow == null)
            {
                throw new InvalidOperationException("No active Excel workbook is available.");
            }

            bool isNewPane = !HasPaneForWindow(activeWindow);
            // A new pane starts on "session-probe"; an existing pane keeps whatever page it
            // already shows.
            CustomTaskPane pane = GetOrCreatePane(
                activeWindow,
                isNewPane ? ResolveRouteUrl("session-probe") : null);
            if (!(pane.Control is WebView2HostControl control))
            {
                throw new InvalidOperationException("The CyreZo browser is unavailable.");
            }

            // Waits up to 10000 ms for the browser, then up to 15000 ms for the page. A Ready that
            // completes false or loses to the delay throws; a faulted Ready rethrows its own
            // exception from the await.
            bool ready = await Task.WhenAny(control.Ready, Task.Delay(10000)) == control.Ready && await control.Ready;
            if (!ready)
            {
                throw new InvalidOperationException("The CyreZo browser could not be initialized.");
            }

            bool pageReady = await Task.WhenAny(control.PageReady, Task.Delay(15000)) == control.PageReady
                && await control.PageReady;
            if (!pageReady)
            {
                throw new InvalidOperationException("The CyreZo browser could not connect to the application.");
            }

            // The native session is imported before every script run. An empty or whitespace
            // snapshot throws before any script runs.
            string nativeSessionJson = AuthSessionSharedService.LoadSessionSnapshot();
            if (string.IsNullOrWhiteSpace(nativeSessionJson))
            {
                throw new InvalidOperationException("Your CyreZo session has expired. Please sign in and try again.");
            }

            await control.ImportLocalStorageAsync(nativeSessionJson);
            return control;
        }

        // ---------------------------------------------------------------
        // Routing helpers
        // ---------------------------------------------------------------

        private static string ExtractRouteKey(string route)
        {
            return RouteResolver.ExtractRouteKey(route);
        }

        private static bool IsLocalDocumentsRoute(string routeKey)
        {
            return string.Equals(routeKey, "local-documents", StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsLoginOnlyRoute(string routeKey)
        {
            return string.Equals(routeKey, "login", StringComparison.OrdinalIgnoreCase);
        }

        private bool CanOpenWideRoute(string routeKey)
        {
            // For example, "templates" opens wide only when signed in, while "local-documents"
            // opens wide even when signed out.
            return WideRouteKeys.Contains(routeKey) && (_addIn.IsLoggedIn || IsLocalDocumentsRoute(routeKey));
        }

        private void WithActivePane(Action<WebView2HostControl> action)
        {
            // Never creates a pane; does nothing when the active window has none.
            var window = TryGetActiveWindow();
            if (window == null || !TryGetPaneForWindow(window, out var pane)) return;
            if (pane.Control is WebView2HostControl control) action(control);
        }

        private CustomTaskPane GetOrCreatePane(Window window, string initialUrl = null)
        {
            // An existing pane is returned as is; initialUrl is used only for a new one.
            if (TryGetPaneForWindow(window, out var existing)) return existing;
            // Every narrow pane starts from the spec width of 475px.
            var control = new WebView2HostControl(_configuration, _commandRouter, initialUrl, webViewContextFolder: "ExcelVstoWebView2");
            var pane = _addIn.CustomTaskPanes.Add(control, "CyreZo", window);
            pane.Width = NarrowPaneWidth;
            pane.DockPosition = MsoCTPDockPosition.msoCTPDockPositionRight;
            // Created hidden so each caller decides visibility; GetLifecycleControlAsync leaves it
            // hidden.
            pane.Visible = false;
            // Fires on every hide, including the programmatic ones in this class (HideActivePane,
            // SetWideMode, RequestLogout), so those hides also complete the profile.
            pane.VisibleChanged += delegate
            {
                if (!pane.Visible)
                {
                    // Closing the pane ends the New-document profile.
                    _addIn.Ribbon?.CompleteNewDocumentProfile();
                }
            };

            int hwnd = GetWindowHandle(window);
            // A window without a handle is not cached and is found later through enumeration.
            if (hwnd != 0) _panesByHwnd[hwnd] = pane;
            return pane;
        }

        public void Dispose()
        {
            try
            {
                // The outer catch covers the enumeration itself failing during shutdown; the inner
                // one isolates each control.
                foreach (CustomTaskPane pane in _addIn.CustomTaskPanes)
                {
                    try { (pane.Control as IDisposable)?.Dispose(); }
                    catch { /* ignore */ }
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine("[GalriMex] Failed to enumerate CustomTaskPanes during shutdown: " + ex);
            }
            _panesByHwnd.Clear();
            CloseWideWindow();
        }
    }
}
