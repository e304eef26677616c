/*
 * Holds one column's key, display name and visibility flag; only visibility changes raise change
 * notifications.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace Aplicactie_brutarie.ViewModels
{
    public partial class ColumnManagerItem : ObservableObject
    {
        public string Key { get; set; } = "";
        
        [ObservableProperty]
        private bool _isVisible = true;
        
        public string DisplayName { get; set; } = "";
    }
}
