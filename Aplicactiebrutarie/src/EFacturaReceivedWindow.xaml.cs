/*
 * Runs the received-invoices screen on top of EFacturaRepository. LoadAsync reads the connection
 * status and fills the grid only while connected. Connect_Click starts the browser authorization
 * and reloads when polling ends. Creating a NIR either opens the new NIR or, when the platform
 * lists unmapped product names, shows a mapping panel. SaveMappings_Click then stores each pick
 * and calls CreateNirAsync again, using the invoice and supplier ids that CreateNirAsync left in
 * the two pending fields.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Aplicactie_brutarie.Data;

namespace Aplicactie_brutarie
{
    /// <summary>
    /// Invoices received through e-Factura: connect the company, list the last days' invoices,
    /// download one, or turn it into a draft NIR.
    /// </summary>
    public partial class EFacturaReceivedWindow : Window
    {
        /// <summary>
        /// One invoice product waiting for the user to pick its ingredient.
        /// </summary>
        private sealed class ProductMapping
        {
            public string ProductName { get; init; } = "";
            /// <summary>
            /// Every row receives the same ingredient list as its choices.
            /// </summary>
            public List<IngredientModel> Ingredients { get; init; } = new();
            /// <summary>
            /// Null until the user picks one, and SaveMappings_Click refuses to save while any row
            /// is still null.
            /// </summary>
            public IngredientModel? Ingredient { get; set; }
        }

        /// <summary>
        /// The invoice whose NIR creation stopped on unmapped products, which SaveMappings_Click
        /// uses to retry the creation.
        /// </summary>
        private string? _pendingAnafId;
        /// <summary>
        /// The supplier id returned with the unmapped products, passed with each saved mapping; it
        /// may be null.
        /// </summary>
        private int? _pendingSupplierId;

        public EFacturaReceivedWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The handlers are async void, but LoadAsync catches its own exceptions, so none escape to
        /// the dispatcher.
        /// </summary>
        private async void Window_Loaded(object sender, RoutedEventArgs e) => await LoadAsync();

        private async void Reload_Click(object sender, RoutedEventArgs e) => await LoadAsync();

        private async Task LoadAsync()
        {
            try
            {
                var status = await EFacturaRepository.GetAuthStatusAsync();
                StatusText.Text = status.Connected ? $"Conectat la e-Factura ({status.Cif})" : "Neconectat la e-Factura";
                // The connect panel is shown only while the company is disconnected.
                ConnectPanel.Visibility = status.Connected ? Visibility.Collapsed : Visibility.Visible;
                if (!status.Connected)
                {
                    // Clears any rows from an earlier load so they don't stay on screen while
                    // disconnected.
                    InvoicesGrid.ItemsSource = null;
                    return;
                }

                // Text that is not a number, zero or negative falls back to 7 days, so "abc" and
                // "0" both give 7 and "30" gives 30.
                var days = int.TryParse(DaysBox.Text, out var d) && d > 0 ? d : 7;
                InvoicesGrid.ItemsSource = await EFacturaRepository.GetReceivedInvoicesAsync(days);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Eroare la incarcarea facturilor e-Factura:\n\n" + ex.Message, "Eroare",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Opens the authorization address in the browser, then waits for the platform to report
        /// the connection.
        /// </summary>
        private async void Connect_Click(object sender, RoutedEventArgs e)
        {
            var cif = CifBox.Text.Trim();
            if (string.IsNullOrEmpty(cif))
            {
                MessageBox.Show("Introduceti CIF-ul companiei.", "Validare", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // The button stays disabled through the browser launch and the whole poll, so a second
            // click can't start another authorization; finally re-enables it.
            ConnectButton.IsEnabled = false;
            try
            {
                var init = await EFacturaRepository.InitAuthAsync(cif);
                // UseShellExecute lets the operating system open the address in the default
                // browser.
                Process.Start(new ProcessStartInfo(init.AuthUrl) { UseShellExecute = true });
                StatusText.Text = "Se asteapta autorizarea in browser...";
                // The list reloads whether or not authorization finished, so the status line
                // always shows the current state.
                if (!await EFacturaRepository.PollAuthStatusAsync())
                    MessageBox.Show("Autorizarea nu a fost finalizata.", "e-Factura", MessageBoxButton.OK, MessageBoxImage.Warning);
                await LoadAsync();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Eroare la conectarea e-Factura:\n\n" + ex.Message, "Eroare", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                ConnectButton.IsEnabled = true;
            }
        }

        private async void Download_Click(object sender, RoutedEventArgs e)
        {
            // The row's button carries the invoice id in Tag; a click from any other sender is
            // ignored.
            if ((sender as Button)?.Tag is not string anafId) return;
            try
            {
                var result = await EFacturaRepository.DownloadInvoiceAsync(anafId);
                var invoice = result.Invoice;
                // When no parsed invoice comes back, no summary is shown, but the list still
                // reloads.
                if (invoice != null)
                {
                    // Builds one line per invoice line, showing the quantity and unit price with
                    // two decimals in the current culture.
                    var lines = string.Join("\n", invoice.Lines.Select(l =>
                        $"  - {l.ProductName}: {l.Quantity:N2} {l.Unit} x {l.UnitPrice:N2} (TVA {l.TvaRate}%)"));
                    MessageBox.Show($"Factura {invoice.InvoiceNumber} de la {invoice.SupplierName}:\n\n{lines}\n\nTotal: {invoice.Total:N2} RON",
                        "Factura descarcata", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                // Reloads after the download so the grid shows the invoices as the platform now
                // reports them.
                await LoadAsync();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Eroare la descarcarea facturii:\n\n" + ex.Message, "Eroare", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private async void CreateNir_Click(object sender, RoutedEventArgs e)
        {
            if ((sender as Button)?.Tag is string anafId)
                await CreateNirAsync(anafId);
        }

        /// <summary>
        /// A created NIR is named and opened; products the platform can't map yet are listed for
        /// the user to map.
        /// </summary>
        private async Task CreateNirAsync(string anafId)
        {
            try
            {
                var result = await EFacturaRepository.CreateNirFromInvoiceAsync(anafId);
                if (result.Success)
                {
                    // Hides a mapping panel left over from an earlier attempt that had unmapped
                    // products.
                    MappingPanel.Visibility = Visibility.Collapsed;
                    MessageBox.Show($"A fost creat NIR-ul {result.NirNumber}.", "NIR creat", MessageBoxButton.OK, MessageBoxImage.Information);
                    // The edit window needs a NIR object, so it is fetched by the returned id; if
                    // that fetch gives null, no window opens.
                    var nir = await NirRepository.GetByIdAsync(result.NirId);
                    if (nir != null)
                        new NirEditWindow(nir) { Owner = this }.ShowDialog();
                    return;
                }

                // A failure with no unmapped products is shown as a plain error, using the
                // platform's message or a default text.
                if (result.UnmappedProducts.Count == 0)
                {
                    MessageBox.Show(result.Message ?? "NIR-ul nu a putut fi creat.", "Eroare", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                // Ingredients are loaded once here and shared by every mapping row.
                var ingredients = await IngredientRepository.GetAllAsync();
                // Both pending fields are set before the panel appears, so SaveMappings_Click can
                // retry this invoice with this supplier.
                _pendingAnafId = anafId;
                _pendingSupplierId = result.SupplierId;
                MappingList.ItemsSource = result.UnmappedProducts
                    .Select(name => new ProductMapping { ProductName = name, Ingredients = ingredients })
                    .ToList();
                MappingPanel.Visibility = Visibility.Visible;
            }
            catch (Exception ex)
            {
                MessageBox.Show("Eroare la crearea NIR-ului:\n\n" + ex.Message, "Eroare", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private async void SaveMappings_Click(object sender, RoutedEventArgs e)
        {
            // Does nothing unless CreateNirAsync has filled the mapping panel.
            if (_pendingAnafId == null || MappingList.ItemsSource is not List<ProductMapping> mappings) return;
            if (mappings.Any(m => m.Ingredient == null))
            {
                MessageBox.Show("Alegeti un ingredient pentru fiecare produs.", "Validare", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Mappings are saved one at a time in list order. The first failure stops the loop,
            // leaves the earlier mappings saved, and skips the retry.
            foreach (var mapping in mappings)
            {
                if (!await EFacturaRepository.SaveProductMappingAsync(_pendingSupplierId, mapping.ProductName, mapping.Ingredient!.Id))
                {
                    MessageBox.Show($"Asocierea pentru \"{mapping.ProductName}\" nu a putut fi salvata.", "Eroare",
                        MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }
            }
            // Retries the creation; if some products are still unmapped, CreateNirAsync rebuilds
            // the panel with them.
            await CreateNirAsync(_pendingAnafId);
        }
    }
}
