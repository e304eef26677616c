/*
 * Checks the report service against the seeded data for a freshly started platform, with dates
 * relative to today so the seed's recent activity falls in the windows. It covers fetching each
 * template, grouping with subtotal rows, formula columns and expression validation, comparing two
 * periods, and Excel export. It also covers saved configurations and charts. Expected figures are
 * cross-checked between tests: the inventory stocks in the chart test add up to the grouping
 * subtotals, for example.
 */
using System.Data;
using Aplicactie_brutarie.Data;
using Aplicactie_brutarie.Reports;
using ClosedXML.Excel;
using OxyPlot.Series;
using Xunit;

namespace Aplicactie.Tests;

public class ReportTests
{
    /// <summary>
    /// Every test uses the shared instance rather than building its own service.
    /// </summary>
    static ReportDataService Service => ReportDataService.Instance;

    /// <summary>The seed's last full week: days -7 to -1.</summary>
    static ReportFilters LastWeek(List<string>? categories = null) =>
        new() { DateFrom = DateTime.Today.AddDays(-7), DateTo = DateTime.Today.AddDays(-1), CategoryNames = categories };

    /// <summary>
    /// The week before LastWeek (days -14 to -8), used as the first period when comparing.
    /// </summary>
    static ReportFilters WeekBefore => new() { DateFrom = DateTime.Today.AddDays(-14), DateTo = DateTime.Today.AddDays(-8) };

    /// <summary>
    /// Flattens a DataTable to nested arrays so Assert.Equal compares the values structurally.
    /// </summary>
    static object[][] Rows(DataTable table) => table.Rows.Cast<DataRow>().Select(r => r.ItemArray.Select(v => v!).ToArray()).ToArray();

    [Fact]
    public async Task Each_template_gives_the_rows_the_seed_implies()
    {
        await using var platform = await Platform.StartAsync();

        var orders = await Service.FetchDataAsync(ReportTemplateType.Orders, LastWeek());
        var production = await Service.FetchDataAsync(ReportTemplateType.Production, LastWeek());
        var revenue = await Service.FetchDataAsync(ReportTemplateType.Revenue, LastWeek());
        // The window offers these categories for the inventory filter.
        var categories = await Service.GetAvailableCategoriesAsync();
        // categories[0] is "Lactate", so the inventory is filtered to that category only.
        var inventory = await Service.FetchDataAsync(ReportTemplateType.Inventory, LastWeek(new() { categories[0] }));

        // One orders row per day from day -7 to day -1, each with shift "zi" and quantity 4.
        Assert.Equal(Enumerable.Range(1, 7).Select(d => new object[] { DateTime.Today.AddDays(d - 8), "zi", 4 }), Rows(orders));
        Assert.Equal(new[]
        {
            new object[] { "Paine alba", 1052, 50, "finalizat" }, new object[] { "Covrigi", 814, 35, "finalizat" },
            new object[] { "Croissant", 526, 65, "finalizat" }, new object[] { "Cozonac", 161, 125, "finalizat" }
        }, Rows(production));
        // The last column is revenue divided by order count, rounded to two places: 8438 / 14 =
        // 602.714… gives 602.71, and 7309 / 14 = 522.071… gives 522.07.
        Assert.Equal(new[]
        {
            new object[] { "", "Ruta Nord", 14, 8438m, 602.71m }, new object[] { "", "Ruta Sud", 14, 7309m, 522.07m }
        }, Rows(revenue));
        Assert.Equal(new[] { "Lactate", "Materii prime" }, categories);
        Assert.Equal(new[] { "Unt", "Lapte" }, inventory.Rows.Cast<DataRow>().Select(r => r["produs"]));
        // Every template's declared column keys and types must match the columns of the table
        // fetched for it.
        Assert.All(ReportTemplates.All, t => Assert.Equal(
            t.AvailableColumns.Select(c => (c.Key, c.DataType)),
            (t.Type switch { ReportTemplateType.Orders => orders, ReportTemplateType.Production => production, ReportTemplateType.Revenue => revenue, _ => inventory })
                .Columns.Cast<DataColumn>().Select(c => (c.ColumnName, c.DataType))));
    }

