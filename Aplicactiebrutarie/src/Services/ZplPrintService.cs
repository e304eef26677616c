/*
 * Sends raw label text to a network printer over TCP and shows the outcome to the user in WPF
 * message boxes. A single stateless instance is created on first access to Instance. The printer
 * address is kept as plain text in a file under the user's local application data folder, which
 * SavePrinterAddress writes and LoadPrinterAddress reads. PrintWithDialogAsync takes the address
 * from its argument or that file, calls PrintZplAsync, and shows one message for each outcome.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace Aplicactie_brutarie.Services
{
    /// <summary>
    /// Serviciu de print ZPL prin TCP raw socket (port 9100) catre imprimanta Zebra.
    /// Instanta unica lazy, timeout configurabil la conectare, mesaje WPF pentru utilizator.
    /// </summary>
    public class ZplPrintService
    {
        /// <summary>
        /// With Lazy's default thread-safety mode, the constructor runs once even when several
        /// threads read Instance at the same time.
        /// </summary>
        private static readonly Lazy<ZplPrintService> _lazy = new(() => new ZplPrintService());

        public static ZplPrintService Instance => _lazy.Value;

        /// <summary>
        /// The private constructor leaves Instance as the only way to get an object.
        /// </summary>
        private ZplPrintService() { }

        /// <summary>
        /// Trimite continut ZPL raw catre imprimanta Zebra via TCP port 9100.
        /// Timeout: 5 secunde. Gestioneaza: imprimanta offline, adresa invalida, timeout.
        /// </summary>
        public async Task<bool> PrintZplAsync(string zplContent, string printerAddress, int port = 9100, int timeoutMs = 5000, CancellationToken ct = default)
        {
            // Empty content or an empty address returns false before any socket is opened.
            if (string.IsNullOrWhiteSpace(zplContent))
                return false;

            if (string.IsNullOrWhiteSpace(printerAddress))
                return false;

            try
            {
                using var client = new TcpClient();
                using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                // The linked source cancels when the caller's token does or when timeoutMs passes,
                // whichever happens first.
                cts.CancelAfter(timeoutMs);

                await client.ConnectAsync(printerAddress, port, cts.Token);

                using var stream = client.GetStream();
                // UTF-8 turns non-ASCII characters into multi-byte sequences, which the printer
                // receives as they are.
                var bytes = Encoding.UTF8.GetBytes(zplContent);
                // The write and flush use the caller's token rather than cts.Token, so timeoutMs
                // limits only the connection step.
                await stream.WriteAsync(bytes, ct);
                await stream.FlushAsync(ct);

                // True means the write and flush completed; it says nothing about whether a label
                // was printed.
                return true;
            }
            catch (OperationCanceledException)
            {
                // Timeout sau anulare
                return false;
            }
            catch (SocketException)
            {
                // Imprimanta offline / adresa invalida / refuz conectiune
                return false;
            }
            catch (IOException)
            {
                return false;
            }
            catch (Exception)
            {
                // This final catch means the method never throws, and every failure looks the same
                // to the caller as false.
                return false;
            }
        }

        /// <summary>
        /// Printeaza folosind adresa data sau cea salvata si afiseaza rezultatul intr-un mesaj WPF.
        /// </summary>
        public async Task<bool> PrintWithDialogAsync(string zplContent, string defaultAddress = null)
        {
            // Empty content stops here with a warning, before any address lookup or connection.
            if (string.IsNullOrWhiteSpace(zplContent))
            {
                MessageBox.Show("Nu exista continut ZPL de printat.", "Print Etichete",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }

            // Only null falls back to the file; an empty string passed in leads to the "not
            // configured" message.
            var address = defaultAddress ?? LoadPrinterAddress();

            if (string.IsNullOrWhiteSpace(address))
            {
                // The message includes the full config file path so the user knows where to put
                // the address.
                MessageBox.Show(
                    "Adresa imprimantei Zebra nu este configurata.\n\n" +
                    "Creati fisierul:\n" + GetPrinterConfigPath() + "\n\n" +
                    "cu adresa IP a imprimantei (ex: 192.168.1.100).",
                    "Configurare Imprimanta", MessageBoxButton.OK, MessageBoxImage.Information);
                return false;
            }

            // This uses the default port and timeout of PrintZplAsync.
            var ok = await PrintZplAsync(zplContent, address);
            if (ok)
            {
                MessageBox.Show("Etichetele au fost trimise la imprimanta.", "Print Etichete",
                    MessageBoxButton.OK, MessageBoxImage.Information);
            }
            else
            {
                MessageBox.Show(
                    "Nu s-a putut conecta la imprimanta: " + address + "\n" +
                    "Verificati ca imprimanta este pornita si conectata la retea.",
                    "Eroare Print", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            return ok;
        }

        /// <summary>
        /// Citeste adresa imprimantei din config file.
        /// </summary>
        public string LoadPrinterAddress()
        {
            var path = GetPrinterConfigPath();
            // A missing file, a read error or a file holding only whitespace all give null, which
            // callers treat as not configured.
            if (!File.Exists(path))
                return null;

            try
            {
                // Trim removes a trailing newline or spaces left when the file was edited by hand.
                var addr = File.ReadAllText(path).Trim();
                return string.IsNullOrWhiteSpace(addr) ? null : addr;
            }
            catch { return null; }
        }

        /// <summary>
        /// Salveaza adresa imprimantei in config file.
        /// </summary>
        public void SavePrinterAddress(string address)
        {
            try
            {
                // The folder is built the same way as in GetPrinterConfigPath, and it must exist
                // before WriteAllText. Every exception is swallowed, so a failed save is not
                // reported to the caller.
                var dir = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "GestHub");
                Directory.CreateDirectory(dir);
                File.WriteAllText(Path.Combine(dir, "zebra_printer.txt"), address);
            }
            catch (Exception)
            {
                // Silent
            }
        }

        private static string GetPrinterConfigPath()
        {
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "GestHub", "zebra_printer.txt");
        }
    }
}
