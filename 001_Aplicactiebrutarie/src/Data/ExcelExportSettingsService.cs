using System;
using Aplicactie_brutarie.Data.Interfaces;

namespace Aplicactie_brutarie.Data
{
    public sealed class ExcelExportSettingsService : IExcelExportSettingsService
    {
        public static ExcelExportSettingsService Instance => throw new NotImplementedException();

        public ExcelExportSettings Load() => throw new NotImplementedException();

        public void Save(ExcelExportSettings settings) => throw new NotImplementedException();

        public void Reload() => throw new NotImplementedException();
    }
}
