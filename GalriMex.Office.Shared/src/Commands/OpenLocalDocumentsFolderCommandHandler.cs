/*
 * Opens the local repository root folder in the system shell so the user can browse the stored
 * documents.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using GalriMex.Office.Shared.Contracts;
using GalriMex.Office.Shared.LocalRepository;
using GalriMex.Office.Shared.Models;

namespace GalriMex.Office.Shared.Commands
{
    public class OpenLocalDocumentsFolderCommandHandler : ICommandHandler
    {
        private readonly LocalFileService _localFileService;

        public OpenLocalDocumentsFolderCommandHandler(LocalFileService localFileService)
        {
            _localFileService = localFileService;
        }

        public string Action
        {
            get { return "OPEN_LOCAL_DOCUMENTS_FOLDER"; }
        }

        public Task<BridgeResponse> HandleAsync(BridgeMessage message, CancellationToken cancellationToken)
        {
            try
            {
                _localFileService.EnsureRootFolderExists();
                var folder = _localFileService.RootFolder;
                // Creation is attempted first, and if the folder still does not exist the request
                // fails instead of starting the shell on a missing path.
                if (!Directory.Exists(folder))
                {
                    return Task.FromResult(BridgeResponse.Fail(message?.Id, Action, "UNEXPECTED_ERROR", "Local documents folder does not exist."));
                }

                // Shell execution opens a directory path with its default handler. Without it,
                // Process.Start would try to run the folder as a program and fail.
                Process.Start(new ProcessStartInfo
                {
                    FileName = folder,
                    UseShellExecute = true
                });

                return Task.FromResult(BridgeResponse.Ok(message?.Id, Action, new
                {
                    opened = true,
                    rootFolder = folder
                }));
            }
            catch (Exception ex)
            {
                return Task.FromResult(BridgeResponse.Fail(message?.Id, Action, "UNEXPECTED_ERROR", ex.Message));
            }
        }
    }
}