    [Fact]
    public async Task Grouping_adds_a_subtotal_after_each_group()
    {
        await using var platform = await Platform.StartAsync();
        var inventory = await Service.FetchDataAsync(ReportTemplateType.Inventory, LastWeek());

        // Worked subtotals: Lactate holds Unt 18 and Lapte 40, which sum to 58. Materii prime
        // holds 250 + 12 + 60, which sum to 322. Each subtotal row follows its group and has an
        // empty product cell.
        var grouped = Service.ApplyGrouping(inventory, "categorie");

        Assert.Equal(new object[] { "Unt", "Lapte", "", "Faina alba 000", "Drojdie proaspata", "Zahar", "" },
            grouped.Rows.Cast<DataRow>().Select(r => r["produs"]));
        Assert.Equal(new object[] { "Subtotal: Lactate", 58.0 }, new[] { grouped.Rows[2]["categorie"], grouped.Rows[2]["stoc_curent"] });
        Assert.Equal(new object[] { "Subtotal: Materii prime", 322.0 }, new[] { grouped.Rows[6]["categorie"], grouped.Rows[6]["stoc_curent"] });

        // A date column has no room for the subtotal's text; the subtotal row is still added.
        var byDay = Service.ApplyGrouping(await Service.FetchDataAsync(ReportTemplateType.Orders, LastWeek()), "data");
        // Seven day rows, each followed by its own subtotal, give 14 rows; the subtotal's date
        // cell is DBNull, and its quantity carries the group's 4.
        Assert.Equal(14, byDay.Rows.Count);
        Assert.Equal(new object[] { DBNull.Value, 4 }, new[] { byDay.Rows[1]["data"], byDay.Rows[1]["cantitate"] });
    }

    [Fact]
    public async Task Formula_columns_use_row_values_and_aggregates_and_a_bad_formula_gives_zero()
    {
        await using var platform = await Platform.StartAsync();
        var revenue = await Service.FetchDataAsync(ReportTemplateType.Revenue, LastWeek());
        var columns = revenue.Columns.Cast<DataColumn>().Select(c => c.ColumnName).ToList();

        var result = Service.ApplyFormulaColumns(revenue, new()
        {
            new FormulaColumn { Name = "pondere", Expression = "venit / SUM(venit) * 100" },
            new FormulaColumn { Name = "gresita", Expression = "profit * 2" }
        });

        // SUM(venit) totals the whole column: 8438 + 7309 = 15747, so the first row gives 8438 /
        // 15747 × 100, about 53.58.
        Assert.Equal(8438.0 / 15747 * 100, (double)result.Rows[0]["pondere"], 6);
        // "profit" is not a column, so every row's value is 0.0 and no exception is thrown.
        Assert.Equal(new object[] { 0.0, 0.0 }, result.Rows.Cast<DataRow>().Select(r => r["gresita"]));
        Assert.True(ExpressionParser.TryValidate("venit / SUM(venit) * 100", columns, out _));
        Assert.False(ExpressionParser.TryValidate("venit * (total_comenzi", columns, out var unbalanced));
        Assert.False(ExpressionParser.TryValidate("profit * 2", columns, out var unknown));
        // Two column names with no operator between them fail validation, even though both columns
        // exist.
        Assert.False(ExpressionParser.TryValidate("venit total_comenzi", columns, out _));
        Assert.Equal("Paranteze neechilibrate: lipseste ')'.", unbalanced);
        Assert.Equal("Coloana 'profit' nu exista.", unknown);
    }

