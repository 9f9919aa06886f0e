/*
 * Returns a repository file's contents to the web app as base64, together with its name, full path
 * and byte length. The request's filePath must pass three checks in order: present and non-blank,
 * inside the repository root as judged by LocalFileService.IsUnderRepository, and existing on
 * disk. Each failed check returns a Fail response without reading anything. Any exception while
 * reading becomes UNEXPECTED_ERROR.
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
    /// <summary>
    /// Reads a file from disk and returns base64-encoded bytes.
    /// </summary>
    public class GetLocalFileBytesCommandHandler : ICommandHandler
    {
        private readonly LocalFileService _localFileService;

        public GetLocalFileBytesCommandHandler(LocalFileService localFileService)
        {
            _localFileService = localFileService;
        }

        public string Action => "GET_LOCAL_FILE_BYTES";

        public Task<BridgeResponse> HandleAsync(BridgeMessage message, CancellationToken cancellationToken)
        {
            try
            {
                var filePath = message?.Payload?.Value<string>("filePath");
                // Whitespace-only paths are rejected here, which is stricter than
                // IsUnderRepository's own null-or-empty test.
                if (string.IsNullOrWhiteSpace(filePath))
                {
                    return Task.FromResult(BridgeResponse.Fail(
                        message?.Id, Action,
                        "INVALID_PARAMETERS",
                        "Missing filePath parameter."));
                }

                // Only files inside CyreZo can be read through this command.
                if (!_localFileService.IsUnderRepository(filePath))
                {
                    return Task.FromResult(BridgeResponse.Fail(
                        message?.Id, Action,
                        "INVALID_PARAMETERS",
                        "filePath is not inside the local repository."));
                }

                if (!File.Exists(filePath))
                {
                    return Task.FromResult(BridgeResponse.Fail(
                        message?.Id, Action,
                        "UNEXPECTED_ERROR",
                        $"File not found: {filePath}"));
                }

                byte[] bytes;
                // FileShare.ReadWrite lets the read succeed while Office still has the document
                // open for editing. File.ReadAllBytes only allows read sharing and would fail
                // against an open writer.
                using (var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (var ms = new MemoryStream())
                {
                    fs.CopyTo(ms);
                    bytes = ms.ToArray();
                }

                // Base64 grows the payload by about a third. For example, 30,000 bytes become a
                // 40,000-character string, held in memory alongside the byte array.
                var base64 = Convert.ToBase64String(bytes);

                return Task.FromResult(BridgeResponse.Ok(message?.Id, Action, new
                {
                    fileName = Path.GetFileName(filePath),
                    filePath = filePath,
                    length = bytes.Length,
                    base64 = base64
                }));
            }
            catch (Exception ex)
            {
                return Task.FromResult(BridgeResponse.Fail(message?.Id, Action, "UNEXPECTED_ERROR", ex.Message));
            }
        }
    }
}
