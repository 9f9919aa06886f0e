/*
 * Rewrites the data grid behind a slide chart. It opens the chart's embedded workbook, clears a
 * fixed block of the first worksheet, writes series names across row 1 and one category per row
 * below, puts each series' values in its own column, and then refreshes the chart. The workbook is
 * closed in a finally block whether or not the writing succeeds. Any exception is traced and
 * reported as false.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Microsoft.Office.Interop.PowerPoint;

namespace GalriMex.PowerPoint.VSTO.Integration
{
    /// <summary>
    /// Drives a slide chart via its Chart.ChartData embedded workbook.
    /// </summary>
    public class PowerPointChartAutomationService
    {
        /// <summary>
        /// Returns false for a null shape or one without a chart. Value seriesData[s][r] lands at
        /// row r+2, column s+2, so series 1's first value goes to C2.
        /// </summary>
        public static bool UpdateChartData(Shape chartShape, List<string> categories, List<string> seriesNames, List<List<double>> seriesData)
        {
            if (chartShape == null || chartShape.HasChart != Microsoft.Office.Core.MsoTriState.msoTrue)
                return false;

            try
            {
                var chart = chartShape.Chart;
                var chartData = chart.ChartData;
                chartData.Activate();
                dynamic workbook = chartData.Workbook;
                dynamic sheet = workbook.Worksheets[1];
                try
                {
                    // Only A1:Z100 is cleared, so older data outside that block remains.
                    sheet.Range["A1:Z100"].ClearContents();
                    if (seriesNames != null)
                    {
                        for (var s = 0; s < seriesNames.Count; s++)
                            sheet.Cells[1, s + 2].Value2 = seriesNames[s];
                    }

                    if (categories != null)
                    {
                        for (var r = 0; r < categories.Count; r++)
                        {
                            var excelRow = r + 2;
                            sheet.Cells[excelRow, 1].Value2 = categories[r];
                            // Values are written only for rows that have a category, so values
                            // past categories.Count are dropped.
                            if (seriesData != null)
                            {
                                for (var s = 0; s < seriesData.Count; s++)
                                {
                                    // A shorter series leaves its remaining cells empty.
                                    if (r < seriesData[s].Count)
                                        sheet.Cells[excelRow, s + 2].Value2 = seriesData[s][r];
                                }
                            }
                        }
                    }

                    chart.Refresh();
                    return true;
                }
                finally
                {
                    try
                    {
                        // Close(true) saves the edits. A close error is swallowed so it cannot
                        // turn a finished update into false.
                        workbook.Close(true);
                    }
                    catch { }
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine("[GalriMex PowerPoint] UpdateChartData failed: " + ex);
                return false;
            }
        }
    }
}
