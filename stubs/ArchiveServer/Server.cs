// Stand-in for the document archive server (a Frappe site with the ca_erp app) that
// GalriMex.Office.Shared's DocumentArchiveLifecycleService calls over HTTP: the three calls it makes
// and nothing more. It listens on 127.0.0.1 and keeps its records and tokens in a JSON file, which it
// rewrites on every change (format in the README). Errors come back as that service reads them:
// a resource call answers a non-2xx status, a method call an HTTP 200 whose body carries status_code.
using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ArchiveServer
{
    public sealed class Server : IDisposable
    {
        private const string ResourcePath = "/api/resource/Document%20Archive/";
        private readonly HttpListener _listener = new HttpListener();
        private readonly string _dataPath;
        private readonly JObject _data;

        public static int Main(string[] args)
        {
            if (args.Length != 2 || !int.TryParse(args[0], out var port))
            {
                Console.Error.WriteLine("Usage: ArchiveServer.exe PORT DATA.json");
                return 2;
            }
            using (new Server(port, args[1]))
            {
                Console.WriteLine("Archive server on http://127.0.0.1:" + port + "/ with " + args[1]);
                Thread.Sleep(Timeout.Infinite);
            }
            return 0;
        }

        /// <summary>Loads the data file and starts answering on http://127.0.0.1:PORT/ until disposed.</summary>
        public Server(int port, string dataPath)
        {
            _dataPath = dataPath;
            _data = Parse(File.ReadAllText(dataPath));
            _listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            _listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public void Dispose() => _listener.Close();

        private JObject Records => (JObject)_data["records"];

        private void Serve()
        {
            while (true)
            {
                HttpListenerContext context;
                try { context = _listener.GetContext(); }
                catch (Exception) { return; } // closed
                int status;
                JObject body;
                try { (status, body) = Handle(context.Request); }
                catch (Exception e)
                {
                    status = 500;
                    body = new JObject { ["exc_type"] = e.GetType().Name, ["exception"] = e.Message, ["exc"] = e.ToString() };
                }
                Console.WriteLine(context.Request.HttpMethod + " " + context.Request.RawUrl + " -> " + status);
                var bytes = Encoding.UTF8.GetBytes(body.ToString(Formatting.None));
                context.Response.StatusCode = status;
                context.Response.ContentType = "application/json; charset=utf-8";
                context.Response.ContentLength64 = bytes.Length;
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
        }

        private (int, JObject) Handle(HttpListenerRequest request)
        {
            // The Authorization header as sent ("token key:secret" or the session's auth_token) names the user.
            var user = _data["tokens"]?[request.Headers["Authorization"] ?? ""]?.ToString();
            if (string.IsNullOrEmpty(user))
                return (401, new JObject { ["exc_type"] = "AuthenticationError" });

            var path = request.RawUrl.Split('?')[0];
            if (request.HttpMethod == "GET" && path.StartsWith(ResourcePath, StringComparison.Ordinal))
            {
                var name = Uri.UnescapeDataString(path.Substring(ResourcePath.Length));
                return Records[name] is JObject found
                    ? (200, new JObject { ["data"] = found })
                    : (404, new JObject { ["exc_type"] = "DoesNotExistError", ["_error_message"] = "Document Archive " + name + " not found" });
            }
            if (request.HttpMethod != "POST" || !path.StartsWith("/api/method/ca_erp.api.", StringComparison.Ordinal))
                return (404, new JObject { ["exc_type"] = "DoesNotExistError", ["_error_message"] = "No such call: " + request.HttpMethod + " " + path });

            JObject args;
            using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
                args = Parse(reader.ReadToEnd());
            var method = path.Substring("/api/method/ca_erp.api.".Length);
            var id = args.Value<string>(method == "update_document_archive" ? "name" : "document_archive") ?? "";
            if (!(Records[id] is JObject record))
                return MethodError(404, "DoesNotExistError", "Document Archive " + id + " not found");

            var now = Now();
            if (method == "update_document_archive")
            {
                // The file comes as a data URL ("data:<mime>;base64,<bytes>") and is kept as sent.
                var file = args.Value<string>("file_attachment") ?? "";
                var start = file.IndexOf(";base64,", StringComparison.Ordinal);
                if (!file.StartsWith("data:", StringComparison.Ordinal) || start < 0 || Convert.FromBase64String(file.Substring(start + 8)).Length == 0)
                    return MethodError(400, "ValidationError", "file_attachment must be a non-empty base64 data URL.");
                foreach (var key in new[] { "document_name", "file_attachment", "project", "customer", "task", "year" })
                    if (args[key] != null) record[key] = args[key];
            }
            else if (method == "complete_document_lifecycle")
            {
                var undo = args.Value<int?>("undo") == 1;
                record["lifecycle_completed"] = undo ? 0 : 1;
                record["lifecycle_completed_on"] = undo ? null : now;
                record["lifecycle_completed_by"] = undo ? null : user;
            }
            else
            {
                return MethodError(404, "DoesNotExistError", "No such method: ca_erp.api." + method);
            }

            // Saving a record moves its modified stamp, as the archive's optimistic check expects.
            record["modified"] = now;
            record["modified_by"] = user;
            File.WriteAllText(_dataPath, _data.ToString());
            return (200, new JObject { ["message"] = new JObject { ["name"] = id, ["modified"] = record["modified"] } });
        }

        private static (int, JObject) MethodError(int status, string type, string message) =>
            (200, new JObject { ["status_code"] = status, ["exc_type"] = type, ["message"] = message });

        // Frappe's timestamp form; kept as text, never read back as a date.
        private static string Now() => DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.ffffff", CultureInfo.InvariantCulture);

        private static JObject Parse(string json) =>
            JsonConvert.DeserializeObject<JObject>(json, new JsonSerializerSettings { DateParseHandling = DateParseHandling.None });
    }
}
