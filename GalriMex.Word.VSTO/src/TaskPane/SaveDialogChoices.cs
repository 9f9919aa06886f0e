/*
 * Declares two enumerations of user choices; neither sets explicit values, so each member's value
 * is its zero-based position.
 */
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using Microsoft.Office.Interop.Word;

namespace GalriMex.Word.VSTO.TaskPane
{
    public enum EnforceProfileChoice
    {
        ProfileNow,
        SignInAndProfile,
        CreateTemplate,
        CancelSave,
        /// <summary>
        /// Bypass comes last, so its underlying value is four.
        /// </summary>
        Bypass,
    }

    public enum SaveNudgeChoice
    {
        SaveToCyreZo,
        CreateTemplate,
        NotNow,
        DontAskAgain,
    }
}
