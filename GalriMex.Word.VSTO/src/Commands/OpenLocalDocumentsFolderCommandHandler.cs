/*
 * Handles OPEN_LOCAL_DOCUMENTS_FOLDER by showing the local repository root folder in the system
 * shell and returning its path.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using GalriMex.Office.Shared;
using GalriMex.Office.Shared.Contracts;
using GalriMex.Office.Shared.LocalRepository;
using GalriMex.Office.Shared.Models;

namespace GalriMex.Word.VSTO.Commands
{
    public class OpenLocalDocumentsFolderCommandHandler : ICommandHandler
    {
        private readonly LocalFileService _localFileService;

        public OpenLocalDocumentsFolderCommandHandler(LocalFileService localFileService)
        {
            _localFileService = localFileService;
        }

        public string Action => "OPEN_LOCAL_DOCUMENTS_FOLDER";

        public Task<BridgeResponse> HandleAsync(BridgeMessage message, CancellationToken cancellationToken)
        {
            try
            {
                // Creating the folder first means a fresh install still opens an empty folder
                // instead of failing on a missing path.
                _localFileService.EnsureRootFolderExists();
                // UseShellExecute makes the OS open the directory with its associated file
                // browser. Without it, the path would be started as an executable and fail.
                Process.Start(new ProcessStartInfo(_localFileService.RootFolder) { UseShellExecute = true });
                return Task.FromResult(BridgeResponse.Ok(message.Id, Action, new { path = _localFileService.RootFolder }));
            }
            catch (Exception ex)
            {
                return Task.FromResult(BridgeResponse.Fail(
                    message.Id,
                    Action,
                    "UNEXPECTED_ERROR",
                    ex.Message,
                    null));
            }
        }
    }
}