    [Fact]
    public async Task Comparing_two_periods_gives_both_values_and_the_change()
    {
        await using var platform = await Platform.StartAsync();

        var compared = await Service.FetchComparisonDataAsync(ReportTemplateType.Production, WeekBefore, LastWeek());

        Assert.Equal(new[] { "produs", "cantitate_P1", "cantitate_P2", "cantitate_Delta", "durata_minute_P1", "durata_minute_P2", "durata_minute_Delta", "status" },
            compared.Columns.Cast<DataColumn>().Select(c => c.ColumnName));
        // The delta is the percentage change from P1 to P2, rounded to two places: (1052 − 964) /
        // 964 × 100 = 9.13, and (50 − 45) / 45 × 100 = 11.11.
        Assert.Equal(new object[] { "Paine alba", 964.0, 1052.0, 9.13, 45.0, 50.0, 11.11, "finalizat" }, Rows(compared)[0]);
    }

    [Fact]
    public void Periods_listing_their_products_in_another_order_are_compared_product_by_product()
    {
        static DataTable Production(params (string Name, int Qty)[] rows)
        {
            var table = new DataTable();
            table.Columns.Add("produs", typeof(string));
            table.Columns.Add("cantitate", typeof(int));
            foreach (var (name, qty) in rows) table.Rows.Add(name, qty);
            return table;
        }
        var first = Production(("Paine alba", 100), ("Covrigi", 50));
        var second = Production(("Croissant", 30), ("Covrigi", 80), ("Paine alba", 90));

        // Rows are matched by product name, not by position. P1's order comes first, then products
        // only P2 has. Croissant is missing in P1, so its P1 value is 0 and its delta 0; Covrigi's
        // delta is (80 − 50) / 50 × 100 = 60.
        var merged = ReportDataService.MergeComparisonTables(first, second);
        var chart = ReportChartBuilder.BuildComparisonChart(ReportTemplateType.Production, first, second, "P1", "P2");

        Assert.Equal(new[]
        {
            new object[] { "Paine alba", 100.0, 90.0, -10.0 }, new object[] { "Covrigi", 50.0, 80.0, 60.0 }, new object[] { "Croissant", 0.0, 30.0, 0.0 }
        }, Rows(merged));
        // The second bar series (P2) is paired with its category labels and sorted by value, so
        // the check does not depend on where each bar sits on the axis.
        var labels = chart.Axes.OfType<OxyPlot.Axes.CategoryAxis>().Single().Labels;
        Assert.Equal(new[] { ("Paine alba", 90.0), ("Covrigi", 80.0), ("Croissant", 30.0) },
            ((BarSeries)chart.Series[1]).Items.Select(i => (labels[i.CategoryIndex], i.Value)).OrderByDescending(b => b.Value));
    }

    [Fact]
    public async Task Excel_export_writes_title_headers_and_rows_with_the_settings()
    {
        await using var platform = await Platform.StartAsync();
        var filters = LastWeek();
        var inventory = await Service.FetchDataAsync(ReportTemplateType.Inventory, filters);
        var settings = new ExcelExportSettings { FontFamily = "Arial", FontSize = 11, NumberFormatCurrency = "0.0", PageOrientation = "landscape" };
        var path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "inventar.xlsx");

        ReportExcelExporter.ExportToFile(path, inventory, ReportTemplates.Get(ReportTemplateType.Inventory), settings, null, filters);

