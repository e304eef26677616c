/*
 * Runs the import wizard end to end against a freshly started platform for each test. A wizard is
 * built for one entity type and fed a CSV or workbook through LoadFile. ValidateCommand and then
 * ImportCommand run in that order, and the tests check column mappings, row statuses, counters and
 * what the repositories hold afterwards. Together the tests cover automatic mapping, skipping or
 * overwriting duplicates with undo, templates, order lookups, offset sheets, refused files and
 * cancellation.
 */
using Aplicactie_brutarie.Data;
using Aplicactie_brutarie.ViewModels;
using ClosedXML.Excel;
using Xunit;

namespace Aplicactie.Tests;

public class ImportWizardTests
{
    /// <summary>
    /// The entity type is set at construction because LoadFile refuses a file when no type is
    /// chosen. The types used here are "Produse", "Magazine" and "Comenzi".
    /// </summary>
    static ExcelImportViewModel Wizard(string entityType) => new(ExcelImportService.Instance) { SelectedEntityType = entityType };

    /// <summary>
    /// Each call writes into its own new temp subdirectory, so files from separate calls never
    /// overwrite each other; the first line given is the header row.
    /// </summary>
    static string Csv(params string[] lines)
    {
        var path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "import.csv");
        File.WriteAllLines(path, lines);
        return path;
    }

    /// <summary>
    /// Single throws when the name is missing or appears twice, so every lookup also asserts there
    /// is exactly one product with that name.
    /// </summary>
    static async Task<Product> Product(string name) => (await ProductRepository.GetAllAsync()).Single(p => p.Name == name);

    [Fact]
    public async Task Products_csv_imports_the_new_rows_and_skips_the_one_already_there()
    {
        await using var platform = await Platform.StartAsync();
        var wizard = Wizard("Produse");

        // "Paine alba" already exists in the seed with price 5.5, so of these three rows two are
        // new and one is a duplicate.
        wizard.LoadFile(Csv("Nume,Pret,Categorie", "Paine alba,6.00,Panificatie", "Bagheta,4.20,Panificatie", "Briosa,3.10,Patiserie"));
        // Mappings are read straight after LoadFile, before any user change, so they show how the
        // wizard matched Nume, Pret and Categorie to its own field keys.
        var mapped = wizard.ColumnMappings.Select(m => m.MappedField).ToList();
        await wizard.ValidateCommand.ExecuteAsync(null);
        // The validation counts are captured before the import runs, so the assertion checks what
        // validation decided rather than any later state.
        var (valid, duplicates) = (wizard.ValidCount, wizard.DuplicateCount);
        await wizard.ImportCommand.ExecuteAsync(null);

        Assert.Equal(new[] { "name", "price", "category" }, mapped);
        Assert.Equal((2, 1), (valid, duplicates));
        // Step 4 is the step the wizard ends on after an import; the cancel test expects the same
        // step.
        Assert.Equal(4, wizard.CurrentStep);
        Assert.Equal((2, 1, 0), (wizard.ImportedCount, wizard.SkippedCount, wizard.ImportErrorCount));
        Assert.Equal(4.20m, (await Product("Bagheta")).Price);
        // The seed price 5.5 survives instead of the CSV's 6.00, because a duplicate left at its
        // default resolution is skipped.
        Assert.Equal(5.5m, (await Product("Paine alba")).Price);
    }

    [Fact]
    public async Task Overwrite_updates_the_duplicate_and_undo_restores_it_and_removes_the_new_rows()
    {
        await using var platform = await Platform.StartAsync();
        var wizard = Wizard("Produse");
        wizard.LoadFile(Csv("Nume,Pret,Categorie", "Paine alba,7,Panificatie", "Bagheta,4.20,Panificatie"));
        await wizard.ValidateCommand.ExecuteAsync(null);
        // Only "Paine alba" is a duplicate here. Switching it to Overwrite makes the import write
        // the CSV price 7 over the seed's 5.5.
        wizard.Rows.Single(r => r.Status == RowStatus.Duplicate).DuplicateResolution = DuplicateResolution.Overwrite;

        await wizard.ImportCommand.ExecuteAsync(null);
        var overwritten = (await Product("Paine alba")).Price;
        // Undo has to reverse both kinds of change at once: restore the overwritten price to 5.5
        // and delete the newly inserted "Bagheta".
        await wizard.UndoCommand.ExecuteAsync(null);

        Assert.Equal(7m, overwritten);
        Assert.Equal(5.5m, (await Product("Paine alba")).Price);
        Assert.DoesNotContain(await ProductRepository.GetAllAsync(), p => p.Name == "Bagheta");
    }

    [Fact]
    public async Task Stores_template_reads_back_and_imports_creating_the_unknown_route()
    {
        await using var platform = await Platform.StartAsync();
        var wizard = Wizard("Magazine");
        var path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "Template_Magazine.xlsx");

        // The template is written and then loaded back, so the headers the wizard generates are
        // the same ones it has to read.
        wizard.GenerateTemplate(path);
        wizard.LoadFile(path);
        // "Ruta" is also a synonym of the name, which comes first, so the user maps it by hand.
        wizard.ColumnMappings.Single(m => m.ExcelHeader == "Ruta").MappedField = "route";
        await wizard.ValidateCommand.ExecuteAsync(null);
        await wizard.ImportCommand.ExecuteAsync(null);

        // "Ruta Vest" is looked up only after the import, and Single shows exactly one such route
        // exists, created by the import and linked to the store.
        var route = (await RouteRepository.GetAllAsync()).Single(r => r.Name == "Ruta Vest");
        var store = (await StoreRepository.GetAllAsync()).Single(s => s.Name == "Supermarket Vest");
        // Two of the template's rows match data already present and count as duplicates; the
        // remaining row still creates the store.
        Assert.Equal(2, wizard.DuplicateCount);
        Assert.Equal(route.Id, store.RouteId);
        Assert.Equal("Str. Independentei 5", store.Address);
    }

    [Fact]
    public async Task Orders_with_an_unknown_store_or_product_are_errors_and_the_rest_become_draft_lines()
    {
        await using var platform = await Platform.StartAsync();
        var wizard = Wizard("Comenzi");
        // The first two rows are valid. The third names a store that does not exist, and the
        // fourth names a product that does not exist.
        wizard.LoadFile(Csv("Data,Magazin,Produs,Cantitate,Schimb",
            "2026-12-14,Magazin Central,Paine alba,50,zi",
            "2026-12-14,Magazin Central,Covrigi,30,zi",
            "2026-12-14,Magazin Fantoma,Paine alba,5,zi",
            "2026-12-14,Piata Sudului,Produs Fantoma,5,noapte"));

        await wizard.ValidateCommand.ExecuteAsync(null);
        // Each error row is expected to carry exactly one message; Single would throw if a row had
        // none or several.
        var errors = wizard.Rows.Where(r => r.Status == RowStatus.Error).Select(r => r.Errors.Single()).ToList();
        await wizard.ImportCommand.ExecuteAsync(null);
        // The two valid rows are expected to land as lines of the draft order found with these
        // arguments and shift "DAY".
        var orderId = await OrderRepository.GetOrCreateDraftOrderIdAsync(1, 1, "DAY");
        var items = await OrderRepository.GetItemsAsync(orderId);

        Assert.Equal(new[] { "Magazinul 'Magazin Fantoma' nu exista", "Produsul 'Produs Fantoma' nu exista" }, errors);
        Assert.Equal((2, 2), (wizard.ImportedCount, wizard.ImportErrorCount));
        // Lines are sorted by product id before comparing, so the order in which the import
        // inserted them does not matter.
        Assert.Equal(new[] { (1, 50m), (2, 30m) }, items.Select(i => (i.ProductId, i.Qty)).OrderBy(i => i.ProductId));
    }

    [Fact]
    public async Task A_sheet_whose_table_starts_below_and_right_of_A1_is_read_from_its_first_used_cell()
    {
        await using var platform = await Platform.StartAsync();
        var wizard = Wizard("Produse");
        var path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "produse.xlsx");
        using (var workbook = new XLWorkbook())
        {
            var sheet = workbook.AddWorksheet("Produse");
            // The table starts at B3, not A1: headers are on row 3 and data on rows 4–5 in columns
            // B–C.
            sheet.Cell("B3").Value = "Nume";
            sheet.Cell("C3").Value = "Pret";
            sheet.Cell("B4").Value = "Bagheta";
            sheet.Cell("C4").Value = 4.2;
            sheet.Cell("B5").Value = "Briosa";
            sheet.Cell("C5").Value = 3.1;
            workbook.SaveAs(path);
        }

        wizard.LoadFile(path);
        await wizard.ValidateCommand.ExecuteAsync(null);

        Assert.Equal(new[] { "name", "price" }, wizard.ColumnMappings.Select(m => m.MappedField));
        // Row fields are keyed by the mapped field name ("name"), not by the sheet header "Nume".
        Assert.Equal(new[] { "Bagheta", "Briosa" }, wizard.Rows.Select(r => r.Fields["name"]));
        Assert.Equal(2, wizard.ValidCount);
    }

    [Fact]
    public void File_without_a_type_or_without_rows_is_refused_on_step_one()
    {
        // No SelectedEntityType is set on this wizard, so the first LoadFile throws.
        var wizard = new ExcelImportViewModel(ExcelImportService.Instance);
        var file = Csv("Nume,Pret", "Paine,5");

        Assert.Throws<InvalidOperationException>(() => wizard.LoadFile(file));
        wizard.SelectedEntityType = "Produse";
        // A CSV with only a header row has no data rows and is refused as well; after both
        // refusals the wizard is still on step 1.
        Assert.Throws<InvalidOperationException>(() => wizard.LoadFile(Csv("Nume,Pret")));
        Assert.Equal(1, wizard.CurrentStep);
    }

    [Fact]
    public async Task Cancel_stops_an_import_in_progress()
    {
        await using var platform = await Platform.StartAsync();
        var wizard = Wizard("Produse");
        // 120 generated rows ("Produs 1,1" through "Produs 120,120") keep the import busy long
        // enough for the cancel to arrive mid-run.
        wizard.LoadFile(Csv(new[] { "Nume,Pret" }.Concat(Enumerable.Range(1, 120).Select(i => $"Produs {i},{i}")).ToArray()));
        await wizard.ValidateCommand.ExecuteAsync(null);

        // The task is deliberately not awaited here, so CancelImportCommand runs while the import
        // is still in progress.
        var import = wizard.ImportCommand.ExecuteAsync(null);
        wizard.CancelImportCommand.Execute(null);
        await import;

        Assert.False(wizard.IsImporting);
        Assert.Equal(4, wizard.CurrentStep);
        // 4 + 120 is the count if every generated row had been added to the 4 existing products.
        // Staying below it shows the cancel stopped the import before all rows were written.
        Assert.True((await ProductRepository.GetAllAsync()).Count < 4 + 120);
        Assert.StartsWith("Importul a fost oprit", wizard.StatusMessage);
    }
}
