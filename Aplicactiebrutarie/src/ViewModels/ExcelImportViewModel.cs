using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Aplicactie_brutarie.Data;
using Aplicactie_brutarie.Data.Interfaces;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Serilog;

namespace Aplicactie_brutarie.ViewModels
{
    /// <summary>
    /// The import wizard's four steps: choose a type and a file (1), map its columns (2), check
    /// the rows and import them (3), see the result and undo it (4).
    /// </summary>
    public partial class ExcelImportViewModel : ObservableObject
    {
        private readonly IExcelImportService _service;
        private List<Dictionary<string, string>> _fileRows = new();
        private ImportRollbackLog _rollbackLog = new();
        private CancellationTokenSource? _importCts;

        public ExcelImportViewModel(IExcelImportService service) => _service = service;

        public List<string> EntityTypes { get; } = ImportEntityFields.Fields.Keys.ToList();

        [ObservableProperty] private int _currentStep = 1;
        [ObservableProperty] private string? _selectedEntityType;
        [ObservableProperty] private string _fileName = "";
        [ObservableProperty] private string _statusMessage = "";

        public ObservableCollection<ColumnMappingItem> ColumnMappings { get; } = new();
        public ObservableCollection<ImportRowItem> Rows { get; } = new();

        [ObservableProperty] private int _validCount;
        [ObservableProperty] private int _errorCount;
        [ObservableProperty] private int _duplicateCount;

        [ObservableProperty] private bool _isImporting;
        [ObservableProperty] private double _progress;
        [ObservableProperty] private int _importedCount;
        [ObservableProperty] private int _skippedCount;
        [ObservableProperty] private int _importErrorCount;
        [ObservableProperty] private bool _canUndo;

        public void GenerateTemplate(string path) => _service.GenerateTemplate(SelectedEntityType!, path);

        /// <summary>
        /// Reads a CSV file, or the workbook's sheet named after the entity type (else its first
        /// sheet), maps the columns automatically and moves to step 2. Throws, staying on step 1,
        /// when no entity type is chosen or the file has no rows.
        /// </summary>
        public void LoadFile(string path)
        {
            if (string.IsNullOrEmpty(SelectedEntityType))
                throw new InvalidOperationException("Selecteaza mai intai tipul de entitate.");

            List<string> headers;
            if (string.Equals(Path.GetExtension(path), ".csv", StringComparison.OrdinalIgnoreCase))
                (headers, _fileRows) = _service.ReadCsvFile(path);
            else
            {
                var sheets = _service.GetSheetNames(path);
                var sheet = sheets.FirstOrDefault(s => s == SelectedEntityType) ?? sheets.FirstOrDefault();
                (headers, _fileRows) = sheet == null ? (new(), new()) : _service.ReadExcelFile(path, sheet);
            }
            if (_fileRows.Count == 0)
                throw new InvalidOperationException("Fisierul nu contine randuri de importat.");

            ColumnMappings.Clear();
            foreach (var mapping in _service.AutoDetectMappings(headers, SelectedEntityType))
                ColumnMappings.Add(mapping);
            FileName = Path.GetFileName(path);
            StatusMessage = "";
            CurrentStep = 2;
        }

        /// <summary>
        /// Step 2 to 3: validates the rows under the chosen mapping, checks the stores and
        /// products that orders name, and marks the rows that already exist.
        /// </summary>
        [RelayCommand]
        private async Task ValidateAsync()
        {
            try
            {
                var entityType = SelectedEntityType!;
                var rows = _service.ValidateRows(_fileRows, ColumnMappings.ToList(), entityType);
                if (entityType == "Comenzi")
                {
                    var stores = await StoreRepository.GetAllAsync();
                    var products = await ProductRepository.GetAllAsync();
                    ExcelImportService.ValidateOrderReferences(rows,
                        stores.Select(s => (s.Name, s.Id)).ToList(), products.Select(p => (p.Name, p.Id)).ToList());
                }
                await _service.DetectDuplicatesAsync(rows, entityType, CancellationToken.None);

                Rows.Clear();
                foreach (var row in rows)
                    Rows.Add(row);
                ValidCount = rows.Count(r => r.Status == RowStatus.Valid);
                ErrorCount = rows.Count(r => r.Status == RowStatus.Error);
                DuplicateCount = rows.Count(r => r.Status == RowStatus.Duplicate);
                StatusMessage = "";
                CurrentStep = 3;
            }
            catch (Exception ex)
            {
                Log.Error(ex, "[ExcelImport] Validation failed");
                StatusMessage = "Eroare la validare: " + ex.Message;
            }
        }

        /// <summary>
        /// Step 3 to 4. Everything created or overwritten goes into the rollback log, also when
        /// the import is cancelled part way.
        /// </summary>
        [RelayCommand]
        private async Task ImportAsync()
        {
            _rollbackLog = new ImportRollbackLog();
            _importCts = new CancellationTokenSource();
            IsImporting = true;
            Progress = 0;
            try
            {
                var (imported, skipped, errors) = await _service.ImportBatchAsync(Rows.ToList(), SelectedEntityType!,
                    ColumnMappings.ToList(), _rollbackLog, new Progress<double>(p => Progress = p), _importCts.Token);
                (ImportedCount, SkippedCount, ImportErrorCount) = (imported, skipped, errors);
                StatusMessage = "";
            }
            catch (OperationCanceledException)
            {
                ImportedCount = _rollbackLog.CreatedEntities.Count + _rollbackLog.OverwrittenEntities.Count;
                StatusMessage = "Importul a fost oprit; ce s-a importat pana atunci poate fi anulat.";
            }
            catch (Exception ex)
            {
                Log.Error(ex, "[ExcelImport] Import failed");
                StatusMessage = "Eroare la import: " + ex.Message;
            }
            finally
            {
                IsImporting = false;
                CanUndo = _rollbackLog.CreatedEntities.Count + _rollbackLog.OverwrittenEntities.Count > 0;
                CurrentStep = 4;
            }
        }

        [RelayCommand]
        private void CancelImport() => _importCts?.Cancel();

        /// <summary>
        /// Deletes what the import created and restores what it overwrote.
        /// </summary>
        [RelayCommand]
        private async Task UndoAsync()
        {
            CanUndo = false;
            await _service.RollbackAsync(_rollbackLog, CancellationToken.None);
            StatusMessage = "Importul a fost anulat.";
        }
    }
}
