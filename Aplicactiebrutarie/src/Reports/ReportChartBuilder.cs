/*
 * Turns report query results held in a DataTable into OxyPlot chart models and renders those
 * models to PNG bytes. BuildChart and BuildComparisonChart choose a private builder from the
 * template type. Each builder starts from CreateBaseModel, locates its columns with FindColumn by
 * trying lists of candidate names, and reads cells through TryGetDouble. Models are built anew on
 * each call, and the only shared state is the read-only palette. ExportToPng takes any finished
 * model, so it runs after one of the two entry points.
 */
using System;
using System.Data;
using System.Linq;
using System.Windows.Media;
using Aplicactie_brutarie.Data;
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Series;

namespace Aplicactie_brutarie.Reports
{
    public static class ReportChartBuilder
    {
        // Color constants
        private static readonly OxyColor PrimaryBlue = OxyColor.FromRgb(0, 122, 255);
        /// <summary>
        /// Colors the second period's series in both comparison charts, against PrimaryBlue for the
        /// first.
        /// </summary>
        private static readonly OxyColor SecondaryOrange = OxyColor.FromRgb(255, 149, 0);
        private static readonly OxyColor GridLineColor = OxyColor.FromRgb(230, 230, 230);
        private static readonly OxyColor TitleColor = OxyColor.FromRgb(29, 29, 31);
        /// <summary>
        /// Ten colors shared by pie slices and by the per-group stacked series; both index them
        /// modulo the length, so the eleventh slice or group starts again at red.
        /// </summary>
        private static readonly OxyColor[] PieColors = new OxyColor[]
        {
            OxyColor.FromRgb(255, 59, 48),   // Red
            OxyColor.FromRgb(255, 149, 0),   // Orange
            OxyColor.FromRgb(255, 204, 0),   // Yellow
            OxyColor.FromRgb(52, 199, 89),   // Green
            OxyColor.FromRgb(0, 199, 190),   // Teal
            OxyColor.FromRgb(48, 176, 199),  // Cyan
            OxyColor.FromRgb(0, 122, 255),   // Blue
            OxyColor.FromRgb(88, 86, 214),   // Indigo
            OxyColor.FromRgb(175, 82, 222),  // Purple
            OxyColor.FromRgb(255, 45, 85),   // Pink
        };

        /// <summary>
        /// Builds a chart appropriate for the report template type.
        /// </summary>
        public static PlotModel BuildChart(ReportTemplateType templateType, DataTable data, string groupByColumn = null)
        {
            // Only the Production branch uses groupByColumn. An unlisted template type gets a
            // titled model with no axes and no series.
            return templateType switch
            {
                ReportTemplateType.Orders => BuildLineChart(data),
                ReportTemplateType.Revenue => BuildBarChart(data),
                ReportTemplateType.Production => BuildStackedBarChart(data, groupByColumn),
                ReportTemplateType.Inventory => BuildPieChart(data),
                _ => CreateBaseModel("Raport")
            };
        }

        /// <summary>
        /// Builds a comparison chart overlaying two periods.
        /// </summary>
        public static PlotModel BuildComparisonChart(ReportTemplateType templateType,
            DataTable period1, DataTable period2, string period1Label, string period2Label)
        {
            // For Inventory, period1 and both labels go unused: the result is the ordinary pie
            // chart of period2 alone, under the pie's own title.
            return templateType switch
            {
                ReportTemplateType.Orders => BuildComparisonLineChart(period1, period2, period1Label, period2Label),
                ReportTemplateType.Production => BuildComparisonBarChart(period1, period2, period1Label, period2Label),
                ReportTemplateType.Revenue => BuildComparisonBarChart(period1, period2, period1Label, period2Label),
                ReportTemplateType.Inventory => BuildPieChart(period2),
                _ => CreateBaseModel("Comparatie")
            };
        }

