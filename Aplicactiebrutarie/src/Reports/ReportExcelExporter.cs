/*
 * Writes a DataTable report into a single-sheet .xlsx workbook with ClosedXML, from top to bottom:
 * a header block, a column-header row, the data rows and an optional chart image. ExportToExcel
 * asks the user for a path and hands off to ExportToFile. ExportToFile passes a running row number
 * through the writer helpers; the header and data writers return the next free row, so each
 * section lands below the one before it. All styling comes from ExcelExportSettings, and color
 * strings are parsed as HTML colors, with an unparsable value silently ignored. Rows whose first
 * cell starts with "Subtotal:" get a bold grey style instead of conditional and alternating fills.
 */
using System;
using System.Data;
using System.IO;
using ClosedXML.Excel;
using OxyPlot;
using Aplicactie_brutarie.Data;
using Serilog;

namespace Aplicactie_brutarie.Reports
{
    /// <summary>
    /// Export rapoarte catre Excel (.xlsx) cu ClosedXML, inclusiv grafic OxyPlot.
    /// </summary>
    public static class ReportExcelExporter
    {
        /// <summary>
        /// Exporta datele intr-un fisier Excel (.xlsx).
        /// </summary>
        public static string? ExportToExcel(DataTable data, ReportTemplateDescriptor template, ExcelExportSettings settings, PlotModel? chartModel = null, ReportFilters? filters = null)
        {
            // The suggested name is the template name plus today's date, e.g.
            // "DisplayName_yyyy-MM-dd.xlsx".
            var dlg = new Microsoft.Win32.SaveFileDialog
            {
                Filter = "Fisiere Excel|*.xlsx",
                FileName = $"{template.DisplayName}_{DateTime.Now:yyyy-MM-dd}.xlsx",
                DefaultExt = ".xlsx"
            };

            // A cancelled dialog returns null without writing anything; callers get the same null
            // for a failed export.
            if (dlg.ShowDialog() != true)
                return null;

            try
            {
                // Any exception from building or saving the workbook ends up here, is logged with
                // the target path, and turns into a null result.
                ExportToFile(dlg.FileName, data, template, settings, chartModel, filters);
                return dlg.FileName;
            }
            catch (Exception ex)
            {
                Log.Error(ex, "[ReportExcelExporter] Export failed: {Path}", dlg.FileName);
                return null;
            }
        }

        /// <summary>
        /// Needs no dialog, so it writes straight to the given path; exceptions are not caught here
        /// and propagate to the caller.
        /// </summary>
        internal static void ExportToFile(string filePath, DataTable data, ReportTemplateDescriptor template, ExcelExportSettings settings, PlotModel? chartModel = null, ReportFilters? filters = null)
        {
            using var workbook = new XLWorkbook();
            // The sheet is named after the template, the same text used for the title cell and the
            // default file name.
            var ws = workbook.Worksheets.Add(template.DisplayName);

            // One-based row cursor shared by all sections.
            int currentRow = 1;

            // === HEADER ===
            currentRow = WriteHeaderSection(ws, template, settings, filters, currentRow);

            // === COLUMN HEADERS ===
            int headerRow = currentRow;
            // Returns nothing, so the cursor is advanced by hand right after it.
            WriteColumnHeaders(ws, data, settings, currentRow);
            currentRow++;

            // === DATA ROWS ===
            int dataStartRow = currentRow;
            // The result is the first row after the data; with an empty table it equals
            // dataStartRow.
            currentRow = WriteDataRows(ws, data, settings, currentRow);

            // === BORDERS ===
            if (settings.ShowBorders)
            {
                // The last row is currentRow - 1, so the bordered range covers the header row plus
                // every data row; with no data it covers only the header row.
                ApplyBorders(ws, headerRow, dataStartRow, currentRow - 1, data.Columns.Count, settings);
            }

            // === FREEZE HEADER ===
            if (settings.FreezeHeaderRow)
            {
                // Freezes every row up to and including the header row, so the title block also
                // stays visible. With no logo and no filters that is rows 1 to 4: the title is on
                // row 1, the generation date on row 2, and two rows are skipped.
                ws.SheetView.FreezeRows(headerRow);
            }

            // === AUTO-FIT ===
            if (settings.AutoFitColumns)
            {
                // Runs before the chart is placed, so column widths depend only on cell text.
                ws.Columns().AdjustToContents();
            }

            // === EMBED CHART ===
            if (chartModel != null)
            {
                // Leaves two empty rows between the table and the chart. For example, if the data
                // ends on row 10, the cursor is 11 and the chart's top-left corner goes to row 13.
                currentRow += 2;
                EmbedChart(ws, chartModel, currentRow);
            }

            // === PAGE SETUP ===
            if (string.Equals(settings.PageOrientation, "landscape", StringComparison.OrdinalIgnoreCase))
                ws.PageSetup.PageOrientation = XLPageOrientation.Landscape;
            else
                ws.PageSetup.PageOrientation = XLPageOrientation.Portrait;

            // === SAVE ===
            workbook.SaveAs(filePath);
        }

