using System;
using System.Collections.Generic;
using GalriMex.Office.Shared.Models;
using WordInterop = Microsoft.Office.Interop.Word;

namespace GalriMex.Word.VSTO.Integration
{
    /// <summary>
    /// High-level helper for reading and writing the hidden CyreZo custom
    /// document properties on a Word document. This is the single place the
    /// rest of the add-in should go through to stamp or read the identity of
    /// a CyreZo document — it knows about every key in
    /// <see cref="CyreZoPropertyKeys"/> and will transparently chunk any
    /// long value because it delegates the actual storage work to
    /// <see cref="CustomPropertyService"/>.
    /// </summary>
    public class CyreZoDocumentPropertiesService
    {
        private readonly CustomPropertyService _customPropertyService;
        private readonly ThisAddIn _addIn;

        public CyreZoDocumentPropertiesService(CustomPropertyService customPropertyService, ThisAddIn addIn)
        {
            _customPropertyService = customPropertyService;
            _addIn = addIn;
        }

        /// <summary>
        /// Convenience overload for the most common case — stamping a freshly
        /// opened document with the full CyreZo identity plus the optional
        /// lineage fields. Any null / empty optional value is skipped rather
        /// than written, so partially-populated records don't produce stale
        /// empty properties.
        /// </summary>
        public void SetCyreZoProperties(
            WordInterop.Document document,
            string client,
            string category,
            string documentName,
            string period,
            string cyreZoId,
            string udin = null,
            string templateId = null,
            string project = null,
            string task = null,
            string serverUrl = null,
            string lastSync = null,
            string documentVersion = null)
        {
            if (document == null)
            {
                throw new ArgumentNullException(nameof(document));
            }

            // The five core keys are always written, as empty strings when null, so they overwrite
            // earlier values.
            var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                ["CyreZo_Client"] = client ?? string.Empty,
                ["CyreZo_Category"] = category ?? string.Empty,
                ["CyreZo_DocumentName"] = documentName ?? string.Empty,
                ["CyreZo_Period"] = period ?? string.Empty,
                ["CyreZo_ID"] = cyreZoId ?? string.Empty,
            };

            // Empty optional values are left out rather than written. Any value already stored
            // under that key stays unchanged instead of being cleared.
            if (!string.IsNullOrEmpty(udin))
            {
                values["CyreZo_UDIN"] = udin;
            }
            if (!string.IsNullOrEmpty(templateId))
            {
                values["CyreZo_TemplateID"] = templateId;
            }
            if (!string.IsNullOrEmpty(project))
            {
                values["CyreZo_Project"] = project;
            }
            if (!string.IsNullOrEmpty(task))
            {
                values["CyreZo_Task"] = task;
            }
            if (!string.IsNullOrEmpty(serverUrl))
            {
                values["CyreZo_ServerURL"] = serverUrl;
            }
            if (!string.IsNullOrEmpty(lastSync))
            {
                values["CyreZo_LastSync"] = lastSync;
            }
            if (!string.IsNullOrEmpty(documentVersion))
            {
                values["CyreZo_DocumentVersion"] = documentVersion;
            }

            SetCyreZoProperties(document, values);
        }

        /// <summary>
        /// Stamps an arbitrary dictionary of CYREZO document properties.
        /// Values longer than the per-property limit of the underlying
        /// custom-properties mechanism are transparently chunked by
        /// <see cref="CustomPropertyService"/>.
        /// </summary>
        /// <param name="document">Target Word document.</param>
        /// <param name="properties">Properties to write.</param>
        public void SetCyreZoProperties(WordInterop.Document document, IDictionary<string, string> properties)
        {
            if (document == null)
            {
                throw new ArgumentNullException(nameof(document));
            }

            // Null or empty input writes nothing.
            if (properties == null || properties.Count == 0)
            {
                return;
            }

            _customPropertyService.WriteProperties(document, properties);
        }

        /// <summary>
        /// Reads every known CYREZO property back off a document, presenting a
        /// clean dictionary keyed by the canonical
        /// <see cref="CyreZoPropertyKeys"/> constants. Missing properties are
        /// simply omitted from the result.
        /// </summary>
        public IDictionary<string, string> GetCyreZoProperties(WordInterop.Document document)
        {
            if (document == null)
            {
                return new Dictionary<string, string>();
            }

            // Only names in CyreZoPropertyKeys.All are returned, and split values come back
            // joined.
            return _customPropertyService.ReadProperties(document, CyreZoPropertyKeys.All);
        }

