using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using Serilog;

namespace Aplicactie_brutarie.Data
{
    /// <summary>
    /// The program's settings, read from settings.json in the per-user folder that also holds
    /// session.dat, zebra_printer.txt and label_layout.json, for example:
    /// { "BaseUrl": "http://127.0.0.1:5080", "TvaRates": [9, 19] }
    /// A missing or unreadable file gives no platform address and the rates 9 and 19.
    /// </summary>
    public static class Settings
    {
        private static string FilePath => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "GestHub", "settings.json");

        private sealed class SettingsFile
        {
            public string? BaseUrl { get; set; }
            public List<decimal>? TvaRates { get; set; }
        }

        private static SettingsFile Read()
        {
            try
            {
                if (File.Exists(FilePath))
                    return JsonSerializer.Deserialize<SettingsFile>(File.ReadAllText(FilePath)) ?? new SettingsFile();
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "[Settings] Could not read {Path}", FilePath);
            }
            return new SettingsFile();
        }

        /// <summary>
        /// The platform's root address, or null when none is set.
        /// </summary>
        public static string? LoadBaseUrl()
        {
            var url = Read().BaseUrl;
            return string.IsNullOrWhiteSpace(url) ? null : url.Trim();
        }

        public static List<decimal> LoadTvaRates()
        {
            var rates = Read().TvaRates;
            return rates is { Count: > 0 } ? rates : new List<decimal> { 9m, 19m };
        }
    }
}
