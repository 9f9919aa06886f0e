using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Office.Interop.Word;
using GalriMex.Office.Shared.LocalRepository;
using GalriMex.Office.Shared.Models;
using GalriMex.Office.Shared.Utilities;

namespace GalriMex.Word.VSTO.Integration
{
    public class WordInteropService
    {
        private readonly ThisAddIn _addIn;

        // Used internally to suppress the "don't forget to save" nudge when the
        // app itself does a read-only save-out or a deliberate save operation.
        public static bool SuppressSaveNudge;

        private readonly LocalFileService _localFileService;

        public WordInteropService(ThisAddIn addIn)
            : this(addIn, new LocalFileService())
        {
        }

        internal WordInteropService(ThisAddIn addIn, LocalFileService localFileService)
        {
            _addIn = addIn;
            _localFileService = localFileService;
        }

        /// <summary>
        /// Returns 0 when there is no application or active window, or when the COM call throws.
        /// Callers can pass the result straight to NativeWindowActivator without their own guard.
        /// </summary>
        private static int SafeActiveWindowHwnd(Microsoft.Office.Interop.Word.Application app)
        {
            try
            {
                return app?.ActiveWindow?.Hwnd ?? 0;
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Returns null rather than throwing when no document is active.
        /// </summary>
        public ActiveDocumentInfo GetActiveDocumentInfo()
        {
            Document doc = ActiveDocumentOrNull();
            if (doc is null) return null;

            // Path is empty for a document that has never been saved; remote
            // (http/ftp) locations are not treated as local paths either.
            bool hasPath = doc.Path.Length > 0 && IsLocalFilePath(doc.FullName);

            // Format is the text after the last dot of the full path, e.g. "C:\Docs\memo.docx"
            // gives "docx". Both it and FullPath stay null for unsaved or remote documents.
            return new ActiveDocumentInfo
            {
                Name = doc.Name,
                FullPath = hasPath ? doc.FullName : null,
                IsSaved = doc.Saved,
                IsReadOnly = doc.ReadOnly,
                IsModified = !doc.Saved,
                Format = hasPath ? doc.FullName.Substring(doc.FullName.LastIndexOf('.') + 1) : null
            };
        }

        /// <summary>
        /// Saves the document before reading, so the bytes include edits not yet on disk.
        /// </summary>
        public (byte[] DocumentBytes, string FileName) GetActiveDocumentBytes()
        {
            Document doc = ActiveDocumentOrNull();
            if (doc is null) throw new InvalidOperationException("No active document to read.");

            // The flag is static and shared. The finally block clears it even when a save or read
            // throws, so a failure never leaves the nudge switched off.
            SuppressSaveNudge = true;
            try
            {
                // Taken before SaveAs2, which rebinds the document to the temp file's name.
                string originalName = doc.Name;
                if (doc.Path.Length > 0 && IsLocalFilePath(doc.FullName))
                {
                    if (doc.ReadOnly)
                    {
                        // A read-only document cannot accept Save; save a copy to a
                        // temp file instead and read that.
                        string tempPath = Path.Combine(Path.GetTempPath(), $"galrimex-{Guid.NewGuid():N}.docx");
                        // SaveAs2 rebinds the open document to the temp path, so the read-only
                        // original on disk is left untouched.
                        doc.SaveAs2(tempPath);
                        return (ReadFileWithRetry(tempPath), originalName);
                    }

                    doc.Save();
                    return (ReadFileWithRetry(doc.FullName), doc.Name);
                }

                // Unsaved or remote documents are written to a fresh temp file, and Word keeps the
                // document open at that path afterwards.
                string path = Path.Combine(Path.GetTempPath(), $"galrimex-{Guid.NewGuid():N}.docx");
                doc.SaveAs2(path);
                // Fallback for when Word reports an empty name; an unsaved document's name
                // ("Document1") has no extension and the temp copy is a .docx.
                string name = string.IsNullOrEmpty(originalName) ? "Untitled.docx"
                    : Path.HasExtension(originalName) ? originalName : originalName + ".docx";
                return (ReadFileWithRetry(path), name);
            }
            finally
            {
                SuppressSaveNudge = false;
            }
        }

        private static bool IsLocalFilePath(string path)
        {
            if (string.IsNullOrEmpty(path)) return false;
            return !path.StartsWith("http://", StringComparison.OrdinalIgnoreCase) &&
                   !path.StartsWith("https://", StringComparison.OrdinalIgnoreCase) &&
                   !path.StartsWith("ftp://", StringComparison.OrdinalIgnoreCase) &&
                   !path.StartsWith("ftps://", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Reads a file that may still be briefly locked (e.g. right after Word saved it),
        /// retrying on I/O errors up to <paramref name="maxAttempts"/> times.
        /// </summary>
        internal static byte[] ReadFileWithRetry(string path, int maxAttempts = 10, int delayMs = 150)
        {
            // The loop header has no bound; the exception filter ends the loop. With the defaults
            // an IOException is retried nine times with 150 ms pauses, about 1.35 s in all, and
            // the tenth one propagates. Other exception types are never retried. A maxAttempts of
            // 1 or less means a single attempt.
            for (int attempt = 1; ; attempt++)
            {
                try
                {
                    // FileShare.ReadWrite lets the read succeed while Word still holds the file
                    // open for writing.
                    using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    using (var buffer = new MemoryStream())
                    {
                        stream.CopyTo(buffer);
                        return buffer.ToArray();
                    }
                }
                catch (IOException) when (attempt < maxAttempts)
                {
                    System.Threading.Thread.Sleep(delayMs);
                }
            }
        }

        /// <summary>
        /// Opens the exact bytes fetched from GalriMex inside a Word document window.
        /// If a record id is given, the file is written to the local repository;
        /// otherwise it is written to a fresh temp file.
        /// </summary>
        public ActiveDocumentInfo OpenDocumentFromBytes(byte[] bytes, string fileName, string recordId = null, bool readOnly = false, IDictionary<string, string> properties = null)
        {
            // A name without an extension still gets ".docx" for the temp path. For example,
            // "report" gives extension ".docx", while safeFileName stays "report".
            string extension = string.IsNullOrEmpty(fileName) ? ".docx" : Path.GetExtension(fileName);
            if (string.IsNullOrEmpty(extension)) extension = ".docx";
            string safeFileName = string.IsNullOrEmpty(fileName) ? $"document{extension}" : fileName;

            string path;
            if (!string.IsNullOrEmpty(recordId))
            {
                try
                {
                    path = _localFileService.SaveBytesToRepository(recordId, safeFileName, bytes);
                }
                catch (IOException ex)
                {
                    // Only IOException is wrapped, so callers can tell a locked repository file
                    // apart from other failures. Any other exception passes through unchanged.
                    throw new LocalCopyLockedException("The local copy for this document is in use by another process: " + ex.Message, ex);
                }
            }
            else
            {
                path = Path.Combine(Path.GetTempPath(), $"galrimex-open-{Guid.NewGuid():N}{extension}");
                File.WriteAllBytes(path, bytes);
            }

            // Custom properties are written into the file before Word opens it, and only for
            // read-only opens.
            if (readOnly)
                OoxmlCustomPropertyWriter.TryWriteProperties(path, properties);

            var app = _addIn.Application;
            Documents documents = app.Documents;
            // AddToRecentFiles false keeps repository and temp paths out of Word's recent list.
            var doc = documents.Open(
                FileName: path,
                ReadOnly: readOnly,
                AddToRecentFiles: false);
            doc.Activate();
            // The window handle is read after Activate, so it belongs to the document just opened.
            NativeWindowActivator.Activate(SafeActiveWindowHwnd(app));

            return new ActiveDocumentInfo
            {
                Name = doc.Name,
                FullPath = doc.FullName,
                IsSaved = doc.Saved,
                IsReadOnly = doc.ReadOnly,
                IsModified = !doc.Saved,
                Format = extension.TrimStart('.')
            };
        }

        /// <summary>
        /// Opens an existing file on disk in Word.
        /// </summary>
        public ActiveDocumentInfo OpenLocalCopy(string path, bool readOnly = false)
        {
            // Fails with a clear message instead of letting Documents.Open raise a COM error for a
            // missing file.
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
                throw new InvalidOperationException("The local copy no longer exists at the expected path.");

            var app = _addIn.Application;
            Documents documents = app.Documents;
            var doc = documents.Open(
                FileName: path,
                ReadOnly: readOnly,
                AddToRecentFiles: false);
            doc.Activate();
            NativeWindowActivator.Activate(SafeActiveWindowHwnd(app));

            return new ActiveDocumentInfo
            {
                Name = doc.Name,
                FullPath = doc.FullName,
                IsSaved = doc.Saved,
                IsReadOnly = doc.ReadOnly,
                IsModified = !doc.Saved,
                Format = Path.GetExtension(path).TrimStart('.')
            };
        }

        /// <summary>
        /// If a Word document in this process already has the GalriMex record marker for
        /// <paramref name="recordId"/> or <paramref name="udin"/> (GalriMex_RecordId or
        /// GalriMex_DocNumber), brings it to the foreground instead of opening a second
        /// copy. Returns <c>false</c> when no such document is open.
        /// </summary>
        public bool ActivateIfOpenInThisProcess(string recordId, string udin = null)
        {
            // With neither identifier there is nothing to match, so no document is scanned.
            if (string.IsNullOrEmpty(recordId) && string.IsNullOrEmpty(udin)) return false;
            var app = _addIn.Application;
            if (app is null) return false;

            foreach (Document doc in app.Documents)
            {
                string docRecordId = null;
                string docDocNumber = null;
                try
                {
                    // A document whose custom properties cannot be read is skipped rather than
                    // treated as an error.
                    foreach (Microsoft.Office.Core.DocumentProperty prop in (Microsoft.Office.Core.DocumentProperties)doc.CustomDocumentProperties)
                    {
                        if (string.Equals(prop.Name, "GalriMex_RecordId", StringComparison.OrdinalIgnoreCase))
                            docRecordId = prop.Value?.ToString();
                        else if (string.Equals(prop.Name, "GalriMex_DocNumber", StringComparison.OrdinalIgnoreCase))
                            docDocNumber = prop.Value?.ToString();
                    }
                }
                catch (Exception)
                {
                    continue;
                }

                // Each identifier is checked against both properties, ignoring case. A record id
                // stored as the document number still matches, and the reverse also holds. The
                // first matching document wins.
                bool match =
                    (!string.IsNullOrEmpty(recordId) && (
                        string.Equals(docRecordId, recordId, StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(docDocNumber, recordId, StringComparison.OrdinalIgnoreCase))) ||
                    (!string.IsNullOrEmpty(udin) && (
                        string.Equals(docDocNumber, udin, StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(docRecordId, udin, StringComparison.OrdinalIgnoreCase)));

                if (match)
                {
                    doc.Activate();
                    NativeWindowActivator.Activate(SafeActiveWindowHwnd(app));
                    return true;
                }
            }

            return false;
        }

        public void InsertTemplateFromBytes(byte[] bytes, string fileNameHint)
        {
            Document doc = ActiveDocumentOrNull();
            if (doc is null) throw new InvalidOperationException("No active document to insert a template into.");

            // The temp file keeps the hint's extension, or ".docx" when there is none.
            string extension = string.IsNullOrEmpty(fileNameHint) ? ".docx" : Path.GetExtension(fileNameHint);
            if (string.IsNullOrEmpty(extension)) extension = ".docx";

            string tempPath = Path.Combine(Path.GetTempPath(), $"galrimex-template-{Guid.NewGuid():N}{extension}");
            // InsertFile needs a path on disk, hence the temp copy.
            File.WriteAllBytes(tempPath, bytes);
            try
            {
                doc.Content.InsertFile(tempPath);
            }
            finally
            {
                // A failed delete is only traced. It cannot hide an exception from InsertFile or
                // turn a successful insert into a failure.
                try
                {
                    if (File.Exists(tempPath)) File.Delete(tempPath);
                }
                catch (Exception ex)
                {
                    System.Diagnostics.Trace.WriteLine($"[GalriMex] Failed to delete template temp file: {ex}");
                }
            }
        }

        /// <summary>
        /// Creates a new blank document. When a <paramref name="recordId"/> is supplied,
        /// the document is pre-saved to the repository path for that record, named after
        /// <paramref name="suggestedName"/> (or the record id). With no id, the document is
        /// left unsaved as Word created it and only activation is forced.
        /// </summary>
        public void CreateNewBlankDocument(string recordId, string suggestedName = null)
        {
            Documents documents = _addIn.Application.Documents;
            var doc = documents.Add();

            if (!string.IsNullOrEmpty(recordId))
            {
                // Invalid file-name characters in the suggested name or record id become
                // underscores before ".docx" is appended.
                string fileName = SanitizeFileName(string.IsNullOrWhiteSpace(suggestedName) ? recordId : suggestedName) + ".docx";
                SuppressSaveNudge = true;
                try
                {
                    string path = _localFileService.GetRepositoryFilePath(recordId, fileName);
                    // The record's repository folder may not exist yet, and SaveAs2 does not
                    // create folders.
                    System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path));
                    doc.SaveAs2(path);
                }
                catch (Exception ex)
                {
                    // Leave the document open unsaved rather than failing the whole
                    // action, but record the failure.
                    System.Diagnostics.Trace.WriteLine($"[GalriMex] Failed to pre-save new profiled document to the local repository: {ex}");
                }
                finally
                {
                    SuppressSaveNudge = false;
                }
            }

            doc.Activate();
            NativeWindowActivator.Activate(SafeActiveWindowHwnd(_addIn.Application));
        }

        /// <summary>
        /// Moves the active document into the local repository at the path for
        /// <paramref name="recordId"/> (optionally named after <paramref name="fileNameOverride"/>),
        /// deleting the original file on success so there is exactly one local copy. The
        /// document stays open at the new path. Returns the new full path, or the original
        /// path if the move could not be completed.
        /// </summary>
        public string RelocateActiveDocumentToRepository(string recordId, string fileNameOverride = null)
        {
            Document doc = ActiveDocumentOrNull();
            if (doc is null) throw new InvalidOperationException("No active document to relocate.");

            // Path is empty for a never-saved document, so originalFullPath stays null in that
            // case.
            bool hasPath = doc.Path.Length > 0;
            string originalFullPath = hasPath ? doc.FullName : null;
            string fileName;
            // Naming example: override "Q3: plan" on "draft.doc" gives "Q3_ plan.doc". Without an
            // override, a saved document keeps its name and an unsaved one becomes
            // "<recordId>.docx".
            if (!string.IsNullOrWhiteSpace(fileNameOverride))
            {
                string extension = hasPath ? Path.GetExtension(doc.Name) : ".docx";
                if (string.IsNullOrEmpty(extension)) extension = ".docx";
                fileName = SanitizeFileName(fileNameOverride) + extension;
            }
            else
            {
                fileName = hasPath ? doc.Name : SanitizeFileName(recordId) + ".docx";
            }

            SuppressSaveNudge = true;
            try
            {
                string repositoryPath = _localFileService.GetRepositoryFilePath(recordId, fileName);

                // Paths are compared ignoring case, as Windows file names are.
                if (hasPath && _localFileService.IsUnderRepository(originalFullPath) &&
                    string.Equals(originalFullPath, repositoryPath, StringComparison.OrdinalIgnoreCase))
                {
                    // Already under the repository at the correct path — nothing to move.
                    return originalFullPath;
                }

                System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(repositoryPath));
                // SaveAs2 writes the copy and rebinds the open document to it, so the original can
                // be deleted afterwards without closing the window.
                doc.SaveAs2(repositoryPath);

                // Only the file name and a UTC timestamp in round-trip ("o") format are recorded.
                // The other sidecar fields are passed as null.
                _localFileService.WriteSidecar(
                    recordId,
                    System.IO.Path.GetFileName(repositoryPath),
                    null,
                    null,
                    null,
                    null,
                    DateTime.UtcNow.ToString("o"));

                // Remove the original now that the repository file is in place.
                if (!string.IsNullOrEmpty(originalFullPath) && !string.Equals(originalFullPath, repositoryPath, StringComparison.OrdinalIgnoreCase))
                {
                    // A failed delete is only traced. The repository copy already exists and the
                    // document is open there, so the new path is still returned.
                    try
                    {
                        File.Delete(originalFullPath);
                    }
                    catch (Exception ex)
                    {
                        System.Diagnostics.Trace.WriteLine($"[GalriMex] Relocated to the local repository but could not delete the original file at {originalFullPath}: {ex}");
                    }
                }

                return repositoryPath;
            }
            catch (Exception ex)
            {
                // A failure before SaveAs2 returns the original path, which is null for a
                // never-saved document; after it, the repository path the document now lives at.
                System.Diagnostics.Trace.WriteLine($"[GalriMex] Failed to relocate active document to the local repository: {ex}");
                return doc.Path.Length > 0 ? doc.FullName : originalFullPath;
            }
            finally
            {
                SuppressSaveNudge = false;
            }
        }

        /// <summary>
        /// Replaces each character from Path.GetInvalidFileNameChars with '_' and keeps the length,
        /// e.g. "a/b:c" gives "a_b_c". A null name throws.
        /// </summary>
        private static string SanitizeFileName(string name)
        {
            var invalid = Path.GetInvalidFileNameChars();
            var chars = name.ToCharArray();
            for (int i = 0; i < chars.Length; i++)
            {
                if (Array.IndexOf(invalid, chars[i]) >= 0) chars[i] = '_';
            }

            return new string(chars);
        }

        /// <summary>
        /// The active document must be the local repository copy. It is closed without
        /// saving and the repository files for the record are deleted.
        /// </summary>
        public void CloseActiveDocumentAndDeleteLocalCopy(string recordId)
        {
            Document doc = ActiveDocumentOrNull();
            if (doc is null) throw new InvalidOperationException("No active document to close.");

            bool hasPath = doc.Path.Length > 0;
            string fullPath = hasPath ? doc.FullName : null;
            // The check runs before Close, so a document outside the repository is left open and
            // nothing is deleted.
            if (!hasPath || !_localFileService.IsUnderRepository(fullPath))
                throw new InvalidOperationException("The active document is not the local repository copy for this record.");

            // Closed before deleting, so Word no longer holds the file. Unsaved changes are
            // discarded.
            doc.Close(SaveChanges: WdSaveOptions.wdDoNotSaveChanges);

            try
            {
                // The document is already closed here, so deletion errors are traced rather than
                // thrown.
                _localFileService.DeleteRecord(recordId);
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine($"[GalriMex] Closed the document but could not fully delete its local repository files for record {recordId}: {ex}");
            }
        }

        public void InsertTextAtSelection(string text)
        {
            if (ActiveDocumentOrNull() is null)
                throw new InvalidOperationException("No active document to insert text into.");

            // Null text is typed as an empty string.
            _addIn.Application.Selection.TypeText(text ?? string.Empty);
        }

        /// <summary>
        /// Replaces every {{key}} placeholder in the active document with
        /// <paramref name="text"/>, regardless of cursor position.
        /// Returns false when no key is given or the placeholder isn't present anywhere in the
        /// document; the text is then inserted at the selection.
        /// </summary>
        public bool ReplacePlaceholderOrInsertAtSelection(string placeholderKey, string text)
        {
            Document doc = ActiveDocumentOrNull();
            if (doc is null) throw new InvalidOperationException("No active document to insert text into.");

            string textToInsert = text ?? string.Empty;
            bool replaced = false;

            // An empty key skips the search, and the method returns false.
            if (!string.IsNullOrEmpty(placeholderKey))
            {
                Microsoft.Office.Interop.Word.Find find = doc.Content.Find;
                find.ClearFormatting();
                find.Replacement.ClearFormatting();
                // Doubled braces are escapes in the interpolated string, so key "Client" searches
                // for "{{Client}}".
                object findText = $"{{{{{placeholderKey}}}}}";
                object replaceWith = textToInsert;
                object missing = Type.Missing;
                object matchCaseFalse = false;
                object matchWholeWordFalse = false;
                object matchWildcardsFalse = false;
                object matchSoundsLikeFalse = false;
                object findAllWordFormsFalse = false;
                object forwardTrue = true;
                object wdFindContinue = WdFindWrap.wdFindContinue;
                object formatFalse = false;
                object wdReplaceAll = WdReplace.wdReplaceAll;

                // Execute arguments are positional: the seventh is Forward and the ninth is
                // Format. Continuing wrap with ReplaceAll covers the whole document. The result is
                // true when at least one match was found.
                replaced = find.Execute(
                    ref findText,
                    ref matchCaseFalse,
                    ref matchWholeWordFalse,
                    ref matchWildcardsFalse,
                    ref matchSoundsLikeFalse,
                    ref findAllWordFormsFalse,
                    ref forwardTrue,
                    ref wdFindContinue,
                    ref formatFalse,
                    ref replaceWith,
                    ref wdReplaceAll,
                    ref missing,
                    ref missing,
                    ref missing,
                    ref missing);
            }

            if (!replaced) InsertTextAtSelection(textToInsert);
            return replaced;
        }

        /// <summary>
        /// Matches only the exact full path Word reports, ignoring case. Any COM failure reports
        /// not open, and one unreadable document does not stop the scan.
        /// </summary>
        public (bool IsOpen, bool IsModified) GetDocumentOpenStatus(string fullPath)
        {
            if (string.IsNullOrEmpty(fullPath)) return (false, false);
            try
            {
                var app = _addIn?.Application;
                if (app is null || app.Documents.Count == 0) return (false, false);
                foreach (Document doc in app.Documents)
                {
                    try
                    {
                        if (string.Equals(doc.FullName, fullPath, StringComparison.OrdinalIgnoreCase))
                            return (true, !doc.Saved);
                    }
                    catch { }
                }
            }
            catch { }
            return (false, false);
        }

        /// <summary>
        /// ActiveDocument can throw even when the Documents collection is not empty; that is
        /// treated as no active document.
        /// </summary>
        private Document ActiveDocumentOrNull()
        {
            var app = _addIn.Application;
            if (app is null || app.Documents.Count == 0) return null;
            try
            {
                return app.ActiveDocument;
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