        /// <summary>
        /// Exports a PlotModel to PNG byte array for QuestPDF embedding.
        /// </summary>
        public static byte[] ExportToPng(PlotModel model, int width = 800, int height = 400)
        {
            // The exporter runs in one of two branches, and both store their bytes here; the
            // empty-array fallback at the end covers the case where nothing was assigned.
            byte[] result = null;
            // PngExporter requires STA thread
            if (System.Threading.Thread.CurrentThread.GetApartmentState() != System.Threading.ApartmentState.STA)
            {
                // The lambda writes into the captured local result, which can only be read safely
                // after the thread has finished.
                var thread = new System.Threading.Thread(() =>
                {
                    var exporter = new OxyPlot.Wpf.PngExporter { Width = width, Height = height };
                    using var ms = new System.IO.MemoryStream();
                    exporter.Export(model, ms);
                    result = ms.ToArray();
                });
                // The apartment state must be set before Start; changing it on a thread that is
                // already running has no effect.
                thread.SetApartmentState(System.Threading.ApartmentState.STA);
                thread.Start();
                // Join blocks the caller until rendering is done, so the method stays synchronous
                // and result is filled in before it is returned.
                thread.Join();
            }
            else
            {
                var exporter = new OxyPlot.Wpf.PngExporter { Width = width, Height = height };
                using var ms = new System.IO.MemoryStream();
                exporter.Export(model, ms);
                result = ms.ToArray();
            }
            return result ?? Array.Empty<byte>();
        }

        // --- Private builders ---

        private static PlotModel CreateBaseModel(string title)
        {
            // Every builder starts here, so the title styling, white plot area and font are
            // changed in one place for all charts.
            return new PlotModel
            {
                Title = title,
                TitleFontSize = 14,
                TitleColor = TitleColor,
                PlotAreaBackground = OxyColors.White,
                DefaultFont = "Segoe UI"
            };
        }

        private static PlotModel BuildLineChart(DataTable data)
        {
            // Shows order counts per day as a line on a date axis.
            var model = CreateBaseModel("Comenzi pe zi");

            model.Axes.Add(new DateTimeAxis
            {
                Position = AxisPosition.Bottom,
                StringFormat = "dd/MM",
                Title = "Data",
                TitleFontSize = 12,
                MajorGridlineStyle = LineStyle.Solid,
                MajorGridlineColor = GridLineColor
            });

            model.Axes.Add(new LinearAxis
            {
                Position = AxisPosition.Left,
                Title = "Numar",
                TitleFontSize = 12,
                Minimum = 0,
                MajorGridlineStyle = LineStyle.Solid,
                MajorGridlineColor = GridLineColor
            });

            var series = new LineSeries
            {
                Title = "Comenzi",
                Color = PrimaryBlue,
                StrokeThickness = 3,
                MarkerType = MarkerType.Circle,
                MarkerSize = 5,
                MarkerFill = PrimaryBlue,
                LineStyle = LineStyle.Solid
            };

            // FindColumn tries the candidates in the order given, so an earlier name such as
            // "cantitate" wins over "count" if a table has both.
            var dateCol = FindColumn(data, new[] { "Data", "data", "date" });
            var valueCol = FindColumn(data, new[] { "cantitate", "count", "numar", "orderCount" });

            // If either column is missing, the chart still gets its axes and an empty, titled
            // series rather than failing.
            if (dateCol != null && valueCol != null)
            {
                foreach (DataRow row in data.Rows)
                {
                    var dateObj = row[dateCol];
                    // Only cells that already hold DateTime are plotted; dates stored as text are
                    // skipped rather than parsed.
                    if (dateObj is not DateTime dt) continue;
                    if (TryGetDouble(row, valueCol, out var val))
                    {
                        series.Points.Add(new DataPoint(DateTimeAxis.ToDouble(dt), val));
                    }
                }
            }

            model.Series.Add(series);
            return model;
        }

