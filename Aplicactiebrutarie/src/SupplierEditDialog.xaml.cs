/*
 * A modal window that creates a new supplier or edits an existing one. When the constructor gets
 * an existing Supplier, it remembers the Id and fills the text boxes. Otherwise the fields start
 * empty. On Save, a name is required. A CUI that does not fit the pattern only triggers a warning
 * that the user may override. Blank optional fields become null, and the record goes to
 * SupplierRepository as an update or a create. SavedSupplierId is set before DialogResult closes
 * the window, so a caller that gets true from ShowDialog can read the saved Id.
 */
using System;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using Aplicactie_brutarie.Data;
using Aplicactie_brutarie.Helpers;

namespace Aplicactie_brutarie
{
    public partial class SupplierEditDialog : Window
    {
        /// <summary>
        /// Accepts an optional "RO" prefix in any letter case, followed by 1 to 10 digits. For
        /// example, "ro123" matches, while "RO 123" and an 11-digit number do not.
        /// </summary>
        private static readonly Regex CuiPattern =
            new Regex(@"^(RO)?[0-9]{1,10}$", RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// Set only in edit mode, and its presence makes SaveButton_Click update instead of create.
        /// </summary>
        private readonly int? _existingId;
        /// <summary>
        /// Stays null until a save succeeds. It then holds the edited Id or the Id returned for the
        /// newly created record.
        /// </summary>
        public int? SavedSupplierId { get; private set; }

        public SupplierEditDialog(Supplier existing = null)
        {
            InitializeComponent();
            BorderlessResizeHelper.Enable(this);
            if (existing != null)
            {
                _existingId = existing.Id;
                DialogTitle.Text = "Editeaza Furnizor";
                Title = "Editeaza Furnizor";
                // Null properties load as empty text, so saving an untouched field stores it as
                // null again.
                NumeBox.Text = existing.Name ?? "";
                CuiBox.Text = existing.Cui ?? "";
                AdresaBox.Text = existing.Address ?? "";
                TelefonBox.Text = existing.Phone ?? "";
                EmailBox.Text = existing.Email ?? "";
                ContactBox.Text = existing.ContactPerson ?? "";
            }

            Loaded += (_, _) => NumeBox.Focus();
        }

        private async void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            // Trimming here means the stored name has no leading or trailing spaces.
            var nume = NumeBox.Text?.Trim() ?? "";
            if (string.IsNullOrWhiteSpace(nume))
            {
                MessageBox.Show("Numele furnizorului este obligatoriu.", "Validare",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                NumeBox.Focus();
                return;
            }

            var cui = CuiBox.Text?.Trim() ?? "";
            // An empty CUI skips the check. The value is trimmed before matching, so " RO123 "
            // passes.
            if (!string.IsNullOrWhiteSpace(cui) && !CuiPattern.IsMatch(cui))
            {
                var r = MessageBox.Show(
                    $"CUI-ul \"{cui}\" nu respecta formatul standard (RO12345678 sau 12345678).\n\nDoriti sa continuati oricum?",
                    "Avertisment CUI", MessageBoxButton.YesNo, MessageBoxImage.Warning);
                // No keeps the dialog open for correction. Yes falls through and saves the value
                // as typed.
                if (r == MessageBoxResult.No)
                {
                    CuiBox.Focus();
                    return;
                }
            }

            // Blank or whitespace-only optional fields are stored as null, and all others are
            // trimmed.
            var sup = new Supplier
            {
                Name = nume,
                Cui = string.IsNullOrWhiteSpace(cui) ? null : cui,
                Address = string.IsNullOrWhiteSpace(AdresaBox.Text) ? null : AdresaBox.Text.Trim(),
                Phone = string.IsNullOrWhiteSpace(TelefonBox.Text) ? null : TelefonBox.Text.Trim(),
                Email = string.IsNullOrWhiteSpace(EmailBox.Text) ? null : EmailBox.Text.Trim(),
                ContactPerson = string.IsNullOrWhiteSpace(ContactBox.Text) ? null : ContactBox.Text.Trim()
            };

            try
            {
                if (_existingId.HasValue)
                {
                    await SupplierRepository.UpdateAsync(_existingId.Value, sup);
                    SavedSupplierId = _existingId.Value;
                }
                else
                {
                    var result = await SupplierRepository.CreateAsync(sup);
                    SavedSupplierId = result.Id;
                }

                // Setting DialogResult makes ShowDialog return true to the caller.
                DialogResult = true;
                Close();
            }
            catch (Exception ex)
            {
                // The dialog stays open with the entries intact so the user can retry, and
                // SavedSupplierId keeps its previous value.
                MessageBox.Show($"Eroare la salvarea furnizorului:\n\n{ex.Message}", "Eroare",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            // False tells the caller that nothing was saved, so it skips reloading.
            DialogResult = false;
            Close();
        }
    }
}
