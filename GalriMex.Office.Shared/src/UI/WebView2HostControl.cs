/*
 * Hosts an embedded WebView2 browser in a WinForms user control and switches between a loading
 * overlay, an error panel and the browser as initialization and navigations progress. A static
 * cache keyed by user data folder lets controls that use the same folder share one
 * CoreWebView2Environment, with retries and a per-process fallback folder when creation fails.
 * When the control loads, InitializeAsync creates the core browser, wires the navigation, message,
 * new-window, process-failure and certificate handlers, registers document-creation scripts,
 * navigates and completes Ready, while each navigation replaces an already completed PageReady
 * task. Messages from the page are client-error reports, retry requests, or bridge messages routed
 * through the command router, whose responses are posted back. Public members called from another
 * thread re-enter themselves on the UI thread through BeginInvoke.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Newtonsoft.Json;
using GalriMex.Office.Shared.Auth;
using GalriMex.Office.Shared.Configuration;
using GalriMex.Office.Shared.Logging;
using GalriMex.Office.Shared.Models;
using GalriMex.Office.Shared.Services;
using GalriMex.Office.Shared.UI;
using GalriMex.Office.Shared.Utilities;
using GalriMex.Office.Shared.Contracts;

namespace GalriMex.Office.Shared.UI
{
    /// <summary>
    /// The browser, the loading panel and the error panel all fill the same area. Visible and
    /// BringToFront in ShowLoading, ShowError and HideLoading decide which one is seen, and
    /// _lastAttemptedUrl carries the navigation target across retries and re-initialization.
    /// </summary>
    public class WebView2HostControl : UserControl
    {
        /// <summary>
        /// Completes only once, because TrySetResult ignores later calls: true once the first
        /// InitializeAsync has requested navigation, false if it threw. A later InitializeAsync
        /// started by a retry cannot change the result.
        /// </summary>
        private readonly TaskCompletionSource<bool> _readyTcs = new TaskCompletionSource<bool>();
        /// <summary>
        /// Replaced by a navigation once it has completed. An unfinished one carries over to the
        /// next navigation, so a caller that read PageReady earlier still gets an answer.
        /// </summary>
        private TaskCompletionSource<bool> _pageReadyTcs = new TaskCompletionSource<bool>();
        /// <summary>
        /// Ready does not mean the page has loaded, since it is set right after Navigate is
        /// requested. PageReady reports the outcome of the navigation itself.
        /// </summary>
        public Task<bool> Ready => _readyTcs.Task;
        /// <summary>
        /// Reads the field when accessed. A caller that holds the task from before a navigation
        /// that replaced a completed one keeps that earlier result.
        /// </summary>
        public Task<bool> PageReady => _pageReadyTcs.Task;

        /// <summary>
        /// Static, so it is shared by every control in the process. The key is the full user data
        /// folder path, compared without regard to case. Values are tasks rather than environments,
        /// so callers that arrive while a creation is in flight await that same creation.
        /// </summary>
        private static readonly ConcurrentDictionary<string, Task<CoreWebView2Environment>> _environmentCache
            = new ConcurrentDictionary<string, Task<CoreWebView2Environment>>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// This one options object is passed to every CreateAsync call here, including the fallback
        /// folder, so every cached environment gets the same browser arguments.
        /// </summary>
        private static readonly CoreWebView2EnvironmentOptions _environmentOptions = new CoreWebView2EnvironmentOptions
        {
            AdditionalBrowserArguments = "--disable-gpu --allow-insecure-localhost"
        };

        /// <summary>
        /// First tries to reuse a cached task and evicts it if it has faulted or been cancelled. It
        /// then offers a new TaskCompletionSource through GetOrAdd: the caller whose task gets
        /// stored creates the environment, and any other caller awaits the stored task. Retries and
        /// the fallback folder all resolve into that single stored task.
        /// </summary>
        private static async Task<CoreWebView2Environment> GetOrCreateEnvironmentAsync(string userDataFolder)
        {
            if (_environmentCache.TryGetValue(userDataFolder, out Task<CoreWebView2Environment> existing))
            {
                // Removing through ICollection<KeyValuePair> deletes the entry only while it still
                // maps to this exact task, so a newer task stored by a concurrent caller survives.
                if (existing.IsFaulted || existing.IsCanceled)
                {
                    ((ICollection<KeyValuePair<string, Task<CoreWebView2Environment>>>)_environmentCache).Remove(new KeyValuePair<string, Task<CoreWebView2Environment>>(userDataFolder, existing));
                }
                else
                {
                    // A cached task that faults while being awaited is also evicted (that task
                    // only, never a newer entry another waiter already added), and execution
                    // falls through to create or share a fresh one.
                    try
                    {
                        return await existing;
                    }
                    catch
                    {
                        ((ICollection<KeyValuePair<string, Task<CoreWebView2Environment>>>)_environmentCache).Remove(new KeyValuePair<string, Task<CoreWebView2Environment>>(userDataFolder, existing));
                    }
                }
            }

            // The source is created before any await so that it can be published in the cache at
            // once, letting concurrent callers share it instead of starting their own creation.
            var tcs = new TaskCompletionSource<CoreWebView2Environment>();
            var stored = _environmentCache.GetOrAdd(userDataFolder, tcs.Task);

            // Reference equality tells this caller whether it won the GetOrAdd race; a caller that
            // lost skips straight to awaiting the stored task.
            if (stored == tcs.Task)
            {
                try
                {
                    CoreWebView2Environment env = null;
                    Exception lastEx = null;

                    // Up to three attempts, retried only for the in-use error. The delay is 300 ms
                    // after the first failure and 600 ms after the second, so at most 900 ms is
                    // spent waiting. Any other error, or a third failure, leaves the loop with
                    // lastEx set and env null.
                    for (int attempt = 1; attempt <= 3; attempt++)
                    {
                        try
                        {
                            env = await CoreWebView2Environment.CreateAsync(null, userDataFolder, _environmentOptions);
                            break;
                        }
                        catch (Exception ex)
                        {
                            lastEx = ex;
                            // The error is recognized by its HResult or by the code or the phrase
                            // appearing in the message text. The attempt < 3 test is what makes a
                            // third in-use failure stop instead of waiting again.
                            if (attempt < 3 && (ex.HResult == unchecked((int)0x800700AA) || ex.Message.Contains("0x800700AA") || ex.Message.Contains("resource is in use")))
                            {
                                await Task.Delay(300 * attempt);
                                continue;
                            }
                            break;
                        }
                    }

                    // The loop always ends with either env or lastEx set. After a failure, one
                    // more try uses a subfolder named after the process id inside the requested
                    // folder (proc_ followed by the id). The resulting environment is still cached
                    // under the original folder key.
                    if (env == null && lastEx != null)
                    {
                        try
                        {
                            string fallbackUserData = Path.Combine(userDataFolder, "proc_" + Process.GetCurrentProcess().Id);
                            env = await CoreWebView2Environment.CreateAsync(null, fallbackUserData, _environmentOptions);
                        }
                        catch
                        {
                            // When the fallback also fails, the exception from the last regular
                            // attempt is rethrown rather than the fallback's, and the outer catch
                            // below evicts the entry.
                            throw lastEx;
                        }
                    }

                    // Completing the source releases every concurrent caller awaiting the stored
                    // task with this same environment.
                    tcs.TrySetResult(env);
                    return env;
                }
                catch (Exception ex)
                {
                    // The entry is removed by key so the next call starts a new creation, and the
                    // exception is set on the shared task so waiters fail with the same error this
                    // caller rethrows.
                    _environmentCache.TryRemove(userDataFolder, out _);
                    tcs.TrySetException(ex);
                    throw;
                }
            }

            // A caller that lost the race gets the winner's environment or its exception; on
            // failure the winner has already removed the entry.
            return await stored;
        }

        /// <summary>
        /// Builds the same path as InitializeAsync and OnProcessFailed (LocalApplicationData, a
        /// fixed subfolder, then the given name). Calling it before a control loads means that
        /// control finds the environment cached or already being created.
        /// </summary>
        public static Task<CoreWebView2Environment> WarmUpEnvironmentAsync(string userDataFolderName)
        {
            string userDataFolder = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "GalriMex",
                userDataFolderName
            );
            return GetOrCreateEnvironmentAsync(userDataFolder);
        }

        private readonly AddInConfiguration _configuration;
        private readonly ICommandRouter _commandRouter;
        private readonly string _initialUrl;
        /// <summary>
        /// Only the last path segment; the full cache key is built from it in three places, which
        /// must stay identical for the cache and its eviction to match.
        /// </summary>
        private readonly string _userDataFolderName;
        private readonly bool _isDark;

        /// <summary>
        /// Not readonly: OnProcessFailed disposes it and puts a new, uninitialized instance in its
        /// place after the browser process exits.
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
        /// The target used by initialization, by retries and by the fallback page. Navigate sets it
        /// for any non-empty url, and RetryConnectionAsync sets it to a found endpoint.
        /// </summary>
        private string _lastAttemptedUrl;
        /// <summary>
        /// Set just before the fallback HTML is loaded, and cleared when a real navigation starts
        /// or any navigation completes successfully. While it is set, a failed navigation does not
        /// load the fallback page again.
        /// </summary>
        private bool _isShowingServiceUnavailablePage = false;
        /// <summary>
        /// Id of the most recently started navigation. OnNavigationCompleted uses it to ignore
        /// cancellations of older navigations.
        /// </summary>
        private ulong _navigationId;

        /// <summary>
        /// Builds the three overlapping areas with colors for the current theme. Creating the
        /// browser is left to the Load event, so nothing touches WebView2 until the control is
        /// loaded.
        /// </summary>
        public WebView2HostControl(AddInConfiguration configuration, ICommandRouter commandRouter, string initialUrl = null, string webViewContextFolder = "PowerPointVstoWebView2")
        {
            _configuration = configuration;
            _commandRouter = commandRouter;
            // A null initialUrl falls back to the configured web app URL. The initial target and
            // the last attempted target start out equal.
            _initialUrl = initialUrl ?? configuration.WebAppUrl;
            _lastAttemptedUrl = _initialUrl;
            _userDataFolderName = webViewContextFolder;

            // The theme is read once, so colors chosen here stay fixed for the control's lifetime.
            _isDark = NativeThemeUtility.IsDarkThemeActive();
            Color panelBg = _isDark ? Color.FromArgb(15, 23, 42) : Color.White;
            Color textMain = _isDark ? Color.FromArgb(241, 245, 249) : Color.FromArgb(30, 41, 59);
            Color textMuted = _isDark ? Color.FromArgb(148, 163, 184) : Color.FromArgb(71, 85, 105);

            Dock = DockStyle.Fill;
            BackColor = panelBg;

            // Starts hidden while the loading panel is shown. Its default background uses the
            // panel color, and the replacement created in OnProcessFailed copies BackColor, which
            // holds the same color.
            _webView = new WebView2
            {
                Dock = DockStyle.Fill,
                Visible = false,
                DefaultBackgroundColor = panelBg
            };

            _loadingPanel = new Panel
            {
                Dock = DockStyle.Fill,
                Visible = true,
                Padding = new Padding(20),
                BackColor = panelBg
            };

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
                ForeColor = textMain,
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

            _errorPanel = new Panel
            {
                Dock = DockStyle.Fill,
                Visible = false,
                Padding = new Padding(20),
                BackColor = panelBg,
                AutoScroll = true
            };

            _errorTitle = new Label
            {
                Text = "CyreZo Office Add-in Services",
                Font = new Font("Segoe UI", 11.5f, FontStyle.Bold),
                ForeColor = textMain,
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

            _retryButton = new Button
            {
                Text = "Retry Connection",
                Font = new Font("Segoe UI", 9.5f, FontStyle.Regular),
                BackColor = Color.FromArgb(5, 150, 105),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Size = new Size(150, 34),
                Location = new Point(20, 260),
                Cursor = Cursors.Hand
            };
            _retryButton.FlatAppearance.BorderSize = 0;
            // The button is disabled while RetryConnectionAsync runs so that repeated clicks do
            // not start overlapping retries. It is enabled again when that call returns, which can
            // be before the new navigation finishes, because Navigate does not wait for
            // completion.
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

            Controls.Add(_webView);
            Controls.Add(_loadingPanel);
            Controls.Add(_errorPanel);

            // InitializeAsync catches its own exceptions and reports them through the error panel
            // and Ready, so this async void handler has no catch of its own.
            Load += async (sender, e) => await InitializeAsync();
        }

        /// <summary>
        /// Can run more than once: from Load, and again from RetryConnectionAsync when no browser
        /// exists. The core browser, its handlers and its scripts are set up only while
        /// CoreWebView2 is null, so a repeated run does not attach handlers twice; it still
        /// navigates to the last target.
        /// </summary>
        private async Task InitializeAsync()
        {
            try
            {
                ShowLoading("Preparing the embedded browser...");
                // This full path is the cache key, so it must match WarmUpEnvironmentAsync and the
                // eviction in OnProcessFailed.
                var environment = await GetOrCreateEnvironmentAsync(Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "GalriMex",
                    _userDataFolderName
                ));

                if (_webView.CoreWebView2 == null)
                {
                    ShowLoading("Initializing WebView2...");
                    await _webView.EnsureCoreWebView2Async(environment);
                    // Handlers are attached only after EnsureCoreWebView2Async has completed,
                    // because CoreWebView2 is null until then.
                    _webView.CoreWebView2.WebMessageReceived += OnWebMessageReceived;
                    _webView.CoreWebView2.NavigationStarting += OnNavigationStarting;
                    _webView.CoreWebView2.NavigationCompleted += OnNavigationCompleted;
                    _webView.CoreWebView2.NewWindowRequested += OnNewWindowRequested;
                    _webView.CoreWebView2.ProcessFailed += OnProcessFailed;
                    _webView.CoreWebView2.ServerCertificateErrorDetected += OnServerCertificateErrorDetected;

                    // Both scripts are registered to run on every new document, so they also apply
                    // to every later navigation and reload, not only the first page.
                    await InstallClientErrorReporterAsync();

                    // Pre-hydrate localStorage from the shared session snapshot
                    string sessionJson = AuthSessionSharedService.LoadSessionSnapshot();
                    if (!string.IsNullOrEmpty(sessionJson))
                    {
                        // U+2028 and U+2029 are escaped first. The JSON text is then serialized
                        // once more, so it enters the script as a JavaScript string literal that
                        // JSON.parse turns back into an object at run time.
                        string safeSessionJson = sessionJson.Replace("\u2028", "\\u2028").Replace("\u2029", "\\u2029");
                        string sessionLiteral = JsonConvert.SerializeObject(safeSessionJson);
                        // Only keys missing from localStorage are written, so values the page
                        // already holds win over the snapshot. Any parse or storage error is
                        // swallowed inside the page.
                        string script = $"(function(){{try{{var d=JSON.parse({sessionLiteral});for(var k in d){{if(!window.localStorage.getItem(k)) window.localStorage.setItem(k, d[k]);}}}}catch(e){{}}}})();";
                        await _webView.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(script);
                    }
                }

                // _lastAttemptedUrl takes priority, so a re-run after a retry loads the latest
                // target rather than the start page.
                string urlToLoad = !string.IsNullOrEmpty(_lastAttemptedUrl) ? _lastAttemptedUrl : _initialUrl;
                ShowLoading("Loading CyreZo...");
                if (!string.IsNullOrEmpty(urlToLoad) && _webView.CoreWebView2 != null)
                {
                    if (_pageReadyTcs.Task.IsCompleted) _pageReadyTcs = new TaskCompletionSource<bool>();
                    _webView.CoreWebView2.Navigate(urlToLoad);
                }

                // Reached even when there was no URL to load, in which case Ready still becomes
                // true without any navigation having started.
                _readyTcs.TrySetResult(true);
            }
            catch (Exception ex)
            {
                // The message lists the initial URL, the configured environment and the API base
                // with the exception message. On a repeated run Ready has already completed, so
                // TrySetResult(false) changes nothing.
                ShowError("Service URL: " + _initialUrl + "\nEnvironment: " + _configuration.Environment + "\nAPI Base: " + _configuration.ApiBaseUrl + "\n\nStatus: Initialization Error\n" + ex.Message);
                Trace.WriteLine("[GalriMex] WebView2 initialization failed: " + ex);
                _readyTcs.TrySetResult(false);
            }
        }

        /// <summary>
        /// Registers a script that forwards window error events and unhandled promise rejections to
        /// the host as CLIENT_ERROR messages, which TryHandleClientError turns into the error
        /// panel. The window flag stops a second copy from attaching listeners in the same
        /// document.
        /// </summary>
        private async Task InstallClientErrorReporterAsync()
        {
            if (_webView?.CoreWebView2 == null)
            {
                return;
            }

            const string script = @"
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
";
            await _webView.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(script);
        }

        /// <summary>
        /// Returns the page's localStorage as a JSON object string, or "{}" when there is no
        /// browser or any step fails. Called from another thread, it runs itself on the UI thread
        /// and hands the result back through a TaskCompletionSource.
        /// </summary>
        public async Task<string> ExportLocalStorageAsync()
        {
            if (this.InvokeRequired)
            {
                var tcs = new TaskCompletionSource<string>();
                try {
                    this.BeginInvoke((Action)(async () =>
                    {
                        try
                        {
                            string result = await ExportLocalStorageAsync();
                            tcs.TrySetResult(result);
                        }
                        catch (Exception ex)
                        {
                            tcs.TrySetException(ex);
                        }
                    }));
                    // BeginInvoke itself can throw, for example when the control has no handle;
                    // that failure is also logged and turned into "{}".
                    return await tcs.Task;
                }
                catch (Exception ex) {
                    Trace.WriteLine("[GalriMex] ExportLocalStorageAsync BeginInvoke failed: " + ex);
                    return "{}";
                }
            }

            try
            {
                if (_webView?.CoreWebView2 == null)
                    return "{}";

                // ExecuteScriptAsync returns the script result JSON-encoded, so the JSON text
                // arrives as a quoted, escaped string. For storage holding a = "1", the script
                // yields {"a":"1"}, which arrives wrapped in quotes, and deserializing it as a
                // string unwraps that one level.
                string result = await _webView.CoreWebView2.ExecuteScriptAsync(
                    "JSON.stringify(Object.assign({}, window.localStorage))"
                );
                return JsonConvert.DeserializeObject<string>(result) ?? "{}";
            }
            catch (Exception ex)
            {
                Trace.WriteLine("[GalriMex] ExportLocalStorageAsync failed: " + ex);
                return "{}";
            }
        }

        /// <summary>
        /// Evaluates through the DevTools Runtime.evaluate method. awaitPromise makes a returned
        /// promise resolve before the reply, and returnByValue returns the value itself as JSON.
        /// Unlike the other marshalling members, failures here, a BeginInvoke failure included,
        /// reach the caller as exceptions.
        /// </summary>
        public async Task<string> ExecuteScriptAsync(string script)
        {
            if (this.InvokeRequired)
            {
                var tcs = new TaskCompletionSource<string>();
                this.BeginInvoke((Action)(async () =>
                {
                    try
                    {
                        string result = await ExecuteScriptAsync(script);
                        tcs.TrySetResult(result);
                    }
                    catch (Exception ex)
                    {
                        tcs.TrySetException(ex);
                    }
                }));
                return await tcs.Task;
            }

            if (_webView?.CoreWebView2 == null)
                throw new InvalidOperationException("CyreZo browser is not ready.");

            string evaluateJson = JsonConvert.SerializeObject(new
            {
                expression = script,
                returnByValue = true,
                awaitPromise = true
            });

            string rawJson = await _webView.CoreWebView2.CallDevToolsProtocolMethodAsync(
                "Runtime.evaluate",
                evaluateJson
            );

            var payload = Newtonsoft.Json.Linq.JObject.Parse(rawJson);
            // An exception thrown by the script is reported in exceptionDetails, and its text
            // becomes the message of the exception thrown here.
            if (payload["exceptionDetails"] is Newtonsoft.Json.Linq.JObject exceptionDetails)
            {
                throw new InvalidOperationException(exceptionDetails.Value<string>("text") ?? "CyreZo JavaScript execution failed.");
            }

            var result = payload["result"] as Newtonsoft.Json.Linq.JObject;
            var value = result?["value"];
            // Applies when the result has no value field at all. The result's description, if
            // present, becomes the error message.
            if (value == null)
            {
                throw new InvalidOperationException(result?.Value<string>("description") ?? "CyreZo did not return a script result.");
            }

            // Strings come back without quotes; anything else comes back as compact JSON, so 42
            // gives 42 and an object with a = 1 gives {"a":1}.
            return value.Type == Newtonsoft.Json.Linq.JTokenType.String
                ? Newtonsoft.Json.Linq.Extensions.Value<string>(value)
                : value.ToString(Formatting.None);
        }

        /// <summary>
        /// Writes each key of a JSON object into localStorage and overwrites existing values,
        /// unlike the document-creation script in InitializeAsync, which only fills missing keys.
        /// Null, empty or "{}" input and a missing browser do nothing, and every failure,
        /// BeginInvoke included, is logged and swallowed.
        /// </summary>
        public async Task ImportLocalStorageAsync(string json)
        {
            if (this.InvokeRequired)
            {
                var tcs = new TaskCompletionSource<bool>();
                try {
                    this.BeginInvoke((Action)(async () =>
                    {
                        try
                        {
                            await ImportLocalStorageAsync(json);
                            tcs.TrySetResult(true);
                        }
                        catch (Exception ex)
                        {
                            tcs.TrySetException(ex);
                        }
                    }));
                    await tcs.Task;
                }
                catch (Exception ex) {
                    Trace.WriteLine("[GalriMex] ImportLocalStorageAsync BeginInvoke failed: " + ex);
                }
                return;
            }

            try
            {
                if (_webView?.CoreWebView2 == null || string.IsNullOrEmpty(json) || json == "{}")
                    return;

                string safeJson = json.Replace("\u2028", "\\u2028").Replace("\u2029", "\\u2029");
                string jsonLiteral = JsonConvert.SerializeObject(safeJson);
                // The text is embedded as a string literal and parsed in the page, with the same
                // U+2028 and U+2029 escaping used for the session snapshot.
                string script = $"(function(d){{for (var k in d) window.localStorage.setItem(k, d[k]);}})(JSON.parse({jsonLiteral}));";
                await _webView.CoreWebView2.ExecuteScriptAsync(script);
            }
            catch (Exception ex)
            {
                Trace.WriteLine("[GalriMex] ImportLocalStorageAsync failed: " + ex);
            }
        }

        /// <summary>
        /// The target is recorded before marshalling, so it is current even when called from a
        /// worker thread. A null or empty url keeps the previous target. Without a browser this only
        /// records the target: before initialization the loading overlay is already up, and after
        /// a failed one the error panel with Retry Connection stays.
        /// </summary>
        public void Navigate(string url)
        {
            if (!string.IsNullOrEmpty(url))
            {
                _lastAttemptedUrl = url;
            }

            if (this.InvokeRequired)
            {
                try {
                    this.BeginInvoke((Action)(() => Navigate(url)));
                }
                catch (Exception ex) {
                    Trace.WriteLine("[GalriMex] Navigate BeginInvoke failed: " + ex);
                }
                return;
            }

            try
            {
                if (_webView?.CoreWebView2 == null)
                    return;
                // The overlay stays up until OnNavigationCompleted hides it on success or
                // cancellation, or until the fallback page replaces it on failure.
                ShowLoading("Loading CyreZo...");
                // A completed task is replaced before navigating so that PageReady reflects this
                // navigation.
                if (_pageReadyTcs.Task.IsCompleted) _pageReadyTcs = new TaskCompletionSource<bool>();
                _webView.CoreWebView2.Navigate(string.IsNullOrEmpty(url) ? _lastAttemptedUrl : url);
            }
            catch (Exception ex)
            {
                Trace.WriteLine("[GalriMex] Navigate failed: " + ex);
            }
        }

        /// <summary>
        /// Reloads the current document without changing _lastAttemptedUrl or PageReady. The
        /// overlay is shown only while initialization is unfinished or the browser is hidden, so a
        /// page that is on screen stays visible during the reload.
        /// </summary>
        public void Reload()
        {
            if (this.InvokeRequired)
            {
                try {
                    this.BeginInvoke((Action)(() => Reload()));
                }
                catch (Exception ex) {
                    Trace.WriteLine("[GalriMex] Reload BeginInvoke failed: " + ex);
                }
                return;
            }

            try
            {
                if (_webView?.CoreWebView2 == null)
                    return;
                if (!_readyTcs.Task.IsCompleted || !_webView.Visible)
                {
                    ShowLoading("Refreshing CyreZo...");
                }
                _webView.CoreWebView2.Reload();
            }
            catch (Exception ex)
            {
                Trace.WriteLine("[GalriMex] Reload failed: " + ex);
            }
        }

        /// <summary>
        /// Sends a BridgeEvent to the page as a JSON web message. While no browser exists, the
        /// event is dropped without an error.
        /// </summary>
        public void PostEvent(string eventName, object data = null)
        {
            if (this.InvokeRequired)
            {
                try {
                    this.BeginInvoke((Action)(() => PostEvent(eventName, data)));
                }
                catch (Exception ex) {
                    Trace.WriteLine("[GalriMex] PostEvent BeginInvoke failed: " + ex);
                }
                return;
            }

            try
            {
                if (_webView?.CoreWebView2 == null)
                    return;
                var message = new BridgeEvent { Event = eventName, Data = data };
                _webView.CoreWebView2.PostWebMessageAsJson(JsonUtility.Serialize(message));
            }
            catch (Exception ex)
            {
                Trace.WriteLine("[GalriMex] PostEvent failed: " + ex);
            }
        }

        /// <summary>
        /// The id is recorded for every navigation, including empty, data: and about:blank URIs,
        /// which then pass unchanged and leave the fallback flag as it is. For any other URI the
        /// flag is cleared, and a URI whose origin is not approved is cancelled and handed to the
        /// system browser.
        /// </summary>
        private void OnNavigationStarting(object sender, CoreWebView2NavigationStartingEventArgs e)
        {
            _navigationId = e.NavigationId;
            if (string.IsNullOrEmpty(e.Uri) || e.Uri.StartsWith("data:") || e.Uri.StartsWith("about:blank"))
                return;

            _isShowingServiceUnavailablePage = false;

            if (!IsApprovedOrigin(e.Uri))
            {
                e.Cancel = true;
                OpenInDefaultBrowser(e.Uri);
            }
        }

        /// <summary>
        /// A cancelled navigation takes the success path, which covers external links cancelled in
        /// OnNavigationStarting. It hides the overlay and completes PageReady with false, because
        /// IsSuccess is false. An earlier navigation cancelled by a newer one is ignored.
        /// </summary>
        private void OnNavigationCompleted(object sender, CoreWebView2NavigationCompletedEventArgs e)
        {
            if (e.WebErrorStatus == CoreWebView2WebErrorStatus.OperationCanceled && e.NavigationId != _navigationId)
                return;
            if (!e.IsSuccess && e.WebErrorStatus != CoreWebView2WebErrorStatus.OperationCanceled)
            {
                // A failure while the fallback page is showing stops here, so a failing fallback
                // page never loads another fallback.
                if (_isShowingServiceUnavailablePage)
                {
                    Trace.WriteLine($"[GalriMex] Service-unavailable fallback page itself failed to complete (status: {e.WebErrorStatus}) — not retrying automatically.");
                    _pageReadyTcs.TrySetResult(false);
                    return;
                }

                Trace.WriteLine($"[GalriMex] Navigation to {_lastAttemptedUrl} failed with status: {e.WebErrorStatus}");
                // A failed real navigation loads the fallback page for the last target, and
                // PageReady completes false. When that page then loads successfully, it takes the
                // else branch, which hides the overlay and clears the flag, while
                // TrySetResult(true) has no effect on the already completed task.
                ShowServiceUnavailableHtml(_lastAttemptedUrl, e.WebErrorStatus.ToString());
                _pageReadyTcs.TrySetResult(false);
            }
            else
            {
                HideLoading();
                _isShowingServiceUnavailablePage = false;
                _pageReadyTcs.TrySetResult(e.IsSuccess);
            }
        }

        private void OnServerCertificateErrorDetected(object sender, CoreWebView2ServerCertificateErrorDetectedEventArgs e)
        {
            // Only URLs that the resolver treats as local get AlwaysAllow; certificate errors for
            // any other URL keep the default handling.
            if (ConnectionEndpointResolver.IsLocalUrl(e.RequestUri))
            {
                e.Action = CoreWebView2ServerCertificateErrorAction.AlwaysAllow;
            }
        }

        private void OnNewWindowRequested(object sender, CoreWebView2NewWindowRequestedEventArgs e)
        {
            // Every new-window request is suppressed and its URI handed to the system browser,
            // whether or not its origin is approved.
            e.Handled = true;
            OpenInDefaultBrowser(e.Uri);
        }

        private void OnProcessFailed(object sender, CoreWebView2ProcessFailedEventArgs e)
        {
            // Failures are written both to the trace and to the file log.
            Trace.WriteLine("[GalriMex PPT] WebView2 process failed. Kind=" + e.ProcessFailedKind + ", Reason=" + e.Reason);
            FileLogger.Error($"[GalriMex PPT] WebView2 process failed: {e.ProcessFailedKind}, reason: {e.Reason}", null, "CyreZo");

            // If the renderer process crashed, attempt to recover by reloading.
            if (e.ProcessFailedKind.ToString().IndexOf("RenderProcess", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                Reload();
                return;
            }

            if (e.ProcessFailedKind == CoreWebView2ProcessFailedKind.BrowserProcessExited)
            {
                // The exited browser and its environment cannot be used again, so Retry Connection
                // initializes a fresh control in a fresh environment.
                _environmentCache.TryRemove(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GalriMex", _userDataFolderName), out _);
                Controls.Remove(_webView);
                _webView.Dispose();
                // The replacement has no CoreWebView2 yet, so RetryConnectionAsync sees null and
                // runs InitializeAsync, which attaches the handlers again and builds a new
                // environment because the cache entry is gone. SendToBack keeps it behind the
                // panels while it stays hidden.
                _webView = new WebView2 { Dock = DockStyle.Fill, Visible = false, DefaultBackgroundColor = BackColor };
                Controls.Add(_webView);
                _webView.SendToBack();
            }
            // Every kind that is not a renderer failure ends here, whether or not it was a browser
            // exit.
            ShowError("CyreZo embedded browser process exited. Click Retry Connection or restart PowerPoint.");
        }

        /// <summary>
        /// Compares only scheme plus authority, without regard to case, so paths and queries are
        /// ignored. Authority leaves out a scheme's default port, so a configured origin that
        /// includes 443 for https never matches. Configured origins are checked first, then a fixed
        /// built-in list, and a relative or unparsable URI is never approved.
        /// </summary>
        private bool IsApprovedOrigin(string uri)
        {
            if (!Uri.TryCreate(uri, UriKind.Absolute, out Uri parsed))
                return false;

            string candidateOrigin = parsed.Scheme + "://" + parsed.Authority;
            if (_configuration.ApprovedOrigins.Any(origin => string.Equals(origin, candidateOrigin, StringComparison.OrdinalIgnoreCase)))
                return true;

            return new[]
            {
                "https://office.galrimex.example",
                "https://localhost:5173",
                "http://localhost:5173",
                "https://127.0.0.1:5173",
                "http://127.0.0.1:5173"
            }.Any(origin => string.Equals(origin, candidateOrigin, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Only absolute http and https URIs reach the shell; other schemes are logged and dropped.
        /// The parsed, normalized AbsoluteUri is what gets started, and UseShellExecute opens it
        /// with the user's default handler.
        /// </summary>
        private static void OpenInDefaultBrowser(string uri)
        {
            if (!Uri.TryCreate(uri, UriKind.Absolute, out Uri parsed)
                || (!string.Equals(parsed.Scheme, Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase)
                    && !string.Equals(parsed.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase)))
            {
                Trace.WriteLine("[GalriMex] External link not opened (unsupported scheme): " + uri);
                return;
            }

            try
            {
                Process.Start(new ProcessStartInfo(parsed.AbsoluteUri) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                Trace.WriteLine("[GalriMex] Failed to open external link: " + ex);
            }
        }

        /// <summary>
        /// An async void event handler, so every failure is caught here and answered with an
        /// UNEXPECTED_ERROR response carrying the request id if parsing got that far, otherwise
        /// null. Client-error reports are checked first, then retry requests, and everything else
        /// goes to the command router.
        /// </summary>
        private async void OnWebMessageReceived(object sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            string requestId = null;

            try
            {
                string rawJson = e.WebMessageAsJson;

                if (TryHandleClientError(rawJson))
                    return;

                string rawString = null;
                try
                {
                    // TryGetWebMessageAsString throws when the page posted an object rather than a
                    // string, so that failure is ignored and rawString stays null.
                    rawString = e.TryGetWebMessageAsString();
                }
                catch
                {
                }

                // Both the JSON form and the string form are passed, because a page may post
                // either.
                if (ConnectionEndpointResolver.IsRetryMessage(rawJson, rawString))
                {
                    await RetryConnectionAsync();
                    return;
                }

                BridgeMessage message = JsonUtility.ParseBridgeMessage(rawJson);
                requestId = message?.Id;

                // The router gets no cancellation token. Its response goes through PostResponse,
                // which marshals to the UI thread if needed.
                BridgeResponse response = await _commandRouter.RouteAsync(message, System.Threading.CancellationToken.None);
                PostResponse(response);
            }
            catch (Exception ex)
            {
                Trace.WriteLine("[GalriMex] Bridge message handling failed: " + ex);
                PostResponse(BridgeResponse.Fail(requestId, null, "UNEXPECTED_ERROR", ex.Message, null));
            }
        }

        private async Task RetryConnectionAsync()
        {
            // Without a browser (initialization failed, or its process exited) there is nothing to
            // navigate: initialization runs again and loads the last target itself.
            if (_webView.CoreWebView2 == null)
            {
                await InitializeAsync();
                return;
            }
            // The target prefers the last attempted URL, then the initial one, then the
            // configuration. If the resolver returns an endpoint, that endpoint becomes the new
            // target; if it returns nothing or throws, the unchanged target is navigated anyway.
            ShowLoading("Connecting to CyreZo...");
            string targetUrl = _lastAttemptedUrl ?? _initialUrl ?? _configuration.WebAppUrl;
            try
            {
                string available = await ConnectionEndpointResolver.FindAvailableEndpointAsync(targetUrl, _configuration.WebAppUrl, 800, null);
                if (!string.IsNullOrEmpty(available))
                {
                    _lastAttemptedUrl = available;
                    Navigate(available);
                    return;
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine("[GalriMex] Connection check error: " + ex);
            }

            Navigate(targetUrl);
        }

        /// <summary>
        /// Returns true only for a JSON object whose kind is exactly CLIENT_ERROR. Any other
        /// message, including one that is a JSON string and makes JObject.Parse throw, returns
        /// false and moves on to the other handlers.
        /// </summary>
        private bool TryHandleClientError(string rawJson)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(rawJson))
                    return false;

                Newtonsoft.Json.Linq.JObject payload = Newtonsoft.Json.Linq.JObject.Parse(rawJson);
                if (!string.Equals((string)payload["kind"], "CLIENT_ERROR", StringComparison.Ordinal))
                    return false;

                string message = (string)payload["message"] ?? "Unknown JavaScript error";
                string source = (string)payload["source"] ?? "";
                // A missing token casts to a null int?, so a missing line or column becomes 0.
                int line = (int?)payload["line"] ?? 0;
                int column = (int?)payload["column"] ?? 0;
                string stack = (string)payload["stack"] ?? "";

                string summary = string.IsNullOrWhiteSpace(source)
                    ? message
                    : $"{message}\n\n{source}:{line}:{column}";

                Trace.WriteLine("[GalriMex] Client task pane error: " + summary + "\n" + stack);
                // The error panel replaces the browser even if the page had already loaded.
                ShowError("CyreZo task pane failed to load.\n\n" + summary);
                return true;
            }
            catch (Exception ex)
            {
                Trace.WriteLine("[GalriMex] Client error parsing failed: " + ex);
                return false;
            }
        }

        /// <summary>
        /// Marshals to the UI thread and then posts the response JSON. If the browser is gone, the
        /// response is dropped without an error.
        /// </summary>
        private void PostResponse(BridgeResponse response)
        {
            if (this.InvokeRequired)
            {
                try {
                    this.BeginInvoke((Action)(() => PostResponse(response)));
                }
                catch (Exception ex) {
                    Trace.WriteLine("[GalriMex] PostResponse BeginInvoke failed: " + ex);
                }
                return;
            }

            try
            {
                if (_webView?.CoreWebView2 == null)
                    return;
                _webView.CoreWebView2.PostWebMessageAsJson(response.ToJson());
            }
            catch (Exception ex)
            {
                Trace.WriteLine("[GalriMex] PostResponse failed: " + ex);
            }
        }

        private void ShowServiceUnavailableHtml(string targetUrl, string errorDetail)
        {
            try
            {
                if (_webView?.CoreWebView2 == null)
                    return;

                _loadingPanel.Visible = false;
                _errorPanel.Visible = false;
                _webView.Visible = true;
                _webView.BringToFront();

                string safeUrl = System.Net.WebUtility.HtmlEncode(targetUrl ?? _configuration.WebAppUrl ?? "");
                string targetUrlJson = JsonConvert.SerializeObject(
                    targetUrl ?? _configuration.WebAppUrl ?? "",
                    new JsonSerializerSettings { StringEscapeHandling = StringEscapeHandling.EscapeHtml });
                // The page's Retry button posts an object with action 'retry', which
                // OnWebMessageReceived passes to the resolver's retry test, and 350 ms later the
                // page navigates itself to the target, or reloads when the target is empty. The
                // offline button posts an OPEN_TASK_PANE_ROUTE message, which goes to the command
                // router.
                const string template = @"<!DOCTYPE html>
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
        <div class=""url-box"">{SAFE_URL}</div>
    </div>
    <script>
        var targetUrl = {TARGET_URL_JSON};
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

                // The placeholders are filled by plain string replacement. The flag is set before
                // NavigateToString so that a failure completing this page finds it set.
                string finalHtml = template.Replace("{TARGET_URL_JSON}", targetUrlJson).Replace("{SAFE_URL}", safeUrl);
                _isShowingServiceUnavailablePage = true;
                _webView.CoreWebView2.NavigateToString(finalHtml);
            }
            catch (Exception ex)
            {
                Trace.WriteLine("[GalriMex] ShowServiceUnavailableHtml failed: " + ex);
            }
        }

        /// <summary>
        /// Replaces whatever is shown with the error panel. The hidden browser keeps its current
        /// document, so a later HideLoading shows it again.
        /// </summary>
        private void ShowError(string message)
        {
            if (this.InvokeRequired)
            {
                try {
                    this.BeginInvoke((Action)(() => ShowError(message)));
                }
                catch (Exception ex) {
                    Trace.WriteLine("[GalriMex] ShowError BeginInvoke failed: " + ex);
                }
                return;
            }
            _loadingPanel.Visible = false;
            _webView.Visible = false;
            _errorLabel.Text = message;
            _errorPanel.Visible = true;
        }

        /// <summary>
        /// Hides the error panel and the browser, puts the message in the loading panel and brings
        /// the panel to the front. Initialization, navigation, reload and retry each call it with
        /// their own message.
        /// </summary>
        private void ShowLoading(string message)
        {
            if (this.InvokeRequired)
            {
                try {
                    this.BeginInvoke((Action)(() => ShowLoading(message)));
                }
                catch (Exception ex) {
                    Trace.WriteLine("[GalriMex] ShowLoading BeginInvoke failed: " + ex);
                }
                return;
            }
            _errorPanel.Visible = false;
            if (_webView != null) _webView.Visible = false;
            _loadingLabel.Text = message;
            _loadingPanel.Visible = true;
            _loadingPanel.BringToFront();
        }

        /// <summary>
        /// Called when a navigation completes successfully or is cancelled. It also hides the error
        /// panel, so a completion that arrives after an error shows the browser again.
        /// </summary>
        private void HideLoading()
        {
            if (this.InvokeRequired)
            {
                try {
                    this.BeginInvoke((Action)(() => HideLoading()));
                }
                catch (Exception ex) {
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
    }
}
