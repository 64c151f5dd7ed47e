using Xunit;

// Every database test empties the same database first, so they must not run side by side.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AutorentWinForms.Tests;

internal static class TestDatabase
{
    /// <summary>The tests' own database made by scripts/setup-db.sh, never the one dbsettings.json names.</summary>
    public const string ConnectionString =
        "Host=localhost;Port=5432;Database=autorent_test;Username=demo_admin;Password=autorent";

    /// <summary>Empties the tests' database and initializes it as the program does, so the seed counts are known.</summary>
    public static Database Fresh()
    {
        var db = new Database(ConnectionString);
        db.ExecuteNonQuery("DROP SCHEMA IF EXISTS demo_admin CASCADE; CREATE SCHEMA demo_admin;");
        db.Initialize();
        return db;
    }

    public static string CurrentUser(Database db) =>
        (string)db.Query("SELECT value FROM app_context WHERE key = 'current_user'").Rows[0]["value"];
}
