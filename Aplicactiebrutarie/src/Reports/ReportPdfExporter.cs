/*
 * Turns a DataTable report into a WPF FlowDocument and prints it through the Windows print dialog,
 * where choosing a PDF printer produces the file. BuildFlowDocument stacks a title, an optional
 * description and period, the table, an optional chart image and a generation-time footer.
 * ExportToPdf then passes the document to ShowPrintDialog, which sizes pages to the chosen printer
 * before printing. The result is true only when the user confirms the dialog and printing does not
 * throw; errors are logged and reported as false.
 */
using System;
using System.Data;
using System.IO;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using OxyPlot;
using OxyPlot.Wpf;
using FontWeights = System.Windows.FontWeights;
using Aplicactie_brutarie.Data;
using Serilog;

namespace Aplicactie_brutarie.Reports
{
    /// <summary>
    /// PDF export via System.Windows.Controls.PrintDialog — no external PDF library needed.
    /// The user can "print to PDF" using the Windows PDF printer (Microsoft Print to PDF).
    /// </summary>
    public static class ReportPdfExporter
    {
        /// <summary>
        /// Returns false both when the user cancels and when building or printing throws.
        /// </summary>
        public static bool ExportToPdf(DataTable data, ReportTemplateDescriptor template, PlotModel? chartModel = null, ReportFilters? filters = null)
        {
            try
            {
                var doc = BuildFlowDocument(data, template, chartModel, filters);
                return ShowPrintDialog(doc, template.DisplayName);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "[ReportPdfExporter] PDF export failed");
                return false;
            }
        }

        internal static FlowDocument BuildFlowDocument(DataTable data, ReportTemplateDescriptor template, PlotModel? chartModel = null, ReportFilters? filters = null)
        {
            // A ColumnWidth of double.MaxValue makes WPF lay the content out in a single
            // full-width column instead of several narrow ones.
            var doc = new FlowDocument
            {
                FontFamily = new FontFamily("Segoe UI"),
                FontSize = 11,
                PagePadding = new Thickness(40),
                ColumnWidth = double.MaxValue
            };

            // Title
            var title = new Paragraph(new Run(template.DisplayName))
            {
                FontSize = 18,
                FontWeight = FontWeights.Bold,
                Margin = new Thickness(0, 0, 0, 5)
            };
            doc.Blocks.Add(title);

            // Description
            if (!string.IsNullOrEmpty(template.Description))
            {
                var desc = new Paragraph(new Run(template.Description))
                {
                    FontSize = 11,
                    Foreground = Brushes.Gray,
                    Margin = new Thickness(0, 0, 0, 5)
                };
                doc.Blocks.Add(desc);
            }

            // Date range
            if (filters != null)
            {
                var dateRange = new Paragraph(new Run($"Perioada: {filters.DateFrom:dd.MM.yyyy} - {filters.DateTo:dd.MM.yyyy}"))
                {
                    FontSize = 12,
                    Foreground = Brushes.Gray,
                    Margin = new Thickness(0, 0, 0, 10)
                };
                doc.Blocks.Add(dateRange);
            }

            // Table
            if (data.Columns.Count > 0)
            {
                // The table is skipped when there are no columns; with columns but no rows, only
                // the header row appears.
                var table = BuildTable(data);
                doc.Blocks.Add(table);
            }

            // Chart image
            if (chartModel != null)
            {
                var chartBlock = BuildChartBlock(chartModel);
                if (chartBlock != null)
                {
                    // An empty paragraph with a top margin serves as a spacer before the chart.
                    doc.Blocks.Add(new Paragraph { Margin = new Thickness(0, 10, 0, 0) });
                    doc.Blocks.Add(chartBlock);
                }
            }

            // Footer
            var footer = new Paragraph(new Run($"Generat: {DateTime.Now:dd.MM.yyyy HH:mm}"))
            {
                FontSize = 9,
                Foreground = Brushes.Gray,
                TextAlignment = TextAlignment.Right,
                Margin = new Thickness(0, 20, 0, 0)
            };
            // The footer comes last, after the table and chart.
            doc.Blocks.Add(footer);

            return doc;
        }

