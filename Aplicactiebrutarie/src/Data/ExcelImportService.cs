/*
 * Imports spreadsheet or CSV rows as products, stores, routes, ingredients or orders, and can undo
 * an import. The flow is: read headers and rows with ReadExcelFile or ReadCsvFile, propose column
 * mappings with AutoDetectMappings, turn rows into ImportRowItem objects with ValidateRows, mark
 * matches against stored records with DetectDuplicatesAsync, then write them with
 * ImportBatchAsync. ImportBatchAsync decides per row whether to fail, skip, overwrite or create.
 * It records every created id and every pre-overwrite snapshot in the ImportRollbackLog passed in,
 * and RollbackAsync later replays that log. Orders take a separate path that groups rows by date,
 * store and shift and saves them as lines of draft orders. The file readers log failures and
 * return empty lists instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ClosedXML.Excel;
using Serilog;

namespace Aplicactie_brutarie.Data;

/// <summary>
/// Shared through Instance. The internal virtual lookup methods can be overridden by a subclass in
/// the same assembly to replace the repository reads used for duplicate detection and route
/// matching.
/// </summary>
public class ExcelImportService : Interfaces.IExcelImportService
{
    private static readonly ExcelImportService _instance = new();
    public static ExcelImportService Instance => _instance;

    /// <summary>
    /// Rows per progress step in ImportBatchAsync. Progress is reported once per group of 50 rows,
    /// while cancellation is still checked before every single row.
    /// </summary>
    private const int BatchSize = 50;

    /// <summary>
    /// Opens the workbook only to list its sheet names in workbook order. A missing or unreadable
    /// file is logged and yields an empty list instead of an exception.
    /// </summary>
    public List<string> GetSheetNames(string filePath)
    {
        try
        {
            using var workbook = new XLWorkbook(filePath);
            return workbook.Worksheets.Select(ws => ws.Name).ToList();
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Failed to read sheet names from {FilePath}", filePath);
            return new List<string>();
        }
    }

    /// <summary>
    /// Returns the first used row as headers and each later row as a dictionary keyed by header
    /// text. Any read failure gives two empty lists.
    /// </summary>
    public (List<string> Headers, List<Dictionary<string, string>> Rows) ReadExcelFile(
        string filePath, string sheetName)
    {
        try
        {
            using var workbook = new XLWorkbook(filePath);
            // Worksheet throws for an unknown sheet name, which lands in the catch below and gives
            // two empty lists.
            var worksheet = workbook.Worksheet(sheetName);
            var range = worksheet.RangeUsed();
            // A sheet with no used cells has no used range, so the result is empty headers and
            // empty rows.
            if (range == null)
                return (new List<string>(), new List<Dictionary<string, string>>());

            // Both counts come from the used range, so a sheet whose used range is a single row
            // yields headers and no data rows.
            var columnCount = range.ColumnCount();
            var rowCount = range.RowCount();

            // Read headers from the first used row; cells are counted from the used range's corner.
            var headers = new List<string>();
            for (int c = 1; c <= columnCount; c++)
            {
                headers.Add(range.Cell(1, c).GetString().Trim());
            }

            // Read data rows
            var rows = new List<Dictionary<string, string>>();
            // r starts at 2 because row 1 of the used range holds the headers.
            for (int r = 2; r <= rowCount; r++)
            {
                var row = new Dictionary<string, string>();
                for (int c = 1; c <= columnCount; c++)
                {
                    var cell = range.Cell(r, c);
                    string value;
                    // Empty cells still get an entry, holding an empty string, so every row
                    // dictionary has a key for every header.
                    if (cell.IsEmpty())
                    {
                        value = "";
                    }
                    else
                    {
                        // Cell values are turned into text. Dates become yyyy-MM-dd with the time
                        // dropped. Numbers use the "G" format under the current culture, so 5.5
                        // comes out as 5,5 where the comma is the decimal separator. Booleans
                        // become True or False, and anything else becomes its string value.
                        value = cell.DataType switch
                        {
                            XLDataType.DateTime => cell.GetDateTime().ToString("yyyy-MM-dd"),
                            XLDataType.Number => cell.GetDouble().ToString("G"),
                            XLDataType.Boolean => cell.GetBoolean().ToString(),
                            _ => cell.GetString()
                        };
                    }
                    // Rows are keyed by header text, so if two columns share the same header the
                    // later column's value replaces the earlier one in that row.
                    row[headers[c - 1]] = value;
                }
                rows.Add(row);
            }

            return (headers, rows);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Failed to read Excel file {FilePath}, sheet {SheetName}", filePath, sheetName);
            return (new List<string>(), new List<Dictionary<string, string>>());
        }
    }

    /// <summary>
    /// Parsing is delegated to ExcelImportValidator.ParseCsv. Any exception becomes the same pair
    /// of empty lists that ReadExcelFile returns on failure.
    /// </summary>
    public (List<string> Headers, List<Dictionary<string, string>> Rows) ReadCsvFile(string filePath)
    {
        try
        {
            return ExcelImportValidator.ParseCsv(filePath);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Failed to read CSV file {FilePath}", filePath);
            return (new List<string>(), new List<Dictionary<string, string>>());
        }
    }

    /// <summary>
    /// Writes a new workbook with one sheet named after the entity type: a bold, light-grey header
    /// row of display names, then the example rows. An unknown type only logs a warning and writes
    /// no file. Errors while saving are not caught here and reach the caller.
    /// </summary>
    public void GenerateTemplate(string entityType, string savePath)
    {
        if (!ImportEntityFields.Fields.TryGetValue(entityType, out var fieldDefs))
        {
            Log.Warning("Unknown entity type for template generation: {EntityType}", entityType);
            return;
        }

        using var workbook = new XLWorkbook();
        var worksheet = workbook.Worksheets.Add(entityType);

        // Write headers with bold formatting
        for (int i = 0; i < fieldDefs.Length; i++)
        {
            // Column i + 1 holds field i, so columns follow the order of the field definitions.
            var cell = worksheet.Cell(1, i + 1);
            cell.Value = fieldDefs[i].DisplayName;
            cell.Style.Font.Bold = true;
            cell.Style.Fill.BackgroundColor = XLColor.LightGray;
        }

        // Write 3 example rows
        var exampleRows = GetExampleRows(entityType, fieldDefs);
        for (int r = 0; r < exampleRows.Count; r++)
        {
            for (int c = 0; c < fieldDefs.Length; c++)
            {
                // Example arrays shorter than the field list leave their trailing cells blank, and
                // values past the field count are never written.
                if (c < exampleRows[r].Length)
                {
                    worksheet.Cell(r + 2, c + 1).Value = exampleRows[r][c];
                }
            }
        }

        // Auto-fit columns
        worksheet.Columns().AdjustToContents();

        // The saved file can be filled in and read back through ReadExcelFile, whose header row is
        // this display-name row.
        workbook.SaveAs(savePath);
        Log.Information("Generated import template for {EntityType} at {Path}", entityType, savePath);
    }

    /// <summary>
    /// Returns 3 example rows matching the field definitions for the given entity type.
    /// </summary>
    private static List<string[]> GetExampleRows(string entityType, ImportFieldDef[] fieldDefs)
    {
        // Values are written by position, so each array must list its values in the same order as
        // that entity type's field definitions. Any other type gets no example rows, only headers.
        return entityType switch
        {
            "Produse" => new List<string[]>
            {
                new[] { "Paine alba", "5.50", "Panificatie", "🍞", "5901234123457", "9" },
                new[] { "Covrigi", "3.00", "Panificatie", "🥯", "", "9" },
                new[] { "Biscuiti cu ciocolata", "8.75", "Patiserie", "🍪", "5901234123464", "19" }
            },
            "Magazine" => new List<string[]>
            {
                new[] { "Magazin Central", "Str. Unirii 10", "0721123456", "central@example.com", "Ruta Nord", "RO12345678" },
                new[] { "Piata Sudului", "Bd. Libertății 25", "0722654321", "sud@example.com", "Ruta Sud", "RO87654321" },
                new[] { "Supermarket Vest", "Str. Independentei 5", "", "vest@example.com", "Ruta Vest", "" }
            },
            "Rute" => new List<string[]>
            {
                new[] { "Ruta Nord", "Ion Popescu", "Zone industriale nord", "Dacia Logan" },
                new[] { "Ruta Sud", "Maria Ionescu", "Cartiere rezidentiale", "Ford Transit" },
                new[] { "Ruta Vest", "Andrei Vasilescu", "Centre comerciale", "Renault Kangoo" }
            },
            "Ingrediente" => new List<string[]>
            {
                new[] { "Faina alba", "kg", "Materii prime", "100", "20" },
                new[] { "Drojdie proaspata", "kg", "Materii prime", "10", "5" },
                new[] { "Zahar", "kg", "Materii prime", "50", "10" }
            },
            "Comenzi" => new List<string[]>
            {
                new[] { "2025-01-15", "Magazin Central", "Paine alba", "50", "zi" },
                new[] { "2025-01-15", "Magazin Central", "Covrigi", "30", "zi" },
                new[] { "2025-01-15", "Piata Sudului", "Paine alba", "25", "noapte" }
            },
            _ => new List<string[]>()
        };
    }

    /// <summary>
    /// Builds one mapping per spreadsheet header, in header order. An unknown entity type returns
    /// an empty list.
    /// </summary>
    public List<ColumnMappingItem> AutoDetectMappings(
        List<string> headers, string entityType)
    {
        if (!ImportEntityFields.Fields.TryGetValue(entityType, out var fieldDefs))
            return new List<ColumnMappingItem>();

        var fieldKeys = fieldDefs.Select(f => f.Key).ToList();
        var availableWithIgnore = new List<string>(fieldKeys);
        // "Ignora" is put at the front so it heads every choice list. Each mapping below gets its
        // own copy of the list, so changing one item's choices does not change another's.
        availableWithIgnore.Insert(0, "Ignora");

        var mappings = new List<ColumnMappingItem>();
        foreach (var header in headers)
        {
            // A null result means no field was recognised for the header. IsAutoDetected records
            // whether a suggestion was made.
            var detected = ExcelImportValidator.AutoDetectField(header, entityType);
            mappings.Add(new ColumnMappingItem
            {
                ExcelHeader = header,
                MappedField = detected,
                IsAutoDetected = detected != null,
                AvailableFields = new List<string>(availableWithIgnore)
            });
        }

        return mappings;
    }

    /// <summary>
    /// Validation of each row is done by ExcelImportValidator.ValidateRow using the current
    /// mappings. The output keeps the input order.
    /// </summary>
    public List<ImportRowItem> ValidateRows(
        List<Dictionary<string, string>> rows,
        List<ColumnMappingItem> mappings,
        string entityType)
    {
        var items = new List<ImportRowItem>();
        for (int i = 0; i < rows.Count; i++)
        {
            var item = ExcelImportValidator.ValidateRow(rows[i], mappings, entityType);
            // RowNumber counts data rows from 1 with the header row left out, so the first row
            // after the header is 1.
            item.RowNumber = i + 1;
            items.Add(item);
        }
        return items;
    }

    /// <summary>
    /// Loads the names and ids of stored records of the same type and hands them with the rows to
    /// ExcelImportValidator.DetectDuplicates, which updates the rows in place.
    /// </summary>
    public async Task DetectDuplicatesAsync(
        List<ImportRowItem> rows, string entityType, CancellationToken ct)
    {
        try
        {
            // Orders and unknown types are compared against an empty list.
            var existingEntities = entityType switch
            {
                "Produse" => await GetExistingProductsAsync(ct),
                "Magazine" => await GetExistingStoresAsync(ct),
                "Rute" => await GetExistingRoutesAsync(ct),
                "Ingrediente" => await GetExistingIngredientsAsync(ct),
                _ => new List<(string Name, int Id)>()
            };

            ExcelImportValidator.DetectDuplicates(rows, existingEntities);
        }
        catch (Exception ex)
        {
            // The exception is logged and not rethrown, so the caller goes on to import with
            // whatever state the rows have.
            Log.Error(ex, "Failed to detect duplicates for {EntityType}", entityType);
        }
    }

    /// <summary>
    /// A null result or any exception gives an empty list, so the caller sees "no existing
    /// products" instead of an error.
    /// </summary>
    internal virtual async Task<List<(string Name, int Id)>> GetExistingProductsAsync(CancellationToken ct)
    {
        try
        {
            var products = await ProductRepository.GetAllAsync();
            return products?.Select(p => (p.Name, p.Id)).ToList() ?? new List<(string, int)>();
        }
        catch { return new List<(string, int)>(); }
    }

    /// <summary>
    /// Same shape as the product lookup: a null result or any failure gives an empty list.
    /// </summary>
    internal virtual async Task<List<(string Name, int Id)>> GetExistingStoresAsync(CancellationToken ct)
    {
        try
        {
            var stores = await StoreRepository.GetAllAsync();
            return stores?.Select(s => (s.Name, s.Id)).ToList() ?? new List<(string, int)>();
        }
        catch { return new List<(string, int)>(); }
    }

    /// <summary>
    /// Also used by ImportStoreAsync to resolve route names, so a failed read there means no route
    /// is found and a new route gets created.
    /// </summary>
    internal virtual async Task<List<(string Name, int Id)>> GetExistingRoutesAsync(CancellationToken ct)
    {
        try
        {
            var routes = await RouteRepository.GetAllAsync();
            return routes?.Select(r => (r.Name, r.Id)).ToList() ?? new List<(string, int)>();
        }
        catch { return new List<(string, int)>(); }
    }

    /// <summary>
    /// Same shape as the other lookups: a null result or any failure gives an empty list.
    /// </summary>
    internal virtual async Task<List<(string Name, int Id)>> GetExistingIngredientsAsync(CancellationToken ct)
    {
        try
        {
            var ingredients = await IngredientRepository.GetAllAsync();
            return ingredients?.Select(i => (i.Name, i.Id)).ToList() ?? new List<(string, int)>();
        }
        catch { return new List<(string, int)>(); }
    }

    /// <summary>
    /// Returns counts of imported, skipped and failed rows. Orders are diverted to
    /// ImportOrdersAsync before any batching. Every change that succeeds is written into the
    /// rollback log as it happens, so a partly finished or cancelled import can still be undone.
    /// </summary>
    public async Task<(int Imported, int Skipped, int Errors)> ImportBatchAsync(
        List<ImportRowItem> rows,
        string entityType,
        List<ColumnMappingItem> mappings,
        ImportRollbackLog rollback,
        IProgress<double> progress,
        CancellationToken ct)
    {
        if (entityType == "Comenzi")
        {
            return await ImportOrdersAsync(rows, rollback, progress, ct);
        }

        int imported = 0, skipped = 0, errors = 0;
        int total = rows.Count;
        int processed = 0;

        for (int i = 0; i < total; i += BatchSize)
        {
            // Cancellation throws OperationCanceledException out of the method. Rows already
            // written stay written and are already in the rollback log.
            ct.ThrowIfCancellationRequested();

            var batch = rows.Skip(i).Take(BatchSize);
            foreach (var row in batch)
            {
                ct.ThrowIfCancellationRequested();

                // The action comes only from the row's status and duplicate resolution. See
                // ClassifyRowAction.
                var action = ClassifyRowAction(row);

                try
                {
                    if (action == "error")
                    {
                        errors++;
                        continue;
                    }

                    if (action == "skip")
                    {
                        skipped++;
                        continue;
                    }

                    // The snapshot is read before the update and recorded only after the update
                    // succeeds. If the update throws, the catch below counts the row as an error
                    // and nothing is added to the rollback log for it.
                    if (action == "overwrite")
                    {
                        // A duplicate with no existing entity id cannot be overwritten. It counts
                        // as an error, and no message is added to the row.
                        if (row.ExistingEntityId.HasValue)
                        {
                            var snapshot = await GetEntitySnapshotAsync(entityType, row.ExistingEntityId.Value, ct);
                            await UpdateEntityAsync(entityType, row.ExistingEntityId.Value, row.Fields, ct);
                            rollback.AddOverwritten(entityType, row.ExistingEntityId.Value, snapshot);
                            imported++;
                        }
                        else
                        {
                            errors++;
                        }
                        continue;
                    }

                    if (action == "create")
                    {
                        // Only for stores, the rollback log is passed along so that a route
                        // created on the fly is recorded too. Because that route is recorded
                        // before the store, rollback deletes the store first.
                        var createdId = await CreateEntityAsync(entityType, row.Fields, rollback, ct);
                        // An id of 0 or less is treated as failure, including the 0 that
                        // CreateEntityAsync returns for types it does not handle.
                        if (createdId > 0)
                        {
                            rollback.AddCreated(entityType, createdId);
                            imported++;
                        }
                        else
                        {
                            errors++;
                            row.Errors.Add("Eroare la crearea entitatii prin API");
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Any exception from the snapshot, update or create marks only this row. The
                    // loop then continues with the next row.
                    errors++;
                    row.Errors.Add($"Eroare: {ex.Message}");
                    Log.Error(ex, "Failed to import row {RowNumber} for {EntityType}", row.RowNumber, entityType);
                }
            }

            // The count is capped at total for the last, shorter batch. For example, 120 rows
            // report 41.67, 83.33 and then 100.
            processed = Math.Min(i + BatchSize, total);
            progress.Report(CalculateBatchProgress(processed, total));
        }

        Log.Information("Import complete for {EntityType}: {Imported} imported, {Skipped} skipped, {Errors} errors",
            entityType, imported, skipped, errors);
        return (imported, skipped, errors);
    }

    /// <summary>
    /// Undoes an import by replaying the operations from GetRollbackOperations, restoring
    /// overwritten entities and then deleting created ones.
    /// </summary>
    public async Task RollbackAsync(ImportRollbackLog log, CancellationToken ct)
    {
        var operations = GetRollbackOperations(log);

        foreach (var op in operations)
        {
            ct.ThrowIfCancellationRequested();

            try
            {
                if (op.Action == "restore")
                {
                    // If the same entity was overwritten more than once, every restore for it uses
                    // the first recorded snapshot, which holds the values from before the first
                    // overwrite.
                    var snapshot = log.OverwrittenEntities.First(e => e.EntityType == op.EntityType && e.EntityId == op.EntityId).OriginalSnapshot;
                    await UpdateEntityAsync(op.EntityType, op.EntityId, snapshot, ct);
                    Log.Information("Rollback: restored {EntityType} id={Id}", op.EntityType, op.EntityId);
                }
                else // delete
                {
                    await DeleteEntityAsync(op.EntityType, op.EntityId, ct);
                    Log.Information("Rollback: deleted {EntityType} id={Id}", op.EntityType, op.EntityId);
                }
            }
            catch (Exception ex)
            {
                // A failed step is logged, and the remaining operations still run.
                Log.Error(ex, "Rollback failed for {Operation} {EntityType} id={Id}", op.Action, op.EntityType, op.EntityId);
            }
        }

        // The log is cleared even when some steps failed. A cancellation throws before this point,
        // so the log is kept in that case.
        log.Clear();
        Log.Information("Rollback complete: {Count} operations executed", operations.Count);
    }

    /// <summary>
    /// Error rows become "error". Duplicates follow their chosen resolution, and an unrecognised
    /// resolution falls back to "skip". Every other status is treated as a new row and becomes
    /// "create".
    /// </summary>
    internal static string ClassifyRowAction(ImportRowItem row)
    {
        if (row.Status == RowStatus.Error) return "error";
        if (row.Status == RowStatus.Duplicate)
        {
            return row.DuplicateResolution switch
            {
                DuplicateResolution.Skip => "skip",
                DuplicateResolution.Overwrite => "overwrite",
                DuplicateResolution.CreateNew => "create",
                _ => "skip"
            };
        }
        return "create"; // New row
    }

    /// <summary>
    /// The result has exactly one entry per field definition of the type, and a field missing from
    /// the row gets an empty string. Extra keys in fields are dropped. An unknown entity type gives
    /// an empty dictionary.
    /// </summary>
    internal static Dictionary<string, string> BuildEntityParams(
        string entityType, Dictionary<string, string> fields)
    {
        var result = new Dictionary<string, string>();
        if (!ImportEntityFields.Fields.TryGetValue(entityType, out var fieldDefs))
            return result;

        foreach (var fieldDef in fieldDefs)
        {
            result[fieldDef.Key] = fields.TryGetValue(fieldDef.Key, out var val) ? val : "";
        }

        return result;
    }

    /// <summary>
    /// Returns a percentage from 0 to 100. For example, 30 of 40 gives 75. A total of zero or less
    /// gives 0 instead of dividing by zero, and values above 100 are capped.
    /// </summary>
    internal static double CalculateBatchProgress(int processed, int total)
    {
        if (total <= 0) return 0;
        return Math.Min((double)processed / total * 100, 100);
    }

    /// <summary>
    /// All restores come first, in the order they were recorded, and are followed by all deletes,
    /// newest first. For example, if created were route 7 and then store 12, the deletes run as
    /// store 12 and then route 7.
    /// </summary>
    internal static List<(string Action, string EntityType, int EntityId)> GetRollbackOperations(
        ImportRollbackLog log)
    {
        var operations = new List<(string Action, string EntityType, int EntityId)>();

        // Restore overwritten entities
        foreach (var overwritten in log.OverwrittenEntities)
        {
            operations.Add(("restore", overwritten.EntityType, overwritten.EntityId));
        }

        // Delete created entities in reverse order (LIFO)
        foreach (var created in log.CreatedEntities.AsEnumerable().Reverse())
        {
            operations.Add(("delete", created.EntityType, created.EntityId));
        }

        return operations;
    }

    /// <summary>
    /// Creates a new entity via the corresponding Repository.
    /// For stores, handles auto-create of routes for unknown route names.
    /// </summary>
    private async Task<int> CreateEntityAsync(string entityType, Dictionary<string, string> fields, ImportRollbackLog rollback, CancellationToken ct)
    {
        // Only the four handled types create anything. Any other type returns 0, which
        // ImportBatchAsync counts as an error.
        return entityType switch
        {
            "Produse" => await ImportProductAsync(fields, ct),
            "Magazine" => await ImportStoreAsync(fields, rollback, ct),
            "Rute" => await ImportRouteAsync(fields, ct),
            "Ingrediente" => await ImportIngredientAsync(fields, ct),
            _ => 0
        };
    }

    private async Task<int> ImportProductAsync(Dictionary<string, string> fields, CancellationToken ct)
    {
        var name = fields.GetValueOrDefault("name", "");
        // decimal.TryParse here uses the current culture's number format. A missing or unparsable
        // price becomes 0, and a missing or unparsable VAT rate becomes 19.
        var price = decimal.TryParse(fields.GetValueOrDefault("price", "0"), out var p) ? p : 0m;
        var category = fields.GetValueOrDefault("category", "");
        var emoji = fields.GetValueOrDefault("emoji", "");
        var barcode = fields.GetValueOrDefault("barcode", "");
        var tvaRate = decimal.TryParse(fields.GetValueOrDefault("tva_rate", "19"), out var t) ? t : 19m;

        // Blank barcode and emoji values are stored as null, not as empty strings.
        return await ProductRepository.AddAsync(
            name, price, category,
            defaultStock: null, isActive: true,
            barcode: string.IsNullOrWhiteSpace(barcode) ? null : barcode,
            toPreparaQty: null,
            emoji: string.IsNullOrWhiteSpace(emoji) ? null : emoji,
            tvaRate: tvaRate,
            cloudId: null, localUpdatedAt: null, ct);
    }

    private async Task<int> ImportStoreAsync(Dictionary<string, string> fields, ImportRollbackLog rollback, CancellationToken ct)
    {
        var name = fields.GetValueOrDefault("name", "");
        var address = fields.GetValueOrDefault("address", "");
        var phone = fields.GetValueOrDefault("phone", "");
        var email = fields.GetValueOrDefault("email", "");
        var routeName = fields.GetValueOrDefault("route", "");
        var cui = fields.GetValueOrDefault("cui", "");

        // routeId stays 0 when the row names no route.
        int routeId = 0;
        if (!string.IsNullOrWhiteSpace(routeName))
        {
            // Try to find existing route by name
            var routes = await GetExistingRoutesAsync(ct);
            // FirstOrDefault on a list of tuples returns (null, 0) when nothing matches, so Id > 0
            // is the test for a match. The match is on the trimmed name, ignoring case.
            var existingRoute = routes.FirstOrDefault(r => r.Name.Equals(routeName.Trim(), StringComparison.OrdinalIgnoreCase));
            if (existingRoute.Id > 0)
            {
                routeId = existingRoute.Id;
            }
            else
            {
                // Auto-create route for unknown route name
                routeId = await RouteRepository.AddAsync(
                    routeName.Trim(), "", "", "", ct);
                if (routeId > 0)
                {
                    rollback.AddCreated("Rute", routeId);
                    Log.Warning("Auto-created route '{RouteName}' (id={RouteId}) for store import", routeName, routeId);
                }
            }
        }

        // The store is added as direct and with a blank CUI turned into null.
        return await StoreRepository.AddAsync(
            routeId, name, address, phone, email, isDirect: true,
            cui: string.IsNullOrWhiteSpace(cui) ? null : cui,
            cloudId: null, localUpdatedAt: 0, ct);
    }

    private async Task<int> ImportRouteAsync(Dictionary<string, string> fields, CancellationToken ct)
    {
        var name = fields.GetValueOrDefault("name", "");
        var driverName = fields.GetValueOrDefault("driver_name", "");
        var description = fields.GetValueOrDefault("description", "");
        var vehicleInfo = fields.GetValueOrDefault("vehicle_info", "");

        // The arguments go in the repository's order, with description before driver name, which
        // is not the order the fields are read in above.
        return await RouteRepository.AddAsync(name, description, driverName, vehicleInfo, ct);
    }

    private async Task<int> ImportIngredientAsync(Dictionary<string, string> fields, CancellationToken ct)
    {
        var name = fields.GetValueOrDefault("name", "");
        var unit = fields.GetValueOrDefault("unit", "");
        var category = fields.GetValueOrDefault("category", "");
        // double.TryParse uses the current culture's format, and a missing or unparsable quantity
        // or minimum becomes 0.
        var stockQty = double.TryParse(fields.GetValueOrDefault("stock_qty", "0"), out var s) ? s : 0.0;
        var minStock = double.TryParse(fields.GetValueOrDefault("min_stock", "0"), out var m) ? m : 0.0;

        return await IngredientRepository.AddAsync(name, unit, category, stockQty, minStock,
            orderIndex: 0, ct);
    }

    /// <summary>
    /// Updates an existing entity via the corresponding Repository.
    /// </summary>
    private async Task UpdateEntityAsync(string entityType, int id, Dictionary<string, string> fields, CancellationToken ct)
    {
        // Orders and unknown types fall through the switch, and no update is made.
        switch (entityType)
        {
            case "Produse":
                await UpdateProductAsync(id, fields, ct);
                break;
            case "Magazine":
                await UpdateStoreAsync(id, fields, ct);
                break;
            case "Rute":
                await UpdateRouteAsync(id, fields, ct);
                break;
            case "Ingrediente":
                await UpdateIngredientAsync(id, fields, ct);
                break;
        }
    }

    /// <summary>
    /// Reads the same keys and defaults as ImportProductAsync, so an overwrite applies the row the
    /// same way a create would. Blank category, barcode and emoji are sent as null.
    /// </summary>
    private async Task UpdateProductAsync(int id, Dictionary<string, string> fields, CancellationToken ct)
    {
        var name = fields.GetValueOrDefault("name", "");
        var price = decimal.TryParse(fields.GetValueOrDefault("price", "0"), out var p) ? p : 0m;
        var category = fields.GetValueOrDefault("category", "");
        var emoji = fields.GetValueOrDefault("emoji", "");
        var barcode = fields.GetValueOrDefault("barcode", "");
        var tvaRate = decimal.TryParse(fields.GetValueOrDefault("tva_rate", "19"), out var t) ? t : 19m;

        await ProductRepository.UpdateAsync(id, name, price, null,
            string.IsNullOrWhiteSpace(category) ? null : category, null,
            string.IsNullOrWhiteSpace(barcode) ? null : barcode, null,
            string.IsNullOrWhiteSpace(emoji) ? null : emoji, tvaRate,
            null, null, ct);
    }

    /// <summary>
    /// The route column is not read here, so overwriting a store does not take its route from the
    /// row.
    /// </summary>
    private async Task UpdateStoreAsync(int id, Dictionary<string, string> fields, CancellationToken ct)
    {
        var name = fields.GetValueOrDefault("name", "");
        var address = fields.GetValueOrDefault("address", "");
        var phone = fields.GetValueOrDefault("phone", "");
        var email = fields.GetValueOrDefault("email", "");
        var cui = fields.GetValueOrDefault("cui", "");

        await StoreRepository.UpdateAsync(id, name, null, address, phone, email,
            true, string.IsNullOrWhiteSpace(cui) ? null : cui, null, 0, ct);
    }

    private async Task UpdateRouteAsync(int id, Dictionary<string, string> fields, CancellationToken ct)
    {
        var name = fields.GetValueOrDefault("name", "");
        var driverName = fields.GetValueOrDefault("driver_name", "");
        var description = fields.GetValueOrDefault("description", "");
        var vehicleInfo = fields.GetValueOrDefault("vehicle_info", "");

        await RouteRepository.UpdateAsync(id, name, description, true, driverName, vehicleInfo, ct);
    }

    private async Task UpdateIngredientAsync(int id, Dictionary<string, string> fields, CancellationToken ct)
    {
        var name = fields.GetValueOrDefault("name", "");
        var unit = fields.GetValueOrDefault("unit", "");
        var category = fields.GetValueOrDefault("category", "");
        var stockQty = double.TryParse(fields.GetValueOrDefault("stock_qty", "0"), out var s) ? s : 0.0;
        var minStock = double.TryParse(fields.GetValueOrDefault("min_stock", "0"), out var m) ? m : 0.0;

        await IngredientRepository.UpdateAsync(id, name, unit, category, stockQty, minStock, 0, ct);
    }

    /// <summary>
    /// Deletes an entity via the corresponding Repository (used for rollback of created entities).
    /// </summary>
    private static async Task DeleteEntityAsync(string entityType, int id, CancellationToken ct)
    {
        // Removes the entity with the given id from the matching repository. For orders it only
        // logs a warning, and any other type does nothing.
        switch (entityType)
        {
            case "Produse":
                await ProductRepository.DeleteAsync(id, ct);
                break;
            case "Magazine":
                await StoreRepository.DeleteAsync(id, ct);
                break;
            case "Rute":
                await RouteRepository.DeleteAsync(id, ct);
                break;
            case "Ingrediente":
                await IngredientRepository.DeleteAsync(id, ct);
                break;
            case "Comenzi":
                Log.Warning("Order rollback delete not supported for id={Id}", id);
                break;
        }
    }

    /// <summary>
    /// Gets a snapshot of an entity's fields for rollback purposes (before overwrite).
    /// </summary>
    private async Task<Dictionary<string, string>> GetEntitySnapshotAsync(
        string entityType, int entityId, CancellationToken ct)
    {
        // If the snapshot cannot be read, the error is rethrown, so the row fails and is not
        // overwritten with nothing to restore it from.
        try
        {
            return entityType switch
            {
                "Produse" => await GetProductSnapshotAsync(entityId, ct),
                "Magazine" => await GetStoreSnapshotAsync(entityId, ct),
                "Rute" => await GetRouteSnapshotAsync(entityId, ct),
                "Ingrediente" => await GetIngredientSnapshotAsync(entityId, ct),
                _ => new Dictionary<string, string>()
            };
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Failed to get snapshot for {EntityType} id={Id}", entityType, entityId);
            throw;
        }
    }

    /// <summary>
    /// Loads all products and picks the one with the id. An id that is not found gives an empty
    /// snapshot. The keys are the ones UpdateProductAsync reads, so RollbackAsync can pass the
    /// snapshot straight back through UpdateEntityAsync.
    /// </summary>
    private async Task<Dictionary<string, string>> GetProductSnapshotAsync(int id, CancellationToken ct)
    {
        var all = await ProductRepository.GetAllAsync(ct);
        var product = all?.FirstOrDefault(p => p.Id == id);
        if (product == null) return new Dictionary<string, string>();

        return new Dictionary<string, string>
        {
            ["name"] = product.Name,
            ["price"] = product.Price.ToString("G"),
            ["category"] = product.Category,
            ["emoji"] = product.Emoji,
            ["barcode"] = product.Barcode ?? "",
            ["tva_rate"] = product.TvaRate.ToString("G")
        };
    }

    /// <summary>
    /// Snapshot keys match what UpdateStoreAsync reads. A null CUI is stored as an empty string,
    /// which the update turns back into null.
    /// </summary>
    private async Task<Dictionary<string, string>> GetStoreSnapshotAsync(int id, CancellationToken ct)
    {
        var all = await StoreRepository.GetAllAsync(ct);
        var store = all?.FirstOrDefault(s => s.Id == id);
        if (store == null) return new Dictionary<string, string>();

        return new Dictionary<string, string>
        {
            ["name"] = store.Name,
            ["address"] = store.Address,
            ["phone"] = store.Phone,
            ["email"] = store.Email,
            ["cui"] = store.Cui ?? ""
        };
    }

    /// <summary>
    /// Snapshot keys match what UpdateRouteAsync reads. An id that is not found gives an empty
    /// dictionary.
    /// </summary>
    private async Task<Dictionary<string, string>> GetRouteSnapshotAsync(int id, CancellationToken ct)
    {
        var all = await RouteRepository.GetAllAsync(ct);
        var route = all?.FirstOrDefault(r => r.Id == id);
        if (route == null) return new Dictionary<string, string>();

        return new Dictionary<string, string>
        {
            ["name"] = route.Name,
            ["driver_name"] = route.DriverName,
            ["description"] = route.Description,
            ["vehicle_info"] = route.VehicleInfo
        };
    }

    /// <summary>
    /// Snapshot keys match what UpdateIngredientAsync reads. The quantities use the "G" format so
    /// they parse back as doubles on restore.
    /// </summary>
    private async Task<Dictionary<string, string>> GetIngredientSnapshotAsync(int id, CancellationToken ct)
    {
        var all = await IngredientRepository.GetAllAsync(ct);
        var ingredient = all?.FirstOrDefault(i => i.Id == id);
        if (ingredient == null) return new Dictionary<string, string>();

        return new Dictionary<string, string>
        {
            ["name"] = ingredient.Name,
            ["unit"] = ingredient.Unit,
            ["category"] = ingredient.Category,
            ["stock_qty"] = ingredient.StockQty.ToString("G"),
            ["min_stock"] = ingredient.MinStock.ToString("G")
        };
    }

    // ─── Orders Import ──────────────────────────────────────────────────

    internal async Task<(int Imported, int Skipped, int Errors)> ImportOrdersAsync(
        List<ImportRowItem> rows, ImportRollbackLog rollback, IProgress<double> progress, CancellationToken ct)
    {
        // Filter out error rows
        var validRows = rows.Where(r => r.Status != RowStatus.Error).ToList();

        // Group rows by (date, store, shift)
        var groups = GroupOrderRows(validRows);

        // Only error and imported counts change here, and skipped is always returned as 0.
        int imported = 0;
        int skipped = 0;
        int errors = 0;
        int totalGroups = groups.Count;
        int groupIndex = 0;

        // Fetch existing stores and products for validation
        var existingStores = await StoreRepository.GetAllAsync(ct) ?? new List<Store>();
        // Stores and products are read once before the loop, so every group is matched against the
        // same lists.
        var existingProducts = await ProductRepository.GetAllAsync(ct) ?? new List<Product>();
        var existingRoutes = await RouteRepository.GetAllAsync(ct) ?? new List<Route>();

        // Save original shift to restore later
        var originalShift = OrderRepository.CurrentShift;

        // OrderRepository.CurrentShift is shared static state that each group sets. The finally
        // block puts the old value back even on cancellation or an exception.
        try
        {
            foreach (var (key, groupRows) in groups)
            {
                // Cancellation between groups throws, but the finally block still restores the
                // shift.
                ct.ThrowIfCancellationRequested();
                // These counters are saved so that the catch can undo what this group added.
                int importedBefore = imported, errorsBefore = errors;

                try
                {
                    // Find store by name (case-insensitive)
                    var store = existingStores.FirstOrDefault(s =>
                        s.Name.Equals(key.Store.Trim(), StringComparison.OrdinalIgnoreCase));

                    // An unknown store fails every row of the group, and each row gets a message
                    // naming the store.
                    if (store == null)
                    {
                        errors += groupRows.Count;
                        foreach (var r in groupRows)
                            r.Errors.Add($"Magazinul '{key.Store}' nu exista");
                        groupIndex++;
                        progress.Report(CalculateBatchProgress(groupIndex, totalGroups));
                        continue;
                    }

                    // Set shift temporarily for order creation
                    OrderRepository.CurrentShift = key.Shift.ToLower() == "noapte" ? "NIGHT" : "DAY";

                    // Get or create draft order
                    var orderId = await OrderRepository.GetOrCreateDraftOrderIdAsync(
                        store.Id, store.RouteId, OrderRepository.CurrentShift, ct);

                    // If no draft order could be obtained, every row in the group counts as an
                    // error, but no message is added to the rows.
                    if (orderId <= 0)
                    {
                        errors += groupRows.Count;
                        groupIndex++;
                        progress.Report(CalculateBatchProgress(groupIndex, totalGroups));
                        continue;
                    }

                    // Validate products and build order lines
                    var lines = new List<OrderLineVM>();
                    // Each row becomes one order line. Rows with unknown products are counted as
                    // errors one by one, and the rest of the group still imports.
                    foreach (var row in groupRows)
                    {
                        var productName = row.Fields.GetValueOrDefault("product", "");
                        var product = existingProducts.FirstOrDefault(p =>
                            p.Name.Equals(productName.Trim(), StringComparison.OrdinalIgnoreCase));

                        if (product == null)
                        {
                            row.Errors.Add($"Produsul '{productName}' nu exista");
                            errors++;
                            continue;
                        }

                        // A missing or unparsable quantity becomes 0. The price is taken from the
                        // stored product, not from the row.
                        var qty = int.TryParse(row.Fields.GetValueOrDefault("qty", "0"), out var q) ? q : 0;
                        lines.Add(new OrderLineVM
                        {
                            ProductId = product.Id,
                            Qty = qty,
                            Price = product.Price
                        });
                        imported++;
                    }

                    // Only call BulkSaveItemsAsync if there are valid lines
                    if (lines.Count > 0)
                    {
                        // The order id is recorded once per group, and only when at least one line
                        // was saved. DeleteEntityAsync only logs a warning for orders, so rollback
                        // does not remove them.
                        await OrderRepository.BulkSaveItemsAsync(orderId, lines, ct);
                        rollback.AddCreated("Comenzi", orderId);
                    }
                }
                catch (Exception ex)
                {
                    // The whole group counts as errors, once each, in place of what it had counted.
                    imported = importedBefore;
                    // For example, with errorsBefore at 4 and a group of 3 rows in which one
                    // unknown product was already counted, a failure in BulkSaveItemsAsync sets
                    // errors to 7 and removes the 2 imported rows from the count.
                    errors = errorsBefore + groupRows.Count;
                    Log.Error(ex, "Failed to import order group {Key}", key);
                }

                groupIndex++;
                progress.Report(CalculateBatchProgress(groupIndex, totalGroups));
            }
        }
        finally
        {
            // Always restore original shift
            OrderRepository.CurrentShift = originalShift;
        }

        // Rows that failed validation were filtered out before grouping, so they are added to the
        // error count only here.
        errors += rows.Count(r => r.Status == RowStatus.Error);
        return (imported, skipped, errors);
    }

    /// <summary>
    /// Groups rows by their date, store and shift values. Date and store are used exactly as
    /// written, so "Magazin Central" and "magazin central" form separate groups that later match
    /// the same store. Shift is lower-cased, so "Zi" and "zi" share a group.
    /// </summary>
    internal static Dictionary<(string Date, string Store, string Shift), List<ImportRowItem>> GroupOrderRows(
        List<ImportRowItem> rows)
    {
        return rows.GroupBy(r =>
        {
            var f = r.Fields;
            var date = f.GetValueOrDefault("date", "");
            var store = f.GetValueOrDefault("store", "");
            // A row without a shift defaults to "zi", which ImportOrdersAsync maps to DAY. Only
            // "noapte" maps to NIGHT.
            var shift = f.GetValueOrDefault("shift", "zi").ToLower();
            return (Date: date, Store: store, Shift: shift);
        }).ToDictionary(
            g => g.Key,
            g => g.ToList()
        );
    }

    /// <summary>
    /// Validates that store and product references in valid rows actually exist.
    /// Sets rows with unknown references to Error status.
    /// </summary>
    internal static void ValidateOrderReferences(
        List<ImportRowItem> rows,
        List<(string Name, int Id)> existingStores,
        List<(string Name, int Id)> existingProducts)
    {
        // Names are compared after trimming and lower-casing with the invariant culture on both
        // sides, so " Paine Alba" matches "paine alba".
        var storeNames = existingStores.Select(s => s.Name.Trim().ToLowerInvariant()).ToHashSet();
        var productNames = existingProducts.Select(p => p.Name.Trim().ToLowerInvariant()).ToHashSet();

        foreach (var row in rows)
        {
            // Rows already in error are left alone. Any other row can gain two errors, one for the
            // store and one for the product, and rows with empty store or product names are not
            // checked.
            if (row.Status == RowStatus.Error) continue;

            var storeName = row.Fields.GetValueOrDefault("store", "").Trim().ToLowerInvariant();
            if (!string.IsNullOrEmpty(storeName) && !storeNames.Contains(storeName))
            {
                row.Status = RowStatus.Error;
                row.Errors.Add($"Magazinul '{row.Fields.GetValueOrDefault("store", "")}' nu exista");
            }

            var productName = row.Fields.GetValueOrDefault("product", "").Trim().ToLowerInvariant();
            if (!string.IsNullOrEmpty(productName) && !productNames.Contains(productName))
            {
                row.Status = RowStatus.Error;
                row.Errors.Add($"Produsul '{row.Fields.GetValueOrDefault("product", "")}' nu exista");
            }
        }
    }
}
