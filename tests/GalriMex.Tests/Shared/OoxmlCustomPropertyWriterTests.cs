/*
 * Checks that OoxmlCustomPropertyWriter stamps string custom properties into real blank .docx and
 * .pptx packages, reading each part back straight from the zip. A stamp must create
 * docProps/custom.xml and register it once in [Content_Types].xml and in the package relationships
 * under a new id. A second stamp updates properties by name without registering the part again.
 * Files whose extension is not handled, and bytes that are not a package, are left byte for byte
 * as they were.
 */
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Xml.Linq;
using GalriMex.Office.Shared.LocalRepository;
using GalriMex.Office.Shared.Utilities;
using Xunit;

namespace GalriMex.Tests.Shared
{
    public class OoxmlCustomPropertyWriterTests : SharedTestBase
    {
        /// <summary>
        /// These are the namespaces of the custom-properties part, its value types and the package
        /// relationships, used to pick elements out of the parsed parts.
        /// </summary>
        private static readonly XNamespace Custom = "http://schemas.openxmlformats.org/officeDocument/2006/custom-properties";
        private static readonly XNamespace Vt = "http://schemas.openxmlformats.org/officeDocument/2006/docPropsVTypes";
        private static readonly XNamespace Rels = "http://schemas.openxmlformats.org/package/2006/relationships";

        /// <summary>
        /// Opens the package read-only and parses a single part. ZipArchive.GetEntry returns null
        /// for a missing entry, so a missing part makes the test throw instead of passing.
        /// </summary>
        private static XDocument Part(string path, string entry)
        {
            using (var zip = ZipFile.OpenRead(path))
            using (var stream = zip.GetEntry(entry).Open())
                return XDocument.Load(stream);
        }

        [Fact]
        public void StampsCustomPropertiesIntoRealDocx()
        {
            var path = Blank("word", "a.docx");

            OoxmlCustomPropertyWriter.TryWriteProperties(path, new Dictionary<string, string>
            {
                ["GalriMex_RecordId"] = "R1",
                ["CyreZo_Client"] = "ACME"
            });

            // Each property's name attribute maps to its vt:lpwstr text, which shows that every
            // value is stored as a string.
            var props = Part(path, "docProps/custom.xml").Root.Elements(Custom + "property")
                .ToDictionary(p => (string)p.Attribute("name"), p => p.Element(Vt + "lpwstr").Value);
            Assert.Equal(new Dictionary<string, string> { ["GalriMex_RecordId"] = "R1", ["CyreZo_Client"] = "ACME" }, props);
            Assert.Contains(Part(path, "[Content_Types].xml").Root.Elements(),
                e => (string)e.Attribute("PartName") == "/docProps/custom.xml");
            // The blank's package relationships are rId1..rId4.
            var rel = Part(path, "_rels/.rels").Root.Elements(Rels + "Relationship")
                .Single(e => (string)e.Attribute("Target") == "docProps/custom.xml");
            // The blank already holds four relationship ids, and the custom part takes the next
            // number after them.
            Assert.Equal("rId5", (string)rel.Attribute("Id"));
        }

        [Fact]
        public void SecondWrite_UpsertsByNameIgnoringCase_WithoutDuplicateRegistrations()
        {
            var path = Blank("powerpoint", "a.pptx");
            OoxmlCustomPropertyWriter.TryWriteProperties(path, new Dictionary<string, string> { ["GalriMex_RecordId"] = "R1", ["Keep"] = "k" });

            // This key differs from the first write only in case, so it replaces that property,
            // spelling included, instead of adding a second one.
            OoxmlCustomPropertyWriter.TryWriteProperties(path, new Dictionary<string, string> { ["galrimex_recordid"] = "R2" });

            var props = Part(path, "docProps/custom.xml").Root.Elements(Custom + "property").ToList();
            // Keep is unchanged and comes first, and the replaced property now sits after it under
            // its new spelling.
            Assert.Equal(new[] { "Keep=k", "galrimex_recordid=R2" }, props.Select(p => p.Attribute("name").Value + "=" + p.Value));
            // pid values must stay unique and at least 2 even after the replace, since
            // custom-property pids in OOXML start at 2.
            Assert.Equal(props.Count, props.Select(p => (int)p.Attribute("pid")).Distinct().Count());
            Assert.True(props.All(p => (int)p.Attribute("pid") >= 2));
            Assert.Single(Part(path, "[Content_Types].xml").Root.Elements(), e => (string)e.Attribute("PartName") == "/docProps/custom.xml");
            Assert.Single(Part(path, "_rels/.rels").Root.Elements(), e => (string)e.Attribute("Target") == "docProps/custom.xml");
        }

        [Theory]
        [InlineData("a.zip", true)]   // unsupported extension
        [InlineData("a.docx", false)] // not a package
        public void LeavesFilesItCannotStampUntouched(string name, bool validPackage)
        {
            // In the .zip case the file is a valid blank Word package, so only its extension keeps
            // it from being stamped. The .docx case has the right extension but four bytes that
            // are not a zip.
            Directory.CreateDirectory(Repo);
            var path = Path.Combine(Repo, name);
            var bytes = validPackage ? BlankDocumentResources.GetBytes("word") : new byte[] { 1, 2, 3, 4 };
            File.WriteAllBytes(path, bytes);

            OoxmlCustomPropertyWriter.TryWriteProperties(path, new Dictionary<string, string> { ["A"] = "1" });

            Assert.Equal(bytes, File.ReadAllBytes(path));
        }
    }
}
