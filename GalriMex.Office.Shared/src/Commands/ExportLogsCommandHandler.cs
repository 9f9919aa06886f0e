/*
 * Answers the diagnostics EXPORT_LOGS request with the log file path, its folder and a recent tail
 * read through FileLogger, optionally opening the folder in the shell first. Any failure while
 * gathering these becomes an UNEXPECTED_ERROR Fail response.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using GalriMex.Office.Shared.Contracts;
using GalriMex.Office.Shared.Logging;
using GalriMex.Office.Shared.Models;

namespace GalriMex.Office.Shared.Commands
{
    /// <summary>
    /// Diagnostics screen command. Resolves the add-in's log file and reads a
    /// recent tail, optionally opening the log folder.
    /// </summary>
    public class ExportLogsCommandHandler : ICommandHandler
    {
        public string Action => "EXPORT_LOGS";

        public Task<BridgeResponse> HandleAsync(BridgeMessage message, CancellationToken cancellationToken)
        {
            try
            {
                // The ?? false only covers a null message or payload, where the null-conditional
                // chain yields null.
                var openFolder = message?.Payload?.Value<bool>("openFolder") ?? false;

                var logPath = FileLogger.LogPath;
                var logDir = FileLogger.LogDir;
                var tail = FileLogger.ReadRecentLogs(500);

                // Opening the folder is best effort. A missing folder is skipped silently and a
                // launch failure is only logged as a warning, so the paths and tail are still
                // returned.
                if (openFolder && Directory.Exists(logDir))
                {
                    try
                    {
                        // UseShellExecute = true has the shell open the directory with its default
                        // handler instead of trying to run it as an executable.
                        Process.Start(new ProcessStartInfo
                        {
                            FileName = logDir,
                            UseShellExecute = true
                        });
                    }
                    catch (Exception ex)
                    {
                        FileLogger.Warn("Failed to open logs folder: " + ex.Message, "CyreZo");
                    }
                }

                return Task.FromResult(BridgeResponse.Ok(message?.Id, Action, new
                {
                    logPath,
                    logFolder = logDir,
                    tail
                }));
            }
            catch (Exception ex)
            {
                return Task.FromResult(BridgeResponse.Fail(message?.Id, Action, "UNEXPECTED_ERROR", ex.Message));
            }
        }
    }
}
