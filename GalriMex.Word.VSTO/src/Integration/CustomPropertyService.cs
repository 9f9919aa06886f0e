/*
 * Reads and writes a Word document's custom document properties as a case-insensitive string
 * dictionary. Any value longer than 200 characters is split across several properties and joined
 * again on read. A long value named X is stored as X__chunkCount, holding the count, plus
 * X__chunk0, X__chunk1 and so on. WriteProperties deletes both the plain and the split form of a
 * key before adding the new one. When the profile schema is requested and missing, ReadProperties
 * builds one from {{NAME}} placeholders in the body without storing it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using WordInterop = Microsoft.Office.Interop.Word;
using MsoDocProps = Microsoft.Office.Core.DocumentProperties;
using MsoDocProp = Microsoft.Office.Core.DocumentProperty;
using MsoPropertyType = Microsoft.Office.Core.MsoDocProperties;

namespace GalriMex.Word.VSTO.Integration
{
    public class CustomPropertyService
    {
        private readonly ThisAddIn _addIn;
        /// <summary>
        /// Values up to this length are stored as one property. Longer ones are split into pieces
        /// of this size.
        /// </summary>
        private const int MaxPropertyValueLength = 200;
        private const string ChunkCountSuffix = "__chunkCount";
        private const string ChunkSuffix = "__chunk";

        public CustomPropertyService(ThisAddIn addIn)
        {
            _addIn = addIn;
        }

        /// <summary>
        /// Returns an empty dictionary when there is no active document, because
        /// ActiveDocumentOrNull turns lookup failures into null.
        /// </summary>
        public IDictionary<string, string> ReadProperties(IEnumerable<string> keys = null)
        {
            return ReadProperties(ActiveDocumentOrNull(), keys);
        }

        public IDictionary<string, string> ReadProperties(WordInterop.Document document, IEnumerable<string> keys = null)
        {
            var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (document == null)
            {
                return result;
            }

            // A null keys argument returns every property. Otherwise names are matched without
            // regard to case.
            var requestedKeys = keys != null ? new HashSet<string>(keys, StringComparer.OrdinalIgnoreCase) : null;
            var props = (MsoDocProps)document.CustomDocumentProperties;
            var rawProps = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (MsoDocProp prop in props)
            {
                // Every value is flattened to its string form, with null becoming empty, so
                // non-string properties also come back as text.
                rawProps[prop.Name] = prop.Value?.ToString() ?? string.Empty;
            }

            var chunkedKeysToSkip = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // The first pass joins X__chunk0 through X__chunk{count-1} in index order for each
            // X__chunkCount entry. Example: count "3" with chunks of 200, 200 and 50 characters
            // yields one 450-character value under X. A missing chunk index is skipped.
            foreach (var kv in rawProps)
            {
                if (!kv.Key.EndsWith(ChunkCountSuffix, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                var baseName = kv.Key.Substring(0, kv.Key.Length - ChunkCountSuffix.Length);
                chunkedKeysToSkip.Add(kv.Key);

                // The count key is already marked to skip. When it does not parse, its X__chunkN
                // entries are not marked and come through under their own names in the second
                // pass.
                if (!int.TryParse(kv.Value, out var chunkCount))
                {
                    continue;
                }

                var sb = new StringBuilder();
                for (var i = 0; i < chunkCount; i++)
                {
                    var chunkKey = baseName + ChunkSuffix + i;
                    chunkedKeysToSkip.Add(chunkKey);
                    if (rawProps.TryGetValue(chunkKey, out var chunk))
                    {
                        sb.Append(chunk);
                    }
                }

                // Chunk keys are marked for skipping even when X was not requested, so they never
                // appear in the result as separate names.
                if (requestedKeys == null || requestedKeys.Contains(baseName))
                {
                    result[baseName] = sb.ToString();
                }
            }

            // The second pass copies the remaining plain properties. Because it runs after the
            // first, a plain property named X overwrites a reassembled X.
            foreach (var kv in rawProps)
            {
                if (chunkedKeysToSkip.Contains(kv.Key))
                {
                    continue;
                }

                if (requestedKeys != null && !requestedKeys.Contains(kv.Key))
                {
                    continue;
                }

                result[kv.Key] = kv.Value;
            }

            // Auto-synthesize a DSL schema from document placeholders
            // ({{NAME}}) if this is a brand-new document that has
            // not yet had an import DSL written to it.
            if (requestedKeys == null || requestedKeys.Contains("GalriMex_DocumentProfileSchema"))
            {
                // A schema is synthesized only when the key is absent or empty. The synthesized
                // JSON is returned to the caller but not written to the document.
                if (!result.TryGetValue("GalriMex_DocumentProfileSchema", out var currentSchemaJson) ||
                    string.IsNullOrEmpty(currentSchemaJson))
                {
                    var synthesized = SynthesizeSchemaFromDocumentPlaceholders(document);
                    if (!string.IsNullOrEmpty(synthesized))
                    {
                        result["GalriMex_DocumentProfileSchema"] = synthesized;
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Scans the document body for <c>{{NAME}}</c> placeholder tokens and
        /// auto-synthesizes a DSL v1.0 schema. This allows a brand-new empty
        /// document with standard <c>{{RECORD_ID}}</c> or <c>{{CLIENT_NAME}}</c>
        /// tokens to function as an ad-hoc import template without requiring a
        /// manually written schema JSON.
        /// </summary>
        private static string SynthesizeSchemaFromDocumentPlaceholders(WordInterop.Document document)
        {
            if (document == null)
            {
                return null;
            }

            var placeholders = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Matches tokens such as {{RECORD_ID}} or {{ client-name }}: letters, digits,
            // underscore and hyphen, with optional spaces inside the braces that are not captured.
            var regex = new Regex(@"\{\{\s*([A-Za-z0-9_\-]+)\s*\}\}");

            try
            {
                var text = document.Content?.Text;
                if (!string.IsNullOrEmpty(text) && text.Contains("{{"))
                {
                    var matches = regex.Matches(text);
                    foreach (Match m in matches)
                    {
                        if (m.Success && m.Groups.Count > 1)
                        {
                            // The set ignores case, so {{client_name}} and {{CLIENT_NAME}} become
                            // one field, keeping the first spelling added.
                            placeholders.Add(m.Groups[1].Value.Trim());
                        }
                    }
                }
            }
            catch
            {
                // Ignore Content reading errors.
            }

            // No placeholders, or a failure reading the content, means no schema is synthesized.
            if (placeholders.Count == 0)
            {
                return null;
            }

            var fields = new List<object>();
            var order = 0;
            foreach (var key in placeholders)
            {
                var trimmedKey = key.Trim();
                // Separators become spaces before title-casing. ToTitleCase leaves all-capital
                // words as they are, so RECORD_ID gives "RECORD ID" while record_id gives "Record
                // Id".
                var label = CultureInfo.CurrentCulture.TextInfo.ToTitleCase(
                    trimmedKey.Replace('_', ' ').Replace('-', ' '));

                fields.Add(new
                {
                    key = trimmedKey,
                    label,
                    section = "Data",
                    required = false,
                    isTable = false,
                    order,
                    placeholderName = trimmedKey,
                });
                // order numbers the fields 0, 1, 2 and so on in the set's enumeration order.
                order++;
            }

            // The JSON carries version "1.0", a fixed template name and the field list. Every
            // field is optional, non-table and in the "Data" section.
            return JsonConvert.SerializeObject(new
            {
                version = "1.0",
                templateName = "Document Placeholders",
                fields,
            });
        }

        /// <summary>
        /// Unlike reading, writing needs a document and throws InvalidOperationException when there
        /// is none.
        /// </summary>
        public void WriteProperties(IDictionary<string, string> properties)
        {
            var doc = ActiveDocumentOrNull();
            if (doc == null)
            {
                throw new InvalidOperationException("No active document to stamp properties on.");
            }

            WriteProperties(doc, properties);
        }

        public void WriteProperties(WordInterop.Document document, IDictionary<string, string> properties)
        {
            if (document == null)
            {
                throw new InvalidOperationException("No document provided to stamp properties on.");
            }

            var props = (MsoDocProps)document.CustomDocumentProperties;
            foreach (var kv in properties)
            {
                // Empty names are skipped. A null value is written as an empty string.
                if (string.IsNullOrEmpty(kv.Key))
                {
                    continue;
                }

                var value = kv.Value ?? string.Empty;
                // Both forms are removed first, so a value that changes between short and long
                // leaves no stale properties. A split value that gets shorter leaves no extra
                // chunks behind.
                RemoveIfExists(props, kv.Key);
                RemoveChunksIfExist(props, kv.Key);

                // Exactly 200 characters still fits in one property. 201 characters become two
                // chunks of 200 and 1.
                if (value.Length <= MaxPropertyValueLength)
                {
                    props.Add(kv.Key, false, MsoPropertyType.msoPropertyTypeString, value, Type.Missing);
                }
                else
                {
                    // Example: 450 characters gives Ceiling(2.25) = 3 chunks covering characters
                    // 0-199, 200-399 and 400-449, with the last 50 long.
                    var chunkCount = (int)Math.Ceiling(value.Length / (double)MaxPropertyValueLength);
                    props.Add(kv.Key + ChunkCountSuffix, false, MsoPropertyType.msoPropertyTypeString, chunkCount.ToString(), Type.Missing);
                    for (var i = 0; i < chunkCount; i++)
                    {
                        var start = i * MaxPropertyValueLength;
                        var length = Math.Min(MaxPropertyValueLength, value.Length - start);
                        props.Add(
                            kv.Key + ChunkSuffix + i,
                            false,
                            MsoPropertyType.msoPropertyTypeString,
                            value.Substring(start, length),
                            Type.Missing);
                    }
                }
            }
        }

        private static void RemoveIfExists(MsoDocProps props, string name)
        {
            // Name matching ignores case and stops at the first match. Returning right after
            // Delete also avoids continuing to enumerate the collection after changing it.
            foreach (MsoDocProp prop in props)
            {
                if (string.Equals(prop.Name, name, StringComparison.OrdinalIgnoreCase))
                {
                    prop.Delete();
                    return;
                }
            }
        }

        private static void RemoveChunksIfExist(MsoDocProps props, string baseName)
        {
            RemoveIfExists(props, baseName + ChunkCountSuffix);
            // Deletes X__chunk0, X__chunk1 and so on up to the first index that does not exist, so
            // chunks after a gap in the numbering are left in place.
            for (var i = 0; PropertyExists(props, baseName + ChunkSuffix + i); i++)
            {
                RemoveIfExists(props, baseName + ChunkSuffix + i);
            }
        }

        private static bool PropertyExists(MsoDocProps props, string name)
        {
            foreach (MsoDocProp prop in props)
            {
                if (string.Equals(prop.Name, name, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }

        private WordInterop.Document ActiveDocumentOrNull()
        {
            try
            {
                var application = _addIn.Application;
                // Checking Documents.Count first avoids reading ActiveDocument when nothing is
                // open. Any failure while reading also yields null.
                if (application == null || application.Documents.Count == 0)
                {
                    return null;
                }
                return application.ActiveDocument;
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
