/*
 * Edits one NIR: a header with supplier, invoice and reception data, plus a grid of received
 * lines, each tied to an ingredient, a TVA rate, box packaging and an expiry date. The constructor
 * fills the form from an existing NIR, then Window_Loaded fetches suppliers, ingredients and TVA
 * rates and clears _isLoading, which the row handlers check before writing to a row. Saving
 * creates or updates the NIR on the server and copies back the line ids. Confirm needs those ids
 * to send box quantities and match returned lot codes. The status (draft, confirmed, cancelled)
 * decides which buttons show and whether the form is read-only.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Win32;
using Aplicactie_brutarie.Data;
using Aplicactie_brutarie.Helpers;
using Aplicactie_brutarie.Services;

namespace Aplicactie_brutarie
{
    public partial class NirEditWindow : Window
    {
        /// <summary>
        /// The NIR passed to the constructor, or null when a new one is being created.
        /// </summary>
        private readonly NirModel? _editing;
        /// <summary>
        /// Bound to the grid; it holds every row the user adds, but only rows with an ingredient
        /// chosen are sent to the server.
        /// </summary>
        private readonly ObservableCollection<NirItemModel> _items = new ObservableCollection<NirItemModel>();
        private List<Supplier> _suppliers = new List<Supplier>();
        private List<IngredientModel> _ingredients = new List<IngredientModel>();
        /// <summary>
        /// Used until Window_Loaded replaces it with the rates from Settings.
        /// </summary>
        private List<decimal> _tvaRates = new List<decimal> { 9m, 19m };
        /// <summary>
        /// Fixed in the constructor: true only when an existing NIR has any status other than
        /// "draft".
        /// </summary>
        private readonly bool _isReadonly;
        /// <summary>
        /// Zero means the NIR has not been created on the server yet. Print uses this to refuse an
        /// unsaved NIR, and Save uses it to choose between create and update.
        /// </summary>
        private int _currentNirId = 0;
        /// <summary>
        /// Null until the server assigns a number; file names and the number box fall back to
        /// _currentNirId when it is null.
        /// </summary>
        private string? _currentNirNumber;

        /// <summary>
        /// Set after any successful save, confirm or cancel, so the caller can tell whether the NIR
        /// changed.
        /// </summary>
        public bool Saved { get; private set; } = false;
        /// <summary>
        /// Starts true so the selection and date handlers ignore the events raised while the rows
        /// and combos are first bound; Window_Loaded clears it on success and on failure alike.
        /// </summary>
        private bool _isLoading = true;

        /// <summary>
        /// Fills the form from an existing NIR, or leaves it blank with today's dates for a new
        /// one.
        /// </summary>
        public NirEditWindow(NirModel? existing = null)
        {
            InitializeComponent();
            BorderlessResizeHelper.Enable(this);
            _editing = existing;
            // A new NIR (existing == null) is always editable.
            _isReadonly = existing != null && existing.status != "draft";

            ItemsGrid.ItemsSource = _items;

            // Set default dates
            DpReceptionDate.SelectedDate = DateTime.Today;
            DpInvoiceDate.SelectedDate = DateTime.Today;

            if (_editing != null)
            {
                _currentNirId = _editing.id;
                _currentNirNumber = _editing.NirNumber;
                HeaderTitle.Text = $"NIR #{_editing.NirNumber}";
                TbNirNumber.Text = _editing.NirNumber;

                // TryParse uses the current culture; when a stored date does not parse, the picker
                // keeps today's date.
                if (DateTime.TryParse(_editing.ReceptionDate, out var rd)) DpReceptionDate.SelectedDate = rd;
                if (DateTime.TryParse(_editing.InvoiceDate, out var id)) DpInvoiceDate.SelectedDate = id;
                TbInvoiceNumber.Text = _editing.InvoiceNumber ?? "";
                TbReceivedBy.Text = _editing.ReceivedBy ?? "";
                TbNotes.Text = _editing.notes ?? "";

                foreach (var item in _editing.items)
                    _items.Add(item);

                // Only an existing NIR sets the status badge and buttons here; a new NIR keeps
                // what the window markup defines until it is confirmed.
                UpdateStatusDisplay(_editing.status);
                UpdateButtonVisibility(_editing.status);
            }

            if (_isReadonly)
                SetReadonlyMode();
        }

        private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove only works while the left button is held, so the check guards it.
            if (e.LeftButton == MouseButtonState.Pressed)
                DragMove();
        }

        private void CloseWindow(object sender, RoutedEventArgs e) => Close();

        private async void Window_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                // Both requests start before either is awaited, so they run at the same time.
                var suppliersTask = SupplierRepository.GetAllAsync();
                var ingredientsTask = ApiHttp.GetAsync<List<IngredientModel>>("/api/ingredients");

                // If either request fails, WhenAll rethrows and the catch below shows the error,
                // leaving the lists as they were.
                await Task.WhenAll(suppliersTask, ingredientsTask);

                // Reading Result here does not block, because WhenAll has already completed both
                // tasks.
                _suppliers = suppliersTask.Result;
                _ingredients = ingredientsTask.Result ?? new List<IngredientModel>();
                _tvaRates = Settings.LoadTvaRates();
                // The rows were built before the lists arrived; rebuilding them re-attaches each
                // row's combos to the loaded ingredients and rates.
                ItemsGrid.Items.Refresh();

                CbSupplier.ItemsSource = _suppliers;

                // Select supplier if editing
                if (_editing != null && _editing.SupplierId > 0)
                {
                    // Matched by id because the stored NIR carries only SupplierId, not the
                    // Supplier object in the list.
                    var supplier = _suppliers.FirstOrDefault(s => s.Id == _editing.SupplierId);
                    if (supplier != null)
                        CbSupplier.SelectedItem = supplier;
                }

                RecalcTotals();
                _isLoading = false;
            }
            catch (Exception ex)
            {
                // Cleared here too, so row edits still work after a failed load.
                _isLoading = false;
                MessageBox.Show($"Eroare la incarcarea datelor:\n\n{ex.Message}", "Eroare", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Opens the supplier dialog and, if a supplier was saved, reloads the whole list and
        /// selects the new entry by the id the dialog returns.
        /// </summary>
        private async void AddSupplier_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new SupplierEditDialog { Owner = this };
            if (dialog.ShowDialog() == true)
            {
                if (dialog.SavedSupplierId != null)
                {
                    try
                    {
                        // The whole list is fetched again rather than appending, so the combo
                        // shows the server's current suppliers.
                        _suppliers = await SupplierRepository.GetAllAsync();
                        CbSupplier.ItemsSource = _suppliers;
                        var newSupplier = _suppliers.FirstOrDefault(s => s.Id == dialog.SavedSupplierId.Value);
                        if (newSupplier != null)
                            CbSupplier.SelectedItem = newSupplier;
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show($"Eroare la reincarcarea furnizorilor:\n\n{ex.Message}", "Eroare", MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                }
            }
        }

        /// <summary>
        /// Runs each time a row's ingredient combo is created, including after each Items.Refresh,
        /// so every combo shares the current _ingredients list and shows the row's saved
        /// ingredient.
        /// </summary>
        private void IngredientCombo_Loaded(object sender, RoutedEventArgs e)
        {
            if (sender is ComboBox combo)
            {
                combo.ItemsSource = _ingredients;
                var item = combo.DataContext as NirItemModel;
                // Rows with IngredientId 0 (new rows) are left with no selection.
                if (item != null && item.IngredientId > 0)
                {
                    var ingredient = _ingredients.FirstOrDefault(i => i.Id == item.IngredientId);
                    if (ingredient != null)
                        combo.SelectedItem = ingredient;
                }
            }
        }

        /// <summary>
        /// Copies the chosen ingredient's id, name and unit into the row, fills its packaging from
        /// the supplier's saved default, then commits and refreshes the row.
        /// </summary>
        private async void IngredientCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_isLoading) return;

            try
            {
                if (sender is ComboBox combo)
                {
                    var ingredient = combo.SelectedItem as IngredientModel;
                    if (ingredient != null)
                    {
                        var item = combo.DataContext as NirItemModel;
                        // DataContext can be missing for a combo in an editing cell; the grid's
                        // current row is used instead.
                        if (item == null)
                        {
                            item = ItemsGrid.CurrentItem as NirItemModel;
                        }
                        if (item == null) return;

                        item.IngredientId = ingredient.Id;
                        item.IngredientName = ingredient.Name;
                        item.unit = ingredient.Unit;

                        // Awaited before the commit so the box quantity and label found on the
                        // server are in the row when it is redrawn.
                        await TryLoadPackagingDefaultAsync(item);

                        if (ItemsGrid.CommitEdit(DataGridEditingUnit.Row, true))
                        {
                            // Refresh rebuilds the rows so the other cells show the values just
                            // written to the item.
                            ItemsGrid.Items.Refresh();
                        }
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Fills BoxQty and BoxUnitLabel from the packaging default stored for this supplier and
        /// ingredient pair.
        /// </summary>
        private async Task TryLoadPackagingDefaultAsync(NirItemModel item)
        {
            try
            {
                var supplier = CbSupplier.SelectedItem as Supplier;
                // Nothing is looked up until a supplier is chosen, so an ingredient picked before
                // the supplier gets no default.
                if (supplier == null || item.IngredientId <= 0) return;

                var packaging = await NirRepository.GetPackagingDefaultAsync(supplier.Id, item.IngredientId);
                // A missing default or a BoxQty of zero or less leaves the row's own values
                // untouched; a failed request is ignored the same way.
                if (packaging != null && packaging.BoxQty > 0)
                {
                    item.BoxQty = packaging.BoxQty;
                    item.BoxUnitLabel = packaging.BoxUnitLabel;
                }
            }
            catch { }
        }

        /// <summary>
        /// Fills a row's TVA combo with the loaded rates and selects the row's rate, or the last
        /// rate in the list when the row's rate is not among them.
        /// </summary>
        private void TvaCombo_Loaded(object sender, RoutedEventArgs e)
        {
            if (sender is ComboBox combo)
            {
                // Cleared first because the combo is loaded again after each grid refresh and
                // would otherwise collect duplicate rates.
                combo.Items.Clear();
                foreach (var rate in _tvaRates)
                    combo.Items.Add(rate);

                var item = combo.DataContext as NirItemModel;
                // With the default list {9, 19}, a row with rate 5 gets 19 selected; once loading
                // is over, that selection raises TvaCombo_SelectionChanged, which writes 19 into
                // the row.
                if (item != null && _tvaRates.Contains(item.TvaRate))
                    combo.SelectedItem = item.TvaRate;
                else if (_tvaRates.Count > 0)
                    combo.SelectedItem = _tvaRates.Last();
            }
        }

        /// <summary>
        /// Writes the chosen rate into the row and recomputes the totals, as the TVA sum depends on
        /// each row's rate.
        /// </summary>
        private void TvaCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_isLoading) return;

            try
            {
                if (sender is ComboBox combo)
                {
                    // The pattern test skips the null selection raised when TvaCombo_Loaded clears
                    // the items.
                    if (combo.SelectedItem is decimal tva)
                    {
                        var item = combo.DataContext as NirItemModel;
                        if (item == null)
                        {
                            item = ItemsGrid.CurrentItem as NirItemModel;
                        }
                        if (item == null) return;

                        item.TvaRate = tva;
                        RecalcTotals();
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Shows the row's stored ExpiryDate in its picker; a missing or unparsable value leaves
        /// the picker empty.
        /// </summary>
        private void ExpiryDatePicker_Loaded(object sender, RoutedEventArgs e)
        {
            if (sender is DatePicker dp)
            {
                var item = dp.DataContext as NirItemModel;
                if (item == null)
                {
                    item = ItemsGrid.CurrentItem as NirItemModel;
                }
                if (item != null && DateTime.TryParse(item.ExpiryDate, out var date))
                {
                    dp.SelectedDate = date;
                }
            }
        }

        /// <summary>
        /// Stores the chosen expiry date on the row as yyyy-MM-dd together with its ISO week label.
        /// </summary>
        private void ExpiryDate_Changed(object sender, SelectionChangedEventArgs e)
        {
            if (_isLoading) return;

            try
            {
                if (sender is DatePicker dp)
                {
                    if (dp.SelectedDate.HasValue)
                    {
                        var item = dp.DataContext as NirItemModel;
                        if (item == null)
                        {
                            item = ItemsGrid.CurrentItem as NirItemModel;
                        }
                        if (item == null) return;

                        var date = dp.SelectedDate.Value;
                        item.ExpiryDate = date.ToString("yyyy-MM-dd");
                        // The year comes from ISOWeek.GetYear, not date.Year, because the last
                        // days of December can fall in week 1 of the next ISO year and the first
                        // days of January in the last week of the year before.
                        int weekYear = ISOWeek.GetYear(date);
                        int weekNum = ISOWeek.GetWeekOfYear(date);
                        // D2 pads the week, so week 7 of 2025 gives "2025-S07".
                        item.ExpiryWeek = $"{weekYear}-S{weekNum:D2}";

                        // Skipped while the grid is not loaded yet, when committing and refreshing
                        // its rows is not possible.
                        if (ItemsGrid.IsLoaded)
                        {
                            ItemsGrid.CommitEdit(DataGridEditingUnit.Row, true);
                            ItemsGrid.Items.Refresh();
                        }
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// The new row has IngredientId 0, so it is not saved until an ingredient is picked.
        /// </summary>
        private void AddItem_Click(object sender, RoutedEventArgs e)
        {
            _items.Add(new NirItemModel
            {
                TvaRate = 19,
                InvoiceQty = 0,
                ReceivedQty = 0,
                UnitPrice = 0
            });
        }

        private void RemoveItem_Click(object sender, RoutedEventArgs e)
        {
            // Rows of a NIR opened as non-draft cannot be removed.
            if (_isReadonly) return;
            if (sender is FrameworkElement fe && fe.DataContext is NirItemModel item)
            {
                _items.Remove(item);
                RecalcTotals();
            }
        }

        /// <summary>
        /// When the box quantity column leaves edit mode with a positive number, offers to store it
        /// as the supplier's default for that ingredient; after any cell edit it recomputes the
        /// totals.
        /// </summary>
        private void ItemsGrid_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
        {
            // The column is found by its header text, so renaming that header in the markup
            // disables the prompt.
            if (e.Column.Header as string == "Cant/cutie" && e.EditingElement is TextBox tb)
            {
                var item = e.Row.Item as NirItemModel;
                if (item != null)
                {
                    // The text is read now, while the editing TextBox still holds it; the deferred
                    // action below runs after the edit has been committed.
                    var newText = tb.Text;
                    Dispatcher.BeginInvoke(new Action(async () =>
                    {
                        // NumberStyles.Any with the current culture accepts the user's own decimal
                        // separator; zero, negatives, text that does not parse and rows without an
                        // ingredient give no prompt.
                        if (decimal.TryParse(newText, NumberStyles.Any, CultureInfo.CurrentCulture, out var boxQty) && boxQty > 0 && item.IngredientId > 0)
                        {
                            var supplier = CbSupplier.SelectedItem as Supplier;
                            if (supplier != null)
                            {
                                var result = MessageBox.Show(
                                    $"Salvez {boxQty} ca default pentru \"{item.IngredientName}\" de la \"{supplier.Name}\"?",
                                    "Salvare default ambalare",
                                    MessageBoxButton.YesNo,
                                    MessageBoxImage.Question);

                                if (result == MessageBoxResult.Yes)
                                {
                                    try
                                    {
                                        // Stores the row's current BoxUnitLabel along with the new
                                        // quantity.
                                        await NirRepository.SavePackagingDefaultAsync(supplier.Id, item.IngredientId, boxQty, item.BoxUnitLabel);
                                    }
                                    catch (Exception ex)
                                    {
                                        MessageBox.Show($"Eroare la salvarea default-ului:\n{ex.Message}", "Eroare", MessageBoxButton.OK, MessageBoxImage.Warning);
                                    }
                                }
                            }
                        }
                    }), System.Windows.Threading.DispatcherPriority.Background);
                }
            }
            // Deferred to Background priority so it runs after the grid has written the edited
            // value into the row; run at once, it would total the old value.
            Dispatcher.BeginInvoke(new Action(RecalcTotals), System.Windows.Threading.DispatcherPriority.Background);
        }

        /// <summary>
        /// Sums each row's Value and Value * TvaRate / 100 and shows the sums and their total to
        /// two decimals; rows with 100 at 19 and 50 at 9 give 150.00, 23.50 and 173.50.
        /// </summary>
        private void RecalcTotals()
        {
            decimal totalValue = _items.Sum(i => i.Value);
            decimal totalTva = _items.Sum(i => i.Value * i.TvaRate / 100);
            TbTotalValue.Text = $"{totalValue:N2} RON";
            TbTotalTva.Text = $"{totalTva:N2} RON";
            TbTotal.Text = $"{(totalValue + totalTva):N2} RON";
        }

        private async void SaveDraft_Click(object sender, RoutedEventArgs e)
        {
            await SaveDraftAsync();
        }

        /// <summary>
        /// Checks the form, then creates or updates the NIR and copies the server's line ids onto
        /// the rows; returns false on a validation failure or a server error, which lets
        /// Confirm_Click stop.
        /// </summary>
        private async Task<bool> SaveDraftAsync()
        {
            var supplier = CbSupplier.SelectedItem as Supplier;
            // Checks run in order (supplier, invoice number, at least one row with an ingredient),
            // and only the first failure is shown.
            if (supplier == null) { MessageBox.Show("Selectati un furnizor.", "Validare", MessageBoxButton.OK, MessageBoxImage.Warning); return false; }
            if (string.IsNullOrWhiteSpace(TbInvoiceNumber.Text)) { MessageBox.Show("Introduceti numarul facturii.", "Validare", MessageBoxButton.OK, MessageBoxImage.Warning); return false; }
            if (!_items.Any(i => i.IngredientId > 0)) { MessageBox.Show("Adaugati cel putin un produs cu ingredient selectat.", "Validare", MessageBoxButton.OK, MessageBoxImage.Warning); return false; }

            var model = BuildNirModel(supplier);

            try
            {
                BtnSaveDraft.IsEnabled = false;
                BtnSaveDraft.Content = "Se salveaza...";

                // Once a NIR has been created, each later save is an update of the same id.
                if (_currentNirId > 0)
                {
                    await NirRepository.UpdateAsync(_currentNirId, model);
                }
                else
                {
                    model.items = _items.Where(i => i.IngredientId > 0).ToList();
                    var result = await NirRepository.CreateAsync(model);
                    _currentNirId = result.Id;
                    _currentNirNumber = result.NirNumber;
                    // The id stands in for the number when the server returns no number.
                    TbNirNumber.Text = _currentNirNumber ?? _currentNirId.ToString();
                    HeaderTitle.Text = $"NIR #{_currentNirNumber}";
                }
                // The rows take the ids the platform gave their lines, in the order they were sent,
                // so Confirm can send their box quantities and set their lot codes.
                var saved = await NirRepository.GetByIdAsync(_currentNirId);
                var sent = _items.Where(i => i.IngredientId > 0).ToList();
                // Ids are copied by position, so this relies on the server returning the lines in
                // the order they were sent; if the counts differ, only the shorter prefix is
                // paired, and nothing is paired when the fetch returns null.
                for (int i = 0; saved != null && i < sent.Count && i < saved.items.Count; i++)
                    sent[i].id = saved.items[i].id;

                Saved = true;
                MessageBox.Show("NIR salvat ca ciorna.", "Succes", MessageBoxButton.OK, MessageBoxImage.Information);
                return true;
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Eroare la salvarea NIR-ului:\n\n{ex.Message}", "Eroare", MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }
            finally
            {
                // Runs after every outcome, including the early success return, so the button is
                // always restored.
                BtnSaveDraft.IsEnabled = true;
                BtnSaveDraft.Content = "Salveaza Draft";
            }
        }

        /// <summary>
        /// Saves, asks for confirmation, then confirms the NIR with any box quantities, stores the
        /// returned lot codes on their rows and locks the form.
        /// </summary>
        private async void Confirm_Click(object sender, RoutedEventArgs e)
        {
            // The NIR is saved first, so the edits made since the last save are what is confirmed.
            if (!await SaveDraftAsync())
                return;

            var result = MessageBox.Show(
                "Confirmati NIR-ul? Aceasta actiune va incarca stocul.",
                "Confirmare NIR", MessageBoxButton.YesNo, MessageBoxImage.Question);

            if (result != MessageBoxResult.Yes) return;

            try
            {
                BtnConfirm.IsEnabled = false;
                BtnConfirm.Content = "Se confirma...";

                var boxQtys = new Dictionary<int, decimal>();
                // Only rows with a server id can be matched on the server; rows without an
                // ingredient are not sent, so they have none.
                foreach (var item in _items.Where(i => i.id > 0 && i.BoxQty.HasValue && i.BoxQty.Value > 0))
                {
                    // Keyed by the server line id; a row without an ingredient never gets an id
                    // and so is never sent here.
                    boxQtys[item.id] = item.BoxQty!.Value;
                }

                NirConfirmResult? confirmResult;
                // The overload without quantities is used when no row has a positive box quantity.
                if (boxQtys.Count > 0)
                    confirmResult = await NirRepository.ConfirmAsync(_currentNirId, boxQtys);
                else
                    confirmResult = await NirRepository.ConfirmAsync(_currentNirId);

                if (confirmResult != null && confirmResult.success)
                {
                    string msg = $"NIR confirmat cu succes!\n\nCoduri lot generate:\n";
                    if (confirmResult.LotCodes != null && confirmResult.LotCodes.Count > 0)
                    {
                        foreach (var lot in confirmResult.LotCodes)
                        {
                            msg += $"  - {lot.ingredient}: {lot.LotCode}\n";
                            // Lot codes are matched to rows by the line id the save copied back;
                            // codes for lines with no matching row are listed in the message but
                            // stored on no row.
                            var item = _items.FirstOrDefault(i => i.id == lot.ItemId);
                            if (item != null)
                                item.LotCode = lot.LotCode;
                        }
                    }
                    MessageBox.Show(msg, "NIR Confirmat", MessageBoxButton.OK, MessageBoxImage.Information);

                    UpdateStatusDisplay("confirmed");
                    UpdateButtonVisibility("confirmed");
                    // Locks the header and grid now, though _isReadonly stays as it was set in the
                    // constructor.
                    SetReadonlyMode();

                    if (ItemsGrid.IsLoaded)
                    {
                        ItemsGrid.CommitEdit(DataGridEditingUnit.Row, true);
                        ItemsGrid.Items.Refresh();
                    }
                    Saved = true;
                }
                else
                {
                    // A null result or one without success shows the server's message, or a
                    // generic one when none is given.
                    MessageBox.Show(confirmResult?.message ?? "Eroare necunoscuta la confirmarea NIR-ului.", "Eroare", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Eroare la confirmarea NIR-ului:\n\n{ex.Message}", "Eroare", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                BtnConfirm.IsEnabled = true;
                BtnConfirm.Content = "Confirma NIR";
            }
        }

        /// <summary>
        /// Asks, then cancels the NIR on the server (reversing the stock it loaded, as the prompt
        /// says) and shows the form as cancelled and read-only.
        /// </summary>
        private async void CancelNir_Click(object sender, RoutedEventArgs e)
        {
            var result = MessageBox.Show(
                "Anulati NIR-ul? Aceasta actiune va reversa stocul incarcat.",
                "Anulare NIR", MessageBoxButton.YesNo, MessageBoxImage.Warning);

            if (result != MessageBoxResult.Yes) return;

            try
            {
                BtnCancel.IsEnabled = false;
                BtnCancel.Content = "Se anuleaza...";

                // Uses the current id; the cancel button is shown only for a confirmed NIR, which
                // has been saved.
                await NirRepository.CancelAsync(_currentNirId);

                MessageBox.Show("NIR anulat cu succes. Stocul a fost reversat.", "NIR Anulat", MessageBoxButton.OK, MessageBoxImage.Information);

                UpdateStatusDisplay("cancelled");
                UpdateButtonVisibility("cancelled");
                SetReadonlyMode();
                Saved = true;
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Eroare la anularea NIR-ului:\n\n{ex.Message}", "Eroare", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                BtnCancel.IsEnabled = true;
                BtnCancel.Content = "Anuleaza NIR";
            }
        }

        /// <summary>
        /// Fetches the NIR's labels as ZPL text and sends them to the configured printer, or offers
        /// to save them to a file when no printer address is set.
        /// </summary>
        private async void PrintLabels_Click(object sender, RoutedEventArgs e)
        {
            if (_currentNirId <= 0)
            {
                MessageBox.Show("NIR-ul nu a fost salvat.", "Print Etichete", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            try
            {
                BtnPrintLabels.IsEnabled = false;
                BtnPrintLabels.Content = "Se genereaza...";

                var zplText = await NirRepository.GetLabelsZplAsync(_currentNirId);

                // An empty answer is treated as labels not being available, for example for a NIR
                // that is not confirmed.
                if (string.IsNullOrWhiteSpace(zplText))
                {
                    MessageBox.Show("Nu s-au putut genera etichetele. Verificati ca NIR-ul este confirmat.", "Print Etichete", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                var printerAddress = ZplPrintService.Instance.LoadPrinterAddress();
                if (!string.IsNullOrWhiteSpace(printerAddress))
                {
                    await ZplPrintService.Instance.PrintWithDialogAsync(zplText);
                }
                else
                {
                    var dialogResult = MessageBox.Show(
                        "Imprimanta Zebra nu este configurata.\n\nDoriti sa salvati etichetele ca fisier ZPL?\n(Puteti deschide fisierul cu Labelary.com pentru preview)",
                        "Print Etichete",
                        MessageBoxButton.YesNo,
                        MessageBoxImage.Question);

                    if (dialogResult == MessageBoxResult.Yes)
                    {
                        var saveDialog = new SaveFileDialog
                        {
                            FileName = $"etichete_nir_{_currentNirNumber ?? _currentNirId.ToString()}.zpl",
                            DefaultExt = ".zpl",
                            Filter = "ZPL Files (*.zpl)|*.zpl|Text Files (*.txt)|*.txt"
                        };
                        if (saveDialog.ShowDialog() == true)
                        {
                            File.WriteAllText(saveDialog.FileName, zplText);
                            MessageBox.Show(
                                $"Etichetele au fost salvate:\n{saveDialog.FileName}\n\nDeschideti labelary.com/viewer.html pentru preview online.",
                                "Salvat", MessageBoxButton.OK, MessageBoxImage.Information);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Eroare la generarea etichetelor: {ex.Message}", "Eroare", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                BtnPrintLabels.IsEnabled = true;
                BtnPrintLabels.Content = "Print Etichete";
            }
        }

        /// <summary>
        /// Builds the model sent to the server from the header fields and the rows that have an
        /// ingredient.
        /// </summary>
        private NirModel BuildNirModel(Supplier supplier)
        {
            return new NirModel
            {
                SupplierId = supplier.Id,
                SupplierName = supplier.Name,
                ReceptionDate = DpReceptionDate.SelectedDate?.ToString("yyyy-MM-dd"),
                InvoiceNumber = TbInvoiceNumber.Text.Trim(),
                InvoiceDate = DpInvoiceDate.SelectedDate?.ToString("yyyy-MM-dd"),
                ReceivedBy = TbReceivedBy.Text.Trim(),
                notes = TbNotes.Text.Trim(),
                items = _items.Where(i => i.IngredientId > 0).ToList()
            };
        }

        /// <summary>
        /// Sets the status text, the badge text and their colors for the three known statuses; any
        /// other value leaves the display unchanged.
        /// </summary>
        private void UpdateStatusDisplay(string status)
        {
            switch (status)
            {
                case "draft":
                    TbStatusDisplay.Text = "Ciorna";
                    TbStatusDisplay.Foreground = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#F59E0B"));
                    StatusBadge.Background = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#FEF3C7"));
                    StatusBadgeText.Text = "CIORNA";
                    StatusBadgeText.Foreground = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#92400E"));
                    StatusBadge.Visibility = Visibility.Visible;
                    break;
                case "confirmed":
                    TbStatusDisplay.Text = "Confirmat";
                    TbStatusDisplay.Foreground = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#059669"));
                    StatusBadge.Background = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#D1FAE5"));
                    StatusBadgeText.Text = "CONFIRMAT";
                    StatusBadgeText.Foreground = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#065F46"));
                    StatusBadge.Visibility = Visibility.Visible;
                    break;
                case "cancelled":
                    TbStatusDisplay.Text = "Anulat";
                    TbStatusDisplay.Foreground = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#DC2626"));
                    StatusBadge.Background = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#FEE2E2"));
                    StatusBadgeText.Text = "ANULAT";
                    StatusBadgeText.Foreground = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#991B1B"));
                    StatusBadge.Visibility = Visibility.Visible;
                    break;
            }
        }

        /// <summary>
        /// Shows the actions each status allows: a draft can be saved, confirmed and extended, a
        /// confirmed NIR can be printed or cancelled, and a cancelled one offers none; an unknown
        /// status changes nothing.
        /// </summary>
        private void UpdateButtonVisibility(string status)
        {
            switch (status)
            {
                case "draft":
                    BtnSaveDraft.Visibility = Visibility.Visible;
                    BtnConfirm.Visibility = Visibility.Visible;
                    BtnPrintLabels.Visibility = Visibility.Collapsed;
                    BtnCancel.Visibility = Visibility.Collapsed;
                    BtnAddItem.Visibility = Visibility.Visible;
                    BtnAddSupplier.Visibility = Visibility.Visible;
                    break;
                case "confirmed":
                    BtnSaveDraft.Visibility = Visibility.Collapsed;
                    BtnConfirm.Visibility = Visibility.Collapsed;
                    BtnPrintLabels.Visibility = Visibility.Visible;
                    BtnCancel.Visibility = Visibility.Visible;
                    BtnAddItem.Visibility = Visibility.Collapsed;
                    BtnAddSupplier.Visibility = Visibility.Collapsed;
                    break;
                case "cancelled":
                    BtnSaveDraft.Visibility = Visibility.Collapsed;
                    BtnConfirm.Visibility = Visibility.Collapsed;
                    BtnPrintLabels.Visibility = Visibility.Collapsed;
                    BtnCancel.Visibility = Visibility.Collapsed;
                    BtnAddItem.Visibility = Visibility.Collapsed;
                    BtnAddSupplier.Visibility = Visibility.Collapsed;
                    break;
            }
        }

        /// <summary>
        /// Locks the header fields and the grid and hides the add buttons; the action buttons are
        /// left to UpdateButtonVisibility.
        /// </summary>
        private void SetReadonlyMode()
        {
            CbSupplier.IsEnabled = false;
            TbInvoiceNumber.IsReadOnly = true;
            DpInvoiceDate.IsEnabled = false;
            DpReceptionDate.IsEnabled = false;
            TbReceivedBy.IsReadOnly = true;
            TbNotes.IsReadOnly = true;
            ItemsGrid.IsReadOnly = true;
            BtnAddItem.Visibility = Visibility.Collapsed;
            BtnAddSupplier.Visibility = Visibility.Collapsed;
        }
    }
}
