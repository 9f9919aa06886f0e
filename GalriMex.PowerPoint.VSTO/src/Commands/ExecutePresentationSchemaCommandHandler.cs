/*
 * Turns a bridge request into a PowerPoint presentation build. It takes the "schema" and "data"
 * payload entries as JSON text, deserializes them, runs
 * PowerPointPresentationGenerator.ExecuteSchema, and wraps the result in an Ok response. A missing
 * schema is passed on as null, while missing data becomes an empty dictionary. Any exception
 * becomes a Fail response with code UNEXPECTED_ERROR and the exception message.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using GalriMex.Office.Shared.Contracts;
using GalriMex.Office.Shared.Models;
using GalriMex.Office.Shared.Utilities;
using GalriMex.PowerPoint.VSTO.Integration;

namespace GalriMex.PowerPoint.VSTO.Commands
{
    /// <summary>
    /// Routes a PresentationSchema payload to the PowerPointPresentationGenerator and returns the
    /// resulting PowerPointInsertResult back over the WebView bridge.
    ///
    /// Expected request payload shape:
    ///   { "schema": { "pages": [...] }, "data": { ...placeholder → value map } }
    /// </summary>
    public class ExecutePresentationSchemaCommandHandler : ICommandHandler
    {
        private readonly ThisAddIn _addIn;

        public ExecutePresentationSchemaCommandHandler(ThisAddIn addIn)
        {
            _addIn = addIn;
        }

        public string Action => "EXECUTE_PRESENTATION_SCHEMA";

        public Task<BridgeResponse> HandleAsync(BridgeMessage message, CancellationToken cancellationToken)
        {
            try
            {
                // Each entry is turned back into JSON text so JsonUtility can deserialize it into
                // a typed model; a missing payload or key yields null here.
                string schemaJson = message.Payload?["schema"]?.ToString();
                string dataJson = message.Payload?["data"]?.ToString();

                PresentationSchema schema = null;

                if (!string.IsNullOrEmpty(schemaJson))
                {
                    schema = JsonUtility.Deserialize<PresentationSchema>(schemaJson);
                }

                System.Collections.Generic.Dictionary<string, object> data = null;

                if (!string.IsNullOrEmpty(dataJson))
                {
                    data = JsonUtility.Deserialize<System.Collections.Generic.Dictionary<string, object>>(dataJson);
                }

                // Covers both an absent "data" entry and a deserialization that returns null, so
                // the generator always receives a dictionary.
                if (data == null)
                {
                    data = new System.Collections.Generic.Dictionary<string, object>();
                }

                // A new generator is built for each request.
                var generator = new PowerPointPresentationGenerator(_addIn);
                var result = generator.ExecuteSchema(schema, data);

                return Task.FromResult(
                    BridgeResponse.Ok(message.Id, Action, result));
            }
            catch (Exception ex)
            {
                // The exception is returned inside a completed task, so callers see a failure
                // response instead of a faulted task.
                return Task.FromResult(
                    BridgeResponse.Fail(message.Id, Action, "UNEXPECTED_ERROR", ex.Message));
            }
        }
    }
}
