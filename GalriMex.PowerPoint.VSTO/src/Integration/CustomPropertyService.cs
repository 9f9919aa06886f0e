namespace GalriMex.PowerPoint.VSTO.Integration;

using Microsoft.Office.Core;
using Microsoft.Office.Interop.PowerPoint;
using GalriMex.Office.Shared.Models;

/// <summary>
/// Reads and writes GalriMex custom document properties inside a PowerPoint
/// presentation. Supports chunked persistence for profiles larger than the
/// 200-character custom-property limit.
/// </summary>
public class CustomPropertyService
{
    private readonly ThisAddIn _addIn;

    /// <summary>PowerPoint custom properties have a 200-character value limit.</summary>
    private const int MaxPropertyValueLength = 200;

    /// <summary>Suffix pattern for chunk property names. E.g. "GalriMex_ProfileSession__chunkCount", "GalriMex_ProfileSession__chunk0".</summary>
    private const string ChunkCountSuffix = "__chunkCount";

    /// <summary>Pattern for chunk property names containing the 0-based index.</summary>
    private const string ChunkSuffix = "__chunk";

    public CustomPropertyService(ThisAddIn addIn)
    {
        _addIn = addIn;
    }

    /// <summary>
    /// Reads GalriMex custom properties from the active presentation,
    /// reassembling chunked values transparently.
    /// </summary>
    public System.Collections.Generic.IDictionary<string, string> ReadProperties(
        System.Collections.Generic.IEnumerable<string> keys = null)
    {
        return ReadProperties(ActivePresentationOrNull(), keys);
    }

    /// <summary>Reads GalriMex custom properties from the given presentation.</summary>
    public System.Collections.Generic.IDictionary<string, string> ReadProperties(
        Presentation presentation,
        System.Collections.Generic.IEnumerable<string> keys = null)
    {
        // Keys are matched case-insensitively, so "galrimex_x" and "GalriMex_X" read as the same
        // entry.
        var result = new System.Collections.Generic.Dictionary<string, string>(
            System.StringComparer.OrdinalIgnoreCase);

        if (presentation == null)
            return result;

        // A null keys argument means no filter: every stored property is returned. An empty
        // sequence filters out everything except a synthesized schema.
        var filter = keys != null
            ? new System.Collections.Generic.HashSet<string>(keys, System.StringComparer.OrdinalIgnoreCase)
            : null;

        var docProperties = (DocumentProperties)presentation.CustomDocumentProperties;

        // First pass: gather all raw properties.
        // A property is chunked if "<baseName>__chunkCount" exists.
        var allRawProps = new System.Collections.Generic.Dictionary<string, string>(
            System.StringComparer.OrdinalIgnoreCase);
        foreach (DocumentProperty prop in docProperties)
        {
            // A null property value is stored as an empty string, so a caller cannot tell it apart
            // from a property written as "".
            allRawProps[prop.Name] = prop.Value?.ToString() ?? "";
        }

        var chunkedKeys = new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase);

        // Identify chunked base keys and reassemble them.
        foreach (var kvp in allRawProps)
        {
            // Only a "__chunkCount" property marks a value as chunked. Stray "__chunkN" properties
            // with no count are returned as ordinary keys in the second pass.
            if (kvp.Key.EndsWith(ChunkCountSuffix, System.StringComparison.OrdinalIgnoreCase))
            {
                var baseName = kvp.Key.Substring(0, kvp.Key.Length - ChunkCountSuffix.Length);
                // All count and chunk names are recorded even when filtered out, so the second
                // pass never returns them as raw keys.
                chunkedKeys.Add(kvp.Key); // mark the count key as handled

                // If the count does not parse, the base value is not reassembled and the chunk
                // keys are not marked, so they fall through to the second pass as raw properties.
                if (int.TryParse(kvp.Value, out var chunkCount))
                {
                    var sb = new System.Text.StringBuilder();
                    for (int i = 0; i < chunkCount; i++)
                    {
                        var chunkKey = baseName + ChunkSuffix + i;
                        chunkedKeys.Add(chunkKey);

                        // A missing chunk is skipped silently, so a partly written value comes
                        // back shortened rather than failing. For example, with a count of 3 and
                        // chunk1 absent, the result is chunk0 followed by chunk2.
                        if (allRawProps.TryGetValue(chunkKey, out var chunkValue))
                        {
                            sb.Append(chunkValue);
                        }
                    }

                    if (filter == null || filter.Contains(baseName))
                    {
                        result[baseName] = sb.ToString();
                    }
                }
            }
        }

        // Second pass: copy remaining non-chunked, non-excluded properties.
        foreach (var kvp in allRawProps)
        {
            // Skip chunk meta-keys and raw chunk keys.
            if (chunkedKeys.Contains(kvp.Key))
                continue;

            // If a plain property shares a base name with a chunked one, this write overwrites the
            // reassembled value, because this pass runs last.
            if (filter == null || filter.Contains(kvp.Key))
            {
                result[kvp.Key] = kvp.Value;
            }
        }

        // Schema fallback: if the caller asked for the schema key and it isn't stored,
        // synthesize one from presentation placeholders ({{token}}).
        if (filter == null || filter.Contains("GalriMex_DocumentProfileSchema"))
        {
            // A stored schema that is present but empty is treated as absent and replaced by the
            // synthesized one.
            if (!result.TryGetValue("GalriMex_DocumentProfileSchema", out var existingSchema) ||
                string.IsNullOrEmpty(existingSchema))
            {
                var synthesized = SynthesizeSchemaFromPresentationPlaceholders(presentation);
                if (!string.IsNullOrEmpty(synthesized))
                {
                    result["GalriMex_DocumentProfileSchema"] = synthesized;
                }
            }
        }

