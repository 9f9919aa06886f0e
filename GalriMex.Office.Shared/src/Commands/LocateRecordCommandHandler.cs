/*
 * Answers LOCATE_RECORD by asking LocalFileService for the file that belongs to a record id and
 * reporting whether that file exists on disk.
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
    public class LocateRecordCommandHandler : ICommandHandler
    {
        private readonly LocalFileService _localFileService;

        public LocateRecordCommandHandler(LocalFileService localFileService)
        {
            _localFileService = localFileService;
        }

        public string Action
        {
            get { return "LOCATE_RECORD"; }
        }

        public Task<BridgeResponse> HandleAsync(BridgeMessage message, CancellationToken cancellationToken)
        {
            try
            {
                var recordId = message?.Payload?.Value<string>("recordId");
                // A null, empty or whitespace-only recordId is rejected before the repository is
                // touched.
                if (string.IsNullOrWhiteSpace(recordId))
                {
                    return Task.FromResult(BridgeResponse.Fail(message?.Id, Action, "INVALID_PARAMETERS", "Missing recordId parameter."));
                }

                _localFileService.EnsureRootFolderExists();
                var path = _localFileService.FindFileByRecordId(recordId);
                
                // found requires both a path and an existing file, so a path pointing to a deleted
                // file is returned with found false. A null path is sent as "".
                return Task.FromResult(BridgeResponse.Ok(message?.Id, Action, new
                {
                    found = !string.IsNullOrEmpty(path) && File.Exists(path),
                    path = path ?? ""
                }));
            }
            catch (Exception ex)
            {
                return Task.FromResult(BridgeResponse.Fail(message?.Id, Action, "UNEXPECTED_ERROR", ex.Message));
            }
        }
    }
}
