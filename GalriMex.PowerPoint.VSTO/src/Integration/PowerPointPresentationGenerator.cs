/*
 * Fills a presentation from a schema and a data dictionary, recording its work in a
 * PowerPointInsertResult instead of throwing. ExecuteSchema runs four passes in a fixed order:
 * conditional slides are deleted first, then repeater templates are expanded into one slide per
 * row, then schema targets are filled, and last each scalar data value is offered to the interop
 * service as a {{key}} placeholder. Because repeaters look for their template after the condition
 * pass, a template slide removed by a condition is never expanded. An exception in any pass stops
 * the remaining passes, keeps the changes already made, and adds a message to Errors.
 */
using System;
using System.Collections.Generic;
using Microsoft.Office.Core;
using Microsoft.Office.Interop.PowerPoint;
using GalriMex.Office.Shared.Models;
using GalriMex.Office.Shared.Utilities;
using Newtonsoft.Json.Linq;
using Shape = Microsoft.Office.Interop.PowerPoint.Shape;

namespace GalriMex.PowerPoint.VSTO.Integration
{
    public class PowerPointPresentationGenerator
    {
        /// <summary>
        /// Every pass edits this presentation. With the ThisAddIn constructor, it is whichever
        /// presentation was active when the generator was built, not when the schema runs.
        /// </summary>
        private readonly Presentation _presentation;
        /// <summary>
        /// Only the ThisAddIn constructor sets this. When the generator is built from a
        /// Presentation, it stays null and the final flat-placeholder pass does nothing.
        /// </summary>
        private readonly PowerPointInteropService _interopService;

        public PowerPointPresentationGenerator(ThisAddIn addIn)
        {
            _interopService = new PowerPointInteropService(addIn);
            _presentation = addIn.Application.ActivePresentation;
        }

        public PowerPointPresentationGenerator(Presentation presentation)
        {
            _presentation = presentation;
        }

        public PowerPointInsertResult ExecuteSchema(PresentationSchema schema, Dictionary<string, object> data)
        {
            var result = new PowerPointInsertResult();
            // Missing inputs produce a single error and leave the presentation untouched.
            if (_presentation == null || schema == null || data == null)
            {
                result.Errors.Add("Presentation, schema, or data is missing.");
                return result;
            }

            try
            {
                ProcessConditionalSlides(schema.Conditions, data, result);
                ProcessSlideRepeaters(schema.Repeaters, data, result);
                ProcessTargets(schema.Targets, data, result);

                // Simple flat placeholders outside targets
                foreach (var kvp in data)
                {
                    // Only scalar values are offered as flat placeholders; lists, objects and null
                    // are skipped here. A key counts only when the service returns true for the
                    // call made with insertAtSelection: false.
                    if (kvp.Value is string || kvp.Value is int || kvp.Value is long || kvp.Value is double || kvp.Value is decimal || kvp.Value is bool)
                    {
                        if (_interopService?.ReplacePlaceholderOrInsertAtSelection(kvp.Key, kvp.Value?.ToString(), insertAtSelection: false) == true)
                        {
                            // Doubled braces in the interpolated string are escapes, so key
                            // "Title" is recorded as "{{Title}}".
                            result.AffectedTargets.Add($"{{{{{kvp.Key}}}}}");
                            result.ReplacementCount++;
                        }
                    }
                }
            }
            catch (System.Exception ex)
            {
                // The short message goes into the result for the caller. The full exception,
                // including its stack trace, goes only to the trace listeners.
                result.Errors.Add("Schema execution failed: " + ex.Message);
                System.Diagnostics.Trace.WriteLine("[GalriMex PowerPoint] ExecuteSchema failed: " + ex);
            }

            return result;
        }

