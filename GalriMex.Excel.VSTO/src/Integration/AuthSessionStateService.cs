/*
 * Keeps one logged-in flag in a small JSON file under the user's local application data folder.
 * SaveIsLoggedIn writes it and LoadIsLoggedIn reads it back.
 */
using System;
using System.IO;

namespace GalriMex.Excel.VSTO.Integration
{
    public static class AuthSessionStateService
    {
        private static readonly string StateFilePath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "GalriMex",
            "Excel",
            "auth_session.json");

        public static bool LoadIsLoggedIn()
        {
            try
            {
                if (!File.Exists(StateFilePath))
                {
                    return false;
                }

                var json = File.ReadAllText(StateFilePath);
                // The text is searched rather than parsed. A match in any letter case, with or
                // without a space after the colon, counts as logged in; anything else, including a
                // missing file or a read error, gives false.
                return json.IndexOf("\"isLoggedIn\": true", StringComparison.OrdinalIgnoreCase) >= 0 ||
                       json.IndexOf("\"isLoggedIn\":true", StringComparison.OrdinalIgnoreCase) >= 0;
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
                string dir = Path.GetDirectoryName(StateFilePath);
                if (!Directory.Exists(dir))
                {
                    Directory.CreateDirectory(dir);
                }
                // This writes the spaced form that the first check above looks for. Any failure is
                // swallowed, so the caller gets no signal.
                File.WriteAllText(StateFilePath, "{\"isLoggedIn\": " + (isLoggedIn ? "true" : "false") + "}");
            }
            catch
            {
            }
        }
    }
}
