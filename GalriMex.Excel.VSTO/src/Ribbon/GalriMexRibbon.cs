/*
 * Implements the Office ribbon for the Excel add-in. Office first calls GetCustomUI to get the
 * embedded XML and OnRibbonLoad to hand over the IRibbonUI, then calls the get-callbacks and click
 * handlers that XML names. The enablement getters read record-ID and lifecycle custom properties
 * and two shared flags: one for a new document profile in progress and one for a running lifecycle
 * completion. Click handlers flip those flags and push the change to Office through
 * InvalidateControl or Invalidate. Save and Save As are intercepted: the native command either
 * runs, or is cancelled and replaced by work deferred to the next WinForms idle tick. Toolbar
 * icons are drawn at runtime into 32×32 bitmaps and converted to IPictureDisp.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.Office.Core;
using GalriMex.Excel.VSTO.Integration;
using GalriMex.Office.Shared.Auth;
using GalriMex.Office.Shared.LocalRepository;
using GalriMex.Office.Shared.Services;
using GalriMex.Office.Shared.UI;
using GalriMex.Office.Shared.Utilities;
using SystemPath = System.IO.Path;
using WinFormsApp = System.Windows.Forms.Application;

namespace GalriMex.Excel.VSTO.Ribbon
{
    /// <summary>
    /// Office resolves the callbacks named in the ribbon XML on this object through COM, so the
    /// class must be COM-visible. The callbacks must also stay public with the signatures Office
    /// expects.
    /// </summary>
    [ComVisible(true)]
    public class GalriMexRibbon : IRibbonExtensibility
    {
        /// <summary>
        /// Host add-in that gives access to the Excel Application, the configuration, login state
        /// and the task pane host. Every getter and handler goes through it.
        /// </summary>
        private readonly ThisAddIn _addIn;
        /// <summary>
        /// One lifecycle service for the ribbon's lifetime. The Mark Completed flow uses it both
        /// for the remote state check and for the final upload.
        /// </summary>
        private readonly DocumentArchiveLifecycleService _lifecycleService = new DocumentArchiveLifecycleService();
        /// <summary>
        /// Record IDs completed in this session, compared without case, so "AB" and "ab" are one
        /// entry. IsLifecycleCompleted checks this set before reading properties, so a completion
        /// stays visible even if stamping the property failed. Entries are never removed.
        /// </summary>
        private readonly System.Collections.Generic.HashSet<string> _completedLifecycleRecordIds =
            new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// True while OnLifecycleCompleteClick is working, awaits included. It blocks a second run
        /// and keeps the Mark Completed button disabled.
        /// </summary>
        private bool _isLifecycleCompletionRunning;
        /// <summary>
        /// Set by BeginNewDocumentProfile and cleared by CompleteNewDocumentProfile. While it is
        /// true, the record-ID, save, lifecycle and automation getters return false, so profile
        /// actions cannot overlap.
        /// </summary>
        private bool _isNewDocumentProfileInProgress;
        /// <summary>
        /// Assigned in OnRibbonLoad and null until then. Every invalidate call uses ?., so
        /// invalidation before load silently does nothing.
        /// </summary>
        private IRibbonUI _ribbonUiInstance;

        public GalriMexRibbon(ThisAddIn addIn)
        {
            _addIn = addIn;
        }

        /// <summary>
        /// Lets other add-in code reach the ribbon UI for invalidation. It is null before
        /// OnRibbonLoad has run.
        /// </summary>
        internal IRibbonUI RibbonUiInstance => _ribbonUiInstance;

        #region IRibbonExtensibility members

        /// <summary>
        /// Returns the same embedded markup whatever ribbonId Office passes. The resource name is
        /// the default namespace, folder and file name joined, so moving or renaming the XML file
        /// changes the name and makes this throw.
        /// </summary>
        public string GetCustomUI(string ribbonId)
        {
            var assembly = Assembly.GetExecutingAssembly();
            using (var stream = assembly.GetManifestResourceStream("GalriMex.Excel.VSTO.Ribbon.GalriMexRibbon.xml"))
            {
                // A null stream means no resource matched the name. Throwing here makes the build
                // problem visible instead of loading an empty ribbon.
                if (stream == null)
                {
                    throw new InvalidOperationException(
                        "GalriMexRibbon.xml was not found as an embedded resource. " +
                        "Confirm its Build Action is 'Embedded Resource'.");
                }

                using (var reader = new StreamReader(stream))
                {
                    return reader.ReadToEnd();
                }
            }
        }

        #endregion

        /// <summary>
        /// Bound to the XML onLoad attribute. Storing the IRibbonUI here is what lets later
        /// InvalidateControl and Invalidate calls reach Office.
        /// </summary>
        public void OnRibbonLoad(IRibbonUI ribbonUi)
        {
            _ribbonUiInstance = ribbonUi;
        }

        #region Per-button image callback (onLoadImage)

        /// <summary>
        /// Renders the toolbar icons at runtime instead of shipping PNG
        /// assets. Returns null for an unrecognised id.
        /// </summary>
        public object OnLoadImage(string imageId)
        {
            // Any drawing or conversion error is traced and turned into null, so one broken icon
            // leaves a blank image rather than breaking ribbon load.
            try
            {
                // DrawIconFor returns null for an unknown id. The using block accepts null, and
                // the conditional then returns null to Office without converting anything.
                using (var bitmap = DrawIconFor(imageId))
                {
                    return bitmap == null ? null : AxHostConverter.ImageToPictureDisp(bitmap);
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine($"[GalriMex] OnLoadImage failed for \"{imageId}\": {ex}");
                return null;
            }
        }

        /// <summary>
        /// Maps image ids from the ribbon XML, and from the account-button image getter, to drawing
        /// methods. Ids compare with case, so "wordicon" falls to the default and gets null.
        /// </summary>
        private static Bitmap DrawIconFor(string imageId)
        {
            switch (imageId)
            {
                case "WordIcon": return DrawWordIcon();
                case "ExcelIcon": return DrawExcelIcon();
                case "PowerPointIcon": return DrawPowerPointIcon();
                case "CheckInDocumentsIcon": return DrawCheckInDocumentsIcon();
                case "GuidelinesIcon": return DrawGuidelinesIcon();
                case "LogoutIcon": return DrawLogoutIcon();
                case "LoginIcon": return DrawLoginIcon();
                default: return null;
            }
        }

        /// <summary>
        /// The Word, Excel and PowerPoint icons share one layout. A white page with a grey outline
        /// spans x 8–26 and y 4–28. A 14×16 coloured badge at (4,8) overlaps its left side and
        /// carries a bold white letter. Only the badge colour and the letter differ.
        /// </summary>
        private static Bitmap DrawWordIcon()
        {
            var bitmap = new Bitmap(32, 32);
            using (var g = Graphics.FromImage(bitmap))
            {
                // Anti-aliasing applies to both shapes and text. Clearing to transparent means
                // only the drawn pixels show over the ribbon background.
                g.SmoothingMode = SmoothingMode.AntiAlias;
                g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
                g.Clear(Color.Transparent);
                
                using (var outlinePen = new Pen(Color.FromArgb(160, 160, 160), 1.5f))
                using (var bgBrush = new SolidBrush(Color.White))
                {
                    g.FillRectangle(bgBrush, 8, 4, 18, 24);
                    g.DrawRectangle(outlinePen, 8, 4, 18, 24);
                }
                
                // The badge is filled after the page, so it covers the page's left outline between
                // y 8 and 24.
                using (var badgeBrush = new SolidBrush(Color.FromArgb(24, 90, 189)))
                {
                    g.FillRectangle(badgeBrush, 4, 8, 14, 16);
                }
                
                // The letter box (3,8,16,16) starts one pixel left of the badge (4,8,14,16).
                // Centring on both axes places the glyph over the badge.
                using (var font = new Font("Segoe UI", 10, FontStyle.Bold))
                using (var textBrush = new SolidBrush(Color.White))
                {
                    var format = new StringFormat
                    {
                        Alignment = StringAlignment.Center,
                        LineAlignment = StringAlignment.Center
                    };
                    g.DrawString("W", font, textBrush, new RectangleF(3, 8, 16, 16), format);
                }
            }
            return bitmap;
        }

        /// <summary>
        /// Same layout as DrawWordIcon, with a green badge and the letter X.
        /// </summary>
        private static Bitmap DrawExcelIcon()
        {
            var bitmap = new Bitmap(32, 32);
            using (var g = Graphics.FromImage(bitmap))
            {
                g.SmoothingMode = SmoothingMode.AntiAlias;
                g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
                g.Clear(Color.Transparent);
                
                using (var outlinePen = new Pen(Color.FromArgb(160, 160, 160), 1.5f))
                using (var bgBrush = new SolidBrush(Color.White))
                {
                    g.FillRectangle(bgBrush, 8, 4, 18, 24);
                    g.DrawRectangle(outlinePen, 8, 4, 18, 24);
                }
                
                using (var badgeBrush = new SolidBrush(Color.FromArgb(16, 124, 65)))
                {
                    g.FillRectangle(badgeBrush, 4, 8, 14, 16);
                }
                
                using (var font = new Font("Segoe UI", 10, FontStyle.Bold))
                using (var textBrush = new SolidBrush(Color.White))
                {
                    var format = new StringFormat
                    {
                        Alignment = StringAlignment.Center,
                        LineAlignment = StringAlignment.Center
                    };
                    g.DrawString("X", font, textBrush, new RectangleF(3, 8, 16, 16), format);
                }
            }
            return bitmap;
        }

        /// <summary>
        /// Same layout as DrawWordIcon, with its own badge colour and the letter P.
        /// </summary>
        private static Bitmap DrawPowerPointIcon()
        {
            var bitmap = new Bitmap(32, 32);
            using (var g = Graphics.FromImage(bitmap))
            {
                g.SmoothingMode = SmoothingMode.AntiAlias;
                g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
                g.Clear(Color.Transparent);
                
                using (var outlinePen = new Pen(Color.FromArgb(160, 160, 160), 1.5f))
                using (var bgBrush = new SolidBrush(Color.White))
                {
                    g.FillRectangle(bgBrush, 8, 4, 18, 24);
                    g.DrawRectangle(outlinePen, 8, 4, 18, 24);
                }
                
                using (var badgeBrush = new SolidBrush(Color.FromArgb(196, 62, 28)))
                {
                    g.FillRectangle(badgeBrush, 4, 8, 14, 16);
                }
                
                using (var font = new Font("Segoe UI", 10, FontStyle.Bold))
                using (var textBrush = new SolidBrush(Color.White))
                {
                    var format = new StringFormat
                    {
                        Alignment = StringAlignment.Center,
                        LineAlignment = StringAlignment.Center
                    };
                    g.DrawString("P", font, textBrush, new RectangleF(3, 8, 16, 16), format);
                }
            }
            return bitmap;
        }

        /// <summary>
        /// Draws a 17×24 page outline at (8,4) with three grey text lines. A green two-stroke check
        /// mark from (9,15) through (11,17) to (15,12) overlays the page's left edge.
        /// </summary>
        private static Bitmap DrawGuidelinesIcon()
        {
            var bitmap = new Bitmap(32, 32);
            using (var g = Graphics.FromImage(bitmap))
            {
                g.SmoothingMode = SmoothingMode.AntiAlias;
                g.Clear(Color.Transparent);

                var docColor = Color.FromArgb(80, 80, 80);
                var checkColor = Color.FromArgb(34, 139, 104);

                // Round caps keep the 2-pixel stroke ends soft at this small size. The pen is
                // disposed before the check pen is made.
                using (var docPen = new Pen(docColor, 2f) { StartCap = LineCap.Round, EndCap = LineCap.Round })
                {
                    g.DrawRectangle(docPen, 8, 4, 17, 24);
                    g.DrawLine(docPen, 12, 10, 21, 10);
                    g.DrawLine(docPen, 14, 16, 21, 16);
                    g.DrawLine(docPen, 14, 22, 21, 22);
                }

                using (var checkPen = new Pen(checkColor, 2.5f) { StartCap = LineCap.Round, EndCap = LineCap.Round })
                {
                    g.DrawLine(checkPen, 9, 15, 11, 17);
                    g.DrawLine(checkPen, 11, 17, 15, 12);
                }
            }
            return bitmap;
        }

        /// <summary>
        /// Draws a folder as six connected lines. The outline runs from the left edge at (5,11) up
        /// a tab slope from (13,11) to (16,8), across to x 27, then down to y 25 and back. A green
        /// check from (11,18) through (14,21) to (21,14) sits inside.
        /// </summary>
        private static Bitmap DrawCheckInDocumentsIcon()
        {
            var bitmap = new Bitmap(32, 32);
            using (var g = Graphics.FromImage(bitmap))
            {
                g.SmoothingMode = SmoothingMode.AntiAlias;
                g.Clear(Color.Transparent);

                var docColor = Color.FromArgb(80, 80, 80);
                var arrowColor = Color.FromArgb(34, 139, 104);

                using (var docPen = new Pen(docColor, 2f) { StartCap = LineCap.Round, EndCap = LineCap.Round })
                {
                    g.DrawLine(docPen, 5, 11, 13, 11);
                    g.DrawLine(docPen, 13, 11, 16, 8);
                    g.DrawLine(docPen, 16, 8, 27, 8);
                    g.DrawLine(docPen, 27, 8, 27, 25);
                    g.DrawLine(docPen, 27, 25, 5, 25);
                    g.DrawLine(docPen, 5, 25, 5, 11);
                }

                using (var arrowPen = new Pen(arrowColor, 2.5f) { StartCap = LineCap.Round, EndCap = LineCap.Round })
                {
                    g.DrawLine(arrowPen, 11, 18, 14, 21);
                    g.DrawLine(arrowPen, 14, 21, 21, 14);
                }
            }
            return bitmap;
        }

        /// <summary>
        /// Draws a bracket open to the right: a vertical at x 8 with top and bottom ledges out to x
        /// 18. An arrow shaft runs from x 12 to 26 and ends in a filled triangle whose tip points
        /// right at x 29.
        /// </summary>
        private static Bitmap DrawLogoutIcon()
        {
            var bitmap = new Bitmap(32, 32);
            using (var g = Graphics.FromImage(bitmap))
            {
                g.SmoothingMode = SmoothingMode.AntiAlias;
                g.Clear(Color.Transparent);

                var color = Color.FromArgb(80, 80, 80);
                using (var pen = new Pen(color, 2.5f) { StartCap = LineCap.Round, EndCap = LineCap.Round })
                {
                    g.DrawLine(pen, 8, 5, 8, 27);
                    g.DrawLine(pen, 8, 5, 18, 5);
                    g.DrawLine(pen, 8, 27, 18, 27);
                    g.DrawLine(pen, 12, 16, 26, 16);
                }
                using (var arrowBrush = new SolidBrush(color))
                {
                    g.FillPolygon(arrowBrush, new PointF[]
                    {
                        new PointF(21, 10),
                        new PointF(29, 16),
                        new PointF(21, 22)
                    });
                }
            }
            return bitmap;
        }

        /// <summary>
        /// Mirror of the logout icon. The bracket stands on the right at x 24 with ledges back to x
        /// 14, and the arrow shaft from x 6 to 20 has its filled tip pointing left at x 3.
        /// </summary>
        private static Bitmap DrawLoginIcon()
        {
            var bitmap = new Bitmap(32, 32);
            using (var g = Graphics.FromImage(bitmap))
            {
                g.SmoothingMode = SmoothingMode.AntiAlias;
                g.Clear(Color.Transparent);

                var color = Color.FromArgb(80, 80, 80);
                using (var pen = new Pen(color, 2.5f) { StartCap = LineCap.Round, EndCap = LineCap.Round })
                {
                    g.DrawLine(pen, 24, 5, 24, 27);
                    g.DrawLine(pen, 14, 5, 24, 5);
                    g.DrawLine(pen, 14, 27, 24, 27);
                    g.DrawLine(pen, 6, 16, 20, 16);
                }
                using (var arrowBrush = new SolidBrush(color))
                {
                    g.FillPolygon(arrowBrush, new PointF[]
                    {
                        new PointF(11, 10),
                        new PointF(3, 16),
                        new PointF(11, 22)
                    });
                }
            }
            return bitmap;
        }

        #endregion

        #region Record-ID button availability

        /// <summary>
        /// Enables profiling only for an open workbook that has content and no record ID under
        /// either the current or the legacy property name. For example, GalriMex_RecordId empty but
        /// CyreZo_ID set to "A1" gives false. Any exception disables the button.
        /// </summary>
        public bool OnGetProfileDocumentEnabled(IRibbonControl control)
        {
            if (_isNewDocumentProfileInProgress)
            {
                return false;
            }

            try
            {
                // Checked before ActiveWorkbook, so the no-workbook case returns early and
                // cleanly.
                if (_addIn.Application.Workbooks.Count == 0) return false;

                var wb = _addIn.Application.ActiveWorkbook;
                if (wb == null) return false;

                // Called without a workbook argument, unlike the save intercepts, which pass wb
                // explicitly.
                var props = new CustomPropertyService(_addIn).ReadProperties(
                    new[] { "GalriMex_RecordId", "CyreZo_ID" });

                // If ANY property has an ID, the workbook is already archived
                if ((props.TryGetValue("GalriMex_RecordId", out var recordId) && !string.IsNullOrEmpty(recordId)) ||
                    (props.TryGetValue("CyreZo_ID", out var legacyId) && !string.IsNullOrEmpty(legacyId)))
                {
                    return false;
                }

                // HasDocumentContent answers true when it cannot tell. A COM failure inside it
                // therefore enables the button, even though this method's own catch would disable
                // it.
                return HasDocumentContent(wb);
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Same availability as profiling the current workbook.
        /// </summary>
        public bool OnGetAttachToCyreZoEnabled(IRibbonControl control)
        {
            // Delegating keeps both buttons in step, including the lock while a new profile is in
            // progress.
            return OnGetProfileDocumentEnabled(control);
        }

        /// <summary>
        /// Template saving needs content but not the absence of a record ID, so profiled and
        /// unprofiled workbooks can both be saved as templates.
        /// </summary>
        public bool OnGetSaveAsTemplateEnabled(IRibbonControl control)
        {
            if (_isNewDocumentProfileInProgress)
            {
                return false;
            }

            try
            {
                if (_addIn.Application.Workbooks.Count == 0) return false;
                var wb = _addIn.Application.ActiveWorkbook;
                if (wb == null) return false;
                return HasDocumentContent(wb);
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Returns true at the first worksheet whose used range holds a value; a workbook of blank
        /// sheets gives false. On any COM error it returns true, so callers lean towards enabling.
        /// </summary>
        private static bool HasDocumentContent(Microsoft.Office.Interop.Excel.Workbook doc)
        {
            try
            {
                if (doc == null) return false;
                // A blank sheet's used range is the empty cell A1, whose Value2 is null. Such a
                // sheet therefore does not count as content.
                foreach (Microsoft.Office.Interop.Excel.Worksheet ws in doc.Worksheets)
                    if (ws.UsedRange != null && ws.UsedRange.Cells.Count > 0 && ws.UsedRange.Value2 != null)
                        return true;
                return false;
            }
            catch (Exception)
            {
                return true;
            }
        }

        /// <summary>
        /// Drives the getEnabled callback of the buttons that are only available
        /// while the active workbook has no Document Archive record ID.
        /// Defaults to enabled when the properties cannot be read.
        /// </summary>
        public bool OnGetNoRecordIdEnabled(IRibbonControl control)
        {
            // The in-progress lock overrides whatever the properties say.
            if (_isNewDocumentProfileInProgress)
            {
                return false;
            }

            try
            {
                // Unlike OnGetProfileDocumentEnabled, this neither checks that a workbook is open
                // nor looks for content. It only asks whether either ID property is non-empty.
                var props = new CustomPropertyService(_addIn).ReadProperties(
                    new[] { "GalriMex_RecordId", "CyreZo_ID" });
                bool hasId = (props.TryGetValue("GalriMex_RecordId", out var recordId) && !string.IsNullOrEmpty(recordId)) ||
                             (props.TryGetValue("CyreZo_ID", out var legacyId) && !string.IsNullOrEmpty(legacyId));
                return !hasId;
            }
            catch (Exception)
            {
                return true;
            }
        }

        /// <summary>
        /// For readable properties this is the inverse of OnGetNoRecordIdEnabled. Both also return
        /// true when the read throws, so after a failure both groups of buttons are enabled
        /// together.
        /// </summary>
        public bool OnGetHasRecordIdEnabled(IRibbonControl control)
        {
            if (_isNewDocumentProfileInProgress)
            {
                return false;
            }

            try
            {
                var props = new CustomPropertyService(_addIn).ReadProperties(
                    new[] { "GalriMex_RecordId", "CyreZo_ID" });
                    
                return (props.TryGetValue("GalriMex_RecordId", out var recordId) && !string.IsNullOrEmpty(recordId)) ||
                       (props.TryGetValue("CyreZo_ID", out var legacyId) && !string.IsNullOrEmpty(legacyId));
            }
            catch (Exception)
            {
                return true;
            }
        }

        // Actions that make no sense without a record ID are hidden until one exists.
        public bool OnGetHasRecordIdVisible(IRibbonControl control)
        {
            // Through OnGetHasRecordIdEnabled, these controls are also hidden while a new document
            // profile is in progress.
            return OnGetHasRecordIdEnabled(control);
        }

        #endregion

        #region File menu button

        /// <summary>
        /// Does nothing when no workbook is open. ExportDocumentAsPdf runs its own dialog and error
        /// box, so SafeInvoke here only catches failures while reading the workbook.
        /// </summary>
        public void OnExportAsPdfClick(IRibbonControl control)
        {
            SafeInvoke(() =>
            {
                if (_addIn.Application.Workbooks.Count == 0) return;
                var wb = _addIn.Application.ActiveWorkbook;
                if (wb == null) return;
                ExportDocumentAsPdf(wb);
            });
        }

        /// <summary>
        /// Read-only workbooks, a missing GalriMex_RecordId, a completed lifecycle, and any failure
        /// all disable it.
        /// </summary>
        public bool OnGetSaveAsNewVersionEnabled(IRibbonControl control)
        {
            // The checks run in order: in-progress lock, an open workbook, the read-only flag,
            // then the lifecycle record ID and completion.
            if (_isNewDocumentProfileInProgress)
            {
                return false;
            }

            try
            {
                if (_addIn.Application.Workbooks.Count == 0 ||
                    _addIn.Application.ActiveWorkbook == null)
                {
                    return false;
                }

                if (_addIn.Application.ActiveWorkbook.ReadOnly)
                {
                    return false;
                }

                // Requires GalriMex_RecordId specifically, so a workbook carrying only the legacy
                // ID stays disabled. For example, " 42 " is trimmed to "42"; if "42" is not in the
                // session set and the completed property is not set, the button is enabled.
                var recordId = TryGetLifecycleRecordId();
                return recordId != null && !IsLifecycleCompleted(recordId);
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Has no try of its own because both helpers catch their failures. It also stays disabled
        /// while a completion runs, which is why OnLifecycleCompleteClick invalidates on entry and
        /// in finally.
        /// </summary>
        public bool OnGetLifecycleCompleteEnabled(IRibbonControl control)
        {
            if (_isNewDocumentProfileInProgress)
            {
                return false;
            }

            var recordId = TryGetLifecycleRecordId();
            return !_isLifecycleCompletionRunning && recordId != null && !IsLifecycleCompleted(recordId);
        }

        /// <summary>
        /// Returns the same text whatever the lifecycle state.
        /// </summary>
        public string OnGetLifecycleCompleteLabel(IRibbonControl control)
        {
            return "Mark Completed";
        }

        /// <summary>
        /// Enabled when a document profile schema ID is stored. Failing that, it is enabled when
        /// any worksheet value contains "{{" anywhere in a cell; the search is a partial match over
        /// values, not formulas.
        /// </summary>
        public bool OnGetAutomationEnabled(IRibbonControl control)
        {
            if (_isNewDocumentProfileInProgress)
            {
                return false;
            }

            try
            {
                var props = new CustomPropertyService(_addIn).ReadProperties(new[] { "GalriMex_DocumentProfileSchema" });
                if (props.TryGetValue("GalriMex_DocumentProfileSchema", out var schemaId) && !string.IsNullOrEmpty(schemaId))
                {
                    return true;
                }

                var wb = _addIn.Application.ActiveWorkbook;
                if (wb != null)
                {
                    // Errors are caught per sheet, so one sheet that cannot be searched does not
                    // hide a match on a later sheet.
                    foreach (Microsoft.Office.Interop.Excel.Worksheet ws in wb.Worksheets)
                    {
                        try
                        {
                            if (ws.UsedRange?.Find("{{",
                                    LookIn: Microsoft.Office.Interop.Excel.XlFindLookIn.xlValues,
                                    LookAt: Microsoft.Office.Interop.Excel.XlLookAt.xlPart) != null)
                                return true;
                        }
                        catch { }
                    }
                }
                return false;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Triggers the Excel COM Ribbon to re-poll the enabled status of Record ID-dependent buttons.
        /// Must be invoked after any custom property change on the workbook.
        /// </summary>
        public void InvalidateRecordIdDependentButtons()
        {
            // Each control is invalidated on its own, so one failure is logged and the others
            // still refresh. Before OnRibbonLoad nothing happens.
            foreach (var controlId in RecordIdDependentControlIds)
            {
                try
                {
                    _ribbonUiInstance?.InvalidateControl(controlId);
                }
                catch (Exception ex)
                {
                    Trace.WriteLine($"[GalriMex] Failed to invalidate {controlId}: {ex}");
                }
            }
        }

        /// <summary>
        /// Reads the login state each time Office asks. The label therefore only changes on screen
        /// after InvalidateAccountButton.
        /// </summary>
        public string OnGetAccountButtonLabel(IRibbonControl control)
        {
            return _addIn.IsLoggedIn ? "Logout" : "Login";
        }

        public object OnGetAccountButtonImage(IRibbonControl control)
        {
            // Reuses the icon renderer, so the image follows the same login flag as the label.
            return OnLoadImage(_addIn.IsLoggedIn ? "LogoutIcon" : "LoginIcon");
        }

        public void InvalidateAccountButton()
        {
            try
            {
                // Refreshes btnAccount alone, so Office asks again for its label and image.
                _ribbonUiInstance?.InvalidateControl("btnAccount");
            }
            catch (Exception ex)
            {
                Trace.WriteLine($"[GalriMex] Failed to invalidate btnAccount: {ex}");
            }
        }

        #endregion

        #region Custom CyreZo tab

        public void OnOpenGalriMexClick(IRibbonControl control)
        {
            // Shows the task pane for the active window through the pane host.
            SafeInvoke(() => _addIn.TaskPaneHost.ShowForActiveWindow());
        }

        public void OnRefreshPanelClick(IRibbonControl control)
        {
            // Reloads the task pane of the active window through the pane host.
            SafeInvoke(() => _addIn.TaskPaneHost.ReloadActivePane());
        }

        public void OnOpenCheckInDocumentsClick(IRibbonControl control)
        {
            SafeInvoke(() =>
            {
                // The root folder is created if it is missing before the shell opens it, so the
                // open never targets a path that does not exist.
                var fileService = new LocalFileService();
                fileService.EnsureRootFolderExists();

                // UseShellExecute opens the folder in the default file manager.
                Process.Start(new ProcessStartInfo(fileService.RootFolder) { UseShellExecute = true });
            });
        }

        /// <summary>
        /// Shared by nav-only tab buttons. Tag is the route appended to the pane,
        /// e.g. "profile" → "?route=profile". The "archive" route starts a new
        /// document profile.
        /// </summary>
        public void OnNavigateButtonClick(IRibbonControl control)
        {
            // The new-profile lock is set before navigation, so the getters disable profile
            // buttons at once. If navigation throws, the lock is released and the exception goes
            // on to SafeInvoke's message box. For example, Tag "archive" sets the lock and
            // navigates to "?route=archive", while Tag "profile" only navigates.
            SafeInvoke(() =>
            {
                // Compared without case, so a Tag of "Archive" also starts a profile.
                var isNewDocumentProfile = string.Equals(
                    control.Tag,
                    "archive",
                    StringComparison.OrdinalIgnoreCase);

                if (isNewDocumentProfile)
                {
                    BeginNewDocumentProfile();
                }

                try
                {
                    // The Tag is inserted after "?route=" as is, with no escaping.
                    _addIn.TaskPaneHost.NavigateActivePaneToRoute($"?route={control.Tag}");
                }
                catch
                {
                    if (isNewDocumentProfile)
                    {
                        CompleteNewDocumentProfile();
                    }

                    // A bare throw keeps the original stack trace for SafeInvoke's log.
                    throw;
                }
            });
        }

        // Reuses the same pane navigation as the other tab buttons once the
        // lifecycle allows a new version.
        public void OnSaveAsNewVersionClick(IRibbonControl control)
        {
            // The enablement getter doubles as the guard. Any false answer from it leads to this
            // message: a completed lifecycle, a read-only workbook, a missing record ID, no open
            // workbook, or the profile lock.
            if (!OnGetSaveAsNewVersionEnabled(control))
            {
                MessageBox.Show(
                    "This Document Archive lifecycle is completed. The workbook is read-only and cannot be updated.",
                    "Lifecycle Completed",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
                return;
            }

            // Navigates using this control's Tag, like the other tab buttons.
            OnNavigateButtonClick(control);
        }

        /// <summary>
        /// Declared async void because ribbon callbacks return void, so every exception is caught
        /// inside. The steps are: read the record ID, check the remote state, confirm with the
        /// user, save, upload and mark complete, stamp locally, close the workbook, delete the
        /// local copy, then report.
        /// </summary>
        public async void OnLifecycleCompleteClick(IRibbonControl control)
        {
            // Ignores a second click made while an earlier run is still awaiting, even if the
            // button has not yet been redrawn as disabled.
            if (_isLifecycleCompletionRunning)
            {
                return;
            }

            var recordId = TryGetLifecycleRecordId();
            // Only the current record property counts here, so a workbook with just the legacy ID
            // gets this message.
            if (recordId == null)
            {
                MessageBox.Show(
                    "This document is not linked to a Document Archive record.",
                    "CyreZo",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
                return;
            }

            // The workbook whose record id was read is taken now, before the first await, so a
            // switch to another workbook while the server answers changes nothing below.
            Microsoft.Office.Interop.Excel.Workbook wb = null;
            // If reading ActiveWorkbook fails, wb stays null. That is only reported as an error
            // after the user has confirmed.
            try { wb = _addIn.Application.ActiveWorkbook; } catch { }

            // Set before the first await and cleared in finally. The button therefore stays
            // disabled for the whole operation, dialogs included.
            _isLifecycleCompletionRunning = true;
            InvalidateLifecycleControl();

            try
            {
                // A record already completed on the server is remembered locally, so the buttons
                // disable even though this session did not complete it.
                var state = await _lifecycleService.GetStateAsync(recordId);
                if (state.LifecycleCompleted)
                {
                    // Stamps the workbook captured before the await, not whichever workbook is
                    // active now.
                    RememberCompleted(recordId, wb);
                    MessageBox.Show(
                        "This Document Archive lifecycle is already completed.\n\n" +
                        LifecycleCompletionConfirmationDialog.CompletedDetails(state),
                        "Lifecycle Completed",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Information);
                    return;
                }

                // Returning here still runs finally, which clears the running flag and refreshes
                // the buttons.
                if (!LifecycleCompletionConfirmationDialog.Show())
                {
                    return;
                }

                // Checked only after the server answered and the user agreed, so a missing
                // workbook fails before any save or upload.
                if (wb == null)
                {
                    throw new InvalidOperationException("No active Excel workbook is open.");
                }

                // Save the workbook to disk first. This is the user-intent action that finalises the file.
                wb.Save();

                // A blank path, or a file not found on disk, stops the flow before anything is
                // uploaded.
                var filePath = wb.FullName;
                if (string.IsNullOrWhiteSpace(filePath) || !System.IO.File.Exists(filePath))
                {
                    throw new InvalidOperationException("Workbook must be saved to disk before completing lifecycle.");
                }

                var propertyService = new CustomPropertyService(_addIn);
                // The last synced remote version is passed as the expected version. If the
                // property is missing, TryGetValue leaves expectedVersion null and null is passed
                // on.
                var props = propertyService.ReadProperties(wb, new[] { "GalriMex_LastSyncedRemoteVersion" });
                props.TryGetValue("GalriMex_LastSyncedRemoteVersion", out var expectedVersion);

                // Consolidated completion: upload final file + mark complete
                var completed = await _lifecycleService.CompleteLifecycleWithDocumentUploadAsync(
                    recordId,
                    filePath,
                    expectedVersion);

                // From here on IsLifecycleCompleted answers true for this record ID for the rest
                // of the session, whatever the property write does. The stamp is written while
                // this workbook is still open; after the close it would be gone.
                RememberCompleted(recordId, wb);

                // Close the workbook without prompting (already saved)
                try
                {
                    // SaveChanges is false because the file was already saved above. A close
                    // failure is only traced, so local cleanup still runs.
                    wb.Close(SaveChanges: false);
                }
                catch (Exception ex)
                {
                    Trace.WriteLine($"[GalriMex] Could not close workbook after lifecycle completion: {ex}");
                }

                // Delete the local file from archive folder and remove record from manifest
                try
                {
                    // Removes the record from the local store and then deletes the file itself.
                    // Both are best effort once the upload has succeeded, and a failure here only
                    // produces a trace line.
                    var fileService = new LocalFileService();
                    fileService.DeleteRecord(recordId);

                    // Also try to delete the file from the disk since it's now uploaded and committed remotely
                    if (!string.IsNullOrWhiteSpace(filePath) && System.IO.File.Exists(filePath))
                    {
                        System.IO.File.Delete(filePath);
                    }
                }
                catch (Exception ex)
                {
                    Trace.WriteLine($"[GalriMex] Could not delete local copy after lifecycle completion: {ex}");
                }

                // The details come from the state returned by the completion call, not from the
                // earlier state check.
                MessageBox.Show(
                    "Lifecycle completed successfully.\n\n" + LifecycleCompletionConfirmationDialog.CompletedDetails(completed),
                    "CyreZo",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                // Any failure from the state check through the upload is traced, logged with the
                // host name "Excel" and the record ID, and shown. Cleanup after the upload has its
                // own catches and never reaches here.
                Trace.WriteLine($"[GalriMex] Lifecycle completion failed: {ex}");
                DocumentArchiveLifecycleBrowserClient.LogFailure("Excel", recordId, ex);
                MessageBox.Show(
                    ex.Message,
                    "Could not complete lifecycle",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
            }
            finally
            {
                // Runs on every exit, including the early returns after the already-completed
                // message and a declined confirmation.
                _isLifecycleCompletionRunning = false;
                InvalidateLifecycleControl();
            }
        }

        private string TryGetLifecycleRecordId()
        {
            try
            {
                // Only GalriMex_RecordId counts here. A workbook carrying just the legacy
                // CyreZo_ID passes the has-record-ID checks but has no lifecycle record ID.
                // Whitespace-only values count as missing, and the ID is trimmed, e.g. " 42 "
                // gives "42". Read failures give null, which disables the lifecycle buttons.
                var propertyService = new CustomPropertyService(_addIn);
                var props = propertyService.ReadProperties(new[] { "GalriMex_RecordId" });

                // Strictly require document-level custom properties.
                return props.TryGetValue("GalriMex_RecordId", out var id) &&
                       !string.IsNullOrWhiteSpace(id)
                    ? id.Trim()
                    : null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Adds the ID to the session set first, so the completion holds even if the property write
        /// fails. It then stamps the workbook and refreshes the lifecycle buttons. The workbook can
        /// be null; the write's failure is only traced.
        /// </summary>
        private void RememberCompleted(string recordId, Microsoft.Office.Interop.Excel.Workbook workbook)
        {
            _completedLifecycleRecordIds.Add(recordId);
            try
            {
                var propertyService = new CustomPropertyService(_addIn);
                propertyService.WriteProperties(workbook, new System.Collections.Generic.Dictionary<string, string>
                {
                    ["GalriMex_LifecycleCompleted"] = "true"
                });
            }
            catch (Exception ex)
            {
                Trace.WriteLine($"[GalriMex Excel] Failed to stamp lifecycle-completed property: {ex}");
            }
            InvalidateLifecycleControl();
        }

        /// <summary>
        /// Checks the session set first, then the GalriMex_LifecycleCompleted property. The
        /// property counts as completed only for "1" or "true" in any case, so "yes" or "true "
        /// with a trailing space counts as not completed. A read failure also counts as not
        /// completed.
        /// </summary>
        private bool IsLifecycleCompleted(string recordId)
        {
            // An empty ID skips the set lookup. The set ignores case, so "abc" matches a stored
            // "ABC".
            if (!string.IsNullOrWhiteSpace(recordId) && _completedLifecycleRecordIds.Contains(recordId))
            {
                return true;
            }

            try
            {
                var propertyService = new CustomPropertyService(_addIn);
                var props = propertyService.ReadProperties(new[] { "GalriMex_LifecycleCompleted" });
                return props.TryGetValue("GalriMex_LifecycleCompleted", out var value) &&
                       (value == "1" || string.Equals(value, "true", StringComparison.OrdinalIgnoreCase));
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Invalidates only the two buttons whose getters depend on lifecycle state and the running
        /// flag.
        /// </summary>
        private void InvalidateLifecycleControl()
        {
            try
            {
                _ribbonUiInstance?.InvalidateControl("btnLifecycleComplete");
                _ribbonUiInstance?.InvalidateControl("btnSaveAndOrganise");
            }
            catch (Exception ex)
            {
                Trace.WriteLine($"[GalriMex Excel] Failed to invalidate lifecycle control: {ex}");
            }
        }

        /// <summary>
        /// Same lock-then-navigate pattern as OnNavigateButtonClick, with a fixed route. The lock
        /// is released here only if navigation throws; otherwise it stays set until
        /// CompleteNewDocumentProfile is called.
        /// </summary>
        public void OnNewProfiledDocumentClick(IRibbonControl control)
        {
            SafeInvoke(() =>
            {
                BeginNewDocumentProfile();

                try
                {
                    // Navigates within the existing task pane.
                    _addIn.TaskPaneHost.NavigateActivePaneToRoute("?route=new-profiled");
                }
                catch
                {
                    CompleteNewDocumentProfile();
                    throw;
                }
            });
        }

        /// <summary>
        /// Follows the same lock as the other profile workflow buttons.
        /// </summary>
        public bool OnGetNewDocumentEnabled(IRibbonControl control)
        {
            return OnGetProfileWorkflowUnlocked(control);
        }

        // Profile workflow buttons are enabled unless a new document profile is in progress.
        public bool OnGetProfileWorkflowUnlocked(IRibbonControl control)
        {
            return !_isNewDocumentProfileInProgress;
        }

        /// <summary>
        /// Calling it while the lock is already set still invalidates the whole ribbon.
        /// </summary>
        public void BeginNewDocumentProfile()
        {
            _isNewDocumentProfileInProgress = true;
            InvalidateProfileWorkflowControls();
        }

        /// <summary>
        /// Does nothing when no profile is in progress. A second call, such as from a catch after
        /// another path already cleared the lock, then causes no extra invalidation.
        /// </summary>
        public void CompleteNewDocumentProfile()
        {
            if (!_isNewDocumentProfileInProgress)
            {
                return;
            }

            _isNewDocumentProfileInProgress = false;
            InvalidateProfileWorkflowControls();
        }

        private void InvalidateProfileWorkflowControls()
        {
            try
            {
                // A whole-ribbon invalidation makes every getter run again.
                _ribbonUiInstance?.Invalidate();
            }
            catch (Exception ex)
            {
                Trace.WriteLine($"[GalriMex Excel] Failed to invalidate profile workflow controls: {ex}");
            }
        }

        // Creates a blank document for another Office app and launches it. Tag carries
        // the app key ("excel"/"word"/"powerpoint"); "excel" stays in this host.
        public void OnNewDocumentForAppClick(IRibbonControl control)
        {
            // "excel" is compared without case and stays in this host as a new profiled document.
            // Any other Tag is passed straight to BlankDocumentResources.
            var appKey = control.Tag;
            if (string.Equals(appKey, "excel", StringComparison.OrdinalIgnoreCase))
            {
                OnNewProfiledDocumentClick(control);
                return;
            }

            SafeInvoke(() =>
            {
                // The blank template bytes and file name are looked up by app key. The two extra
                // properties record the origin as NEW_DOCUMENT and a pending profile route of
                // "new-profiled" for the app that opens the file.
                var bytes = BlankDocumentResources.GetBytes(appKey);
                var fileName = BlankDocumentResources.FileNameFor(appKey);
                var extras = new System.Collections.Generic.Dictionary<string, string>
                {
                    ["GalriMex_Origin"] = "NEW_DOCUMENT",
                    ["GalriMex_PendingCrossAppProfile"] = "new-profiled"
                };
                var result = CrossAppOpenService.SaveAndLaunchExternally(
                    new LocalFileService(), bytes, fileName, null, extras);
                // This service reports failure through its result rather than by throwing, so the
                // failure gets its own warning box. Exceptions still go to SafeInvoke.
                if (!result.Success)
                {
                    MessageBox.Show(result.ErrorMessage, "CyreZo",
                        MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            });
        }

        #endregion

        #region CyreZo tab (account)

        public void OnAccountButtonClick(IRibbonControl control)
        {
            SafeInvoke(() =>
            {
                // When logged in, logout is requested from the pane host; otherwise the pane goes
                // to the login route. The button's label and icon only follow after
                // InvalidateAccountButton.
                if (_addIn.IsLoggedIn)
                {
                    _addIn.TaskPaneHost.RequestLogout();
                }
                else
                {
                    _addIn.TaskPaneHost.NavigateActivePaneToRoute("?route=login");
                }
            });
        }

        public void OnHelpButtonClick(IRibbonControl control)
        {
            SafeInvoke(() =>
            {
                // When Configuration is null, a null base URL is passed to the resolver together
                // with the page name.
                var helpUrl = RouteResolver.ResolveHelpUrl(_addIn.Configuration?.WebAppUrl, "help.html");
                Process.Start(new ProcessStartInfo(helpUrl) { UseShellExecute = true });
            });
        }

        /// <summary>
        /// Intercepts the native Save command and redirects unprofiled workbooks
        /// to the profiling route in the task pane.
        /// </summary>
        public void OnInterceptFileSave(IRibbonControl control, ref bool cancelDefault)
        {
            // Office calls this for the repurposed Save command, and setting cancelDefault to true
            // suppresses Excel's own save. The gates run in order: no workbook, enforcement
            // "Disabled", Projects manager role, offline, then record-ID presence. Any exception
            // lets the native save run.
            try
            {
                if (_addIn.Application.Workbooks.Count == 0)
                {
                    cancelDefault = false;
                    return;
                }

                var wb = _addIn.Application.ActiveWorkbook;
                if (wb == null)
                {
                    cancelDefault = false;
                    return;
                }

                // Honour the org's configured profiling enforcement mode.
                var enforcementMode = _addIn.Configuration?.ProfilingEnforcementMode ?? "Strict";
                if (string.Equals(enforcementMode, "Disabled", StringComparison.OrdinalIgnoreCase))
                {
                    cancelDefault = false;
                    return;
                }

                // Bypass profiling prompt for Projects-only users and use the native save.
                if (_addIn.HasProjectsManagerRole || AuthSessionSharedService.LoadHasProjectsManagerRole())
                {
                    // The native save is cancelled here and redone on the next idle tick, after
                    // Office's command handler has returned.
                    cancelDefault = true;
                    // Declared null first so the lambda can refer to itself and unhook on its
                    // first run. Each handler therefore runs at most once.
                    EventHandler onIdleProj = null;
                    onIdleProj = (s, e) =>
                    {
                        WinFormsApp.Idle -= onIdleProj;
                        try
                        {
                            // Sends Escape and reactivates the workbook window before saving. Each
                            // of these steps ignores its own failure.
                            try { SendKeys.SendWait("{ESC}"); } catch { }
                            try { _addIn.Application.ActiveWindow?.Activate(); } catch { }
                            // A workbook with a path saves in place, while one never saved opens
                            // the built-in Save As dialog. wb is the workbook captured when the
                            // callback ran.
                            if (!string.IsNullOrEmpty(wb.Path))
                                wb.Save();
                            else
                                _addIn.Application.Dialogs[Microsoft.Office.Interop.Excel.XlBuiltInDialog.xlDialogSaveAs].Show();
                        }
                        catch (Exception ex)
                        {
                            Trace.WriteLine($"[GalriMex Excel] ProjectsManager save failed: {ex}");
                        }
                    };
                    WinFormsApp.Idle += onIdleProj;
                    return;
                }

                // Backend unreachable: let Excel perform its own save.
                if (AuthSessionSharedService.IsOfflineOrServerUnreachable())
                {
                    // The offline check comes after the role bypass, so Projects managers get the
                    // deferred save even when offline.
                    cancelDefault = false;
                    return;
                }

                var customPropertyService = new CustomPropertyService(_addIn);
                
                // Read the properties from the document's own custom properties
                var props = customPropertyService.ReadProperties(wb, new[] { "CyreZo_ID", "GalriMex_RecordId" });

                // If ANY property has an ID, then the document HAS an ID
                if ((props.TryGetValue("CyreZo_ID", out var legacyId) && !string.IsNullOrEmpty(legacyId)) ||
                    (props.TryGetValue("GalriMex_RecordId", out var recordId) && !string.IsNullOrEmpty(recordId)))
                {
                    // Document is profiled, allow the normal save to proceed
                    cancelDefault = false;
                }
                else
                {
                    // Document is NOT profiled, block the default save
                    cancelDefault = true;

                    // Login state is taken now, from the add-in or the shared session, and is used
                    // later inside the idle handler.
                    var isLoggedIn = _addIn.IsLoggedIn || AuthSessionSharedService.LoadIsLoggedIn();
                    
                    EventHandler onIdle = null;
                    onIdle = (s, e) =>
                    {
                        // Run once, then unhook immediately.
                        WinFormsApp.Idle -= onIdle;

                        try
                        {
                            try { SendKeys.SendWait("{ESC}"); } catch { }
                            try { _addIn.Application.ActiveWindow?.Activate(); } catch { }

                            if (isLoggedIn)
                            {
                                // The profile lock is set only when logged in. A logged-out user
                                // goes through login with postLogin=save-pending and no lock.
                                BeginNewDocumentProfile();
                                _addIn.TaskPaneHost.NavigateActivePaneToRoute("?route=save-pending");
                            }
                            else
                            {
                                _addIn.TaskPaneHost.NavigateActivePaneToRoute("?route=login&postLogin=save-pending");
                            }
                        }
                        catch (Exception ex)
                        {
                            Trace.WriteLine($"[GalriMex Excel] OnInterceptFileSave onIdle navigation failed: {ex}");
                        }
                    };

                    WinFormsApp.Idle += onIdle;
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine($"[GalriMex Excel] OnInterceptFileSave failed: {ex}");
                // When anything above throws, the native save runs, so an error here never keeps
                // the user from saving.
                cancelDefault = false;
            }
        }

        /// <summary>
        /// Intercepts the native Save As command and offers the add-in's Save As choices instead.
        /// </summary>
        public void OnInterceptFileSaveAs(IRibbonControl control, ref bool cancelDefault)
        {
            // Uses the same gate order as OnInterceptFileSave. Once past the offline check, the
            // native Save As is cancelled whether or not the workbook is profiled.
            try
            {
                if (_addIn.Application.Workbooks.Count == 0)
                {
                    cancelDefault = false;
                    return;
                }

                var wb = _addIn.Application.ActiveWorkbook;
                if (wb == null)
                {
                    cancelDefault = false;
                    return;
                }

                // Honour the org's configured profiling enforcement mode (shared
                // with the Save button).
                var enforcementMode = _addIn.Configuration?.ProfilingEnforcementMode ?? "Strict";
                if (string.Equals(enforcementMode, "Disabled", StringComparison.OrdinalIgnoreCase))
                {
                    cancelDefault = false;
                    return;
                }

                // Bypass Document Archive for Projects-only users — open the
                // native Save As dialog instead.
                if (_addIn.HasProjectsManagerRole || AuthSessionSharedService.LoadHasProjectsManagerRole())
                {
                    cancelDefault = true;
                    EventHandler onIdleProjAs = null;
                    onIdleProjAs = (s, e) =>
                    {
                        WinFormsApp.Idle -= onIdleProjAs;
                        try
                        {
                            try { SendKeys.SendWait("{ESC}"); } catch { }
                            try { _addIn.Application.ActiveWindow?.Activate(); } catch { }
                            // Deferred so the ribbon caller has fully returned before the dialog opens.
                            _addIn.Application.Dialogs[Microsoft.Office.Interop.Excel.XlBuiltInDialog.xlDialogSaveAs].Show();
                        }
                        catch (Exception ex)
                        {
                            Trace.WriteLine($"[GalriMex Excel] ProjectsManager SaveAs failed: {ex}");
                        }
                    };
                    WinFormsApp.Idle += onIdleProjAs;
                    return;
                }

                // Backend unreachable: skip our dialog entirely so Excel
                // renders the native Save As chooser, as on the Save path.
                if (AuthSessionSharedService.IsOfflineOrServerUnreachable())
                {
                    cancelDefault = false;
                    return;
                }

                // Set before the properties are read. If that read throws, the catch below resets
                // it to false and Excel's own dialog runs.
                cancelDefault = true;

                var customPropertyService = new CustomPropertyService(_addIn);
                var props = customPropertyService.ReadProperties(wb, new[] { "CyreZo_ID", "GalriMex_RecordId" });

                // Document is considered profiled when it carries either record ID property.
                var isProfiled = (props.TryGetValue("CyreZo_ID", out var legacyId) && !string.IsNullOrEmpty(legacyId)) ||
                                 (props.TryGetValue("GalriMex_RecordId", out var recordId) && !string.IsNullOrEmpty(recordId));

                // The name and login state are captured before deferral, for the dialog text and
                // the route choice.
                var docName = wb.Name;
                var isLoggedIn = _addIn.IsLoggedIn || AuthSessionSharedService.LoadIsLoggedIn();

                EventHandler onIdle = null;
                onIdle = (s, e) =>
                {
                    WinFormsApp.Idle -= onIdle;
                    try
                    {
                        try { SendKeys.SendWait("{ESC}"); } catch { }
                        try { _addIn.Application.ActiveWindow?.Activate(); } catch { }

                        SaveAsChoice choice;
                        // A modal choice dialog opens on the idle tick, and its Choice picks the
                        // route. For example, a profiled workbook with the user logged out and
                        // UpdateToCyreZo chosen gives "?route=login&postLogin=checkout".
                        using (var dlg = new SaveAsChoiceDialog(docName, isProfiled))
                        {
                            dlg.ShowDialog();
                            choice = dlg.Choice;
                        }

                        switch (choice)
                        {
                            case SaveAsChoice.UpdateToCyreZo:
                                // An unprofiled update follows the Save intercept's path, with the
                                // lock set only when logged in. A profiled one goes to checkout
                                // instead.
                                if (!isProfiled)
                                {
                                    if (isLoggedIn)
                                    {
                                        BeginNewDocumentProfile();
                                    }
                                    _addIn.TaskPaneHost.NavigateActivePaneToRoute(
                                        isLoggedIn ? "?route=save-pending" : "?route=login&postLogin=save-pending");
                                }
                                else
                                {
                                    _addIn.TaskPaneHost.NavigateActivePaneToRoute(
                                        isLoggedIn ? "?route=checkout" : "?route=login&postLogin=checkout");
                                }
                                break;

                            case SaveAsChoice.SaveAsNewDocument:
                                // The new-document and template choices do not depend on
                                // profiling. Logged-out users go through login, with the target
                                // route carried as postLogin.
                                _addIn.TaskPaneHost.NavigateActivePaneToRoute(
                                    isLoggedIn ? "?route=save-copy" : "?route=login&postLogin=save-copy");
                                break;

                            case SaveAsChoice.SaveAsTemplate:
                                _addIn.TaskPaneHost.NavigateActivePaneToRoute(
                                    isLoggedIn ? "?route=archive-template" : "?route=login&postLogin=archive-template");
                                break;

                            case SaveAsChoice.SaveAsPdf:
                                // PDF export runs directly, and its own catch shows any failure.
                                ExportDocumentAsPdf(wb);
                                break;

                            case SaveAsChoice.Cancel:
                                // Do nothing: dialog is dismissed and user can continue working safely.
                                break;
                        }
                    }
                    catch (Exception ex)
                    {
                        Trace.WriteLine($"[GalriMex Excel] OnInterceptFileSaveAs onIdle failed: {ex}");
                    }
                };

                WinFormsApp.Idle += onIdle;
            }
            catch (Exception ex)
            {
                Trace.WriteLine($"[GalriMex Excel] OnInterceptFileSaveAs failed: {ex}");
                // On a failure before the idle handler is hooked, Excel's own Save As runs.
                cancelDefault = false;
            }
        }

        // ---- Backstage button handlers ---------------------------------
        // The Backstage Save and Save As buttons run the same interception
        // as the native Save / Save As commands.

        public void OnBackstageSaveClick(IRibbonControl control)
        {
            // A Backstage button has no native command behind it, so where the intercept lets the
            // native Save run, it is run here: Save, or Save As for a workbook never saved.
            bool cancelDefault = false;
            // The intercept may queue idle work and set cancelDefault. When it leaves
            // cancelDefault false, the save is done here.
            OnInterceptFileSave(control, ref cancelDefault);
            var wb = _addIn.Application.ActiveWorkbook;
            // A path of length zero means the workbook was never saved. Errors from this save are
            // shown through SafeInvoke.
            if (!cancelDefault && wb != null) SafeInvoke(() => { if (wb.Path.Length > 0) wb.Save(); else ShowNativeSaveAs(); });
        }

        public void OnBackstageSaveAsClick(IRibbonControl control)
        {
            bool cancelDefault = false;
            OnInterceptFileSaveAs(control, ref cancelDefault);
            // The native dialog opens only when the intercept returned false, for example because
            // enforcement is disabled or the backend is unreachable.
            if (!cancelDefault && _addIn.Application.ActiveWorkbook != null) SafeInvoke(ShowNativeSaveAs);
        }

        /// <summary>
        /// Opens Excel's built-in Save As dialog for the Backstage handlers.
        /// </summary>
        private void ShowNativeSaveAs() => _addIn.Application.Dialogs[Microsoft.Office.Interop.Excel.XlBuiltInDialog.xlDialogSaveAs].Show();

        /// <summary>
        /// Exports the active workbook to a PDF file using a standard Windows save dialog.
        /// </summary>
        public static void ExportDocumentAsPdf(Microsoft.Office.Interop.Excel.Workbook wb)
        {
            try
            {
                // The default PDF name keeps the workbook's base name, so "Budget.xlsx" gives
                // "Budget.pdf".
                var defaultName = SystemPath.GetFileNameWithoutExtension(wb.Name) + ".pdf";
                using (var sfd = new SaveFileDialog())
                {
                    sfd.Title = "Save as PDF — Choose Folder";
                    sfd.Filter = "PDF Document (*.pdf)|*.pdf";
                    sfd.FileName = defaultName;
                    sfd.DefaultExt = "pdf";
                    sfd.AddExtension = true;

                    // Cancelling the dialog exports nothing and shows no message.
                    if (sfd.ShowDialog() == DialogResult.OK)
                    {
                        var pdfPath = sfd.FileName;
                        // Suppress the post-export save nudge — exporting a PDF doesn't need a save.
                        Integration.ExcelInteropService.SuppressSaveNudge = true;
                        // The nudge flag is static and reset in finally, so a failed export still
                        // restores it.
                        try
                        {
                            // The positional arguments after the path are quality,
                            // IncludeDocProperties true and IgnorePrintAreas false. Defined print
                            // areas therefore shape the PDF.
                            wb.ExportAsFixedFormat(
                                Microsoft.Office.Interop.Excel.XlFixedFormatType.xlTypePDF,
                                pdfPath,
                                Microsoft.Office.Interop.Excel.XlFixedFormatQuality.xlQualityStandard,
                                true,
                                false,
                                OpenAfterPublish: false);
                            MessageBox.Show(
                                "PDF exported successfully to:\n" + pdfPath,
                                "Save as PDF",
                                MessageBoxButtons.OK,
                                MessageBoxIcon.Information);
                        }
                        finally
                        {
                            Integration.ExcelInteropService.SuppressSaveNudge = false;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine($"[GalriMex Excel] ExportDocumentAsPdf failed: {ex}");
                MessageBox.Show(
                    "Failed to export PDF: " + ex.Message,
                    "Save as PDF Error",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Placeholder handler for buttons whose feature is not implemented yet.
        /// </summary>
        public void OnStubButtonClick(IRibbonControl control)
        {
            // Shows the task pane first, then a message naming the clicked control's Id.
            SafeInvoke(() =>
            {
                _addIn.TaskPaneHost.ShowForActiveWindow();
                MessageBox.Show(
                    $"\"{control.Id}\" is not implemented in this proof of concept yet.",
                    "CyreZo",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
            });
        }

        #endregion

        // Wraps ribbon callback bodies. Errors are logged and surfaced as a
        // message box instead of escaping back into the host's message pump.
        private static void SafeInvoke(Action action)
        {
            try
            {
                // Every exception from the wrapped body is caught here and none reaches Office.
                action.Invoke();
            }
            catch (Exception ex)
            {
                Trace.WriteLine($"[GalriMex] Ribbon action failed: {ex}");
                // The message includes ex.ToString(), so the user sees the exception type and
                // stack trace, not only the message text.
                MessageBox.Show(
                    $"CyreZo couldn't complete that action.\n\n{ex}",
                    "CyreZo",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Controls whose state depends on whether the active workbook carries a
        /// Document Archive record ID; they are re-polled after property changes.
        /// </summary>
        private static readonly string[] RecordIdDependentControlIds =
        {
            "btnProfileCurrentDocument",
            "btnAttachToProject",
            "btnSaveAndOrganise",
            "btnLifecycleComplete",
            "splitSaveAs",
            "btnSaveAsDefault",
            "btnSaveAsNewCyreZoDoc",
            "btnSaveAsTemplate",
            "btnExportAsPdf",
            "btnSaveCopy",
            "btnAutomation",
            "btnGuidelines",
            "btnDiscussion"
        };

        /// <summary>
        /// System.Drawing can't produce an IPictureDisp (what onLoadImage must return)
        /// directly; AxHost.GetIPictureDispFromPicture is the standard public bridge.
        /// Inheriting AxHost is only a vehicle to reach that static helper, so it is
        /// never instantiated.
        /// </summary>
        private class AxHostConverter : System.Windows.Forms.AxHost
        {
            /// <summary>
            /// Takes an empty CLSID string only to satisfy AxHost's constructor. Being private, it
            /// can only be called from this class, and nothing here calls it.
            /// </summary>
            private AxHostConverter() : base(string.Empty)
            {
            }

            /// <summary>
            /// Calls the protected static AxHost helper. Access is allowed because this class
            /// derives from AxHost.
            /// </summary>
            public static object ImageToPictureDisp(System.Drawing.Image image)
            {
                return GetIPictureDispFromPicture(image);
            }
        }
    }
}
