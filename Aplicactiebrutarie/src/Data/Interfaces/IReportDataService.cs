using System;
using System.Collections.Generic;
using System.Data;
using System.Threading;
using System.Threading.Tasks;

namespace Aplicactie_brutarie.Data.Interfaces
{
    /// <summary>
    /// Fetches report data and reshapes it with grouping, sorting and formula columns.
    /// </summary>
    public interface IReportDataService
    {
        // ─── Data Fetching ──────────────────────────────────────

        /// <summary>
        /// Obtine datele sursa pentru un template predefinit + filtre.
        /// </summary>
        Task<DataTable> FetchDataAsync(
            ReportTemplateType template,
            ReportFilters filters,
            CancellationToken ct = default);

        // ─── Grouping & Sorting ─────────────────────────────────

        /// <summary>
        /// Aplica gruparea pe o coloana specifica.
        /// </summary>
        DataTable ApplyGrouping(DataTable source, string groupByColumn);

        /// <summary>
        /// Aplica sortarea dupa o coloana.
        /// </summary>
        DataTable ApplySorting(DataTable source, string sortColumn, bool ascending);

        // ─── Formula Columns ────────────────────────────────────

        /// <summary>
        /// Adauga coloane calculate (formule) la un DataTable existent.
        /// </summary>
        DataTable ApplyFormulaColumns(
            DataTable source,
            List<FormulaColumn> formulas);

        // ─── Period Comparison ──────────────────────────────────

        /// <summary>
        /// Obtine date pentru 2 perioade distincte pentru comparatie.
        /// </summary>
        Task<DataTable> FetchComparisonDataAsync(
            ReportTemplateType template,
            ReportFilters period1,
            ReportFilters period2,
            CancellationToken ct = default);

        // ─── Reference Data (pentru filtre UI) ──────────────────

        Task<List<Store>> GetAvailableStoresAsync(
            CancellationToken ct = default);

        /// <summary>
        /// Reference data for the route filter in the UI.
        /// </summary>
        Task<List<Route>> GetAvailableRoutesAsync(
            CancellationToken ct = default);

        /// <summary>
        /// Categories are plain strings, used to fill the category filter.
        /// </summary>
        Task<List<string>> GetAvailableCategoriesAsync(
            CancellationToken ct = default);
    }
}
