/*
 * Picks which web app address the add-in should load. It builds an ordered list of loopback and
 * production candidates, then probes them one at a time over HTTP until one answers.
 * GetCandidateUrls derives the list from the current or configured address and calls SwitchBaseUrl
 * so each candidate keeps the current query string; IsLocalUrl decides which ordering applies.
 * FindAvailableEndpointAsync walks that list with CheckUrlReachableAsync or an injected probe and
 * returns the first success, or null. IsRetryMessage separately recognises retry requests from the
 * web app in several raw-text and JSON shapes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;

namespace GalriMex.Office.Shared.Services
{
    public static class ConnectionEndpointResolver
    {
        public const string ProductionWebAppBaseUrl = "https://app.docs-host.example/vsto-taskpane.html";
        public const string LocalDevHttpsWebAppBaseUrl = "https://localhost:5173/vsto-taskpane.html";
        public const string LocalDevHttpWebAppBaseUrl = "http://localhost:5173/vsto-taskpane.html";

        /// <summary>
        /// Computes the corresponding endpoint for a new base URL, preserving any query string parameters.
        /// </summary>
        public static string SwitchBaseUrl(string currentUrl, string newBaseUrl)
        {
            // A blank new base leaves the current address unchanged. A blank current address has
            // no query to carry, so the new base is returned as is.
            if (string.IsNullOrWhiteSpace(newBaseUrl)) return currentUrl;
            if (string.IsNullOrWhiteSpace(currentUrl)) return newBaseUrl;

            try
            {
                // Only the query of the current address survives; its path, host and fragment are
                // replaced by the new base. For example, a loopback address ending in ?doc=7
                // switched to the production base becomes the production page with ?doc=7. An
                // unparseable current address falls back to the bare new base.
                if (!Uri.TryCreate(currentUrl, UriKind.Absolute, out var current)) return newBaseUrl;
                var builder = new UriBuilder(newBaseUrl);
                if (!string.IsNullOrEmpty(current.Query))
                {
                    var q = current.Query;
                    // The leading '?' is stripped because assigning it to UriBuilder.Query can
                    // produce a doubled '??' where the setter adds its own.
                    if (q.StartsWith("?")) q = q.Substring(1);
                    builder.Query = q;
                }
                return builder.Uri.ToString();
            }
            catch
            {
                // An invalid new base makes UriBuilder throw; returning it unchanged keeps this
                // method from throwing.
                return newBaseUrl;
            }
        }

        /// <summary>
        /// Gets the ordered candidate endpoints based on protocol priority (HTTPS loopback -> HTTP loopback -> Production).
        /// </summary>
        public static List<string> GetCandidateUrls(string currentUrl, string configuredWebAppUrl = null)
        {
            // Candidates are collected in priority order. The final step drops blank entries and
            // case-insensitive duplicates, keeping the first occurrence, so a current address
            // equal to a loopback constant is probed only once.
            var candidates = new List<string>();
            // The base is the first non-blank of the current address, the configured address and
            // the production constant.
            var baseUrl = !string.IsNullOrWhiteSpace(currentUrl) ? currentUrl : 
                          !string.IsNullOrWhiteSpace(configuredWebAppUrl) ? configuredWebAppUrl : 
                          ProductionWebAppBaseUrl;

            // With no current or configured address, the production base is used. It is not
            // loopback, so the result is HTTPS loopback, HTTP loopback, then production.
            if (IsLocalUrl(baseUrl))
            {
                // A loopback base is tried as is first, then the same loopback page over the other
                // scheme, then production, each keeping the base's query. A loopback string
                // without an http or https prefix gets only itself and production.
                candidates.Add(baseUrl);
                // Add opposite loopback scheme if applicable
                if (baseUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                {
                    candidates.Add(SwitchBaseUrl(baseUrl, LocalDevHttpWebAppBaseUrl));
                }
                else if (baseUrl.StartsWith("http://", StringComparison.OrdinalIgnoreCase))
                {
                    candidates.Add(SwitchBaseUrl(baseUrl, LocalDevHttpsWebAppBaseUrl));
                }
                // Add production fallback
                candidates.Add(SwitchBaseUrl(baseUrl, ProductionWebAppBaseUrl));
            }
            else
            {
                // For non-loopback, prioritise HTTPS localhost first, HTTP localhost second, then configured/current
                candidates.Add(SwitchBaseUrl(baseUrl, LocalDevHttpsWebAppBaseUrl));
                candidates.Add(SwitchBaseUrl(baseUrl, LocalDevHttpWebAppBaseUrl));
                // The non-loopback base goes last, after both loopback variants.
                candidates.Add(baseUrl);
            }

            // Remove duplicates and empty entries preserving order
            return candidates.Where(u => !string.IsNullOrWhiteSpace(u))
                             .Distinct(StringComparer.OrdinalIgnoreCase)
                             .ToList();
        }

        /// <summary>
        /// Checks whether a URL refers to a loopback (localhost) development environment.
        /// </summary>
        public static bool IsLocalUrl(string url)
        {
            if (string.IsNullOrWhiteSpace(url)) return false;
            // A parsed absolute URI counts as local when Uri.IsLoopback is true or its host is
            // literally localhost or 127.0.0.1.
            if (Uri.TryCreate(url, UriKind.Absolute, out var uri))
            {
                return uri.IsLoopback || string.Equals(uri.Host, "localhost", StringComparison.OrdinalIgnoreCase) || string.Equals(uri.Host, "127.0.0.1", StringComparison.OrdinalIgnoreCase);
            }
            return url.IndexOf("localhost", StringComparison.OrdinalIgnoreCase) >= 0 || url.IndexOf("127.0.0.1", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Checks whether the candidate endpoint is reachable by making a lightweight HTTP GET request.
        /// Allows self-signed SSL certificates only for loopback development endpoints.
        /// </summary>
        public static async Task<bool> CheckUrlReachableAsync(string url, int timeoutMs = 800, HttpMessageHandler customHandler = null)
        {
            // Any response at all, whatever its status code, counts as reachable, since SendAsync
            // only throws on transport failure, timeout or cancellation. All of those become false
            // below.
            if (string.IsNullOrWhiteSpace(url)) return false;

            try
            {
                // TLS 1.2 is added to the process-wide enabled protocols without removing others.
                // Failures here are ignored so the probe still runs.
                System.Net.ServicePointManager.SecurityProtocol |= System.Net.SecurityProtocolType.Tls12;
            }
            catch { }

            // A caller-supplied handler stays owned by the caller: disposeHandler stays false, so
            // the HttpClient below does not dispose it.
            HttpMessageHandler handler = customHandler;
            bool disposeHandler = false;

            if (handler == null)
            {
                var clientHandler = new HttpClientHandler();
                try
                {
                    // The built-in handler accepts certificates with no policy errors, and any
                    // certificate when the request targets a loopback address. This lets a
                    // self-signed local dev server answer over HTTPS.
                    clientHandler.ServerCertificateCustomValidationCallback = (sender, cert, chain, sslPolicyErrors) =>
                        sslPolicyErrors == SslPolicyErrors.None || IsLocalUrl(sender?.RequestUri?.ToString());
                }
                catch { /* Ignore if unsupported on specific target frameworks */ }
                handler = clientHandler;
                disposeHandler = true;
            }

            // The process-wide ServicePointManager callback is swapped for a loopback-tolerant one
            // only during this call. It is restored in finally whether the request succeeds, fails
            // or times out.
            var prevCallback = System.Net.ServicePointManager.ServerCertificateValidationCallback;
            try
            {
                System.Net.ServicePointManager.ServerCertificateValidationCallback = (sender, certificate, chain, sslPolicyErrors) =>
                    sslPolicyErrors == SslPolicyErrors.None ||
                    (sender is System.Net.HttpWebRequest webRequest && IsLocalUrl(webRequest.RequestUri?.ToString()));

                using (var client = new HttpClient(handler, disposeHandler))
                {
                    // Both the client timeout and the token source use timeoutMs, so the request
                    // is abandoned after roughly that long (800 ms by default).
                    client.Timeout = TimeSpan.FromMilliseconds(timeoutMs);
                    using (var cts = new CancellationTokenSource(timeoutMs))
                    using (var request = new HttpRequestMessage(HttpMethod.Get, url))
                    {
                        // ResponseHeadersRead lets the call complete as soon as headers arrive,
                        // without reading the body.
                        await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cts.Token);
                        return true;
                    }
                }
            }
            catch
            {
                return false;
            }
            finally
            {
                System.Net.ServicePointManager.ServerCertificateValidationCallback = prevCallback;
            }
        }

        /// <summary>
        /// Dynamically probes a list of ordered candidate endpoints and returns the first reachable one.
        /// </summary>
        public static async Task<string> FindAvailableEndpointAsync(
            string currentUrl, 
            string configuredWebAppUrl = null, 
            int timeoutMs = 800, 
            Func<string, Task<bool>> probeFunc = null)
        {
            var candidates = GetCandidateUrls(currentUrl, configuredWebAppUrl);
            // An injected probe replaces the HTTP check entirely; timeoutMs is then not used here.
            var probe = probeFunc ?? ((url) => CheckUrlReachableAsync(url, timeoutMs));

            // Candidates are probed one after another, not in parallel. With the default probe and
            // three unreachable candidates, the call can take about three timeouts, around 2.4
            // seconds, before returning null.
            foreach (var candidate in candidates)
            {
                try
                {
                    if (await probe(candidate))
                    {
                        return candidate;
                    }
                }
                catch
                {
                    // A probe that throws is treated like an unreachable candidate, and the next
                    // one is tried.
                    continue;
                }
            }

            return null; // None of the endpoints are reachable
        }

        /// <summary>
        /// Verifies if a raw message response signifies a retry message from the web app.
        /// </summary>
        public static bool IsRetryMessage(string rawJson, string rawString = null)
        {
            // The plain-text message is checked first. It matches on an exact 'retry' after
            // trimming, or on text containing the action/retry pair with or without one space
            // after the colon.
            if (!string.IsNullOrWhiteSpace(rawString))
            {
                var trimmed = rawString.Trim();
                if (string.Equals(trimmed, "retry", StringComparison.OrdinalIgnoreCase) || 
                    trimmed.IndexOf("\"action\":\"retry\"", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    trimmed.IndexOf("\"action\": \"retry\"", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return true;
                }
            }

            if (string.IsNullOrWhiteSpace(rawJson)) return false;

            var trimmedJson = rawJson.Trim();
            // These substring checks also match the escaped form, where a JSON object was
            // serialised again inside a JSON string, so nested messages are recognised without
            // parsing.
            if (trimmedJson.IndexOf("\"action\":\"retry\"", StringComparison.OrdinalIgnoreCase) >= 0 || 
                trimmedJson.IndexOf("\"action\": \"retry\"", StringComparison.OrdinalIgnoreCase) >= 0 ||
                trimmedJson.IndexOf("\\\"action\\\":\\\"retry\\\"", StringComparison.OrdinalIgnoreCase) >= 0 ||
                trimmedJson.IndexOf("\\\"action\\\": \\\"retry\\\"", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return true;
            }

            try
            {
                // Parsing happens only when no substring matched; malformed JSON ends in the catch
                // and yields false.
                var token = Newtonsoft.Json.Linq.JToken.Parse(trimmedJson);
                if (token is Newtonsoft.Json.Linq.JObject obj)
                {
                    // The first of action, type and kind that is present and non-null decides,
                    // compared case-insensitively. So {"type":"Retry"} returns true, while
                    // {"action":"save","type":"retry"} returns false because action is found
                    // first.
                    var action = (string)obj["action"] ?? (string)obj["type"] ?? (string)obj["kind"];
                    return string.Equals(action, "retry", StringComparison.OrdinalIgnoreCase);
                }
                if (token is Newtonsoft.Json.Linq.JValue val)
                {
                    // A bare JSON string such as "retry" (with its quotes) parses to a value
                    // holding retry and returns true; other value kinds fall through to false.
                    var str = val.Value as string;
                    if (str != null && (string.Equals(str, "retry", StringComparison.OrdinalIgnoreCase) ||
                        str.IndexOf("\"action\":\"retry\"", StringComparison.OrdinalIgnoreCase) >= 0 ||
                        str.IndexOf("\"action\": \"retry\"", StringComparison.OrdinalIgnoreCase) >= 0))
                    {
                        return true;
                    }
                }
            }
            catch { /* Ignore invalid json message formatting */ }

            return false;
        }
    }
}
