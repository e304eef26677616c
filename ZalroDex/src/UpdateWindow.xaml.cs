/*
 * Runs a self-update of an installed desktop app from a separate process, with a window that shows
 * progress. On load it reads switches from the raw command line into four fields (URL, target
 * folder, app exe name, PID to wait for). It then waits for the app to exit, downloads the file to
 * a fresh temp folder and picks one of two paths: an archive is validated, extracted and copied
 * over the target folder before the app is relaunched, while an .exe is started as a silent
 * installer. Any exception in that flow shows an error panel whose Retry button runs the whole
 * sequence again, including the wait.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;

namespace ZalroDex
{
    public partial class UpdateWindow : Window
    {
        /// <summary>
        /// One client serves every download and re-download, with a ten-minute request timeout
        /// instead of the default.
        /// </summary>
        private readonly HttpClient _httpClient = new HttpClient { Timeout = TimeSpan.FromMinutes(10) };
        private string? _downloadUrl;
        private string? _targetDir;
        private string? _appExe;
        /// <summary>
        /// Null when no valid --pid was given; the update then pauses a fixed two seconds instead
        /// of watching a process.
        /// </summary>
        private int? _waitPid;

        public UpdateWindow()
        {
            InitializeComponent();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            ParseArguments();
            // The flow catches its own exceptions and reports them through ShowError, so nothing
            // is awaited here.
            StartUpdateAsync();
        }

        private void ParseArguments()
        {
            var cmdLine = Environment.CommandLine;
            // Index 0 of the split result is the updater's own path, which is why the loop below
            // starts at 1.
            var args = ParseCommandLine(cmdLine);

            // Parse arguments: UpdaterExe.exe --url URL --target DIR --app APP.exe --pid PID
            for (int i = 1; i < args.Length; i++)
            {
                // A switch consumes the next token as its value only if one exists, so a trailing
                // "--url" with nothing after it leaves the field null. Unknown tokens are skipped,
                // and a later repeat of a switch overwrites the earlier value.
                switch (args[i].ToLower().Trim())
                {
                    case "--url":
                        if (i + 1 < args.Length) _downloadUrl = args[++i];
                        break;
                    case "--target":
                        if (i + 1 < args.Length) _targetDir = args[++i];
                        break;
                    case "--app":
                        if (i + 1 < args.Length) _appExe = args[++i];
                        break;
                    case "--pid":
                        if (i + 1 < args.Length && int.TryParse(args[++i], out int pid))
                            _waitPid = pid;
                        break;
                }
            }

            // Clean paths
            if (!string.IsNullOrEmpty(_targetDir))
            {
                // Strips trailing separators, e.g. "C:\App\" becomes "C:\App", so Path.Combine
                // gets a plain folder. An empty --target value stays empty, since the fallback
                // below tests only for null.
                _targetDir = _targetDir.TrimEnd('\\', '/');
            }

            // Fallback: use the updater's own folder
            if (_targetDir == null)
            {
                _targetDir = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\', '/');
            }

            if (_appExe == null)
            {
                // Default executable name, used when no --app switch is given.
                _appExe = "Aplicactie brutarie.exe";
            }
        }

        /// <summary>
        /// Splits on spaces outside double quotes, and drops the quotes themselves. For example,
        /// upd.exe --target "C:\My App" gives ["upd.exe", "--target", "C:\My App"]. Only the space
        /// character separates tokens, and an empty quoted pair adds no token.
        /// </summary>
        private string[] ParseCommandLine(string cmdLine)
        {
            var args = new List<string>();
            var current = new System.Text.StringBuilder();
            bool inQuotes = false;

            for (int i = 0; i < cmdLine.Length; i++)
            {
                char c = cmdLine[i];

                if (c == '"')
                {
                    inQuotes = !inQuotes;
                }
                else if (c == ' ' && !inQuotes)
                {
                    if (current.Length > 0)
                    {
                        args.Add(current.ToString());
                        current.Clear();
                    }
                }
                else
                {
                    current.Append(c);
                }
            }

            if (current.Length > 0)
            {
                args.Add(current.ToString());
            }

            return args.ToArray();
        }

        private async Task StartUpdateAsync()
        {
            try
            {
                // Verify URL
                if (string.IsNullOrEmpty(_downloadUrl))
                {
                    ShowError("Nu s-a specificat URL-ul pentru descărcare.\n\nFolosiți: --url <url>");
                    return;
                }

                // Wait for main app to close
                if (_waitPid.HasValue)
                {
                    StatusText.Text = "Se așteaptă închiderea aplicației...";
                    // Returns after the process exits or after it is killed at the 30-second
                    // limit, so the app's files are usually released before copying starts.
                    await WaitForProcessToExitAsync(_waitPid.Value);
                }
                else
                {
                    StatusText.Text = "Se pregătește actualizarea...";
                    await Task.Delay(2000);
                }

                StatusText.Text = "Se descarcă actualizarea...";
                ProgressBar.IsIndeterminate = false;
                ProgressBar.Value = 0;

                // Create temp folder
                string tempFolder = Path.Combine(Path.GetTempPath(), "CylarelONE_Update_" + Guid.NewGuid().ToString("N").Substring(0, 8));
                // The folder name carries the first eight hex digits of a new GUID, so a retry
                // downloads into a separate folder.
                Directory.CreateDirectory(tempFolder);

                // Download - detect file type from URL: an .exe is an installer, anything else a zip
                bool isZip = _downloadUrl.EndsWith(".zip", StringComparison.OrdinalIgnoreCase) ||
                             !_downloadUrl.EndsWith(".exe", StringComparison.OrdinalIgnoreCase);
                
                // Any URL not ending in ".exe" counts as a zip. "a/b.zip" and "a/b" are zips,
                // while "a/setup.EXE" is an installer. A URL with anything after the extension,
                // such as a query, also counts as a zip.
                string downloadPath = Path.Combine(tempFolder, isZip ? "update.zip" : "setup.exe");
                
                await DownloadFileAsync(_downloadUrl, downloadPath);

                // Extract if it's a zip (after download completes)
                if (isZip || downloadPath.EndsWith(".zip"))
                {
                    await InstallFromZipAsync(downloadPath, tempFolder);
                }
                else
                {
                    await InstallFromExeAsync(downloadPath);
                }
            }
            catch (Exception ex)
            {
                ShowError($"Eroare la actualizare:\n{ex.Message}");
            }
        }

        private async Task DownloadFileAsync(string url, string destPath)
        {
            // ResponseHeadersRead returns once the headers arrive, so the body can be streamed to
            // disk in chunks and progress reported while it downloads.
            using var response = await _httpClient.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);
            response.EnsureSuccessStatusCode();

            // With no Content-Length header the total is 0 and the progress bar and text are
            // simply not updated.
            var totalBytes = response.Content.Headers.ContentLength ?? 0;
            var downloadedBytes = 0L;

            using var contentStream = await response.Content.ReadAsStreamAsync();
            using var fileStream = new FileStream(destPath, FileMode.Create, FileAccess.Write, FileShare.None, 8192, true);

            var buffer = new byte[8192];
            int bytesRead;
            while ((bytesRead = await contentStream.ReadAsync(buffer)) > 0)
            {
                await fileStream.WriteAsync(buffer.AsMemory(0, bytesRead));
                downloadedBytes += bytesRead;

                if (totalBytes > 0)
                {
                    // Multiplying before dividing keeps integer precision. For 5,242,880 of
                    // 10,485,760 bytes, percent is 50 and the text reads "5 MB / 10 MB (50%)",
                    // with MB values rounded down.
                    var percent = (int)((downloadedBytes * 100) / totalBytes);
                    Dispatcher.Invoke(() =>
                    {
                        ProgressBar.Value = percent;
                        ProgressText.Text = $"{downloadedBytes / 1024 / 1024} MB / {totalBytes / 1024 / 1024} MB ({percent}%)";
                    });
                }
            }
        }

        private async Task InstallFromZipAsync(string zipPath, string tempFolder)
        {
            // Validate ZIP
            StatusText.Text = "Se verifică integritatea fișierului...";
            ProgressBar.IsIndeterminate = true;
            ProgressText.Text = "";
            
            // Validation runs on a worker thread so the window keeps repainting while the archive
            // is opened.
            bool isValid = await Task.Run(() => ValidateZipFile(zipPath));
            if (!isValid)
            {
                // Try downloading again
                StatusText.Text = "Fișier corupt, se re-descarcă...";
                await Task.Delay(1000);
                File.Delete(zipPath);
                // Exactly one re-download is attempted; a second failed check throws, which
                // StartUpdateAsync turns into the error panel.
                await DownloadFileAsync(_downloadUrl!, zipPath);
                
                var isValid2 = await Task.Run(() => ValidateZipFile(zipPath));
                if (!isValid2)
                {
                    throw new InvalidDataException("Fișierul descărcat este corupt. Încercați din nou sau contactați suportul.");
                }
            }
            
            StatusText.Text = "Se extrage actualizarea...";

            // Extract
            string extractPath = Path.Combine(tempFolder, "extracted");
            await Task.Run(() =>
            {
                using var archive = System.IO.Compression.ZipFile.OpenRead(zipPath);
                // The true argument overwrites files that already exist in the extraction folder.
                archive.ExtractToDirectory(extractPath, true);
            });

            // Find files to copy
            string sourceDir = extractPath;
            
            // If zip contains subfolder, use it
            var subdirs = Directory.GetDirectories(extractPath);
            // Archives that wrap everything in one top-level folder are unwrapped.
            // "extracted/App/..." with no loose files copies from "App", but one folder plus any
            // loose file copies from "extracted".
            if (subdirs.Length == 1 && !Directory.GetFiles(extractPath).Any())
            {
                sourceDir = subdirs[0];
            }

            StatusText.Text = "Se copiază fișierele...";

            // Copy files
            await Task.Run(() =>
            {
                // Copies into the live install folder. Files already there but absent from the
                // archive are left untouched.
                CopyDirectory(sourceDir, _targetDir!);
            });

            StatusText.Text = "Actualizare completă!";
            ProgressBar.IsIndeterminate = false;
            ProgressBar.Value = 100;

            // Cleanup
            try { Directory.Delete(tempFolder, true); } catch { }

            // Gives the user a moment to see the completion message before the app starts and this
            // window closes.
            await Task.Delay(1000);
            
            // Launch main app
            LaunchMainApp();
        }

        private async Task InstallFromExeAsync(string exePath)
        {
            StatusText.Text = "Se lansează installerul...";

            // Launch InnoSetup (or other installer) silently
            Process.Start(new ProcessStartInfo
            {
                FileName = exePath,
                Arguments = "/SILENT /CLOSEAPPLICATIONS",
                UseShellExecute = true
            });

            // The temp folder is not deleted here; the installer started from it keeps running
            // after this window closes.
            await Task.Delay(2000);
            Close();
        }

        /// <summary>
        /// Recursive merge copy that overwrites files of the same name at every level. Any file
        /// whose name contains "Updater", in any case and at any depth, is skipped.
        /// </summary>
        private void CopyDirectory(string sourceDir, string targetDir)
        {
            // Create target directory
            Directory.CreateDirectory(targetDir);

            // Copy files
            foreach (string file in Directory.GetFiles(sourceDir))
            {
                string destFile = Path.Combine(targetDir, Path.GetFileName(file));
                // Don't overwrite self while running
                if (!Path.GetFileName(file).Contains("Updater", StringComparison.OrdinalIgnoreCase))
                {
                    try { File.Copy(file, destFile, true); }
                    catch (IOException) 
                    { 
                        // File might be locked, try again after delay; a second failure stops the update
                        System.Threading.Thread.Sleep(500);
                        // A second IOException escapes the thread-pool task and ends the update
                        // with the error panel, leaving the target partly copied.
                        File.Copy(file, destFile, true);
                    }
                }
            }

            // Copy subdirectories
            foreach (string subDir in Directory.GetDirectories(sourceDir))
            {
                string destSubDir = Path.Combine(targetDir, Path.GetFileName(subDir));
                CopyDirectory(subDir, destSubDir);
            }
        }

        private async Task WaitForProcessToExitAsync(int pid)
        {
            try
            {
                // Throws ArgumentException when no process has this ID, which the catch below
                // treats as already exited.
                var process = Process.GetProcessById(pid);
                var timeout = TimeSpan.FromSeconds(30);
                var waited = TimeSpan.Zero;

                // Polls every 500 ms for up to 30 seconds, about sixty checks. Refresh updates the
                // cached process state between checks.
                while (!process.HasExited && waited < timeout)
                {
                    await Task.Delay(500);
                    waited += TimeSpan.FromMilliseconds(500);
                    process.Refresh();
                }

                if (!process.HasExited)
                {
                    // After the timeout the process is killed, and the extra second gives the
                    // system time to release its file locks. A failed kill is ignored, and the
                    // update goes on anyway.
                    try { process.Kill(); } catch { }
                    await Task.Delay(1000);
                }
            }
            catch (ArgumentException)
            {
                // Process already exited
            }
        }

        private void LaunchMainApp()
        {
            try
            {
                string appPath = Path.Combine(_targetDir!, _appExe!);
                // If the target has no such executable, nothing is launched, but the window still
                // closes.
                if (File.Exists(appPath))
                {
                    Process.Start(new ProcessStartInfo
                    {
                        FileName = appPath,
                        UseShellExecute = true,
                        WorkingDirectory = _targetDir
                    });
                }
            }
            catch (Exception)
            {
                // Ignore launch errors
            }
            
            Close();
        }

        private bool ValidateZipFile(string zipPath)
        {
            try
            {
                using var archive = System.IO.Compression.ZipFile.OpenRead(zipPath);
                // Check if archive has entries
                var count = archive.Entries.Count;
                // Try to read first entry to ensure archive is valid
                if (count > 0)
                {
                    // Opening the first entry and reading one byte makes the archive decompress
                    // real data, beyond just listing its central directory.
                    using var stream = archive.Entries.First().Open();
                    var buffer = new byte[1];
                    stream.Read(buffer, 0, 1);
                }
                // An archive with no entries counts as invalid, just like one that cannot be
                // opened or read.
                return count > 0;
            }
            catch (InvalidDataException)
            {
                return false;
            }
            catch (Exception)
            {
                return false;
            }
        }

        private void ShowError(string message)
        {
            // Marshals the updates onto the UI thread, so ShowError can be called from any thread.
            Dispatcher.Invoke(() =>
            {
                StatusText.Text = "Eroare!";
                ProgressBar.Visibility = Visibility.Collapsed;
                ProgressText.Visibility = Visibility.Collapsed;
                ErrorBorder.Visibility = Visibility.Visible;
                ErrorText.Text = message;
                RetryButton.Visibility = Visibility.Visible;
                CloseButton.Visibility = Visibility.Visible;
            });
        }

        private void Retry_Click(object sender, RoutedEventArgs e)
        {
            ErrorBorder.Visibility = Visibility.Collapsed;
            RetryButton.Visibility = Visibility.Collapsed;
            CloseButton.Visibility = Visibility.Collapsed;
            ProgressBar.Visibility = Visibility.Visible;
            ProgressText.Visibility = Visibility.Visible;

            // Restarts the full flow, including the process wait and a fresh temp folder; the
            // earlier temp folder is not removed.
            StartUpdateAsync();
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
