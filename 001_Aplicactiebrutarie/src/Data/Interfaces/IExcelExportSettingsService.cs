using Aplicactie_brutarie.Data.Interfaces;
using ClosedXML.Excel;

namespace Aplicactie_brutarie.Data.Interfaces
{
    public interface IExcelExportSettingsService
    {
        ExcelExportSettings Load();
        void Save(ExcelExportSettings settings);
        void Reload();
    }
}