        private void ProcessConditionalSlides(List<ConditionDefinition> conditions, Dictionary<string, object> data, PowerPointInsertResult result)
        {
            if (conditions == null || conditions.Count == 0) return;

            foreach (var cond in conditions)
            {
                // Conditions without a slide tag are skipped. A missing or empty field passes null
                // to the evaluator, so how absent data is treated depends on the operator.
                if (string.IsNullOrEmpty(cond.SlideTag)) continue;

                object fieldValue = null;
                if (!string.IsNullOrEmpty(cond.Field) && data.TryGetValue(cond.Field, out var val))
                {
                    fieldValue = val;
                }

                // A condition that evaluates to true keeps its slides, and one that evaluates to
                // false deletes every slide carrying the tag.
                bool shouldDelete = !PowerPointConditionEvaluator.EvaluateCondition(cond.Operator, fieldValue, cond.Value);
                if (shouldDelete)
                {
                    // Tag on Slide level
                    for (int i = _presentation.Slides.Count; i >= 1; i--)
                    {
                        // Slides are visited from last to first, so a deletion does not shift the
                        // indexes still to be visited. With 5 slides where slides 2 and 4 are
                        // tagged, slide 4 is removed first and then slide 2, and each deletion
                        // adds its own entry to AffectedTargets.
                        var slide = _presentation.Slides[i];
                        if (MatchesSlideTag(slide, cond.SlideTag))
                        {
                            slide.Delete();
                            result.AffectedTargets.Add($"DeletedConditionalSlide:{cond.SlideTag}");
                        }
                    }
                }
            }
        }

        /// <summary>
        /// For each repeater, clones the first tagged template slide once per row, fills its
        /// {{key}} markers, then removes the template. Rows that are not JSON objects produce no
        /// slide.
        /// </summary>
        private void ProcessSlideRepeaters(List<RepeaterDefinition> repeaters, Dictionary<string, object> data, PowerPointInsertResult result)
        {
            if (repeaters == null || repeaters.Count == 0) return;

            foreach (var repeater in repeaters)
            {
                if (string.IsNullOrEmpty(repeater.Source) || string.IsNullOrEmpty(repeater.TemplateSlideTag)) continue;
                // A repeater needs both a source key and a template tag. If the source is missing
                // from the data, or its value is not an enumerable of objects, the template slide
                // stays in place.
                if (!data.TryGetValue(repeater.Source, out var listObj)) continue;

                if (listObj is IEnumerable<object> enumerable)
                {
                    Slide templateSlide = null;
                    int templateIndex = -1;
                    // Only the first slide carrying the tag, in slide order, is used as the
                    // template.
                    for (int i = 1; i <= _presentation.Slides.Count; i++)
                    {
                        if (MatchesSlideTag(_presentation.Slides[i], repeater.TemplateSlideTag))
                        {
                            templateSlide = _presentation.Slides[i];
                            templateIndex = i;
                            break;
                        }
                    }

                    if (templateSlide != null)
                    {
                        // insertIndex tracks the last slide written, so each copy is moved just
                        // after the previous one and rows keep their data order. With the template
                        // at 3, rows land at 4, 5 and 6, and after the template is deleted they
                        // sit at 3, 4 and 5.
                        int insertIndex = templateIndex;
                        foreach (var item in enumerable)
                        {
                            if (item is JObject itemData)
                            {
                                // Duplicate returns a slide range, and its item at index 1 is the
                                // new copy.
                                var duplicatedSlide = templateSlide.Duplicate()[1];
                                
                                // Move the duplicated slide to insertIndex
                                duplicatedSlide.MoveTo(insertIndex + 1);
                                insertIndex++;

                                foreach (var kvp in itemData)
                                {
                                    var marker = $"{{{{{kvp.Key}}}}}";
                                    // A null row value becomes an empty string, so its marker is
                                    // removed rather than left on the slide. Each marker is
                                    // replaced in every shape of the copy, including shapes inside
                                    // groups.
                                    var value = kvp.Value?.ToString() ?? string.Empty;
                                    foreach (Shape shape in duplicatedSlide.Shapes)
                                    {
                                        ReplaceTextInShape(shape, marker, value);
                                    }
                                }
                            }
                        }

                        // Delete template slide
                        templateSlide.Delete();
                        // The template is deleted and the repeater recorded even when the list was
                        // empty or held no object rows. In that case the tagged slide simply
                        // disappears.
                        result.AffectedTargets.Add($"RepeatedSlide:{repeater.Source}");
                    }
                }
            }
        }

