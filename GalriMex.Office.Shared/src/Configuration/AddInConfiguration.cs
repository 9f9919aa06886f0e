/*
 * Holds the add-in's settings and loads them from the first usable appsettings file found near the
 * running code. Load probes five candidate directories, dropping empty, missing and duplicate
 * ones. In each directory it tries appsettings.json, then the Debug variant, then the Release
 * variant. The first file that deserializes to an object with a non-blank WebAppUrl wins. If
 * nothing qualifies, or any step throws, hardcoded production values are returned instead.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;

namespace GalriMex.Office.Shared.Configuration
{
    public class AddInConfiguration
    {
        public string Environment { get; set; } = "Development";

        /// <summary>The task-pane URL.</summary>
        public string WebAppUrl { get; set; } = "https://localhost:5173/vsto-taskpane.html";

        public string ApiBaseUrl { get; set; } = "https://web.docflow.example";

        public string ProfilingEnforcementMode { get; set; } = "Strict";

        /// <summary>The web origin of WebAppUrl; empty when the URL is not
        /// absolute.</summary>
        public string[] ApprovedOrigins => new[] { OriginOf(WebAppUrl) }
            .Where(o => o != null).ToArray();

        private static string OriginOf(string url)
        {
            if (!Uri.TryCreate(url, UriKind.Absolute, out var u)) return null;
            return $"{u.Scheme}://{u.Authority}";
        }

        public bool UseSharedWebView2Profile { get; set; } = false;

        public static AddInConfiguration Load()
        {
            try
            {
                // Probe the directories most likely to hold appsettings.json.
                var searchDirs = new[]
                {
                    Path.GetDirectoryName(typeof(AddInConfiguration).Assembly.Location),
                    Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location),
                    AppDomain.CurrentDomain.BaseDirectory,
                    Path.GetDirectoryName(Uri.UnescapeDataString(new UriBuilder(typeof(AddInConfiguration).Assembly.CodeBase).Path)),
                    Directory.GetCurrentDirectory()
                }.Where(d => !string.IsNullOrEmpty(d) && Directory.Exists(d)).Distinct();

                foreach (var dir in searchDirs)
                {
                    foreach (var file in new[] { "appsettings.json", "appsettings.Debug.json", "appsettings.Release.json" })
                    {
                        var path = Path.Combine(dir, file);
                        if (File.Exists(path))
                        {
                            var json = File.ReadAllText(path);
                            // Newtonsoft builds the object through the parameterless constructor,
                            // so keys missing from the file keep the initializer defaults above.
                            // For example, a file holding only ApiBaseUrl still has Environment
                            // "Development".
                            var config = JsonConvert.DeserializeObject<AddInConfiguration>(json);
                            // WebAppUrl has a non-blank default, so this only skips files that set
                            // it to null or blank, or whose whole JSON is the literal null.
                            if (config != null && !string.IsNullOrWhiteSpace(config.WebAppUrl))
                            {
                                return config;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // An exception from any single file, such as malformed JSON, ends the whole search
                // rather than moving on to the next candidate.
                System.Diagnostics.Trace.WriteLine("[GalriMex] Failed to load appsettings.json, using defaults: " + ex);
            }
            
            // ProfilingEnforcementMode is not set here, so the fallback keeps its initializer
            // value "Strict".
            return new AddInConfiguration
            {
                Environment = "Production",
                WebAppUrl = "https://office.docflow.example/vsto-taskpane.html",
                ApiBaseUrl = "https://web.docflow.example",
                UseSharedWebView2Profile = false
            };
        }
    }
}
