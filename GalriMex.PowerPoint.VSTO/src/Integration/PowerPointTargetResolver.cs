/*
 * Finds the shapes in a presentation that a DocumentTarget refers to, searching every slide, or
 * only slides with a matching tag, and descending into groups. ResolveTarget tries three lookups
 * in turn: by target name, by field name, and by {{FieldName}} text. It stops at the first lookup
 * that yields anything. Name lookups check each shape's name and then its tags, while the text
 * lookup checks the shape's text. Comparisons ignore case, and a shape that throws while being
 * read is skipped.
 */
namespace GalriMex.PowerPoint.VSTO.Integration;

using Microsoft.Office.Core;
using Microsoft.Office.Interop.PowerPoint;
using GalriMex.Office.Shared.Models;

/// <summary>
/// One matched shape together with the slide it is on. MatchReason records which test matched:
/// "ShapeName", "ShapeTag" or "TextPlaceholder".
/// </summary>
public class ResolvedShapeTarget
{
    public Microsoft.Office.Interop.PowerPoint.Shape Shape { get; set; }
    public Slide Slide { get; set; }
    /// <summary>
    /// The slide's 1-based position; for a shape inside a group, this is the slide that holds the
    /// group.
    /// </summary>
    public int SlideIndex { get; set; }
    public string MatchReason { get; set; }
}

public class PowerPointTargetResolver
{
    private readonly Presentation _presentation;

    public PowerPointTargetResolver(Presentation presentation)
    {
        _presentation = presentation;
    }

    public System.Collections.Generic.IEnumerable<ResolvedShapeTarget> ResolveTarget(DocumentTarget target)
    {
        var matches = new System.Collections.Generic.List<ResolvedShapeTarget>();
        if (_presentation == null || target == null) return matches;

        if (!string.IsNullOrEmpty(target.Target))
        {
            foreach (var m in FindShapesByNameOrTag(target.Target, target.SlideTag))
            {
                matches.Add(m);
            }
        }

        // The field name is tried only when the target name matched nothing. Every match of a
        // successful lookup is kept, so several shapes can be returned.
        if (matches.Count == 0 && !string.IsNullOrEmpty(target.FieldName))
        {
            foreach (var m in FindShapesByNameOrTag(target.FieldName, target.SlideTag))
            {
                matches.Add(m);
            }
        }

        if (matches.Count == 0 && !string.IsNullOrEmpty(target.FieldName))
        {
            // For FieldName "client" the marker is "{{client}}". It is found regardless of case
            // but with no spaces inside the braces, so "{{ client }}" does not match.
            var fallbackMarker = "{{" + target.FieldName + "}}";
            foreach (var m in FindShapesContainingText(fallbackMarker, target.SlideTag))
            {
                matches.Add(m);
            }
        }

        return matches;
    }

    public System.Collections.Generic.IEnumerable<ResolvedShapeTarget> FindShapesByNameOrTag(string nameOrTag, string slideTagFilter = null)
    {
        var matches = new System.Collections.Generic.List<ResolvedShapeTarget>();
        if (string.IsNullOrEmpty(nameOrTag)) return matches;

        for (int slideIdx = 1; slideIdx <= _presentation.Slides.Count; slideIdx++)
        {
            var slide = _presentation.Slides[slideIdx];
            // A slide whose tags don't satisfy the filter is skipped along with all its shapes.
            if (!MatchesSlideFilter(slide, slideTagFilter)) continue;

            foreach (object shapeObj in slide.Shapes)
            {
                var shape = (Microsoft.Office.Interop.PowerPoint.Shape)shapeObj;
                InspectShapeByNameOrTag(shape, slide, slideIdx, nameOrTag, matches);
            }
        }
        return matches;
    }

