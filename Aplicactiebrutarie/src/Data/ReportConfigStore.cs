using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Aplicactie_brutarie.Data.Interfaces;
using Serilog;

namespace Aplicactie_brutarie.Data;

/// <summary>
/// Persistenta configurațiilor de rapoarte ca fișiere JSON.
/// Fiecare configurație e un fișier separat in folder-ul reports/.
/// </summary>
public sealed class ReportConfigStore : IReportConfigStore
{
    private static readonly ReportConfigStore _instance = new();
    public static ReportConfigStore Instance => _instance;

    private List<ReportConfig>? _cached;
    private readonly object _lock = new();
    private readonly string? _directoryOverride;

    private static readonly JsonSerializerOptions _jsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };

    private ReportConfigStore() { }

    /// <summary>Pentru teste: folosește un folder custom in loc de %APPDATA%.</summary>
    internal ReportConfigStore(string directoryOverride)
    {
        _directoryOverride = directoryOverride;
    }

    private string DirectoryPath
    {
        get
        {
            if (_directoryOverride != null)
            {
                Directory.CreateDirectory(_directoryOverride);
                return _directoryOverride;
            }
            var path = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "AplicactieBrutarie", "reports");
            Directory.CreateDirectory(path);
            return path;
        }
    }

    /// <summary>Incarca toate configuratiile salvate.</summary>
    public List<ReportConfig> LoadAll()
    {
        lock (_lock)
        {
            // Returns the cached list itself, not a copy, so a caller that changes it changes what
            // every later LoadAll, LoadByName and GetConfigNames sees until the next Save or
            // Delete.
            if (_cached != null) return _cached;
            // The cache is set before reading; if the folder fails to list, it is cleared again so
            // the next call reads the folder once more.
            _cached = new List<ReportConfig>();

            try
            {
                var dir = DirectoryPath;
                if (!Directory.Exists(dir)) return _cached;

                foreach (var file in Directory.GetFiles(dir, "*.json"))
                {
                    try
                    {
                        // A file that fails to read or parse is logged and skipped, so one broken
                        // file does not hide the other setups.
                        var json = File.ReadAllText(file);
                        var config = JsonSerializer.Deserialize<ReportConfig>(json, _jsonOptions);
                        if (config != null) _cached.Add(config);
                    }
                    catch (Exception ex)
                    {
                        Log.Error(ex, "[ReportConfigStore] Load error: {File}", file);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "[ReportConfigStore] LoadAll error");
                _cached = null;
                return new List<ReportConfig>();
            }

            return _cached;
        }
    }

    /// <summary>Incarca o configuratie dupa nume.</summary>
    public ReportConfig? LoadByName(string name)
    {
        // Names match ignoring case; if two files hold the same name in different case, the first
        // one listed wins.
        return LoadAll().FirstOrDefault(c => string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>Salveaza o configuratie. O eroare de scriere e logata si aruncata mai departe.</summary>
    public void Save(ReportConfig config)
    {
        lock (_lock)
        {
            try
            {
                // Only characters invalid in file names are replaced, so "a/b" and "a_b" map to
                // the same file and the later save overwrites the earlier.
                var safeName = SanitizeFileName(config.Name);
                var path = Path.Combine(DirectoryPath, safeName + ".json");
                var json = JsonSerializer.Serialize(config, _jsonOptions);
                File.WriteAllText(path, json);
                // The cache is cleared, not updated, so the next read reloads every file from
                // disk.
                _cached = null;
            }
            catch (Exception ex)
            {
                Log.Error(ex, "[ReportConfigStore] Save error for config '{Name}'", config.Name);
                throw;
            }
        }
    }

    /// <summary>Sterge o configuratie. O eroare de stergere e logata si aruncata mai departe.</summary>
    public void Delete(string name)
    {
        lock (_lock)
        {
            try
            {
                var safeName = SanitizeFileName(name);
                var path = Path.Combine(DirectoryPath, safeName + ".json");
                // A missing file is not an error; the cache is cleared anyway.
                if (File.Exists(path)) File.Delete(path);
                _cached = null;
            }
            catch (Exception ex)
            {
                Log.Error(ex, "[ReportConfigStore] Delete error for config '{Name}'", name);
                throw;
            }
        }
    }

    /// <summary>Returneaza lista numelor de configuratii.</summary>
    public List<string> GetConfigNames()
    {
        return LoadAll().Select(c => c.Name).ToList();
    }

    /// <summary>
    /// Replaces each invalid file name character with '_'; case is kept.
    /// </summary>
    private static string SanitizeFileName(string name)
    {
        foreach (var c in Path.GetInvalidFileNameChars())
            name = name.Replace(c, '_');
        return name;
    }
}
