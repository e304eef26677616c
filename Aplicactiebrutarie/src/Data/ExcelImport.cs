/*
 * Turns a delimited text file into header-keyed rows, guesses which entity field each column
 * header means, checks each mapped row against per-entity field definitions and flags rows whose
 * name already exists. ParseCsv supplies the headers and row dictionaries, AutoDetectField fills a
 * ColumnMappingItem per header, ValidateRow builds an ImportRowItem from a row plus those
 * mappings, and DetectDuplicates must run afterwards because it skips rows already in error. The
 * static synonym table and ImportEntityFields.Fields are the shared, read-only lookups.
 * ImportRollbackLog records created and overwritten entity ids with field snapshots.
 */
using System.IO;
using System.Text;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Aplicactie_brutarie.Data
{
    /// <summary>
    /// Reusable import validation engine — reads file, auto-detects columns, detects duplicates.
    /// Handles CSV.
    /// </summary>
    public static class ExcelImportValidator
    {
        // Synonym dictionary for field names (Romanian + English)
        private static readonly Dictionary<string, string[]> _fieldSynonyms = new()
        {
            ["name"] = ["name", "nume", "denumire", "produs", "product", "magazin", "store", "ingredient", "ruta", "route"],
            ["price"] = ["price", "pret", "pret unitar", "unit price"],
            ["category"] = ["category", "categorie", "cat", "tip"],
            ["emoji"] = ["emoji", "icon", "simbol"],
            ["barcode"] = ["barcode", "cod bare", "cod", "ean"],
            ["tva_rate"] = ["tva", "tva %", "tva_rate", "vat"],
            ["address"] = ["address", "adresa", "adrese"],
            ["phone"] = ["phone", "telefon", "tel", "nr telefon"],
            ["email"] = ["email", "e-mail", "mail"],
            ["route"] = ["route", "ruta", "traseu"],
            ["cui"] = ["cui", "cif", "cod fiscal"],
            ["driver_name"] = ["driver", "sofer", "driver_name", "sofername"],
            ["description"] = ["description", "descriere", "desc"],
            ["vehicle_info"] = ["vehicle", "vehicul", "masina", "auto"],
            ["unit"] = ["unit", "unitate", "um", "u.m."],
            ["stock_qty"] = ["stock", "stoc", "stock_qty", "cantitate stoc"],
            ["min_stock"] = ["min stock", "stoc minim", "min_stock", "minimum"],
            ["date"] = ["date", "data", "zi"],
            ["store"] = ["store", "magazin"],
            ["product"] = ["product", "produs"],
            ["qty"] = ["qty", "quantity", "cantitate", "cant", "buc"],
            ["shift"] = ["shift", "schimb", "tura"],
        };

        /// <summary>Validate a single row against mappings.</summary>
        public static ImportRowItem ValidateRow(
            Dictionary<string, string> rowData,
            List<ColumnMappingItem> mappings,
            string entityType)
        {
            // Status keeps its enum default unless a check below sets Error; Errors starts empty
            // from its initializer.
            var row = new ImportRowItem { Fields = new() };

            // An unknown entity type returns at once with a single error and no mapped fields.
            if (!ImportEntityFields.Fields.TryGetValue(entityType, out var defs))
            {
                row.Status = RowStatus.Error;
                row.Errors.Add($"Tip entitate necunoscut: {entityType}");
                return row;
            }

            // Map fields
            foreach (var m in mappings)
            {
                // Columns mapped to nothing or to "Ignora" are dropped; if two mappings target the
                // same field, the later one overwrites the earlier.
                if (string.IsNullOrEmpty(m.MappedField) || m.MappedField == "Ignora")
                    continue;
                // A header missing from this row leaves the field unset, which the required-field
                // check below reports; null values become "" so later checks treat them as blank.
                if (rowData.TryGetValue(m.ExcelHeader, out var val))
                    row.Fields[m.MappedField] = val ?? "";
            }

            // Validate required fields
            foreach (var fd in defs.Where(f => f.Required))
            {
                // Every missing or whitespace-only required field adds its own error, so a row can
                // collect several messages.
                if (!row.Fields.TryGetValue(fd.Key, out var v) || string.IsNullOrWhiteSpace(v))
                {
                    row.Status = RowStatus.Error;
                    row.Errors.Add($"Camp obligatoriu lipsa: {fd.DisplayName}");
                }
            }

            // Type-check numeric/date values
            foreach (var fd in defs.Where(f => !f.Required))
            {
                // Blank optional fields are skipped, so an empty price is accepted; only filled
                // values are type-checked.
                if (!row.Fields.TryGetValue(fd.Key, out var v) || string.IsNullOrWhiteSpace(v)) continue;

                // Parsing uses the current culture. For example, a Produse row with price "abc"
                // gets "Valoare numerica invalida pentru Pret: abc" and Status Error.
                if (fd.DataType == typeof(decimal) && !decimal.TryParse(v, out _))
                { row.Status = RowStatus.Error; row.Errors.Add($"Valoare numerica invalida pentru {fd.DisplayName}: {v}"); }
                else if (fd.DataType == typeof(double) && !double.TryParse(v, out _))
                { row.Status = RowStatus.Error; row.Errors.Add($"Valoare numerica invalida pentru {fd.DisplayName}: {v}"); }
                else if (fd.DataType == typeof(int) && !int.TryParse(v, out _))
                { row.Status = RowStatus.Error; row.Errors.Add($"Valoare numerica invalida pentru {fd.DisplayName}: {v}"); }
                else if (fd.DataType == typeof(DateTime) && !DateTime.TryParse(v, out _))
                { row.Status = RowStatus.Error; row.Errors.Add($"Data invalida pentru {fd.DisplayName}: {v}"); }
            }

            // Type-check required fields too
            foreach (var fd in defs.Where(f => f.Required))
            {
                // Blank required fields are skipped here because the earlier pass already reported
                // them. Only int and DateTime are checked, which covers the non-text required
                // fields in ImportEntityFields (Comenzi date and qty).
                if (!row.Fields.TryGetValue(fd.Key, out var v) || string.IsNullOrWhiteSpace(v)) continue;

                if (fd.DataType == typeof(int) && !int.TryParse(v, out _))
                { row.Status = RowStatus.Error; row.Errors.Add($"Valoare numerica invalida pentru {fd.DisplayName}: {v}"); }
                else if (fd.DataType == typeof(DateTime) && !DateTime.TryParse(v, out _))
                { row.Status = RowStatus.Error; row.Errors.Add($"Data invalida pentru {fd.DisplayName}: {v}"); }
            }

            // Nothing in this method resets Status, so a single failed check leaves the row in
            // Error.
            return row;
        }

        /// <summary>
        /// Detect duplicates by matching entity names against existing entities in DB.
        /// </summary>
        public static void DetectDuplicates(
            List<ImportRowItem> rows,
            List<(string Name, int Id)> existingEntities)
        {
            // Keys are trimmed and lowercased names; GroupBy with First keeps the first entity
            // when two existing names normalize alike, where ToDictionary alone would throw. For
            // example, "Paine " and "paine" both become "paine", and the first in the list wins.
            var lookup = existingEntities
                .GroupBy(e => e.Name.Trim().ToLowerInvariant())
                .ToDictionary(g => g.Key, g => g.First());

            foreach (var row in rows)
            {
                // Rows in error are never marked duplicate, so they keep their errors.
                if (row.Status == RowStatus.Error) continue;

                // Only the "name" field is compared; Comenzi rows have no name and are never
                // flagged.
                var nameField = row.Fields.GetValueOrDefault("name");
                if (string.IsNullOrWhiteSpace(nameField)) continue;

                // Matching ignores case and surrounding spaces: "  Cozonac" matches an existing
                // "cozonac".
                var normalized = nameField.Trim().ToLowerInvariant();
                if (lookup.TryGetValue(normalized, out var existing))
                {
                    row.Status = RowStatus.Duplicate;
                    row.ExistingEntityId = existing.Id;
                    row.ExistingEntityName = existing.Name;
                    // A newly flagged duplicate gets Skip as its resolution.
                    row.DuplicateResolution = DuplicateResolution.Skip; // default
                }
            }
        }

        /// <summary>Try to auto-detect which entity field a header corresponds to.</summary>
        public static string? AutoDetectField(string header, string entityType)
        {
            // An unknown entity type yields null, the same as an unrecognized header.
            if (!ImportEntityFields.Fields.TryGetValue(entityType, out var fields)) return null;

            var normalized = header.Trim().ToLowerInvariant();

            // Check exact synonyms first
            var fieldKeys = fields.Select(f => f.Key).ToHashSet();
            // All exact matches are tried before any substring match, so an exact synonym of one
            // key wins over a substring hit on another. Every field key in ImportEntityFields has
            // an entry in the synonym table.
            foreach (var key in fieldKeys)
            {
                if (_fieldSynonyms.TryGetValue(key, out var synonyms))
                {
                    if (synonyms.Any(s => normalized == s))
                        return key;
                }
            }

            // Fuzzy/substring matching (min 3 chars)
            foreach (var key in fieldKeys)
            {
                if (_fieldSynonyms.TryGetValue(key, out var synonyms))
                {
                    // Synonyms shorter than three characters, such as "um" or "zi", match only
                    // exactly. For example, the Comenzi header "Data livrare" contains "data" and
                    // maps to date; when several keys match by substring, the set's enumeration
                    // order decides.
                    if (synonyms.Any(s => s.Length >= 3 && normalized.Contains(s)))
                        return key;
                }
            }

            // Null leaves the column unmapped.
            return null;
        }

        /// <summary>Lightweight CSV parser — auto-detects delimiter, handles quotes.</summary>
        public static (List<string> Headers, List<Dictionary<string, string>> Rows) ParseCsv(string filePath)
        {
            // The whole file is read into memory and split on line breaks, so a quoted value that
            // spans lines becomes separate rows.
            var lines = File.ReadAllLines(filePath, Encoding.UTF8);
            // An empty file gives empty header and row lists.
            if (lines.Length == 0) return (new(), new());

            // The delimiter is chosen from the header line alone.
            var delimiter = DetectDelimiter(lines[0]);
            var headers = ParseCsvLine(lines[0], delimiter).ToList();
            var rows = new List<Dictionary<string, string>>();

            for (int i = 1; i < lines.Length; i++)
            {
                // Blank lines produce no row.
                if (string.IsNullOrWhiteSpace(lines[i])) continue;
                var values = ParseCsvLine(lines[i], delimiter);
                var dict = new Dictionary<string, string>();
                // Short lines are padded with "", and values beyond the header count are dropped.
                // For example, headers [Nume, Pret] and the line "Paine" give {Nume:"Paine",
                // Pret:""}. A repeated header keeps the later column's value.
                for (int j = 0; j < headers.Count; j++)
                    dict[headers[j]] = j < values.Length ? values[j] : "";
                rows.Add(dict);
            }

            // Headers keep their original text, which ColumnMappingItem.ExcelHeader must match
            // exactly to find values.
            return (headers, rows);
        }

        public static char DetectDelimiter(string firstLine)
        {
            // Count occurrences of common delimiters
            var delimiters = new[] { ',', ';', '\t' };
            // OrderByDescending is stable, so ties go to the earlier delimiter in the array, and a
            // line with none of them returns ','. "a;b;c,d" gives ';', while "a;b,c" gives ','.
            return delimiters.OrderByDescending(d => firstLine.Count(c => c == d)).First();
        }

        public static string[] ParseCsvLine(string line, char delimiter)
        {
            var result = new List<string>();
            // A quote only toggles this flag and is never copied, so a delimiter inside quotes is
            // kept as text and a doubled quote disappears: "a""b" yields ab.
            var inQuotes = false;
            var current = new StringBuilder();

            foreach (var c in line)
            {
                if (c == '"')
                    inQuotes = !inQuotes;
                else if (c == delimiter && !inQuotes)
                {
                    // Each value is trimmed, including spaces that were inside quotes.
                    result.Add(current.ToString().Trim());
                    current.Clear();
                }
                else
                    current.Append(c);
            }
            // The final value is added after the loop, so every line yields at least one element
            // and a trailing delimiter adds an empty one: "a,b," gives ["a","b",""].
            result.Add(current.ToString().Trim());
            return result.ToArray();
        }
    }

    // ══════════════════════════════════════════════════════════════
    // ImportFieldDef — metadata for a single importable field
    // ══════════════════════════════════════════════════════════════
    public record ImportFieldDef(string Key, string DisplayName, bool Required, Type? DataType = null)
    {
        /// <summary>
        /// This property takes the place of the positional DataType and turns null into string, so
        /// plain text fields never match the numeric or date checks in ValidateRow.
        /// </summary>
        public Type DataType { get; init; } = DataType ?? typeof(string);
    }

    /// <summary>
    /// Observable model for a single column mapping row in the UI.
    /// Binds from left (Excel header) to right (entity field dropdown).
    /// </summary>
    public partial class ColumnMappingItem : ObservableObject
    {
        /// <summary>
        /// Must equal a header key from ParseCsv exactly; the row dictionaries use the default
        /// case-sensitive comparer.
        /// </summary>
        [ObservableProperty] private string _excelHeader = "";
        /// <summary>
        /// Null or "Ignora" makes ValidateRow skip this column; otherwise it holds an
        /// ImportFieldDef key.
        /// </summary>
        [ObservableProperty] private string? _mappedField;
        [ObservableProperty] private bool _isAutoDetected;
        [ObservableProperty] private List<string> _availableFields = new();
    }

    public class ImportRowItem
    {
        public int RowNumber { get; set; }
        /// <summary>
        /// Keyed by ImportFieldDef.Key, not by the file's header text.
        /// </summary>
        public Dictionary<string, string> Fields { get; set; } = new();
        public RowStatus Status { get; set; }
        public List<string> Errors { get; set; } = new();
        public DuplicateResolution DuplicateResolution { get; set; }
        /// <summary>
        /// Set, together with ExistingEntityName, only when DetectDuplicates finds a name match.
        /// </summary>
        public int? ExistingEntityId { get; set; }
        public string? ExistingEntityName { get; set; }
    }

    /// <summary>Track entities created and overwritten for rollback</summary>
    public class ImportRollbackLog
    {
        /// <summary>(EntityType, EntityId) tuples for rollback</summary>
        public List<(string EntityType, int EntityId)> CreatedEntities { get; } = new();

        /// <summary>(EntityType, EntityId, OriginalFieldsSnapshot) — stored for restore</summary>
        public List<(string EntityType, int EntityId, Dictionary<string, string> OriginalSnapshot)> OverwrittenEntities { get; } = new();

        public void AddCreated(string entityType, int id) => CreatedEntities.Add((entityType, id));

        /// <summary>
        /// The list holds a reference to the caller's dictionary, so later changes to it also
        /// change the stored snapshot.
        /// </summary>
        public void AddOverwritten(string entityType, int id, Dictionary<string, string> originalSnapshot)
            => OverwrittenEntities.Add((entityType, id, originalSnapshot));

        /// <summary>
        /// Empties both lists, dropping everything the rollback would have undone or restored.
        /// </summary>
        public void Clear()
        {
            CreatedEntities.Clear();
            OverwrittenEntities.Clear();
        }
    }

    /// <summary>
    /// Defines which fields exist per entity type and how they map to DB columns.
    /// </summary>
    public static class ImportEntityFields
    {
        /// <summary>
        /// Keys are the entity type names that ValidateRow and AutoDetectField accept. Each array's
        /// Key values become the ImportRowItem.Fields keys, and Required fields are the ones a row
        /// cannot leave blank.
        /// </summary>
        public static readonly Dictionary<string, ImportFieldDef[]> Fields = new()
        {
            ["Produse"] =
            [
                new("name",       "Nume",        true),
                new("price",      "Pret",         false, typeof(decimal)),
                new("category",   "Categorie",    false),
                new("emoji",      "Emoji",        false),
                new("barcode",    "Cod bare",     false),
                new("tva_rate",   "TVA %",        false, typeof(decimal)),
            ],
            ["Magazine"] =
            [
                new("name",       "Nume",        true),
                new("address",    "Adresa",      false),
                new("phone",      "Telefon",     false),
                new("email",      "Email",       false),
                new("route",      "Ruta",        false),
                new("cui",        "CUI",         false),
            ],
            ["Rute"] =
            [
                new("name",       "Nume",         true),
                new("driver_name","Sofer",        false),
                new("description","Descriere",    false),
                new("vehicle_info","Vehicul",     false),
            ],
            ["Ingrediente"] =
            [
                new("name",       "Nume",         true),
                new("unit",       "Unitate",      false),
                new("category",   "Categorie",    false),
                new("stock_qty",  "Stoc",         false, typeof(double)),
                new("min_stock",  "Stoc minim",   false, typeof(double)),
            ],
            ["Comenzi"] =
            [
                new("date",       "Data",         true,  typeof(DateTime)),
                new("store",      "Magazin",      true),
                new("product",    "Produs",       true),
                new("qty",        "Cantitate",    true,  typeof(int)),
                new("shift",      "Schimb",       true),
            ],
        };
    }

    /// <summary>Metadata for an unsaved draft order.</summary>
    public sealed class OrderDraftInfo
    {
        /// <summary>ID of the draft.</summary>
        public int Id { get; set; }
        /// <summary>Order number of the draft.</summary>
        public int OrderNumber { get; set; }
    }
}