    public System.Collections.Generic.IEnumerable<ResolvedShapeTarget> FindShapesContainingText(string textMarker, string slideTagFilter = null)
    {
        var matches = new System.Collections.Generic.List<ResolvedShapeTarget>();
        if (string.IsNullOrEmpty(textMarker)) return matches;

        for (int slideIdx = 1; slideIdx <= _presentation.Slides.Count; slideIdx++)
        {
            var slide = _presentation.Slides[slideIdx];
            if (!MatchesSlideFilter(slide, slideTagFilter)) continue;

            foreach (object shapeObj in slide.Shapes)
            {
                var shape = (Microsoft.Office.Interop.PowerPoint.Shape)shapeObj;
                InspectShapeByTextContent(shape, slide, slideIdx, textMarker, matches);
            }
        }
        return matches;
    }

    private static bool MatchesSlideFilter(Slide slide, string slideTagFilter)
    {
        // A slide passes when any tag's name or value equals the filter. A slide whose tags can't
        // be read is excluded rather than included.
        if (string.IsNullOrEmpty(slideTagFilter)) return true;
        try
        {
            var tags = slide.Tags;
            for (int i = 1; i <= tags.Count; i++)
            {
                var k = tags.Name(i);
                var v = tags.Value(i);
                if (string.Equals(k, slideTagFilter, System.StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(v, slideTagFilter, System.StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
        }
        catch { /* tags unavailable */ }
        return false;
    }

    private static void InspectShapeByNameOrTag(Microsoft.Office.Interop.PowerPoint.Shape shape, Slide slide, int slideIdx, string query, System.Collections.Generic.List<ResolvedShapeTarget> matches)
    {
        if (shape == null) return;

        // An exception from a shape ends its check, including any remaining group members, but
        // matches already added stay in the list.
        try
        {
            // A shape whose name matches is not also checked by tag, and the tag loop stops at the
            // first hit, so each shape is added at most once.
            if (string.Equals(shape.Name, query, System.StringComparison.OrdinalIgnoreCase))
            {
                matches.Add(new ResolvedShapeTarget { Shape = shape, Slide = slide, SlideIndex = slideIdx, MatchReason = "ShapeName" });
            }
            else
            {
                // Scan shape tags by name or value
                var tags = shape.Tags;
                for (int i = 1; i <= tags.Count; i++)
                {
                    if (string.Equals(tags.Name(i), query, System.StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(tags.Value(i), query, System.StringComparison.OrdinalIgnoreCase))
                    {
                        matches.Add(new ResolvedShapeTarget { Shape = shape, Slide = slide, SlideIndex = slideIdx, MatchReason = "ShapeTag" });
                        break;
                    }
                }
            }

            // Descend into Group Shapes recursively
            if (shape.Type == MsoShapeType.msoGroup)
            {
                // Group members are checked even when the group itself matched, so a group and one
                // of its members can both be returned.
                foreach (object childObj in shape.GroupItems)
                {
                    var childShape = (Microsoft.Office.Interop.PowerPoint.Shape)childObj;
                    InspectShapeByNameOrTag(childShape, slide, slideIdx, query, matches);
                }
            }
        }
        catch { /* corrupted shapes */ }
    }

    private static void InspectShapeByTextContent(Microsoft.Office.Interop.PowerPoint.Shape shape, Slide slide, int slideIdx, string textMarker, System.Collections.Generic.List<ResolvedShapeTarget> matches)
    {
        if (shape == null) return;

        try
        {
            // A shape with text is checked only for the marker. Group members are searched only
            // when the shape itself has no text.
            if (shape.HasTextFrame == Microsoft.Office.Core.MsoTriState.msoTrue &&
                shape.TextFrame.HasText == Microsoft.Office.Core.MsoTriState.msoTrue)
            {
                string text = shape.TextFrame.TextRange.Text;
                // This is a substring match, so the marker can sit anywhere inside longer text.
                if (text.IndexOf(textMarker, System.StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    matches.Add(new ResolvedShapeTarget { Shape = shape, Slide = slide, SlideIndex = slideIdx, MatchReason = "TextPlaceholder" });
                }
            }
            else if (shape.Type == MsoShapeType.msoGroup)
            {
                foreach (object childObj in shape.GroupItems)
                {
                    var childShape = (Microsoft.Office.Interop.PowerPoint.Shape)childObj;
                    InspectShapeByTextContent(childShape, slide, slideIdx, textMarker, matches);
                }
            }
        }
        catch { /* fail safe */ }
    }
}
