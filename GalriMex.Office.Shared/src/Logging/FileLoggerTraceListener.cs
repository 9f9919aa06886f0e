using System.Diagnostics;

namespace GalriMex.Office.Shared.Logging
{
    /// <summary>
    /// Forwards what the add-ins write through Trace to FileLogger's log file, the file that
    /// EXPORT_LOGS tails. An add-in adds it to Trace.Listeners on Startup and removes it on Shutdown.
    /// </summary>
    public class FileLoggerTraceListener : TraceListener
    {
        public override void Write(string message) => FileLogger.Info(message);

        public override void WriteLine(string message) => FileLogger.Info(message);
    }
}
