/*
 * Contract for an editable order grid: BuildDataTable turns products and per-store order data into
 * Table using the export settings, then rows are recalculated, inserted or removed in place, with
 * the total row recalculated separately, before exporting the grid to Excel with a template or to
 * PDF.
 */
using System;
using System.Collections.Generic;
using System.Data;

namespace Aplicactie_brutarie.Data.Interfaces
{
    public interface IExcelEditorService
    {
        DataTable Table { get; }

        DataTable BuildDataTable(
            List<Product> products,
            List<(Store store, int runTotal,
                  List<OrderItem> items)> ordersData,
            ExcelExportSettings settings);

        void RecalculateRow(DataRow row);
        void RecalculateTotalRow();
        string GetColumnDisplayName(DataColumn col);
        DataRow InsertRow(int index);
        object[] RemoveRow(int index);

        /// <summary>
        /// Both exports return a string, accept a null visibleColumnKeys, and keep empty products
        /// unless hideEmptyProducts is set.
        /// </summary>
        string ExportToExcel(
            string routeName,
            DateTime exportDate,
            EditorTemplate template,
            List<string>? visibleColumnKeys,
            bool hideEmptyProducts = false);

        string ExportToPdf(
            string routeName,
            DateTime exportDate,
            List<string>? visibleColumnKeys,
            bool hideEmptyProducts = false);
    }
}