        /// <summary>
        /// Writes the optional logo, the title, the optional date range and the generation time
        /// into column A, and returns the row where the column headers should go.
        /// </summary>
        private static int WriteHeaderSection(IXLWorksheet ws, ReportTemplateDescriptor template, ExcelExportSettings settings, ReportFilters? filters, int startRow)
        {
            int row = startRow;

            // Logo
            if (settings.ShowCompanyLogo && !string.IsNullOrEmpty(settings.CompanyLogoPath) && File.Exists(settings.CompanyLogoPath))
            {
                try
                {
                    // The logo is fixed at 120 by 60 pixels and four rows are reserved below it;
                    // if adding it throws, nothing is reserved and the title starts on the same
                    // row.
                    ws.AddPicture(settings.CompanyLogoPath)
                      .MoveTo(ws.Cell(row, 1))
                      .WithSize(120, 60);
                    row += 4;
                }
                catch (Exception ex) { Log.Warning(ex, "[ReportExcelExporter] Failed to add logo"); }
            }

            // Title
            var titleCell = ws.Cell(row, 1);
            titleCell.Value = template.DisplayName;
            titleCell.Style.Font.Bold = true;
            // Falls back to 14 pt when HeaderFontSize is zero or negative.
            titleCell.Style.Font.FontSize = settings.HeaderFontSize > 0 ? settings.HeaderFontSize : 14;
            titleCell.Style.Font.FontName = settings.FontFamily;

            // Title color
            if (!string.IsNullOrEmpty(settings.TitleFontColor))
            {
                // An unparsable color string leaves the default title color.
                try { titleCell.Style.Font.FontColor = XLColor.FromHtml(settings.TitleFontColor); }
                catch { }
            }
            row++;

            // Date range
            if (filters != null)
            {
                var dateCell = ws.Cell(row, 1);
                // The period uses day.month.year formatting, e.g. 01.03.2024.
                dateCell.Value = $"Perioada: {filters.DateFrom:dd.MM.yyyy} - {filters.DateTo:dd.MM.yyyy}";
                dateCell.Style.Font.FontSize = 10;
                dateCell.Style.Font.FontColor = XLColor.Gray;
                dateCell.Style.Font.FontName = settings.FontFamily;
                row++;
            }

            // Generation date
            var genCell = ws.Cell(row, 1);
            genCell.Value = $"Generat: {DateTime.Now:dd.MM.yyyy HH:mm}";
            genCell.Style.Font.FontSize = 9;
            genCell.Style.Font.FontColor = XLColor.Gray;
            genCell.Style.Font.FontName = settings.FontFamily;
            // Skips one empty row before the column headers.
            row += 2;

            return row;
        }

        /// <summary>
        /// One header cell per DataTable column, from column A onward, using the DataTable column
        /// names as labels.
        /// </summary>
        private static void WriteColumnHeaders(IXLWorksheet ws, DataTable data, ExcelExportSettings settings, int row)
        {
            for (int c = 0; c < data.Columns.Count; c++)
            {
                var cell = ws.Cell(row, c + 1);
                cell.Value = data.Columns[c].ColumnName;
                cell.Style.Font.Bold = settings.BoldHeaders;
                cell.Style.Font.FontName = settings.FontFamily;
                // Header cells use HeaderFontSize when it is positive and otherwise the data
                // FontSize, unlike the title, which falls back to 14.
                double hSize = settings.HeaderFontSize > 0 ? settings.HeaderFontSize : settings.FontSize;
                cell.Style.Font.FontSize = hSize;
                cell.Style.Alignment.Horizontal = ParseAlignment(settings.HeaderAlignment);

                // Header font color
                if (!string.IsNullOrEmpty(settings.HeaderFontColor))
                {
                    // An invalid HeaderFontColor is ignored and the default font color stays.
                    try { cell.Style.Font.FontColor = XLColor.FromHtml(settings.HeaderFontColor); }
                    catch { }
                }

                // Default background
                cell.Style.Fill.BackgroundColor = XLColor.FromHtml("#E8E8E8");
            }
            // A height of zero or less keeps Excel's default row height.
            if (settings.HeaderRowHeight > 0)
                ws.Row(row).Height = settings.HeaderRowHeight;
        }

