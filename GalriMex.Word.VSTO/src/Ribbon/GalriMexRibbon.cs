/*
 * Serves the ribbon XML from an embedded resource and routes the three button clicks to the task
 * pane host through SafeInvoke, so a failing action is traced and shown instead of thrown. The
 * IRibbonUI stored by OnRibbonLoad is what Invalidate uses to make Word re-query the controls.
 * Before that load callback has run, invalidation does nothing. Begin and Complete toggle the
 * new-document-profile flag and invalidate on each change. A static helper exports a given
 * document to PDF through a save dialog.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.Office.Core;

namespace GalriMex.Word.VSTO.Ribbon
{
    using Word = Microsoft.Office.Interop.Word;

    /// <summary>
    /// The Word ribbon: a CyreZo tab that opens, reloads and signs out of the task pane, and the
    /// profile-workflow members the handlers and the save check call.
    /// </summary>
    [ComVisible(true)]
    public class GalriMexRibbon : IRibbonExtensibility
    {
        private readonly ThisAddIn _addIn;
        /// <summary>
        /// Set only by BeginNewDocumentProfile and cleared only by CompleteNewDocumentProfile.
        /// </summary>
        private bool _isNewDocumentProfileInProgress;
        /// <summary>
        /// Null until OnRibbonLoad runs, so every invalidation before that is skipped.
        /// </summary>
        private IRibbonUI _ribbonUiInstance;

        public GalriMexRibbon(ThisAddIn addIn)
        {
            _addIn = addIn;
        }

        public string GetCustomUI(string ribbonId)
        {
            // The name must match the embedded XML's namespace-qualified path. Renaming or moving
            // the file makes stream null, and GetCustomUI then throws below.
            using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("GalriMex.Word.VSTO.Ribbon.GalriMexRibbon.xml"))
            {
                if (stream == null)
                {
                    throw new InvalidOperationException("GalriMexRibbon.xml was not found as an embedded resource.");
                }

                using (var reader = new StreamReader(stream))
                {
                    return reader.ReadToEnd();
                }
            }
        }

        public void OnRibbonLoad(IRibbonUI ribbonUi)
        {
            _ribbonUiInstance = ribbonUi;
        }

        public void OnOpenGalriMexClick(IRibbonControl control)
        {
            SafeInvoke(() => _addIn.TaskPaneHost.ShowForActiveWindow());
        }

        public void OnRefreshPanelClick(IRibbonControl control)
        {
            SafeInvoke(() => _addIn.TaskPaneHost.ReloadActivePane());
        }

        public void OnSignOutClick(IRibbonControl control)
        {
            SafeInvoke(() => _addIn.TaskPaneHost.RequestLogout());
        }

        public void BeginNewDocumentProfile()
        {
            // Invalidates even when a profile is already in progress, unlike
            // CompleteNewDocumentProfile.
            _isNewDocumentProfileInProgress = true;
            Invalidate();
        }

        public void CompleteNewDocumentProfile()
        {
            // A redundant completion causes no invalidation.
            if (!_isNewDocumentProfileInProgress)
            {
                return;
            }

            _isNewDocumentProfileInProgress = false;
            Invalidate();
        }

        /// <summary>Re-polls the ribbon after the active document's record id changed.</summary>
        public void InvalidateRecordIdDependentButtons()
        {
            Invalidate();
        }

        /// <summary>
        /// Exports the document to a PDF file chosen in a save dialog.
        /// </summary>
        public static void ExportDocumentAsPdf(Word.Document doc)
        {
            try
            {
                using (var sfd = new SaveFileDialog())
                {
                    sfd.Title = "Save as PDF — Choose Folder";
                    sfd.Filter = "PDF Document (*.pdf)|*.pdf";
                    // Example: a document named "Report.docx" suggests "Report.pdf".
                    sfd.FileName = Path.GetFileNameWithoutExtension(doc.Name) + ".pdf";
                    sfd.DefaultExt = "pdf";
                    sfd.AddExtension = true;
                    // Cancelling the dialog returns with no export and no message.
                    if (sfd.ShowDialog() != DialogResult.OK)
                    {
                        return;
                    }

                    // A failure here or in the dialog setup above reaches the catch, which traces
                    // it and shows its message instead of throwing.
                    doc.ExportAsFixedFormat(sfd.FileName, Word.WdExportFormat.wdExportFormatPDF, OpenAfterExport: false);
                    MessageBox.Show("PDF exported successfully to:\n" + sfd.FileName, "Save as PDF", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine($"[GalriMex] ExportDocumentAsPdf failed: {ex}");
                MessageBox.Show("Failed to export PDF: " + ex.Message, "Save as PDF Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void Invalidate()
        {
            try
            {
                // A failing Invalidate is only traced, so callers such as the property-stamping
                // handler never see the exception.
                _ribbonUiInstance?.Invalidate();
            }
            catch (Exception ex)
            {
                Trace.WriteLine($"[GalriMex] Failed to invalidate the ribbon: {ex}");
            }
        }

        // Errors in a button's action are logged and shown rather than escaping into the host.
        private static void SafeInvoke(Action action)
        {
            try
            {
                action.Invoke();
            }
            catch (Exception ex)
            {
                Trace.WriteLine($"[GalriMex] Ribbon action failed: {ex}");
                // The dialog shows the full exception text, including its stack trace.
                MessageBox.Show($"CyreZo couldn't complete that action.\n\n{ex}", "CyreZo", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }
    }
}
