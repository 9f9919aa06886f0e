namespace GalriMex.Office.Shared.UI
{
    public enum SaveAsChoice
    {
        UpdateToCyreZo,
        /// <summary>
        /// SaveAsNewVersion has the same value as UpdateToCyreZo (0), so a switch can list only
        /// one of them.
        /// </summary>
        SaveAsNewVersion = UpdateToCyreZo,
        SaveAsNewDocument,
        SaveAsTemplate,
        SaveAsPdf,
        Cancel
    }
}
