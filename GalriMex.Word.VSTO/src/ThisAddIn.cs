using System;
using GalriMex.Office.Shared.Auth;
using GalriMex.Office.Shared.Configuration;
using GalriMex.Office.Shared.Logging;
using GalriMex.Word.VSTO.Integration;
using GalriMex.Word.VSTO.Ribbon;
using GalriMex.Word.VSTO.TaskPane;
using Microsoft.Office.Core;
using Microsoft.Office.Tools;

namespace GalriMex.Word.VSTO
{
    using Word = Microsoft.Office.Interop.Word;

    /// <summary>
    /// The add-in's start: Word creates it with its Application, raises Startup and asks it for
    /// its ribbon; Shutdown releases what Startup made.
    /// </summary>
    public class ThisAddIn : AddInBase
    {
        private SaveNudgeService _saveNudgeService;
        private readonly FileLoggerTraceListener _logListener = new FileLoggerTraceListener();

        public ThisAddIn(Word.Application application)
        {
            Application = application;
            Startup += ThisAddIn_Startup;
            Shutdown += ThisAddIn_Shutdown;
        }

        public Word.Application Application { get; }

        public AddInConfiguration Configuration { get; private set; }

        public GalriMexRibbon Ribbon { get; private set; }

        public GalriMexTaskPaneHost TaskPaneHost { get; private set; }

        public bool IsLoggedIn { get; private set; }

        /// <summary>True once the page has reported a live sign-in during this session.</summary>
        public bool HasLiveExplicitLogin { get; private set; }

        public bool HasProjectsManagerRole { get; private set; }

        /// <summary>
        /// Keeps the login state the page reports and persists the flag for the save check, which
        /// reads it through AuthSessionSharedService.LoadIsLoggedIn.
        /// </summary>
        public void SetLoginState(bool isLoggedIn, bool loginStateReady, bool hasProjectsManagerRole)
        {
            IsLoggedIn = isLoggedIn;
            HasLiveExplicitLogin = isLoggedIn && loginStateReady;
            HasProjectsManagerRole = isLoggedIn && hasProjectsManagerRole;
            AuthSessionSharedService.SaveIsLoggedIn(isLoggedIn);
        }

        protected override IRibbonExtensibility CreateRibbonExtensibilityObject()
        {
            return Ribbon = new GalriMexRibbon(this);
        }

        private void ThisAddIn_Startup(object sender, EventArgs e)
        {
            // The add-in logs through Trace; this puts it in the log file EXPORT_LOGS reads.
            System.Diagnostics.Trace.Listeners.Add(_logListener);
            IsLoggedIn = AuthSessionSharedService.LoadIsLoggedIn();
            HasProjectsManagerRole = IsLoggedIn && AuthSessionSharedService.LoadHasProjectsManagerRole();
            // The task pane host builds its router from the configuration, so it is loaded first.
            Configuration = AddInConfiguration.Load();
            TaskPaneHost = new GalriMexTaskPaneHost(this, Configuration);

            var customProperties = new CustomPropertyService(this);
            _saveNudgeService = new SaveNudgeService(this, TaskPaneHost, customProperties,
                new CyreZoDocumentPropertiesService(customProperties, this));
            Application.DocumentBeforeSave += Application_DocumentBeforeSave;
            Application.DocumentBeforeClose += Application_DocumentBeforeClose;
        }

        private void Application_DocumentBeforeSave(Word.Document doc, ref bool saveAsUI, ref bool cancel)
        {
            // The add-in's own saves set SuppressSaveNudge and pass unchecked.
            if (WordInteropService.SuppressSaveNudge) return;
            _saveNudgeService.EvaluateBeforeSave(doc, ref cancel, ref saveAsUI);
        }

        private void Application_DocumentBeforeClose(Word.Document doc, ref bool cancel)
        {
            TaskPaneHost.HandleDocumentClosing(doc.ActiveWindow, Application.Documents.Count <= 1);
        }

        private void ThisAddIn_Shutdown(object sender, EventArgs e)
        {
            Application.DocumentBeforeSave -= Application_DocumentBeforeSave;
            Application.DocumentBeforeClose -= Application_DocumentBeforeClose;
            TaskPaneHost?.Dispose();
            System.Diagnostics.Trace.Listeners.Remove(_logListener);
        }
    }
}
