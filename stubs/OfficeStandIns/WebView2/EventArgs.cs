// Stand-in for the event arguments and enumerations of Microsoft.Web.WebView2.Core.
using System;
using Newtonsoft.Json.Linq;

namespace Microsoft.Web.WebView2.Core
{
    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        internal CoreWebView2WebMessageReceivedEventArgs(string json) { WebMessageAsJson = json; }

        public string WebMessageAsJson { get; }

        /// <summary>The posted string; throws when the page posted something else, as WebView2 does.</summary>
        public string TryGetWebMessageAsString()
        {
            JToken token = JToken.Parse(WebMessageAsJson);
            if (token.Type != JTokenType.String) throw new ArgumentException("The message posted is not a string.");
            return (string)token;
        }
    }

    public class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        internal CoreWebView2NavigationStartingEventArgs(string uri, ulong navigationId) { Uri = uri; NavigationId = navigationId; }
        public string Uri { get; }
        public ulong NavigationId { get; }
        public bool Cancel { get; set; }
    }

    public class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        internal CoreWebView2NavigationCompletedEventArgs(ulong navigationId, bool isSuccess, CoreWebView2WebErrorStatus status)
        {
            NavigationId = navigationId;
            IsSuccess = isSuccess;
            WebErrorStatus = status;
        }
        public ulong NavigationId { get; }
        public bool IsSuccess { get; }
        public CoreWebView2WebErrorStatus WebErrorStatus { get; }
    }

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        /// <summary>
        /// Uri has a public setter here; in WebView2 this property is read-only.
        /// </summary>
        public string Uri { get; set; }
        public bool Handled { get; set; }
    }

    public class CoreWebView2ProcessFailedEventArgs : EventArgs
    {
        /// <summary>
        /// All four properties can be set here, while WebView2 makes them read-only.
        /// </summary>
        public CoreWebView2ProcessFailedKind ProcessFailedKind { get; set; }
        public CoreWebView2ProcessFailedReason Reason { get; set; }
        public int ExitCode { get; set; }
        public string ProcessDescription { get; set; }
    }

    public class CoreWebView2ServerCertificateErrorDetectedEventArgs : EventArgs
    {
        public string RequestUri { get; set; }
        public CoreWebView2ServerCertificateErrorAction Action { get; set; }
    }

    public class CoreWebView2BrowserProcessExitedEventArgs : EventArgs
    {
        public CoreWebView2BrowserProcessExitKind BrowserProcessExitKind { get; set; }
        public int BrowserProcessId { get; set; }
    }

    /// <summary>
    /// WebView2 defines many more error statuses; this stub keeps only Unknown and
    /// OperationCanceled, which has the same value 14 there.
    /// </summary>
    public enum CoreWebView2WebErrorStatus { Unknown, OperationCanceled = 14 }

    public enum CoreWebView2ServerCertificateErrorAction { AlwaysAllow, Cancel, Default }

    public enum CoreWebView2ProcessFailedKind { BrowserProcessExited, RenderProcessExited, RenderProcessUnresponsive }

    public enum CoreWebView2ProcessFailedReason { Unexpected, Unresponsive, Terminated, Crashed }

    public enum CoreWebView2BrowserProcessExitKind { Normal, Failed }
}
