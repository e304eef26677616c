/*
 * Checks that settings.json in the user folder supplies a trimmed base address and TVA rates, and
 * that without it the address is null and the rates are 9 and 19.
 */
using Aplicactie_brutarie.Data;
using Xunit;

namespace Aplicactie.Tests;

public class SettingsTests
{
    [Fact]
    public void Settings_file_gives_the_platform_address_and_rates_and_without_it_the_defaults_apply()
    {
        var file = Path.Combine(Directory.CreateDirectory(Platform.UserFolder).FullName, "settings.json");
        // Read before the file is written, so these are the values used when no file exists.
        var defaults = (Settings.LoadBaseUrl(), Settings.LoadTvaRates());

        File.WriteAllText(file, """{ "BaseUrl": " http://127.0.0.1:5080 ", "TvaRates": [5, 11, 21] }""");
        try
        {
            Assert.Equal("http://127.0.0.1:5080", Settings.LoadBaseUrl());
            Assert.Equal(new[] { 5m, 11m, 21m }, Settings.LoadTvaRates());
        }
        finally
        {
            File.Delete(file);
        }
        Assert.Null(defaults.Item1);
        Assert.Equal(new[] { 9m, 19m }, defaults.Item2);
    }
}
