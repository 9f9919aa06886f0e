/*
 * Plain data contracts for a bridge exchange and for PowerPoint templating. A BridgeMessage
 * carries an Id, an Action and a JSON payload in, and the BridgeResponse built for it echoes the
 * same Id and Action so the caller can pair the two. Ok and Fail build responses whose Success,
 * Data and Error agree with each other, and ToJson passes the result to JsonUtility. BridgeEvent
 * has no Id, so it is not tied to any request. The remaining classes describe template schemas,
 * write targets and insert results, and their collection properties start as empty lists.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using GalriMex.Office.Shared.Utilities;

namespace GalriMex.Office.Shared.Models
{
    public class ActiveDocumentInfo
    {
        public string Name { get; set; }
        public string FullPath { get; set; }
        public bool IsSaved { get; set; }
        public bool IsReadOnly { get; set; }
        public bool IsModified { get; set; }
        public string Format { get; set; }
    }
    public class BridgeMessage
    {
        public string Id { get; set; }
        public string Action { get; set; }
        /// <summary>
        /// Payload stays an untyped JObject, so its fields are read according to Action rather than
        /// bound to a class here.
        /// </summary>
        public JObject Payload { get; set; }
    }

    public class BridgeResponse
    {
        public string Id { get; set; }
        public bool Success { get; set; }
        public string Action { get; set; }
        public object Data { get; set; }
        public BridgeError Error { get; set; }

        /// <summary>
        /// Success response: Error is forced to null, while Data may still be null. For example,
        /// Ok("7", "save") gives Success=true, Data=null and Error=null.
        /// </summary>
        public static BridgeResponse Ok(string id, string action, object data = null)
        {
            return new BridgeResponse
            {
                Id = id,
                Action = action,
                Success = true,
                Data = data,
                Error = null
            };
        }

        /// <summary>
        /// Failure response: Data is forced to null, and the code, message and optional details are
        /// wrapped in a new BridgeError, so a reader checks Success before reading Error.
        /// </summary>
        public static BridgeResponse Fail(string id, string action, string code, string message, string details = null)
        {
            return new BridgeResponse
            {
                Id = id,
                Action = action,
                Success = false,
                Data = null,
                Error = new BridgeError
                {
                    Code = code,
                    Message = message,
                    Details = details
                }
            };
        }

        /// <summary>
        /// Naming and null handling in the output follow JsonUtility's settings, not anything
        /// declared on this class.
        /// </summary>
        public string ToJson()
        {
            return JsonUtility.Serialize(this);
        }
    }

    public class BridgeError
    {
        public string Code { get; set; }
        public string Message { get; set; }
        public string Details { get; set; }
    }

    public class BridgeEvent
    {
        public string Event { get; set; }
        public object Data { get; set; }
    }

    public class DocumentTarget
    {
        public string FieldName { get; set; }
        public TargetType TargetType { get; set; }
        public string Target { get; set; }
        public string SlideTag { get; set; }
        /// <summary>
        /// Defaults to -1, so an unset index differs from any non-negative slide index.
        /// </summary>
        public int SlideIndex { get; set; } = -1;
        public string Fit { get; set; } = "contain";
        public bool PreserveAspectRatio { get; set; } = true;
    }

    public class TargetWriteResult
    {
        public bool Success { get; set; }
        public int ReplacementCount { get; set; }
        public string TargetName { get; set; }
        public string ErrorMessage { get; set; }
    }

    public class FieldDefinition
    {
        public string FieldName { get; set; }
        public string Label { get; set; }
        public string FieldType { get; set; }
        public bool Required { get; set; }
        public string Options { get; set; }
    }

    public class PowerPointInsertResult
    {
        public bool PlaceholderFound { get; set; }
        public int ReplacementCount { get; set; }
        public bool InsertedAtSelection { get; set; }
        /// <summary>
        /// The three lists start empty, so a fresh result can be appended to without null checks.
        /// </summary>
        public System.Collections.Generic.List<string> AffectedTargets { get; set; } = new System.Collections.Generic.List<string>();
        public System.Collections.Generic.List<string> SkippedTargets { get; set; } = new System.Collections.Generic.List<string>();
        public System.Collections.Generic.List<string> Errors { get; set; } = new System.Collections.Generic.List<string>();
    }

    public class PresentationSchema
    {
        public string TemplateId { get; set; }
        /// <summary>
        /// A new schema is version "1.0" and template version 1, lists PowerPoint as its only
        /// supported host, and has empty field, target, repeater and condition lists until these
        /// are set.
        /// </summary>
        public string SchemaVersion { get; set; } = "1.0";
        public int TemplateVersion { get; set; } = 1;
        public System.Collections.Generic.List<string> SupportedHosts { get; set; } = new System.Collections.Generic.List<string> { "PowerPoint" };
        public System.Collections.Generic.List<FieldDefinition> ProfileFields { get; set; } = new System.Collections.Generic.List<FieldDefinition>();
        public System.Collections.Generic.List<DocumentTarget> Targets { get; set; } = new System.Collections.Generic.List<DocumentTarget>();
        public System.Collections.Generic.List<RepeaterDefinition> Repeaters { get; set; } = new System.Collections.Generic.List<RepeaterDefinition>();
        public System.Collections.Generic.List<ConditionDefinition> Conditions { get; set; } = new System.Collections.Generic.List<ConditionDefinition>();
    }

    public class RepeaterDefinition
    {
        public string Source { get; set; }
        public string TemplateSlideTag { get; set; }
        public bool RepeatForEach { get; set; } = true;
        public string SortBy { get; set; }
    }

    public class ConditionDefinition
    {
        public string SlideTag { get; set; }
        public string Field { get; set; }
        public string Operator { get; set; }
        /// <summary>
        /// Typed as object, so a condition can hold a string, number or boolean to compare against.
        /// </summary>
        public object Value { get; set; }
    }
}
