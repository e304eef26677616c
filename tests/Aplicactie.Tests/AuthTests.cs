/*
 * Exercises AuthService.Instance against Platform: owner sign-in by password, completion of
 * two-factor sign-in, employee sign-in by username, offline sign-in from what an earlier online
 * session and SyncEmployeeListAsync left, and retry of a request after an expired access token.
 * Each test reads the session from Auth.Current right after the call it checks. The last test
 * pulls invoices through ApiHttp and gives them to InvoicePdfGenerator.
 */
using Aplicactie_brutarie;
using Aplicactie_brutarie.Data;
using Aplicactie_brutarie.Services;
using Xunit;

namespace Aplicactie.Tests;

public class AuthTests
{
    static AuthService Auth => AuthService.Instance;

    [Fact]
    public async Task Owner_signs_in_and_reaches_the_platform()
    {
        await using var platform = await Platform.StartAsync();

        var result = await Auth.LoginOwnerAsync(Platform.OwnerEmail, Platform.OwnerPassword, CancellationToken.None);

        Assert.True(result.Success);
        Assert.Equal("owner", Auth.Current!.Actor);
        Assert.Equal("Elena Brutaru", Auth.Current.FullName);
        // Listing suppliers after sign-in shows that the new session can reach the platform's
        // data.
        Assert.NotEmpty(await SupplierRepository.GetAllAsync());
    }

    [Fact]
    public async Task Two_factor_owner_needs_the_right_code()
    {
        await using var platform = await Platform.StartAsync();

        var first = await Auth.LoginOwnerAsync("admin@brutarie.example", "Cozonac#7", CancellationToken.None);
        // The wrong code is sent first and the right code second, with the same TempEmail. This
        // shows that a failed code does not end the pending two-factor sign-in.
        var wrong = await Auth.Complete2FAAsync(first.TempEmail!, "000000", CancellationToken.None);
        var right = await Auth.Complete2FAAsync(first.TempEmail!, "428913", CancellationToken.None);

        Assert.True(first.RequiresTwoFactor);
        Assert.False(first.Success);
        Assert.Equal("Cod 2FA invalid", wrong.ErrorMessage);
        Assert.True(right.Success);
        Assert.Equal("Victor Pop", Auth.Current!.FullName);
        // The owner signed in before (by password) must not unlock this account offline.
        Assert.False(Auth.TryOfflineOwnerLogin("admin@brutarie.example", Platform.OwnerPassword));
    }

    [Fact]
    public async Task Employee_signs_in_by_username_and_bad_credentials_are_refused()
    {
        await using var platform = await Platform.StartAsync();

        var employee = await Auth.LoginEmployeeAsync("Maria", CancellationToken.None);
        // The session is copied here because the three later attempts run before the assertions
        // and could replace Auth.Current.
        var session = Auth.Current!;
        var badPassword = await Auth.LoginOwnerAsync(Platform.OwnerEmail, "gresit", CancellationToken.None);
        var unknown = await Auth.LoginEmployeeAsync("nimeni", CancellationToken.None);
        var inactive = await Auth.LoginEmployeeAsync("george", CancellationToken.None);

        Assert.True(employee.Success);
        // The user signs in as "Maria" but the session holds "maria", so the username comes back
        // lowercased.
        Assert.Equal(("employee", "maria"), (session.Actor, session.Username));
        Assert.Equal("Email sau parola incorecta", badPassword.ErrorMessage);
        Assert.Equal("Utilizator inexistent sau dezactivat", unknown.ErrorMessage);
        Assert.False(inactive.Success);
    }

    [Fact]
    public async Task Offline_sign_in_uses_what_the_last_online_session_left()
    {
        await using var platform = await Platform.StartAsync();
        // Platform.StartAsync already leaves a signed-in owner session, which the last test below
        // uses straight away. The offline owner check relies on that session, and the employee
        // check relies on the list synced here.
        await Auth.SyncEmployeeListAsync(CancellationToken.None);

        Assert.True(Auth.TryOfflineOwnerLogin(Platform.OwnerEmail, Platform.OwnerPassword));
        Assert.True(Auth.Current!.IsOffline);
        Assert.False(Auth.TryOfflineOwnerLogin(Platform.OwnerEmail, "alta parola"));
        // "ANDREI" in capitals still matches, so the offline username lookup ignores case. George,
        // refused online above, is refused offline too.
        Assert.True(Auth.TryOfflineEmployeeLogin("ANDREI"));
        Assert.Equal("Andrei Stan", Auth.Current!.FullName);
        Assert.False(Auth.TryOfflineEmployeeLogin("george"));
    }

    [Fact]
    public async Task Expired_token_is_refreshed_once_and_a_failed_refresh_expires_the_session()
    {
        await using var platform = await Platform.StartAsync();
        var expired = 0;
        EventHandler onExpired = (_, _) => expired++;
        Auth.SessionExpired += onExpired;
        try
        {
            // The platform rejects this access token, so the next repository call succeeds only
            // after a refresh, and the token it leaves differs from "expirat".
            Auth.Current!.AccessToken = "expirat";
            var suppliers = await SupplierRepository.GetAllAsync();
            var refreshed = Auth.Current.AccessToken;

            Auth.Current.AccessToken = "expirat";
            Auth.Current.RefreshToken = "revocat";
            // When the refresh token is rejected as well, the call throws. SessionExpired counts 1
            // over the whole test, so the successful refresh before it did not raise the event.
            await Assert.ThrowsAsync<HttpRequestException>(() => SupplierRepository.GetAllAsync());

            Assert.NotEmpty(suppliers);
            Assert.NotEqual("expirat", refreshed);
            Assert.Equal(1, expired);
        }
        finally
        {
            Auth.SessionExpired -= onExpired;
        }
    }

    [Fact]
    public async Task Invoices_from_the_platform_become_one_pdf_each()
    {
        await using var platform = await Platform.StartAsync();
        var folder = Directory.CreateTempSubdirectory().FullName;

        var invoices = await ApiHttp.GetAsync<List<InvoiceRow>>("/api/invoices") ?? new();
        // The method returns how many PDFs it wrote. Each file is named Factura_ followed by the
        // invoice number.
        var count = InvoicePdfGenerator.GenerateMultiplePdfs(folder, invoices);

        Assert.Equal(2, count);
        Assert.True(File.Exists(Path.Combine(folder, "Factura_F-2026-0101.pdf")));
        Assert.True(File.Exists(Path.Combine(folder, "Factura_F-2026-0102.pdf")));
    }
}
