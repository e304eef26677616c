/*
 * Main menu window. It shows the signed-in user's name, marked when the session is offline, and
 * the saved label printer address. Each button opens another screen owned by this window, either
 * modeless with Show or modal with ShowDialog. On construction it starts an employee-list sync
 * without awaiting it, and once loaded it refreshes the AI insights, logging any failure instead
 * of showing it. The Excel export and invoice PDF flows each ask for a folder and then report how
 * many files were written.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows;
using Aplicactie_brutarie.Data;
using Aplicactie_brutarie.Services;
using Microsoft.Win32;
using Serilog;

namespace Aplicactie_brutarie
{
    /// <summary>
    /// The program's hub after sign-in: one button for each screen.
    /// </summary>
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
            var session = AuthService.Instance.Current;
            // With no session the name is blank; an offline session shows the full name followed
            // by " (offline)".
            UserNameText.Text = session == null ? "" : session.FullName + (session.IsOffline ? " (offline)" : "");
            PrinterAddressBox.Text = ZplPrintService.Instance.LoadPrinterAddress() ?? "";
            // The employee list for offline sign-in can only be fetched while signed in.
            _ = AuthService.Instance.SyncEmployeeListAsync(CancellationToken.None);
            // Insights are fetched after the window is shown, and a failure is only logged, so the
            // menu stays usable.
            Loaded += async (_, _) =>
            {
                try { await AiInsightsService.Instance.RefreshAsync(); }
                catch (Exception ex) { Log.Warning(ex, "[MainWindow] AI insights fetch failed"); }
            };
        }

        private void Nir_Click(object sender, RoutedEventArgs e) => new NirWindow { Owner = this }.Show();

        private void Suppliers_Click(object sender, RoutedEventArgs e) => new SuppliersWindow { Owner = this }.Show();

        /// <summary>
        /// Import and export settings open modally, unlike the screens opened with Show.
        /// </summary>
        private void Import_Click(object sender, RoutedEventArgs e) => new ExcelImportWizard { Owner = this }.ShowDialog();

        private void ExportSettings_Click(object sender, RoutedEventArgs e) => new ExcelExportSettingsDialog { Owner = this }.ShowDialog();

        private async void ExportPreview_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var routes = await RouteRepository.GetAllAsync();
                var products = await ProductRepository.GetAllAsync();
                var preview = new ExcelPreviewWindow(routes, products) { Owner = this };
                // The flow continues only when the preview closes with DialogResult true;
                // cancelling skips the folder prompt.
                if (preview.ShowDialog() != true) return;

                var dialog = new OpenFolderDialog { Title = "Alege folderul pentru export" };
                if (dialog.ShowDialog() != true) return;
                // The closed preview's view model still holds the selected routes and options, so
                // the export uses that same selection.
                var paths = await preview.ViewModel.ExportSelectedRoutesAsync(dialog.FolderName);
                // The number shown is the count of paths the export returned.
                MessageBox.Show($"{paths.Count} fisiere salvate in:\n{dialog.FolderName}", "Export Excel",
                    MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Eroare la exportul comenzilor:\n\n" + ex.Message, "Eroare", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void LabelDesigner_Click(object sender, RoutedEventArgs e) => new LabelDesignerWindow { Owner = this }.Show();

        private void Reports_Click(object sender, RoutedEventArgs e) => new ReportsWindow { Owner = this }.Show();

        private void SavePrinter_Click(object sender, RoutedEventArgs e)
        {
            // The text is trimmed before saving, so an empty box saves an empty string.
            ZplPrintService.Instance.SavePrinterAddress(PrinterAddressBox.Text.Trim());
            MessageBox.Show("Adresa imprimantei a fost salvata.", "Imprimanta", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        /// <summary>
        /// Writes every invoice on the platform as a PDF into the folder the user picks.
        /// </summary>
        private async void InvoicePdfs_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new OpenFolderDialog { Title = "Alege folderul pentru facturi" };
            if (dialog.ShowDialog() != true) return;

            try
            {
                // A null reply becomes an empty list, so generation still runs and reports its own
                // count.
                var invoices = await ApiHttp.GetAsync<List<InvoiceRow>>("/api/invoices") ?? new List<InvoiceRow>();
                // The number shown is the generator's return value, not the length of the list.
                var count = InvoicePdfGenerator.GenerateMultiplePdfs(dialog.FolderName, invoices);
                MessageBox.Show($"{count} facturi salvate in:\n{dialog.FolderName}", "Facturi PDF",
                    MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Eroare la generarea facturilor:\n\n" + ex.Message, "Eroare",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Logout is handed entirely to AuthService; this handler does not close the window.
        /// </summary>
        private async void Logout_Click(object sender, RoutedEventArgs e) => await AuthService.Instance.LogoutAsync();
    }
}
