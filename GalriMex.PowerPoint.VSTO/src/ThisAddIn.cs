using System;
using GalriMex.Office.Shared.Auth;
using GalriMex.Office.Shared.Configuration;
using GalriMex.Office.Shared.Logging;
using GalriMex.PowerPoint.VSTO.Integration;
using GalriMex.PowerPoint.VSTO.Ribbon;
using GalriMex.PowerPoint.VSTO.TaskPane;
using Microsoft.Office.Core;
using Microsoft.Office.Tools;

namespace GalriMex.PowerPoint.VSTO
{
    using PowerPoint = Microsoft.Office.Interop.PowerPoint;

    /// <summary>
    /// The add-in's start: PowerPoint creates it with its Application, raises Startup and asks it
    /// for its ribbon; Shutdown releases what Startup made.
    /// </summary>
    public class ThisAddIn : AddInBase
    {
        private SaveNudgeService _saveNudgeService;
        private readonly FileLoggerTraceListener _traceListener = new FileLoggerTraceListener();

        public ThisAddIn(PowerPoint.Application application)
        {
            Application = application;
            Startup += ThisAddIn_Startup;
            Shutdown += ThisAddIn_Shutdown;
        }

        public PowerPoint.Application Application { get; }

        public AddInConfiguration Configuration { get; private set; }

        public GalriMexRibbon Ribbon { get; private set; }

        public GalriMexTaskPaneHost TaskPaneHost { get; private set; }

        public bool IsLoggedIn { get; private set; }

        /// <summary>True once the page has reported a live sign-in during this session.</summary>
        public bool HasLiveExplicitLogin { get; private set; }

        public bool HasProjectsManagerRole { get; private set; }

        /// <summary>
        /// Keeps the login state the page reports; with logWrite the flag is persisted for the save
        /// check, which reads it through AuthSessionSharedService.LoadIsLoggedIn.
        /// </summary>
        public void SetLoginState(bool isLoggedIn, bool logWrite, bool hasPmRole)
        {
            IsLoggedIn = isLoggedIn;
            HasLiveExplicitLogin = isLoggedIn;
            HasProjectsManagerRole = isLoggedIn && hasPmRole;
            if (logWrite) AuthSessionSharedService.SaveIsLoggedIn(isLoggedIn);
        }

        protected override IRibbonExtensibility CreateRibbonExtensibilityObject()
        {
            return Ribbon = new GalriMexRibbon(this);
        }

        private void ThisAddIn_Startup(object sender, EventArgs e)
        {
            System.Diagnostics.Trace.Listeners.Add(_traceListener);
            IsLoggedIn = AuthSessionSharedService.LoadIsLoggedIn();
            HasProjectsManagerRole = IsLoggedIn && AuthSessionSharedService.LoadHasProjectsManagerRole();
            // The task pane host builds its router from the configuration, so it is loaded first.
            Configuration = AddInConfiguration.Load();
            TaskPaneHost = new GalriMexTaskPaneHost(this, Configuration);

            var customProperties = new CustomPropertyService(this);
            _saveNudgeService = new SaveNudgeService(this, TaskPaneHost, customProperties,
                new CyreZoDocumentPropertiesService(customProperties));
            Application.PresentationBeforeSave += Application_PresentationBeforeSave;
            Application.PresentationClose += Application_PresentationClose;
        }

        private void Application_PresentationBeforeSave(PowerPoint.Presentation presentation, ref bool cancel)
        {
            // The add-in's own saves set SuppressSaveNudge and pass unchecked.
            if (PowerPointInteropService.SuppressSaveNudge) return;
            _saveNudgeService.EvaluateBeforeSave(presentation, ref cancel);
        }

        private void Application_PresentationClose(PowerPoint.Presentation presentation)
        {
            TaskPaneHost.HandleDocumentClosing(presentation.Windows.Count > 0 ? presentation.Windows[1] : null,
                Application.Presentations.Count <= 1);
        }

        private void ThisAddIn_Shutdown(object sender, EventArgs e)
        {
            Application.PresentationBeforeSave -= Application_PresentationBeforeSave;
            Application.PresentationClose -= Application_PresentationClose;
            TaskPaneHost?.Dispose();
            System.Diagnostics.Trace.Listeners.Remove(_traceListener);
        }
    }
}
