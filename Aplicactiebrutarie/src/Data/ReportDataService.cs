/*
 * Builds report tables for four templates by turning statistics API responses or ingredient
 * records into typed DataTables. It also offers grouping, sorting, formula columns and a
 * two-period comparison; each of these takes a table and returns a new one, leaving its input
 * unchanged. FetchDataAsync picks the fetch method from the template. The comparison path fetches
 * both periods through FetchDataAsync and passes them to MergeComparisonTables. The class has no
 * instance fields, so its single shared instance carries no state from one call to the next.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading;
using System.Threading.Tasks;
using Aplicactie_brutarie.Data.Interfaces;
using Serilog;

namespace Aplicactie_brutarie.Data
{
    /// <summary>
    /// Fetches raw report data from statistics API endpoints.
    /// Supports formula columns (computed via ExpressionParser) and period comparison mode.
    /// </summary>
    public sealed class ReportDataService : IReportDataService
    {
        /// <summary>
        /// The private constructor makes this field the only instance; the runtime creates it
        /// before it is first accessed.
        /// </summary>
        private static readonly ReportDataService _instance = new();
        public static ReportDataService Instance => _instance;
        private ReportDataService() { }

        // ------------------------------------------------------------------
        //  FetchDataAsync — returns filtered, merged DataTable
        // ------------------------------------------------------------------
        public async Task<DataTable> FetchDataAsync(
            ReportTemplateType template,
            ReportFilters filters,
            CancellationToken ct = default)
        {
            try
            {
                // A template value with no case here yields an empty table with no columns, not an
                // error.
                return template switch
                {
                    ReportTemplateType.Orders => await FetchOrdersDataAsync(filters, ct),
                    ReportTemplateType.Production => await FetchProductionDataAsync(filters, ct),
                    ReportTemplateType.Revenue => await FetchRevenueDataAsync(filters, ct),
                    ReportTemplateType.Inventory => await FetchInventoryDataAsync(filters, ct),
                    _ => new DataTable()
                };
            }
            catch (Exception ex)
            {
                // Every failure, including cancellation through ct, is logged and rethrown, so a
                // failed fetch is not taken for a period with no data.
                Log.Error(ex, "[ReportDataService] FetchDataAsync failed for template {Template}", template);
                // A bare throw keeps the original stack trace for the caller.
                throw;
            }
        }

        // ------------------------------------------------------------------
        //  FetchOrdersDataAsync
        // ------------------------------------------------------------------
        private async Task<DataTable> FetchOrdersDataAsync(ReportFilters filters, CancellationToken ct)
        {
            // Dates are sent as yyyy-MM-dd text, so the time of day in the filter is dropped; the
            // production and revenue fetches build their ranges the same way.
            string dateFrom = filters.DateFrom.ToString("yyyy-MM-dd");
            string dateTo = filters.DateTo.ToString("yyyy-MM-dd");

            var url = $"/api/statistics/daily-orders?from={dateFrom}&to={dateTo}";
            var stats = await ApiHttp.GetAsync<List<DayStat>>(url, ct);

            var table = new DataTable("Orders");
            table.Columns.Add("data", typeof(DateTime));
            table.Columns.Add("tura", typeof(string));
            table.Columns.Add("cantitate", typeof(int));

            // A null response gives a table that has its columns but no rows.
            if (stats != null)
            {
                foreach (var s in stats)
                {
                    // An entry whose date text does not parse with the invariant culture is
                    // skipped silently, so the table can have fewer rows than the response.
                    if (DateTime.TryParse(s.date, CultureInfo.InvariantCulture,
                            DateTimeStyles.None, out var d))
                    {
                        var row = table.NewRow();
                        row["data"] = d;
                        // The shift column does not come from the API: every row gets the filter's
                        // Shift, or "zi" when none is set, so all rows of one fetch share the same
                        // value.
                        row["tura"] = filters.Shift ?? "zi";
                        row["cantitate"] = s.orderCount;
                        table.Rows.Add(row);
                    }
                }
            }

            return table;
        }

        // ------------------------------------------------------------------
        //  FetchProductionDataAsync
        // ------------------------------------------------------------------
        private async Task<DataTable> FetchProductionDataAsync(ReportFilters filters, CancellationToken ct)
        {
            string from = filters.DateFrom.ToString("yyyy-MM-dd");
            string to = filters.DateTo.ToString("yyyy-MM-dd");

            // The two requests run one after the other, and both receive the same cancellation
            // token.
            var topProducts = await ApiHttp.GetAsync<List<TopProduct>>(
                $"/api/statistics/top-products?from={from}&to={to}&limit=100", ct);
            var avgTimes = await ApiHttp.GetAsync<List<AvgProductionTime>>(
                $"/api/statistics/avg-production-time?from={from}&to={to}", ct);

            var table = new DataTable("Production");
            table.Columns.Add("produs", typeof(string));
            table.Columns.Add("cantitate", typeof(int));
            table.Columns.Add("durata_minute", typeof(int));
            table.Columns.Add("status", typeof(string));

            // Average minutes are rounded to whole minutes with Math.Round's default
            // round-half-to-even rule, so 12.5 becomes 12 and 13.5 becomes 14. Names are matched
            // ignoring case. If the response repeats a name under that rule, ToDictionary throws
            // and the exception surfaces through FetchDataAsync. A null response gives an empty
            // map.
            var timeMap = avgTimes?.ToDictionary(
                              a => a.productName,
                              a => (int)Math.Round(a.avgMinutes),
                              StringComparer.OrdinalIgnoreCase)
                        ?? new Dictionary<string, int>();

            if (topProducts != null)
            {
                foreach (var p in topProducts)
                {
                    var row = table.NewRow();
                    row["produs"] = p.name;
                    row["cantitate"] = p.quantity;
                    // A product with no timing entry gets 0 minutes rather than an empty cell.
                    row["durata_minute"] = timeMap.TryGetValue(p.name, out var dur) ? dur : 0;
                    // Every row gets the fixed status "finalizat", whatever the API returned.
                    row["status"] = "finalizat";
                    table.Rows.Add(row);
                }
            }

            return table;
        }

        // ------------------------------------------------------------------
        //  FetchRevenueDataAsync
        // ------------------------------------------------------------------
        private async Task<DataTable> FetchRevenueDataAsync(ReportFilters filters, CancellationToken ct)
        {
            string from = filters.DateFrom.ToString("yyyy-MM-dd");
            string to = filters.DateTo.ToString("yyyy-MM-dd");

            var topRoutes = await ApiHttp.GetAsync<List<TopRoute>>(
                $"/api/statistics/top-routes?from={from}&to={to}&limit=50", ct);

            var table = new DataTable("Revenue");
            table.Columns.Add("magazin", typeof(string));
            table.Columns.Add("ruta", typeof(string));
            table.Columns.Add("total_comenzi", typeof(int));
            table.Columns.Add("venit", typeof(decimal));
            table.Columns.Add("pret_mediu", typeof(decimal));

            if (topRoutes != null)
            {
                foreach (var r in topRoutes)
                {
                    var row = table.NewRow();
                    // The store column is always empty text, because the route response type has
                    // no store field.
                    row["magazin"] = "";
                    row["ruta"] = r.name;
                    row["total_comenzi"] = r.orderCount;
                    row["venit"] = r.revenue;
                    // Average price is revenue per order, rounded to two decimals with the
                    // half-to-even rule; for example, revenue 1000 over 3 orders gives 333.33. A
                    // route with zero orders gets 0 instead of a division by zero.
                    row["pret_mediu"] = r.orderCount > 0
                        ? Math.Round(r.revenue / r.orderCount, 2)
                        : 0m;
                    table.Rows.Add(row);
                }
            }

            return table;
        }

        // ------------------------------------------------------------------
        //  FetchInventoryDataAsync
        // ------------------------------------------------------------------
        private async Task<DataTable> FetchInventoryDataAsync(ReportFilters filters, CancellationToken ct)
        {
            // The category filter is the only filter this template applies; the date range, shift,
            // stores and routes are not read, so the table reflects the ingredients as the
            // repository returns them.
            var ingredients = await IngredientRepository.GetAllAsync(ct);

            var table = new DataTable("Inventory");
            table.Columns.Add("produs", typeof(string));
            table.Columns.Add("categorie", typeof(string));
            table.Columns.Add("stoc_curent", typeof(double));
            table.Columns.Add("stoc_minim", typeof(double));
            table.Columns.Add("unitate", typeof(string));
            table.Columns.Add("pret_unitate", typeof(decimal));

            if (ingredients != null)
            {
                // A null or empty category list keeps every ingredient. Otherwise the ingredient's
                // category must equal one of the listed names, ignoring case, so an ingredient
                // with no category is dropped unless the list itself holds null.
                foreach (var ingredient in ingredients)
                {
                    // Category filter
                    if (filters.CategoryNames != null && filters.CategoryNames.Count > 0
                        && !filters.CategoryNames.Any(c =>
                            string.Equals(c, ingredient.Category, StringComparison.OrdinalIgnoreCase)))
                        continue;

                    var row = table.NewRow();
                    row["produs"] = ingredient.Name;
                    row["categorie"] = ingredient.Category;
                    row["stoc_curent"] = ingredient.StockQty;
                    row["stoc_minim"] = ingredient.MinStock;
                    row["unitate"] = ingredient.Unit;
                    // Unit price is set to 0 on every row; no price is read from the ingredient.
                    row["pret_unitate"] = 0m;
                    table.Rows.Add(row);
                }
            }

            return table;
        }

        // ------------------------------------------------------------------
        //  ApplyGrouping — returns a grouped (flat) DataTable with subtotal rows
        // ------------------------------------------------------------------
        public DataTable ApplyGrouping(DataTable source, string groupByColumn)
        {
            // A null or empty source gives an empty table with the source's columns, or with none
            // for null, and never the source itself, so callers can change the result freely.
            if (source == null || source.Rows.Count == 0)
                return source?.Clone() ?? new DataTable();

            // An unknown group column returns an ungrouped copy rather than throwing.
            if (!source.Columns.Contains(groupByColumn))
                return source.Copy();

            var result = source.Clone();
            var numericColumns = new List<string>();

            // Numeric columns are found once up front; only these are summed in subtotal rows.
            foreach (DataColumn col in source.Columns)
            {
                if (IsNumericType(col.DataType))
                    numericColumns.Add(col.ColumnName);
            }

            // Rows are grouped by the text form of the cell, so an empty (DBNull) cell falls into
            // the "" group. Groups are ordered by that text with the default string comparer, so a
            // date column groups in text order rather than time order.
            var groups = source.AsEnumerable()
                .GroupBy(r => r[groupByColumn]?.ToString() ?? "")
                .OrderBy(g => g.Key);

            foreach (var group in groups)
            {
                // Add detail rows
                foreach (var row in group)
                    result.ImportRow(row);

                // Add subtotal row
                var subtotalRow = result.NewRow();
                // Each group is written as its detail rows followed by one subtotal row. For
                // example, groups A with two rows and B with one row give A, A, subtotal A, B,
                // subtotal B.
                foreach (DataColumn col in result.Columns)
                {
                    if (col.ColumnName == groupByColumn)
                    {
                        // Only a text group column can hold "Subtotal: ..."; a date or number
                        // column is left empty on the subtotal row.
                        subtotalRow[col] = col.DataType == typeof(string) ? $"Subtotal: {group.Key}" : DBNull.Value;
                    }
                    else if (numericColumns.Contains(col.ColumnName))
                    {
                        // Sums are kept in double and converted back to the column's type; a sum
                        // beyond that type's range makes Convert.ChangeType throw. With cantitate
                        // values 3 and 4 in one group, the subtotal cell is 7.
                        double sum = 0;
                        foreach (var row in group)
                        {
                            // Empty cells are skipped, so a group whose cells are all empty gets a
                            // subtotal of 0.
                            if (row[col.ColumnName] != DBNull.Value)
                                sum += Convert.ToDouble(row[col.ColumnName]);
                        }
                        subtotalRow[col] = Convert.ChangeType(sum, col.DataType);
                    }
                    else
                    {
                        // All other columns are blanked on the subtotal row: "" for text, and
                        // DBNull for dates and any other type.
                        subtotalRow[col] = col.DataType == typeof(string) ? "" : DBNull.Value;
                    }
                }
                result.Rows.Add(subtotalRow);
            }

            return result;
        }

        // ------------------------------------------------------------------
        //  ApplySorting
        // ------------------------------------------------------------------
        public DataTable ApplySorting(DataTable source, string sortColumn, bool ascending)
        {
            // Null or empty input and an unknown column are handled as in ApplyGrouping: the
            // result is an empty clone or an unchanged copy.
            if (source == null || source.Rows.Count == 0)
                return source?.Clone() ?? new DataTable();

            if (!source.Columns.Contains(sortColumn))
                return source.Copy();

            var direction = ascending ? "ASC" : "DESC";
            // The column name is bracketed so that names with spaces or symbols still parse in the
            // sort expression. ToTable returns a new table in sorted order and leaves the source's
            // row order unchanged.
            var view = new DataView(source) { Sort = $"[{sortColumn}] {direction}" };
            return view.ToTable();
        }

        // ------------------------------------------------------------------
        //  ApplyFormulaColumns — evaluates ExpressionParser per row, adds computed columns
        // ------------------------------------------------------------------
        public DataTable ApplyFormulaColumns(DataTable source, List<FormulaColumn> formulas)
        {
            // A null source gives an empty table. With no formulas the result is still a copy, so
            // the caller never gets the source back.
            if (source == null) return new DataTable();
            if (formulas == null || formulas.Count == 0) return source.Copy();

            var result = source.Copy();

            // Formulas are applied in list order to the same result table, so a later formula sees
            // earlier formula columns both as row variables and in aggregates. A name that already
            // exists as a column is reused with that column's type.
            foreach (var formula in formulas)
            {
                // Add the computed column
                if (!result.Columns.Contains(formula.Name))
                    result.Columns.Add(formula.Name, typeof(double));

                // Pre-compute aggregate values for formula expressions
                var aggregates = ComputeAggregates(result, formula.Expression);

                // Aggregates are computed once per formula, before the row loop, from the table as
                // it is at that point. A newly added formula column is still empty then, so its
                // own five aggregates are all 0.
                foreach (DataRow row in result.Rows)
                {
                    try
                    {
                        // Variables hold only this row's numeric, non-empty cells, keyed by exact
                        // column name. Text and date columns, empty cells and the formula's own
                        // column are left out of the dictionary.
                        var variables = new Dictionary<string, double>();
                        foreach (DataColumn col in result.Columns)
                        {
                            if (col.ColumnName == formula.Name) continue;
                            if (IsNumericType(col.DataType) && row[col] != DBNull.Value)
                                variables[col.ColumnName] = Convert.ToDouble(row[col]);
                        }

                        // A new parser is built for each row, from that row's variables and the
                        // aggregates shared by all rows.
                        var parser = new Aplicactie_brutarie.Reports.ExpressionParser(variables, aggregates);
                        var value = parser.Evaluate(formula.Expression);
                        row[formula.Name] = value;
                    }
                    catch (Exception ex)
                    {
                        // A failure on one row is logged, that row gets 0.0, and the loop goes on.
                        // A formula that fails on every row therefore logs one warning per row.
                        Log.Warning(ex, "[ReportDataService] Formula evaluation failed for '{Expression}'", formula.Expression);
                        row[formula.Name] = 0.0;
                    }
                }
            }

            return result;
        }

        // Pre-computes SUM, AVG, MIN, MAX, COUNT for all numeric columns
        private static Dictionary<string, double> ComputeAggregates(DataTable table, string expression)
        {
            // Keys take the form "SUM(cantitate)", and the dictionary compares them ignoring case.
            // Only numeric columns get entries.
            var aggregates = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);

            foreach (DataColumn col in table.Columns)
            {
                if (!IsNumericType(col.DataType)) continue;

                var values = new List<double>();
                // Empty cells are skipped, so AVG and COUNT cover only filled cells. For example,
                // cells 2, empty, 4 and 9 give SUM 15, AVG 5, MIN 2, MAX 9 and COUNT 3.
                foreach (DataRow row in table.Rows)
                {
                    if (row[col] != DBNull.Value)
                        values.Add(Convert.ToDouble(row[col]));
                }

                // A column with no filled cells gets 0 for all five aggregates, because Average,
                // Min and Max throw on an empty sequence.
                if (values.Count == 0)
                {
                    aggregates[$"SUM({col.ColumnName})"] = 0;
                    aggregates[$"AVG({col.ColumnName})"] = 0;
                    aggregates[$"MIN({col.ColumnName})"] = 0;
                    aggregates[$"MAX({col.ColumnName})"] = 0;
                    aggregates[$"COUNT({col.ColumnName})"] = 0;
                    continue;
                }

                aggregates[$"SUM({col.ColumnName})"] = values.Sum();
                aggregates[$"AVG({col.ColumnName})"] = values.Average();
                aggregates[$"MIN({col.ColumnName})"] = values.Min();
                aggregates[$"MAX({col.ColumnName})"] = values.Max();
                aggregates[$"COUNT({col.ColumnName})"] = values.Count;
            }

            return aggregates;
        }

        // ------------------------------------------------------------------
        //  FetchComparisonDataAsync — runs 2 periods, merges into comparison table
        // ------------------------------------------------------------------
        public async Task<DataTable> FetchComparisonDataAsync(
            ReportTemplateType template,
            ReportFilters period1,
            ReportFilters period2,
            CancellationToken ct = default)
        {
            // The periods are fetched one after the other; a failed fetch throws.
            var data1 = await FetchDataAsync(template, period1, ct);
            var data2 = await FetchDataAsync(template, period2, ct);

            return MergeComparisonTables(data1, data2);
        }

        /// <summary>
        /// period1 alone sets the schema, and period2's cells are read by period1's column names,
        /// so period2 must have every column that period1 has. FetchComparisonDataAsync meets this
        /// by fetching both periods with the same template. A null for either period gives an empty
        /// table.
        /// </summary>
        public static DataTable MergeComparisonTables(DataTable period1, DataTable period2)
        {
            if (period1 == null || period2 == null)
                return new DataTable();

            var merged = new DataTable("Comparison");

            // Copy columns from period1
            var keyColumns = new List<string>();
            var numericColumns = new List<string>();

            // Each numeric column becomes three double columns: the period 1 value, the period 2
            // value and the percent change. For example, cantitate becomes cantitate_P1,
            // cantitate_P2 and cantitate_Delta. Every other column, dates included, is kept once
            // as a key column with its own type.
            foreach (DataColumn col in period1.Columns)
            {
                if (IsNumericType(col.DataType))
                {
                    numericColumns.Add(col.ColumnName);
                    merged.Columns.Add($"{col.ColumnName}_P1", typeof(double));
                    merged.Columns.Add($"{col.ColumnName}_P2", typeof(double));
                    merged.Columns.Add($"{col.ColumnName}_Delta", typeof(double));
                }
                else
                {
                    keyColumns.Add(col.ColumnName);
                    merged.Columns.Add(col.ColumnName, col.DataType);
                }
            }

            // Each period1 row is paired with the first unpaired period2 row whose text labels
            // (product, route, shift) are the same; period2 rows left over follow at the end.
            string Labels(DataRow r) => string.Join("\n", keyColumns
                .Where(k => period1.Columns[k]!.DataType == typeof(string)).Select(k => r[k]?.ToString()));
            var unpaired = period2.AsEnumerable().ToList();
            var rows2 = new List<DataRow?>();
            // For Orders, the shift is the only text label. With three period1 rows and two
            // period2 rows all on "zi", the rows pair in order, 0 with 0 and 1 with 1, and period1
            // row 2 gets null. A date is not a label, so days are not matched by date.
            foreach (DataRow r1 in period1.Rows)
            {
                var match = unpaired.FirstOrDefault(candidate => Labels(candidate) == Labels(r1));
                if (match != null) unpaired.Remove(match);
                rows2.Add(match);
            }
            // rows2 holds one entry per period1 row at the same index, followed by the leftover
            // period2 rows, so its count equals the number of output rows.
            rows2.AddRange(unpaired);

            int maxRows = rows2.Count;
            for (int i = 0; i < maxRows; i++)
            {
                var row = merged.NewRow();
                var r2 = rows2[i];

                // Copy key columns from whichever period has data
                foreach (var key in keyColumns)
                {
                    // Below period1's row count, a key comes from period1 row i and falls back to
                    // the paired row only when that cell is empty. Past that count the rows are
                    // period2 leftovers, so their keys come from period2. A cell that is empty on
                    // both sides becomes "" for text and DBNull for any other type.
                    if (i < period1.Rows.Count && period1.Rows[i][key] != DBNull.Value)
                        row[key] = period1.Rows[i][key];
                    else if (r2 != null && r2[key] != DBNull.Value)
                        row[key] = r2[key];
                    else
                        row[key] = period1.Columns[key].DataType == typeof(string) ? "" : (object)DBNull.Value;
                }

                // Copy and compute deltas for numeric columns
                foreach (var numCol in numericColumns)
                {
                    // A missing side counts as 0: a leftover period2 row has v1 of 0, and an
                    // unpaired period1 row has v2 of 0.
                    double v1 = 0, v2 = 0;
                    if (i < period1.Rows.Count && period1.Rows[i][numCol] != DBNull.Value)
                        v1 = Convert.ToDouble(period1.Rows[i][numCol]);
                    if (r2 != null && r2[numCol] != DBNull.Value)
                        v2 = Convert.ToDouble(r2[numCol]);

                    row[$"{numCol}_P1"] = v1;
                    row[$"{numCol}_P2"] = v2;

                    // Delta percentage: ((v2 - v1) / v1) * 100, or 0 if v1 is 0
                    double delta = v1 != 0 ? ((v2 - v1) / v1) * 100.0 : 0.0;
                    // For example, v1 200 and v2 250 give 25, and v1 200 and v2 150 give -25. When
                    // v1 is 0 the delta is 0 whatever v2 is, so a value that appears only in
                    // period 2 shows no change.
                    row[$"{numCol}_Delta"] = Math.Round(delta, 2);
                }

                merged.Rows.Add(row);
            }

            return merged;
        }

        // ------------------------------------------------------------------
        //  Available filter options
        // ------------------------------------------------------------------
        public async Task<List<Store>> GetAvailableStoresAsync(CancellationToken ct = default)
        {
            // A null list from the repository becomes an empty list, so callers get a list without
            // a null check; routes and categories are handled the same way.
            var stores = await StoreRepository.GetAllAsync(ct);
            return stores ?? new List<Store>() { };
        }

        public async Task<List<Route>> GetAvailableRoutesAsync(CancellationToken ct = default)
        {
            var routes = await RouteRepository.GetAllAsync(ct);
            return routes ?? new List<Route>() { };
        }

        public async Task<List<string>> GetAvailableCategoriesAsync(CancellationToken ct = default)
        {
            // Categories are read from ingredients. Blank ones are dropped, names that differ only
            // in case are merged keeping the first spelling met, and the result is sorted with the
            // default string comparer.
            var products = await IngredientRepository.GetAllAsync(ct);
            if (products == null) return new List<string>() { };
            return products
                .Where(p => !string.IsNullOrWhiteSpace(p.Category))
                .Select(p => p.Category!)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(c => c)
                .ToList();
        }

        // ------------------------------------------------------------------
        //  Helper: is numeric CLR type
        // ------------------------------------------------------------------
        private static bool IsNumericType(Type type) =>
            type == typeof(int) || type == typeof(double) || type == typeof(decimal)
            || type == typeof(float) || type == typeof(long) || type == typeof(short)
            || type == typeof(byte);

        // ------------------------------------------------------------------
        //  Minimal response DTOs for deserialization
        // ------------------------------------------------------------------
        internal sealed class DayStat
        {
            /// <summary>
            /// The date arrives as text and is parsed in FetchOrdersDataAsync. With the "" default,
            /// a missing date fails that parse, so the entry is dropped.
            /// </summary>
            public string date { get; set; } = "";
            public int orderCount { get; set; }
        }

        internal sealed class TopProduct
        {
            public string name { get; set; } = "";
            public int quantity { get; set; }
        }

        internal sealed class AvgProductionTime
        {
            public string productName { get; set; } = "";
            public int totalRuns { get; set; }
            /// <summary>
            /// avgMinutes is a double that is rounded to whole minutes when the production table is
            /// built.
            /// </summary>
            public double avgMinutes { get; set; }
        }

        internal sealed class TopRoute
        {
            public string name { get; set; } = "";
            public int orderCount { get; set; }
            /// <summary>
            /// revenue is a decimal, so the average price in the revenue table is computed in
            /// decimal arithmetic.
            /// </summary>
            public decimal revenue { get; set; }
            public int totalProducts { get; set; }
        }
    }
}