        /// <summary>
        /// Copies each DataTable row to one sheet row, converting values to typed cells and
        /// applying formats and fills in a fixed order.
        /// </summary>
        private static int WriteDataRows(IXLWorksheet ws, DataTable data, ExcelExportSettings settings, int startRow)
        {
            int row = startRow;
            for (int r = 0; r < data.Rows.Count; r++)
            {
                var dataRow = data.Rows[r];
                bool isGroupHeader = false;
                if (data.Columns.Count > 0)
                {
                    var firstVal = dataRow[0]?.ToString() ?? "";
                    // Group detection looks only at the text of the first column; the match
                    // ignores case.
                    isGroupHeader = firstVal.StartsWith("Subtotal:", StringComparison.OrdinalIgnoreCase);
                }

                for (int c = 0; c < data.Columns.Count; c++)
                {
                    var cell = ws.Cell(row, c + 1);
                    var value = dataRow[c];

                    // Blank for zero
                    if (settings.BlankForZero && IsZeroValue(value))
                    {
                        // Blanks only the displayed cell; the original numeric value is still used
                        // by the conditional formatting below, so a blanked zero can still get the
                        // zero highlight.
                        cell.Value = "";
                    }
                    else if (value is DBNull || value == null)
                    {
                        // Null and DBNull become empty cells.
                        cell.Value = "";
                    }
                    else
                    {
                        // Only non-empty, non-blanked values reach the typed writer.
                        SetCellValue(cell, value, data.Columns[c]);
                    }

                    // Font and size
                    cell.Style.Font.FontName = settings.FontFamily;
                    cell.Style.Font.FontSize = settings.FontSize;
                    // Unknown or missing alignment names fall back to left.
                    cell.Style.Alignment.Horizontal = ParseAlignment(settings.DataAlignment);

                    // Number format per column type
                    ApplyNumberFormat(cell, data.Columns[c], settings);

                    // Group header styling
                    if (isGroupHeader)
                    {
                        // Subtotal rows get bold text and the same grey fill as the header; the
                        // continue skips conditional and alternating fills for that cell.
                        cell.Style.Font.Bold = true;
                        cell.Style.Fill.BackgroundColor = XLColor.FromHtml("#E8E8E8");
                        continue;
                    }

                    // Conditional formatting
                    ApplyConditionalFormatting(cell, value, settings);

                    // Alternating rows
                    if (settings.UseAlternatingRows && r % 2 == 1)
                    {
                        // Parity uses the DataTable index r, which counts subtotal rows too, so
                        // the stripe pattern does not restart after a group.
                        try { cell.Style.Fill.BackgroundColor = XLColor.FromHtml(settings.AlternatingRowColor); }
                        catch { }
                    }
                }

                // Height applies per row and only when positive.
                if (settings.RowHeight > 0)
                    ws.Row(row).Height = settings.RowHeight;

                row++;
            }

            return row;
        }

        /// <summary>
        /// Sets the cell fill based on the numeric value; non-numeric values, including DBNull, are
        /// left untouched.
        /// </summary>
        private static void ApplyConditionalFormatting(IXLCell cell, object? value, ExcelExportSettings settings)
        {
            if (!IsNumeric(value)) return;

            // Every numeric type is compared as a double, so a decimal value is compared against
            // TargetThreshold through this conversion.
            double numVal = Convert.ToDouble(value);

            if (settings.HighlightZeros && numVal == 0)
            {
                try { cell.Style.Fill.BackgroundColor = XLColor.FromHtml(settings.HighlightZeroColor); }
                catch { }
            }
            if (settings.HighlightNegatives && numVal < 0)
            {
                try { cell.Style.Fill.BackgroundColor = XLColor.FromHtml(settings.HighlightNegativeColor); }
                catch { }
            }
            // The three checks run in order and each match overwrites the previous fill. For
            // example, with a threshold of -5, the value -3 is both negative and above target and
            // ends with the above-target color.
            if (settings.HighlightAboveTarget && numVal > settings.TargetThreshold)
            {
                try { cell.Style.Fill.BackgroundColor = XLColor.FromHtml(settings.HighlightAboveTargetColor); }
                catch { }
            }
        }

