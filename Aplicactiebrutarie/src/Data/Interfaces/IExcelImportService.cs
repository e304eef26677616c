using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Aplicactie_brutarie.Data.Interfaces
{
    /// <summary>
    /// Use in phase order: read and validate, detect duplicates, then import, with rollback as the
    /// undo path.
    /// </summary>
    public interface IExcelImportService
    {
        // ─────────────────────────────────────────────
        // FAZA 1 — READ FILE
        // ─────────────────────────────────────────────

        /// <summary>
        /// Citeste header + randuri din fisier.
        /// </summary>
        (List<string> Headers,
         List<Dictionary<string, string>> Rows)
            ReadExcelFile(string filePath, string sheetName);

        /// <summary>
        /// Citeste header + randuri din fisier CSV.
        /// </summary>
        (List<string> Headers,
         List<Dictionary<string, string>> Rows)
            ReadCsvFile(string filePath);

        /// <summary>
        /// Lists sheets so the caller can pass a valid sheetName to ReadExcelFile.
        /// </summary>
        List<string> GetSheetNames(string filePath);

        /// <summary>
        /// Writes a blank file for the given entity type to savePath.
        /// </summary>
        void GenerateTemplate(string entityType, string savePath);

        /// <summary>
        /// Guesses which header maps to which entity field; the caller may adjust the result.
        /// </summary>
        List<ColumnMappingItem> AutoDetectMappings(
            List<string> headers, string entityType);

        /// <summary>
        /// Mappings must come from the same headers the rows were read with, since rows are keyed
        /// by header.
        /// </summary>
        List<ImportRowItem> ValidateRows(
            List<Dictionary<string, string>> rows,
            List<ColumnMappingItem> mappings,
            string entityType);

        // ─────────────────────────────────────────────
        // FAZA 2 — DUPLICATE DETECTION
        // ─────────────────────────────────────────────

        /// <summary>
        /// Verifica duplicate pentru randurile date.
        /// </summary>
        Task DetectDuplicatesAsync(
            List<ImportRowItem> rows,
            string entityType,
            CancellationToken ct);

        // ─────────────────────────────────────────────
        // FAZA 3 — IMPORT
        // ─────────────────────────────────────────────

        /// <summary>
        /// Importeaza randurile.
        /// Returneaza (imported, skipped, errors).
        /// </summary>
        Task<(int Imported, int Skipped, int Errors)> ImportBatchAsync(
            List<ImportRowItem> rows,
            string entityType,
            List<ColumnMappingItem> mappings,
            ImportRollbackLog rollback,
            IProgress<double> progress,
            CancellationToken ct);

        /// <summary>
        /// Anuleaza import-ul folosind rollback log.
        /// </summary>
        Task RollbackAsync(
            ImportRollbackLog log,
            CancellationToken ct);
    }
}
