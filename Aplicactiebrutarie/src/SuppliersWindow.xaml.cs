/*
 * A window that lists suppliers with a text search and add, edit and delete actions. On load, and
 * after each successful change, the full list is fetched from SupplierRepository into
 * _allSuppliers. ApplyFilter then builds the grid contents from that cached list and the search
 * text, so typing filters without another repository call. Add and edit open SupplierEditDialog
 * modally and reload only when it returns true, while delete asks for confirmation first. Each
 * handler catches its own exceptions and shows them in a message box.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Aplicactie_brutarie.Data;
using Aplicactie_brutarie.Helpers;

namespace Aplicactie_brutarie
{
    public partial class SuppliersWindow : Window
    {
        /// <summary>
        /// Starts empty so ApplyFilter can run before the first load completes.
        /// </summary>
        private List<Supplier> _allSuppliers = new();

        public SuppliersWindow()
        {
            InitializeComponent();
            BorderlessResizeHelper.Enable(this);
            Loaded += SuppliersWindow_Loaded;
        }

        /// <summary>
        /// LoadSuppliersAsync catches its own errors, so this async void handler does not throw.
        /// </summary>
        private async void SuppliersWindow_Loaded(object sender, RoutedEventArgs e)
        {
            await LoadSuppliersAsync();
        }

        private async Task LoadSuppliersAsync()
        {
            try
            {
                // If the fetch fails, the previous cached list and grid contents remain.
                _allSuppliers = await SupplierRepository.GetAllAsync();
                ApplyFilter();
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Eroare la incarcarea furnizorilor:\n\n{ex.Message}", "Eroare",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void ApplyFilter()
        {
            // The null-conditional operators let this run even when SearchBox or SearchPlaceholder
            // is not yet assigned.
            var term = SearchBox?.Text?.Trim() ?? "";
            IEnumerable<Supplier> filtered = _allSuppliers;
            if (!string.IsNullOrWhiteSpace(term))
            {
                // Both sides are lowered with the invariant culture, so matching ignores case. For
                // example, "ro12" matches a Cui of "RO1234". A null Name or Cui counts as no
                // match.
                var lower = term.ToLowerInvariant();
                filtered = _allSuppliers.Where(s =>
                    (s.Name?.ToLowerInvariant().Contains(lower) ?? false) ||
                    (s.Cui?.ToLowerInvariant().Contains(lower) ?? false));
            }

            // Materialized once so that the grid and the count share the same snapshot.
            var list = filtered.ToList();
            SuppliersGrid.ItemsSource = list;
            // Exactly 1 gives the singular form, and any other count, including 0, gives the
            // plural.
            StatusText.Text = list.Count == 1 ? "1 furnizor" : $"{list.Count} furnizori";
            // The placeholder checks the untrimmed text, so a box holding only spaces hides the
            // placeholder yet still shows the full list.
            if (SearchPlaceholder != null)
                SearchPlaceholder.Visibility = string.IsNullOrEmpty(SearchBox?.Text)
                    ? Visibility.Visible : Visibility.Collapsed;
        }

        private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            ApplyFilter();
        }

        private async void AddButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var dialog = new SupplierEditDialog { Owner = this };
                // ShowDialog blocks until the dialog closes. Cancel or closing the window returns
                // false or null, which skips the reload.
                if (dialog.ShowDialog() == true)
                    await LoadSuppliersAsync();
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Eroare la adaugarea furnizorului:\n\n{ex.Message}", "Eroare",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private async void EditButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Editing needs a selected Supplier row, and the user is warned if there is none.
                if (SuppliersGrid.SelectedItem is not Supplier sup)
                {
                    MessageBox.Show("Selectati un furnizor din lista.", "Atentie",
                        MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                var dialog = new SupplierEditDialog(sup) { Owner = this };
                if (dialog.ShowDialog() == true)
                    await LoadSuppliersAsync();
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Eroare la editarea furnizorului:\n\n{ex.Message}", "Eroare",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private async void DeleteButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (SuppliersGrid.SelectedItem is not Supplier sup)
                {
                    MessageBox.Show("Selectati un furnizor din lista.", "Atentie",
                        MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                // Only Yes proceeds. The reload afterwards keeps the current search text, because
                // ApplyFilter runs again.
                if (MessageBox.Show($"Sigur doriti sa dezactivati furnizorul \"{sup.Name}\"?",
                    "Confirmare", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                {
                    // The reload only happens if DeleteAsync finishes without throwing.
                    await SupplierRepository.DeleteAsync(sup.Id);
                    await LoadSuppliersAsync();
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Eroare la stergerea furnizorului:\n\n{ex.Message}", "Eroare",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private async void SuppliersGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            try
            {
                // With no selected supplier this returns silently, unlike the Edit button, which
                // shows a warning.
                if (SuppliersGrid.SelectedItem is not Supplier sup) return;
                var dialog = new SupplierEditDialog(sup) { Owner = this };
                if (dialog.ShowDialog() == true)
                    await LoadSuppliersAsync();
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Eroare la editarea furnizorului:\n\n{ex.Message}", "Eroare",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}
