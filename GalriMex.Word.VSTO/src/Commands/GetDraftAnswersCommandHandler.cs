/*
 * Handles GET_DRAFT_ANSWERS by reading the draft answers stored locally for a record id and
 * returning them to the caller. Validation, the file read and the response all happen
 * synchronously inside one call.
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
    public class GetDraftAnswersCommandHandler : ICommandHandler
    {
        private readonly LocalFileService _localFileService;

        public GetDraftAnswersCommandHandler(LocalFileService localFileService)
        {
            _localFileService = localFileService;
        }

        public string Action => "GET_DRAFT_ANSWERS";

        public Task<BridgeResponse> HandleAsync(BridgeMessage message, CancellationToken cancellationToken)
        {
            // A missing payload, a missing key or an empty value all fail with UNEXPECTED_ERROR
            // before any file access.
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

            try
            {
                var json = _localFileService.ReadDraftAnswers(recordId!);
                // The text from the local file service is passed back unparsed under answersJson,
                // so the caller decodes it. Read errors surface as UNEXPECTED_ERROR with the
                // exception message.
                return Task.FromResult(BridgeResponse.Ok(message.Id, Action, new { answersJson = json }));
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
