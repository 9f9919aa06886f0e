/*
 * Declares two interfaces: a command handler that turns a BridgeMessage into a BridgeResponse
 * asynchronously and can be cancelled, and a document adapter for an Office host that covers
 * custom properties, target discovery, value insertion, saving, PDF export and read-only state.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using GalriMex.Office.Shared.Models;

namespace GalriMex.Office.Shared.Contracts
{
    public interface ICommandHandler
    {
        string Action { get; }
        Task<BridgeResponse> HandleAsync(BridgeMessage message, CancellationToken cancellationToken);
    }

    public interface IOfficeDocumentAdapter
    {
        string HostApplication { get; }

        IDictionary<string, string> ReadCustomProperties();
        void SetCustomProperty(string name, string value);
        void SetCustomProperties(IDictionary<string, string> properties);

        IEnumerable<DocumentTarget> DiscoverTargets();
        /// <summary>
        /// Takes a DocumentTarget, the type DiscoverTargets yields, and reports the outcome as a
        /// TargetWriteResult.
        /// </summary>
        TargetWriteResult InsertValue(DocumentTarget target, object value, FieldDefinition field);

        Task SaveAsync();
        Task ExportPdfAsync(string destination);
        void SetReadOnlyState(bool readOnly);
    }
}