        /// <summary>
        /// Chooses the format from the column's declared type, not from the value. Integer columns
        /// get the quantity format, fractional columns get the currency format, and other types
        /// such as text or dates keep the default.
        /// </summary>
        private static void ApplyNumberFormat(IXLCell cell, DataColumn column, ExcelExportSettings settings)
        {
            if (column.DataType == typeof(int) || column.DataType == typeof(long))
            {
                cell.Style.NumberFormat.Format = settings.NumberFormatQuantity;
            }
            else if (column.DataType == typeof(decimal) || column.DataType == typeof(double) || column.DataType == typeof(float))
            {
                cell.Style.NumberFormat.Format = settings.NumberFormatCurrency;
            }
        }

        private static void ApplyBorders(IXLWorksheet ws, int headerRow, int dataStartRow, int lastRow, int colCount, ExcelExportSettings settings)
        {
            // A rectangle from column A to the last table column, spanning the header row through
            // the last data row.
            var range = ws.Range(headerRow, 1, lastRow, colCount);
            var borderStyle = ParseBorderStyle(settings.BorderStyle);

            range.Style.Border.InsideBorder = borderStyle;
            range.Style.Border.OutsideBorder = borderStyle;

            if (!string.IsNullOrEmpty(settings.BorderColor))
            {
                try
                {
                    // A bad BorderColor is ignored, leaving the border styles applied above in
                    // their default color.
                    var color = XLColor.FromHtml(settings.BorderColor);
                    range.Style.Border.InsideBorderColor = color;
                    range.Style.Border.OutsideBorderColor = color;
                }
                catch { }
            }
        }

        /// <summary>
        /// Renders the chart to an 800 by 400 PNG and places it at the given row in column A at the
        /// same pixel size.
        /// </summary>
        private static void EmbedChart(IXLWorksheet ws, PlotModel chartModel, int startRow)
        {
            try
            {
                byte[] pngBytes = ReportChartBuilder.ExportToPng(chartModel, 800, 400);
                // An empty byte array is treated as "no chart" and nothing is added.
                if (pngBytes.Length > 0)
                {
                    using var memStream = new MemoryStream(pngBytes);
                    ws.AddPicture(memStream)
                      .MoveTo(ws.Cell(startRow, 1))
                      .WithSize(800, 400);
                }
            }
            catch (Exception ex)
            {
                // A chart failure is only logged; the workbook is still saved without the image.
                Log.Warning(ex, "[ReportExcelExporter] Failed to embed chart");
            }
        }

        /// <summary>
        /// Dates, ints and longs keep their type; decimals and floats are stored as doubles, and
        /// any other type is written as its ToString text.
        /// </summary>
        private static void SetCellValue(IXLCell cell, object value, DataColumn column)
        {
            if (value is DateTime dt) { cell.Value = dt; return; }
            if (value is int i) { cell.Value = i; return; }
            if (value is long l) { cell.Value = l; return; }
            if (value is decimal dec) { cell.Value = (double)dec; return; }
            if (value is double d) { cell.Value = d; return; }
            if (value is float f) { cell.Value = (double)f; return; }
            cell.Value = value?.ToString() ?? "";
        }

        /// <summary>
        /// Null and DBNull count as non-zero, so they take the empty-cell branch rather than the
        /// blank-for-zero one.
        /// </summary>
        private static bool IsZeroValue(object? value)
        {
            if (value == null || value is DBNull) return false;
            if (value is int i) return i == 0;
            if (value is long l) return l == 0;
            if (value is decimal dec) return dec == 0m;
            if (value is double d) return d == 0;
            if (value is float f) return f == 0;
            return false;
        }

        /// <summary>
        /// Covers the same five types as IsZeroValue and SetCellValue's numeric branches.
        /// </summary>
        private static bool IsNumeric(object? value)
            => value is int or long or decimal or double or float;

        private static XLAlignmentHorizontalValues ParseAlignment(string alignment)
        {
            // Matching ignores case; a null or unrecognised value becomes left alignment.
            return alignment?.ToLower() switch
            {
                "center" => XLAlignmentHorizontalValues.Center,
                "right" => XLAlignmentHorizontalValues.Right,
                "left" => XLAlignmentHorizontalValues.Left,
                _ => XLAlignmentHorizontalValues.Left
            };
        }

        private static XLBorderStyleValues ParseBorderStyle(string style)
        {
            // Matching ignores case; a null or unrecognised name becomes a thin border.
            return style?.ToLower() switch
            {
                "thin" => XLBorderStyleValues.Thin,
                "medium" => XLBorderStyleValues.Medium,
                "thick" => XLBorderStyleValues.Thick,
                "double" => XLBorderStyleValues.Double,
                "dotted" => XLBorderStyleValues.Dotted,
                "dashed" => XLBorderStyleValues.Dashed,
                _ => XLBorderStyleValues.Thin
            };
        }
    }
}
