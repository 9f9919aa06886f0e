/*
 * Drives the running PowerPoint instance for the add-in, with a real .pptx on disk as the document
 * of record. Bytes from the server are written to the local repository or a temp file and then
 * opened. Outgoing bytes come from saving a temporary copy and reading it back with retries. The
 * saves in GetActiveDocumentBytes, CreateNewBlankDocument and RelocateActiveDocumentToRepository
 * set the shared static SuppressSaveNudge flag and clear it in a finally block. Placeholder
 * replacement walks slides, grouped shapes and table cells, and falls back to writing at the
 * selection.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Office.Interop.PowerPoint;
using GalriMex.Office.Shared.LocalRepository;
using GalriMex.Office.Shared.Models;
using GalriMex.Office.Shared.Utilities;
using MsoTriState = Microsoft.Office.Core.MsoTriState;

namespace GalriMex.PowerPoint.VSTO.Integration
{
    /// <summary>
    /// File-centered PowerPoint interop: users edit a real .pptx in the regular PowerPoint app,
    /// and the document itself is the source of truth.
    /// </summary>
    public class PowerPointInteropService
    {
        /// <summary>
        /// True while the add-in itself is saving the presentation, so no save nudge is shown.
        /// </summary>
        public static bool SuppressSaveNudge;

        /// <summary>
        /// Supplies the Application object from which every PowerPoint call here starts.
        /// </summary>
        private readonly ThisAddIn _addIn;
        /// <summary>
        /// Resolves repository paths and writes, checks and deletes local copies; the internal
        /// constructor lets a different instance be passed in.
        /// </summary>
        private readonly LocalFileService _localFileService;

        /// <summary>
        /// The public constructor pairs the add-in with a new LocalFileService.
        /// </summary>
        public PowerPointInteropService(ThisAddIn addIn)
            : this(addIn, new LocalFileService())
        {
        }

        internal PowerPointInteropService(ThisAddIn addIn, LocalFileService localFileService)
        {
            _addIn = addIn;
            _localFileService = localFileService;
        }

        /// <summary>
        /// PowerPoint collections are 1-based, so Windows[1] is the first window. A null
        /// presentation, a deck with no window, or any COM failure gives 0 instead of throwing, so
        /// callers can pass the result straight to NativeWindowActivator.
        /// </summary>
        private static int SafeWindowHwnd(Presentation presentation)
        {
            try { return presentation != null && presentation.Windows.Count > 0 ? presentation.Windows[1].HWND : 0; }
            catch { return 0; }
        }

        // ---------------------------------------------------------------
        // Document metadata / read / new
        // ---------------------------------------------------------------

        public ActiveDocumentInfo GetActiveDocumentInfo()
        {
            // With no active deck the result is null rather than an exception.
            var p = ActivePresentationOrNull();
            if (p == null) return null;
            // Path is empty for a deck that was never saved, so FullPath stays null and Format
            // defaults to "pptx". Otherwise Format is the text after the last dot of FullName; for
            // example, "C:\Decks\plan.pptm" gives "pptm".
            return new ActiveDocumentInfo
            {
                Name = p.Name,
                FullPath = p.Path.Length > 0 ? p.FullName : null,
                IsSaved = p.Saved == MsoTriState.msoTrue,
                IsReadOnly = p.ReadOnly == MsoTriState.msoTrue,
                // "Modified since last save" == inverse of Saved.
                IsModified = p.Saved != MsoTriState.msoTrue,
                Format = p.Path.Length > 0 ? p.FullName.Substring(p.FullName.LastIndexOf('.') + 1) : "pptx"
            };
        }

        /// <summary>
        /// Reads the active presentation's bytes by saving a copy to a temp path and forwarding
        /// that copy. A saved, writable presentation is saved first; a new/unsaved presentation
        /// is forwarded as Untitled.pptx and gets its proper first save-as when the user saves normally.
        /// </summary>
        public (byte[] Bytes, string FileName) GetActiveDocumentBytes()
        {
            var pres = ActivePresentationOrNull();
            if (pres == null) throw new InvalidOperationException("No active presentation to read.");

            // Set before any save or copy below, and cleared by the outer finally even when a save
            // or the read throws.
            SuppressSaveNudge = true;
            try
            {
                // A deck that has a path but is open read-only is not saved. Only a copy of its
                // current state is taken, returned under the presentation's own name.
                if (pres.Path.Length > 0 && pres.ReadOnly == MsoTriState.msoTrue)
                {
                    var tempPath = Path.Combine(Path.GetTempPath(), $"galrimex-{Guid.NewGuid():N}.pptx");
                    pres.SaveCopyAs(tempPath, PpSaveAsFileType.ppSaveAsDefault);
                    // The temp copy is read with retries and is deleted in the finally whether or
                    // not the read succeeds.
                    try { return (ReadFileWithRetry(tempPath), pres.Name); }
                    finally
                    {
                        TryDeleteFile(tempPath);
                    }
                }

                if (pres.Path.Length > 0)
                {
                    // Writes pending edits to the deck's own file first, so the file on disk and
                    // the bytes returned hold the same state.
                    pres.Save();
                    var tempPath = Path.Combine(Path.GetTempPath(), $"galrimex-{Guid.NewGuid():N}.pptx");
                    pres.SaveCopyAs(tempPath, PpSaveAsFileType.ppSaveAsDefault);
                    try { return (ReadFileWithRetry(tempPath), pres.Name); }
                    finally
                    {
                        TryDeleteFile(tempPath);
                    }
                }

                // New/unsaved presentation: copy to temp, forward the copy.
                var tmp = Path.Combine(Path.GetTempPath(), $"galrimex-{Guid.NewGuid():N}.pptx");
                // An unsaved deck only gets a copy written, so the presentation itself stays
                // untitled and keeps no path.
                pres.SaveCopyAs(tmp, PpSaveAsFileType.ppSaveAsDefault);
                try { return (ReadFileWithRetry(tmp), "Untitled.pptx"); }
                finally { TryDeleteFile(tmp); }
            }
            finally
            {
                SuppressSaveNudge = false;
            }
        }

        /// <summary>
        /// Failures are traced, never thrown, so cleanup cannot replace the result or exception of
        /// the calling try block.
        /// </summary>
        private static void TryDeleteFile(string path)
        {
            if (string.IsNullOrEmpty(path)) return;
            try
            {
                if (File.Exists(path)) File.Delete(path);
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine("[GalriMex PowerPoint] Failed to delete temporary file: " + ex);
            }
        }

        public string GetActiveDocumentPath()
        {
            var pres = ActivePresentationOrNull();
            // Returns null for a presentation that has never been saved, since its Path is empty.
            if (pres == null || string.IsNullOrEmpty(pres.Path)) return null;
            return pres.FullName;
        }

        /// <summary>Adds a brand-new blank deck, pre-saved into the local repository when a
        /// record id or file name is given.</summary>
        public ActiveDocumentInfo CreateNewBlankDocument(string recordId = null, string fileName = null)
        {
            // msoTrue opens the new deck with a window, which the activation below needs.
            var pres = _addIn.Application.Presentations.Add(MsoTriState.msoTrue);
            string targetPath = null;
            if (!string.IsNullOrEmpty(fileName) || !string.IsNullOrEmpty(recordId))
            {
                // The outer test uses IsNullOrEmpty but this one uses IsNullOrWhiteSpace. So a
                // blank fileName such as "  " with recordId "R7" names the file "R7", and with no
                // recordId it falls back to "presentation".
                var nameToUse = !string.IsNullOrWhiteSpace(fileName) ? fileName : (recordId ?? "presentation");
                var safeName = LocalFileService.SanitizeForPath(nameToUse);
                if (!safeName.EndsWith(".pptx", StringComparison.OrdinalIgnoreCase))
                    safeName += ".pptx";

                // Without a record id the deck goes into a folder keyed "new". The directory is
                // created first so that SaveAs has a folder to write into.
                targetPath = _localFileService.GetRepositoryFilePath(recordId ?? "new", safeName);
                var dir = Path.GetDirectoryName(targetPath);
                if (!Directory.Exists(dir))
                {
                    Directory.CreateDirectory(dir);
                }

                SuppressSaveNudge = true;
                try
                {
                    // A failed pre-save is only traced. The blank deck stays open and unsaved, and
                    // the returned info then shows a null FullPath.
                    pres.SaveAs(targetPath, PpSaveAsFileType.ppSaveAsDefault, MsoTriState.msoTriStateMixed);
                }
                catch (Exception ex)
                {
                    System.Diagnostics.Trace.WriteLine("[GalriMex PowerPoint] Failed to pre-save new profiled presentation: " + ex);
                }
                finally
                {
                    SuppressSaveNudge = false;
                }
            }

            // Brings the deck forward first through PowerPoint's own window, ignoring any error,
            // and then through its native window handle.
            try { if (pres.Windows.Count > 0) pres.Windows[1].Activate(); } catch { }
            NativeWindowActivator.Activate(SafeWindowHwnd(pres));

            return new ActiveDocumentInfo
            {
                Name = pres.Name,
                FullPath = pres.Path.Length > 0 ? pres.FullName : null,
                IsSaved = pres.Saved == MsoTriState.msoTrue,
                IsReadOnly = pres.ReadOnly == MsoTriState.msoTrue,
                IsModified = pres.Saved != MsoTriState.msoTrue,
                Format = "pptx"
            };
        }

        // ---------------------------------------------------------------
        // Open from server bytes / insert template
        // ---------------------------------------------------------------

        /// <summary>
        /// Opens a .pptx from raw bytes in the editor, caching it in the local repository when a
        /// record id is given.
        /// </summary>
        public ActiveDocumentInfo OpenDocumentFromBytes(byte[] bytes, string fileName, string recordId = null, bool readOnly = false, IDictionary<string, string> properties = null)
        {
            if (bytes == null || bytes.Length == 0)
                throw new ArgumentException("Presentation bytes are empty.", nameof(bytes));

            // The extension sets Format and the temp file name. For example, "notes" with no
            // extension gives ".pptx", while safeFileName stays "notes" exactly as given.
            var extension = string.IsNullOrEmpty(fileName) ? ".pptx" : Path.GetExtension(fileName);
            if (string.IsNullOrEmpty(extension)) extension = ".pptx";
            var safeFileName = string.IsNullOrEmpty(fileName) ? ("presentation" + extension) : fileName;

            string path;
            if (!string.IsNullOrEmpty(recordId))
            {
                try
                {
                    // With a record id the bytes go into the repository. An IOException there is
                    // rethrown as LocalCopyLockedException, with the original exception kept as
                    // the inner exception.
                    path = _localFileService.SaveBytesToRepository(recordId, safeFileName, bytes);
                }
                catch (IOException ex)
                {
                    throw new LocalCopyLockedException("The local copy for this presentation is in use by another process: " + ex.Message, ex);
                }
            }
            else
            {
                // Without a record id the bytes go to a uniquely named temp file, which then backs
                // the opened deck.
                path = Path.Combine(Path.GetTempPath(), $"galrimex-open-{Guid.NewGuid():N}{extension}");
                File.WriteAllBytes(path, bytes);
            }

            // The properties are written into the file on disk before PowerPoint opens it, and
            // only for read-only opens.
            if (readOnly)
                OoxmlCustomPropertyWriter.TryWriteProperties(path, properties);

            // The arguments are ReadOnly, Untitled set to false so the deck keeps its file path,
            // and WithWindow set to true.
            var pres = _addIn.Application.Presentations.Open(path, readOnly ? MsoTriState.msoTrue : MsoTriState.msoFalse, MsoTriState.msoFalse, MsoTriState.msoTrue);
            NativeWindowActivator.Activate(SafeWindowHwnd(pres));
            return new ActiveDocumentInfo
            {
                Name = pres.Name,
                FullPath = pres.FullName,
                IsSaved = pres.Saved == MsoTriState.msoTrue,
                IsReadOnly = pres.ReadOnly == MsoTriState.msoTrue,
                // Opening an existing file hasn't been edited by the user yet.
                IsModified = pres.Saved != MsoTriState.msoTrue,
                Format = extension.TrimStart('.')
            };
        }

        /// <summary>Inserts a template deck's slides into the active presentation (or opens it
        /// as a new one if nothing is active).</summary>
        public ActiveDocumentInfo InsertTemplateFromBytes(byte[] bytes, string templateName = null)
        {
            if (bytes == null || bytes.Length == 0)
                throw new ArgumentException("Template bytes are empty.", nameof(bytes));

            // A GUID in the name keeps repeated inserts from colliding.
            var tempPath = Path.Combine(Path.GetTempPath(), $"galrimex-tpl-{Guid.NewGuid():N}.pptx");
            File.WriteAllBytes(tempPath, bytes);

            var pres = ActivePresentationOrNull();
            // With nothing active, the template temp file itself is opened as the deck. It is not
            // deleted here, because it becomes that presentation's file.
            if (pres == null)
            {
                var opened = _addIn.Application.Presentations.Open(tempPath, MsoTriState.msoFalse, MsoTriState.msoFalse, MsoTriState.msoTrue);
                return new ActiveDocumentInfo
                {
                    Name = opened.Name,
                    FullPath = opened.FullName,
                    IsSaved = opened.Saved == MsoTriState.msoTrue,
                    IsReadOnly = opened.ReadOnly == MsoTriState.msoTrue,
                    // Just opened from a template — no change to the document yet.
                    IsModified = opened.Saved != MsoTriState.msoTrue,
                    Format = "pptx"
                };
            }

            try
            {
                // Index Slides.Count places the inserted slides after the last existing slide;
                // SlideStart 1 with SlideEnd -1 takes the whole template.
                pres.Slides.InsertFromFile(tempPath, pres.Slides.Count, 1, -1);
            }
            finally
            {
                // The temp file is deleted whether or not the insert succeeded. A failed delete is
                // ignored, while an insert error still propagates.
                if (File.Exists(tempPath))
                {
                    try { File.Delete(tempPath); } catch { /* best-effort temp cleanup */ }
                }
            }

            // The info is read again from the active deck, so IsModified reflects the inserted
            // slides.
            return GetActiveDocumentInfo();
        }

        // ---------------------------------------------------------------
        // Controlled reopen (app action paths)
        // ---------------------------------------------------------------

        public ActiveDocumentInfo OpenLocalCopy(string path, bool readOnly = false)
        {
            // A missing copy fails with InvalidOperationException before PowerPoint is asked to
            // open anything.
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
                throw new InvalidOperationException("The local copy no longer exists at the expected path.");

            var pres = _addIn.Application.Presentations.Open(path, readOnly ? MsoTriState.msoTrue : MsoTriState.msoFalse, MsoTriState.msoFalse, MsoTriState.msoTrue);
            NativeWindowActivator.Activate(SafeWindowHwnd(pres));
            return new ActiveDocumentInfo
            {
                Name = pres.Name,
                FullPath = pres.FullName,
                IsSaved = pres.Saved == MsoTriState.msoTrue,
                IsReadOnly = pres.ReadOnly == MsoTriState.msoTrue,
                IsModified = pres.Saved != MsoTriState.msoTrue,
                Format = Path.GetExtension(path).TrimStart('.')
            };
        }

        /// <summary>
        /// Checks every open presentation for a GalriMex_RecordId or GalriMex_DocNumber custom
        /// property equal to either identifier, ignoring case, and activates the first deck that
        /// matches. It returns false when both identifiers are empty or nothing matches.
        /// </summary>
        public bool ActivateIfOpenInThisProcess(string recordId, string udin = null)
        {
            if (string.IsNullOrEmpty(recordId) && string.IsNullOrEmpty(udin)) return false;
            var cps = new CustomPropertyService(_addIn);
            foreach (Presentation pres in _addIn.Application.Presentations)
            {
                // A presentation whose properties cannot be read, or whose window fails to
                // activate, is skipped and the search goes on.
                try
                {
                    var props = cps.ReadProperties(pres, new[] { "GalriMex_RecordId", "GalriMex_DocNumber" });
                    props.TryGetValue("GalriMex_RecordId", out var docRecordId);
                    props.TryGetValue("GalriMex_DocNumber", out var docNumber);
                    // The comparisons are crossed: a recordId equal to the DocNumber property, or
                    // a udin equal to the RecordId property, also counts as a match.
                    bool recordMatch = !string.IsNullOrEmpty(recordId) &&
                        (string.Equals(docRecordId, recordId, StringComparison.OrdinalIgnoreCase) ||
                         string.Equals(docNumber, recordId, StringComparison.OrdinalIgnoreCase));
                    bool udinMatch = !string.IsNullOrEmpty(udin) &&
                        (string.Equals(docNumber, udin, StringComparison.OrdinalIgnoreCase) ||
                         string.Equals(docRecordId, udin, StringComparison.OrdinalIgnoreCase));
                    if ((recordMatch || udinMatch))
                    {
                        if (pres.Windows.Count > 0) pres.Windows[1].Activate();
                        NativeWindowActivator.Activate(SafeWindowHwnd(pres));
                        return true;
                    }
                }
                catch
                {
                }
            }
            return false;
        }

        // ---------------------------------------------------------------
        // Local repository migration
        // ---------------------------------------------------------------

        /// <summary>
        /// Best-effort move of the active presentation into the local repository under
        /// &lt;recordId&gt;\&lt;desiredFileName&gt;. Throws only when no presentation is active.
        /// </summary>
        public string RelocateActiveDocumentToRepository(string recordId, string desiredFileName = null)
        {
            var pres = ActivePresentationOrNull();
            if (pres == null) throw new InvalidOperationException("No active presentation.");

            bool hasPath = pres.Path.Length > 0;
            string fullName = hasPath ? pres.FullName : null;

            string effectiveFileName;
            // The desired name takes the current file's extension; for example, "Q3 Plan" with an
            // open "deck.pptm" gives "Q3 Plan.pptm", and an unsaved deck gets ".pptx". Without a
            // desired name, a saved deck keeps its name and an unsaved one with recordId "R7"
            // becomes "R7.pptx".
            if (!string.IsNullOrWhiteSpace(desiredFileName))
            {
                var ext = hasPath ? Path.GetExtension(pres.Name) : ".pptx";
                if (string.IsNullOrEmpty(ext)) ext = ".pptx";
                effectiveFileName = desiredFileName + ext;
            }
            else
            {
                effectiveFileName = hasPath ? pres.Name : (recordId + ".pptx");
            }

            SuppressSaveNudge = true;
            try
            {
                var repoPath = _localFileService.GetRepositoryFilePath(recordId, effectiveFileName);

                // If the deck already sits at its repository path, nothing is saved or written and
                // that path is returned.
                if (hasPath && _localFileService.IsUnderRepository(fullName)
                    && string.Equals(fullName, repoPath, StringComparison.OrdinalIgnoreCase))
                {
                    return fullName;
                }

                var dir = Path.GetDirectoryName(repoPath);
                if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);

                // SaveAs moves the open presentation to the repository path, so the user's later
                // saves land there; the third argument is EmbedTrueTypeFonts.
                pres.SaveAs(repoPath, PpSaveAsFileType.ppSaveAsDefault, MsoTriState.msoTriStateMixed);
                // The record's sidecar gets only the file name and the current UTC time in
                // round-trip "o" format; the other fields are passed as null.
                _localFileService.WriteSidecar(recordId, Path.GetFileName(repoPath), null, null, null, null, DateTime.UtcNow.ToString("o"));

                // The old file is deleted only after the deck has been saved at the new path, and
                // only when the two paths differ. A failed delete is traced, leaves both files in
                // place, and the repository path is still returned.
                if (!string.IsNullOrEmpty(fullName) && !string.Equals(fullName, repoPath, StringComparison.OrdinalIgnoreCase))
                {
                    try { File.Delete(fullName); }
                    catch (Exception ex)
                    {
                        System.Diagnostics.Trace.WriteLine("[GalriMex PowerPoint] Relocated to the local repository but could not delete the original file at " + fullName + ": " + ex);
                    }
                }
                return repoPath;
            }
            catch (Exception ex)
            {
                // Failures are traced, not thrown. For a never-saved deck whose SaveAs failed,
                // both paths are empty, so the result is null.
                System.Diagnostics.Trace.WriteLine("[GalriMex PowerPoint] Failed to relocate active presentation to the local repository: " + ex);
                // Where SaveAs had already moved the deck, the path it now lives at is returned.
                return pres.Path.Length > 0 ? pres.FullName : fullName;
            }
            finally
            {
                SuppressSaveNudge = false;
            }
        }

        /// <summary>
        /// Writes the active presentation's bytes to the repository path and returns them so the
        /// caller can upload.
        /// </summary>
        public (byte[] Bytes, string FileName) ImportActiveDocumentToRepository(string recordId, string desiredFileName)
        {
            (byte[] Bytes, string FileName) content = GetActiveDocumentBytes();
            // WriteAllBytes does not create the repository folder, so it is created first.
            _localFileService.EnsureRootFolderExists();
            // GetActiveDocumentBytes runs first and may save the active deck itself. The bytes
            // then go to the repository path for recordId and desiredFileName, while the returned
            // FileName is still the presentation's name or "Untitled.pptx", not desiredFileName.
            File.WriteAllBytes(_localFileService.GetRepositoryFilePath(recordId, desiredFileName), content.Bytes);
            return content;
        }

        /// <summary>Closes the active presentation.</summary>
        public void CloseActiveDocument(bool saveChanges = false)
        {
            // With no active deck, nothing happens.
            var pres = ActivePresentationOrNull();
            if (pres != null)
            {
                // Close discards unsaved changes without prompting, so with saveChanges the deck is
                // saved first.
                if (saveChanges) pres.Save();
                pres.Close();
            }
        }

        /// <summary>
        /// Closes the active repository-managed presentation and deletes its local copy.
        /// </summary>
        public void CloseActiveDocumentAndDeleteLocalCopy(string recordId)
        {
            var pres = ActivePresentationOrNull();
            if (pres == null) throw new InvalidOperationException("No active presentation to close.");

            bool hasPath = pres.Path.Length > 0;
            string fullName = hasPath ? pres.FullName : null;
            // The deck must have a path under the repository root; otherwise this throws before
            // closing, so nothing is closed or deleted.
            if (!hasPath || !_localFileService.IsUnderRepository(fullName))
            {
                throw new InvalidOperationException("Active presentation is not under the local repository root.");
            }

            // The deck is closed without saving, so pending edits are dropped. DeleteRecord then
            // works from recordId alone, not from the closed deck's path.
            pres.Close();
            _localFileService.DeleteRecord(recordId);
        }

        /// <summary>
        /// Writes plain text into the current text selection, or into the first selected shape
        /// when it has a text frame.
        /// </summary>
        public void InsertTextAtSelection(string text)
        {
            // A null text becomes an empty string, so passing null clears the targeted text.
            var value = text ?? string.Empty;
            try
            {
                var window = _addIn.Application.ActiveWindow;
                if (window == null) return;

                var selection = window.Selection;
                if (selection != null && selection.Type == PpSelectionType.ppSelectionText)
                {
                    selection.TextRange.Text = value;
                    return;
                }

                // For a shape selection only the first shape is used, and its whole text is
                // replaced. Other selection types, or a first shape without a text frame, leave
                // the deck unchanged.
                if (selection != null && selection.Type == PpSelectionType.ppSelectionShapes && selection.ShapeRange.Count > 0)
                {
                    var shape = selection.ShapeRange[1];
                    if (shape.HasTextFrame == MsoTriState.msoTrue)
                    {
                        shape.TextFrame.TextRange.Text = value;
                        return;
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors are traced and never reach the caller.
                System.Diagnostics.Trace.WriteLine("[GalriMex PowerPoint] InsertTextAtSelection failed: " + ex);
            }
        }

        /// <summary>
        /// Replaces every `{{marker}}` tag (case-insensitive) in shape, grouped-shape and
        /// table-cell text of the active presentation with `text`, leaving all other text untouched.
        /// </summary>
        /// <returns>True when the marker was found and replaced. Otherwise the text is written at
        /// the selection (InsertTextAtSelection), unless insertAtSelection is false, and false is
        /// returned.</returns>
        public bool ReplacePlaceholderOrInsertAtSelection(string placeholder, string text, bool insertAtSelection = true)
        {
            var value = text ?? string.Empty;
            if (string.IsNullOrEmpty(placeholder))
            {
                InsertTextAtSelection(value);
                return false;
            }

            var pres = ActivePresentationOrNull();
            if (pres == null)
            {
                InsertTextAtSelection(value);
                return false;
            }

            // "name" becomes "{{name}}". Anything that already starts with "{{" is used unchanged,
            // so "{{name" is searched exactly as given.
            var marker = placeholder.StartsWith("{{") ? placeholder : "{{" + placeholder + "}}";
            bool replaced = false;
            try
            {
                // Every slide is walked even after a match, so each occurrence in the deck is
                // replaced.
                foreach (Microsoft.Office.Interop.PowerPoint.Slide slide in pres.Slides)
                {
                    foreach (Shape shape in slide.Shapes)
                    {
                        if (ReplaceTextInShape(shape, marker, value))
                        {
                            replaced = true;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // An exception stops the rest of the search, but replacements already made stay
                // and replaced keeps its value.
                System.Diagnostics.Trace.WriteLine("[GalriMex PowerPoint] ReplacePlaceholderOrInsertAtSelection search failed: " + ex);
            }

            // Text is inserted at the selection only when nothing was replaced and the caller
            // allowed it.
            if (!replaced && insertAtSelection)
            {
                InsertTextAtSelection(value);
            }
            return replaced;
        }

        /// <summary>
        /// Recurses into group members, then table cells, then the shape's own text frame. A
        /// failure on one part is traced, and whatever was replaced before it is still reported.
        /// </summary>
        private static bool ReplaceTextInShape(Shape shape, string marker, string value)
        {
            bool replaced = false;
            if (shape == null) return false;
            try
            {
                if (shape.Type == Microsoft.Office.Core.MsoShapeType.msoGroup)
                {
                    foreach (Shape groupedShape in shape.GroupItems)
                    {
                        if (ReplaceTextInShape(groupedShape, marker, value)) replaced = true;
                    }
                }

                if (shape.HasTable == MsoTriState.msoTrue)
                {
                    var table = shape.Table;
                    // Table rows, columns and Cell(r, c) are all 1-based.
                    for (int r = 1; r <= table.Rows.Count; r++)
                    {
                        for (int c = 1; c <= table.Columns.Count; c++)
                        {
                            var cell = table.Cell(r, c).Shape;
                            if (cell.HasTextFrame == MsoTriState.msoTrue &&
                                ReplaceTextInTextRange(cell.TextFrame.TextRange, marker, value)) replaced = true;
                        }
                    }
                }

                if (shape.HasTextFrame == MsoTriState.msoTrue &&
                    ReplaceTextInTextRange(shape.TextFrame.TextRange, marker, value)) replaced = true;
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine("[GalriMex PowerPoint] ReplaceTextInShape failed on shape: " + ex);
            }
            return replaced;
        }

        private static bool ReplaceTextInTextRange(TextRange textRange, string marker, string value)
        {
            // A null range or one with empty text has nothing to search.
            if (textRange == null || string.IsNullOrEmpty(textRange.Text)) return false;

            bool replaced = false;
            try
            {
                // Find returns null when the marker is absent, which ends the loop.
                var found = textRange.Find(marker);
                while (found != null)
                {
                    // TextRange positions are 1-based. A marker found at Start 5 and replaced by
                    // "abc" now spans 5 to 7, so the next Find searches after position 7 and never
                    // rematches inside the inserted value.
                    found.Text = value;
                    replaced = true;
                    // Continue searching after the replacement.
                    found = textRange.Find(marker, found.Start + value.Length - 1);
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine("[GalriMex PowerPoint] ReplaceTextInTextRange failed: " + ex);
            }
            return replaced;
        }

        /// <summary>
        /// Reads the whole file with FileShare.ReadWrite, so a file another handle still has open
        /// for writing can be read. Each IOException causes a wait of delayMs and a retry; the last
        /// attempt's IOException, and any other exception at once, propagates. The defaults allow
        /// 10 attempts with 9 pauses of 150 ms, about 1.35 s of waiting.
        /// </summary>
        internal static byte[] ReadFileWithRetry(string path, int maxAttempts = 10, int delayMs = 150)
        {
            var attempt = 1;
            while (true)
            {
                try
                {
                    using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read,
                               FileShare.ReadWrite))
                    using (var ms = new MemoryStream())
                    {
                        stream.CopyTo(ms);
                        return ms.ToArray();
                    }
                }
                catch (IOException) when (attempt < maxAttempts)
                {
                    System.Threading.Thread.Sleep(delayMs);
                }

                attempt++;
            }
        }

        // ---------------------------------------------------------------
        // Private helpers
        // ---------------------------------------------------------------

        private Microsoft.Office.Interop.PowerPoint.Presentation ActivePresentationOrNull()
        {
            // Any failure reading ActivePresentation yields null, which the callers treat as no
            // presentation being active.
            try { return _addIn.Application.ActivePresentation; } catch { return null; }
        }

        /// <summary>
        /// Returns whether a presentation whose FullName equals <paramref name="fullPath"/>
        /// (case-insensitive) is currently open in this process, and whether it has unsaved
        /// changes (Saved is not true).
        /// </summary>
        public (bool IsOpen, bool IsDirty) GetDocumentOpenStatus(string fullPath)
        {
            // A null or empty path is reported as neither open nor dirty.
            if (string.IsNullOrEmpty(fullPath)) return (false, false);

            try
            {
                var app = _addIn?.Application;
                // A missing application or no open presentations means the file is not open.
                if (app == null || app.Presentations.Count == 0) return (false, false);

                foreach (Presentation pres in app.Presentations)
                {
                    try
                    {
                        // The match is on the full path string, ignoring case only, so the same
                        // file written in another path form does not match.
                        if (string.Equals(pres.FullName, fullPath, StringComparison.OrdinalIgnoreCase))
                        {
                            return (true, pres.Saved != MsoTriState.msoTrue);
                        }
                    }
                    catch
                    {
                        // a presentation mid-close - skip it, don't fail the read
                    }
                }
            }
            catch
            {
                // application not available
            }

            // Also reached when no presentation matched or the application threw.
            return (false, false);
        }
    }
}