        return result;
    }

    /// <summary>
    /// Builds a JSON schema with one "Data" field per distinct {{token}} found in slide text.
    /// Returns null when there are no tokens. Any COM failure on a slide or shape skips only that
    /// slide or shape.
    /// </summary>
    private static string SynthesizeSchemaFromPresentationPlaceholders(Presentation presentation)
    {
        if (presentation == null) return null;

        var tokens = new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase);

        try
        {
            // Only letters, digits, '_' and '-' are allowed inside the braces, with optional
            // surrounding whitespace. "{{ client_name }}" yields "client_name".
            var placeholderRegex = new System.Text.RegularExpressions.Regex(@"\{\{\s*([A-Za-z0-9_\-]+)\s*\}\}");
            foreach (Slide slide in presentation.Slides)
            {
                try
                {
                    foreach (Microsoft.Office.Interop.PowerPoint.Shape shape in slide.Shapes)
                    {
                        try
                        {
                            if (shape.HasTextFrame != Microsoft.Office.Core.MsoTriState.msoTrue)
                                continue;
                            if (shape.TextFrame.HasText != Microsoft.Office.Core.MsoTriState.msoTrue)
                                continue;
                            var text = shape.TextFrame.TextRange.Text;
                            if (string.IsNullOrEmpty(text) || !text.Contains("{{")) continue;
                            foreach (System.Text.RegularExpressions.Match m in placeholderRegex.Matches(text))
                            {
                                if (m.Success && m.Groups.Count > 1)
                                {
                                    tokens.Add(m.Groups[1].Value.Trim());
                                }
                            }
                        }
                        catch { }
                    }
                }
                catch { }
            }
        }
        catch { }

        if (tokens.Count == 0) return null;

        var fields = new System.Collections.Generic.List<object>();
        int order = 0;
        // Field order follows HashSet enumeration, not the order in the slides. Tokens that differ
        // only in case collapse into whichever spelling was seen first.
        foreach (var token in tokens)
        {
            var t = token.Trim();
            // The label depends on the current culture. "client_name" becomes "Client Name".
            var label = System.Globalization.CultureInfo.CurrentCulture.TextInfo
                .ToTitleCase(t.Replace('_', ' ').Replace('-', ' '));
            fields.Add(new
            {
                key = t,
                label = label,
                type = "Data",
                multiline = false,
                required = false,
                order = order++,
                placeholderId = t
            });
        }

        var schema = new
        {
            version = "1.0",
            templateName = "Presentation Placeholders",
            fields = fields
        };

        return Newtonsoft.Json.JsonConvert.SerializeObject(schema);
    }

    /// <summary>
    /// Writes custom properties to the active presentation, chunking values
    /// that exceed 200 characters.
    /// </summary>
    public void WriteProperties(System.Collections.Generic.IDictionary<string, string> properties)
    {
        WriteProperties(ActivePresentationOrNull(), properties);
    }

    /// <summary>Writes custom properties to the given presentation.</summary>
    public void WriteProperties(Presentation presentation, System.Collections.Generic.IDictionary<string, string> properties)
    {
        // A null or missing presentation makes this a silent no-op.
        if (presentation == null || properties == null)
            return;

        var docProperties = (DocumentProperties)presentation.CustomDocumentProperties;

        foreach (var kvp in properties)
        {
            var name = kvp.Key;
            // A null value is written as an empty string, so the key still exists afterwards.
            var value = kvp.Value ?? "";

            // Always attempt to remove existing so a stale value doesn't linger.
            try { docProperties[name]?.Delete(); } catch { /* property may not exist */ }

            // Also remove any existing chunk ancillaries for this base name.
            try { docProperties[name + ChunkCountSuffix]?.Delete(); } catch { /* not present */ }
            // Deletion stops at the first index that throws, so old chunks at or above 64 are
            // never removed. Those leftovers are harmless only because reading is driven by the
            // new count.
            for (int oldChunk = 0; oldChunk < 64; oldChunk++)
            {
                try { docProperties[name + ChunkSuffix + oldChunk]?.Delete(); } catch { break; }
            }

            if (value.Length > MaxPropertyValueLength)
            {
                // Chunk the value.
                var chunkCount = (int)System.Math.Ceiling(value.Length / (double)MaxPropertyValueLength);

                try
                {
                    // Every Add swallows its own failure, so a failed count write leaves orphaned
                    // chunks, and a failed chunk write leaves a gap that reading skips over.
                    docProperties.Add(name + ChunkCountSuffix, false, MsoDocProperties.msoPropertyTypeString, chunkCount.ToString());
                }
                catch { /* best effort */ }

                for (int i = 0; i < chunkCount; i++)
                {
                    var offset = i * MaxPropertyValueLength;
                    var len = System.Math.Min(MaxPropertyValueLength, value.Length - offset);
                    var chunk = value.Substring(offset, len);

                    try
                    {
                        docProperties.Add(name + ChunkSuffix + i, false, MsoDocProperties.msoPropertyTypeString, chunk);
                    }
                    catch { /* best effort */ }
                }
            }
            else
            {
                try
                {
                    docProperties.Add(name, false, MsoDocProperties.msoPropertyTypeString, value);
                }
                catch { /* best effort */ }
            }
        }
    }

    private Presentation ActivePresentationOrNull()
    {
        try
        {
            return _addIn.Application.ActivePresentation;
        }
        catch
        {
            return null;
        }
    }
}
