/*
 * Opens a file in an Office application that is already running by attaching to it over COM, and
 * falls back to the shell's registered handler only when no such instance exists.
 * GetOfficeProgIdForPath maps extensions to Office prog ids. CrossAppOpenService also uses it to
 * decide which files are supported at all. TryOpenInRunningOffice reports one of four outcomes, so
 * TryLaunch can tell "no instance, try the shell" apart from "instance found but the open failed,
 * stop". COM references taken during an attempt are released in a finally block whether or not the
 * open succeeds.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using GalriMex.Office.Shared.Utilities;

namespace GalriMex.Office.Shared.LocalRepository
{
    /// <summary>
    /// Opens a path with the best available local app for its file type.
    /// </summary>
    public static class ExternalAppLauncher
    {
        /// <summary>
        /// The HRESULT that Marshal.GetActiveObject raises when nothing is registered under the
        /// prog id in the running object table. It is read as "no running instance", not as an
        /// error.
        /// </summary>
        private const int MkEUnavailable = unchecked((int)0x800401E3);

        public static bool TryLaunch(string path, out string error)
        {
            error = null;
            var running = TryOpenInRunningOffice(path, out error);
            // NotApplicable (not an Office type) and NoRunningInstance both fall through to the
            // shell. Failed stops here and keeps the error from the COM attempt.
            if (running == RunningOfficeOpenResult.Opened) return true;
            if (running == RunningOfficeOpenResult.Failed) return false;

            try
            {
                // With UseShellExecute, Windows opens the file with the handler registered for its
                // extension instead of running it as a program. A Win32Exception from this is
                // reported as "no registered application".
                Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
                return true;
            }
            catch (System.ComponentModel.Win32Exception ex)
            {
                error = "No application is registered on this computer to open this file type: " + ex.Message;
                return false;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return false;
            }
        }

        private static RunningOfficeOpenResult TryOpenInRunningOffice(string path, out string error)
        {
            error = null;
            var progId = GetOfficeProgIdForPath(path);
            if (progId == null) return RunningOfficeOpenResult.NotApplicable;

            object application = null;
            object collection = null;
            object document = null;
            try
            {
                // Attaches to the instance already running rather than starting a new one. Any
                // failure other than MK_E_UNAVAILABLE becomes Failed, which also stops the shell
                // fallback.
                application = Marshal.GetActiveObject(progId);
            }
            catch (COMException ex) when (ex.HResult == MkEUnavailable)
            {
                return RunningOfficeOpenResult.NoRunningInstance;
            }
            catch (Exception ex)
            {
                error = "Could not connect to the running Office application: " + ex.Message;
                return RunningOfficeOpenResult.Failed;
            }

            try
            {
                // Late binding through dynamic lets one code path call Documents, Workbooks or
                // Presentations. The collection is stored separately from the document so the
                // finally block can release it too.
                dynamic app = application;
                if (progId == "Word.Application")
                {
                    var documents = app.Documents;
                    collection = documents;
                    document = documents.Open(path);
                }
                else if (progId == "Excel.Application")
                {
                    var workbooks = app.Workbooks;
                    collection = workbooks;
                    document = workbooks.Open(path);
                }
                else
                {
                    var presentations = app.Presentations;
                    collection = presentations;
                    document = presentations.Open(path);
                }

                try
                {
                    // Errors from setting Visible are ignored because the document is already open
                    // by this point.
                    app.Visible = true;
                }
                catch
                {
                }

                try
                {
                    // Excel's Application exposes Hwnd directly, while Word and PowerPoint are
                    // read through ActiveWindow. The handle goes to NativeWindowActivator as an
                    // int.
                    int hwnd = progId == "Excel.Application" ? (int)app.Hwnd : (int)app.ActiveWindow.Hwnd;
                    NativeWindowActivator.Activate(hwnd);
                }
                catch
                {
                    // The document still opened; an unsupported activation path
                    // should not fail the already completed open operation.
                }

                return RunningOfficeOpenResult.Opened;
            }
            catch (Exception ex)
            {
                // A failure in any of the Open calls reports Failed, so TryLaunch does not retry
                // the same file through the shell.
                error = "The file could not be opened in the existing Office application: " + ex.Message;
                return RunningOfficeOpenResult.Failed;
            }
            finally
            {
                // Released in the reverse order of acquisition. Document or collection may still
                // be null if an earlier step threw, which ReleaseComObject skips.
                ReleaseComObject(document);
                ReleaseComObject(collection);
                ReleaseComObject(application);
            }
        }

        internal static string GetOfficeProgIdForPath(string path)
        {
            // Lowercased so the switch matches any casing. A path without an extension gives "",
            // which falls to default and returns null.
            var ext = (System.IO.Path.GetExtension(path) ?? string.Empty).ToLowerInvariant();
            switch (ext)
            {
                case ".doc":
                case ".docx":
                case ".docm":
                case ".dot":
                case ".dotx":
                case ".dotm":
                    return "Word.Application";
                case ".xls":
                case ".xlsx":
                case ".xlsm":
                case ".xlsb":
                case ".xlt":
                case ".xltx":
                case ".xltm":
                    return "Excel.Application";
                case ".ppt":
                case ".pptx":
                case ".pptm":
                case ".pot":
                case ".potx":
                case ".potm":
                case ".pps":
                case ".ppsx":
                case ".ppsm":
                    return "PowerPoint.Application";
                default:
                    return null;
            }
        }

        private static void ReleaseComObject(object value)
        {
            // IsComObject guards values that came back through dynamic but are not
            // runtime-callable wrappers, since ReleaseComObject would throw on them.
            if (value != null && Marshal.IsComObject(value)) Marshal.ReleaseComObject(value);
        }

        private enum RunningOfficeOpenResult
        {
            NotApplicable,
            NoRunningInstance,
            Opened,
            Failed
        }
    }
}
