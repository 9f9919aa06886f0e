/*
 * Fills the body rows of an existing PowerPoint table from a list of dictionaries, one per row,
 * and leaves row 1 as the header. Each column takes the value stored under the key at the same
 * position in columnKeys. Every value is formatted by PowerPointFormattingService, with one number
 * format shared by all columns.
 */
namespace GalriMex.PowerPoint.VSTO.Integration;

using System;
using System.Collections.Generic;
using Microsoft.Office.Interop.PowerPoint;
using Microsoft.Office.Core;
using GalriMex.Office.Shared.Models;
using GalriMex.Office.Shared.Utilities;

public class PowerPointTableAutomationService
{
    public static bool PopulateTable(Microsoft.Office.Interop.PowerPoint.Shape tableShape, System.Collections.Generic.List<System.Collections.Generic.Dictionary<string, object>> rows, List<string> columnKeys, string numberFormat = null)
    {
        // Returns false without touching the table for a shape that isn't a table or for an empty
        // row list.
        if (tableShape == null || tableShape.HasTable != MsoTriState.msoTrue || rows == null || rows.Count == 0) return false;
        // Without column keys, the columns take the first row's keys in order.
        columnKeys = columnKeys ?? new List<string>(rows[0].Keys);

        try
        {
            var table = tableShape.Table;
            int currentRowCount = table.Rows.Count;
            int columnCount = table.Columns.Count;

            // Ensure enough rows for the header plus all data rows
            for (int r = currentRowCount - 1; r < rows.Count; r++)
            {
                // The loop adds rows.Count - currentRowCount + 1 rows. A 3-row table given 5 data
                // rows gets 3 more, giving a header plus 5 body rows. A table that is already
                // large enough gets none, and its surplus rows keep their old text.
                table.Rows.Add(-1); // append at end
            }

            // Populate rows starting at row index 2 (index 1 = header)
            for (int rowIdx = 0; rowIdx < rows.Count; rowIdx++)
            {
                int tableRow = rowIdx + 2; // VSTO tables are 1-based
                var dataRow = rows[rowIdx];

                for (int colIdx = 0; colIdx < columnCount; colIdx++)
                {
                    int tableCol = colIdx + 1;

                    string keyToMap = null;
                    // Columns past the end of columnKeys, and columns whose key a row lacks, get
                    // the formatted form of null.
                    if (columnKeys != null && colIdx < columnKeys.Count)
                    {
                        keyToMap = columnKeys[colIdx];
                    }

                    object val = null;
                    if (!string.IsNullOrEmpty(keyToMap) && dataRow.TryGetValue(keyToMap, out var extracted))
                    {
                        val = extracted;
                    }

                    string formatted = PowerPointFormattingService.FormatValue(val, numberFormat);
                    table.Cell(tableRow, tableCol).Shape.TextFrame.TextRange.Text = formatted;
                }
            }

            return true;
        }
        catch (Exception ex)
        {
            // Cells written before the failure keep their new text.
            System.Diagnostics.Trace.WriteLine("[GalriMex PowerPoint] PopulateTable failed: " + ex);
            return false;
        }
    }
}
