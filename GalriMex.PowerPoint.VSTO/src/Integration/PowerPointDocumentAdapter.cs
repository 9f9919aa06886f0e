/*
 * Connects the shared document contract to PowerPoint's object model for whichever presentation is
 * active when each call is made; no presentation is held between calls. Custom property reads and
 * writes go through CustomPropertyService, so long values are split into chunks and joined again.
 * Value insertion finds shapes with PowerPointTargetResolver and overwrites their text. Most
 * operations quietly do nothing or report failure when no presentation is open, while
 * ExportPdfAsync throws.
 */
namespace GalriMex.PowerPoint.VSTO.Integration;

using System.Linq;
using System.Threading.Tasks;
using Microsoft.Office.Interop.PowerPoint;
using GalriMex.Office.Shared.Contracts;
using GalriMex.Office.Shared.Models;

/// <summary>
/// VSTO adapter for PowerPoint presentations. Implements the cross-platform contract
/// defined in <see cref="IOfficeDocumentAdapter"/> against the Interop.PowerPoint object
/// model, enabling metadata persistence and data population within native .pptx files.
/// </summary>
public class PowerPointDocumentAdapter : IOfficeDocumentAdapter
{
    private readonly ThisAddIn _addIn;
    private readonly CustomPropertyService _customPropertyService;

    public PowerPointDocumentAdapter(ThisAddIn addIn)
    {
        _addIn = addIn;
        // The service is given the add-in, but each call from this class passes the presentation
        // explicitly, so the service's own active-presentation lookup isn't used here.
        _customPropertyService = new CustomPropertyService(addIn);
    }

    public string HostApplication => "PowerPoint";

    public System.Collections.Generic.IDictionary<string, string> ReadCustomProperties()
    {
        var presentation = ActivePresentationOrNull();
        if (presentation == null) return new System.Collections.Generic.Dictionary<string, string>();

        // Only the keys in GalriMexPropertyKeys.All are returned; other custom properties are
        // dropped. Chunked values come back joined into one string. If that key set includes the
        // schema key and no schema is stored, a schema built from {{token}} text on the slides is
        // returned instead.
        return _customPropertyService.ReadProperties(presentation, 
            GalriMex.Office.Shared.Models.GalriMexPropertyKeys.All);
    }

    public void SetCustomProperty(string name, string value)
    {
        // Sending one value through the batch write gives it the same treatment: any old value and
        // its chunks are deleted first, and values over 200 characters are split.
        SetCustomProperties(new System.Collections.Generic.Dictionary<string, string> { { name, value } });
    }

    public void SetCustomProperties(System.Collections.Generic.IDictionary<string, string> properties)
    {
        var presentation = ActivePresentationOrNull();
        if (presentation == null) return;

        _customPropertyService.WriteProperties(presentation, properties);
    }

    public System.Collections.Generic.IEnumerable<DocumentTarget> DiscoverTargets()
    {
        var results = new System.Collections.Generic.List<DocumentTarget>();
        var presentation = ActivePresentationOrNull();
        if (presentation == null) return results;

        // Slides are numbered from 1. Only shapes placed directly on a slide are listed, not
        // members of a group, and each non-empty shape name becomes both the field name and the
        // target.
        for (int slideIdx = 1; slideIdx <= presentation.Slides.Count; slideIdx++)
        {
            var slide = presentation.Slides[slideIdx];
            foreach (Shape shape in slide.Shapes)
            {
                if (!string.IsNullOrEmpty(shape.Name))
                {
                    results.Add(new DocumentTarget
                    {
                        FieldName = shape.Name,
                        Target = shape.Name,
                        SlideIndex = slideIdx,
                        TargetType = TargetType.NamedShape
                    });
                }
            }
        }
        return results;
    }

    public TargetWriteResult InsertValue(DocumentTarget target, object value, FieldDefinition field)
    {
        var result = new TargetWriteResult();
        var presentation = ActivePresentationOrNull();
        if (presentation == null)
        {
            result.ErrorMessage = "No active presentation.";
            return result;
        }

        // ResolveTarget tries the target name, then the field name, then {{FieldName}} text. It
        // returns every shape matched by the first of these that finds any.
        var resolver = new PowerPointTargetResolver(presentation);
        var resolvedTargets = resolver.ResolveTarget(target).ToList();

        if (resolvedTargets.Count == 0)
        {
            result.ErrorMessage = "Target not found.";
            return result;
        }

        // A null value becomes an empty string, which clears the shape's text.
        var strVal = value?.ToString() ?? string.Empty;
        foreach (var resolved in resolvedTargets)
        {
            // The whole text of each shape is replaced, even when the shape was found through a
            // {{FieldName}} marker inside longer text. Shapes without a text frame are skipped and
            // not counted, so Success is false when every match is such a shape.
            if (resolved.Shape.HasTextFrame == Microsoft.Office.Core.MsoTriState.msoTrue)
            {
                resolved.Shape.TextFrame.TextRange.Text = strVal;
                result.ReplacementCount++;
            }
        }

        result.Success = result.ReplacementCount > 0;
        // TargetName is set only here, so the early failure results above leave it unset.
        result.TargetName = target.Target;
        return result;
    }

    public Task SaveAsync()
    {
        var presentation = ActivePresentationOrNull();
        // Path is empty for a presentation that was never saved to a file, so such a presentation
        // is left unsaved. The work runs synchronously and the returned task is already completed.
        if (presentation != null && presentation.Path.Length > 0)
        {
            presentation.Save();
        }
        return Task.CompletedTask;
    }

    public Task ExportPdfAsync(string destination)
    {
        var presentation = ActivePresentationOrNull();
        if (presentation == null) throw new System.InvalidOperationException("No active presentation.");

        // Exports every visible slide as a PDF meant for screen viewing; hidden slides and
        // document properties are left out.
        presentation.ExportAsFixedFormat(
            Path: destination,
            FixedFormatType: PpFixedFormatType.ppFixedFormatTypePDF,
            Intent: PpFixedFormatIntent.ppFixedFormatIntentScreen,
            FrameSlides: Microsoft.Office.Core.MsoTriState.msoFalse,
            HandoutOrder: PpPrintHandoutOrder.ppPrintHandoutVerticalFirst,
            OutputType: PpPrintOutputType.ppPrintOutputSlides,
            PrintHiddenSlides: Microsoft.Office.Core.MsoTriState.msoFalse,
            PrintRange: null,
            RangeType: PpPrintRangeType.ppPrintAll,
            SlideShowName: "",
            IncludeDocProps: false,
            KeepIRMSettings: true,
            DocStructureTags: true,
            BitmapMissingFonts: true,
            UseISO19005_1: false
        );
        return Task.CompletedTask;
    }

    public void SetReadOnlyState(bool readOnly)
    {
        // The state is only recorded as the string "true" or "false" in a custom property; nothing
        // here locks the presentation.
        SetCustomProperty("GalriMex_IsReadOnly", readOnly ? "true" : "false");
    }

    /// <summary>
    /// Reading ActivePresentation raises an exception when no presentation is open, and that
    /// becomes null for the callers above.
    /// </summary>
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
