/*
 * Handles the SAVE_ARCHIVE_COPY_TO_REPOSITORY bridge action. It validates a base64 document, a
 * record id and a file name, decodes the bytes and saves them into the repository. Custom document
 * properties from the payload are then written into the saved file, and a sidecar with sync
 * metadata is written next to it. The order matters: the file must exist before properties are
 * written to its path, and the sidecar names the file by the path the save returned.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using GalriMex.Office.Shared.Contracts;
using GalriMex.Office.Shared.LocalRepository;
using GalriMex.Office.Shared.Models;

namespace GalriMex.PowerPoint.VSTO.Commands
{
    public class SaveArchiveCopyToRepositoryCommandHandler : ICommandHandler
    {
        private readonly LocalFileService _localFileService;

        public SaveArchiveCopyToRepositoryCommandHandler(LocalFileService localFileService)
        {
            _localFileService = localFileService;
        }

        public string Action => "SAVE_ARCHIVE_COPY_TO_REPOSITORY";

        public Task<BridgeResponse> HandleAsync(BridgeMessage message, CancellationToken cancellationToken)
        {
            try
            {
                var base64 = message.Payload?["base64"]?.ToString();
                var recordId = message.Payload?["recordId"]?.ToString();
                var fileName = message.Payload?["fileName"]?.ToString();

                // The fields are checked in this order and only the first missing one is reported.
                // If base64 and recordId are both absent, the error names base64.
                if (string.IsNullOrEmpty(base64))
                {
                    return Task.FromResult(BridgeResponse.Fail(message.Id, Action,
                        BridgeErrorCodes.UnexpectedError,
                        "Payload is missing \"base64\"."));
                }

                if (string.IsNullOrEmpty(recordId))
                {
                    return Task.FromResult(BridgeResponse.Fail(message.Id, Action,
                        BridgeErrorCodes.UnexpectedError,
                        "Payload is missing \"recordId\"."));
                }

                if (string.IsNullOrEmpty(fileName))
                {
                    return Task.FromResult(BridgeResponse.Fail(message.Id, Action,
                        BridgeErrorCodes.UnexpectedError,
                        "Payload is missing \"fileName\"."));
                }

                byte[] fileBytes;
                // Decoding has its own try so a malformed string gets a specific message instead
                // of the generic failure from the outer catch.
                try
                {
                    fileBytes = Convert.FromBase64String(base64);
                }
                catch (FormatException ex)
                {
                    return Task.FromResult(BridgeResponse.Fail(message.Id, Action,
                        BridgeErrorCodes.UnexpectedError,
                        "Payload \"base64\" is not valid base64: " + ex.Message));
                }

                var localPath = _localFileService.SaveBytesToRepository(recordId, fileName, fileBytes);

                // If properties is absent or is not a JSON object, the cast yields null and an
                // empty dictionary is used.
                var propertiesToken = message.Payload?["properties"] as JObject;
                var properties = propertiesToken?.ToObject<Dictionary<string, string>>() ?? new Dictionary<string, string>();
                OoxmlCustomPropertyWriter.TryWriteProperties(localPath, properties);

                // Each value falls back when its key is missing or empty. With no properties, the
                // status is "Synchronized" and the revision is a new 32-hex-digit GUID. The last
                // synced revision then equals that revision, and the remote version is empty. If
                // the status is "Modified" and no last synced revision is given, that revision
                // becomes empty. The status comparison ignores case.
                var syncStatus = Get(properties, "GalriMex_SyncStatus", "Synchronized");
                var localRevision = Get(properties, "GalriMex_LocalRevision", Guid.NewGuid().ToString("N"));
                var lastSyncedRevision = Get(properties, "GalriMex_LastSyncedRevision",
                    string.Equals(syncStatus, "Synchronized", StringComparison.OrdinalIgnoreCase) ? localRevision : string.Empty);
                var remoteVersion = Get(properties, "GalriMex_LastSyncedRemoteVersion", string.Empty);

                // Only the file-name part of the saved path is recorded. The timestamp is UTC in
                // round-trip ISO 8601 form.
                _localFileService.WriteSidecar(
                    recordId,
                    Path.GetFileName(localPath),
                    syncStatus,
                    localRevision,
                    lastSyncedRevision,
                    remoteVersion,
                    DateTime.UtcNow.ToString("O"));

                return Task.FromResult(BridgeResponse.Ok(message.Id, Action, new { localFilePath = localPath }));
            }
            catch (IOException ex)
            {
                // An IOException from the save, the property write or the sidecar write is
                // reported as DocumentLocked. Subclasses such as FileNotFoundException are
                // included.
                return Task.FromResult(BridgeResponse.Fail(message.Id, Action,
                    BridgeErrorCodes.DocumentLocked, ex.Message));
            }
            catch (Exception ex)
            {
                return Task.FromResult(BridgeResponse.Fail(message.Id, Action,
                    BridgeErrorCodes.UnexpectedError, ex.Message));
            }
        }

        /// <summary>
        /// A key that is present but holds null or an empty string is treated as missing. The
        /// fallback argument is evaluated on every call, even when it goes unused.
        /// </summary>
        private static string Get(IDictionary<string, string> values, string key, string fallback)
        {
            return values.TryGetValue(key, out var value) && !string.IsNullOrEmpty(value) ? value : fallback;
        }
    }
}
