/*
 * Shows NIR documents filtered by status, supplier and date range, and lets the user create, view,
 * edit and delete them and print their labels. When the window loads it sets a 30-day date range,
 * loads suppliers, then fetches NIRs through NirRepository using whatever the filter controls
 * currently hold. _allNirs keeps the last fetched list, which feeds the grid, the status bar
 * totals and the number shown when confirming a delete. Row buttons carry the NIR id in their Tag,
 * and GetNirIdFromButton reads it. An id of 0 means none was found, and every row action then does
 * nothing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Aplicactie_brutarie.Data;
using Aplicactie_brutarie.Helpers;
using Aplicactie_brutarie.Services;
using Microsoft.Win32;

namespace Aplicactie_brutarie
{
    public partial class NirWindow : Window
    {
        /// <summary>
        /// Replaced as a whole on each successful LoadNirsAsync. If a load fails, the previous
        /// list, grid and status bar stay as they were.
        /// </summary>
        private List<NirModel> _allNirs = new();
        private List<Supplier> _suppliers = new();

        public NirWindow()
        {
            InitializeComponent();
            BorderlessResizeHelper.Enable(this);
        }

        private void Header_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove is only valid while the left button is held, so other buttons pressed on
            // the header are ignored.
            if (e.LeftButton == MouseButtonState.Pressed)
                DragMove();
        }

        private void Close_Click(object sender, RoutedEventArgs e) => Close();

        // ═══════════════════════════════════════════════
        // DATA LOADING
        // ═══════════════════════════════════════════════

        private async void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // The default range runs from 30 days back to today. For example, opening on 10 April
            // gives 11 March to 10 April. The time of day is dropped later, when the dates are
            // formatted.
            DateFrom.SelectedDate = DateTime.Now.AddDays(-30);
            DateTo.SelectedDate = DateTime.Now;
            
            await LoadDataAsync();
        }

        private async Task LoadDataAsync()
        {
            // Suppliers load first so that SupplierFilter already has its first item selected when
            // LoadNirsAsync reads it. If the supplier load fails, SelectedItem stays null,
            // supplierId becomes null, and NIRs still load unfiltered by supplier.
            await LoadSuppliersAsync();
            await LoadNirsAsync();
        }

        private async Task LoadSuppliersAsync()
        {
            try
            {
                _suppliers = await SupplierRepository.GetAllAsync();
                
                // Add "Toti furnizorii" option at top
                var items = new List<object> { new Supplier { Id = 0, Name = "Toti furnizorii" } };
                // The placeholder has Id 0. LoadNirsAsync treats any Id that is not above 0 as no
                // supplier filter.
                items.AddRange(_suppliers);
                
                SupplierFilter.ItemsSource = items;
                SupplierFilter.SelectedIndex = 0;
            }
            catch (Exception ex)
            {
                MessageBox.Show("Eroare la incarcarea furnizorilor:\n\n" + ex.Message, "Eroare",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private async Task LoadNirsAsync()
        {
            try
            {
                // Index 0 is "Toate"; for any later item the filter value is that ComboBoxItem's
                // Tag, so an item without a Tag sends null and behaves like "Toate".
                var status = StatusFilter.SelectedIndex > 0
                    ? (StatusFilter.SelectedItem as ComboBoxItem)?.Tag?.ToString()
                    : null;

                // Both a null selection and the placeholder give null here, which means all
                // suppliers.
                int? supplierId = SupplierFilter.SelectedItem is Supplier supplier && supplier.Id > 0
                    ? supplier.Id
                    : null;

                // Dates are sent as "yyyy-MM-dd" strings. A cleared picker gives null, which
                // leaves that end of the range open.
                var dateFrom = DateFrom.SelectedDate?.ToString("yyyy-MM-dd");
                var dateTo = DateTo.SelectedDate?.ToString("yyyy-MM-dd");

                // The grid is rebound to the new list, and the status bar is recomputed from that
                // same list.
                _allNirs = await NirRepository.GetAllAsync(status, supplierId, dateFrom, dateTo);
                NirGrid.ItemsSource = _allNirs;
                UpdateStatusBar();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Eroare la incarcarea documentelor NIR:\n\n" + ex.Message, "Eroare",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void UpdateStatusBar()
        {
            var count = _allNirs.Count;
            // A count of 1 gives "1 document NIR", while 0 or 3 give "0 documente NIR" or "3
            // documente NIR".
            RecordCount.Text = $"{count} document{(count != 1 ? "e" : "")} NIR";

            // An empty list sums to 0. N2 prints two decimals with the current culture's
            // separators, so 1234.5 becomes "1,234.50" under en-US.
            var total = _allNirs.Sum(n => n.Total);
            TotalValue.Text = $"Total: {total:N2} RON";
        }

        // ═══════════════════════════════════════════════
        // FILTER ACTIONS
        // ═══════════════════════════════════════════════

        private async void Filter_Click(object sender, RoutedEventArgs e)
        {
            await LoadNirsAsync();
        }

        private async void Reset_Click(object sender, RoutedEventArgs e)
        {
            StatusFilter.SelectedIndex = 0;
            // The supplier list is empty when the supplier load failed, so it is only reset when
            // it has items.
            if (SupplierFilter.Items.Count > 0)
                SupplierFilter.SelectedIndex = 0;
            DateFrom.SelectedDate = DateTime.Now.AddDays(-30);
            DateTo.SelectedDate = DateTime.Now;
            await LoadNirsAsync();
        }

        private async void Refresh_Click(object sender, RoutedEventArgs e)
        {
            await LoadNirsAsync();
        }

        // ═══════════════════════════════════════════════
        // NIR ACTIONS
        // ═══════════════════════════════════════════════

        private void NewNir_Click(object sender, RoutedEventArgs e)
        {
            // Passing null opens the editor for a new NIR.
            var editWindow = new NirEditWindow(null) { Owner = this };
            editWindow.ShowDialog();

            // The list reloads only when the editor reports a save. The task is discarded
            // unawaited, and LoadNirsAsync reports its own errors.
            if (editWindow.Saved)
                _ = LoadNirsAsync();
        }

        private void EFactura_Click(object sender, RoutedEventArgs e)
        {
            // Opened modeless and with no owner, and nothing here reloads the list when it closes.
            var win = new EFacturaReceivedWindow();
            win.Show();
        }

        private async void ViewNir_Click(object sender, RoutedEventArgs e)
        {
            // The `is var` pattern always matches, so the real test is nirId > 0.
            if (GetNirIdFromButton(sender) is var nirId && nirId > 0)
            {
                try
                {
                    // The NIR is fetched again by id rather than taken from _allNirs, so the
                    // editor gets the full current record.
                    var nir = await NirRepository.GetByIdAsync(nirId);
                    if (nir == null)
                    {
                        MessageBox.Show("Nu s-a putut incarca NIR-ul.", "Eroare",
                            MessageBoxButton.OK, MessageBoxImage.Warning);
                        return;
                    }
                    
                    var editWindow = new NirEditWindow(nir) { Owner = this };
                    // Unlike EditNir_Click, this handler does not check Saved or reload the list
                    // after the dialog closes.
                    editWindow.ShowDialog();
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Eroare la incarcarea NIR-ului:\n\n" + ex.Message, "Eroare",
                        MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        private async void EditNir_Click(object sender, RoutedEventArgs e)
        {
            if (GetNirIdFromButton(sender) is var nirId && nirId > 0)
            {
                try
                {
                    var nir = await NirRepository.GetByIdAsync(nirId);
                    if (nir == null)
                    {
                        MessageBox.Show("Nu s-a putut incarca NIR-ul.", "Eroare",
                            MessageBoxButton.OK, MessageBoxImage.Warning);
                        return;
                    }
                    
                    var editWindow = new NirEditWindow(nir) { Owner = this };
                    editWindow.ShowDialog();

                    // The reload is awaited inside the try, so a load error is handled by
                    // LoadNirsAsync's own catch rather than this one.
                    if (editWindow.Saved)
                        await LoadNirsAsync();
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Eroare la incarcarea NIR-ului:\n\n" + ex.Message, "Eroare",
                        MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        private async void DeleteNir_Click(object sender, RoutedEventArgs e)
        {
            if (GetNirIdFromButton(sender) is var id && id > 0)
            {
                // The confirmation text uses the cached row's number. If the id is not in
                // _allNirs, the plain id is shown instead, for example "42".
                var nir = _allNirs.FirstOrDefault(n => n.id == id);
                var nirNumber = nir?.NirNumber ?? id.ToString();

                var result = MessageBox.Show(
                    $"Sigur doriti sa stergeti NIR-ul {nirNumber}?\n\n" +
                    "Aceasta actiune este ireversibila.",
                    "Confirmare stergere", 
                    MessageBoxButton.YesNo, 
                    MessageBoxImage.Question);

                // Any answer other than Yes, including closing the box, cancels the delete.
                if (result != MessageBoxResult.Yes) return;

                try
                {
                    // If DeleteAsync throws, no toast is shown and the list is not reloaded.
                    await NirRepository.DeleteAsync(id);
                    ToastService.Success(this, $"NIR {nirNumber} sters cu succes.", 3000);
                    await LoadNirsAsync();
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Eroare la stergerea NIR-ului:\n\n" + ex.Message, "Eroare",
                        MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        // ═══════════════════════════════════════════════
        // PRINT ACTIONS
        // ═══════════════════════════════════════════════

        private async void Labels_Click(object sender, RoutedEventArgs e)
        {
            var nirId = GetNirIdFromButton(sender);
            // Buttons without a usable id Tag are ignored.
            if (nirId <= 0) return;

            try
            {
                // Print labels via ZPL
                var labelsZpl = await NirRepository.GetLabelsZplAsync(nirId);
                
                // A null, empty or whitespace result is treated as generation failure. The message
                // points the user to the NIR's confirmed state.
                if (string.IsNullOrWhiteSpace(labelsZpl))
                {
                    MessageBox.Show("Nu s-au putut genera etichetele.\nVerificati ca NIR-ul este confirmat.", "Etichete",
                        MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // The address is only checked for being non-blank here. The print call itself
                // receives the ZPL and null.
                var printAddress = ZplPrintService.Instance.LoadPrinterAddress();
                if (!string.IsNullOrWhiteSpace(printAddress))
                {
                    await ZplPrintService.Instance.PrintWithDialogAsync(labelsZpl, null);
                }
                else
                {
                    // With no printer configured, the only other output is saving the ZPL text to
                    // a file the user picks.
                    var result = MessageBox.Show(
                        "Imprimanta Zebra nu este configurata.\n\nSalvati etichetele ca fisier ZPL?",
                        "Etichete", MessageBoxButton.YesNo, MessageBoxImage.Question);

                    if (result == MessageBoxResult.Yes)
                    {
                        var saveDlg = new SaveFileDialog
                        {
                            FileName = $"etichete_nir_{nirId}.zpl",
                            DefaultExt = ".zpl",
                            Filter = "ZPL Files (*.zpl)|*.zpl|Text Files (*.txt)|*.txt"
                        };

                        if (saveDlg.ShowDialog() == true)
                        {
                            // Writes the whole ZPL string to the chosen path, replacing any
                            // existing content.
                            File.WriteAllText(saveDlg.FileName, labelsZpl);
                            MessageBox.Show($"Salvat: {saveDlg.FileName}", "Etichete",
                                MessageBoxButton.OK, MessageBoxImage.Information);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Eroare la generarea etichetelor: " + ex.Message, "Eroare",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        // ═══════════════════════════════════════════════
        // HELPERS
        // ═══════════════════════════════════════════════

        private static int GetNirIdFromButton(object sender)
        {
            // Tag may hold an int directly or any other value whose text parses as one. For
            // example, a Tag of "17" gives 17, while "abc" or a missing Tag gives 0.
            if (sender is Button btn && btn.Tag != null)
            {
                if (btn.Tag is int id) return id;
                if (int.TryParse(btn.Tag.ToString(), out var parsedId)) return parsedId;
            }
            return 0;
        }
    }
}
