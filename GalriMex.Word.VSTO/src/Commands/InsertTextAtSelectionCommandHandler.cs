/*
 * Passes the payload's text and optional placeholder to WordInteropService and returns the
 * service's result as "replaced" in a successful response. An InvalidOperationException from the
 * service becomes NO_ACTIVE_DOCUMENT, and any other exception becomes UNEXPECTED_ERROR, both
 * carrying the exception message.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using GalriMex.Office.Shared.Contracts;
using GalriMex.Office.Shared.Models;
using GalriMex.Word.VSTO.Integration;

namespace GalriMex.Word.VSTO.Commands
{
    /// <summary>
    /// Native-implemented bridge action. Inserts text at the current selection, or – if a
    /// placeholder is supplied and found in the document – replaces that placeholder instead.
    /// </summary>
    public class InsertTextAtSelectionCommandHandler : ICommandHandler
    {
        private readonly WordInteropService _wordInteropService;

        public InsertTextAtSelectionCommandHandler(WordInteropService wordInteropService)
        {
            _wordInteropService = wordInteropService;
        }

        public string Action
        {
            get { return "INSERT_TEXT_AT_SELECTION"; }
        }

        public Task<BridgeResponse> HandleAsync(BridgeMessage message, CancellationToken cancellationToken)
        {
            // Missing text becomes an empty string, while a missing placeholder stays null and is
            // passed to the service as is.
            var text = message.Payload?["text"]?.ToString() ?? string.Empty;
            var placeholder = message.Payload?["placeholder"]?.ToString();

            try
            {
                var replaced = _wordInteropService.ReplacePlaceholderOrInsertAtSelection(placeholder, text);
                return Task.FromResult(BridgeResponse.Ok(message.Id, Action, new { replaced = replaced }));
            }
            catch (InvalidOperationException invalidOpEx)
            {
                // This catch must stay ahead of the general one, or the InvalidOperationException
                // case would be reported as UNEXPECTED_ERROR instead.
                return Task.FromResult(BridgeResponse.Fail(message.Id, Action, "NO_ACTIVE_DOCUMENT",
                    invalidOpEx.Message, null));
            }
            catch (Exception ex)
            {
                return Task.FromResult(BridgeResponse.Fail(message.Id, Action, "UNEXPECTED_ERROR",
                    ex.Message, null));
            }
        }
    }
}
