/*
 * Tests ExcelExportSettingsService.Instance, which keeps its settings in
 * excel_export_settings.json under Platform.UserFolder, and ExcelPreviewViewModel, which builds
 * route tables from draft orders and exports them as workbooks read back with ClosedXML.
 * ResetSettings runs at the start of each test and again before its assertions, so settings one
 * test saves never reach the next. PreviewOfRouteOneAsync seeds draft orders for both stores of
 * route 1 and opens the preview on that route.
 */
using Aplicactie_brutarie.Data;
using Aplicactie_brutarie.ViewModels;
using Xunit;

namespace Aplicactie.Tests;

public class ExcelExportTests
{
    static ExcelExportSettingsService Service => ExcelExportSettingsService.Instance;
    static string SettingsFile => Path.Combine(Platform.UserFolder, "excel_export_settings.json");

    /// <summary>
    /// Every change to the file on disk is followed by Reload before Load. Deleting the file and
    /// reloading therefore brings back the defaults.
    /// </summary>
    static void ResetSettings()
    {
        if (File.Exists(SettingsFile)) File.Delete(SettingsFile);
        Service.Reload();
    }

    [Fact]
    public void Saved_settings_load_back_and_a_missing_or_broken_file_gives_the_defaults()
    {
        ResetSettings();
        var defaults = Service.Load();
        var saved = new ExcelExportSettings
        {
            StoresAsColumns = false, PageOrientation = "Portrait", FontFamily = "Arial", FontSize = 11, HeaderFontSize = 13,
            HeaderFontColor = "#FF0000", NumberFormatQuantity = "0", BorderStyle = "Thick", TargetThreshold = 40,
            HighlightAboveTarget = true, BlankForZero = false, CustomDate = new DateTime(2026, 12, 24),
            Columns = new() { new ExcelColumn { Key = "total", Label = "TOTAL", Visible = false, Order = 0 } }
        };

        // This is a round trip: save, reload, load. Then invalid JSON goes into the file, and
        // Reload followed by Load must give the defaults rather than throw.
        Service.Save(saved);
        Service.Reload();
        var loaded = Service.Load();
        File.WriteAllText(SettingsFile, "{ nu este json");
        Service.Reload();
        var broken = Service.Load();
        ResetSettings();

        // Comparing the serialized JSON checks every property in one assertion, including those
        // left unset in saved that keep their default values.
        Assert.Equal(System.Text.Json.JsonSerializer.Serialize(saved), System.Text.Json.JsonSerializer.Serialize(loaded));
        Assert.Equal(("Landscape", "Segoe UI", "Center", "Left", "#,##0", "#,##0.00", "Thin"),
            (defaults.PageOrientation, defaults.FontFamily, defaults.HeaderAlignment, defaults.DataAlignment,
             defaults.NumberFormatQuantity, defaults.NumberFormatCurrency, defaults.BorderStyle));
        Assert.True(defaults.StoresAsColumns && defaults.HideZeroProducts && defaults.BlankForZero && defaults.FreezeHeaderRow);
        Assert.Equal("Landscape", broken.PageOrientation);
        Assert.True(broken.StoresAsColumns);
    }

    static async Task<ExcelPreviewViewModel> PreviewOfRouteOneAsync()
    {
        // Route 1 has Magazin Central (store 1) and Alimentara Nord (store 2).
        var central = await OrderRepository.GetOrCreateDraftOrderIdAsync(1, 1, "DAY");
        var nord = await OrderRepository.GetOrCreateDraftOrderIdAsync(2, 1, "DAY");
        await OrderRepository.BulkSaveItemsAsync(central, new() { new OrderLineVM { ProductId = 1, Qty = 50 }, new OrderLineVM { ProductId = 2, Qty = 30 } });
        // Product 3 is ordered with a quantity of 0. No store has any of it, so the tables below
        // leave it out.
        await OrderRepository.BulkSaveItemsAsync(nord, new() { new OrderLineVM { ProductId = 1, Qty = 20 }, new OrderLineVM { ProductId = 3, Qty = 0 } });
        var routes = await RouteRepository.GetAllAsync();
        // routes[0] is route 1, "Ruta Nord", which the subtitle and SelectedRoutes assertions
        // confirm.
        return new ExcelPreviewViewModel(Service, routes, routes[0], await ProductRepository.GetAllAsync(), "DAY");
    }

    /// <summary>
    /// Returns the column names as the first row, then every data row as strings. A blank cell
    /// comes back as "".
    /// </summary>
    static List<string[]> Table(ExcelPreviewViewModel preview)
    {
        var table = preview.PreviewData!.Table!;
        return new[] { table.Columns.Cast<System.Data.DataColumn>().Select(c => c.ColumnName).ToArray() }
            .Concat(table.Rows.Cast<System.Data.DataRow>().Select(r => r.ItemArray.Select(v => v!.ToString()!).ToArray()))
            .ToList();
    }

