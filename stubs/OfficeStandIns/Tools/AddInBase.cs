// Stand-in for the VSTO runtime's add-in base (Microsoft.Office.Tools): what the generated part of
// ThisAddIn gives it. The host (Office, here stubs/OfficeHost) raises Startup and Shutdown and asks
// for the ribbon through the public members below.
using System;
using Microsoft.Office.Core;

namespace Microsoft.Office.Tools
{
    public abstract class AddInBase
    {
        public event EventHandler Startup;
        public event EventHandler Shutdown;

        public CustomTaskPaneCollection CustomTaskPanes { get; } = new CustomTaskPaneCollection();

        protected virtual IRibbonExtensibility CreateRibbonExtensibilityObject() => null;

        /// <summary>Office loads the add-in: Startup.</summary>
        public void OnStartup() => Startup?.Invoke(this, EventArgs.Empty);

        /// <summary>Office asks the add-in for its ribbon.</summary>
        public IRibbonExtensibility RequestRibbon() => CreateRibbonExtensibilityObject();

        /// <summary>Office unloads the add-in: Shutdown, then its task panes go.</summary>
        public void OnShutdown()
        {
            Shutdown?.Invoke(this, EventArgs.Empty);
            CustomTaskPanes.Dispose();
        }
    }
}