        using var workbook = new XLWorkbook(path);
        var sheet = workbook.Worksheet("Inventar");
        // The title is on row 1 and the period on row 2. Headers are on row 5 and data starts on
        // row 6; SplitRow 5 keeps the header rows fixed while scrolling.
        Assert.Equal("Inventar", sheet.Cell(1, 1).GetString());
        Assert.True(sheet.Cell(1, 1).Style.Font.Bold);
        Assert.Equal($"Perioada: {filters.DateFrom:dd.MM.yyyy} - {filters.DateTo:dd.MM.yyyy}", sheet.Cell(2, 1).GetString());
        Assert.Equal(new[] { "produs", "categorie", "stoc_curent", "stoc_minim", "unitate", "pret_unitate" },
            Enumerable.Range(1, 6).Select(c => sheet.Cell(5, c).GetString()));
        Assert.True(sheet.Cell(5, 1).Style.Font.Bold);
        Assert.Equal(("Faina alba 000", 250.0, "0.0", "Arial"),
            (sheet.Cell(6, 1).GetString(), sheet.Cell(6, 3).GetDouble(), sheet.Cell(6, 3).Style.NumberFormat.Format, sheet.Cell(6, 3).Style.Font.FontName));
        Assert.True(sheet.Cell(6, 6).IsEmpty());
        // The five inventory rows fill sheet rows 6 to 10, with Lapte last.
        Assert.Equal("Lapte", sheet.Cell(10, 1).GetString());
        Assert.Equal(XLPageOrientation.Landscape, sheet.PageSetup.PageOrientation);
        Assert.Equal(5, sheet.SheetView.SplitRow);
    }

    [Fact]
    public void Configuration_is_saved_listed_loaded_and_deleted()
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        // Configurations live as files in the given folder. LoadByName matches names regardless of
        // case, as "inventar LACTATE" shows.
        var store = new ReportConfigStore(folder);
        var config = new ReportConfig
        {
            Name = "Inventar lactate", TemplateType = ReportTemplateType.Inventory, VisibleColumnKeys = new() { "produs", "stoc_curent" },
            Filters = LastWeek(new() { "Lactate" }), GroupByColumn = "categorie", SortColumn = "stoc_curent", SortAscending = false,
            FormulaColumns = new() { new FormulaColumn { Name = "lipsa", Expression = "stoc_minim - stoc_curent" } }, ShowChart = false
        };

        store.Save(config);
        var names = store.GetConfigNames();
        var loaded = store.LoadByName("inventar LACTATE");
        store.Delete("Inventar lactate");

        Assert.Equal(new[] { "Inventar lactate" }, names);
        // Loaded and saved configurations are compared through their JSON serializations.
        Assert.Equal(System.Text.Json.JsonSerializer.Serialize(config), System.Text.Json.JsonSerializer.Serialize(loaded));
        Assert.Empty(store.GetConfigNames());

        // A configuration that can't be written is reported, not taken for saved.
        Directory.CreateDirectory(Path.Combine(folder, "Blocat.json"));
        // A directory already named Blocat.json occupies the file's path, so writing the file
        // fails and Save throws.
        Assert.ThrowsAny<Exception>(() => store.Save(new ReportConfig { Name = "Blocat" }));
    }

    [Fact]
    public async Task Charts_take_the_series_of_each_template()
    {
        await using var platform = await Platform.StartAsync();

        var orders = ReportChartBuilder.BuildChart(ReportTemplateType.Orders, await Service.FetchDataAsync(ReportTemplateType.Orders, LastWeek()));
        var revenue = ReportChartBuilder.BuildChart(ReportTemplateType.Revenue, await Service.FetchDataAsync(ReportTemplateType.Revenue, LastWeek()));
        var inventory = ReportChartBuilder.BuildChart(ReportTemplateType.Inventory, await Service.FetchDataAsync(ReportTemplateType.Inventory, LastWeek()));

        // Orders chart as a single line of seven points, all 4. Revenue gives one bar per route,
        // and inventory gives one pie slice per product, labelled by its category.
        Assert.Equal(Enumerable.Repeat(4.0, 7), Assert.IsType<LineSeries>(Assert.Single(orders.Series)).Points.Select(p => p.Y));
        Assert.Equal(new[] { 7309.0, 8438.0 }, Assert.IsType<BarSeries>(Assert.Single(revenue.Series)).Items.Select(i => i.Value));
        Assert.Equal(new[] { ("Materii prime", 250.0), ("Materii prime", 12.0), ("Materii prime", 60.0), ("Lactate", 18.0), ("Lactate", 40.0) },
            Assert.IsType<PieSeries>(Assert.Single(inventory.Series)).Slices.Select(s => (s.Label, s.Value)));
    }
}
