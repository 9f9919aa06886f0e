/*
 * Handles SAVE_DRAFT_ANSWERS by writing the answers text from the payload to local storage for a
 * record id through the local file service. Success is reported with no data.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using GalriMex.Office.Shared;
using GalriMex.Office.Shared.Contracts;
using GalriMex.Office.Shared.LocalRepository;
using GalriMex.Office.Shared.Models;

namespace GalriMex.Word.VSTO.Commands
{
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
            // The record id is required; answersJson is not.
            var recordId = message.Payload?["recordId"]?.ToString();
            if (string.IsNullOrEmpty(recordId))
            {
                return Task.FromResult(BridgeResponse.Fail(
                    message.Id,
                    Action,
                    "UNEXPECTED_ERROR",
                    "Payload is missing \"recordId\".",
                    null));
            }

            // The text is not checked for valid JSON here, and a missing value is written as an
            // empty string rather than rejected.
            var answersJson = message.Payload?["answersJson"]?.ToString() ?? string.Empty;

            try
            {
                // Write failures come back as UNEXPECTED_ERROR carrying the exception's message.
                _localFileService.WriteDraftAnswers(recordId!, answersJson);
                return Task.FromResult(BridgeResponse.Ok(message.Id, Action, null));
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