        /// <summary>
        /// Updates a single CYREZO property without touching any other property or
        /// triggering a save.
        /// </summary>
        public void SetOrUpdateProperty(WordInterop.Document document, string propertyName, string value)
        {
            // Unlike SetCyreZoProperties, a null document or empty name is ignored instead of
            // throwing.
            if (document == null || string.IsNullOrEmpty(propertyName))
            {
                return;
            }

            // Writes only this key. A null value is stored as an empty string, and a long value is
            // split like any other.
            _customPropertyService.WriteProperties(document, new Dictionary<string, string>
            {
                [propertyName] = value ?? string.Empty
            });
        }

        /// <summary>
        /// Returns true if the document already carries a CYREZO identity.
        /// New code should look for <c>CyreZo_ID</c>; legacy code may only
        /// have the old <c>GalriMex_RecordId</c>, which we check as a
        /// last-resort fallback for document files that were opened before
        /// this upgrade rolled out.
        /// </summary>
        public bool HasCyreZoIdentity(WordInterop.Document document)
        {
            if (document == null)
            {
                return false;
            }

            // An empty value counts as absent. CyreZo_ID is checked first, and
            // GalriMex_RecordId only when the first is missing or empty.
            var props = _customPropertyService.ReadProperties(document, new[]
            {
                "CyreZo_ID",
                "GalriMex_RecordId",
            });

            if (props.TryGetValue("CyreZo_ID", out var cyreZoId) &&
                !string.IsNullOrEmpty(cyreZoId))
            {
                return true;
            }

            return props.TryGetValue("GalriMex_RecordId", out var legacyId) &&
                   !string.IsNullOrEmpty(legacyId);
        }

        /// <summary>
        /// Detects whether a document carries a legacy <c>GalriMex_*</c>
        /// identity and, if so, writes equivalent <c>CyreZo_*</c> values
        /// from whatever best-effort metadata the caller can provide. This is
        /// safe to call on every open — it does nothing on fresh documents.
        /// </summary>
        /// <param name="fallbackMetadata">
        /// Optional hints — if any legacy property is missing, these are
        /// consulted as a last resort before we give up backfilling a specific
        /// key. Keys must align with the target <c>CyreZo_*</c> names,
        /// e.g. <c>customer</c>, <c>document_category</c>, <c>document_name</c>,
        /// <c>year</c>.
        /// </param>
        public void BackfillIfLegacy(WordInterop.Document document, IDictionary<string, string> fallbackMetadata = null)
        {
            if (document == null)
            {
                return;
            }

            // Reads every property because several legacy GalriMex_* names are consulted below.
            var props = _customPropertyService.ReadProperties(document, keys: null);
            // Once CyreZo_ID is set, later calls return here, so calling this on every open
            // writes at most once.
            if (props.ContainsKey("CyreZo_ID") &&
                !string.IsNullOrEmpty(props["CyreZo_ID"]))
            {
                return;
            }

            // Documents without a legacy record ID are left untouched.
            if (!props.TryGetValue("GalriMex_RecordId", out var legacyRecordId) ||
                string.IsNullOrEmpty(legacyRecordId))
            {
                return;
            }

            // Client and Period come only from the caller's hints. Category and DocumentName come
            // from hints first, then the legacy template properties. UDIN comes from the legacy
            // document number first, then hints. Any value not found is written as an empty
            // string.
            var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                ["CyreZo_ID"] = legacyRecordId,
                ["CyreZo_Client"] =
                    fallbackMetadata != null && fallbackMetadata.TryGetValue("customer", out var c) ? c : "",
                ["CyreZo_Category"] =
                    fallbackMetadata != null && fallbackMetadata.TryGetValue("document_category", out var dc) ? dc : (props.TryGetValue("GalriMex_TemplateCategory", out var ltc) ? ltc : ""),
                ["CyreZo_DocumentName"] =
                    fallbackMetadata != null && fallbackMetadata.TryGetValue("document_name", out var dn) ? dn : (props.TryGetValue("GalriMex_TemplateName", out var ltn) ? ltn : ""),
                ["CyreZo_Period"] =
                    fallbackMetadata != null && fallbackMetadata.TryGetValue("year", out var y) ? y : "",
                ["CyreZo_UDIN"] = props.TryGetValue("GalriMex_DocNumber", out var ldn) ? ldn : (fallbackMetadata != null && fallbackMetadata.TryGetValue("document_number", out var dno) ? dno : ""),
            };

            // TemplateID and DocumentVersion are written only when the legacy property exists,
            // even if its value is empty.
            if (props.TryGetValue("GalriMex_TemplateId", out var ltid))
            {
                values["CyreZo_TemplateID"] = ltid;
            }
            if (props.TryGetValue("GalriMex_LastSyncedRemoteVersion", out var leTag))
            {
                values["CyreZo_DocumentVersion"] = leTag;
            }

            // Legacy GalriMex_* properties are not removed, so the old identity stays beside the
            // new one.
            _customPropertyService.WriteProperties(document, values);
        }
    }
}
