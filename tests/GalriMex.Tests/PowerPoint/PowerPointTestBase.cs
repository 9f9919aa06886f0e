/*
 * Shared helpers for the PowerPoint tests. Send wraps a payload into a numbered page message, and
 * Deck builds a .pptx from the blank document resource out of the strings that Slide, Sp and Table
 * produce. Slides reads a saved deck back as one line per slide. A slide tag travels through Slide
 * as a placeholder r:id, which Deck turns into a real tag part and relationship, so Slide output
 * is only valid inside a Deck call.
 */
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.NetworkInformation;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using GalriMex.Office.Shared.Utilities;
using GalriMex.Tests.Shared;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace GalriMex.Tests.PowerPoint
{
    /// <summary>
    /// Page messages for the PowerPoint add-in, and small decks: the shared blank deck with slides
    /// of named shapes, tables and tags (a tag is written "name=value").
    /// </summary>
    public abstract class PowerPointTestBase : SharedTestBase
    {
        private const string Ns = "xmlns:a=\"http://schemas.openxmlformats.org/drawingml/2006/main\" xmlns:r=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships\" xmlns:p=\"http://schemas.openxmlformats.org/presentationml/2006/main\"";
        private static readonly XNamespace P = "http://schemas.openxmlformats.org/presentationml/2006/main";
        private static readonly XNamespace A = "http://schemas.openxmlformats.org/drawingml/2006/main";
        private static readonly XNamespace R = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
        private static readonly XNamespace Rel = "http://schemas.openxmlformats.org/package/2006/relationships";
        /// <summary>
        /// Counts message ids for Send; xUnit makes a new instance for each test, so ids start at 1
        /// in every test.
        /// </summary>
        private int _id;

        /// <summary>The save check lets every save through when no network is up.</summary>
        protected static bool Online => NetworkInterface.GetIsNetworkAvailable();

        /// <summary>A message from the page; the payload may quote with ' for ".</summary>
        protected JObject Send(HostSession session, string action, string payload = "{}") =>
            session.Page(new JObject { ["id"] = (++_id).ToString(), ["action"] = action, ["payload"] = JObject.Parse(payload.Replace('\'', '"')) }.ToString(Formatting.None));

        /// <summary>
        /// The box is 1270000 by 635000 EMU, 100 by 50 pt, and the shape's tag goes in nvPr.
        /// </summary>
        protected static string Sp(string name, string text, string tag = null) =>
            $"<p:sp><p:nvSpPr><p:cNvPr id=\"2\" name=\"{name}\"/><p:cNvSpPr/><p:nvPr>{Tag(tag)}</p:nvPr></p:nvSpPr><p:spPr><a:xfrm><a:off x=\"0\" y=\"0\"/><a:ext cx=\"1270000\" cy=\"635000\"/></a:xfrm></p:spPr>"
            + $"<p:txBody><a:bodyPr/><a:p><a:r><a:t>{text}</a:t></a:r></a:p></p:txBody></p:sp>";

        /// <summary>
        /// A frame whose only row is the header, with one 914400 EMU column per header cell:
        /// Table("Lines", "Item", "Qty") gives two columns and the row Item|Qty.
        /// </summary>
        protected static string Table(string name, params string[] header) =>
            $"<p:graphicFrame><p:nvGraphicFramePr><p:cNvPr id=\"3\" name=\"{name}\"/><p:cNvGraphicFramePr/><p:nvPr/></p:nvGraphicFramePr><p:xfrm><a:off x=\"0\" y=\"0\"/><a:ext cx=\"1828800\" cy=\"370000\"/></p:xfrm>"
            + "<a:graphic><a:graphicData uri=\"http://schemas.openxmlformats.org/drawingml/2006/table\"><a:tbl><a:tblGrid>" + string.Concat(header.Select(h => "<a:gridCol w=\"914400\"/>"))
            + "</a:tblGrid><a:tr h=\"370000\">" + string.Concat(header.Select(h => $"<a:tc><a:txBody><a:bodyPr/><a:p><a:r><a:t>{h}</a:t></a:r></a:p></a:txBody></a:tc>")) + "</a:tr></a:tbl></a:graphicData></a:graphic></p:graphicFrame>";

        protected static string Slide(string tag, params string[] shapes) =>
            $"<p:sld {Ns}><p:cSld><p:spTree><p:nvGrpSpPr><p:cNvPr id=\"1\" name=\"\"/><p:cNvGrpSpPr/><p:nvPr/></p:nvGrpSpPr><p:grpSpPr/>{string.Concat(shapes)}</p:spTree>{Tag(tag)}</p:cSld></p:sld>";

        /// <summary>Writes a .pptx with the given slides (each with its tag parts) and returns its path.</summary>
        protected static string Deck(string path, params string[] slides)
        {
            // The blank deck's parts are kept as text, so edits are string replacements and new
            // parts are added to this map.
            var parts = new Dictionary<string, string>();
            using (var blank = new ZipArchive(new MemoryStream(BlankDocumentResources.GetBytes("powerpoint"))))
                foreach (var entry in blank.Entries)
                    using (var reader = new StreamReader(entry.Open())) parts[entry.FullName] = reader.ReadToEnd();
            // These collect the entries spliced into the blank's lists after the loop; tags
            // numbers tag parts across all slides, so their names never clash.
            string types = "", slideRels = "", ids = "";
            int tags = 0;
            for (int i = 1; i <= slides.Length; i++)
            {
                var rels = new StringBuilder(RelXml("rId1", "slideLayout", "../slideLayouts/slideLayout1.xml"));
                // The name is taken up to the first '=', so r:id="tag:Field=Manager" writes a tag
                // named Field with val Manager and, as the deck's first tag, becomes r:id="rIdT1".
                parts[$"ppt/slides/slide{i}.xml"] = Regex.Replace(slides[i - 1], "r:id=\"tag:([^=]*)=([^\"]*)\"", m =>
                {
                    parts[$"ppt/tags/tag{++tags}.xml"] = $"<p:tagLst {Ns}><p:tag name=\"{m.Groups[1].Value}\" val=\"{m.Groups[2].Value}\"/></p:tagLst>";
                    types += $"<Override PartName=\"/ppt/tags/tag{tags}.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.presentationml.tags+xml\"/>";
                    rels.Append(RelXml("rIdT" + tags, "tags", $"../tags/tag{tags}.xml"));
                    return $"r:id=\"rIdT{tags}\"";
                });
                parts[$"ppt/slides/_rels/slide{i}.xml.rels"] = $"<Relationships xmlns=\"{Rel.NamespaceName}\">{rels}</Relationships>";
                // The blank deck already registers slide1, so the first slide only replaces that
                // part and its relationships; with no slides, the blank's own slide stays.
                if (i == 1) continue;
                types += $"<Override PartName=\"/ppt/slides/slide{i}.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.presentationml.slide+xml\"/>";
                slideRels += RelXml("rIdS" + i, "slide", $"slides/slide{i}.xml");
                // 255 + i gives 257, 258, ... for slides 2, 3, ...; slide ids must be at least
                // 256.
                ids += $"<p:sldId id=\"{255 + i}\" r:id=\"rIdS{i}\"/>";
            }
            parts["[Content_Types].xml"] = parts["[Content_Types].xml"].Replace("</Types>", types + "</Types>");
            parts["ppt/_rels/presentation.xml.rels"] = parts["ppt/_rels/presentation.xml.rels"].Replace("</Relationships>", slideRels + "</Relationships>");
            parts["ppt/presentation.xml"] = parts["ppt/presentation.xml"].Replace("</p:sldIdLst>", ids + "</p:sldIdLst>");
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // ZipFile.Open in Create mode fails on an existing file, so an earlier deck at the
            // path is removed first.
            File.Delete(path);
            using (var zip = ZipFile.Open(path, ZipArchiveMode.Create))
                foreach (var part in parts)
                    using (var writer = new StreamWriter(zip.CreateEntry(part.Key).Open())) writer.Write(part.Value);
            return path;
        }

        /// <summary>
        /// The slides of a saved .pptx in their order, each as "tag: name=text; ..." (a table's rows
        /// "a|b/c|d", a picture "[picture]").
        /// </summary>
        protected static List<string> Slides(string path)
        {
            using (var zip = ZipFile.OpenRead(path))
            {
                XDocument Xml(string part) => XDocument.Load(zip.GetEntry(part).Open());
                // Maps each relationship Id to its target resolved against the part's folder; a
                // part with no .rels entry gives an empty map.
                Dictionary<string, string> Rels(string part) => zip.GetEntry(Regex.Replace(part, "([^/]+)$", "_rels/$1.rels")) is ZipArchiveEntry e
                    ? XDocument.Load(e.Open()).Root.Elements(Rel + "Relationship").ToDictionary(r => (string)r.Attribute("Id"), r => Path.GetFullPath(Path.Combine("/" + Path.GetDirectoryName(part), (string)r.Attribute("Target"))).TrimStart('/'))
                    : new Dictionary<string, string>();
                // Rows give cells joined by | and rows by /, each cell read by this same function.
                // Without rows, runs are concatenated and paragraphs joined by \r, as in
                // Item|Qty/Bolt|10/Nut|20.
                string Text(XElement e) => string.Join("/", e.Descendants(A + "tr").Select(tr => string.Join("|", tr.Elements(A + "tc").Select(Text))).DefaultIfEmpty(string.Join("\r", e.Descendants(A + "p").Select(p => string.Concat(p.Descendants(A + "t").Select(t => t.Value))))));
                var slideParts = Rels("ppt/presentation.xml");
                // Slides come in sldId order, each r:id looked up in the presentation's
                // relationships.
                return Xml("ppt/presentation.xml").Descendants(P + "sldId").Select(id =>
                {
                    string part = slideParts[(string)id.Attribute(R + "id")];
                    XElement data = Xml(part).Root.Element(P + "cSld");
                    // Only the first tag's val is shown, so Section=Intro prints as Intro; an
                    // untagged slide prints -.
                    string tag = data.Element(P + "custDataLst")?.Element(P + "tags") is XElement t ? (string)Xml(Rels(part)[(string)t.Attribute(R + "id")]).Root.Element(P + "tag").Attribute("val") : "-";
                    return tag + ": " + string.Join("; ", data.Element(P + "spTree").Elements().Where(s => s.Name != P + "nvGrpSpPr" && s.Name != P + "grpSpPr")
                        .Select(s => (string)s.Descendants(P + "cNvPr").First().Attribute("name") + "=" + (s.Name == P + "pic" ? "[picture]" : Text(s))));
                }).ToList();
            }
        }

        /// <summary>
        /// The placeholder is not a relationship id until Deck rewrites it.
        /// </summary>
        private static string Tag(string tag) => tag == null ? "" : $"<p:custDataLst><p:tags r:id=\"tag:{tag}\"/></p:custDataLst>";

        private static string RelXml(string id, string type, string target) =>
            $"<Relationship Id=\"{id}\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/{type}\" Target=\"{target}\"/>";
    }
}
