/*
 * Hosts ExcelPreviewViewModel for the given routes and products, the shift that is current when
 * the window opens, and the shared export settings service. Change handlers on each route item and
 * on the view model keep the preview current. Save closes the window with DialogResult true only
 * when FinalizeExport accepts the selection, and the caller then exports through the same view
 * model.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using Aplicactie_brutarie.Data;
using Aplicactie_brutarie.ViewModels;

namespace Aplicactie_brutarie
{
    /// <summary>
    /// Preview of a route's draft orders as the Excel export lays them out; saving keeps the
    /// chosen options for the next export.
    /// </summary>
    public partial class ExcelPreviewWindow : Window
    {
        /// <summary>
        /// Only a change to one of these properties triggers RefreshFromCache; the handler below
        /// ignores changes to any other view-model property.
        /// </summary>
        private static readonly HashSet<string> OptionNames = new()
        {
            nameof(ExcelPreviewViewModel.StoresAsColumns), nameof(ExcelPreviewViewModel.ShowDate),
            nameof(ExcelPreviewViewModel.ShowTotal), nameof(ExcelPreviewViewModel.ShowPrice),
            nameof(ExcelPreviewViewModel.HideZeroProducts), nameof(ExcelPreviewViewModel.BlankForZero),
            nameof(ExcelPreviewViewModel.BoldHeaders), nameof(ExcelPreviewViewModel.ShowBorders),
            nameof(ExcelPreviewViewModel.FreezeHeaderRow), nameof(ExcelPreviewViewModel.FontSize),
            nameof(ExcelPreviewViewModel.IsLandscape)
        };

        private readonly ExcelPreviewViewModel _viewModel;

        public ExcelPreviewViewModel ViewModel => _viewModel;

        public ExcelPreviewWindow(List<Route> routes, List<Product> products)
        {
            InitializeComponent();
            // The shift is read once here, so the preview keeps the shift that was current when
            // the window opened.
            _viewModel = new ExcelPreviewViewModel(ExcelExportSettingsService.Instance, routes, null, products, OrderRepository.CurrentShift);
            DataContext = _viewModel;

            // A route change reloads the orders; an option change only rebuilds the table.
            foreach (var route in _viewModel.RouteItems)
                route.PropertyChanged += async (_, _) => await _viewModel.RefreshPreviewAsync();
            _viewModel.PropertyChanged += (_, e) =>
            {
                // A null property name becomes the empty string, which is not in the set, so it is
                // ignored.
                if (OptionNames.Contains(e.PropertyName ?? "")) _viewModel.RefreshFromCache();
            };
        }

        private async void SelectAll_Click(object sender, RoutedEventArgs e)
        {
            _viewModel.SelectAllRoutes();
            // After every route is selected the preview is refreshed once more here;
            // DeselectAll_Click makes no such call.
            await _viewModel.RefreshPreviewAsync();
        }

        private void DeselectAll_Click(object sender, RoutedEventArgs e) => _viewModel.DeselectAllRoutes();

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            // FinalizeExport returns false when no route is selected, and the window then stays
            // open.
            if (!_viewModel.FinalizeExport())
            {
                MessageBox.Show("Selectati cel putin un traseu.", "Export Excel", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            DialogResult = true;
            Close();
        }
    }
}
