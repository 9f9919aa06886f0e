/*
 * Enumerates four choices; declaration order gives them integer values zero through three.
 */
using System.Windows.Forms;
using Office = Microsoft.Office.Core;
using PowerPoint = Microsoft.Office.Interop.PowerPoint;

namespace GalriMex.PowerPoint.VSTO.TaskPane
{
    public enum SaveNudgeChoice
    {
        SaveToCyreZo,
        CreateTemplate,
        NotNow,
        DontAskAgain
    }
}
