/*
 * Stores a logged-in flag as one text file under the user's local application data folder, so it
 * survives restarts. Loading returns true only when the trimmed file text exactly matches the
 * logged-in marker. Both methods catch and trace every exception, so a missing or unreadable file
 * reads as logged out, and a failed write leaves only a trace message.
 */
using System;
using System.IO;

namespace GalriMex.Word.VSTO.Integration
{
    internal static class AuthSessionStateService
    {
        private static string StateFilePath =>
            Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                @"GalriMex\auth-session.state");

        public static bool LoadIsLoggedIn()
        {
            try
            {
                string filePath = StateFilePath;
                // The comparison is ordinal and case-sensitive, so "Logged-in", "logged-out" or
                // any other content gives false.
                return File.Exists(filePath) &&
                       string.Equals(File.ReadAllText(filePath).Trim(), "logged-in", StringComparison.Ordinal);
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine($"[GalriMex] Failed to read persisted login state: {ex}");
                return false;
            }
        }

        public static void SaveIsLoggedIn(bool isLoggedIn)
        {
            try
            {
                string filePath = StateFilePath;
                // Creates the folder on the first save; nothing happens if it already exists.
                Directory.CreateDirectory(Path.GetDirectoryName(filePath));
                File.WriteAllText(filePath, isLoggedIn ? "logged-in" : "logged-out");
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine($"[GalriMex] Failed to persist login state: {ex}");
            }
        }
    }
}
