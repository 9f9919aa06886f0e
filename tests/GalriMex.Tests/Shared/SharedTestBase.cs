using System;
using System.IO;
using GalriMex.Office.Shared.Contracts;
using GalriMex.Office.Shared.Models;
using GalriMex.Office.Shared.Utilities;
using Newtonsoft.Json.Linq;

namespace GalriMex.Tests.Shared
{
    /// <summary>Each test starts with no repository folder and no session files under the test HOME.</summary>
    public abstract class SharedTestBase
    {
        protected static readonly string Repo = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "CyreZo");
        protected static readonly string AppData = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GalriMex");

        protected SharedTestBase()
        {
            if (!Repo.Contains("galrimex-tests")) throw new InvalidOperationException("HOME is not the test HOME: " + Repo);
            foreach (var dir in new[] { Repo, AppData })
                if (Directory.Exists(dir)) Directory.Delete(dir, true);
        }

        /// <summary>Writes a real blank .docx or .pptx into the repository folder.</summary>
        protected static string Blank(string app, string name)
        {
            Directory.CreateDirectory(Repo);
            var path = Path.Combine(Repo, name);
            File.WriteAllBytes(path, BlankDocumentResources.GetBytes(app));
            return path;
        }

        /// <summary>Runs a handler and returns its reply as the pane reads it.</summary>
        protected static JObject Run(ICommandHandler handler, string? payload)
        {
            var message = new BridgeMessage { Id = "m1", Action = handler.Action, Payload = payload == null ? null : JObject.Parse(payload) };
            return JObject.Parse(handler.HandleAsync(message, default).Result.ToJson());
        }
    }
}