    [Fact]
    public async Task Preview_builds_the_route_table_with_stores_as_columns_or_rows_hiding_zero_products()
    {
        await using var platform = await Platform.StartAsync();
        ResetSettings();
        var preview = await PreviewOfRouteOneAsync();

        await preview.RefreshPreviewAsync();
        var columns = Table(preview);
        preview.StoresAsColumns = false;
        // RefreshFromCache is synchronous. It rebuilds the same quantities with stores as rows, so
        // the second table is the first one transposed.
        preview.RefreshFromCache();
        var rows = Table(preview);

        // Paine alba gives 50 + 20 = 70. Covrigi has 30 at Central and nothing at Nord, so that
        // cell is blank. Product 3 (all zeros) is hidden. The totals row gives 80, 20 and 100.
        Assert.Equal(new[]
        {
            new[] { "Produs", "Magazin Central", "Alimentara Nord", "TOTAL" },
            new[] { "Paine alba", "50", "20", "70" },
            new[] { "Covrigi", "30", "", "30" },
            new[] { "TOTAL", "80", "20", "100" }
        }, columns);
        Assert.Equal(new[]
        {
            new[] { "Magazin", "Paine alba", "Covrigi", "TOTAL" },
            new[] { "Magazin Central", "50", "30", "80" },
            new[] { "Alimentara Nord", "20", "", "20" },
            new[] { "TOTAL", "70", "30", "100" }
        }, rows);
        Assert.StartsWith("Traseu: Ruta Nord", preview.Subtitle);
    }

    [Fact]
    public async Task Finalize_saves_the_options_shown_and_a_landscape_setting_from_the_dialog_opens_as_landscape()
    {
        await using var platform = await Platform.StartAsync();
        ResetSettings();
        // Settings saved before the view model is built are the ones it opens with, so IsLandscape
        // starts true here.
        Service.Save(new ExcelExportSettings { PageOrientation = "Landscape", FontSize = 10 });
        var preview = await PreviewOfRouteOneAsync();
        var openedLandscape = preview.IsLandscape;

        preview.IsLandscape = false;
        preview.ShowPrice = true;
        // FinalizeExport writes back the options shown in the dialog. Orientation is saved as
        // lowercase "portrait", ShowPrice as true, and FontSize keeps the 10 saved earlier.
        var finalized = preview.FinalizeExport();
        Service.Reload();
        var saved = Service.Load();
        ResetSettings();

        Assert.True(openedLandscape);
        Assert.True(finalized);
        Assert.Equal(new[] { "Ruta Nord" }, preview.SelectedRoutes.Select(r => r.Name));
        Assert.Equal(("portrait", true, 10.0), (saved.PageOrientation, saved.ShowPrice, saved.FontSize));
    }

    [Fact]
    public async Task Saving_the_preview_exports_one_file_per_route_under_the_dialog_settings()
    {
        await using var platform = await Platform.StartAsync();
        ResetSettings();
        Service.Save(new ExcelExportSettings { FontFamily = "Arial", BorderStyle = "Dashed" });
        var preview = await PreviewOfRouteOneAsync();
        // Route 2 has Piata Sudului (store 3) and Minimarket Sud (store 4).
        await OrderRepository.BulkSaveItemsAsync(await OrderRepository.GetOrCreateDraftOrderIdAsync(3, 2, "DAY"), new() { new OrderLineVM { ProductId = 4, Qty = 12 } });
        await OrderRepository.BulkSaveItemsAsync(await OrderRepository.GetOrCreateDraftOrderIdAsync(4, 2, "DAY"), new() { new OrderLineVM { ProductId = 4, Qty = 8 } });
        // Selecting the second route and refreshing adds it to the preview before FinalizeExport
        // fills SelectedRoutes.
        preview.RouteItems[1].IsSelected = true;
        await preview.RefreshPreviewAsync();
        preview.ShowPrice = false;

        Assert.True(preview.FinalizeExport());
        // A name Excel refuses for a sheet: too long, with ':' and '/'.
        preview.SelectedRoutes[1].Name = "Ruta Sud: centru/periferie si comune";
        var folder = Directory.CreateTempSubdirectory().FullName;
        var paths = await preview.ExportSelectedRoutesAsync(folder);
        ResetSettings();

        var today = $"{DateTime.Now:yyyy-MM-dd}";
        Assert.Equal(new[] { $"Ruta Nord_{today}.xlsx", $"Ruta Sud_ centru_periferie si c_{today}.xlsx" }, paths.Select(Path.GetFileName));
        var sheets = paths.Select(p => new ClosedXML.Excel.XLWorkbook(p).Worksheets.Single()).ToList();
        // The route table starts at row 4 of each sheet, and the rows above it are not compared.
        // Four columns are read because each route here has two stores.
        string[][] Cells(ClosedXML.Excel.IXLWorksheet sheet) => Enumerable.Range(4, sheet.LastRowUsed()!.RowNumber() - 3)
            .Select(r => Enumerable.Range(1, 4).Select(c => sheet.Cell(r, c).GetString()).ToArray()).ToArray();
        Assert.Equal(new[] { "Ruta Nord", "Ruta Sud_ centru_periferie si c" }, sheets.Select(s => s.Name));
        Assert.Equal(new[]
        {
            new[] { "Produs", "Magazin Central", "Alimentara Nord", "TOTAL" },
            new[] { "Paine alba", "50", "20", "70" },
            new[] { "Covrigi", "30", "", "30" },
            new[] { "TOTAL", "80", "20", "100" }
        }, Cells(sheets[0]));
        Assert.Equal(new[]
        {
            new[] { "Produs", "Piata Sudului", "Minimarket Sud", "TOTAL" },
            new[] { "Cozonac", "12", "8", "20" },
            new[] { "TOTAL", "12", "8", "20" }
        }, Cells(sheets[1]));
        // Cell (5, 2) holds Cozonac's 12 at Piata Sudului. Its font and left border show that the
        // saved FontFamily and BorderStyle reach the exported data cells.
        Assert.Equal(("Arial", ClosedXML.Excel.XLBorderStyleValues.Dashed),
            (sheets[1].Cell(5, 2).Style.Font.FontName, sheets[1].Cell(5, 2).Style.Border.LeftBorder));
    }
}
