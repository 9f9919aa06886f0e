using Microsoft.Office.Interop.Excel;
using System.Collections.Generic;

namespace GalriMex.Excel.VSTO.Integration
{
    /// <summary>
    /// Convenience wrapper around CustomPropertyService. Exposes the workbook
    /// properties as explicit CyreZo_* reads/writes for the form layer.
    /// </summary>
    public class CyreZoDocumentPropertiesService
    {
        private readonly CustomPropertyService _customPropertyService;

        public CyreZoDocumentPropertiesService(CustomPropertyService customPropertyService)
        {
            _customPropertyService = customPropertyService;
        }

        /// <summary>Reads from the given workbook, or the active one when none is given.</summary>
        public IDictionary<string, string> ReadCyreZoProperties(Workbook workbook = null)
        {
            if (workbook == null)
            {
                return _customPropertyService.ReadProperties();
            }

            return _customPropertyService.ReadProperties(workbook, null);
        }

        /// <summary>Writes to the given workbook, or the active one when none is given.</summary>
        public void WriteCyreZoProperties(IDictionary<string, string> props, Workbook workbook = null)
        {
            if (workbook != null)
            {
                _customPropertyService.WriteProperties(workbook, props);
                return;
            }

            _customPropertyService.WriteProperties(props);
        }

        /// <summary>
        /// True if the workbook carries identity properties we recognize as a
        /// CyreZo repository document.
        /// </summary>
        public bool HasCyreZoIdentity(Workbook workbook)
        {
            // Either the CyreZo_ID or the GalriMex_RecordId property counts as identity; empty
            // values do not.
            if (workbook == null)
            {
                return false;
            }

            // The filter limits chunk reassembly and pass-through to these two keys.
            IDictionary<string, string> props = _customPropertyService.ReadProperties(
                workbook,
                new[] { "CyreZo_ID", "GalriMex_RecordId" });

            if (props.TryGetValue("CyreZo_ID", out string cyreZoId)
                && !string.IsNullOrEmpty(cyreZoId))
            {
                return true;
            }

            if (props.TryGetValue("GalriMex_RecordId", out string legacyRecordId)
                && !string.IsNullOrEmpty(legacyRecordId))
            {
                return true;
            }

            return false;
        }
    }
}
