/*
 * Each test instance writes a fresh data file holding one token and two records, DA-1 still open
 * and DA-2 already completed, and starts the archive server on it; Dispose stops it. A test signs
 * in by saving a snapshot whose base_url points at that port, calls the service, then reads the
 * data file back with Stored. Stored turns off date parsing, so timestamps stay the exact strings
 * the server wrote. The cases cover reading state with either kind of credentials, upload and
 * completion, a record already completed, a version conflict, error messages, and a missing or
 * stale session.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using ArchiveServer;
using GalriMex.Office.Shared.Auth;
using GalriMex.Office.Shared.Services;
using GalriMex.Tests.Shared;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace GalriMex.Tests.Archive
{
    /// <summary>
    /// DocumentArchiveLifecycleService against the archive server stand-in on a free loopback port,
    /// reached as the add-in reaches it: through the session snapshot NOTIFY_LOGIN_STATE stores.
    /// </summary>
    public class DocumentArchiveLifecycleServiceTests : SharedTestBase, IDisposable
    {
        /// <summary>
        /// DA-1's modified timestamp on the server; passed as the last synced version, it means the
        /// local copy matches the server.
        /// </summary>
        private const string Synced = "2025-01-01 10:00:00.000000";
        /// <summary>
        /// One data file is shared by every instance and rewritten by each constructor, which works
        /// only because the assembly turns off parallel test runs.
        /// </summary>
        private static readonly string DataFile = Path.Combine(Repo, "..", "archive-server.json");
        private readonly DocumentArchiveLifecycleService _service = new DocumentArchiveLifecycleService();
        private readonly int _port = FreePort();
        private Server _server;

        public DocumentArchiveLifecycleServiceTests()
        {
            // The token stands for the user who later shows as lifecycle_completed_by; DA-1's
            // project, customer and year are what the upload must leave untouched.
            File.WriteAllText(DataFile, @"{
  ""tokens"": { ""token k1:s1"": ""anna@example.com"" },
  ""records"": {
    ""DA-1"": { ""name"": ""DA-1"", ""document_name"": ""Budget 2025.xlsx"", ""project"": ""PRJ-1"", ""customer"": ""CUST-1"",
               ""year"": ""2025"", ""modified"": """ + Synced + @""", ""modified_by"": ""bob@example.com"", ""lifecycle_completed"": 0 },
    ""DA-2"": { ""name"": ""DA-2"", ""document_name"": ""Plan.xlsx"", ""modified"": ""2025-02-01 08:00:00.000000"", ""lifecycle_completed"": 1,
               ""lifecycle_completed_on"": ""2025-02-01 08:00:00.000000"", ""lifecycle_completed_by"": ""bob@example.com"" }
  }
}");
            _server = new Server(_port, DataFile);
        }

        public void Dispose() => _server?.Dispose();

        internal static int FreePort()
        {
            // Port 0 lets the system pick a free port; the listener is stopped at once so the
            // server can bind that same port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        private void SignIn(string credentials) =>
            AuthSessionSharedService.SaveSessionSnapshot("{\"base_url\":\"http://127.0.0.1:" + _port + "/\"," + credentials + "}");

        /// <summary>The record as the server keeps it in its data file.</summary>
        private static JObject Stored(string id) =>
            (JObject)JsonConvert.DeserializeObject<JObject>(File.ReadAllText(DataFile),
                new JsonSerializerSettings { DateParseHandling = DateParseHandling.None })["records"][id];

        /// <summary>
        /// The file takes the name DA-1's record already carries, and the upload test checks that
        /// document_name is unchanged afterwards.
        /// </summary>
        private static string Workbook(byte[] bytes)
        {
            Directory.CreateDirectory(Repo);
            var path = Path.Combine(Repo, "Budget 2025.xlsx");
            File.WriteAllBytes(path, bytes);
            return path;
        }

        /// <summary>
        /// Token and key/secret credentials read different records: DA-2 is completed, so it
        /// reports its completer and its completion time as modified, while DA-1 has no completer
        /// and keeps Synced.
        /// </summary>
        [Theory]
        [InlineData("\"auth_token\":\"token k1:s1\"", "DA-2", true)]
        [InlineData("\"api_key\":\"k1\",\"api_secret\":\"s1\"", "DA-1", false)]
        public async Task GetState_ReadsRecordWithSessionCredentials(string credentials, string id, bool completed)
        {
            SignIn(credentials);

            var state = await _service.GetStateAsync(id);

            Assert.Equal(id, state.Name);
            Assert.Equal(completed, state.LifecycleCompleted);
            Assert.Equal(completed ? "bob@example.com" : null, state.LifecycleCompletedBy);
            Assert.Equal(completed ? "2025-02-01 08:00:00.000000" : Synced, state.Modified);
        }

        [Theory]
        [InlineData(Synced)]
        [InlineData(" 2025-01-01 10:00:00.000000 ")] // trimmed before the comparison
        [InlineData(null)]                           // no synced version: no check
        public async Task CompleteWithUpload_UploadsWorkbookThenMarksCompleted(string? lastSynced)
        {
            SignIn("\"auth_token\":\"token k1:s1\"");
            // The bytes need not form a real workbook; the server keeps whatever arrives,
            // base64-encoded behind the xlsx MIME type as a data URI.
            var bytes = Encoding.UTF8.GetBytes("PK workbook v2");

            var state = await _service.CompleteLifecycleWithDocumentUploadAsync("DA-1", Workbook(bytes), lastSynced);

            var stored = Stored("DA-1");
            Assert.Equal("data:application/vnd.openxmlformats-officedocument.spreadsheetml.sheet;base64," + Convert.ToBase64String(bytes),
                (string)stored["file_attachment"]);
            // Only the attachment and completion fields change: name, project, customer and year
            // stay as seeded.
            Assert.Equal(new[] { "Budget 2025.xlsx", "PRJ-1", "CUST-1", "2025" },
                new[] { (string)stored["document_name"], (string)stored["project"], (string)stored["customer"], (string)stored["year"] });
            Assert.Equal(1, (int)stored["lifecycle_completed"]);
            Assert.Equal("anna@example.com", (string)stored["lifecycle_completed_by"]);
            Assert.NotEqual(Synced, (string)stored["modified"]);
            Assert.True(state.LifecycleCompleted);
            Assert.Equal((string)stored["lifecycle_completed_on"], state.LifecycleCompletedOn);
            Assert.Equal("anna@example.com", state.LifecycleCompletedBy);
        }

        /// <summary>
        /// DA-2 is already completed, so the service returns it as it is even though "an older
        /// version" matches nothing, and the stored record stays unchanged to the character.
        /// </summary>
        [Fact]
        public async Task CompleteWithUpload_AlreadyCompletedRecordIsReturnedWithoutUpload()
        {
            SignIn("\"auth_token\":\"token k1:s1\"");
            var before = Stored("DA-2").ToString();

            var state = await _service.CompleteLifecycleWithDocumentUploadAsync("DA-2", Workbook(new byte[] { 1 }), "an older version");

            Assert.True(state.LifecycleCompleted);
            Assert.Equal("bob@example.com", state.LifecycleCompletedBy);
            Assert.Equal(before, Stored("DA-2").ToString());
        }

        /// <summary>
        /// The last synced 2024-12-31 09:00 is not DA-1's stored 2025-01-01 10:00, so the service
        /// reports a newer server version and the record stays as it was.
        /// </summary>
        [Fact]
        public async Task CompleteWithUpload_NewerServerVersionIsAConflict()
        {
            SignIn("\"auth_token\":\"token k1:s1\"");
            var before = Stored("DA-1").ToString();

            var error = await Assert.ThrowsAsync<InvalidOperationException>(() =>
                _service.CompleteLifecycleWithDocumentUploadAsync("DA-1", Workbook(new byte[] { 1 }), "2024-12-31 09:00:00.000000"));

            Assert.StartsWith("A newer version of this document exists on the server.", error.Message);
            Assert.Equal(before, Stored("DA-1").ToString());
        }

        /// <summary>
        /// The second row's token carries a secret the server rejects; the third row stops the
        /// server first, so the call cannot connect and only the start of the message is checked.
        /// </summary>
        [Theory]
        [InlineData("token k1:s1", "DA-404", true, "HTTP 404: Document Archive DA-404 not found")] // non-2xx: _error_message
        [InlineData("token k1:bad", "DA-1", true, "HTTP 401: AuthenticationError")]               // no message: exc_type
        [InlineData("token k1:s1", "DA-1", false, "Could not connect to CyreZo: ")]               // server down
        public async Task ServerErrors_AreReportedWithStatusAndMessage(string token, string id, bool serverUp, string expected)
        {
            SignIn("\"auth_token\":\"" + token + "\"");
            if (!serverUp) _server.Dispose();

            var error = await Assert.ThrowsAsync<InvalidOperationException>(() => _service.GetStateAsync(id));

            Assert.StartsWith(expected, error.Message);
        }

        /// <summary>
        /// A null row never signs in, and a stale row signs in and then ages the snapshot; either
        /// way no attachment reaches the server.
        /// </summary>
        [Theory]
        [InlineData(null, 0)]
        [InlineData("\"user\":\"anna@example.com\"", 0)]  // no auth_token, no api_key/api_secret
        [InlineData("\"auth_token\":\"token k1:s1\"", 9)] // older than eight hours
        public async Task MissingOrExpiredSession_AsksToSignIn(string? credentials, int ageHours)
        {
            if (credentials != null) SignIn(credentials);
            // Only the snapshot file's write time is changed, so the session's age is taken from
            // the file's timestamp, not from its contents.
            if (ageHours > 0)
                File.SetLastWriteTimeUtc(Path.Combine(AppData, "session-snapshot.json"), DateTime.UtcNow.AddHours(-ageHours));

            var error = await Assert.ThrowsAsync<InvalidOperationException>(() =>
                _service.CompleteLifecycleWithDocumentUploadAsync("DA-1", Workbook(new byte[] { 1 }), Synced));

            Assert.Equal("Your CyreZo session has expired. Please sign in and try again.", error.Message);
            Assert.Null(Stored("DA-1")["file_attachment"]);
        }
    }
}
