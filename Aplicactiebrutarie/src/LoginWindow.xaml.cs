/*
 * Signs a user in by one of two paths, chosen by whether the typed identifier contains '@': owner
 * login with a password, which may be followed by a two-factor code, or employee login by
 * identifier alone. On load the window probes the server once and stores the outcome in
 * _isOffline. That flag decides, for every later submit, whether AuthService's offline checks or
 * its server calls are used. The email from a two-factor challenge is kept in _tempEmail between
 * the owner submit and the code check. A successful result opens MainWindow, makes it the
 * application's main window and closes this one.
 */
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Aplicactie_brutarie.Data;
using Aplicactie_brutarie.Services;
using Serilog;

namespace Aplicactie_brutarie;

public partial class LoginWindow : Window
{
    /// <summary>
    /// Set only in OnLoaded and never rechecked, so if connectivity changes after load, the login
    /// mode does not follow.
    /// </summary>
    private bool _isOffline;
    /// <summary>
    /// Holds the email returned with a two-factor challenge. VerifyTwoFAAsync refuses to run while
    /// it is null or empty, and OnBackClick clears it.
    /// </summary>
    private string? _tempEmail;

    public LoginWindow()
    {
        InitializeComponent();
        Loaded += OnLoaded;
    }

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        UsernameOrEmailField.Focus();

        try
        {
            // The three-second timeout bounds the wait. A timeout throws, lands in the catch and
            // marks the window offline.
            using var probe = new HttpClient { Timeout = TimeSpan.FromSeconds(3) };
            // Falls back to a fixed base URL when ApiHttp.BaseUrl is null.
            var baseUrl = ApiHttp.BaseUrl ?? "https://api.example/platform-api";
            var resp = await probe.GetAsync($"{baseUrl}/config");
            // Any non-success status, such as 404 or 500, counts as offline, the same as an
            // unreachable server.
            _isOffline = !resp.IsSuccessStatusCode;
        }
        catch
        {
            _isOffline = true;
        }

        OfflineIndicator.Visibility = _isOffline ? Visibility.Visible : Visibility.Collapsed;

        // Started without awaiting, so the employee list syncs in the background while the window
        // stays usable.
        try { _ = AuthService.Instance.SyncEmployeeListAsync(CancellationToken.None); }
        catch { }
    }

    private void OnIdentifierChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        // Uses the same '@' test as SubmitAsync, so the password field is visible exactly when a
        // submit would take the owner path.
        var isEmail = UsernameOrEmailField.Text.Contains('@');
        PasswordLabel.Visibility = isEmail ? Visibility.Visible : Visibility.Collapsed;
        PasswordField.Visibility = isEmail ? Visibility.Visible : Visibility.Collapsed;
    }

    private void OnIdentifierKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        // When the password field is visible, Enter moves focus to it instead of submitting an
        // owner login without a password.
        if (PasswordField.Visibility == Visibility.Visible)
            PasswordField.Focus();
        else
            _ = SubmitAsync();
    }

    private void OnPasswordKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter) _ = SubmitAsync();
    }

    private void OnSubmitClick(object sender, RoutedEventArgs e) => _ = SubmitAsync();

    private async Task SubmitAsync()
    {
        // Enter reaches here too while the button is disabled by a sign-in still in progress.
        if (!SubmitButton.IsEnabled) return;
        ErrorText.Text = "";
        // Disabled before the first await and re-enabled in finally, so a double click or repeated
        // Enter cannot start a second sign-in.
        SubmitButton.IsEnabled = false;

        try
        {
            var identifier = UsernameOrEmailField.Text.Trim();
            var isOwnerLogin = identifier.Contains('@');

            if (isOwnerLogin)
            {
                var password = PasswordField.Password;

                LoginResult result;
                // Offline, the owner credentials go to AuthService's offline check instead of the
                // server.
                if (_isOffline)
                {
                    var ok = AuthService.Instance.TryOfflineOwnerLogin(identifier, password);
                    result = new LoginResult { Success = ok, ErrorMessage = ok ? null : "Email sau parola incorecta" };
                }
                else
                {
                    result = await AuthService.Instance.LoginOwnerAsync(identifier, password, CancellationToken.None);
                }

                // Returning here skips HandleResult, so the main window stays closed until
                // VerifyTwoFAAsync succeeds. The finally block still re-enables SubmitButton.
                if (result.RequiresTwoFactor)
                {
                    _tempEmail = result.TempEmail;
                    ShowTwoFAPanel();
                    return;
                }

                HandleResult(result);
            }
            else
            {
                LoginResult result;
                if (_isOffline)
                {
                    var ok = AuthService.Instance.TryOfflineEmployeeLogin(identifier);
                    result = new LoginResult { Success = ok, ErrorMessage = ok ? null : "Utilizator inexistent sau dezactivat" };
                }
                else
                {
                    result = await AuthService.Instance.LoginEmployeeAsync(identifier, CancellationToken.None);
                }

                HandleResult(result);
            }
        }
        catch (Exception ex)
        {
            Log.Error(ex, "[LoginWindow] Submit failed");
            ErrorText.Text = "Eroare neasteptata. Reincearca.";
        }
        finally
        {
            SubmitButton.IsEnabled = true;
        }
    }

    private void HandleResult(LoginResult result)
    {
        if (result.Success)
        {
            var mainWindow = new MainWindow();
            Application.Current.MainWindow = mainWindow;
            mainWindow.Show();
            Close();
        }
        else
        {
            // A failed result with no message still shows a generic error text.
            ErrorText.Text = result.ErrorMessage ?? "Autentificare esuata";
        }
    }

    private void ShowTwoFAPanel()
    {
        MainPanel.Visibility = Visibility.Collapsed;
        TwoFAPanel.Visibility = Visibility.Visible;
        TotpField.Focus();
    }

    private void OnTotpKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter) _ = VerifyTwoFAAsync();
    }

    private void OnVerifyClick(object sender, RoutedEventArgs e) => _ = VerifyTwoFAAsync();

    private async Task VerifyTwoFAAsync()
    {
        // The same reentry guard as in SubmitAsync, applied to VerifyButton.
        if (!VerifyButton.IsEnabled) return;
        TwoFAError.Text = "";
        if (string.IsNullOrEmpty(_tempEmail))
        {
            TwoFAError.Text = "Email lipsa";
            return;
        }

        // The code is only trimmed; this method does no format or length check on it.
        var code = TotpField.Text.Trim();
        VerifyButton.IsEnabled = false;

        try
        {
            var result = await AuthService.Instance.Complete2FAAsync(_tempEmail, code, CancellationToken.None);
            if (result.Success)
                HandleResult(result);
            else
                TwoFAError.Text = result.ErrorMessage ?? "Cod invalid";
        }
        catch (Exception ex)
        {
            Log.Error(ex, "[LoginWindow] 2FA verification failed");
            TwoFAError.Text = "Eroare neasteptata. Reincearca.";
        }
        finally
        {
            VerifyButton.IsEnabled = true;
        }
    }

    private void OnBackClick(object sender, RoutedEventArgs e)
    {
        TwoFAPanel.Visibility = Visibility.Collapsed;
        MainPanel.Visibility = Visibility.Visible;
        // Clearing the code, the error and _tempEmail means that a later owner submit must obtain
        // a new challenge before a code can be verified.
        TotpField.Text = "";
        TwoFAError.Text = "";
        _tempEmail = null;
    }
}