        private static PlotModel BuildBarChart(DataTable data)
        {
            // Draws horizontal bars: the categories sit on the left axis and the values run along
            // the bottom axis.
            var model = CreateBaseModel("Venituri per magazin");

            var categoryAxis = new CategoryAxis
            {
                Position = AxisPosition.Left,
                Key = "CategoryAxis"
            };

            var valueAxis = new LinearAxis
            {
                Position = AxisPosition.Bottom,
                Title = "Valoare",
                Minimum = 0,
                MajorGridlineStyle = LineStyle.Solid,
                MajorGridlineColor = GridLineColor
            };

            var series = new BarSeries
            {
                LabelPlacement = LabelPlacement.Inside,
                LabelFormatString = "{0:N0}",
                FillColor = PrimaryBlue,
            };

            // The route comes before the store: revenue rows carry no store, so "magazin" is empty.
            var catCol = FindColumn(data, new[] { "ruta", "magazin", "store", "route", "name" });
            // The value column is looked up on its own, so any name from the category list can
            // pair with any name from this list.
            var valCol = FindColumn(data, new[] { "venit", "revenue", "total", "value" });

            if (catCol != null && valCol != null)
            {
                // Reverse so the first row appears at the top
                var rows = data.AsEnumerable()
                    .Reverse()
                    .ToList();

                foreach (var row in rows)
                {
                    // DBNull converts to an empty string here, so a missing name gives a bar with
                    // a blank label.
                    var name = row[catCol]?.ToString() ?? "";
                    // Truncate long names
                    if (name.Length > 20) name = name[..17] + "...";
                    // Labels and bar items are added in pairs, and OxyPlot matches them by
                    // position: the n-th item sits against the n-th label.
                    categoryAxis.Labels.Add(name);

                    // The return value is ignored on purpose: an unreadable value leaves val at 0,
                    // and a zero bar is still added so labels and items stay aligned. Names longer
                    // than 20 characters were cut above to 17 characters plus "...", 20 in total.
                    TryGetDouble(row, valCol, out var val);
                    series.Items.Add(new BarItem(val));
                }
            }

            model.Axes.Add(categoryAxis);
            model.Axes.Add(valueAxis);
            model.Series.Add(series);

            return model;
        }