        private static Table BuildTable(DataTable data)
        {
            var table = new Table
            {
                BorderBrush = Brushes.Gray,
                BorderThickness = new Thickness(0.5),
                CellSpacing = 0
            };

            for (int i = 0; i < data.Columns.Count; i++)
            {
                // One auto-sized table column per DataTable column.
                table.Columns.Add(new TableColumn());
            }

            // Header
            var headerGroup = new TableRowGroup();
            // The same light grey (232,232,232) as the Excel header fill.
            var headerRow = new TableRow { Background = new SolidColorBrush(Color.FromRgb(232, 232, 232)) };
            foreach (DataColumn col in data.Columns)
            {
                headerRow.Cells.Add(new TableCell(new Paragraph(new Bold(new Run(col.ColumnName))))
                {
                    Padding = new Thickness(5),
                    BorderBrush = Brushes.Gray,
                    BorderThickness = new Thickness(0.5)
                });
            }
            headerGroup.Rows.Add(headerRow);
            table.RowGroups.Add(headerGroup);

            // Data
            var bodyGroup = new TableRowGroup();
            int rowIndex = 0;
            foreach (DataRow row in data.Rows)
            {
                bool isGroupHeader = false;
                if (data.Columns.Count > 0)
                {
                    var firstVal = row[0]?.ToString() ?? "";
                    // Uses the same "Subtotal:" rule as the Excel export, so both formats mark the
                    // same rows as group rows.
                    isGroupHeader = firstVal.StartsWith("Subtotal:", StringComparison.OrdinalIgnoreCase);
                }

                var tableRow = new TableRow();
                // A subtotal row gets a darker grey, while other rows at odd indices get a pale
                // stripe; the index counts subtotal rows as well.
                if (isGroupHeader)
                    tableRow.Background = new SolidColorBrush(Color.FromRgb(220, 220, 220));
                else if (rowIndex % 2 == 1)
                    tableRow.Background = new SolidColorBrush(Color.FromRgb(248, 249, 250));

                foreach (DataColumn col in data.Columns)
                {
                    // Values appear as plain ToString text with no number formatting, so numbers
                    // and dates follow the current culture, and DBNull becomes an empty string.
                    var val = row[col]?.ToString() ?? "";
                    Inline inline = isGroupHeader
                        ? new Bold(new Run(val))
                        : new Run(val);
                    tableRow.Cells.Add(new TableCell(new Paragraph(inline))
                    {
                        Padding = new Thickness(5),
                        BorderBrush = Brushes.LightGray,
                        BorderThickness = new Thickness(0.5)
                    });
                }
                bodyGroup.Rows.Add(tableRow);
                rowIndex++;
            }
            table.RowGroups.Add(bodyGroup);

            return table;
        }

        private static BlockUIContainer? BuildChartBlock(PlotModel chartModel)
        {
            try
            {
                // Uses the same 800 by 400 rendering as the Excel chart; an empty result means the
                // chart is left out.
                byte[] pngBytes = ReportChartBuilder.ExportToPng(chartModel, 800, 400);
                if (pngBytes.Length == 0) return null;

                using var memStream = new MemoryStream(pngBytes);
                var bitmapImage = new BitmapImage();
                bitmapImage.BeginInit();
                bitmapImage.StreamSource = memStream;
                // OnLoad reads all the pixels during EndInit, so the stream can be disposed at the
                // end of this method; Freeze then makes the image immutable.
                bitmapImage.CacheOption = BitmapCacheOption.OnLoad;
                bitmapImage.EndInit();
                bitmapImage.Freeze();

                // Displayed at 700 by 350, and Uniform stretching keeps the 2:1 aspect ratio of
                // the rendered PNG.
                var image = new System.Windows.Controls.Image
                {
                    Source = bitmapImage,
                    Width = 700,
                    Height = 350,
                    Stretch = Stretch.Uniform
                };

                return new BlockUIContainer(image) { Margin = new Thickness(0, 10, 0, 10) };
            }
            catch (Exception ex)
            {
                // A chart failure only drops the image; the rest of the document is still built.
                Log.Warning(ex, "[ReportPdfExporter] Failed to embed chart in PDF");
                return null;
            }
        }

        private static bool ShowPrintDialog(FlowDocument doc, string documentName)
        {
            var pd = new System.Windows.Controls.PrintDialog();
            if (pd.ShowDialog() == true)
            {
                // Page size is taken from the chosen printer's printable area before pagination,
                // so the pages match that printer's paper.
                doc.PageHeight = pd.PrintableAreaHeight;
                doc.PageWidth = pd.PrintableAreaWidth;
                IDocumentPaginatorSource source = doc;
                // Errors raised while printing are not caught here; ExportToPdf logs them and
                // returns false.
                pd.PrintDocument(source.DocumentPaginator, documentName);
                return true;
            }
            return false;
        }
    }
}
