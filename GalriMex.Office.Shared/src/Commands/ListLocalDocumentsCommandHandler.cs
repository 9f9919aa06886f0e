/*
 * Builds the LIST_LOCAL_DOCUMENTS response, which describes each Office file directly inside the
 * local repository root folder. HandleAsync enumerates the top-level files and drops unsupported
 * extensions and "~$" lock files. ReadDocument opens each file as a zip package and reads the
 * custom properties in docProps/custom.xml. It merges them with the repository's local-copy status
 * and the optional open-status callback, and the list is sorted newest first. A failure to read
 * one file's properties is recorded on that file's entry instead of failing the listing, while any
 * other exception becomes an UNEXPECTED_ERROR response.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using GalriMex.Office.Shared.Contracts;
using GalriMex.Office.Shared.LocalRepository;
using GalriMex.Office.Shared.Models;

namespace GalriMex.Office.Shared.Commands
{
    public class ListLocalDocumentsCommandHandler : ICommandHandler
    {
        /// <summary>
        /// Only zip-based Open XML document, workbook and presentation formats are listed,
        /// including templates and macro-enabled variants, because ReadCustomProperties opens every
        /// file as a zip archive. The set ignores case, so "Report.DOCX" matches.
        /// </summary>
        private static readonly HashSet<string> SupportedExtensions = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            ".docx", ".docm", ".dotx", ".dotm",
            ".xlsx", ".xlsm", ".xltx", ".xltm",
            ".pptx", ".pptm", ".potx", ".potm"
        };

        private readonly LocalFileService _localFileService;
        /// <summary>
        /// The callback receives the enumerated full path. When none is supplied, every entry
        /// reports IsOpen and IsModified as false.
        /// </summary>
        private readonly Func<string, (bool IsOpen, bool IsModified)> _openStatusChecker;

        public ListLocalDocumentsCommandHandler(
            LocalFileService localFileService,
            Func<string, (bool IsOpen, bool IsModified)> openStatusChecker = null)
        {
            _localFileService = localFileService;
            _openStatusChecker = openStatusChecker;
        }

        public string Action
        {
            get { return "LIST_LOCAL_DOCUMENTS"; }
        }

        public Task<BridgeResponse> HandleAsync(BridgeMessage message, CancellationToken cancellationToken)
        {
            try
            {
                // Directory.EnumerateFiles throws on a missing folder, so the root is created
                // first and a fresh install lists nothing instead of failing.
                _localFileService.EnsureRootFolderExists();

                // With no search option, only files directly in the root are listed and subfolders
                // are ignored. Each file is opened in ReadDocument, and a locked file can add up
                // to 600 ms of retry sleeps to the call.
                var docs = Directory.EnumerateFiles(_localFileService.RootFolder)
                    .Where(IsSupportedOfficeFile)
                    .Select(ReadDocument)
                    .OrderByDescending(d => d.LastWriteTimeUtc)
                    .ToList();

                return Task.FromResult(BridgeResponse.Ok(message?.Id, Action, new
                {
                    rootFolder = _localFileService.RootFolder,
                    documents = docs
                }));
            }
            catch (Exception ex)
            {
                return Task.FromResult(BridgeResponse.Fail(message?.Id, Action, "UNEXPECTED_ERROR", ex.Message));
            }
        }

        /// <summary>
        /// Rejects names like "~$Report.docx", which Office creates beside an open document.
        /// Path.GetExtension keeps the dot (".docx"), which matches the form stored in
        /// SupportedExtensions.
        /// </summary>
        private static bool IsSupportedOfficeFile(string path)
        {
            var fileName = Path.GetFileName(path);
            if (string.IsNullOrEmpty(fileName) || fileName.StartsWith("~$", StringComparison.Ordinal))
            {
                return false;
            }

            return SupportedExtensions.Contains(Path.GetExtension(path));
        }

        /// <summary>
        /// Assembles one list entry, taking each field from the repository status or the file's
        /// custom properties. A value missing everywhere ends up as an empty string, never null.
        /// </summary>
        private LocalDocumentInfo ReadDocument(string path)
        {
            var fileInfo = new FileInfo(path);
            string readError;
            bool transientReadError;
            var props = ReadCustomProperties(path, out readError, out transientReadError);
            // For each field a CyreZo_ key wins, and the GalriMex_ key is the fallback.
            var recordId = Get(props, "CyreZo_ID");
            // Get returns "" for a missing key, so this covers both an absent and an empty
            // CyreZo_ID.
            if (string.IsNullOrEmpty(recordId))
            {
                recordId = Get(props, "GalriMex_RecordId");
            }

            // Without a record id there is no repository copy to check. Sync status then comes
            // from the file's own property, as it does when the record has no sidecar.
            var localStatus = string.IsNullOrEmpty(recordId)
                ? null
                : _localFileService.CheckLocalCopy(recordId);
            // The name always resolves for a normal file: with no name properties, "Q1
            // Report.docx" yields "Q1 Report".
            var docName = FirstNonEmpty(
                Get(props, "CyreZo_DocumentName"),
                Get(props, "GalriMex_TemplateName"),
                Path.GetFileNameWithoutExtension(path));
            var udin = FirstNonEmpty(Get(props, "CyreZo_UDIN"), Get(props, "GalriMex_DocNumber"));
            var openStatus = _openStatusChecker == null ? (IsOpen: false, IsModified: false) : _openStatusChecker(path);
            // The repository's revisions take precedence, and the file's own properties are used
            // only when the repository value is null or blank.
            var localRevision = FirstNonEmpty(localStatus == null ? null : localStatus.LocalRevision, Get(props, "GalriMex_LocalRevision"));
            var lastSyncedRevision = FirstNonEmpty(localStatus == null ? null : localStatus.LastSyncedRevision, Get(props, "GalriMex_LastSyncedRevision"));
            var pendingUpload = Get(props, "GalriMex_PendingUpload");
            // Unlike the revisions, this uses ??, so an empty Status from the repository is kept
            // and the file property is read only when Status is null.
            var syncStatus = localStatus?.Status ?? Get(props, "GalriMex_SyncStatus");

            // HasMetadata is true when any property key starts with either prefix
            // (case-insensitive), even if its value is empty.
            return new LocalDocumentInfo
            {
                FileName = fileInfo.Name,
                Path = fileInfo.FullName,
                Extension = fileInfo.Extension,
                SizeBytes = fileInfo.Length,
                LastWriteTimeUtc = fileInfo.LastWriteTimeUtc,
                Client = Get(props, "CyreZo_Client"),
                Category = FirstNonEmpty(Get(props, "CyreZo_Category"), Get(props, "GalriMex_TemplateCategory")),
                DocumentName = docName,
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
                IsModified = openStatus.IsModified,
                HasMetadata = props.Keys.Any(k =>
                    k.StartsWith("CyreZo_", StringComparison.OrdinalIgnoreCase) ||
                    k.StartsWith("GalriMex_", StringComparison.OrdinalIgnoreCase)),
                Error = readError,
                TransientReadError = transientReadError
            };
        }

        /// <summary>
        /// Opens the file read-only and maps each custom property name to the text of its first
        /// child element, which is the typed value node. A package with no custom part returns an
        /// empty dictionary with no error.
        /// </summary>
        private static Dictionary<string, string> ReadCustomProperties(string path, out string error, out bool transientReadError)
        {
            error = null;
            transientReadError = false;
            // Keys ignore case, so a stored "cyrezo_id" still satisfies Get(props, "CyreZo_ID").
            var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            const int maxReadAttempts = 5;
            for (int attempt = 1; attempt <= maxReadAttempts; attempt++)
            {
                try
                {
                    // Sharing ReadWrite and Delete lets the read proceed while another process
                    // holds the file open for writing.
                    using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                    using (var archive = new ZipArchive(stream, ZipArchiveMode.Read, leaveOpen: false))
                    {
                        var entry = archive.GetEntry("docProps/custom.xml");
                        if (entry == null)
                        {
                            return result;
                        }

                        using (var entryStream = entry.Open())
                        {
                            var doc = XDocument.Load(entryStream);
                            var ns = XNamespace.Get("http://schemas.openxmlformats.org/officeDocument/2006/custom-properties");
                            foreach (var property in doc.Descendants(ns + "property"))
                            {
                                var name = (string)property.Attribute("name");
                                if (string.IsNullOrEmpty(name))
                                {
                                    continue;
                                }

                                // A property with no child element maps to an empty string. When a
                                // name appears twice, the later value overwrites the earlier one.
                                var value = property.Elements().FirstOrDefault()?.Value ?? string.Empty;
                                result[name] = value;
                            }
                        }
                    }

                    return result;
                }
                catch (Exception ex) when (IsTransientReadException(ex) && attempt < maxReadAttempts)
                {
                    Thread.Sleep(150);
                }
                catch (Exception ex)
                {
                    // A non-transient exception ends the loop on its first occurrence and reports
                    // its own message. A transient one reaching here has exhausted all five
                    // attempts.
                    transientReadError = IsTransientReadException(ex);
                    error = transientReadError
                        ? "The document is currently being saved or is open. Refresh after a moment."
                        : ex.Message;
                    return result;
                }
            }

            // Every attempt either returns or retries inside the loop, so this return only
            // completes the method's paths.
            return result;
        }

        /// <summary>
        /// Corrupt zip data and malformed XML count as transient here too, so they are retried and
        /// reported with the "being saved" message rather than their own text.
        /// </summary>
        private static bool IsTransientReadException(Exception ex)
        {
            return ex is IOException
                || ex is UnauthorizedAccessException
                || ex is InvalidDataException
                || ex is System.Xml.XmlException;
        }

        /// <summary>
        /// Returns "" for a missing key or a null value, never null.
        /// </summary>
        private static string Get(IDictionary<string, string> props, string key)
        {
            string value;
            return props.TryGetValue(key, out value) ? value ?? string.Empty : string.Empty;
        }

        /// <summary>
        /// Skips null, empty and whitespace-only values. For example, ("  ", "A") gives "A", and
        /// all-blank input gives "".
        /// </summary>
        private static string FirstNonEmpty(params string[] values)
        {
            return values.FirstOrDefault(v => !string.IsNullOrWhiteSpace(v)) ?? string.Empty;
        }

        /// <summary>
        /// One entry in the response's documents array. CyreZoId holds whichever record-id property
        /// ReadDocument found.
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
