/*
 * Keeps one logged-in flag for the PowerPoint add-in in a small JSON file under the user's local
 * application data. The file is read back with a plain text search rather than a JSON parser, and
 * both reading and writing swallow every error.
 */
using System;
using System.IO;

namespace GalriMex.PowerPoint.VSTO.Integration
{
    public static class AuthSessionStateService
    {
        private static readonly string StateFilePath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "GalriMex",
            "PowerPoint",
            "auth_session.json");

        public static bool LoadIsLoggedIn()
        {
            try
            {
                if (!File.Exists(StateFilePath)) return false;
                var content = File.ReadAllText(StateFilePath);
                // Either spacing matches, so the form written by SaveIsLoggedIn and a compact form
                // both read as true; anything else, including a missing or unreadable file, gives
                // false.
                return content.IndexOf("\"isLoggedIn\": true", StringComparison.OrdinalIgnoreCase) >= 0 ||
                       content.IndexOf("\"isLoggedIn\":true", StringComparison.OrdinalIgnoreCase) >= 0;
            }
            catch
            {
                return false;
            }
        }

        public static void SaveIsLoggedIn(bool isLoggedIn)
        {
            try
            {
                var dir = Path.GetDirectoryName(StateFilePath);
                if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
                var content = "{\"isLoggedIn\": " + (isLoggedIn ? "true" : "false") + "}";
                File.WriteAllText(StateFilePath, content);
            }
            catch
            {
            }
        }
    }
}
