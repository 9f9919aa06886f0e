/*
 * Handles INSERT_TEXT_AT_SELECTION by passing the payload's text and optional placeholder to the
 * interop service. That service either replaces the placeholder or inserts the text at the current
 * selection, and its true or false result is returned inside a success response.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using GalriMex.Office.Shared.Contracts;
using GalriMex.Office.Shared.Models;
using GalriMex.PowerPoint.VSTO.Integration;

namespace GalriMex.PowerPoint.VSTO.Commands
{
    public class InsertTextAtSelectionCommandHandler : ICommandHandler
    {
        private readonly PowerPointInteropService _powerPointInteropService;

        public InsertTextAtSelectionCommandHandler(PowerPointInteropService powerPointInteropService)
        {
            _powerPointInteropService = powerPointInteropService;
        }

        public string Action => "INSERT_TEXT_AT_SELECTION";

        /// <summary>
        /// A missing text value becomes an empty string, while a missing placeholder stays null and
        /// is passed on as such.
        /// </summary>
        public Task<BridgeResponse> HandleAsync(BridgeMessage message, CancellationToken cancellationToken)
        {
            string text = message.Payload?["text"]?.ToString() ?? string.Empty;
            string placeholder = message.Payload?["placeholder"]?.ToString();

            try
            {
                // A false result is still sent back as a success; only exceptions become failure
                // responses.
                bool inserted = _powerPointInteropService.ReplacePlaceholderOrInsertAtSelection(placeholder, text);

                return Task.FromResult(
                    BridgeResponse.Ok(message.Id, Action, new { inserted }));
            }
            catch (InvalidOperationException ex)
            {
                // An InvalidOperationException from the interop call is read as no active
                // presentation; any other exception is reported as UNEXPECTED_ERROR with its
                // message.
                return Task.FromResult(
                    BridgeResponse.Fail(message.Id, Action, "NO_ACTIVE_DOCUMENT", ex.Message));
            }
            catch (Exception ex)
            {
                return Task.FromResult(
                    BridgeResponse.Fail(message.Id, Action, "UNEXPECTED_ERROR", ex.Message));
            }
        }
    }
}
