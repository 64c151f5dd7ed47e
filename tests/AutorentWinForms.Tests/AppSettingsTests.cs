/*
 * Checks how AppSettings.LoadConnectionString picks its value: the environment variable wins over
 * dbsettings.json beside the executable, and an exception follows when neither gives a non-blank
 * string.
 */
using System;
using System.IO;
using Xunit;

namespace AutorentWinForms.Tests;

public class AppSettingsTests : IDisposable
{
    private const string Variable = "AUTORENT_CONNECTION_STRING";
    private readonly string _file = Path.Combine(AppContext.BaseDirectory, "dbsettings.json");
    private readonly string? _saved = Environment.GetEnvironmentVariable(Variable);

    /// <summary>
    /// Restores the variable to its value before the test and deletes the file, so one test's
    /// settings don't reach another.
    /// </summary>
    public void Dispose()
    {
        Environment.SetEnvironmentVariable(Variable, _saved);
        File.Delete(_file);
    }

    [Fact]
    public void TheVariableWinsOverTheFileBesideTheExecutable()
    {
        File.WriteAllText(_file, "{ \"connectionString\": \"Host=from-file\" }");

        Environment.SetEnvironmentVariable(Variable, "Host=from-variable");
        Assert.Equal("Host=from-variable", AppSettings.LoadConnectionString());

        // A whitespace-only variable counts as unset, so the file's value is used.
        Environment.SetEnvironmentVariable(Variable, " ");
        Assert.Equal("Host=from-file", AppSettings.LoadConnectionString());
    }

    [Theory]
    [InlineData("{ \"ConnectionString\": \" \" }")]
    [InlineData("null")]
    [InlineData(null)]
    public void ABlankNullOrMissingSettingThrows(string? json)
    {
        // Null removes the variable; a null json writes no file, which is the missing-file case.
        Environment.SetEnvironmentVariable(Variable, null);
        if (json != null)
            File.WriteAllText(_file, json);

        Assert.Throws<InvalidOperationException>(() => AppSettings.LoadConnectionString());
    }
}
