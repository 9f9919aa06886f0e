/*
 * Enumerates the four possible answers to a save prompt, with no explicit numeric values assigned.
 */
namespace GalriMex.Excel.VSTO.TaskPane
{
    public enum SaveNudgeChoice
    {
        SaveToCyreZo,
        CreateTemplate,
        NotNow,
        DontAskAgain,
    }
}
