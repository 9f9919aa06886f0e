/*
 * Deletes a document file from the local repository, found either by an explicit filePath or, when
 * that is absent, by recordId through LocalFileService's sidecar lookup. The path must fall inside
 * the repository root before anything on disk is touched. Expected outcomes such as an unknown
 * record, a refused path or a missing file come back as an Ok response carrying success = false
 * and a message. Only exceptions that escape the inner IOException handler become a Fail response
 * with UNEXPECTED_ERROR. Only the document itself is deleted; its sidecar files are left as they
 * are.
 */
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using GalriMex.Office.Shared.Contracts;
using GalriMex.Office.Shared.LocalRepository;
using GalriMex.Office.Shared.Models;

namespace GalriMex.Office.Shared.Commands
{
    public class CloseAndDeleteLocalCopyCommandHandler : ICommandHandler
    {
        private readonly LocalFileService _localFileService;

        public CloseAndDeleteLocalCopyCommandHandler(LocalFileService localFileService)
        {
            _localFileService = localFileService;
        }

        public string Action => "CLOSE_AND_DELETE_LOCAL_COPY";

        public Task<BridgeResponse> HandleAsync(BridgeMessage message, CancellationToken cancellationToken)
        {
            try
            {
                // A null message or Payload leaves both values null, which leads to the "File not
                // found" reply.
                var recordId = message?.Payload?.Value<string>("recordId");
                var filePath = message?.Payload?.Value<string>("filePath");

                // An explicit filePath wins over recordId. The fallback uses FindFileByRecordId,
                // which reads only the record's sidecar and not the filename scan of
                // FindLocalCopy. It yields null when the sidecar is absent, unreadable, or names a
                // file that no longer exists.
                if (string.IsNullOrEmpty(filePath) && !string.IsNullOrEmpty(recordId))
                {
                    filePath = _localFileService.FindFileByRecordId(recordId);
                }

                if (string.IsNullOrEmpty(filePath))
                {
                    return Task.FromResult(BridgeResponse.Ok(message?.Id, Action, new 
                    { 
                        success = false, 
                        message = "File not found" 
                    }));
                }

                // Paths outside CyreZo are refused even when they exist.
                if (!_localFileService.IsUnderRepository(filePath))
                {
                    return Task.FromResult(BridgeResponse.Ok(message?.Id, Action, new 
                    { 
                        success = false, 
                        message = "File is not inside the local repository" 
                    }));
                }

                if (File.Exists(filePath))
                {
                    try
                    {
                        // A file held open elsewhere normally makes Delete throw IOException,
                        // which is reported as success = false with the exception text. An access
                        // denial (UnauthorizedAccessException) is not an IOException and reaches
                        // the outer catch as UNEXPECTED_ERROR.
                        File.Delete(filePath);
                        return Task.FromResult(BridgeResponse.Ok(message?.Id, Action, new 
                        { 
                            success = true, 
                            deleted = filePath 
                        }));
                    }
                    catch (IOException ex)
                    {
                        return Task.FromResult(BridgeResponse.Ok(message?.Id, Action, new 
                        { 
                            success = false, 
                            message = ex.Message 
                        }));
                    }
                }
                else
                {
                    return Task.FromResult(BridgeResponse.Ok(message?.Id, Action, new 
                    { 
                        success = false, 
                        message = "File does not exist" 
                    }));
                }
            }
            catch (System.Exception ex)
            {
                return Task.FromResult(BridgeResponse.Fail(message?.Id, Action, "UNEXPECTED_ERROR", ex.Message));
            }
        }
    }
}
