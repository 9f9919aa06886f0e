/*
 * Connects the add-in to Excel's object model. It reports on the active workbook, turns it into
 * bytes, opens or creates workbooks from bytes or repository paths, moves or deletes the active
 * workbook's local copy, and fills '{{name}}' placeholders. Repository paths, sidecars and
 * deletions go through LocalFileService, while byte content for Excel passes through uniquely
 * named temporary files. The static SuppressSaveNudge flag is raised around the saves this class
 * makes itself and lowered in finally blocks. Files that Excel has just written are read back with
 * ReadFileWithRetry to get past short IO locks.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.Office.Interop.Excel;
using GalriMex.Office.Shared.LocalRepository;
using GalriMex.Office.Shared.Models;
using GalriMex.Office.Shared.Utilities;

namespace GalriMex.Excel.VSTO.Integration
{
    public class ExcelInteropService
    {
        /// <summary>Set while this service saves workbooks itself.</summary>
        public static bool SuppressSaveNudge;

        private readonly ThisAddIn _addIn;
        private readonly LocalFileService _localFileService;

        /// <summary>
        /// The public constructor gives each service its own LocalFileService. The internal one
        /// lets the caller supply one.
        /// </summary>
        public ExcelInteropService(ThisAddIn addIn) : this(addIn, new LocalFileService()) { }

        internal ExcelInteropService(ThisAddIn addIn, LocalFileService localFileService)
        {
            _addIn = addIn;
            _localFileService = localFileService;
        }

        /// <summary>
        /// Best-effort read of the application window (HWND) for activation.
        /// A detached Excel window can throw here.
        /// </summary>
        private static int SafeAppHwnd(Application app)
        {
            // Zero comes back both for a null application and for any exception while reading
            // Hwnd. In those cases callers pass 0 to NativeWindowActivator.
            try { return app != null ? app.Hwnd : 0; }
            catch { return 0; }
        }

        // Get active workbook info.
        // Returns null when no workbook is active.
        public ActiveDocumentInfo GetActiveDocumentInfo()
        {
            var workbook = ActiveWorkbookOrNull();

            if (workbook == null)
            {
                return null;
            }

            // An empty Path marks a workbook that was never saved, so FullPath is null and Format
            // falls back to xlsx. Otherwise Format is the text after the last dot of FullName,
            // e.g. 'C:\data\Book1.xlsm' gives 'xlsm'. With no dot at all, LastIndexOf returns -1
            // and the whole FullName comes back.
            return new ActiveDocumentInfo
            {
                Name = workbook.Name,
                FullPath = workbook.Path.Length > 0 ? workbook.FullName : null,
                IsSaved = workbook.Saved,
                IsReadOnly = workbook.ReadOnly,
                IsModified = !workbook.Saved,
                Format = workbook.Path.Length > 0
                    ? workbook.FullName.Substring(workbook.FullName.LastIndexOf('.') + 1)
                    : "xlsx"
            };
        }

        public (byte[] Bytes, string FileName) GetActiveDocumentBytes()
        {
            var workbook = ActiveWorkbookOrNull();

            if (workbook == null)
            {
                throw new InvalidOperationException("No active workbook to read.");
            }

            // Raised before any save or copy below and cleared in the outer finally, so it is
            // reset even when Save or a read throws.
            SuppressSaveNudge = true;
            try
            {
                // A read-only workbook cannot be saved in place; read a temporary copy instead.
                if (workbook.Path.Length > 0 && workbook.ReadOnly)
                {
                    // The 'N' format gives 32 hex digits with no hyphens, so each temporary name
                    // is unique. The name always ends in .xlsx, and the workbook's own Name is
                    // returned with the bytes.
                    var tempFile = Path.Combine(Path.GetTempPath(), $"galrimex-{Guid.NewGuid():N}.xlsx");
                    workbook.SaveCopyAs(tempFile);
                    // The finally deletes the copy once the read returns or gives up, and it
                    // ignores a failed delete.
                    try { return (ReadFileWithRetry(tempFile), workbook.Name); }
                    finally { try { File.Delete(tempFile); } catch { /* ignore */ } }
                }

                // Save through Excel first. A cloud-hosted workbook has a URL path that cannot be
                // read as a local file, so it is read from a temporary copy.
                if (workbook.Path.Length > 0)
                {
                    // Saving first writes pending edits to disk, so the bytes read back match what
                    // the user sees in Excel.
                    workbook.Save();
                    // A local file is read in place, and its shared read/write access lets the
                    // read succeed while Excel still holds the file open.
                    if (!PathUtilities.IsCloudUrl(workbook.FullName))
                    {
                        return (ReadFileWithRetry(workbook.FullName), workbook.Name);
                    }
                    // The temporary copies made in this method are deleted once read.
                    var tempFile = Path.Combine(Path.GetTempPath(), $"galrimex-{Guid.NewGuid():N}.xlsx");
                    workbook.SaveCopyAs(tempFile);
                    try { return (ReadFileWithRetry(tempFile), workbook.Name); }
                    finally { try { File.Delete(tempFile); } catch { /* ignore */ } }
                }

                // A workbook that was never saved has no file to read, so a temporary copy is read
                // and labelled Untitled.xlsx instead of the workbook's Name.
                var unsaved = Path.Combine(Path.GetTempPath(), $"galrimex-{Guid.NewGuid():N}.xlsx");
                workbook.SaveCopyAs(unsaved);
                try { return (ReadFileWithRetry(unsaved), "Untitled.xlsx"); }
                finally { try { File.Delete(unsaved); } catch { /* ignore */ } }
            }
            finally
            {
                SuppressSaveNudge = false;
            }
        }

        // Returns the active workbook's file path, or null when no workbook is active.
        public string GetActiveDocumentPath()
        {
            var workbook = ActiveWorkbookOrNull();
            // An empty Path means the workbook has never been saved, and that case is reported as
            // null, just like no workbook.
            if (workbook == null || string.IsNullOrEmpty(workbook.Path))
            {
                return null;
            }
            return workbook.FullName;
        }

        /// <summary>
        /// When <paramref name="recordId"/> or <paramref name="fileName"/> is supplied, the new
        /// workbook is created and pre-saved into the local repository. Otherwise a blank unsaved
        /// Untitled workbook is left as the active document.
        /// </summary>
        public ActiveDocumentInfo CreateNewBlankDocument(string recordId = null, string fileName = null)
        {
            var application = _addIn.Application;
            // The workbook is created first; repository handling below only runs when a record id
            // or file name is given.
            var workbook = application.Workbooks.Add();

            // Either argument triggers the pre-save. fileName is tested with IsNullOrEmpty here
            // but IsNullOrWhiteSpace below, so a fileName of spaces with no recordId falls back to
            // 'workbook'.
            if (!String.IsNullOrEmpty(fileName) || !String.IsNullOrEmpty(recordId))
            {
                string baseName;
                if (!string.IsNullOrWhiteSpace(fileName))
                {
                    baseName = fileName;
                }
                else
                {
                    baseName = recordId ?? "workbook";
                }

                // After sanitising, a name that already ends in '.XLSX' (any letter case) is kept
                // as it is, while 'Report' becomes 'Report.xlsx'.
                string localName = LocalFileService.SanitizeForPath(baseName);
                if (!localName.EndsWith(".xlsx", StringComparison.OrdinalIgnoreCase))
                {
                    localName += ".xlsx";
                }
                // Without a record id the file goes to the repository path keyed by 'new'.
                string localPath = _localFileService.GetRepositoryFilePath(recordId ?? "new", localName);
                string localDir = Path.GetDirectoryName(localPath);
                if (!Directory.Exists(localDir))
                {
                    Directory.CreateDirectory(localDir);
                }

                SuppressSaveNudge = true;
                try
                {
                    // xlNoChange keeps the workbook's access mode. A SaveAs failure is only
                    // traced, so the method still returns info for the new workbook, with a null
                    // FullPath if it never reached disk.
                    workbook.SaveAs(localPath,
                        Type.Missing,
                        Type.Missing, Type.Missing, Type.Missing, Type.Missing,
                        XlSaveAsAccessMode.xlNoChange);
                }
                catch (Exception ex)
                {
                    System.Diagnostics.Trace.WriteLine(
                        "[GalriMex Excel] Failed to pre-save new profiled workbook to the local repository: " + ex);
                }
                finally
                {
                    SuppressSaveNudge = false;
                }
            }

            // Activation failures are ignored. The window is brought forward with the handle from
            // SafeAppHwnd, which is 0 when it cannot be read.
            try { workbook.Activate(); } catch { }
            NativeWindowActivator.Activate(SafeAppHwnd(_addIn.Application));

            // Format is fixed at xlsx, to match the suffix forced above.
            return new ActiveDocumentInfo
            {
                Name = workbook.Name,
                FullPath = workbook.Path.Length > 0 ? workbook.FullName : null,
                IsSaved = workbook.Saved,
                IsReadOnly = workbook.ReadOnly,
                IsModified = !workbook.Saved,
                Format = "xlsx"
            };
        }

        /// <summary>
        /// Saves the bytes into the local repository when a record id is given (otherwise into a
        /// temporary file) and opens that path in Excel.
        /// </summary>
        public ActiveDocumentInfo OpenDocumentFromBytes(byte[] bytes, string fileName, string recordId = null, bool readOnly = false, IDictionary<string, string> properties = null)
        {
            if (bytes == null || bytes.Length == 0)
            {
                throw new ArgumentException("Workbook bytes are empty.", nameof(bytes));
            }

            // The extension comes from fileName and falls back to .xlsx, e.g. 'data.csv' gives
            // '.csv', while 'notes' gives '' and so '.xlsx'. The same extension names the
            // temporary file and fills Format.
            string extension = string.IsNullOrEmpty(fileName) ? ".xlsx" : Path.GetExtension(fileName);
            if (string.IsNullOrEmpty(extension))
            {
                extension = ".xlsx";
            }

            // An empty fileName becomes 'workbook' plus that extension, i.e. 'workbook.xlsx'.
            string safeFileName = !String.IsNullOrEmpty(fileName) ? fileName : "workbook" + extension;

            string targetPath;
            if (!String.IsNullOrEmpty(recordId))
            {
                try
                {
                    // An IOException from the repository write is rethrown as
                    // LocalCopyLockedException, with the original as its inner exception.
                    targetPath = this._localFileService.SaveBytesToRepository(recordId, safeFileName, bytes);
                }
                catch (IOException ioEx)
                {
                    throw new LocalCopyLockedException(
                        "The local copy for this workbook is in use by another process: " + ioEx.Message, ioEx);
                }
            }
            else
            {
                // Without a record id the bytes go to a uniquely named temporary file, which Excel
                // then opens directly.
                targetPath = Path.Combine(Path.GetTempPath(), $"galrimex-open-{Guid.NewGuid():N}{extension}");
                File.WriteAllBytes(targetPath, bytes);
            }

            // The properties are written into the file before Workbooks.Open, while Excel does not
            // yet hold the file.
            if (readOnly)
            {
                // Stamp the custom properties into the file itself for a read-only session.
                OoxmlCustomPropertyWriter.TryWriteProperties(targetPath, properties);
            }

            // Open read-only when requested, so Excel itself locks the file.
            Application app = this._addIn.Application;
            // The third argument of Workbooks.Open is ReadOnly, so a read-only request is made to
            // Excel itself.
            Workbook workbook = app.Workbooks.Open(targetPath, Type.Missing, readOnly);
            workbook.Activate();
            NativeWindowActivator.Activate(SafeAppHwnd(app));

            // FullPath is the opened file's path, and Format drops the leading dot, e.g. '.xlsm'
            // becomes 'xlsm'.
            return new ActiveDocumentInfo
            {
                Name = workbook.Name,
                FullPath = workbook.FullName,
                IsSaved = workbook.Saved,
                IsReadOnly = workbook.ReadOnly,
                IsModified = !workbook.Saved,
                Format = extension.TrimStart('.')
            };
        }

        public ActiveDocumentInfo InsertTemplateFromBytes(byte[] bytes, string templateName = null)
        {
            if (bytes == null || bytes.Length == 0)
            {
                throw new ArgumentException("Template bytes are empty.", nameof(bytes));
            }

            // The template bytes must be on disk before Excel can open them.
            var tempFile = Path.Combine(Path.GetTempPath(), $"galrimex-tpl-{Guid.NewGuid():N}.xlsx");
            File.WriteAllBytes(tempFile, bytes);

            var workbook = ActiveWorkbookOrNull();
            // With no workbook open, the template file itself is opened as the workbook. On this
            // path the temporary file is not deleted, and FullPath points at it.
            if (workbook == null)
            {
                var opened = this._addIn.Application.Workbooks.Open(tempFile);
                return new ActiveDocumentInfo
                {
                    Name = opened.Name,
                    FullPath = opened.FullName,
                    IsSaved = opened.Saved,
                    IsReadOnly = opened.ReadOnly,
                    IsModified = !opened.Saved,
                    Format = "xlsx"
                };
            }

            Workbook source = null;
            try
            {
                // Open read-only, then append sheets after the last existing sheet.
                source = this._addIn.Application.Workbooks.Open(tempFile, ReadOnly: true);
                // sheetRef is the target's last sheet, fixed before any copying starts.
                var sheetRef = workbook.Worksheets[workbook.Worksheets.Count];
                // Sheets are copied from the template's last to its first, each placed directly
                // after the same sheetRef, so they keep their order. For template sheets A, B, C
                // the copies go in as C, then B before C, then A before B.
                for (int i = source.Worksheets.Count; i >= 1; i--)
                {
                    var sheet = (Worksheet)source.Worksheets[i];
                    sheet.Copy(After: sheetRef);
                }
            }
            finally
            {
                // The template is closed without saving, and the temporary file is deleted,
                // whether or not the copying succeeded. Failures in this cleanup are ignored.
                if (source != null)
                {
                    try { source.Close(false); } catch { /* ignore */ }
                }
                if (File.Exists(tempFile))
                {
                    try { File.Delete(tempFile); } catch { /* ignore */ }
                }
            }

            // The result describes the active target workbook, not the template.
            return this.GetActiveDocumentInfo();
        }

        public ActiveDocumentInfo OpenLocalCopy(string path, bool readOnly = false)
        {
            // The path is checked before Excel is asked to open it, so a missing copy raises this
            // message instead of an Excel error.
            if (String.IsNullOrEmpty(path) || !File.Exists(path))
            {
                throw new InvalidOperationException("The local copy no longer exists at the expected path.");
            }

            var application = this._addIn.Application;
            // Only FileName and ReadOnly are set; every other optional argument is Type.Missing.
            var workbook = application.Workbooks.Open(
                path,
                Type.Missing,
                readOnly,
                Type.Missing,
                Type.Missing,
                Type.Missing,
                Type.Missing,
                Type.Missing,
                Type.Missing,
                Type.Missing,
                Type.Missing,
                Type.Missing,
                Type.Missing,
                Type.Missing,
                Type.Missing);
            workbook.Activate();
            NativeWindowActivator.Activate(SafeAppHwnd(application));

            // Format is the path's extension without the dot.
            return new ActiveDocumentInfo
            {
                Name = workbook.Name,
                FullPath = workbook.FullName,
                IsSaved = workbook.Saved,
                IsReadOnly = workbook.ReadOnly,
                IsModified = !workbook.Saved,
                Format = Path.GetExtension(path).TrimStart('.')
            };
        }

        public bool ActivateIfOpenInThisProcess(string recordId, string udin = null)
        {
            // With neither key there is nothing to match, so no workbook is searched.
            if (string.IsNullOrEmpty(recordId) && string.IsNullOrEmpty(udin))
            {
                return false;
            }

            var customProps = new CustomPropertyService(this._addIn);
            foreach (Microsoft.Office.Interop.Excel.Workbook wb in this._addIn.Application.Workbooks)
            {
                // A workbook whose properties cannot be read is skipped, and the search goes on.
                try
                {
                    // Each workbook's two custom properties are read. Either key may match either
                    // property, ignoring case, so a recordId found in GalriMex_DocNumber or a udin
                    // found in GalriMex_RecordId also counts.
                    var props = customProps.ReadProperties(wb, new[] { "GalriMex_RecordId", "GalriMex_DocNumber" });

                    props.TryGetValue("GalriMex_RecordId", out string rId);
                    props.TryGetValue("GalriMex_DocNumber", out string docNum);

                    if ((!string.IsNullOrEmpty(recordId) && (string.Equals(rId, recordId, StringComparison.OrdinalIgnoreCase) || string.Equals(docNum, recordId, StringComparison.OrdinalIgnoreCase))) ||
                        (!string.IsNullOrEmpty(udin) && (string.Equals(docNum, udin, StringComparison.OrdinalIgnoreCase) || string.Equals(rId, udin, StringComparison.OrdinalIgnoreCase))))
                    {
                        // The first matching workbook wins and is brought to the front.
                        wb.Activate();
                        NativeWindowActivator.Activate(SafeAppHwnd(this._addIn.Application));
                        return true;
                    }
                }
                catch
                {
                }
            }

            return false;
        }

        public string RelocateActiveDocumentToRepository(string recordId, string desiredFileName = null)
        {
            var workbook = ActiveWorkbookOrNull();
            if (workbook == null)
            {
                throw new InvalidOperationException("No active workbook.");
            }

            // 'Saved' here means the workbook has a disk path, not that it has no pending edits.
            bool isSaved = workbook.Path.Length > 0;
            string sourcePath = isSaved ? workbook.FullName : null;

            string safeFileName;
            if (!String.IsNullOrWhiteSpace(desiredFileName))
            {
                // A desired name gets the current extension added, or .xlsx for an unsaved
                // workbook or a name without one, e.g. 'Budget' on 'old.xlsm' gives 'Budget.xlsm'.
                string sourceExt = isSaved ? Path.GetExtension(workbook.Name) : ".xlsx";
                if (string.IsNullOrEmpty(sourceExt)) sourceExt = ".xlsx";
                safeFileName = desiredFileName + sourceExt;
            }
            else
            {
                // Without a desired name the current file name is kept, or recordId plus '.xlsx'
                // for an unsaved workbook.
                safeFileName = isSaved ? workbook.Name : recordId + ".xlsx";
            }

            SuppressSaveNudge = true;
            try
            {
                // The target is built from the record id and the chosen name. The comparison below
                // ignores case, so paths that differ only in case count as the same file.
                var targetPath = this._localFileService.GetRepositoryFilePath(recordId, safeFileName);

                // The active workbook is already under the repository root at exactly the target
                // path: saving it over itself would achieve nothing. Already relocated - done.
                if (isSaved
                    && this._localFileService.IsUnderRepository(sourcePath)
                    && string.Equals(sourcePath, targetPath, StringComparison.OrdinalIgnoreCase))
                {
                    return sourcePath;
                }

                var targetDir = Path.GetDirectoryName(targetPath);
                if (!Directory.Exists(targetDir))
                {
                    Directory.CreateDirectory(targetDir);
                }

                // SaveAs moves the open workbook to the target, so Excel goes on editing the
                // repository copy. xlNoChange keeps its access mode.
                workbook.SaveAs(targetPath,
                    Type.Missing,
                    Type.Missing, Type.Missing, Type.Missing, Type.Missing,
                    XlSaveAsAccessMode.xlNoChange);

                // Write a sidecar recording when the record's file was created.
                this._localFileService.WriteSidecar(
                    recordId: recordId,
                    fileName: Path.GetFileName(targetPath),
                    syncStatus: null, localRevision: null, lastSyncedRevision: null, lastSyncedRemoteVersion: null,
                    lastSyncedAt: DateTime.UtcNow.ToString("o"));

                // The old file is removed only after SaveAs and the sidecar write have succeeded,
                // and only when its path differs. A failed delete is traced and does not change
                // the returned path.
                if (!string.IsNullOrEmpty(sourcePath) && !string.Equals(sourcePath, targetPath, StringComparison.OrdinalIgnoreCase))
                {
                    try
                    {
                        File.Delete(sourcePath);
                    }
                    catch (Exception cleanupEx)
                    {
                        System.Diagnostics.Trace.WriteLine(
                            "[GalriMex Excel] Relocated to the local repository but could not delete the original file at " +
                                sourcePath + ": " + cleanupEx);
                    }
                }
                // The new repository path is returned to the caller.
                return targetPath;
            }
            catch (Exception ex)
            {
                // Any failure is traced rather than thrown, so the caller gets the workbook's
                // current path, or null for an unsaved workbook that was never saved.
                System.Diagnostics.Trace.WriteLine(
                    "[GalriMex Excel] Failed to relocate active workbook to the local repository: " + ex);
                // Where SaveAs had already moved the workbook, the path it now lives at is returned.
                return workbook.Path.Length > 0 ? workbook.FullName : sourcePath;
            }
            finally
            {
                SuppressSaveNudge = false;
            }
        }

        public (byte[] Bytes, string FileName) ImportActiveDocumentToRepository(string recordId, string desiredFileName)
        {
            // GetActiveDocumentBytes saves or copies the workbook and returns its bytes. Those
            // bytes are written into the repository as a separate file, while the open workbook
            // stays at its own path.
            var doc = GetActiveDocumentBytes();
            // desiredFileName is used as given, with no sanitising and no added extension.
            var localPath = this._localFileService.GetRepositoryFilePath(recordId, desiredFileName);
            // The repository folder is created first, as the other repository writes do.
            this._localFileService.EnsureRootFolderExists();
            // The returned tuple still carries the workbook's own name, not desiredFileName.
            File.WriteAllBytes(localPath, doc.Bytes);
            return doc;
        }

        public void CloseActiveDocument(bool saveChanges = false)
        {
            var workbook = ActiveWorkbookOrNull();
            if (workbook != null)
            {
                // By default pending edits are discarded without a prompt. Nothing happens when no
                // workbook is active.
                workbook.Close(saveChanges);
            }
        }

        public void CloseActiveDocumentAndDeleteLocalCopy(string recordId)
        {
            var workbook = ActiveWorkbookOrNull();
            if (workbook == null)
            {
                throw new InvalidOperationException("No active workbook to close.");
            }

            bool isSaved = workbook.Path.Length > 0;
            string sourcePath = isSaved ? workbook.FullName : null;

            // The workbook must have a disk path under the repository root, or the method throws
            // before anything is closed.
            bool isInRepo = isSaved && this._localFileService.IsUnderRepository(sourcePath);
            if (!isInRepo)
            {
                throw new InvalidOperationException("Active workbook is not under the local repository root.");
            }

            // Closing without saving releases Excel's hold on the file before the record's local
            // files are deleted.
            workbook.Close(false);
            this._localFileService.DeleteRecord(recordId);
        }

        public void InsertTextAtSelection(string text)
        {
            try
            {
                var application = this._addIn.Application;
                // Only the active cell is written, not the whole selection. Any failure is
                // swallowed.
                if (application.ActiveCell != null)
                {
                    application.ActiveCell.Value2 = text;
                }
            }
            catch
            {
            }
        }

        public bool ReplacePlaceholderOrInsertAtSelection(string placeholder, string text, string fieldtype)
        {
            // '{{placeholder}}' markers are replaced on every sheet. When a marker is given but
            // not found, the value is not written to the active cell.
            if (string.IsNullOrEmpty(placeholder))
            {
                // Without a placeholder, the text goes to the active cell and false is returned,
                // even if that write worked.
                this.InsertTextAtSelection(text);
                return false;
            }

            var workbook = ActiveWorkbookOrNull();
            if (workbook == null)
            {
                // The same fallback applies when no workbook is active.
                this.InsertTextAtSelection(text);
                return false;
            }

            // e.g. placeholder 'Amount' searches for '{{Amount}}'.
            string searchTarget = "{{" + placeholder + "}}";
            bool found = false;

            foreach (Worksheet ws in workbook.Worksheets)
            {
                try
                {
                    // Whole-cell markers get a typed number/date with a display format when the
                    // payload parses to the field type; remaining markers get plain text.
                    if (ReplaceTypedWholeCellMatches(ws, searchTarget, text, fieldtype))
                    {
                        found = true;
                    }

                    // Cells.Replace then swaps the marker for text inside longer cell text
                    // (xlPart), ignoring case because MatchCase is false. Cells already typed
                    // above no longer hold the marker, so they are not changed again.
                    if (ws.Cells.Replace(searchTarget, text, XlLookAt.xlPart, XlSearchOrder.xlByRows, false))
                    {
                        found = true;
                    }
                }
                catch (Exception ex)
                {
                    // A failing sheet is traced and skipped, so the remaining sheets are still
                    // processed.
                    System.Diagnostics.Trace.WriteLine(
                        "[GalriMex Excel] ReplacePlaceholderOrInsertAtSelection failed on sheet \"" +
                            (ws != null ? ws.Name : null) + "\": " + ex);
                }
            }

            // True when at least one sheet had at least one replacement of either kind.
            return found;
        }

        // Exact whole-cell markers: overwrite the value with the payload typed per the form's own
        // fieldtype, and set that type's display format when the payload actually parses to the
        // advertised type. Inline 'LABEL: {{M}}' markers keep Cells.Replace text substitution.
        private static bool ReplaceTypedWholeCellMatches(Worksheet sheet, string marker, string text, string fieldtype)
        {
            object value;
            string numberFormat;
            // A payload that is untyped or does not parse returns false at once, and every marker
            // is left for the text replace.
            if (!TryGetTypedValue(fieldtype, text, out value, out numberFormat))
            {
                return false;
            }

            bool replaced = false;
            Range firstMatch = null;
            // Find looks in cell values for a cell that is exactly the marker, ignoring case,
            // searching by rows.
            Range found = sheet.Cells.Find(
                marker, Type.Missing, XlFindLookIn.xlValues, XlLookAt.xlWhole,
                XlSearchOrder.xlByRows, XlSearchDirection.xlNext, false, Type.Missing, Type.Missing);

            // The loop ends when FindNext returns null or comes back to the first match's address,
            // whichever happens first.
            while (found != null)
            {
                if (firstMatch == null)
                {
                    firstMatch = found;
                }
                else if (string.Equals(
                    found.get_Address(Type.Missing, Type.Missing, XlReferenceStyle.xlA1, Type.Missing, Type.Missing),
                    firstMatch.get_Address(Type.Missing, Type.Missing, XlReferenceStyle.xlA1, Type.Missing, Type.Missing),
                    StringComparison.Ordinal))
                {
                    break; // wrapped back around to the first match - every match visited once
                }

                // Value2 takes the number or OLE date serial, and NumberFormat its display
                // pattern, e.g. '1234.5' as Currency becomes 1234.5 shown as 1,234.50.
                found.Value2 = value;
                found.NumberFormat = numberFormat;
                replaced = true;
                found = sheet.Cells.FindNext(found);
            }

            return replaced;
        }

        // Typed conversion per field type: integers, decimals and yyyy-MM-dd dates shown as
        // dd/mm/yyyy. Anything that doesn't parse stays text.
        private static bool TryGetTypedValue(string fieldtype, string text, out object value, out string numberFormat)
        {
            value = null;
            numberFormat = null;
            // A blank payload is never typed.
            if (string.IsNullOrWhiteSpace(text))
            {
                return false;
            }

            // fieldtype is matched case-sensitively. Any other name, or null, falls through to
            // false.
            switch (fieldtype)
            {
                case "Int":
                    {
                        double d;
                        // NumberStyles.Integer allows surrounding whitespace and a leading sign,
                        // but no separators or decimal point. So '1200' becomes 1200 shown as
                        // 1,200, while '1,200' or '12.5' stay text. The value is stored as a
                        // double.
                        if (double.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out d))
                        {
                            value = d;
                            numberFormat = "#,##0";
                            return true;
                        }
                        break;
                    }
                case "Float":
                case "Currency":
                    {
                        double d;
                        // NumberStyles.Float allows a decimal point and an exponent but no
                        // thousands separator, with '.' as the decimal mark, e.g. '1e3' becomes
                        // 1000.
                        if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out d))
                        {
                            value = d;
                            numberFormat = "#,##0.00";
                            return true;
                        }
                        break;
                    }
                case "Date":
                    {
                        DateTime d;
                        if (DateTime.TryParseExact(
                            text, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out d))
                        {
                            // Only the exact yyyy-MM-dd form is accepted. The date is stored as
                            // its OLE Automation serial number, as Excel cells hold dates, and is
                            // shown day first.
                            value = d.ToOADate();
                            numberFormat = "dd/mm/yyyy";
                            return true;
                        }
                        break;
                    }
            }

            return false;
        }

        internal static byte[] ReadFileWithRetry(string path, int maxAttempts = 10, int delayMs = 150)
        {
            // Attempts are counted from 1. An IOException on any attempt before maxAttempts sleeps
            // delayMs and retries, while the filter lets the last one propagate. With the defaults
            // that is up to 10 reads and 9 waits, or 1350 ms of sleeping. Exceptions that are not
            // IOExceptions rise at once.
            for (int attempt = 1; ; attempt++)
            {
                try
                {
                    // FileShare.ReadWrite lets the read open a file that Excel or another process
                    // still has open for writing.
                    using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    using (var buffer = new MemoryStream())
                    {
                        stream.CopyTo(buffer);
                        return buffer.ToArray();
                    }
                }
                catch (IOException) when (attempt < maxAttempts)
                {
                    Thread.Sleep(delayMs);
                }
            }
        }

        public (bool IsOpen, bool IsModified) GetDocumentOpenStatus(string fullPath)
        {
            // A null or empty path is never reported as open.
            if (string.IsNullOrEmpty(fullPath))
            {
                return (false, false);
            }

            try
            {
                // A null add-in or application, no open workbooks, or any Excel error all read as
                // not open and not modified.
                var application = this._addIn?.Application;
                if (application == null || application.Workbooks.Count == 0)
                {
                    return (false, false);
                }

                foreach (Workbook workbook in application.Workbooks)
                {
                    try
                    {
                        // The path must equal a workbook's FullName, ignoring case. The first
                        // match reports whether it has unsaved edits, and a workbook whose
                        // FullName throws is skipped.
                        if (string.Equals(workbook.FullName, fullPath, StringComparison.OrdinalIgnoreCase))
                        {
                            return (true, !workbook.Saved);
                        }
                    }
                    catch
                    {
                        continue;
                    }
                }
            }
            catch
            {
                return (false, false);
            }

            return (false, false);
        }

        private Workbook ActiveWorkbookOrNull()
        {
            try
            {
                // A missing active workbook and an exception while reading it both come back as
                // null, so callers only need to test for null.
                return this._addIn.Application.ActiveWorkbook;
            }
            catch
            {
                return null;
            }
        }
    }
}
