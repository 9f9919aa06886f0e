using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Xml.Linq;

namespace GalriMex.Office.Shared.LocalRepository
{
    /// <summary>
    /// Best-effort, dependency-free writer for a document's
    /// docProps/custom.xml custom document properties.
    ///
    /// It writes a docProps/custom.xml part with typed lpwstr property values,
    /// plus the [Content_Types].xml override and _rels/.rels package
    /// relationship Office resolves the part through. It mutates existing
    /// containers in place (raw XML, no library dependency), skips containers
    /// whose extension it does not recognize, and logs a trace line when a
    /// file cannot be rewritten.
    /// </summary>
    public static class OoxmlCustomPropertyWriter
    {
        /// <summary>
        /// Matching ignores case, so ".DOCX" is accepted. Only ZIP-based OOXML containers are
        /// listed.
        /// </summary>
        private static readonly HashSet<string> SupportedExtensions = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            ".docx", ".docm", ".dotx", ".dotm",
            ".xlsx", ".xlsm", ".xltx", ".xltm",
            ".pptx", ".pptm", ".potx", ".potm", ".ppsx", ".ppsm"
        };

        private static readonly XNamespace CustomNs =
            "http://schemas.openxmlformats.org/officeDocument/2006/custom-properties";
        private static readonly XNamespace VtNs =
            "http://schemas.openxmlformats.org/officeDocument/2006/docPropsVTypes";
        private static readonly XNamespace ContentTypesNs =
            "http://schemas.openxmlformats.org/package/2006/content-types";
        private static readonly XNamespace RelationshipsNs =
            "http://schemas.openxmlformats.org/package/2006/relationships";

        /// <summary>True when the file extension is an OOXML container the writer can patch.</summary>
        public static bool IsSupported(string path)
        {
            return !string.IsNullOrEmpty(path)
                && SupportedExtensions.Contains(Path.GetExtension(path) ?? string.Empty);
        }

        /// <summary>
        /// Stamps <paramref name="properties"/> into the OOXML container at
        /// <paramref name="path"/>, upserting by property name into
        /// docProps/custom.xml (creating the part and its content-types /
        /// package-relationship registrations when missing). Unsupported
        /// containers and files that cannot be rewritten are left untouched.
        /// </summary>
        public static void TryWriteProperties(string path, IDictionary<string, string> properties)
        {
            if (string.IsNullOrEmpty(path) || properties == null || properties.Count == 0) return;
            if (!IsSupported(path)) return;

            try
            {
                WriteProperties(path, properties);
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine(
                    "[GalriMex] OoxmlCustomPropertyWriter: failed to stamp " + path + ": " + ex);
            }
        }

        private static void WriteProperties(string path, IDictionary<string, string> properties)
        {
            // In Update mode, entry changes are written back to the file when the archive is
            // disposed.
            using (var archive = ZipFile.Open(path, ZipArchiveMode.Update))
            {
                var customEntry = archive.GetEntry("docProps/custom.xml");
                XDocument customDoc;
                if (customEntry != null)
                {
                    using (var stream = customEntry.Open())
                    {
                        customDoc = XDocument.Load(stream);
                    }
                }
                else
                {
                    customDoc = new XDocument(new XElement(CustomNs + "Properties"));
                }

                EnsureCustomRoot(customDoc);
                UpsertProperties(customDoc, properties);
                EnsureContentType(archive);
                EnsurePackageRelationship(archive);

                // The old entry is removed only now, once nothing above can throw and leave the
                // package saved without it. CreateEntry would otherwise add a second entry with the
                // same name.
                customEntry?.Delete();
                using (var stream = archive.CreateEntry("docProps/custom.xml", CompressionLevel.Optimal).Open())
                {
                    customDoc.Save(stream);
                }
            }
        }

        private static void EnsureCustomRoot(XDocument doc)
        {
            // A part whose root is not custom-properties Properties is discarded entirely and
            // replaced with an empty root.
            if (doc.Root == null || doc.Root.Name != CustomNs + "Properties")
            {
                doc.RemoveNodes();
                doc.Add(new XElement(CustomNs + "Properties"));
            }
            // Bind the docPropsVTypes prefix on the root so the typed
            // lpwstr values serialize with it instead of inline xmlns
            // declarations.
            doc.Root.SetAttributeValue(XNamespace.Xmlns + "vt", VtNs.NamespaceName);
        }

