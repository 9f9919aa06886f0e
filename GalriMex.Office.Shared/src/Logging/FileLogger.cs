/*
 * Appends timestamped, redacted lines to one log file under local application data, and rotates it
 * into numbered archives once it reaches the size cap. The static constructor fixes the path once,
 * falling back to the temp folder if the log directory can't be created. Write, RotateIfNeeded and
 * ReadRecentLogs all run under LockObj, so within this process a rotation or read never overlaps
 * an append. Every failure is swallowed, so logging cannot break a caller.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace GalriMex.Office.Shared.Logging
{
    public static class FileLogger
    {
        /// <summary>
        /// The lock is a plain .NET monitor, so it orders writers only within this process.
        /// </summary>
        private static readonly object LockObj = new object();
        private static readonly string LogDirectory;
        private static readonly string LogFilePath;
        /// <summary>
        /// The size is checked before each append, so the file can pass 10 MB by the size of one
        /// entry before the next write rotates it.
        /// </summary>
        private const long MaxLogFileSizeBytes = 10 * 1024 * 1024; // 10 MB
        private const int MaxArchiveFiles = 3;

        /// <summary>
        /// Matches a secret-like key name, then ':' or '=', then an optional quote. The value runs
        /// up to a quote, whitespace, comma or '}', after an optional scheme word such as "Bearer "
        /// or "token ". For example, "password=abc123" becomes "password: [REDACTED]", with the
        /// key kept through $1, and "Authorization: token k:s" becomes "Authorization: [REDACTED]".
        /// </summary>
        private static readonly Regex TokenRegex = new Regex(
            @"(auth[_\s\-]?token|api[_\s\-]?key|password|secret|authorization)\s*[:=]\s*[""']?((?:(?:bearer|token|basic)\s+)?[^""'\s,\}]+)",
            RegexOptions.Compiled | RegexOptions.IgnoreCase);

        /// <summary>
        /// If creating the folder under LocalApplicationData throws, the same file name is used in
        /// the temp folder instead.
        /// </summary>
        static FileLogger()
        {
            try
            {
                LogDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GalriMex", "logs");
                if (!Directory.Exists(LogDirectory))
                {
                    Directory.CreateDirectory(LogDirectory);
                }
                LogFilePath = Path.Combine(LogDirectory, "cyrezo-vsto.log");
            }
            catch
            {
                LogDirectory = Path.GetTempPath();
                LogFilePath = Path.Combine(LogDirectory, "cyrezo-vsto.log");
            }
        }

        public static string LogPath => LogFilePath;

        public static string LogDir => LogDirectory;

        public static void Info(string message, string source = "CyreZo") => Write("INFO", source, message);
        public static void Warn(string message, string source = "CyreZo") => Write("WARN", source, message);
        public static void Error(string message, Exception ex = null, string source = "CyreZo")
        {
            // Exception type, message and stack trace are joined into one message, and Sanitize
            // then runs over all of it, stack trace included.
            string exceptionDetails = ex != null ? $"{message} | Exception: {ex.GetType().Name}: {ex.Message}\n{ex.StackTrace}" : message;
            Write("ERROR", source, exceptionDetails);
        }

        private static void Write(string level, string source, string message)
        {
            try
            {
                string sanitized = Sanitize(message);
                string timestamp = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss.fff");
                string entry = $"[{timestamp} UTC] [{level}] [{source}] {sanitized}{Environment.NewLine}";

                lock (LockObj)
                {
                    // Rotation runs inside the lock just before the append, so the new entry lands
                    // in a fresh file once the cap was reached.
                    RotateIfNeeded();
                    File.AppendAllText(LogFilePath, entry, Encoding.UTF8);
                }
            }
            catch
            {
                // Never throw or crash caller on logging failure
            }
        }

        private static void RotateIfNeeded()
        {
            try
            {
                if (!File.Exists(LogFilePath)) return;
                FileInfo info = new FileInfo(LogFilePath);
                if (info.Length < MaxLogFileSizeBytes) return;

                // Rotate: cyrezo-vsto.log.2 -> .3, .1 -> .2, cyrezo-vsto.log -> .1
                for (int i = MaxArchiveFiles - 1; i >= 1; i--)
                {
                    string src = $"{LogFilePath}.{i}";
                    string dst = $"{LogFilePath}.{i + 1}";
                    if (File.Exists(src))
                    {
                        if (File.Exists(dst)) File.Delete(dst);
                        File.Move(src, dst);
                    }
                }

                string firstArchive = LogFilePath + ".1";
                if (File.Exists(firstArchive)) File.Delete(firstArchive);
                File.Move(LogFilePath, firstArchive);
            }
            catch
            {
                // Silent
            }
        }

        public static string Sanitize(string input)
        {
            if (string.IsNullOrEmpty(input)) return string.Empty;
            // The $1 group keeps the key as written, in its own case. The quote, any scheme word
            // and the value are all replaced by the marker.
            return TokenRegex.Replace(input, "$1: [REDACTED]");
        }

        public static string ReadRecentLogs(int maxLines = 300)
        {
            try
            {
                lock (LockObj)
                {
                    // Reading inside the lock keeps a rotation from moving the file between the
                    // existence check and ReadAllLines.
                    if (!File.Exists(LogFilePath)) return "No logs recorded yet.";
                    string[] lines = File.ReadAllLines(LogFilePath);
                    // For 1000 lines and maxLines 300, startIndex is 700 and the last 300 lines
                    // come back. Files shorter than maxLines return in full.
                    int startIndex = Math.Max(0, lines.Length - maxLines);
                    return string.Join(Environment.NewLine, lines, startIndex, lines.Length - startIndex);
                }
            }
            catch (Exception ex)
            {
                return $"Error reading logs: {ex.Message}";
            }
        }
    }
}