        private static PlotModel BuildStackedBarChart(DataTable data, string groupByColumn)
        {
            // Sums quantities per day, optionally split into colored stacks by a grouping column.
            var model = CreateBaseModel("Productie pe zi");

            var categoryAxis = new CategoryAxis
            {
                Position = AxisPosition.Left,
                Key = "CategoryAxis"
            };

            var valueAxis = new LinearAxis
            {
                Position = AxisPosition.Bottom,
                Title = "Cantitate",
                Minimum = 0,
                MajorGridlineStyle = LineStyle.Solid,
                MajorGridlineColor = GridLineColor
            };

            // Extract date as category and sum by group
            var dateCol = FindColumn(data, new[] { "data", "date", "Data" });
            var valCol = FindColumn(data, new[] { "cantitate", "quantity", "count" });

            // With no usable columns or no rows, the model gets its two axes but no series.
            if (dateCol == null || valCol == null || data.Rows.Count == 0)
            {
                model.Axes.Add(categoryAxis);
                model.Axes.Add(valueAxis);
                return model;
            }

            // Collect unique dates for categories
            var dates = data.AsEnumerable()
                .Select(r => r[dateCol] is DateTime dt ? dt.ToString("dd/MM") : r[dateCol]?.ToString() ?? "")
                .Distinct()
                .ToList();

            // Categories keep the order of first appearance in the rows. Because only day and
            // month are kept, rows from 05/03 of two different years fall into the same category
            // and are summed together.
            foreach (var d in dates)
                categoryAxis.Labels.Add(d);

            // If groupByColumn exists, create stacked series per group
            if (!string.IsNullOrEmpty(groupByColumn) && data.Columns.Contains(groupByColumn))
            {
                // DBNull and null group values both become "", so rows without a group form one
                // unnamed group.
                var groups = data.AsEnumerable()
                    .Select(r => r[groupByColumn]?.ToString() ?? "")
                    .Distinct()
                    .ToList();

                int colorIndex = 0;
                foreach (var group in groups)
                {
                    // StackGroup "1" is shared by all group series, so they pile into one bar per
                    // date instead of standing side by side.
                    var barSeries = new BarSeries
                    {
                        Title = group,
                        IsStacked = true,
                        StackGroup = "1",
                        FillColor = PieColors[colorIndex % PieColors.Length]
                    };

                    // Each series gets exactly one item per date, in the order of the date labels,
                    // so item positions line up with categories without an explicit CategoryIndex.
                    // A date with no rows for this group gets a sum of 0.
                    foreach (var cat in dates)
                    {
                        // The date key is rebuilt with the same expression used to fill the
                        // categories, so the strings compare equal. Each pair of date and group
                        // scans the whole table again.
                        var matching = data.AsEnumerable()
                            .Where(r =>
                                (r[dateCol] is DateTime dt ? dt.ToString("dd/MM") : r[dateCol]?.ToString() ?? "") == cat &&
                                (r[groupByColumn]?.ToString() ?? "") == group)
                            .ToList();

                        double sum = 0;
                        foreach (var r in matching)
                        {
                            // Values that cannot be read add nothing, so they do not lower the
                            // sum. Example: quantities 10, "abc" and 5 for one date and group give
                            // a bar of 15.
                            if (TryGetDouble(r, valCol, out var v))
                                sum += v;
                        }
                        barSeries.Items.Add(new BarItem(sum));
                    }

                    model.Series.Add(barSeries);
                    colorIndex++;
                }
            }
            else
            {
                // Single series with total per date
                var series = new BarSeries
                {
                    Title = "Cantitate",
                    FillColor = PrimaryBlue,
                    IsStacked = true,
                    StackGroup = "1"
                };

                foreach (var cat in dates)
                {
                    var matching = data.AsEnumerable()
                        .Where(r =>
                            (r[dateCol] is DateTime dt ? dt.ToString("dd/MM") : r[dateCol]?.ToString() ?? "") == cat)
                        .ToList();

                    double sum = 0;
                    foreach (var r in matching)
                    {
                        if (TryGetDouble(r, valCol, out var v))
                            sum += v;
                    }
                    series.Items.Add(new BarItem(sum));
                }

                model.Series.Add(series);
            }

            model.Axes.Add(categoryAxis);
            model.Axes.Add(valueAxis);
            return model;
        }

        private static PlotModel BuildPieChart(DataTable data)
        {
            // Gives one slice per row, in row order, with no grouping or summing of repeated
            // names.
            var model = CreateBaseModel("Distributie inventar");

            // In the inside label, {1} is the slice label and {0} its value. The empty outside
            // format and the zero tick lengths suppress the labels and leader lines outside the
            // pie.
            var pieSeries = new PieSeries
            {
                StrokeThickness = 2.0,
                InsideLabelPosition = 0.5,
                AngleSpan = 360,
                StartAngle = 0,
                InsideLabelFormat = "{1}: {0:N0}",
                OutsideLabelFormat = "",
                TickHorizontalLength = 0,
                TickRadialLength = 0
            };

            var nameCol = FindColumn(data, new[] { "categorie", "produs", "name", "product" });
            var valCol = FindColumn(data, new[] { "stoc_curent", "cantitate", "quantity", "value" });

            if (nameCol != null && valCol != null)
            {
                int i = 0;
                foreach (DataRow row in data.Rows)
                {
                    var label = row[nameCol]?.ToString() ?? "";
                    // A value that cannot be read gives a slice of 0, which takes no angle but
                    // still uses up a palette color.
                    TryGetDouble(row, valCol, out var val);
                    pieSeries.Slices.Add(new PieSlice(label, val)
                    {
                        Fill = PieColors[i % PieColors.Length]
                    });
                    i++;
                }
            }

            model.Series.Add(pieSeries);
            return model;
        }

