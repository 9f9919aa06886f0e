/*
 * Reads and writes a workbook's custom document properties as one flat, case-insensitive string
 * map. A read first snapshots every property, rebuilds split values from their count and part
 * properties, and passes the rest through. If GalriMex_DocumentProfileSchema is requested but
 * absent or empty, a read builds a JSON schema from {{placeholder}} text in the worksheets
 * instead. A write removes both the plain and the split form of each key, then adds the new value
 * as string properties, split into parts when too long. Overloads without a workbook argument act
 * on the active workbook.
 */
using Microsoft.Office.Core;
using Microsoft.Office.Interop.Excel;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace GalriMex.Excel.VSTO.Integration
{
    /// <summary>
    /// Workbook custom document property service. Values longer than 200 chars are
    /// chunked under a suffix scheme (key__chunkCount + key__chunk0..N-1) and
    /// reassembled on read, so callers always see the same logical keys.
    /// </summary>
    public class CustomPropertyService
    {
        private readonly ThisAddIn _addIn;

        /// <summary>
        /// Values of up to 200 characters are stored whole; 201 characters already produce two
        /// parts (200 + 1).
        /// </summary>
        private const int    MaxPropertyValueLength = 200;
        private const string ChunkCountSuffix        = "__chunkCount";
        private const string ChunkSuffix             = "__chunk";

        public CustomPropertyService(ThisAddIn addIn)
        {
            _addIn = addIn;
        }

        // ================================================================
        //  Reads (active workbook)
        // ================================================================

        public IDictionary<string, string> ReadProperties(IEnumerable<string> keys = null)
        {
            // With no active workbook this returns an empty dictionary rather than throwing.
            return ReadProperties(ActiveWorkbookOrNull(), keys);
        }

        // ================================================================
        //  Reads pinned to a specific Workbook reference.
        // ================================================================

        public IDictionary<string, string> ReadProperties(Workbook workbook, IEnumerable<string> keys = null)
        {
            var results = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (workbook == null)
            {
                return results;
            }

            // A null key list means no filter; an empty list is a filter that matches nothing, so
            // the result is empty and no schema is synthesized.
            HashSet<string> keyFilter = keys != null
                ? new HashSet<string>(keys, StringComparer.OrdinalIgnoreCase)
                : null;

            var allProps = (DocumentProperties)workbook.CustomDocumentProperties;
            var allByName = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (DocumentProperty prop in allProps)
            {
                // Every property is copied out first so reassembly can look parts up by name. A
                // null value becomes an empty string, other values become their ToString text, and
                // names differing only in case collapse to the last one enumerated.
                allByName[prop.Name] = prop.Value?.ToString() ?? string.Empty;
            }

            // Reassemble chunked values (key__chunkCount + key__chunk0..N-1).
            var consumedKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var pair in allByName)
            {
                if (!pair.Key.EndsWith(ChunkCountSuffix, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // For "Notes__chunkCount" the base key is "Notes" and the parts are
                // "Notes__chunk0", "Notes__chunk1" and so on.
                string baseKey = pair.Key.Substring(0, pair.Key.Length - ChunkCountSuffix.Length);
                // The count and every part name are marked consumed even when the filter excludes
                // the base key, so raw parts never reach the result. If the count is not a number,
                // only the count key is consumed.
                consumedKeys.Add(pair.Key);

                if (int.TryParse(pair.Value, out int chunkCount))
                {
                    var builder = new StringBuilder();
                    // Missing parts are skipped: with a count of 3 and no "Notes__chunk1", the
                    // value is part 0 followed by part 2. A count of zero or less yields an empty
                    // string.
                    for (int index = 0; index < chunkCount; index++)
                    {
                        string partKey = baseKey + ChunkSuffix + index;
                        consumedKeys.Add(partKey);
                        if (allByName.TryGetValue(partKey, out string part))
                        {
                            builder.Append(part);
                        }
                    }

                    if (keyFilter == null || keyFilter.Contains(baseKey))
                    {
                        results[baseKey] = builder.ToString();
                    }
                }
            }

            // Pass through the remaining (non-chunked) properties.
            foreach (var pair in allByName)
            {
                if (consumedKeys.Contains(pair.Key))
                {
                    continue;
                }
                if (keyFilter != null && !keyFilter.Contains(pair.Key))
                {
                    continue;
                }
                // This pass runs after reassembly, so a plain property sharing its name with a
                // rebuilt value overwrites it.
                results[pair.Key] = pair.Value;
            }

            // Synthesis fallback: if GalriMex_DocumentProfileSchema wasn't
            // found, scan the worksheets for `{{placeholder}}` text.
            if (keyFilter == null || keyFilter.Contains("GalriMex_DocumentProfileSchema"))
            {
                // Synthesis runs only when the schema key is wanted and is missing or empty; a
                // null or empty synthesized result adds nothing.
                if (!results.TryGetValue("GalriMex_DocumentProfileSchema", out string existingSchema)
                    || string.IsNullOrEmpty(existingSchema))
                {
                    string synth = SynthesizeSchemaFromWorkbookPlaceholders(workbook);
                    if (!string.IsNullOrEmpty(synth))
                    {
                        results["GalriMex_DocumentProfileSchema"] = synth;
                    }
                }
            }

            return results;
        }

        /// <summary>
        /// Scans the used range of each worksheet for {{name}} tokens and turns the distinct names
        /// into a JSON schema with one Data field each. Returns null when nothing is found or the
        /// sheets cannot be read.
        /// </summary>
        private static string SynthesizeSchemaFromWorkbookPlaceholders(Workbook workbook)
        {
            if (workbook == null)
            {
                return null;
            }

            var found = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Matches a name of letters, digits, underscores and hyphens, with optional spaces
            // inside the braces: "Dear {{ client_name }}" yields "client_name", while "{{client
            // name}}" is not matched.
            var placeholderRegex = new Regex(@"\{\{\s*([A-Za-z0-9_\-]+)\s*\}\}");

            try
            {
                // Each COM access is guarded on its own, so a failing sheet or cell is skipped
                // while the scan goes on. Failure to reach the sheets or their count ends the scan
                // with null.
                Sheets sheets = null;
                try
                {
                    sheets = workbook.Worksheets;
                }
                catch
                {
                }

                if (sheets == null)
                {
                    return null;
                }

                int sheetCount = 0;
                try
                {
                    sheetCount = sheets.Count;
                }
                catch
                {
                    return null;
                }

                // Excel collections are indexed from 1, so the loop runs from 1 to Count
                // inclusive.
                for (int sheetIndex = 1; sheetIndex <= sheetCount; sheetIndex++)
                {
                    try
                    {
                        object sheetObj = null;
                        try { sheetObj = sheets[sheetIndex]; } catch { continue; }

                        Worksheet sheet = sheetObj as Worksheet;
                        if (sheet == null) continue;

                        Microsoft.Office.Interop.Excel.Range usedRange = null;
                        try { usedRange = sheet.UsedRange; } catch { }
                        if (usedRange == null) continue;

                        object value = null;
                        try { value = usedRange.Value2; } catch { }
                        if (value == null) continue;

                        // Value2 gives a two-dimensional array for a multi-cell used range and a
                        // single value for one cell, which the else branch handles; the array's
                        // bounds are read rather than assumed.
                        if (value is object[,] cells)
                        {
                            int firstRow = cells.GetLowerBound(0);
                            int lastRow = cells.GetUpperBound(0);
                            int firstColumn = cells.GetLowerBound(1);
                            int lastColumn = cells.GetUpperBound(1);
                            for (int row = firstRow; row <= lastRow; row++)
                            {
                                for (int column = firstColumn; column <= lastColumn; column++)
                                {
                                    try
                                    {
                                        object cell = cells[row, column];
                                        if (cell == null) continue;

                                        string cellText = cell.ToString();
                                        // Numbers and other non-text values are converted to text,
                                        // and only text containing "{{" goes through the regex.
                                        if (!string.IsNullOrEmpty(cellText) && cellText.Contains("{{"))
                                        {
                                            foreach (Match m in placeholderRegex.Matches(cellText))
                                            {
                                                if (m.Success && m.Groups.Count > 1)
                                                {
                                                    // The set ignores case, so "{{Name}}" and "{{name}}"
                                                    // give one field, spelled as first found.
                                                    found.Add(m.Groups[1].Value.Trim());
                                                }
                                            }
                                        }
                                    }
                                    catch
                                    {
                                    }
                                }
                            }
                        }
                        else
                        {
                            string singleText = value.ToString();
                            if (!string.IsNullOrEmpty(singleText) && singleText.Contains("{{"))
                            {
                                foreach (Match m in placeholderRegex.Matches(singleText))
                                {
                                    if (m.Success && m.Groups.Count > 1)
                                    {
                                        found.Add(m.Groups[1].Value.Trim());
                                    }
                                }
                            }
                        }
                    }
                    catch
                    {
                    }
                }
            }
            catch
            {
            }

            if (found.Count == 0)
            {
                return null;
            }

            var synthFields = new List<object>();
            int order = 0;
            // fieldOrder numbers the names 0, 1, 2 in the order the HashSet enumerates them.
            foreach (string key in found)
            {
                string cleanKey = key.Trim();
                // Underscores and hyphens become spaces and the result is title-cased in the
                // current culture: "client_name" becomes "Client Name", while a fully upper-case
                // word such as "ID" keeps its case.
                string label = CultureInfo.CurrentCulture.TextInfo.ToTitleCase(
                    cleanKey.Replace('_', ' ').Replace('-', ' '));
                synthFields.Add(new
                {
                    name = cleanKey,
                    label = label,
                    type = "Data",
                    multiValue = false,
                    hidden = false,
                    fieldOrder = order++,
                    legacyKey = cleanKey
                });
            }

            // Serializes to {"version":"1.0","title":"Workbook Placeholders","fields":[...]}, with
            // each field repeating its name as legacyKey.
            var result = new
            {
                version = "1.0",
                title = "Workbook Placeholders",
                fields = synthFields
            };
            return JsonConvert.SerializeObject(result);
        }

        // ================================================================
        //  Writes
        // ================================================================

        public void WriteProperties(IDictionary<string, string> properties)
        {
            // With no active workbook there is nothing to stamp: the caller is told, as
            // SET_DOCUMENT_PROPERTIES expects (NO_ACTIVE_DOCUMENT).
            WriteProperties(ActiveWorkbookOrNull() ?? throw new InvalidOperationException("No active document to stamp properties on."), properties);
        }

        /// <summary>
        /// A null workbook or property map returns without doing anything; unlike the
        /// active-workbook overload, this one never reports a missing workbook.
        /// </summary>
        public void WriteProperties(Workbook workbook, IDictionary<string, string> properties)
        {
            if (workbook == null || properties == null)
            {
                return;
            }

            var docProps = (DocumentProperties)workbook.CustomDocumentProperties;

            foreach (var kvp in properties)
            {
                string key = kvp.Key;
                string value = kvp.Value ?? string.Empty;

                // Remove any prior chunked representation first.
                try
                {
                    // The old count and its parts are deleted before the plain property, so a
                    // value that shrinks or changes form leaves no stale parts. For example, a
                    // 450-character value stored as three parts and then rewritten with 100
                    // characters ends as one plain property.
                    DocumentProperty existingCount = docProps[key + ChunkCountSuffix];
                    if (existingCount != null)
                    {
                        string countText = Convert.ToString(existingCount.Value);
                        // An unreadable count parses to 0, so only the count property itself is
                        // deleted.
                        int.TryParse(countText, out int oldChunkCount);
                        for (int index = 0; index < oldChunkCount; index++)
                        {
                            try
                            {
                                DocumentProperty oldChunk = docProps[key + ChunkSuffix + index];
                                oldChunk?.Delete();
                            }
                            catch
                            {
                            }
                        }
                        existingCount.Delete();
                    }
                }
                catch
                {
                    // Property didn't exist; that's fine.
                }
                try
                {
                    // The plain property is removed as well, so only one form of the key exists
                    // after the write.
                    DocumentProperty existingValue = docProps[key];
                    existingValue?.Delete();
                }
                catch
                {
                }

                if (value.Length > MaxPropertyValueLength)
                {
                    // For 450 characters, 450 / 200.0 = 2.25 rounds up to 3 parts: characters
                    // 0–199, 200–399 and 400–449.
                    int chunkCount = (int)Math.Ceiling(value.Length / (double)MaxPropertyValueLength);
                    // An Add that fails throws to the caller, which then reports the write as
                    // failed instead of believing a partial or missing value was stored.
                    docProps.Add(
                        key + ChunkCountSuffix,
                        false,
                        MsoDocProperties.msoPropertyTypeString,
                        chunkCount.ToString(),
                        Type.Missing);

                    for (int index = 0; index < chunkCount; index++)
                    {
                        int from = index * MaxPropertyValueLength;
                        int length = Math.Min(MaxPropertyValueLength, value.Length - from);
                        string chunk = value.Substring(from, length);
                        docProps.Add(
                            key + ChunkSuffix + index,
                            false,
                            MsoDocProperties.msoPropertyTypeString,
                            chunk,
                            Type.Missing);
                    }
                }
                else
                {
                    // Values of 200 characters or fewer, including a null value turned empty, go
                    // under the key itself as a plain, unlinked string property.
                    docProps.Add(
                        key,
                        false,
                        MsoDocProperties.msoPropertyTypeString,
                        value,
                        Type.Missing);
                }
            }
        }

        // ================================================================
        //  Workbook resolution
        // ================================================================

        private Workbook ActiveWorkbookOrNull()
        {
            try
            {
                // Any exception while reaching the active workbook becomes null, so callers only
                // have to test for null.
                return _addIn.Application.ActiveWorkbook;
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
