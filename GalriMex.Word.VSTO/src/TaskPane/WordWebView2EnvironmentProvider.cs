/*
 * Creates one CoreWebView2Environment over a fixed per-user data folder, on first request, and
 * hands the same creation task to every caller until that task faults or is canceled, or the
 * provider is reset. A failed creation or an exit of the browser process clears the cached task
 * and environment, so the next GetEnvironmentAsync starts a new creation. The exit is also
 * forwarded through BrowserProcessExited.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using Microsoft.Web.WebView2.Core;

namespace GalriMex.Word.VSTO.TaskPane
{
    /// <summary>
    /// Creates and publishes the single shared WebView2 environment used by every visible Word pane.
    /// </summary>
    public sealed class WordWebView2EnvironmentProvider
    {
        /// <summary>
        /// Static, so every environment from any instance of this provider is created with the same
        /// options.
        /// </summary>
        private static readonly CoreWebView2EnvironmentOptions _environmentOptions = new CoreWebView2EnvironmentOptions
        {
            AdditionalBrowserArguments = "--disable-gpu --allow-insecure-localhost"
        };

        /// <summary>
        /// Guards both cached fields. The creation itself runs outside the lock.
        /// </summary>
        private readonly object _sync = new object();
        private Task<CoreWebView2Environment> _environmentTask;
        private CoreWebView2Environment _environment;

        public WordWebView2EnvironmentProvider()
        {
            // Only a path is built here; the folder is first used when CreateAsync runs.
            UserDataFolder = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "GalriMex",
                "WordVstoWebView2");
        }

        public string UserDataFolder { get; }

        public event EventHandler<CoreWebView2BrowserProcessExitedEventArgs> BrowserProcessExited;

        public Task<CoreWebView2Environment> GetEnvironmentAsync()
        {
            lock (_sync)
            {
                // Concurrent callers receive the same pending task. A task that has run to
                // completion is returned as it is, while a faulted or canceled one is replaced by
                // a new creation.
                if (_environmentTask == null || _environmentTask.IsFaulted || _environmentTask.IsCanceled)
                {
                    _environmentTask = CreateEnvironmentAsync();
                }

                return _environmentTask;
            }
        }

        public void ResetEnvironment()
        {
            lock (_sync)
            {
                _environmentTask = null;
                _environment = null;
            }
        }

        private async Task<CoreWebView2Environment> CreateEnvironmentAsync()
        {
            var stopwatch = Stopwatch.StartNew();
            Trace.WriteLine(string.Format(
                "[GalriMex] Shared Word WebView2 environment creation started. UserDataFolder={0}",
                UserDataFolder));

            try
            {
                var environment = await CoreWebView2Environment.CreateAsync(null, UserDataFolder, _environmentOptions);
                environment.BrowserProcessExited += OnBrowserProcessExited;

                lock (_sync)
                {
                    _environment = environment;
                }

                stopwatch.Stop();
                Trace.WriteLine(string.Format(
                    "[GalriMex] Shared Word WebView2 environment ready in {0}ms. BrowserVersion={1}",
                    stopwatch.ElapsedMilliseconds,
                    environment.BrowserVersionString));
                return environment;
            }
            catch (Exception exception)
            {
                stopwatch.Stop();
                Trace.WriteLine(string.Format(
                    "[GalriMex] Shared Word WebView2 environment failed after {0}ms: {1}",
                    stopwatch.ElapsedMilliseconds,
                    exception));
                // The cache is cleared before rethrowing, so awaiting callers see the failure and
                // the next call retries.
                ResetEnvironment();
                throw;
            }
        }

        private void OnBrowserProcessExited(object sender, CoreWebView2BrowserProcessExitedEventArgs e)
        {
            Trace.WriteLine(string.Format(
                "[GalriMex] Shared Word WebView2 browser process exited. Kind={0}, BrowserProcessId={1}",
                e.BrowserProcessExitKind,
                e.BrowserProcessId));
            // The cache is cleared before the event is raised, so a handler that calls
            // GetEnvironmentAsync gets a fresh creation.
            ResetEnvironment();
            BrowserProcessExited?.Invoke(this, e);
        }
    }
}
