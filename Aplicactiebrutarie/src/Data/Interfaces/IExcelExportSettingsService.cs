/*
 * Loads, saves and reloads the ExcelExportSettings used for Excel export.
 */
namespace Aplicactie_brutarie.Data.Interfaces
{
    public interface IExcelExportSettingsService
    {
        ExcelExportSettings Load();
        void Save(ExcelExportSettings settings);
        void Reload();
    }
}
