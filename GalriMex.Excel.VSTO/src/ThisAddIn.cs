using System;
using System.Diagnostics;
using GalriMex.Excel.VSTO.Integration;
using GalriMex.Excel.VSTO.Ribbon;
using GalriMex.Excel.VSTO.TaskPane;
using GalriMex.Office.Shared.Auth;
using GalriMex.Office.Shared.Configuration;
using GalriMex.Office.Shared.Logging;
using Microsoft.Office.Core;
using Microsoft.Office.Tools;

namespace GalriMex.Excel.VSTO
{
    using Excel = Microsoft.Office.Interop.Excel;

    /// <summary>
    /// The add-in's start: Excel creates it with its Application, raises Startup and asks it for
    /// its ribbon; Shutdown releases what Startup made.
    /// </summary>
    public class ThisAddIn : AddInBase
    {
        private SaveNudgeService _saveNudgeService;
        private readonly FileLoggerTraceListener _traceListener = new FileLoggerTraceListener();

        public ThisAddIn(Excel.Application application)
        {
            Application = application;
            Startup += ThisAddIn_Startup;
            Shutdown += ThisAddIn_Shutdown;
        }

        public Excel.Application Application { get; }

        public AddInConfiguration Configuration { get; private set; }

        public GalriMexRibbon Ribbon { get; private set; }

        public GalriMexTaskPaneHost TaskPaneHost { get; private set; }

        public bool IsLoggedIn { get; private set; }

        /// <summary>True once the page has reported a live sign-in during this session.</summary>
        public bool HasLiveExplicitLogin { get; private set; }

        public bool HasProjectsManagerRole { get; private set; }

        /// <summary>
        /// Keeps the login state the page reports, persists the flag for the save checks, which
        /// read it through AuthSessionSharedService.LoadIsLoggedIn, and refreshes the ribbon's
        /// Login/Logout button.
        /// </summary>
        public void SetLoginState(bool isLoggedIn, bool loginStateReady, bool hasProjectsManagerRole)
        {
            IsLoggedIn = isLoggedIn;
            HasLiveExplicitLogin = isLoggedIn && loginStateReady;
            HasProjectsManagerRole = isLoggedIn && hasProjectsManagerRole;
            AuthSessionSharedService.SaveIsLoggedIn(isLoggedIn);
            Ribbon?.InvalidateAccountButton();
        }

        protected override IRibbonExtensibility CreateRibbonExtensibilityObject()
        {
            return Ribbon = new GalriMexRibbon(this);
        }

        private void ThisAddIn_Startup(object sender, EventArgs e)
        {
            // What the add-in traces goes to FileLogger's file, the one EXPORT_LOGS reads.
            Trace.Listeners.Add(_traceListener);
            IsLoggedIn = AuthSessionSharedService.LoadIsLoggedIn();
            HasProjectsManagerRole = IsLoggedIn && AuthSessionSharedService.LoadHasProjectsManagerRole();
            // The task pane host builds its router from the configuration, so it is loaded first.
            Configuration = AddInConfiguration.Load();
            TaskPaneHost = new GalriMexTaskPaneHost(this, Configuration);

            var customProperties = new CustomPropertyService(this);
            _saveNudgeService = new SaveNudgeService(this, TaskPaneHost, customProperties,
                new CyreZoDocumentPropertiesService(customProperties));
            Application.WorkbookBeforeSave += Application_WorkbookBeforeSave;
            Application.WorkbookBeforeClose += Application_WorkbookBeforeClose;
        }

        private void Application_WorkbookBeforeSave(Excel.Workbook wb, bool saveAsUI, ref bool cancel)
        {
            // The add-in's own saves set SuppressSaveNudge and pass unchecked. SaveAsUI is a value
            // parameter in Excel, so the check gets this handler's copy.
            if (ExcelInteropService.SuppressSaveNudge) return;
            _saveNudgeService.EvaluateBeforeSave(wb, ref cancel, ref saveAsUI);
        }

        private void Application_WorkbookBeforeClose(Excel.Workbook wb, ref bool cancel)
        {
            TaskPaneHost.HandleDocumentClosing(wb.Windows[1], Application.Workbooks.Count <= 1);
        }

        private void ThisAddIn_Shutdown(object sender, EventArgs e)
        {
            Application.WorkbookBeforeSave -= Application_WorkbookBeforeSave;
            Application.WorkbookBeforeClose -= Application_WorkbookBeforeClose;
            TaskPaneHost?.Dispose();
            Trace.Listeners.Remove(_traceListener);
        }
    }
}
