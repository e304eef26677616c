using System.Globalization;
using System.Runtime.CompilerServices;
using Aplicactie_brutarie.Data;
using Aplicactie_brutarie.Services;
using Microsoft.AspNetCore.Builder;
using PlatformApi;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Aplicactie.Tests;

/// <summary>
/// A fresh platform stand-in on 127.0.0.1 for one test, with the program pointed at it and the
/// seed's owner signed in.
/// </summary>
public sealed class Platform : IAsyncDisposable
{
    public const string OwnerEmail = "owner@brutarie.example", OwnerPassword = "Paine2026!";

    readonly WebApplication _app;

    Platform(WebApplication app) => _app = app;

    /// <summary>
    /// The program keeps its per-user files under these folders; the tests get their own, and
    /// one culture for the numbers the program parses with the current culture.
    /// </summary>
    [ModuleInitializer]
    internal static void UseTemporaryUserFolders()
    {
        CultureInfo.DefaultThreadCurrentCulture = CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
        var home = Directory.CreateTempSubdirectory("aplicactie-tests").FullName;
        // GetFolderPath gives "" for a folder that does not exist.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateDirectory(Path.Combine(home, "data")).FullName);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateDirectory(Path.Combine(home, "config")).FullName);
    }

    public static string UserFolder => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GestHub");

    public static async Task<Platform> StartAsync(string? seed = null)
    {
        var args = new List<string> { "--urls", "http://127.0.0.1:0" };
        if (seed != null) args.AddRange(new[] { "--seed", seed });
        var app = PlatformServer.Build(args.ToArray());
        await app.StartAsync();
        ApiHttp.BaseUrl = app.Urls.First();
        var login = await AuthService.Instance.LoginOwnerAsync(OwnerEmail, OwnerPassword, CancellationToken.None);
        Assert.True(login.Success, login.ErrorMessage);
        return new Platform(app);
    }

    public async ValueTask DisposeAsync() => await _app.DisposeAsync();
}
