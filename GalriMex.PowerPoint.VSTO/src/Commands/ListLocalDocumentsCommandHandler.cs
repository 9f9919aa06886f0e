/*
 * Builds the LIST_LOCAL_DOCUMENTS answer. It makes sure the repository root exists and takes the
 * presentation files directly inside it. Each file's custom properties are read straight from its
 * Open XML package, without opening it in PowerPoint, and merged with the repository's status
 * record and, when an interop service was given, the file's open and modified state. Each file
 * becomes one LocalDocumentInfo, newest write first. A file that cannot be read gets an error on
 * its own entry, so the rest are still listed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;
using GalriMex.Office.Shared.Contracts;
using GalriMex.Office.Shared.LocalRepository;
using GalriMex.Office.Shared.Models;
using GalriMex.PowerPoint.VSTO.Integration;

namespace GalriMex.PowerPoint.VSTO.Commands
{
    public class ListLocalDocumentsCommandHandler : ICommandHandler
    {
        /// <summary>
        /// Compared case-insensitively, so "Deck.PPTX" is listed like "deck.pptx".
        /// </summary>
        private static readonly HashSet<string> SupportedExtensions = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            ".pptx", ".pptm", ".potx", ".potm", ".ppsx", ".ppsm"
        };

        private readonly LocalFileService _localFileService;
        private readonly PowerPointInteropService _interopService;

        public ListLocalDocumentsCommandHandler(
            LocalFileService localFileService,
            PowerPointInteropService interopService = null)
        {
            _localFileService = localFileService;
            _interopService = interopService;
        }

        public string Action => "LIST_LOCAL_DOCUMENTS";

        public Task<BridgeResponse> HandleAsync(BridgeMessage message, CancellationToken cancellationToken)
        {
            try
            {
                // Creating the root first means a fresh setup lists nothing, instead of
                // EnumerateFiles throwing for a missing folder.
                _localFileService.EnsureRootFolderExists();

                // With no search option, EnumerateFiles reads only the top level, so files in
                // subfolders are not listed; each kept file is fully read before sorting.
                var documents = Directory.EnumerateFiles(_localFileService.RootFolder)
                    .Where(IsSupportedPresentationFile)
                    .Select(ReadDocument)
                    .OrderByDescending(d => d.LastWriteTimeUtc)
                    .ToList();

                return Task.FromResult(BridgeResponse.Ok(message.Id, Action, new
                {
                    folderPath = _localFileService.RootFolder,
                    documents
                }));
            }
            catch (Exception ex)
            {
                return Task.FromResult(BridgeResponse.Fail(message.Id, Action,
                    BridgeErrorCodes.UnexpectedError, ex.Message));
            }
        }

        private static bool IsSupportedPresentationFile(string path)
        {
            var name = Path.GetFileName(path);

            // Names starting with "~$" are the owner files Office keeps beside an open document;
            // they carry a presentation extension but are not packages.
            if (string.IsNullOrEmpty(name) || name.StartsWith("~$", StringComparison.Ordinal))
            {
                return false;
            }

            return SupportedExtensions.Contains(Path.GetExtension(path));
        }

        private LocalDocumentInfo ReadDocument(string path)
        {
            var file = new FileInfo(path);
            // On a read failure the out values carry the error, and the entry is still built from
            // whatever properties were collected.
            var props = ReadCustomProperties(path, out var error, out var transientReadError);
            string recordId = Get(props, "CyreZo_ID");
            // CyreZo_ID takes precedence; GalriMex_RecordId is used only when the former is
            // missing or empty.
            if (string.IsNullOrEmpty(recordId))
            {
                recordId = Get(props, "GalriMex_RecordId");
            }
            var status = string.IsNullOrEmpty(recordId) ? null : _localFileService.CheckLocalCopy(recordId);
            // Falls back to the file name without its extension, so "Q3 Review.pptx" with neither
            // name property set is listed as "Q3 Review".
            var documentName = FirstNonEmpty(
                Get(props, "CyreZo_DocumentName"),
                Get(props, "GalriMex_TemplateName"),
                Path.GetFileNameWithoutExtension(path));
            var udin = FirstNonEmpty(
                Get(props, "CyreZo_UDIN"),
                Get(props, "GalriMex_DocNumber"));
            // Without an interop service, both flags default to false.
            var openStatus = _interopService?.GetDocumentOpenStatus(path) ?? (false, false);
            // A non-blank repository value wins over the stamped property; a status revision of ""
            // and a property of "4" yields "4".
            var localRevision = FirstNonEmpty(status?.LocalRevision, Get(props, "GalriMex_LocalRevision"));
            var lastSyncedRevision = FirstNonEmpty(status?.LastSyncedRevision, Get(props, "GalriMex_LastSyncedRevision"));
            var pendingUpload = Get(props, "GalriMex_PendingUpload");
            // Unlike the revisions, any non-null repository status is used as it is, even an empty
            // one; the property is read only when there is no status or its Status is null.
            var syncStatus = status?.Status ?? Get(props, "GalriMex_SyncStatus");

            return new LocalDocumentInfo
            {
                FileName = file.Name,
                Path = file.FullName,
                Extension = file.Extension,
                SizeBytes = file.Length,
                LastWriteTimeUtc = file.LastWriteTimeUtc,
                Client = Get(props, "CyreZo_Client"),
                Category = FirstNonEmpty(Get(props, "CyreZo_Category"), Get(props, "GalriMex_TemplateCategory")),
                DocumentName = documentName,
                Period = Get(props, "CyreZo_Period"),
                CyreZoId = recordId,
                Udin = udin,
                TemplateId = FirstNonEmpty(Get(props, "CyreZo_TemplateID"), Get(props, "GalriMex_TemplateId")),
                Project = Get(props, "CyreZo_Project"),
                Task = Get(props, "CyreZo_Task"),
                ServerUrl = Get(props, "CyreZo_ServerURL"),
                LastSync = Get(props, "CyreZo_LastSync"),
                DocumentVersion = FirstNonEmpty(Get(props, "CyreZo_DocumentVersion"), Get(props, "GalriMex_LastSyncedRemoteVersion")),
                SyncStatus = syncStatus,
                LocalRevision = localRevision,
                LastSyncedRevision = lastSyncedRevision,
                PendingUpload = pendingUpload,
                IsOpen = openStatus.IsOpen,
                IsModified = openStatus.IsDirty,
                HasMetadata = props.Keys.Any(k => k.StartsWith("CyreZo_", StringComparison.OrdinalIgnoreCase) || k.StartsWith("GalriMex_", StringComparison.OrdinalIgnoreCase)),
                Error = error,
                TransientReadError = transientReadError
            };
        }

        /// <summary>
        /// Opens the file with ReadWrite and Delete sharing, so the open is not refused because
        /// another process holds the file for writing. It makes up to five attempts; a transient
        /// failure on attempts one to four waits 150 ms before the next, so a file that stays busy
        /// costs about 600 ms before its error is recorded.
        /// </summary>
        private static Dictionary<string, string> ReadCustomProperties(string path, out string error, out bool transientReadError)
        {
            error = null;
            transientReadError = false;
            var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            for (var attempt = 1; attempt <= 5; attempt++)
            {
                try
                {
                    using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                    using (var archive = new ZipArchive(stream, ZipArchiveMode.Read, false))
                    {
                        // A package without a custom-properties part is normal: an empty map and
                        // no error.
                        var entry = archive.GetEntry("docProps/custom.xml");
                        if (entry == null)
                        {
                            return result;
                        }

                        using (var entryStream = entry.Open())
                        {
                            var doc = XDocument.Load(entryStream);
                            XNamespace ns = "http://schemas.openxmlformats.org/officeDocument/2006/custom-properties";
                            foreach (var property in doc.Descendants(ns + "property"))
                            {
                                var name = (string)property.Attribute("name");
                                if (string.IsNullOrEmpty(name)) continue;
                                // The value sits in the property's first typed child element; only
                                // its text is kept, and a property with no child gives "".
                                var value = property.Elements().FirstOrDefault()?.Value ?? string.Empty;
                                result[name] = value;
                            }
                        }
                    }

                    return result;
                }
                catch (Exception ex) when (IsTransientReadException(ex) && attempt < 5)
                {
                    // The exception filter lets this retry handle only attempts one to four, so a
                    // fifth failure goes to the catch below.
                    System.Threading.Thread.Sleep(150);
                }
                catch (Exception ex)
                {
                    // Failures are returned, not thrown; transient ones get a fixed refresh-later
                    // message and the flag set, while others keep the exception text.
                    transientReadError = IsTransientReadException(ex);
                    error = transientReadError
                        ? "The document is currently being saved or is open in Word. Refresh after a moment."
                        : ex.Message;
                    return result;
                }
            }

            return result;
        }

        private static bool IsTransientReadException(Exception ex)
        {
            // InvalidDataException is what ZipArchive raises for a malformed package, and
            // XmlException is what XDocument.Load raises for malformed XML; both are retried like
            // sharing errors.
            return ex is IOException || ex is UnauthorizedAccessException || ex is InvalidDataException || ex is XmlException;
        }

        private static string Get(IDictionary<string, string> props, string key)
        {
            // A missing key and a null value both become "", so callers never get null from here.
            return props.TryGetValue(key, out var value) ? value ?? string.Empty : string.Empty;
        }

        private static string FirstNonEmpty(params string[] values)
        {
            // Whitespace-only values count as empty; if every value is blank the result is "", not
            // null.
            return values.FirstOrDefault(v => !string.IsNullOrWhiteSpace(v)) ?? string.Empty;
        }

        /// <summary>
        /// When ReadDocument builds it, every string field except Error is non-null, with ""
        /// meaning absent; Error is null after a successful read.
        /// </summary>
        public class LocalDocumentInfo
        {
            public string FileName { get; set; }
            public string Path { get; set; }
            public string Extension { get; set; }
            public long SizeBytes { get; set; }
            public DateTime LastWriteTimeUtc { get; set; }
            public string Client { get; set; }
            public string Category { get; set; }
            public string DocumentName { get; set; }
            public string Period { get; set; }
            public string CyreZoId { get; set; }
            public string Udin { get; set; }
            public string TemplateId { get; set; }
            public string Project { get; set; }
            public string Task { get; set; }
            public string ServerUrl { get; set; }
            public string LastSync { get; set; }
            public string DocumentVersion { get; set; }
            public string SyncStatus { get; set; }
            public string LocalRevision { get; set; }
            public string LastSyncedRevision { get; set; }
            public string PendingUpload { get; set; }
            public bool IsOpen { get; set; }
            public bool IsModified { get; set; }
            public bool HasMetadata { get; set; }
            public string Error { get; set; }
            public bool TransientReadError { get; set; }
        }
    }
}
