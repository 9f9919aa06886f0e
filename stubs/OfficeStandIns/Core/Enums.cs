// Stand-in for enumerations of Microsoft.Office.Core (office.dll) that the add-ins use.
namespace Microsoft.Office.Core
{
    public enum MsoCTPDockPosition
    {
        msoCTPDockPositionLeft = 0,
        msoCTPDockPositionTop = 1,
        msoCTPDockPositionRight = 2,
        msoCTPDockPositionBottom = 3,
        msoCTPDockPositionFloating = 4
    }

    public enum MsoTriState
    {
        msoTrue = -1,
        msoFalse = 0,
        msoCTrue = 1,
        msoTriStateMixed = -2,
        msoTriStateToggle = -3
    }

    /// <summary>
    /// Only some of Office's shape types appear here.
    /// </summary>
    public enum MsoShapeType
    {
        msoAutoShape = 1,
        msoChart = 3,
        msoGroup = 6,
        msoPicture = 13,
        msoPlaceholder = 14,
        msoTextBox = 17,
        msoTable = 19,
        msoGraphic = 28
    }
}