        private void ProcessTargets(List<DocumentTarget> targets, Dictionary<string, object> data, PowerPointInsertResult result)
        {
            if (targets == null || targets.Count == 0) return;
            // One resolver serves all targets in this call.
            var resolver = new PowerPointTargetResolver(_presentation);

            foreach (var target in targets)
            {
                if (string.IsNullOrEmpty(target.FieldName)) continue;
                // A target whose value is missing or null, or that resolves to no shape, is added
                // to SkippedTargets and nothing is changed for it.
                if (!data.TryGetValue(target.FieldName, out var val) || val == null)
                {
                    result.SkippedTargets.Add(target.FieldName);
                    continue;
                }

                var resolved = resolver.ResolveTarget(target);
                // The resolver's result is turned into a list once, so it can be counted and then
                // iterated.
                var resolvedList = System.Linq.Enumerable.ToList(resolved);
                if (resolvedList.Count == 0)
                {
                    result.SkippedTargets.Add(target.FieldName);
                    continue;
                }

                // A target can resolve to several shapes, and each successful fill adds the field
                // name again and adds to ReplacementCount, so one target filled on three shapes
                // counts 3. Target types not listed in the switch are ignored.
                foreach (var resolvedTarget in resolvedList)
                {
                    switch (target.TargetType)
                    {
                        case TargetType.TextPlaceholder:
                        case TargetType.RichTextPlaceholder:
                            // Shapes without a text frame are passed over with no skip entry.
                            if (resolvedTarget.Shape.HasTextFrame == Microsoft.Office.Core.MsoTriState.msoTrue)
                            {
                                // A shape found by its {{FieldName}} marker has only the marker
                                // replaced. A shape found by name or tag has its whole text
                                // replaced, so any formatting runs inside it are lost.
                                if (resolvedTarget.MatchReason == "TextPlaceholder")
                                    ReplaceTextInShape(resolvedTarget.Shape, "{{" + target.FieldName + "}}", val.ToString());
                                else
                                    resolvedTarget.Shape.TextFrame.TextRange.Text = val.ToString();
                                result.AffectedTargets.Add(target.FieldName);
                                result.ReplacementCount++;
                            }
                            break;
                        case TargetType.ImageFile:
                            // The value is passed as a string, and the target counts only when the
                            // image service returns true.
                            if (PowerPointImageAutomationService.InsertImageIntoTarget(resolvedTarget.Slide, resolvedTarget.Shape, val.ToString(), target))
                            {
                                result.AffectedTargets.Add(target.FieldName);
                                result.ReplacementCount++;
                            }
                            break;
                        case TargetType.Table:
                            // Table data must be a JSON array of row objects; any other shape of
                            // value is ignored without being recorded as skipped.
                            if (val is JArray rows)
                            {
                                // Rows are converted to a list of dictionaries, one per row
                                // object, before the table service fills the shape.
                                if (PowerPointTableAutomationService.PopulateTable(resolvedTarget.Shape, rows.ToObject<List<Dictionary<string, object>>>(), null, null))
                                {
                                    result.AffectedTargets.Add(target.FieldName);
                                    result.ReplacementCount++;
                                }
                            }
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Matches when the name or the value of any slide tag equals the given text, ignoring
        /// case. Tag indexes start at 1, and any error while reading the tags counts as no match.
        /// </summary>
        private static bool MatchesSlideTag(Slide slide, string tag)
        {
            if (slide == null || string.IsNullOrEmpty(tag)) return false;
            try
            {
                for (int i = 1; i <= slide.Tags.Count; i++)
                {
                    if (string.Equals(slide.Tags.Name(i), tag, StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(slide.Tags.Value(i), tag, StringComparison.OrdinalIgnoreCase))
                    {
                        return true;
                    }
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Replaces every occurrence of the marker with plain, case-sensitive string replacement.
        /// Group shapes are searched recursively, and a shape whose text frame holds no text is
        /// left alone. Any error on one shape is swallowed, so the caller's loop goes on to the
        /// remaining shapes.
        /// </summary>
        private static void ReplaceTextInShape(Shape shape, string marker, string value)
        {
            if (shape == null) return;
            try
            {
                if (shape.HasTextFrame == Microsoft.Office.Core.MsoTriState.msoTrue &&
                    shape.TextFrame.HasText == Microsoft.Office.Core.MsoTriState.msoTrue)
                {
                    shape.TextFrame.TextRange.Text = shape.TextFrame.TextRange.Text.Replace(marker, value);
                }
                else if (shape.Type == MsoShapeType.msoGroup)
                {
                    foreach (Shape groupShape in shape.GroupItems)
                    {
                        ReplaceTextInShape(groupShape, marker, value);
                    }
                }
            }
            catch { }
        }
    }
}