        // --- Comparison chart builders ---

        private static PlotModel BuildComparisonLineChart(DataTable period1, DataTable period2,
            string period1Label, string period2Label)
        {
            // Both periods share one date axis, and each point is placed at its real date.
            var model = CreateBaseModel($"Comparatie: {period1Label} vs {period2Label}");

            model.Axes.Add(new DateTimeAxis
            {
                Position = AxisPosition.Bottom,
                StringFormat = "dd/MM",
                Title = "Data",
                MajorGridlineStyle = LineStyle.Solid,
                MajorGridlineColor = GridLineColor
            });

            // The y axis has no title here, unlike the single-period line chart.
            model.Axes.Add(new LinearAxis
            {
                Position = AxisPosition.Left,
                Minimum = 0,
                MajorGridlineStyle = LineStyle.Solid,
                MajorGridlineColor = GridLineColor
            });

            var series1 = new LineSeries
            {
                Title = period1Label,
                Color = PrimaryBlue,
                StrokeThickness = 3,
                MarkerType = MarkerType.Circle,
                MarkerSize = 4,
                MarkerFill = PrimaryBlue,
                LineStyle = LineStyle.Solid
            };

            // AddLinePoints searches each table for its own columns, so the two periods may name
            // their columns differently.
            AddLinePoints(series1, period1);

            // A dashed line and square markers set the second period apart from the first, besides
            // its color.
            var series2 = new LineSeries
            {
                Title = period2Label,
                Color = SecondaryOrange,
                StrokeThickness = 3,
                MarkerType = MarkerType.Square,
                MarkerSize = 4,
                MarkerFill = SecondaryOrange,
                LineStyle = LineStyle.Dash
            };

            AddLinePoints(series2, period2);

            model.Series.Add(series1);
            model.Series.Add(series2);
            model.IsLegendVisible = true;

            return model;
        }

        private static PlotModel BuildComparisonBarChart(DataTable period1, DataTable period2,
            string period1Label, string period2Label)
        {
            // Puts two bars per category, one for each period, next to each other. Period1 defines
            // the categories, and period2 maps its bars onto them by name.
            var model = CreateBaseModel($"Comparatie: {period1Label} vs {period2Label}");

            var categoryAxis = new CategoryAxis
            {
                Position = AxisPosition.Left,
                Key = "CategoryAxis"
            };

            var valueAxis = new LinearAxis
            {
                Position = AxisPosition.Bottom,
                Minimum = 0,
                MajorGridlineStyle = LineStyle.Solid,
                MajorGridlineColor = GridLineColor
            };

            // Find key columns
            var nameCol = FindColumn(period1, new[] { "ruta", "magazin", "store", "route", "name", "produs" });
            // Unlike the single-period bar chart, "cantitate" is a value candidate here, so the
            // same builder also serves Production tables.
            var valCol = FindColumn(period1, new[] { "venit", "cantitate", "revenue", "total", "value" });

            var nameCol2 = FindColumn(period2, new[] { "ruta", "magazin", "store", "route", "name", "produs" });
            var valCol2 = FindColumn(period2, new[] { "venit", "cantitate", "revenue", "total", "value" });

            // Neither series is stacked, so the two periods appear as adjacent bars within each
            // category.
            var series1 = new BarSeries { Title = period1Label, FillColor = PrimaryBlue };
            var series2 = new BarSeries { Title = period2Label, FillColor = SecondaryOrange };

            // Period1 fills the labels in reverse row order, and its items rely on their position
            // for the category, just as in BuildBarChart.
            if (nameCol != null && valCol != null)
            {
                foreach (var row in period1.AsEnumerable().Reverse().ToList())
                {
                    var name = row[nameCol]?.ToString() ?? "";
                    if (name.Length > 20) name = name[..17] + "...";
                    categoryAxis.Labels.Add(name);
                    TryGetDouble(row, valCol, out var val);
                    series1.Items.Add(new BarItem(val));
                }
            }

            if (nameCol2 != null && valCol2 != null)
            {
                // Each period2 bar goes under the label of its own name; a name period1 lacks
                // gets a category of its own.
                foreach (var row in period2.AsEnumerable().Reverse().ToList())
                {
                    var name = row[nameCol2]?.ToString() ?? "";
                    if (name.Length > 20) name = name[..17] + "...";
                    // The lookup uses the name after truncation, matching how period1's labels
                    // were stored. IndexOf returns the first match if a name occurs twice.
                    // Example: period1 rows A, B give labels B(0), A(1); period2 rows A, C are
                    // read as C, A, so C is added at index 2 and A goes to index 1.
                    var index = categoryAxis.Labels.IndexOf(name);
                    if (index < 0) { index = categoryAxis.Labels.Count; categoryAxis.Labels.Add(name); }
                    TryGetDouble(row, valCol2, out var val);
                    // An explicit CategoryIndex is needed because period2's items do not follow
                    // the label order. A category that only period2 has shows no period1 bar.
                    series2.Items.Add(new BarItem(val) { CategoryIndex = index });
                }
            }

            model.Axes.Add(categoryAxis);
            model.Axes.Add(valueAxis);
            model.Series.Add(series1);
            model.Series.Add(series2);
            model.IsLegendVisible = true;

            return model;
        }

