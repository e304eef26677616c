using System;
using System.Collections.ObjectModel;
using System.Windows.Input;
using Aplicactie_brutarie.Data;
using Aplicactie_brutarie.Data.Interfaces;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Aplicactie_brutarie.ViewModels
{
    public partial class ExcelImportViewModel : ObservableObject
    {
        public ExcelImportViewModel(IExcelImportService service) => throw new NotImplementedException();

        public int CurrentStep => throw new NotImplementedException();
        public string? SelectedEntityType => throw new NotImplementedException();
        public bool IsImporting => throw new NotImplementedException();
        public ICommand CancelImportCommand => throw new NotImplementedException();
        public ObservableCollection<ColumnMappingItem> ColumnMappings => throw new NotImplementedException();

        public void LoadFile(string path) => throw new NotImplementedException();

        public void GenerateTemplate(string path) => throw new NotImplementedException();
    }
}
