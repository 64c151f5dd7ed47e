/*
 * Finds the PostgreSQL connection string. A non-blank AUTORENT_CONNECTION_STRING environment
 * variable is used first. Otherwise dbsettings.json is read from the application folder, or from
 * three directories above it, and its ConnectionString property is returned.
 */
using System;
using System.IO;
using System.Text.Json;

namespace AutorentWinForms;

/// <summary>Загрузка строки подключения из переменной окружения или dbsettings.json.</summary>
public static class AppSettings
{
    public static string LoadConnectionString()
    {
        var env = Environment.GetEnvironmentVariable("AUTORENT_CONNECTION_STRING");
        if (!string.IsNullOrWhiteSpace(env))
            return env;

        var path = Path.Combine(AppContext.BaseDirectory, "dbsettings.json");
        // The second path is the application folder's third parent. If neither file exists, the
        // exception below is thrown.
        if (!File.Exists(path))
            path = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "dbsettings.json"));

        if (!File.Exists(path))
            throw new InvalidOperationException(
                "Не найден dbsettings.json и не задана переменная AUTORENT_CONNECTION_STRING.");

        var json = File.ReadAllText(path);
        // Matching ignores case, so "connectionString" in the file binds the same as
        // "ConnectionString".
        var settings = JsonSerializer.Deserialize<DbSettings>(json, new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true
        });

        // The null-conditional also covers a file that holds the JSON literal null, which
        // deserializes to a null settings object.
        if (string.IsNullOrWhiteSpace(settings?.ConnectionString))
            throw new InvalidOperationException("В dbsettings.json не задана строка ConnectionString.");

        return settings.ConnectionString;
    }

    private sealed class DbSettings
    {
        public string? ConnectionString { get; set; }
    }
}
