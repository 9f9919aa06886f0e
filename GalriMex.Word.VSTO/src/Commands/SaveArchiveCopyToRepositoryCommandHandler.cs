/*
 * Stores a base64-encoded document for a record in the local repository. For Word Open XML
 * packages, it then writes the payload's string properties into the saved copy's
 * docProps/custom.xml. Finally it records sync state in a sidecar. The zip helpers share one
 * ZipArchive opened for update: custom.xml is rebuilt, the content-types override and package
 * relationship pointing at it are added only when absent, and all changes reach disk when the
 * archive is disposed. Sync fields come from the same properties, with defaults for missing or
 * empty keys.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using Newtonsoft.Json.Linq;
using GalriMex.Office.Shared.Contracts;
using GalriMex.Office.Shared.LocalRepository;
using GalriMex.Office.Shared.Models;

namespace GalriMex.Word.VSTO.Commands
{
    /// <summary>
    /// Native-implemented bridge action. Persists an archival copy of a working document,
    /// writes the supplied custom properties into it and updates its status sidecar with
    /// the sync state found in those properties.
    /// </summary>
    public class SaveArchiveCopyToRepositoryCommandHandler : ICommandHandler
    {
        /// <summary>
        /// XML namespaces of the custom-properties part, its vt value types, [Content_Types].xml
        /// and .rels, used to find and create elements in each part.
        /// </summary>
        private static readonly XNamespace CustomNs = "http://schemas.openxmlformats.org/officeDocument/2006/custom-properties";
        private static readonly XNamespace VtNs = "http://schemas.openxmlformats.org/officeDocument/2006/docPropsVTypes";
        private static readonly XNamespace ContentTypesNs = "http://schemas.openxmlformats.org/package/2006/content-types";
        private static readonly XNamespace RelationshipsNs = "http://schemas.openxmlformats.org/package/2006/relationships";

        private readonly LocalFileService _localFileService;

        public SaveArchiveCopyToRepositoryCommandHandler(LocalFileService localFileService)
        {
            _localFileService = localFileService;
        }

        public string Action
        {
            get { return "SAVE_ARCHIVE_COPY_TO_REPOSITORY"; }
        }

        public Task<BridgeResponse> HandleAsync(BridgeMessage message, CancellationToken cancellationToken)
        {
            try
            {
                // All three entries are required; they are checked in this order and the first
                // missing or empty one fails the request.
                var base64 = message.Payload?["base64"]?.ToString();
                var recordId = message.Payload?["recordId"]?.ToString();
                var fileName = message.Payload?["fileName"]?.ToString();

                if (string.IsNullOrEmpty(base64))
                {
                    return Task.FromResult(BridgeResponse.Fail(message.Id, Action, "UNEXPECTED_ERROR",
                        "Payload is missing \"base64\".", null));
                }

                if (string.IsNullOrEmpty(recordId))
                {
                    return Task.FromResult(BridgeResponse.Fail(message.Id, Action, "UNEXPECTED_ERROR",
                        "Payload is missing \"recordId\".", null));
                }

                if (string.IsNullOrEmpty(fileName))
                {
                    return Task.FromResult(BridgeResponse.Fail(message.Id, Action, "UNEXPECTED_ERROR",
                        "Payload is missing \"fileName\".", null));
                }

                byte[] bytes;
                try
                {
                    // Invalid base64 returns a failure before anything is written to the
                    // repository.
                    bytes = Convert.FromBase64String(base64);
                }
                catch (FormatException formatEx)
                {
                    return Task.FromResult(BridgeResponse.Fail(message.Id, Action, "UNEXPECTED_ERROR",
                        "Payload \"base64\" is not valid base64: " + formatEx.Message, null));
                }

                // Later steps use the returned path: the zip is edited there, the sidecar gets its
                // file name, and the response returns it.
                var savedPath = _localFileService.SaveBytesToRepository(recordId, fileName, bytes);

                // A "properties" value that is absent or not a JSON object gives an empty
                // dictionary, which skips the zip edit and leaves every sync field at its default.
                var properties = (message.Payload?["properties"] as JObject)?.ToObject<Dictionary<string, string>>()
                                 ?? new Dictionary<string, string>();
                // Only .docx, .docm, .dotx and .dotm copies are edited as zips; other files keep
                // their bytes as saved, though their sidecar is still written.
                if (properties.Count > 0 && IsOpenXmlPackage(savedPath))
                {
                    WriteCustomProperties(savedPath, properties);
                }

                // With no properties, status is "Synchronized", localRevision is a fresh
                // 32-character hex GUID, and lastSyncedRevision equals it. With status "Modified"
                // and no last-synced key, lastSyncedRevision is empty. The status comparison
                // ignores case.
                var syncStatus = Get(properties, "GalriMex_SyncStatus", "Synchronized");
                var localRevision = Get(properties, "GalriMex_LocalRevision", Guid.NewGuid().ToString("N"));
                var lastSyncedRevision = Get(properties, "GalriMex_LastSyncedRevision",
                    string.Equals(syncStatus, "Synchronized", StringComparison.OrdinalIgnoreCase)
                        ? localRevision
                        : "");
                var lastSyncedRemoteVersion = Get(properties, "GalriMex_LastSyncedRemoteVersion", "");

                // The timestamp is UTC in round-trip "O" format.
                _localFileService.WriteSidecar(
                    recordId,
                    Path.GetFileName(savedPath),
                    syncStatus,
                    localRevision,
                    lastSyncedRevision,
                    lastSyncedRemoteVersion,
                    DateTime.UtcNow.ToString("O"));

                return Task.FromResult(BridgeResponse.Ok(message.Id, Action, new { path = savedPath }));
            }
            catch (IOException ioEx)
            {
                return Task.FromResult(BridgeResponse.Fail(message.Id, Action, "DOCUMENT_LOCKED",
                    ioEx.Message, null));
            }
            catch (Exception ex)
            {
                return Task.FromResult(BridgeResponse.Fail(message.Id, Action, "UNEXPECTED_ERROR",
                    ex.Message, null));
            }
        }

        private static bool IsOpenXmlPackage(string path)
        {
            var extension = Path.GetExtension(path);
            return string.Equals(extension, ".docx", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(extension, ".docm", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(extension, ".dotx", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(extension, ".dotm", StringComparison.OrdinalIgnoreCase);
        }

        private static string Get(IDictionary<string, string> values, string key, string fallback)
        {
            // An entry that is present but has an empty value gets the fallback, the same as a
            // missing key.
            return values.TryGetValue(key, out var value) && !string.IsNullOrEmpty(value)
                ? value
                : fallback;
        }

        private static void WriteCustomProperties(string path, IDictionary<string, string> properties)
        {
            // Update mode lets the archive be read and changed in place; the edits are flushed to
            // the file when it is disposed at the end of the using block.
            using (var archive = ZipFile.Open(path, ZipArchiveMode.Update))
            {
                var entry = archive.GetEntry("docProps/custom.xml");
                XDocument doc;
                if (entry != null)
                {
                    // The old part is loaded fully before the entry is deleted and recreated
                    // below, so the saved XML becomes the entry's whole content.
                    using (var stream = entry.Open())
                    {
                        doc = XDocument.Load(stream);
                    }
                    entry.Delete();
                }
                else
                {
                    // A package with no custom.xml starts from an empty Properties root.
                    doc = new XDocument(new XElement(CustomNs + "Properties"));
                }

                // The root fix-up must come before the upsert, which reads doc.Root directly.
                EnsureCustomRoot(doc);
                UpsertProperties(doc, properties);
                // Both package fix-ups read and rewrite their own entries in the same open archive
                // before custom.xml is added back.
                EnsureContentType(archive);
                EnsurePackageRelationship(archive);

                using (var stream = archive.CreateEntry("docProps/custom.xml", CompressionLevel.Optimal).Open())
                {
                    doc.Save(stream);
                }
            }
        }

        private static void EnsureCustomRoot(XDocument doc)
        {
            // A missing root, or one with another name, has all document content discarded and
            // replaced by an empty Properties element.
            if (doc.Root == null || doc.Root.Name != CustomNs + "Properties")
            {
                doc.RemoveNodes();
                doc.Add(new XElement(CustomNs + "Properties"));
            }
            // Declaring the vt prefix on the root lets the lpwstr values serialize as vt:lpwstr
            // instead of each carrying its own namespace declaration.
            doc.Root.SetAttributeValue(XNamespace.Xmlns + "vt", VtNs.NamespaceName);
        }

        private static void UpsertProperties(XDocument doc, IDictionary<string, string> properties)
        {
            // For each key, the first existing property with a matching name (ignoring case) is
            // removed, so an updated key is re-added below rather than duplicated.
            foreach (var property in properties)
            {
                doc.Root.Elements(CustomNs + "property")
                    .FirstOrDefault(e => string.Equals((string)e.Attribute("name"), property.Key, StringComparison.OrdinalIgnoreCase))
                    ?.Remove();
            }

            // New pids continue past the highest remaining one, with a missing pid counted as 1.
            // Remaining pids 2, 3 and 5 give 6, and no remaining properties give 2.
            var nextPid = doc.Root.Elements(CustomNs + "property")
                              .Select(e => (int?)e.Attribute("pid") ?? 1)
                              .DefaultIfEmpty(1)
                              .Max() + 1;

            // Every value is written as a vt:lpwstr string with the same fmtid, and a null value
            // becomes empty text.
            foreach (var property in properties)
            {
                doc.Root.Add(new XElement(CustomNs + "property",
                    new XAttribute("fmtid", "{D5CDD505-2E9C-101B-9397-08002B2CF9AE}"),
                    new XAttribute("pid", nextPid++),
                    new XAttribute("name", property.Key),
                    new XElement(VtNs + "lpwstr", property.Value ?? string.Empty)));
            }
        }

        private static void EnsureContentType(ZipArchive archive)
        {
            // A package without [Content_Types].xml is left unchanged.
            var entry = archive.GetEntry("[Content_Types].xml");
            if (entry == null)
            {
                return;
            }

            XDocument doc;
            using (var stream = entry.Open())
            {
                doc = XDocument.Load(stream);
            }

            // If an override for /docProps/custom.xml already exists, the file is not rewritten.
            if (doc.Root.Elements(ContentTypesNs + "Override").Any(e =>
                    string.Equals((string)e.Attribute("PartName"), "/docProps/custom.xml", StringComparison.OrdinalIgnoreCase)))
            {
                return;
            }

            doc.Root.Add(new XElement(ContentTypesNs + "Override",
                new XAttribute("PartName", "/docProps/custom.xml"),
                new XAttribute("ContentType", "application/vnd.openxmlformats-officedocument.custom-properties+xml")));

            // The entry is replaced by delete-and-create, the same as custom.xml.
            entry.Delete();
            using (var stream = archive.CreateEntry("[Content_Types].xml", CompressionLevel.Optimal).Open())
            {
                doc.Save(stream);
            }
        }

        private static void EnsurePackageRelationship(ZipArchive archive)
        {
            var entry = archive.GetEntry("_rels/.rels");
            if (entry == null)
            {
                // A package without _rels/.rels gets no relationship added.
                return;
            }

            XDocument doc;
            using (var stream = entry.Open())
            {
                doc = XDocument.Load(stream);
            }

            // An existing custom-properties relationship with any Id stops here, so repeated saves
            // do not add duplicates.
            if (doc.Root.Elements(RelationshipsNs + "Relationship").Any(e =>
                    string.Equals((string)e.Attribute("Type"), "http://schemas.openxmlformats.org/officeDocument/2006/relationships/custom-properties", StringComparison.OrdinalIgnoreCase)))
            {
                return;
            }

            int next = 1;
            // Id numbers come from ids starting with "rId", and a suffix that doesn't parse counts
            // as 0. Ids rId1, rId3 and rIdX give 1, 3 and 0, so the new Id is rId4; with no rId
            // ids it is rId1.
            var ids = doc.Root.Elements(RelationshipsNs + "Relationship")
                          .Select(e => (string)e.Attribute("Id") ?? "")
                          .Where(id => id.StartsWith("rId", StringComparison.OrdinalIgnoreCase))
                          .Select(id => { int.TryParse(id.Substring(3), out var n); return n; });
            if (ids.Any())
            {
                next = ids.Max() + 1;
            }

            // The Target is resolved relative to the package root, which is the source of the
            // top-level _rels/.rels.
            doc.Root.Add(new XElement(RelationshipsNs + "Relationship",
                new XAttribute("Id", "rId" + next),
                new XAttribute("Type", "http://schemas.openxmlformats.org/officeDocument/2006/relationships/custom-properties"),
                new XAttribute("Target", "docProps/custom.xml")));

            entry.Delete();
            using (var stream = archive.CreateEntry("_rels/.rels", CompressionLevel.Optimal).Open())
            {
                doc.Save(stream);
            }
        }
    }
}
