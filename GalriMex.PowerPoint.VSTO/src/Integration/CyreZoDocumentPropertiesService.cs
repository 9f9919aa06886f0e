namespace GalriMex.PowerPoint.VSTO.Integration;

using Microsoft.Office.Interop.PowerPoint;

/// <summary>
/// Reads and writes CyreZo identity and lifecycle metadata stored as
/// custom document properties. Delegates to the chunk-aware
/// <see cref="CustomPropertyService"/> underneath so values can exceed
/// the 200-character limit.
/// </summary>
public class CyreZoDocumentPropertiesService
{
    private readonly CustomPropertyService _customPropertyService;

    public CyreZoDocumentPropertiesService(CustomPropertyService customPropertyService)
    {
        _customPropertyService = customPropertyService;
    }

    /// <summary>
    /// Reads all custom properties from the given presentation, or from the
    /// active presentation when none is given.
    /// </summary>
    public System.Collections.Generic.IDictionary<string, string> ReadCyreZoProperties(Presentation presentation = null)
    {
        if (presentation == null)
        {
            return _customPropertyService.ReadProperties();
        }

        return _customPropertyService.ReadProperties(presentation);
    }

    /// <summary>
    /// Writes CyreZo identity and lifecycle metadata to the presentation.
    /// Values longer than 200 characters are chunked transparently.
    /// </summary>
    public void WriteCyreZoProperties(System.Collections.Generic.IDictionary<string, string> props, Presentation presentation = null)
    {
        if (presentation != null)
        {
            _customPropertyService.WriteProperties(presentation, props);
        }
        else
        {
            // A null presentation falls back to the active one, matching ReadCyreZoProperties.
            _customPropertyService.WriteProperties(props);
        }
    }

    /// <summary>
    /// Returns true if the presentation contains a CyreZo identity (or
    /// legacy GalriMex record id) custom property.
    /// </summary>
    public bool HasCyreZoIdentity(Presentation presentation)
    {
        if (presentation == null) return false;

        // The filter means only these two keys are read, so schema synthesis never runs here.
        var props = _customPropertyService.ReadProperties(presentation, new string[] 
            { "CyreZo_ID", "GalriMex_RecordId" });

        return (props.TryGetValue("CyreZo_ID", out var id) && !string.IsNullOrEmpty(id)) ||
               (props.TryGetValue("GalriMex_RecordId", out var recordId) && !string.IsNullOrEmpty(recordId));
    }
}
