/*
 * Handles the SAVE_DRAFT_ANSWERS bridge action. It requires a record id and hands the
 * draft-answers text from the payload to the local file service for storage under that record. It
 * answers with a plain success or with UnexpectedError.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using GalriMex.Office.Shared.Contracts;
using GalriMex.Office.Shared.LocalRepository;
using GalriMex.Office.Shared.Models;

namespace GalriMex.PowerPoint.VSTO.Commands
{
    /// <summary>
    /// Persists the current draft-answers JSON for a record in the local
    /// repository.
    /// </summary>
    public class SaveDraftAnswersCommandHandler : ICommandHandler
    {
        private readonly LocalFileService _localFileService;

        public SaveDraftAnswersCommandHandler(LocalFileService localFileService)
        {
            _localFileService = localFileService;
        }

        public string Action => "SAVE_DRAFT_ANSWERS";

        public Task<BridgeResponse> HandleAsync(BridgeMessage message, CancellationToken cancellationToken)
        {
            // A null payload or an absent key gives null. The id must be non-empty before anything
            // is written.
            var recordId = message.Payload?["recordId"]?.ToString();

            if (string.IsNullOrEmpty(recordId))
            {
                return Task.FromResult(BridgeResponse.Fail(message.Id, Action,
                    BridgeErrorCodes.UnexpectedError,
                    "Payload is missing \"recordId\"."));
            }

            // A missing answersJson becomes an empty string, so the stored draft is replaced with
            // empty text rather than the request failing. The text is not parsed or checked as
            // JSON here.
            var answersJson = message.Payload?["answersJson"]?.ToString() ?? string.Empty;

            try
            {
                _localFileService.WriteDraftAnswers(recordId, answersJson);
                return Task.FromResult(BridgeResponse.Ok(message.Id, Action));
            }
            catch (Exception ex)
            {
                // Every exception from the write, whatever its type, is reported as
                // UnexpectedError with the exception message.
                return Task.FromResult(BridgeResponse.Fail(message.Id, Action,
                    BridgeErrorCodes.UnexpectedError, ex.Message));
            }
        }
    }
}