        // --- Helper methods ---

        private static void AddLinePoints(LineSeries series, DataTable data)
        {
            // Uses the same column candidates and the same DateTime-only rule as BuildLineChart,
            // so comparison lines accept the same tables as the single line chart.
            var dateCol = FindColumn(data, new[] { "Data", "data", "date" });
            var valCol = FindColumn(data, new[] { "cantitate", "count", "numar", "orderCount" });

            if (dateCol == null || valCol == null) return;

            foreach (DataRow row in data.Rows)
            {
                if (row[dateCol] is not DateTime dt) continue;
                if (TryGetDouble(row, valCol, out var val))
                {
                    series.Points.Add(new DataPoint(DateTimeAxis.ToDouble(dt), val));
                }
            }
        }

        /// <summary>
        /// Finds the first matching column from candidate names (case-insensitive).
        /// </summary>
        private static string FindColumn(DataTable data, params string[] candidates)
        {
            // The outer loop over candidates gives priority to the order of the candidates, not to
            // the order of the columns in the table.
            foreach (var candidate in candidates)
            {
                // Exact match
                if (data.Columns.Contains(candidate))
                    return candidate;
                // Case-insensitive match
                foreach (DataColumn col in data.Columns)
                {
                    // Returns the table's own spelling of the name, so the later row lookups use
                    // the exact column name.
                    if (string.Equals(col.ColumnName, candidate, StringComparison.OrdinalIgnoreCase))
                        return col.ColumnName;
                }
            }
            // Null tells every caller to skip plotting; none of them throws when a column is
            // missing.
            return null;
        }

        private static bool TryGetDouble(DataRow row, string column, out double value)
        {
            // Setting value first means every false return leaves the caller with 0.
            value = 0;
            var raw = row[column];
            if (raw is null or DBNull) return false;

            // Common numeric types are converted directly, with no round trip through text;
            // decimal is cast, so very precise values may lose digits.
            if (raw is double d) { value = d; return true; }
            if (raw is int i) { value = i; return true; }
            if (raw is decimal dec) { value = (double)dec; return true; }
            if (raw is float f) { value = f; return true; }
            if (raw is long l) { value = l; return true; }

            // Any other type is parsed from its text with the current culture's number format, so
            // "1,5" reads as 1.5 only where the comma is the decimal separator. On failure
            // TryParse leaves value at 0 and the method returns false.
            return double.TryParse(raw.ToString(), out value);
        }
    }
}
