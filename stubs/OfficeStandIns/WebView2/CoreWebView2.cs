// Stand-in for Microsoft.Web.WebView2.Core: a WebView2 without a rendering engine. Navigation raises
// NavigationStarting (cancellable) and NavigationCompleted; scripts are not run. The host plays the
// page: ReceiveFromPage raises WebMessageReceived as if the page had posted, and every message posted
// to the page and every navigation is shown to the host through the static events below.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Microsoft.Web.WebView2.Core
{
    public class CoreWebView2
    {
        private readonly Control _owner;
        private readonly List<string> _documentScripts = new List<string>();
        private ulong _lastNavigationId;

        internal CoreWebView2(Control owner)
        {
            _owner = owner;
        }

        /// <summary>For the host: every message posted to a page (JSON text).</summary>
        public static event Action<CoreWebView2, string> MessagePostedToPage;

        /// <summary>For the host: every navigation that was not cancelled (a URL, or "about:blank" for NavigateToString).</summary>
        public static event Action<CoreWebView2, string> Navigated;

        public string Source { get; private set; } = "about:blank";

        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;
        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        public event EventHandler<CoreWebView2ProcessFailedEventArgs> ProcessFailed;
        public event EventHandler<CoreWebView2ServerCertificateErrorDetectedEventArgs> ServerCertificateErrorDetected;

        public void Navigate(string uri)
        {
            var starting = new CoreWebView2NavigationStartingEventArgs(uri, ++_lastNavigationId);
            NavigationStarting?.Invoke(this, starting);
            if (starting.Cancel)
            {
                Complete(starting.NavigationId, false, CoreWebView2WebErrorStatus.OperationCanceled);
                return;
            }
            Source = uri;
            Navigated?.Invoke(this, uri);
            Complete(starting.NavigationId, true, CoreWebView2WebErrorStatus.Unknown);
        }

        public void NavigateToString(string htmlContent)
        {
            Source = "about:blank";
            Navigated?.Invoke(this, Source);
            Complete(++_lastNavigationId, true, CoreWebView2WebErrorStatus.Unknown);
        }

        public void Reload() => Navigate(Source);

        public void PostWebMessageAsJson(string webMessageAsJson) => MessagePostedToPage?.Invoke(this, webMessageAsJson);

        /// <summary>No script engine: every script evaluates to null.</summary>
        public Task<string> ExecuteScriptAsync(string javaScript) => Task.FromResult("null");

        /// <summary>No DevTools: Runtime.evaluate answers an undefined result.</summary>
        public Task<string> CallDevToolsProtocolMethodAsync(string methodName, string parametersAsJson) =>
            Task.FromResult("{\"result\":{\"type\":\"undefined\"}}");

        public Task<string> AddScriptToExecuteOnDocumentCreatedAsync(string javaScript)
        {
            _documentScripts.Add(javaScript);
            return Task.FromResult(_documentScripts.Count.ToString());
        }

        /// <summary>For the host: the page posts a message (JSON text; a JSON string for a posted string).</summary>
        public void ReceiveFromPage(string webMessageAsJson)
        {
            WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs(webMessageAsJson));
        }

        /// <summary>The completion comes after the call returns, as the browser's does.</summary>
        private void Complete(ulong navigationId, bool isSuccess, CoreWebView2WebErrorStatus status)
        {
            var completed = new CoreWebView2NavigationCompletedEventArgs(navigationId, isSuccess, status);
            if (_owner.IsHandleCreated)
                _owner.BeginInvoke((Action)(() => NavigationCompleted?.Invoke(this, completed)));
            else
                NavigationCompleted?.Invoke(this, completed);
        }
    }

    public class CoreWebView2Environment
    {
        private CoreWebView2Environment(string userDataFolder)
        {
            UserDataFolder = userDataFolder;
        }

        public string UserDataFolder { get; }

        public string BrowserVersionString => GetAvailableBrowserVersionString();

        public event EventHandler<CoreWebView2BrowserProcessExitedEventArgs> BrowserProcessExited;

        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder = null, string userDataFolder = null, CoreWebView2EnvironmentOptions options = null)
        {
            if (!string.IsNullOrEmpty(userDataFolder)) Directory.CreateDirectory(userDataFolder);
            return Task.FromResult(new CoreWebView2Environment(userDataFolder));
        }

        public static string GetAvailableBrowserVersionString(string browserExecutableFolder = null, CoreWebView2EnvironmentOptions options = null) =>
            "0.0.0.0 (stand-in)";
    }

    public class CoreWebView2EnvironmentOptions
    {
        public string AdditionalBrowserArguments { get; set; }
    }
}
