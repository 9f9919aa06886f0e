/*
 * Answers "INSERT_TEXT_AT_SELECTION" bridge messages by passing the payload's text, placeholder
 * and fieldtype to ExcelInteropService.ReplacePlaceholderOrInsertAtSelection and returning its
 * boolean as "result". Exceptions become failure responses rather than propagating.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using GalriMex.Excel.VSTO.Integration;
using GalriMex.Office.Shared.Contracts;
using GalriMex.Office.Shared.Models;

namespace GalriMex.Excel.VSTO.Commands
{
    public class InsertTextAtSelectionCommandHandler : ICommandHandler
    {
        private readonly ExcelInteropService _excelInteropService;
        public InsertTextAtSelectionCommandHandler(ExcelInteropService excelInteropService)
        {
            _excelInteropService = excelInteropService;
        }
        public string Action => "INSERT_TEXT_AT_SELECTION";
        public Task<BridgeResponse> HandleAsync(BridgeMessage message, CancellationToken cancellationToken)
        {
            // A missing payload or "text" key yields an empty string, while placeholder and
            // fieldType below stay null when absent.
            string text = message.Payload?["text"]?.ToString() ?? string.Empty;
            string placeholder = message.Payload?["placeholder"]?.ToString();
            string fieldType = message.Payload?["fieldtype"]?.ToString();
            try
            {
                bool result = _excelInteropService.ReplacePlaceholderOrInsertAtSelection(placeholder, text, fieldType);
                return Task.FromResult(BridgeResponse.Ok(message.Id, Action, new { result }));
            }
            catch (InvalidOperationException ex)
            {
                // Any InvalidOperationException from the interop call is reported as
                // NO_ACTIVE_DOCUMENT; every other exception falls through to UNEXPECTED_ERROR.
                return Task.FromResult(BridgeResponse.Fail(message.Id, Action, "NO_ACTIVE_DOCUMENT", ex.Message));
            }
            catch (Exception ex)
            {
                return Task.FromResult(
                    BridgeResponse.Fail(message.Id, Action, "UNEXPECTED_ERROR", ex.Message));
            }
        }
    }
}