        private static void UpsertProperties(XDocument doc, IDictionary<string, string> properties)
        {
            foreach (var property in properties)
            {
                // Existing properties with a matching name (ignoring case) are removed first. The
                // re-added ones then take fresh pids at the end.
                doc.Root.Elements(CustomNs + "property")
                    .FirstOrDefault(e => string.Equals(
                        (string)e.Attribute("name"), property.Key, StringComparison.OrdinalIgnoreCase))
                    ?.Remove();
            }

            // pids continue after the highest existing one (custom
            // document property ids start at 2).
            var nextPid = doc.Root.Elements(CustomNs + "property")
                .Select(e => (int?)e.Attribute("pid") ?? 1)
                .DefaultIfEmpty(1)
                .Max() + 1;

            foreach (var property in properties)
            {
                doc.Root.Add(new XElement(CustomNs + "property",
                    new XAttribute("fmtid", "{D5CDD505-2E9C-101B-9397-08002B2CF9AE}"),
                    new XAttribute("pid", nextPid++),
                    new XAttribute("name", property.Key),
                    new XElement(VtNs + "lpwstr", property.Value ?? string.Empty)));
            }
        }

        private static void EnsureContentType(ZipArchive archive)
        {
            var entry = archive.GetEntry("[Content_Types].xml");
            // A package without [Content_Types].xml is left as it is.
            if (entry == null) return;

            XDocument doc;
            using (var stream = entry.Open())
            {
                doc = XDocument.Load(stream);
            }

            // OPC part names compare case-insensitively, so "/DocProps/Custom.xml" counts as
            // declared.
            var alreadyDeclared = doc.Root.Elements(ContentTypesNs + "Override")
                .Any(e => string.Equals((string)e.Attribute("PartName"), "/docProps/custom.xml",
                    StringComparison.OrdinalIgnoreCase));
            if (!alreadyDeclared)
            {
                doc.Root.Add(new XElement(ContentTypesNs + "Override",
                    new XAttribute("PartName", "/docProps/custom.xml"),
                    new XAttribute("ContentType",
                        "application/vnd.openxmlformats-officedocument.custom-properties+xml")));

                // The entry is rewritten only when an override was added.
                entry.Delete();
                using (var stream = archive.CreateEntry("[Content_Types].xml", CompressionLevel.Optimal).Open())
                {
                    doc.Save(stream);
                }
            }
        }

        private static void EnsurePackageRelationship(ZipArchive archive)
        {
            var entry = archive.GetEntry("_rels/.rels");
            if (entry == null) return;

            XDocument doc;
            using (var stream = entry.Open())
            {
                doc = XDocument.Load(stream);
            }

            var alreadyDeclared = doc.Root.Elements(RelationshipsNs + "Relationship")
                .Any(e => string.Equals((string)e.Attribute("Type"),
                    "http://schemas.openxmlformats.org/officeDocument/2006/relationships/custom-properties",
                    StringComparison.OrdinalIgnoreCase));
            if (!alreadyDeclared)
            {
                // Worked example: Ids rId1, rId3 and rIdX (X parses as 0) give rId4. Ids not
                // starting with "rId" are ignored. With none, the new Id is rId1.
                var nextId = 1;
                var existingIds = doc.Root.Elements(RelationshipsNs + "Relationship")
                    .Select(e => (string)e.Attribute("Id") ?? string.Empty)
                    .Where(id => id.StartsWith("rId", StringComparison.OrdinalIgnoreCase))
                    .Select(id => int.TryParse(id.Substring(3), out var n) ? n : 0);
                if (existingIds.Any()) nextId = existingIds.Max() + 1;

                doc.Root.Add(new XElement(RelationshipsNs + "Relationship",
                    new XAttribute("Id", "rId" + nextId),
                    new XAttribute("Type",
                        "http://schemas.openxmlformats.org/officeDocument/2006/relationships/custom-properties"),
                    new XAttribute("Target", "docProps/custom.xml")));

                entry.Delete();
                using (var stream = archive.CreateEntry("_rels/.rels", CompressionLevel.Optimal).Open())
                {
                    doc.Save(stream);
                }
            }
        }
    }
}
