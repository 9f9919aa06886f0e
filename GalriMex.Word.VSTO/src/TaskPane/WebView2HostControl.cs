/*
 * Hosts a WebView2 browser in a WinForms user control for a web task pane, stacked with a loading
 * panel and an error panel, and only one of the three is shown at a time. On Load, InitializeAsync
 * gets a CoreWebView2 environment from an injected provider or a static per-folder cache, wires
 * the browser events, injects an error reporter and an auth snapshot script, navigates, and
 * completes Ready. Navigation results complete PageReady or swap in an inline service-unavailable
 * page. Web messages are handled as client errors or retry requests, or are routed through the
 * command router with the response posted back. Public members marshal to the UI thread with
 * BeginInvoke, and browser process failures either reload the page or rebuild the WebView2 control
 * behind the error panel.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Diagnostics;
using System.Windows.Forms;
using System.Drawing;
using System.Threading.Tasks;
using System.Net;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Newtonsoft.Json.Linq;
using GalriMex.Office.Shared.Auth;
using GalriMex.Office.Shared.Configuration;
using GalriMex.Office.Shared.Services;
using GalriMex.Office.Shared.UI;
using GalriMex.Office.Shared.Models;
using GalriMex.Office.Shared.Utilities;
using GalriMex.Word.VSTO.Commands;

namespace GalriMex.Word.VSTO.TaskPane
{
    /// <summary>
    /// Owns one WebView2 control at a time, and _webView is swapped for a fresh one after a browser
    /// process exit, so code must read the field each time rather than keep a reference.
    /// </summary>
    public class WebView2HostControl : UserControl
    {
        private readonly AddInConfiguration _configuration;
        private readonly CommandRouter _commandRouter;
        private readonly WordWebView2EnvironmentProvider _environmentProvider;
        /// <summary>
        /// Either the constructor argument or, when that is null, the configuration's WebAppUrl; it
        /// is used as the fallback when no later target has been recorded.
        /// </summary>
        private readonly string _initialUrl;
        /// <summary>
        /// Subfolder name under LocalApplicationData used to build the user-data folder when no
        /// environment provider is given, matching the path WarmUpEnvironmentAsync builds.
        /// </summary>
        private readonly string _userDataFolderName;
        /// <summary>
        /// Sampled once in the constructor, so a theme change while the pane is open does not
        /// recolor these controls.
        /// </summary>
        private readonly bool _isDark;
        /// <summary>
        /// Static, so every control in the process shares it; keys are user-data folder paths
        /// compared case-insensitively, and values are tasks so concurrent callers await one
        /// creation instead of each starting their own.
        /// </summary>
        private static readonly ConcurrentDictionary<string, Task<CoreWebView2Environment>> _environmentCache =
            new ConcurrentDictionary<string, Task<CoreWebView2Environment>>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// The same options object is passed to every CreateAsync call, including the per-process
        /// fallback folder.
        /// </summary>
        private static readonly CoreWebView2EnvironmentOptions _environmentOptions =
            new CoreWebView2EnvironmentOptions
            {
                AdditionalBrowserArguments = "--disable-gpu --allow-insecure-localhost"
            };
        /// <summary>
        /// Returns one shared environment per user-data folder: the caller whose
        /// TaskCompletionSource wins GetOrAdd creates it and completes that task, and every later
        /// caller awaits the same task. Faulted or cancelled entries are evicted so the next call
        /// starts a fresh attempt. The result may come from a proc_&lt;pid&gt; subfolder, yet it is
        /// still cached under the original folder key, so later callers for that folder get the
        /// fallback environment too.
        /// </summary>
        private static async Task<CoreWebView2Environment> GetOrCreateEnvironmentAsync(string userDataFolder)
        {
            // Reuse an in-flight or successful shared task. Completed faults/cancellations are evicted below.
            if (_environmentCache.TryGetValue(userDataFolder, out var existingTask))
            {
                // Removing through ICollection with a key/value pair deletes the entry only while
                // it still holds this exact task, so a replacement another caller already stored
                // is left alone, unlike a key-only TryRemove.
                if (existingTask.IsFaulted || existingTask.IsCanceled)
                {
                    ((ICollection<KeyValuePair<string, Task<CoreWebView2Environment>>>)_environmentCache).Remove(new KeyValuePair<string, Task<CoreWebView2Environment>>(userDataFolder, existingTask));
                }
                else
                {
                    try
                    {
                        // An in-flight task can still fault while it is awaited. The catch evicts
                        // that task only, never a newer entry another waiter already added, and
                        // this caller goes on to create or share a new one.
                        return await existingTask;
                    }
                    catch
                    {
                        ((ICollection<KeyValuePair<string, Task<CoreWebView2Environment>>>)_environmentCache).Remove(new KeyValuePair<string, Task<CoreWebView2Environment>>(userDataFolder, existingTask));
                    }
                }
            }

            // The task is published before creation starts, so callers arriving while CreateAsync
            // is still running share this attempt.
            var tcs = new TaskCompletionSource<CoreWebView2Environment>();
            // GetOrAdd hands back whatever task is already stored when another caller got there
            // first, so at most one caller at a time creates for a folder.
            var added = _environmentCache.GetOrAdd(userDataFolder, tcs.Task);

            // Reference equality with our own task is what tells this caller it owns creation;
            // otherwise it only waits on the winner's task.
            if (added == tcs.Task)
            {
                try
                {
                    CoreWebView2Environment envResult = null;
                    // After the loop, envResult null with lastEx set means every attempt on the
                    // main folder failed.
                    Exception lastEx = null;

                    // Retry loop to handle transient file locking errors 
                    // (e.g., HRESULT 0x800700AA) during environment initialization.
                    for (int attempt = 1; attempt <= 3; attempt++)
                    {
                        try
                        {
                            // Up to three attempts on the main folder; the first success breaks
                            // out with envResult set.
                            envResult = await CoreWebView2Environment.CreateAsync(null, userDataFolder, _environmentOptions);
                            break; // Success!
                        }
                        catch (Exception ex)
                        {
                            // Kept so the main-folder error, not a later fallback error, is what
                            // the caller finally sees.
                            lastEx = ex;
                            // If it's a file locking error, and we have retries left, wait and retry
                            if (attempt < 3 && (ex.HResult == unchecked((int)0x800700AA) || ex.Message.Contains("0x800700AA") || ex.Message.Contains("resource is in use")))
                            {
                                // Linear backoff: 300 ms after attempt 1 and 600 ms after attempt
                                // 2; a locking failure on attempt 3 fails the attempt < 3 test and
                                // breaks without waiting.
                                await Task.Delay(300 * attempt);
                                continue;
                            }
                            // Any other error stops retrying at once and goes to the fallback
                            // folder with lastEx set.
                            break;
                        }
                    }

                    // If all retries in the main folder failed, fallback to a PID-suffixed folder
                    if (envResult == null && lastEx != null)
                    {
                        // Try to fallback to a PID-suffixed folder if main folder is locked
                        try
                        {
                            // The fallback folder sits inside the main one and carries the current
                            // process id, so a second process holding the main folder does not
                            // block this one.
                            string fallbackFolder = Path.Combine(userDataFolder, "proc_" + Process.GetCurrentProcess().Id);
                            envResult = await CoreWebView2Environment.CreateAsync(null, fallbackFolder, _environmentOptions);
                        }
                        catch
                        {
                            // When the fallback also fails, the main-folder error is rethrown into
                            // the outer catch, which evicts the entry and faults the shared task.
                            throw lastEx;
                        }
                    }

                    // Completing the source wakes every caller already awaiting this folder's
                    // entry with the same environment.
                    tcs.TrySetResult(envResult);
                    return envResult;
                }
                catch (Exception ex)
                {
                    // The entry is evicted before the task is faulted, so a waiter that sees the
                    // fault and calls again finds no stale entry and starts a new attempt.
                    _environmentCache.TryRemove(userDataFolder, out _);
                    tcs.TrySetException(ex);
                    // Rethrown so the owning caller fails the same way its waiters do.
                    throw;
                }
            }

            // A non-owner awaits the winner's task; a fault there propagates to this caller
            // without a retry of its own.
            return await added;
        }

        /// <summary>
        /// Lets a caller start environment creation before any control loads; a control later built
        /// with the same folder name and no provider finds the cached task and skips the wait.
        /// </summary>
        public static Task<CoreWebView2Environment> WarmUpEnvironmentAsync(string userDataFolderName)
        {
            var baseDir = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            var folder = Path.Combine(baseDir, "GalriMex", userDataFolderName);
            return GetOrCreateEnvironmentAsync(folder);
        }
        /// <summary>
        /// Completed only by InitializeAsync: true once navigation has been started, false when
        /// initialization throws. TrySetResult keeps the first answer, so re-initializing through
        /// Retry never changes it.
        /// </summary>
        private readonly TaskCompletionSource<bool> _readyTcs = new TaskCompletionSource<bool>();
        /// <summary>
        /// True means the browser was set up and navigation began, not that the page loaded;
        /// PageReady reports the load.
        /// </summary>
        public Task<bool> Ready => _readyTcs.Task;

        /// <summary>
        /// A completed source is replaced before each Navigate, so read PageReady after starting a
        /// navigation. An unfinished one carries over to the next navigation, so a task fetched
        /// earlier still gets an answer. Reload does not replace it.
        /// </summary>
        private TaskCompletionSource<bool> _pageReadyTcs = new TaskCompletionSource<bool>();
        public Task<bool> PageReady => _pageReadyTcs.Task;

        /// <summary>
        /// Not readonly because RecreateWebViewControl and EnsureWebViewControl replace it.
        /// </summary>
        private WebView2 _webView;
        private readonly Panel _errorPanel;
        private readonly Label _errorTitle;
        private readonly Label _errorLabel;
        private readonly Button _retryButton;
        private readonly Panel _loadingPanel;
        private readonly Label _loadingTitle;
        private readonly Label _loadingLabel;
        private readonly CircularLoaderControl _loadingSpinner;
        /// <summary>
        /// Target used by retries, the fallback page and initialization; set by Navigate and
        /// RetryConnectionAsync, not by redirects or navigations the page starts itself.
        /// </summary>
        private string _lastAttemptedUrl;
        /// <summary>
        /// Started by this control before each Navigate and cleared on completion, so it is null
        /// for page-initiated navigations, and the elapsed time may then be missing.
        /// </summary>
        private Stopwatch _navigationStopwatch;
        /// <summary>
        /// Set just before the fallback HTML is loaded and cleared when a real navigation starts or
        /// any navigation completes without error; it stops a failing fallback page from being
        /// replaced by itself again.
        /// </summary>
        private bool _isShowingServiceUnavailablePage;
        /// <summary>
        /// Id of the most recently started navigation, used to ignore the cancelled completion of a
        /// navigation that a newer one superseded.
        /// </summary>
        private ulong _navigationId;
        /// <summary>
        /// Read only by the shared-environment exit handler, so a notification after disposal does
        /// not rebuild controls.
        /// </summary>
        private bool _disposed;

        /// <summary>
        /// Builds every child control at once, but the browser is not initialized until the Load
        /// event runs InitializeAsync.
        /// </summary>
        public WebView2HostControl(AddInConfiguration configuration, CommandRouter commandRouter, string initialUrl = null, string userDataFolderName = "WordVstoWebView2", WordWebView2EnvironmentProvider environmentProvider = null)
        {
            _configuration = configuration;
            _commandRouter = commandRouter;
            _environmentProvider = environmentProvider;
            // An explicit initialUrl takes precedence; configuration.WebAppUrl is read only when
            // it is null.
            _initialUrl = initialUrl ?? configuration.WebAppUrl;
            _lastAttemptedUrl = _initialUrl;
            _userDataFolderName = userDataFolderName;
            _isDark = NativeThemeUtility.IsDarkThemeActive();

            // Dark theme uses a dark slate background and light text; light theme uses white with
            // dark text.
            var bgBase = _isDark ? Color.FromArgb(15, 23, 42) : Color.White;
            var textBase = _isDark ? Color.FromArgb(241, 245, 249) : Color.FromArgb(30, 41, 59);
            var textMuted = _isDark ? Color.FromArgb(148, 163, 184) : Color.FromArgb(71, 85, 105);

            this.Dock = DockStyle.Fill;
            this.BackColor = bgBase;

            // Created hidden; it only becomes visible through HideLoading or the fallback page.
            _webView = CreateWebViewControl(bgBase);

            // Loading panel
            _loadingPanel = new Panel
            {
                Dock = DockStyle.Fill,
                Visible = true,
                Padding = new Padding(20),
                BackColor = bgBase
            };

            // The 36 px spinner at x=20 ends at x=56, so the labels at x=68 leave a 12 px gap
            // after it.
            _loadingSpinner = new CircularLoaderControl
            {
                Size = new Size(36, 36),
                Location = new Point(20, 24),
                SpinnerColor = Color.FromArgb(5, 150, 105),
                TrackColor = _isDark ? Color.FromArgb(51, 65, 85) : Color.FromArgb(226, 232, 240),
                StrokeWidth = 3.5f
            };

            _loadingTitle = new Label
            {
                Text = "Starting CyreZo",
                Font = new Font("Segoe UI", 11.5f, FontStyle.Bold),
                ForeColor = textBase,
                AutoSize = true,
                Location = new Point(68, 20)
            };

            _loadingLabel = new Label
            {
                Text = "Preparing the embedded browser...",
                Font = new Font("Segoe UI", 9f, FontStyle.Regular),
                ForeColor = textMuted,
                AutoSize = true,
                Location = new Point(68, 44)
            };

            // Error panel
            _errorPanel = new Panel
            {
                Dock = DockStyle.Fill,
                Visible = false,
                Padding = new Padding(20),
                BackColor = bgBase,
                AutoScroll = true
            };

            _errorTitle = new Label
            {
                Text = "CyreZo Office Add-in Services",
                Font = new Font("Segoe UI", 11.5f, FontStyle.Bold),
                ForeColor = textBase,
                AutoSize = true,
                Location = new Point(20, 20)
            };

            _errorLabel = new Label
            {
                Font = new Font("Segoe UI", 9f, FontStyle.Regular),
                ForeColor = textMuted,
                Location = new Point(20, 52),
                Size = new Size(320, 200),
                Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right
            };

            // y=260 places the button just under the error label, which spans y=52 to 252.
            _retryButton = new Button
            {
                Text = "Retry Connection",
                Font = new Font("Segoe UI", 9.5f, FontStyle.Regular),
                BackColor = Color.FromArgb(5, 150, 105), // Emerald green primary
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Size = new Size(150, 34),
                Location = new Point(20, 260),
                Cursor = Cursors.Hand
            };
            _retryButton.FlatAppearance.BorderSize = 0;
            // The button stays disabled for the whole retry so repeated clicks cannot start
            // overlapping initializations or navigations.
            _retryButton.Click += async (s, e) =>
            {
                _retryButton.Enabled = false;
                _retryButton.Text = "Checking...";
                await RetryConnectionAsync();
                _retryButton.Enabled = true;
                _retryButton.Text = "Retry Connection";
            };

            _errorPanel.Controls.Add(_errorTitle);
            _errorPanel.Controls.Add(_errorLabel);
            _errorPanel.Controls.Add(_retryButton);

            _loadingPanel.Controls.Add(_loadingSpinner);
            _loadingPanel.Controls.Add(_loadingTitle);
            _loadingPanel.Controls.Add(_loadingLabel);

            // Add order does not decide what shows: only the loading panel starts visible, and
            // each Show or Hide method brings the element it reveals to the front.
            Controls.Add(_webView);
            Controls.Add(_loadingPanel);
            Controls.Add(_errorPanel);

            if (_environmentProvider != null)
            {
                // Subscribed for the control's lifetime and removed in Dispose, since the provider
                // can outlive this control.
                _environmentProvider.BrowserProcessExited += OnEnvironmentBrowserProcessExited;
            }

            // Deferred to Load so initialization runs on the UI thread once the control has a
            // handle.
            this.Load += async (sender, e) =>
            {
                await InitializeAsync();
            };
        }

        /// <summary>
        /// Runs at Load and again from RetryConnectionAsync whenever no CoreWebView2 exists.
        /// Handlers and document scripts are set up only when the core is created, so each new
        /// WebView2 control gets them exactly once. Exceptions never escape: they end in the error
        /// panel and a false Ready.
        /// </summary>
        private async Task InitializeAsync()
        {
            var startup = Stopwatch.StartNew();
            try
            {
                // After a browser exit _webView may have been rebuilt or disposed; this creates a
                // control only when none is live.
                EnsureWebViewControl();
                ShowLoading("Preparing the embedded browser...");
                var env = await GetEnvironmentAsync();

                // A control whose core already exists skips setup and goes straight to navigation.
                if (_webView.CoreWebView2 == null)
                {
                    ShowLoading("Initializing WebView2...");
                    var ensureSw = Stopwatch.StartNew();
                    await _webView.EnsureCoreWebView2Async(env);
                    ensureSw.Stop();
                    Trace.WriteLine("[GalriMex] WebView2 EnsureCoreWebView2Async completed in " + ensureSw.ElapsedMilliseconds + "ms. SharedProfile=" + (_environmentProvider != null));

                    // Register event handlers
                    _webView.CoreWebView2.WebMessageReceived += OnWebMessageReceived;
                    _webView.CoreWebView2.NavigationStarting += OnNavigationStarting;
                    _webView.CoreWebView2.NavigationCompleted += OnNavigationCompleted;
                    _webView.CoreWebView2.NewWindowRequested += OnNewWindowRequested;
                    _webView.CoreWebView2.ProcessFailed += OnProcessFailed;
                    _webView.CoreWebView2.ServerCertificateErrorDetected += OnServerCertificateErrorDetected;

                    // Installed before the first Navigate so the reporter is present in the very
                    // first document.
                    await InstallClientErrorReporterAsync();

                    // Sync Word-owned auth snapshot into the WebView2 localStorage.
                    var sessionSnapshot = AuthSessionSharedService.LoadSessionSnapshot();
                    // The snapshot is spliced into the script as a JavaScript literal, so it must
                    // be valid JSON object text; U+2028 and U+2029 are escaped because older
                    // JavaScript engines treat them as line breaks inside string literals.
                    if (!string.IsNullOrEmpty(sessionSnapshot))
                    {
                        string escapedSnapshot = sessionSnapshot.Replace("\u2028", "\\u2028").Replace("\u2029", "\\u2029");
                        // The script runs in every new document and only sets keys that
                        // localStorage lacks, so values the page already stored win over the
                        // snapshot; any script error is swallowed.
                        string script = "(function(){try{var d=" + escapedSnapshot + ";" +
                                        "for(var k in d){if(!window.localStorage.getItem(k)) window.localStorage.setItem(k, d[k]);}" +
                                        "}catch(e){}})();";
                        await _webView.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(script);
                    }
                }

                // Prefers the last attempted target, so re-initializing after a failure returns to
                // where the pane was heading rather than to the first URL.
                string navUrl = !string.IsNullOrEmpty(_lastAttemptedUrl) ? _lastAttemptedUrl : _initialUrl;
                ShowLoading("Loading CyreZo...");
                if (!string.IsNullOrEmpty(navUrl) && _webView.CoreWebView2 != null)
                {
                    // Only a completed source is replaced, so a PageReady task fetched before this
                    // navigation still gets this navigation's answer.
                    if (_pageReadyTcs.Task.IsCompleted) _pageReadyTcs = new TaskCompletionSource<bool>();
                    _navigationStopwatch = Stopwatch.StartNew();
                    _webView.CoreWebView2.Navigate(navUrl);
                }

                startup.Stop();
                Trace.WriteLine("[GalriMex] WebView2HostControl initialized in " + startup.ElapsedMilliseconds + "ms. InitialUrl=" + navUrl + ", SharedProfile=" + (_environmentProvider != null));
                // Reached even when no navigation ran because the URL was empty or the core is
                // missing; Ready is still true.
                _readyTcs.TrySetResult(true);
            }
            catch (Exception ex)
            {
                startup.Stop();
                // The error panel shows the initial URL and configuration values alongside the
                // exception message.
                ShowError($"Service URL: {_initialUrl}\nEnvironment: {_configuration.Environment}\nAPI Base: {_configuration.ApiBaseUrl}\n\nStatus: Initialization Error\n{ex.Message}");
                Trace.WriteLine("[GalriMex] WebView2 initialization failed after " + startup.ElapsedMilliseconds + "ms: " + ex);
                _readyTcs.TrySetResult(false);
            }
        }

        /// <summary>
        /// The provider's shared environment is used when one was injected; otherwise the static
        /// cache keyed by the same folder path WarmUpEnvironmentAsync builds.
        /// </summary>
        private async Task<CoreWebView2Environment> GetEnvironmentAsync()
        {
            if (_environmentProvider != null)
            {
                return await _environmentProvider.GetEnvironmentAsync();
            }

            string baseDir = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            string userDataFolder = Path.Combine(baseDir, "GalriMex", _userDataFolderName);

            var envStart = Stopwatch.StartNew();
            var environment = await GetOrCreateEnvironmentAsync(userDataFolder);
            envStart.Stop();
            Trace.WriteLine("[GalriMex] WebView2 environment resolved in " + envStart.ElapsedMilliseconds + "ms. UserDataFolder=" + userDataFolder);
            return environment;
        }

        /// <summary>
        /// Returns an uninitialized, hidden control that is not yet in Controls; callers add it and
        /// fix the z-order.
        /// </summary>
        private static WebView2 CreateWebViewControl(Color backColor)
        {
            return new WebView2
            {
                Dock = DockStyle.Fill,
                Visible = false,
                DefaultBackgroundColor = backColor
            };
        }

        /// <summary>
        /// Builds a replacement only when the field is null or disposed, without detaching or
        /// disposing anything, unlike RecreateWebViewControl.
        /// </summary>
        private void EnsureWebViewControl()
        {
            if (_webView != null && !_webView.IsDisposed)
            {
                return;
            }

            _webView = CreateWebViewControl(this.BackColor);
            this.Controls.Add(_webView);
            // The new control goes to the back and both panels to the front, so whichever panel is
            // visible keeps covering it.
            _webView.SendToBack();
            _loadingPanel.BringToFront();
            _errorPanel.BringToFront();
        }

        /// <summary>
        /// Swaps the current WebView2 for a fresh, uninitialized one: detach handlers, remove and
        /// dispose the old control, add a new one behind the panels. The new control has no core,
        /// so Navigate, Reload and PostEvent do nothing until Retry runs InitializeAsync again.
        /// </summary>
        private void RecreateWebViewControl()
        {
            if (InvokeRequired)
            {
                try
                {
                    // Queued rather than run; a ShowError called right after from the same thread
                    // is queued behind it and so applies once the new control is in place.
                    BeginInvoke((Action)RecreateWebViewControl);
                }
                catch (Exception ex)
                {
                    Trace.WriteLine("[GalriMex] RecreateWebViewControl BeginInvoke failed: " + ex);
                }
                return;
            }

            var oldWebView = _webView;
            try
            {
                // Detaching is wrapped on its own so a failure here still lets the old control be
                // removed and replaced.
                if (oldWebView?.CoreWebView2 != null)
                {
                    oldWebView.CoreWebView2.WebMessageReceived -= OnWebMessageReceived;
                    oldWebView.CoreWebView2.NavigationStarting -= OnNavigationStarting;
                    oldWebView.CoreWebView2.NavigationCompleted -= OnNavigationCompleted;
                    oldWebView.CoreWebView2.NewWindowRequested -= OnNewWindowRequested;
                    oldWebView.CoreWebView2.ProcessFailed -= OnProcessFailed;
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine("[GalriMex] WebView2 event detach during recreate failed: " + ex);
            }

            try
            {
                if (oldWebView != null)
                {
                    this.Controls.Remove(oldWebView);
                    oldWebView.Dispose();
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine("[GalriMex] Old WebView2 disposal during recreate failed: " + ex);
            }

            _webView = CreateWebViewControl(this.BackColor);
            this.Controls.Add(_webView);
            _webView.SendToBack();
            _loadingPanel.BringToFront();
            _errorPanel.BringToFront();
        }

        /// <summary>
        /// Adds a script to every new document that posts CLIENT_ERROR messages for uncaught errors
        /// and unhandled promise rejections; TryHandleClientError turns those into the error panel.
        /// The window flag keeps it to one set of listeners per document, and nothing is installed
        /// without a core.
        /// </summary>
        private async Task InstallClientErrorReporterAsync()
        {
            if (_webView?.CoreWebView2 == null) return;

            await _webView.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(@"
(() => {
  if (window.__cyreZoErrorReporterInstalled) return;
  window.__cyreZoErrorReporterInstalled = true;

  function report(message, source, line, column, error) {
    try {
      if (!window.chrome || !window.chrome.webview) return;
      window.chrome.webview.postMessage({
        kind: 'CLIENT_ERROR',
        message: String(message || 'Unknown JavaScript error'),
        source: source || '',
        line: line || 0,
        column: column || 0,
        stack: error && error.stack ? String(error.stack) : ''
      });
    } catch (_) {}
  }

  window.addEventListener('error', function (event) {
    report(event.message, event.filename, event.lineno, event.colno, event.error);
  });

  window.addEventListener('unhandledrejection', function (event) {
    var reason = event.reason;
    report(reason && reason.message ? reason.message : reason, '', 0, 0, reason);
  });
})();
");
        }

        /// <summary>
        /// Returns localStorage as JSON object text, or "{}" when there is no browser or anything
        /// fails; calls from other threads are bounced to the UI thread and awaited.
        /// </summary>
        public async Task<string> ExportLocalStorageAsync()
        {
            if (InvokeRequired)
            {
                var tcs = new TaskCompletionSource<string>();
                try
                {
                    // The async lambda becomes async void, so its own try/catch is the only path
                    // that moves the result or error into tcs for the waiting caller.
                    BeginInvoke((Action)(async () =>
                    {
                        try
                        {
                            string res = await ExportLocalStorageAsync();
                            tcs.TrySetResult(res);
                        }
                        catch (Exception ex) { tcs.TrySetException(ex); }
                    }));
                    return await tcs.Task;
                }
                catch (Exception ex)
                {
                    Trace.WriteLine("[GalriMex] ExportLocalStorageAsync BeginInvoke failed: " + ex);
                    return "{}";
                }
            }

            try
            {
                if (_webView?.CoreWebView2 == null) return "{}";
                // Object.assign copies the stored items into a plain object, so only localStorage
                // entries are serialized.
                string js = "JSON.stringify(Object.assign({}, window.localStorage))";
                string res = await _webView.CoreWebView2.ExecuteScriptAsync(js);
                // ExecuteScriptAsync returns its result JSON-encoded, so the stringified object
                // arrives as a JSON string literal and must be unwrapped; for example {a:"1"}
                // comes back as "{\"a\":\"1\"}" and becomes {"a":"1"}, while a "null" result maps
                // to "{}".
                return Newtonsoft.Json.JsonConvert.DeserializeObject<string>(res) ?? "{}";
            }
            catch (Exception ex)
            {
                Trace.WriteLine("[GalriMex] ExportLocalStorageAsync failed: " + ex);
                return "{}";
            }
        }

        /// <summary>
        /// Unlike the other public members, this one throws when there is no browser or the script
        /// fails, and off-thread callers receive that exception through tcs.
        /// </summary>
        public async Task<string> ExecuteScriptAsync(string script)
        {
            if (InvokeRequired)
            {
                var tcs = new TaskCompletionSource<string>();
                BeginInvoke((Action)(async () =>
                {
                    try
                    {
                        var result = await ExecuteScriptAsync(script);
                        tcs.TrySetResult(result);
                    }
                    catch (Exception ex) { tcs.TrySetException(ex); }
                }));
                return await tcs.Task;
            }

            if (_webView?.CoreWebView2 == null) throw new InvalidOperationException("CyreZo browser is not ready.");

            // Use CDP instead of ExecuteScriptAsync because CDP lets us surface
            // exceptionDetails (e.g. syntax error, ReferenceError).
            string cdpParams = Newtonsoft.Json.JsonConvert.SerializeObject(new
            {
                expression = script,
                awaitPromise = true,
                returnByValue = true
            });

            // awaitPromise makes a returned promise settle before the reply, and returnByValue
            // puts the result itself in result.value instead of a remote object reference.
            string cdpRaw = await _webView.CoreWebView2.CallDevToolsProtocolMethodAsync("Runtime.evaluate", cdpParams);
            var cdpResponse = Newtonsoft.Json.Linq.JObject.Parse(cdpRaw);
            var exceptionDetails = cdpResponse["exceptionDetails"] as Newtonsoft.Json.Linq.JObject;
            if (exceptionDetails != null)
            {
                // The exception's text field is used as the message, or a default when it is
                // absent.
                string exText = exceptionDetails.Value<string>("text") ?? "CyreZo JavaScript execution failed.";
                throw new InvalidOperationException(exText);
            }

            var resultToken = cdpResponse["result"] as Newtonsoft.Json.Linq.JObject;
            var valueToken = resultToken?["value"];
            // A result without a value field, for example an undefined result, is reported as an
            // error carrying the result's description.
            if (valueToken == null)
            {
                string desc = resultToken?.Value<string>("description") ?? "CyreZo did not return a script result.";
                throw new InvalidOperationException(desc);
            }

            // Strings come back raw and other values as compact JSON: "hi" gives hi, 42 gives 42,
            // and {a:1} gives {"a":1}.
            return valueToken.Type == Newtonsoft.Json.Linq.JTokenType.String
                ? valueToken.Value<string>()
                : valueToken.ToString(Newtonsoft.Json.Formatting.None);
        }

        /// <summary>
        /// Writes every key of a JSON object into localStorage, overwriting existing values, unlike
        /// the startup snapshot script, which only fills missing keys; failures are logged and
        /// never thrown.
        /// </summary>
        public async Task ImportLocalStorageAsync(string json)
        {
            if (InvokeRequired)
            {
                var tcs = new TaskCompletionSource<bool>();
                try
                {
                    BeginInvoke((Action)(async () =>
                    {
                        try
                        {
                            await ImportLocalStorageAsync(json);
                            tcs.TrySetResult(true);
                        }
                        catch (Exception ex) { tcs.TrySetException(ex); }
                    }));
                    await tcs.Task;
                }
                catch (Exception ex)
                {
                    Trace.WriteLine("[GalriMex] ImportLocalStorageAsync BeginInvoke failed: " + ex);
                }
                return;
            }

            try
            {
                // Null, empty and "{}" input are skipped because there is nothing to write.
                if (_webView?.CoreWebView2 == null || string.IsNullOrEmpty(json) || json == "{}") return;
                // The JSON is spliced in as a literal argument, so it must be valid object text;
                // the line-separator escaping matches the startup snapshot script.
                string escapedJson = json.Replace("\u2028", "\\u2028").Replace("\u2029", "\\u2029");
                string js = "(function(d){for (var k in d) window.localStorage.setItem(k, d[k]);})(" + escapedJson + ");";
                await _webView.CoreWebView2.ExecuteScriptAsync(js);
            }
            catch (Exception ex)
            {
                Trace.WriteLine("[GalriMex] ImportLocalStorageAsync failed: " + ex);
            }
        }

        /// <summary>
        /// Records the target before marshaling, so it is kept even when the browser is not ready
        /// yet; a null or empty url re-navigates to the last attempted target.
        /// </summary>
        public void Navigate(string url)
        {
            if (!string.IsNullOrEmpty(url))
            {
                _lastAttemptedUrl = url;
            }

            if (InvokeRequired)
            {
                try
                {
                    // The marshaled call records the same url again, which changes nothing.
                    BeginInvoke((Action)(() => { Navigate(url); }));
                }
                catch (Exception ex)
                {
                    Trace.WriteLine("[GalriMex] Navigate BeginInvoke failed: " + ex);
                }
                return;
            }
            try
            {
                // Without a browser only the target is recorded: before initialization the
                // loading panel is already up, and after a failed one (or once the browser exited)
                // the error panel with Retry Connection stays.
                if (_webView?.CoreWebView2 == null) return;
                ShowLoading("Loading CyreZo...");
                // Same rule as in InitializeAsync: only a completed PageReady source is replaced
                // before navigating.
                if (_pageReadyTcs.Task.IsCompleted) _pageReadyTcs = new TaskCompletionSource<bool>();
                _navigationStopwatch = Stopwatch.StartNew();
                _webView.CoreWebView2.Navigate(string.IsNullOrEmpty(url) ? _lastAttemptedUrl : url);
            }
            catch (Exception ex) { Trace.WriteLine("[GalriMex] Navigate failed: " + ex); }
        }

        /// <summary>
        /// Reloads without touching PageReady or the stopwatch. The loading panel is shown only
        /// before initialization finished or while the browser is hidden, so reloading a visible
        /// page does not flash; NavigationCompleted hides it again.
        /// </summary>
        public void Reload()
        {
            if (InvokeRequired)
            {
                try
                {
                    BeginInvoke((Action)(() => { Reload(); }));
                }
                catch (Exception ex)
                {
                    Trace.WriteLine("[GalriMex] Reload BeginInvoke failed: " + ex);
                }
                return;
            }
            try
            {
                if (_webView?.CoreWebView2 == null) return;
                if (!_readyTcs.Task.IsCompleted || !_webView.Visible)
                {
                    ShowLoading("Refreshing CyreZo...");
                }
                _webView.CoreWebView2.Reload();
            }
            catch (Exception ex) { Trace.WriteLine("[GalriMex] Reload failed: " + ex); }
        }

        /// <summary>
        /// Wraps the name and data in a BridgeEvent and posts it as a JSON message; with no browser
        /// the event is dropped silently.
        /// </summary>
        public void PostEvent(string eventName, object data = null)
        {
            if (InvokeRequired)
            {
                try
                {
                    BeginInvoke((Action)(() => { PostEvent(eventName, data); }));
                }
                catch (Exception ex)
                {
                    Trace.WriteLine("[GalriMex] PostEvent BeginInvoke failed: " + ex);
                }
                return;
            }
            try
            {
                if (_webView?.CoreWebView2 == null) return;
                _webView.CoreWebView2.PostWebMessageAsJson(JsonUtility.Serialize(new BridgeEvent
                {
                    Event = eventName,
                    Data = data
                }));
            }
            catch (Exception ex) { Trace.WriteLine("[GalriMex] PostEvent failed: " + ex); }
        }

        /// <summary>
        /// Records the id for every navigation, including the skipped ones below, so cancelled
        /// completions of older navigations can be recognized.
        /// </summary>
        private void OnNavigationStarting(object sender, CoreWebView2NavigationStartingEventArgs e)
        {
            _navigationId = e.NavigationId;
            // Empty, data: and about:blank navigations leave the fallback-page flag as it is and
            // are always allowed.
            if (string.IsNullOrEmpty(e.Uri) || e.Uri.StartsWith("data:") || e.Uri.StartsWith("about:blank"))
                return;

            // Any other navigation means the pane is leaving the fallback page.
            _isShowingServiceUnavailablePage = false;

            if (IsApprovedOrigin(e.Uri))
                return;

            // Navigations to an unapproved origin are cancelled in the pane and handed to the
            // system browser, which accepts only http and https.
            e.Cancel = true;
            OpenInDefaultBrowser(e.Uri);
        }

        /// <summary>
        /// Completions of superseded navigations are ignored. Real failures load the fallback page,
        /// and success or a cancellation of the latest navigation reveals the browser. PageReady
        /// gets true only on success.
        /// </summary>
        private void OnNavigationCompleted(object sender, CoreWebView2NavigationCompletedEventArgs e)
        {
            // An earlier navigation cancelled by a newer one is not this page's answer.
            if (e.WebErrorStatus == CoreWebView2WebErrorStatus.OperationCanceled && e.NavigationId != _navigationId)
                return;
            // Null for navigations this control did not start, so the log leaves out the duration.
            long? elapsedMs = _navigationStopwatch?.ElapsedMilliseconds;
            _navigationStopwatch = null;

            if (!e.IsSuccess && e.WebErrorStatus != CoreWebView2WebErrorStatus.OperationCanceled)
            {
                // Without this check a failing fallback page would load the fallback page again,
                // in a loop.
                if (_isShowingServiceUnavailablePage)
                {
                    Trace.WriteLine(string.Format("[GalriMex] Service-unavailable fallback page itself failed to complete (status: {0}) — not retrying automatically.", e.WebErrorStatus));
                    _pageReadyTcs.TrySetResult(false);
                    return;
                }

                Trace.WriteLine(string.Format("[GalriMex] Navigation to {0} failed with status: {1}", _lastAttemptedUrl, e.WebErrorStatus)
                    + (elapsedMs.HasValue ? string.Format(" after {0}ms", elapsedMs.Value) : ""));
                // PageReady is answered false here, so a later success of the fallback page itself
                // does not change it.
                ShowServiceUnavailableHtml(_lastAttemptedUrl, e.WebErrorStatus.ToString());
                _pageReadyTcs.TrySetResult(false);
            }
            else
            {
                // Also reached when the latest navigation was cancelled; the browser is shown and
                // PageReady gets false.
                HideLoading();
                _isShowingServiceUnavailablePage = false;
                _pageReadyTcs.TrySetResult(e.IsSuccess);
                Trace.WriteLine("[GalriMex] Navigation completed for " + _lastAttemptedUrl + (elapsedMs.HasValue ? " in " + elapsedMs.Value + "ms" : "") + ". Success=" + e.IsSuccess);
            }
        }

        /// <summary>
        /// Every new-window request is suppressed and handed to the system browser, with no origin
        /// check.
        /// </summary>
        private void OnNewWindowRequested(object sender, CoreWebView2NewWindowRequestedEventArgs e)
        {
            e.Handled = true;
            OpenInDefaultBrowser(e.Uri);
        }

        /// <summary>
        /// Matches on the kind's name: any kind containing RenderProcess reloads in place, and any
        /// containing BrowserProcess drops the provider's environment, rebuilds the control and
        /// shows the error panel. Other kinds are only logged.
        /// </summary>
        private void OnProcessFailed(object sender, CoreWebView2ProcessFailedEventArgs e)
        {
            Trace.WriteLine("[GalriMex] WebView2 process failed. Kind=" + e.ProcessFailedKind + ", Reason=" + e.Reason + ", ExitCode=" + e.ExitCode + ", Description=" + e.ProcessDescription);

            string kind = e.ProcessFailedKind.ToString();
            if (kind.IndexOf("RenderProcess", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                Reload();
                return;
            }

            if (kind.IndexOf("BrowserProcess", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                // Reset so the next GetEnvironmentAsync through the provider creates a new
                // environment instead of returning the one whose browser exited.
                _environmentProvider?.ResetEnvironment();
                RecreateWebViewControl();
                ShowError("CyreZo embedded browser process exited. Click Retry Connection to reopen this pane.");
            }
        }

        /// <summary>
        /// Only URLs the resolver classes as local are always allowed; for all others the default
        /// action is left as is.
        /// </summary>
        private void OnServerCertificateErrorDetected(object sender, CoreWebView2ServerCertificateErrorDetectedEventArgs e)
        {
            if (ConnectionEndpointResolver.IsLocalUrl(e.RequestUri))
            {
                e.Action = CoreWebView2ServerCertificateErrorAction.AlwaysAllow;
            }
        }

        /// <summary>
        /// Raised by the shared provider and so reaches every control using that environment; each
        /// one rebuilds its own WebView2 unless it is already disposed.
        /// </summary>
        private void OnEnvironmentBrowserProcessExited(object sender, CoreWebView2BrowserProcessExitedEventArgs e)
        {
            Trace.WriteLine("[GalriMex] Shared Word WebView2 environment reported browser exit to control. Kind=" + e.BrowserProcessExitKind + ", BrowserProcessId=" + e.BrowserProcessId);
            if (_disposed)
            {
                return;
            }

            RecreateWebViewControl();
            ShowError("CyreZo embedded browser process exited. Click Retry Connection to reopen this pane.");
        }

        private bool IsApprovedOrigin(string uri)
        {
            if (!Uri.TryCreate(uri, UriKind.Absolute, out var uriObj))
                return false;

            string candidateOrigin = uriObj.Scheme + "://" + uriObj.Authority;

            bool configuredMatch = System.Linq.Enumerable.Any(_configuration.ApprovedOrigins, o => string.Equals(o, candidateOrigin, StringComparison.OrdinalIgnoreCase));
            if (configuredMatch)
                return true;

            string[] developmentFallbackOrigins =
            {
                "https://office.docs-addin.example",
                "https://localhost:5173",
                "http://localhost:5173",
                "https://127.0.0.1:5173",
                "http://127.0.0.1:5173"
            };

            return System.Linq.Enumerable.Any(developmentFallbackOrigins, o => string.Equals(o, candidateOrigin, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Opens only absolute http and https URIs through the shell's default handler; other
        /// schemes and any start failure are logged and dropped.
        /// </summary>
        private static void OpenInDefaultBrowser(string uri)
        {
            try
            {
                if (!Uri.TryCreate(uri, UriKind.Absolute, out var uriObj) ||
                    (!string.Equals(uriObj.Scheme, Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase) &&
                     !string.Equals(uriObj.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase)))
                {
                    Trace.WriteLine("[GalriMex] Ignored external link with unsupported scheme: " + uri);
                    return;
                }

                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(uriObj.AbsoluteUri) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                Trace.WriteLine("[GalriMex] Failed to open external link: " + ex);
            }
        }

        /// <summary>
        /// Checks in order: client error report, then retry message, then bridge command routed
        /// through the command router. requestId is captured before routing so a failure response
        /// can still be matched to its request; when parsing itself throws, the id stays null.
        /// </summary>
        private async void OnWebMessageReceived(object sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            string requestId = null;
            try
            {
                string rawJson = e.WebMessageAsJson;
                if (TryHandleClientError(rawJson))
                {
                    return;
                }

                string rawString = null;
                try
                {
                    // Throws when the message is not a string. rawString then stays null.
                    rawString = e.TryGetWebMessageAsString();
                }
                catch
                {
                }

                if (ConnectionEndpointResolver.IsRetryMessage(rawJson, rawString))
                {
                    await RetryConnectionAsync();
                    return;
                }

                var message = JsonUtility.ParseBridgeMessage(rawJson);
                requestId = message?.Id;
                // Routing cannot be cancelled from this control.
                var response = await _commandRouter.RouteAsync(message, System.Threading.CancellationToken.None);
                // PostResponse marshals to the UI thread when needed and drops the reply if the
                // browser is gone.
                PostResponse(response);
            }
            catch (Exception ex)
            {
                Trace.WriteLine("[GalriMex] Bridge message handling failed: " + ex);
                PostResponse(BridgeResponse.Fail(requestId, null, "UNEXPECTED_ERROR", ex.Message, null));
            }
        }

        /// <summary>
        /// With a live browser it asks the resolver for an available endpoint based on the last
        /// target and navigates there, remembering it; with no endpoint or on resolver error it
        /// falls back to navigating to the target as is.
        /// </summary>
        private async Task RetryConnectionAsync()
        {
            // Without a browser (initialization failed, or its process exited and the control was
            // recreated) there is nothing to navigate: initialization runs again and loads the
            // last target itself.
            if (_webView?.CoreWebView2 == null)
            {
                await InitializeAsync();
                return;
            }
            ShowLoading("Connecting to CyreZo...");
            // Target chain: last attempted URL, then the initial URL, then the configured
            // WebAppUrl.
            string targetUrl = _lastAttemptedUrl ?? _initialUrl ?? _configuration.WebAppUrl;
            try
            {
                string endpoint = await ConnectionEndpointResolver.FindAvailableEndpointAsync(targetUrl, _configuration.WebAppUrl, 800, null);
                if (!string.IsNullOrEmpty(endpoint))
                {
                    // Remembered before navigating so a later retry or the fallback page uses the
                    // endpoint that was found.
                    _lastAttemptedUrl = endpoint;
                    Navigate(endpoint);
                    return;
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine("[GalriMex] Connection check error: " + ex);
            }

            // Fallback to plain navigation
            Navigate(targetUrl);
        }

        /// <summary>
        /// Returns true only for JSON objects whose kind is exactly CLIENT_ERROR; any other
        /// message, including a JSON string that makes Parse throw, returns false and moves on to
        /// retry and bridge handling. A matched report replaces the page with the error panel.
        /// </summary>
        private bool TryHandleClientError(string rawJson)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(rawJson))
                {
                    return false;
                }

                var envelope = Newtonsoft.Json.Linq.JObject.Parse(rawJson);
                if (!string.Equals((string)envelope["kind"], "CLIENT_ERROR", StringComparison.Ordinal))
                {
                    return false;
                }

                string message = (string)envelope["message"] ?? "Unknown JavaScript error";
                string source = (string)envelope["source"] ?? "";
                int line = (int?)envelope["line"] ?? 0;
                int column = (int?)envelope["column"] ?? 0;
                string stack = (string)envelope["stack"] ?? "";
                string location = string.IsNullOrWhiteSpace(source)
                    ? message
                    : $"{message}\n\n{source}:{line}:{column}";
                Trace.WriteLine("[GalriMex] Client task pane error: " + location + "\n" + stack);
                ShowError("CyreZo task pane failed to load.\n\n" + location);
                return true;
            }
            catch (Exception ex)
            {
                Trace.WriteLine("[GalriMex] Client error parsing failed: " + ex);
                return false;
            }
        }

        /// <summary>
        /// Marshals to the UI thread when needed; with no browser the response is dropped.
        /// </summary>
        private void PostResponse(BridgeResponse response)
        {
            if (InvokeRequired)
            {
                try
                {
                    BeginInvoke((Action)(() => { PostResponse(response); }));
                }
                catch (Exception ex)
                {
                    Trace.WriteLine("[GalriMex] PostResponse BeginInvoke failed: " + ex);
                }
                return;
            }
            try
            {
                if (_webView?.CoreWebView2 == null) return;
                _webView.CoreWebView2.PostWebMessageAsJson(response.ToJson());
            }
            catch (Exception ex) { Trace.WriteLine("[GalriMex] PostResponse failed: " + ex); }
        }

        /// <summary>
        /// Shows the browser itself, not the error panel, because the notice is HTML loaded into
        /// the pane; without a live core nothing happens.
        /// </summary>
        private void ShowServiceUnavailableHtml(string targetUrl, string errorDetail)
        {
            try
            {
                if (_webView?.CoreWebView2 == null) return;

                _loadingPanel.Visible = false;
                _errorPanel.Visible = false;
                _webView.Visible = true;
                _webView.BringToFront();

                // The URL is HTML-encoded for the visible box and JSON-encoded with HTML escaping
                // for the script block, so it cannot close the script tag. A null target
                // serializes to null, which sends the page's retry button to reload instead.
                string displayUrl = WebUtility.HtmlEncode(targetUrl ?? _configuration.WebAppUrl ?? "");
                string safeUrl = Newtonsoft.Json.JsonConvert.SerializeObject(targetUrl, new Newtonsoft.Json.JsonSerializerSettings
                {
                    StringEscapeHandling = Newtonsoft.Json.StringEscapeHandling.EscapeHtml
                });
                // The page's retry button posts a retry message and then, 350 ms later, navigates
                // the page itself to the target; the offline button posts an OPEN_TASK_PANE_ROUTE
                // message that OnWebMessageReceived receives.
                string htmlContent = @"<!DOCTYPE html>
<html lang=""en"">
<head>
    <meta charset=""utf-8"" />
    <meta name=""viewport"" content=""width=device-width, initial-scale=1.0"" />
    <title>CyreZo - Service Unavailable</title>
    <style>
        * { box-sizing: border-box; margin: 0; padding: 0; }
        body {
            font-family: -apple-system, BlinkMacSystemFont, 'Segoe UI', Roboto, Helvetica, Arial, sans-serif;
            background-color: #f8fafc;
            color: #1e293b;
            display: flex;
            flex-direction: column;
            align-items: center;
            justify-content: center;
            min-height: 100vh;
            padding: 24px 16px;
            text-align: center;
        }
        .card {
            background: #ffffff;
            border: 1px solid #e2e8f0;
            border-radius: 14px;
            padding: 32px 20px;
            max-width: 320px;
            width: 100%;
            box-shadow: 0 4px 12px rgba(0, 0, 0, 0.05);
        }
        .icon-wrap {
            width: 52px;
            height: 52px;
            border-radius: 50%;
            background: #fef2f2;
            color: #ef4444;
            display: flex;
            align-items: center;
            justify-content: center;
            margin: 0 auto 16px auto;
        }
        h2 {
            font-size: 15px;
            font-weight: 700;
            color: #0f172a;
            margin-bottom: 8px;
            line-height: 1.35;
        }
        p {
            font-size: 12px;
            color: #64748b;
            line-height: 1.5;
            margin-bottom: 20px;
        }
        .btn {
            display: inline-block;
            background: #059669;
            color: #ffffff;
            border: none;
            border-radius: 6px;
            padding: 9px 20px;
            font-size: 13px;
            font-weight: 600;
            cursor: pointer;
            text-decoration: none;
            transition: background 0.15s ease;
            width: 100%;
        }
        .btn:hover {
            background: #047857;
        }
        .btn:disabled {
            background: #94a3b8;
            cursor: not-allowed;
        }
        .url-box {
            margin-top: 14px;
            padding: 6px 8px;
            background: #f1f5f9;
            border-radius: 6px;
            font-size: 10px;
            color: #64748b;
            font-family: Consolas, Monaco, monospace;
            word-break: break-all;
        }
    </style>
</head>
<body>
    <div class=""card"">
        <div class=""icon-wrap"">
            <svg width=""26"" height=""26"" viewBox=""0 0 24 24"" fill=""none"" stroke=""currentColor"" stroke-width=""2"" stroke-linecap=""round"" stroke-linejoin=""round"">
                <circle cx=""12"" cy=""12"" r=""10""></circle>
                <line x1=""12"" y1=""8"" x2=""12"" y2=""12""></line>
                <line x1=""12"" y1=""16"" x2=""12.01"" y2=""16""></line>
            </svg>
        </div>
        <h2>CyreZo Office Add-in Services not accessible right now</h2>
        <p>Unable to connect to the service. Please check your network connection or switch to local offline mode.</p>
        <button class=""btn"" id=""retryBtn"" onclick=""onRetryClicked(this)"">Retry Connection</button>
        <button class=""btn"" id=""offlineBtn"" onclick=""onOfflineClicked()"" style=""margin-top:8px; background:#f1f5f9; color:#334155; border:1px solid #cbd5e1;"">Work Offline (Local Workspace)</button>
        <div class=""url-box"">" + displayUrl + @"</div>
    </div>
    <script>
        var targetUrl = " + safeUrl + @";
        function onRetryClicked(btn) {
            try {
                btn.disabled = true;
                btn.innerText = 'Connecting...';
                if (window.chrome && window.chrome.webview) {
                    window.chrome.webview.postMessage({ action: 'retry', url: targetUrl });
                }
            } catch(e) {}
            setTimeout(function() {
                try {
                    if (targetUrl) {
                        window.location.href = targetUrl;
                    } else {
                        window.location.reload();
                    }
                } catch(_) {}
            }, 350);
        }
        function onOfflineClicked() {
            try {
                if (window.chrome && window.chrome.webview) {
                    window.chrome.webview.postMessage({ action: 'OPEN_TASK_PANE_ROUTE', payload: { route: '?route=local-documents' } });
                }
            } catch(e) {}
        }
    </script>
</body>
</html>";

                // Set before NavigateToString so this page's own completion, successful or failed,
                // is recognized as the fallback.
                _isShowingServiceUnavailablePage = true;
                _webView.CoreWebView2.NavigateToString(htmlContent);
            }
            catch (Exception ex)
            {
                Trace.WriteLine("[GalriMex] ShowServiceUnavailableHtml failed: " + ex);
            }
        }

        /// <summary>
        /// Hides the loading panel and the browser and shows the message; calls from other threads
        /// are re-queued on the UI thread.
        /// </summary>
        private void ShowError(string message)
        {
            if (InvokeRequired)
            {
                try
                {
                    BeginInvoke((Action)(() => { ShowError(message); }));
                }
                catch (Exception ex)
                {
                    Trace.WriteLine("[GalriMex] ShowError BeginInvoke failed: " + ex);
                }
                return;
            }
            _loadingPanel.Visible = false;
            _webView.Visible = false;
            _errorLabel.Text = message;
            _errorPanel.Visible = true;
            _errorPanel.BringToFront();
        }

        /// <summary>
        /// Hides the error panel and the browser and shows the message under the fixed title; calls
        /// from other threads are re-queued on the UI thread.
        /// </summary>
        private void ShowLoading(string message)
        {
            if (InvokeRequired)
            {
                try
                {
                    BeginInvoke((Action)(() => { ShowLoading(message); }));
                }
                catch (Exception ex)
                {
                    Trace.WriteLine("[GalriMex] ShowLoading BeginInvoke failed: " + ex);
                }
                return;
            }
            _errorPanel.Visible = false;
            if (_webView != null)
            {
                _webView.Visible = false;
            }
            _loadingLabel.Text = message;
            _loadingPanel.Visible = true;
            _loadingPanel.BringToFront();
        }

        /// <summary>
        /// Reveals the browser and hides both panels; calls from other threads are re-queued on the
        /// UI thread.
        /// </summary>
        private void HideLoading()
        {
            if (InvokeRequired)
            {
                try
                {
                    BeginInvoke((Action)(() => { HideLoading(); }));
                }
                catch (Exception ex)
                {
                    Trace.WriteLine("[GalriMex] HideLoading BeginInvoke failed: " + ex);
                }
                return;
            }
            _loadingPanel.Visible = false;
            _errorPanel.Visible = false;
            if (_webView != null)
            {
                _webView.Visible = true;
                _webView.BringToFront();
            }
        }

        /// <summary>
        /// Sets _disposed first so a late browser-exit notification is ignored, then detaches from
        /// the provider and the core. The WebView2 itself is disposed with the other child controls
        /// by base.Dispose.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _disposed = true;

                if (_environmentProvider != null)
                {
                    _environmentProvider.BrowserProcessExited -= OnEnvironmentBrowserProcessExited;
                }

                try
                {
                    if (_webView?.CoreWebView2 != null)
                    {
                        _webView.CoreWebView2.WebMessageReceived -= OnWebMessageReceived;
                        _webView.CoreWebView2.NavigationStarting -= OnNavigationStarting;
                        _webView.CoreWebView2.NavigationCompleted -= OnNavigationCompleted;
                        _webView.CoreWebView2.NewWindowRequested -= OnNewWindowRequested;
                        _webView.CoreWebView2.ProcessFailed -= OnProcessFailed;
                    }
                }
                catch (Exception ex)
                {
                    Trace.WriteLine("[GalriMex] WebView2 event detach during dispose failed: " + ex);
                }
            }
            base.Dispose(disposing);
        }
    }
}
