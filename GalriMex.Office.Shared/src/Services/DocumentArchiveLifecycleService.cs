/*
 * Talks to the CyreZo HTTP API directly to read a Document Archive record, upload a local working
 * file into it and complete its lifecycle. Every public method checks the record ID, and each
 * request rereads the saved sign-in. Each request also goes through SendAsync on one shared
 * HttpClient, which turns transport, parsing and server errors into InvalidOperationException.
 * Reads use the resource endpoint and writes POST to server methods.
 * CompleteLifecycleWithDocumentUploadAsync runs the upload before completion because a completed
 * record refuses uploads, and MarkCompletedAsync re-reads the record afterwards to confirm the
 * change was stored.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using GalriMex.Office.Shared.Auth;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace GalriMex.Office.Shared.Services
{
    public sealed class DocumentArchiveLifecycleService
    {
        /// <summary>
        /// The ID is escaped into the path, so A/1 goes out as A%2F1. A response without a data
        /// object is reported as not found.
        /// </summary>
        public async Task<DocumentArchiveLifecycleState> GetStateAsync(string recordId)
        {
            RequireRecordId(recordId);

            var session = LoadSession();
            var response = await SendAsync(session, HttpMethod.Get,
                "/api/resource/Document%20Archive/" + Uri.EscapeDataString(recordId), null);
            var token = response["data"] as JObject;
            if (token == null)
                throw new InvalidOperationException("Document Archive record was not found.");
            return ToState(token);
        }

        /// <summary>
        /// Returns an already completed record without posting. Otherwise it makes three requests:
        /// a read, the completion call with undo 0, and a second read. It succeeds only if that
        /// second read shows the flag plus the completion time and user.
        /// </summary>
        public async Task<DocumentArchiveLifecycleState> MarkCompletedAsync(string recordId)
        {
            RequireRecordId(recordId);

            var existing = await GetStateAsync(recordId);
            if (existing.LifecycleCompleted)
                return existing;

            var session = LoadSession();
            var payload = new JObject
            {
                ["document_archive"] = recordId,
                ["undo"] = 0
            };
            await SendAsync(
                session,
                HttpMethod.Post,
                "/api/method/ca_erp.api.complete_document_lifecycle",
                payload);

            // The POST reply alone does not decide success; the re-read record does.
            var state = await GetStateAsync(recordId);
            if (!state.LifecycleCompleted)
                throw new InvalidOperationException("CyreZo did not persist the lifecycle-completed flag.");

            if (string.IsNullOrWhiteSpace(state.LifecycleCompletedOn) ||
                string.IsNullOrWhiteSpace(state.LifecycleCompletedBy))
            {
                throw new InvalidOperationException(
                    "CyreZo completed the lifecycle but did not persist the server audit values.");
            }

            return state;
        }

        /// <summary>
        /// Created once, before first use of the class, so connections are shared across calls and
        /// the protocol setting in CreateClient runs once.
        /// </summary>
        private static readonly HttpClient Client = CreateClient();

        // Returns the raw JSON for the Document Archive record.
        public async Task<JObject> GetRecordRawAsync(string recordId)
        {
            RequireRecordId(recordId);

            var session = LoadSession();
            var response = await SendAsync(session, HttpMethod.Get,
                "/api/resource/Document%20Archive/" + Uri.EscapeDataString(recordId), null);
            if (!(response["data"] is JObject record))
                throw new InvalidOperationException("Document Archive record was not found.");
            return record;
        }

        // Read the working document from disk and push it to the Document Archive record.
        public async Task UpdateDocumentContentAsync(string recordId, string filePath, string lastSyncedRemoteVersion = null)
        {
            RequireRecordId(recordId);

            if (string.IsNullOrWhiteSpace(filePath) || !System.IO.File.Exists(filePath))
                throw new InvalidOperationException("Working document file does not exist locally.");

            var rawRecord = await GetRecordRawAsync(recordId);
            // A completed record is read-only, so the upload stops here before the file is read.
            if (IsTruthy(rawRecord["lifecycle_completed"]))
                throw new InvalidOperationException("This Document Archive lifecycle is completed. It is read-only and cannot be updated.");

            var serverModified = rawRecord.Value<string>("modified");
            // When both the caller's last synced version and the server's modified value are
            // present, they must match after trimming, ignoring case. If either is blank the check
            // is skipped.
            if (!string.IsNullOrWhiteSpace(lastSyncedRemoteVersion) &&
                !string.IsNullOrWhiteSpace(serverModified) &&
                !string.Equals(serverModified.Trim(), lastSyncedRemoteVersion.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException("A newer version of this document exists on the server. Please resolve the conflict before marking this document as completed.");
            }

            // The whole file is loaded into memory and sent as a base64 data URL, which uses four
            // characters per three bytes, so a 3 MB file becomes roughly 4 MB of text.
            var docBytes = System.IO.File.ReadAllBytes(filePath);
            if (docBytes == null || docBytes.Length == 0)
                throw new InvalidOperationException("Working document file is empty.");

            var displayName = rawRecord.Value<string>("document_name");
            var mimeType = GetMimeType(filePath);
            var dataUrl = "data:" + mimeType + ";base64," + Convert.ToBase64String(docBytes);

            var session = LoadSession();
            // document_name, project, customer, task and year are copied from the record read
            // above, with missing values sent as empty strings alongside the new attachment.
            var payload = new JObject
            {
                ["name"] = recordId,
                ["document_name"] = displayName ?? "",
                ["file_attachment"] = dataUrl,
                ["project"] = rawRecord.Value<string>("project") ?? "",
                ["customer"] = rawRecord.Value<string>("customer") ?? "",
                ["task"] = rawRecord.Value<string>("task") ?? "",
                ["year"] = rawRecord.Value<string>("year") ?? ""
            };

            await SendAsync(
                session,
                HttpMethod.Post,
                "/api/method/ca_erp.api.update_document_archive",
                payload);
        }

        // Update document content, then complete the lifecycle.
        public async Task<DocumentArchiveLifecycleState> CompleteLifecycleWithDocumentUploadAsync(string recordId, string filePath, string lastSyncedRemoteVersion = null)
        {
            RequireRecordId(recordId);

            if (string.IsNullOrWhiteSpace(filePath) || !System.IO.File.Exists(filePath))
                throw new InvalidOperationException("Working document file does not exist locally.");

            // An already completed record returns before the upload, which would otherwise throw
            // on the read-only check. Upload and completion are separate requests, so a failure in
            // MarkCompletedAsync leaves the new content uploaded but the lifecycle open.
            var existing = await GetStateAsync(recordId);
            if (existing.LifecycleCompleted)
                return existing;

            // 1. Update the document content first
            await UpdateDocumentContentAsync(recordId, filePath, lastSyncedRemoteVersion);

            // 2. Complete the lifecycle
            return await MarkCompletedAsync(recordId);
        }

        /// <summary>
        /// The extension is lowered first, so Report.DOCX maps like .docx. An unlisted or missing
        /// extension falls back to application/octet-stream.
        /// </summary>
        private static string GetMimeType(string fileName)
        {
            var ext = System.IO.Path.GetExtension(fileName)?.ToLowerInvariant();
            switch (ext)
            {
                case ".docx": return "application/vnd.openxmlformats-officedocument.wordprocessingml.document";
                case ".doc": return "application/msword";
                case ".dotx": return "application/vnd.openxmlformats-officedocument.wordprocessingml.template";
                case ".dot": return "application/msword";
                case ".xlsx": return "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet";
                case ".xls": return "application/vnd.ms-excel";
                case ".xltx": return "application/vnd.openxmlformats-officedocument.spreadsheetml.template";
                case ".xlt": return "application/vnd.ms-excel";
                case ".xlsm": return "application/vnd.ms-excel.sheet.macroEnabled.12";
                case ".pptx": return "application/vnd.openxmlformats-officedocument.presentationml.presentation";
                case ".ppt": return "application/vnd.ms-powerpoint";
                case ".potx": return "application/vnd.openxmlformats-officedocument.presentationml.template";
                case ".pot": return "application/vnd.ms-powerpoint";
                case ".ppsx": return "application/vnd.openxmlformats-officedocument.presentationml.slideshow";
                case ".pdf": return "application/pdf";
                default: return "application/octet-stream";
            }
        }

        /// <summary>
        /// The Authorization value is added without validation, so a value like token key:secret
        /// passes unchanged. A JSON body is attached only when payload is not null.
        /// </summary>
        private static async Task<JObject> SendAsync(
            Session session,
            HttpMethod method,
            string path,
            JObject payload)
        {
            using (var request = new HttpRequestMessage(method, session.BaseUrl + path))
            {
                request.Headers.TryAddWithoutValidation("Accept", "application/json");
                request.Headers.TryAddWithoutValidation("Authorization", session.Authorization);
                if (payload != null)
                    request.Content = new StringContent(payload.ToString(Formatting.None), Encoding.UTF8, "application/json");

                HttpResponseMessage response;
                try
                {
                    response = await Client.SendAsync(request);
                }
                catch (TaskCanceledException)
                {
                    // No cancellation token is passed, so a cancellation here comes from the
                    // 30-second client timeout.
                    throw new InvalidOperationException("The CyreZo request timed out. Please try again.");
                }
                catch (HttpRequestException e)
                {
                    throw new InvalidOperationException("Could not connect to CyreZo: " + e.Message, e);
                }

                using (response)
                {
                    var text = await response.Content.ReadAsStringAsync();
                    JObject body;
                    // An empty reply becomes an empty object so callers can index it. Text that is
                    // not a JSON object is reported with the HTTP status.
                    try { body = string.IsNullOrWhiteSpace(text) ? new JObject() : JObject.Parse(text); }
                    catch (JsonException)
                    {
                        throw new InvalidOperationException("CyreZo returned an invalid response (HTTP " + (int)response.StatusCode + ").");
                    }

                    var statusCode = body.Value<int?>("status_code") ?? 0;
                    // A 200 reply can still carry a failure, so the body's status_code and exc are
                    // checked too. A body status_code of 400 or more wins: HTTP 200 with
                    // status_code 417 reports HTTP 417, while HTTP 500 with none reports HTTP 500.
                    if (!response.IsSuccessStatusCode || statusCode >= 400 || body["exc"] != null)
                    {
                        var message = ExtractError(body);
                        var code = statusCode >= 400 ? (HttpStatusCode)statusCode : response.StatusCode;
                        throw new InvalidOperationException("HTTP " + (int)code + ": " + message);
                    }

                    return body;
                }
            }
        }

        /// <summary>
        /// Rebuilt on every call from the shared snapshot, so a newer saved session is used on the
        /// next request. A missing or unparsable snapshot, or one without credentials, throws a
        /// sign-in message.
        /// </summary>
        private static Session LoadSession()
        {
            var snapshot = AuthSessionSharedService.LoadSessionSnapshot();
            if (string.IsNullOrWhiteSpace(snapshot))
                throw new InvalidOperationException("Your CyreZo session has expired. Please sign in and try again.");

            JObject token;
            try { token = JObject.Parse(snapshot); }
            catch (JsonException) { throw new InvalidOperationException("The saved CyreZo login session is invalid. Please sign in again."); }

            // A trimmed auth_token is used as given; otherwise api_key and api_secret are combined
            // into token key:secret. If neither produces a value, the session counts as expired.
            var authToken = (token.Value<string>("auth_token") ?? "").Trim();
            if (string.IsNullOrWhiteSpace(authToken))
            {
                var apiKey = token.Value<string>("api_key");
                var apiSecret = token.Value<string>("api_secret");
                if (!string.IsNullOrWhiteSpace(apiKey) && !string.IsNullOrWhiteSpace(apiSecret))
                    authToken = "token " + apiKey + ":" + apiSecret;
            }
            if (string.IsNullOrWhiteSpace(authToken))
                throw new InvalidOperationException("Your CyreZo session has expired. Please sign in and try again.");

            // Trailing slashes are removed so joining with paths that start with / never doubles
            // the slash. Without base_url, a built-in default host is used.
            return new Session(
                (token.Value<string>("base_url") ?? "https://docs-server.example").TrimEnd('/'),
                authToken);
        }

        private static DocumentArchiveLifecycleState ToState(JObject record)
        {
            return new DocumentArchiveLifecycleState
            {
                Name = record.Value<string>("name"),
                LifecycleCompleted = IsTruthy(record["lifecycle_completed"]),
                LifecycleCompletedOn = record.Value<string>("lifecycle_completed_on"),
                LifecycleCompletedBy = record.Value<string>("lifecycle_completed_by"),
                Modified = record.Value<string>("modified"),
                ModifiedBy = record.Value<string>("modified_by")
            };
        }

        /// <summary>
        /// Falls back to exc_type and then to a generic lifecycle message, so the result is never
        /// null.
        /// </summary>
        private static string ExtractError(JObject body)
        {
            var message = body.Value<string>("_error_message") ?? body.Value<string>("message") ?? body.Value<string>("exception");
            if (!string.IsNullOrWhiteSpace(message))
                return message;

            return body.Value<string>("exc_type") ?? "Could not complete the Document Archive lifecycle.";
        }

        /// <summary>
        /// Same rules as the browser client: true, 1 and "true" in any case count as completed, and
        /// null, missing or anything else does not.
        /// </summary>
        private static bool IsTruthy(JToken token)
        {
            if (token == null || token.Type == JTokenType.Null)
                return false;
            if (token.Type == JTokenType.Boolean)
                return token.Value<bool>();

            var text = token.ToString();
            return text == "1" || string.Equals(text, "true", StringComparison.OrdinalIgnoreCase);
        }

        private static void RequireRecordId(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                throw new ArgumentException("Document Record ID is required.", nameof(value));
        }

        private static HttpClient CreateClient()
        {
            // The assignment replaces the process-wide protocol setting with TLS 1.2 alone.
            System.Net.ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            var client = new HttpClient(new HttpClientHandler
            {
                AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate
            });
            // Requests that take longer than 30 seconds are cancelled, and SendAsync reports them
            // as a timeout.
            client.Timeout = TimeSpan.FromSeconds(30);
            return client;
        }

        /// <summary>
        /// Immutable pair of base URL and Authorization value, built fresh by LoadSession for each
        /// request.
        /// </summary>
        private sealed class Session
        {
            public Session(string baseUrl, string authorization)
            {
                BaseUrl = baseUrl;
                Authorization = authorization;
            }

            public string BaseUrl { get; }
            public string Authorization { get; }
        }
    }
}
