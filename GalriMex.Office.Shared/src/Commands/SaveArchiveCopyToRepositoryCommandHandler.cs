/*
 * Writes a base64 file sent over the bridge into the local repository. The payload is decoded, the
 * target path comes from GetWorkingFilePath(recordId, fileName), the path is checked to lie inside
 * the root folder, and the bytes are then written, replacing any existing file.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using GalriMex.Office.Shared.Contracts;
using GalriMex.Office.Shared.LocalRepository;
using GalriMex.Office.Shared.Models;

namespace GalriMex.Office.Shared.Commands
{
    public class SaveArchiveCopyToRepositoryCommandHandler : ICommandHandler
    {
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
                var base64 = message?.Payload?.Value<string>("fileBytesBase64");
                var fileName = message?.Payload?.Value<string>("fileName");
                // recordId is optional and is passed to GetWorkingFilePath unvalidated, possibly
                // null.
                var recordId = message?.Payload?.Value<string>("recordId");

                if (string.IsNullOrWhiteSpace(base64) || string.IsNullOrWhiteSpace(fileName))
                {
                    return Task.FromResult(BridgeResponse.Fail(message?.Id, Action, "INVALID_PARAMETERS", "Missing base64 payload or fileName."));
                }

                _localFileService.EnsureRootFolderExists();
                // Malformed base64 throws FormatException, which is returned as UNEXPECTED_ERROR.
                var bytes = Convert.FromBase64String(base64);
                var outPath = _localFileService.GetWorkingFilePath(recordId, fileName);
                // A fileName or recordId that resolves outside the root, such as one containing
                // "..", is refused before anything is written.
                if (!IsInsideFolder(outPath, _localFileService.RootFolder))
                {
                    return Task.FromResult(BridgeResponse.Fail(message?.Id, Action, "INVALID_PARAMETERS", "Invalid fileName or recordId."));
                }

                // FileMode.Create truncates an existing file. With FileShare.None, a file held
                // open elsewhere makes this throw, and the error is reported as UNEXPECTED_ERROR.
                using (var stream = new FileStream(outPath, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    stream.Write(bytes, 0, bytes.Length);
                }

                return Task.FromResult(BridgeResponse.Ok(message?.Id, Action, new
                {
                    saved = true,
                    path = outPath,
                    fileName = Path.GetFileName(outPath)
                }));
            }
            catch (Exception ex)
            {
                return Task.FromResult(BridgeResponse.Fail(message?.Id, Action, "UNEXPECTED_ERROR", ex.Message));
            }
        }

        /// <summary>
        /// Compares full paths after resolving "..", ignoring case. The trailing separator stops
        /// root "C:\Docs" from accepting "C:\DocsOld\a.docx". With root "C:\Docs\", the path
        /// "C:\Docs\..\a.docx" resolves to "C:\a.docx" and is rejected. An empty folder means the
        /// current directory.
        /// </summary>
        private static bool IsInsideFolder(string path, string folder)
        {
            var root = Path.GetFullPath(string.IsNullOrEmpty(folder) ? "." : folder);
            if (!root.EndsWith(Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal))
            {
                root += Path.DirectorySeparatorChar;
            }

            var fullPath = Path.GetFullPath(path);
            return fullPath.StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }
    }
}
