using System;
using System.IO;
using System.Text.Json;
using Aplicactie_brutarie.Data.Interfaces;
using Serilog;

namespace Aplicactie_brutarie.Data
{
    /// <summary>
    /// The Excel export settings, kept as excel_export_settings.json in the per-user folder beside
    /// zebra_printer.txt. A missing or unreadable file gives the defaults.
    /// </summary>
    public sealed class ExcelExportSettingsService : IExcelExportSettingsService
    {
        private static readonly ExcelExportSettingsService _instance = new();
        public static ExcelExportSettingsService Instance => _instance;

        private ExcelExportSettings? _cached;

        private ExcelExportSettingsService() { }

        private static string FilePath => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "GestHub", "excel_export_settings.json");

        public ExcelExportSettings Load()
        {
            if (_cached != null) return _cached;
            try
            {
                if (File.Exists(FilePath))
                    _cached = JsonSerializer.Deserialize<ExcelExportSettings>(File.ReadAllText(FilePath));
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "[ExcelExportSettings] Could not read {Path}; using the defaults", FilePath);
            }
            return _cached ??= new ExcelExportSettings();
        }

        public void Save(ExcelExportSettings settings)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(settings, new JsonSerializerOptions { WriteIndented = true }));
            _cached = settings;
        }

        /// <summary>
        /// Drops the cached copy, so the next Load reads the file again.
        /// </summary>
        public void Reload() => _cached = null;
    }
}
