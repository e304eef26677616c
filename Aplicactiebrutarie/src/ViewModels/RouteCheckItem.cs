/*
 * Selectable route entry pairing an Id and Name with a selection flag.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace Aplicactie_brutarie.ViewModels
{
    public partial class RouteCheckItem : ObservableObject
    {
        public int Id { get; set; }

        /// <summary>
        /// The toolkit generates a notifying IsSelected property; Id and Name never notify.
        /// </summary>
        [ObservableProperty]
        private bool _isSelected;

        public string Name { get; set; } = "";
    }
}
