/*
 * Script strings are produced for a browser page, and the JSON text they return is turned back
 * into a DocumentArchiveLifecycleState. Each Build method validates the record ID and wraps one
 * call on window.__cyreZoLifecycle in an async function. That function returns an envelope of ok
 * and status, plus either body.data or error, and ParseResponse unwraps exactly that envelope. It
 * looks for server-style errors, then locates the record and maps its fields.
 * ParseCompletedResponse adds a check of the completed flag, and the two log methods append to one
 * shared file without ever throwing.
 */
using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace GalriMex.Office.Shared.Services
{
    /// <summary>
    /// Builds scripts that call the CyreZo lifecycle API inside a browser page
    /// that is already authenticated, and parses their results.
    /// </summary>
    public static class DocumentArchiveLifecycleBrowserClient
    {
        /// <summary>
        /// The ID is turned into a JSON string literal, which is also a JavaScript string literal,
        /// so the page receives the same string. For example, A"1 is written as "A\"1".
        /// </summary>
        public static string BuildGetStateScript(string recordId)
        {
            RequireRecordId(recordId);
            var id = JsonConvert.SerializeObject(recordId);
            return BuildApiClientScript("get", id);
        }

        public static string BuildMarkCompletedScript(string recordId)
        {
            RequireRecordId(recordId);
            var id = JsonConvert.SerializeObject(recordId);
            return BuildApiClientScript("complete", id);
        }

        /// <summary>
        /// Raises InvalidOperationException in three stages: an envelope whose ok is absent or
        /// false; a body with a status_code of 400 or more or an exc entry; or a body in which no
        /// record object is found.
        /// </summary>
        public static DocumentArchiveLifecycleState ParseResponse(string executeScriptResult)
        {
            if (string.IsNullOrWhiteSpace(executeScriptResult))
                throw new InvalidOperationException("CyreZo did not return a lifecycle response.");

            // ExecuteScriptAsync serializes the JavaScript string result.
            string text;
            // A JSON-encoded string such as "{\"ok\":true}" is decoded to {"ok":true}. Text that
            // is not a JSON string, or that decodes to null, is used unchanged.
            try { text = JsonConvert.DeserializeObject<string>(executeScriptResult) ?? executeScriptResult; }
            catch (JsonException) { text = executeScriptResult; }

            JObject response;
            try { response = JObject.Parse(text); }
            catch (JsonException) { throw new InvalidOperationException("CyreZo returned an invalid lifecycle response."); }

            // Script-level failures carry status 0 and an error text, so they surface without an
            // HTTP prefix. An error found in the body is preferred over the error field.
            if (!response.Value<bool>("ok"))
            {
                var status = response.Value<int?>("status") ?? 0;
                var message = ExtractError(response["body"])
                    ?? response.Value<string>("error");
                if (string.IsNullOrWhiteSpace(message))
                    message = "Could not complete the Document Archive lifecycle.";
                // For example, status 403 with the message "Not permitted" becomes "HTTP 403: Not
                // permitted".
                throw new InvalidOperationException(status > 0 ? "HTTP " + status + ": " + message : message);
            }

            var body = response["body"] as JObject;
            var bodyStatus = body?.Value<int?>("status_code") ?? 0;
            // The envelope can say ok while the server result inside it still signals failure, so
            // the body is checked too.
            if (bodyStatus >= 400 || body?["exc"] != null)
            {
                var message = ExtractError(body);
                if (string.IsNullOrWhiteSpace(message))
                    message = "Could not complete the Document Archive lifecycle.";
                throw new InvalidOperationException(bodyStatus > 0
                    ? "HTTP " + bodyStatus + ": " + message
                    : message);
            }

            // With the script's envelope, body is {data: record}, so the record is found one level
            // down. A null record makes the next check throw.
            var token = SelectRecordToken(response["body"]) as JObject;
            if (token == null || !token.HasValues)
                throw new InvalidOperationException("CyreZo did not return the Document Archive lifecycle state.");

            return new DocumentArchiveLifecycleState
            {
                Name = token.Value<string>("name"),
                LifecycleCompleted = IsTruthy(token["lifecycle_completed"]),
                LifecycleCompletedOn = token.Value<string>("lifecycle_completed_on"),
                LifecycleCompletedBy = token.Value<string>("lifecycle_completed_by"),
                Modified = token.Value<string>("modified"),
                ModifiedBy = token.Value<string>("modified_by")
            };
        }

        /// <summary>
        /// Used after the complete script: a response that parses but still shows
        /// lifecycle_completed as false is treated as a failure.
        /// </summary>
        public static DocumentArchiveLifecycleState ParseCompletedResponse(string executeScriptResult)
        {
            var state = ParseResponse(executeScriptResult);
            if (!state.LifecycleCompleted)
                throw new InvalidOperationException("CyreZo did not confirm that the lifecycle was completed.");
            return state;
        }

        /// <summary>
        /// Writes a timestamped entry holding the host (Office when null), the record ID and the
        /// full exception text, then a line break.
        /// </summary>
        public static void LogFailure(string host, string recordId, Exception error)
        {
            try
            {
                var folder = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "GalriMex");
                Directory.CreateDirectory(folder);
                // Index 3 is the newline, used twice so the exception starts on its own line and
                // the entry ends with one; {0:O} gives a round-trip timestamp with its offset.
                var text = string.Format(
                    "{0:O} [{1}] Record={2}{3}{4}{3}",
                    DateTimeOffset.Now,
                    host ?? "Office",
                    recordId ?? "(none)",
                    Environment.NewLine,
                    error);
                File.AppendAllText(Path.Combine(folder, "lifecycle-completion.log"), text);
            }
            catch
            {
                // Diagnostics must never mask the user-facing lifecycle action.
            }
        }

        /// <summary>
        /// Records the raw script result for one operation, substituting placeholders for a null
        /// host, record, operation or response, and swallows any write failure.
        /// </summary>
        public static void LogResponse(string host, string recordId, string operation, string response)
        {
            try
            {
                var folder = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "GalriMex");
                Directory.CreateDirectory(folder);
                var text = string.Format(
                    "{0:O} [{1}] Record={2} Operation={3}{4}Response={5}{4}",
                    DateTimeOffset.Now,
                    host ?? "Office",
                    recordId ?? "(none)",
                    operation ?? "unknown",
                    Environment.NewLine,
                    response ?? "(null)");
                File.AppendAllText(Path.Combine(folder, "lifecycle-completion.log"), text);
            }
            catch
            {
            }
        }

        /// <summary>
        /// operation is pasted in unquoted as a member name, and the callers pass only get or
        /// complete; id must already be a JavaScript literal. Every path inside returns
        /// JSON.stringify output, including a not-ready envelope when the API object or the
        /// function is missing.
        /// </summary>
        private static string BuildApiClientScript(string operation, string id)
        {
            return
                "(async function(){\n" +
                "try {\n" +
                "  var api=window.__cyreZoLifecycle;\n" +
                "  if(!api||typeof api." + operation + "!=='function') return JSON.stringify({ok:false,status:0,error:'The CyreZo lifecycle API is not ready. Please retry.'});\n" +
                "  var record=await api." + operation + "(" + id + ");\n" +
                "  return JSON.stringify({ok:true,status:200,body:{data:record}});\n" +
                "} catch(error) {\n" +
                "  return JSON.stringify({ok:false,status:0,error:(error&&error.message)||String(error)});\n" +
                "}\n" +
                "})()";
        }

        /// <summary>
        /// Recursion stops at the first key holding an object or array, with "data" checked before
        /// "message". An empty array, or a "data" or "message" holding null, yields null.
        /// </summary>
        private static JToken SelectRecordToken(JToken token)
        {
            if (token is JArray array)
                return array.FirstOrDefault();

            var record = token as JObject;
            if (record == null)
                return null;

            // Trace: {data:{message:{name:"X"}}} descends into data, then into message, and
            // returns {name:"X"}. {data:"text", message:{...}} skips the string and descends into
            // message.
            foreach (var key in new[] { "data", "message" })
            {
                var value = record[key];
                if (value is JObject || value is JArray)
                    return SelectRecordToken(value);
                if (value?.Type == JTokenType.Null)
                    return null;
            }
            return record;
        }

        /// <summary>
        /// Tries _server_messages, then _error_message, message and exception, then exc_type, and
        /// finally the exc value as compact JSON. It can return null, which callers replace with a
        /// generic message.
        /// </summary>
        private static string ExtractError(JToken token)
        {
            var body = token as JObject;
            if (body == null)
                return token == null ? null : token.ToString();

            // Frappe validation and permission failures may still return HTTP 200
            // with the detailed message inside _server_messages.
            var serverMessages = body.Value<string>("_server_messages");
            if (!string.IsNullOrWhiteSpace(serverMessages))
            {
                try
                {
                    // Each array item is usually JSON itself, so ["{\"message\": \"Not
                    // allowed\"}"] yields Not allowed, and an item that is not an object is kept
                    // raw. Non-blank items are joined with spaces. Text that is not an array falls
                    // through to the other fields.
                    var messages = JArray.Parse(serverMessages)
                        .Select(item =>
                        {
                            var raw = item.Type == JTokenType.String
                                ? item.Value<string>()
                                : item.ToString();
                            try { return JObject.Parse(raw).Value<string>("message") ?? raw; }
                            catch (JsonException) { return raw; }
                        })
                        .Where(value => !string.IsNullOrWhiteSpace(value));
                    var text = string.Join(" ", messages);
                    if (!string.IsNullOrWhiteSpace(text))
                        return text;
                }
                catch (JsonException) { }
            }

            var message = body.Value<string>("_error_message")
                ?? body.Value<string>("message")
                ?? body.Value<string>("exception");
            if (!string.IsNullOrWhiteSpace(message))
                return message;
            var exc = body.Value<string>("exc_type");
            if (!string.IsNullOrWhiteSpace(exc))
                return exc;
            var rawExc = body["exc"];
            return rawExc?.ToString(Formatting.None);
        }

        /// <summary>
        /// Accepts a JSON boolean, the number or string 1, and the string true in any case. A value
        /// of 0, "yes", null or a missing token counts as false.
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
    }
}
