/*
 * Two checkbox row types for binding; CommunityToolkit generates notifying IsSelected and
 * IsEnabled properties from the marked fields, while the plain properties raise no change
 * notifications.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace Aplicactie_brutarie.ViewModels
{
    public partial class FilterCheckItem : ObservableObject
    {
        public int Id { get; set; }
        public string Name { get; set; } = "";
        public int? RouteId { get; set; }

        [ObservableProperty]
        private bool _isSelected;

        /// <summary>
        /// Starts true, so a new item is enabled until code clears it.
        /// </summary>
        [ObservableProperty]
        private bool _isEnabled = true;
    }

    public partial class ColumnCheckItem : ObservableObject
    {
        public string Key { get; set; } = "";
        public string Label { get; set; } = "";

        [ObservableProperty]
        private bool _isSelected;
    }
}
