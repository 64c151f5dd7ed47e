/*
 * Exercises Database against the tests' own PostgreSQL database. The tests cover seeding and
 * sequence repair by Initialize, triggers stamping the session login, the Audit fallback without a
 * session, view results over the seed, and the PBKDF2 password hash. Each test starts from
 * TestDatabase.Fresh, which empties the schema and initializes it again.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Xunit;

namespace AutorentWinForms.Tests;

public class DatabaseTests
{
    /// <summary>
    /// Row counts of the seeded tables in a fixed order, matched against the expected seed sizes.
    /// </summary>
    private static int[] Counts(Database db) =>
        new[] { "brand", "car", "client", "rental", "app_user" }
            .Select(table => db.ExecuteScalarInt($"SELECT COUNT(*) FROM {table}"))
            .ToArray();

    [Fact]
    public void InitializeSeedsOnceAndKeepsSequencesPastTheSeed()
    {
        var db = TestDatabase.Fresh();
        Assert.Equal(new[] { 8, 10, 8, 10, 3 }, Counts(db));

        var manager = db.Query("SELECT password_hash, password_salt FROM app_user WHERE login = @login",
            new Dictionary<string, object?> { ["@login"] = "manager" }).Rows[0];
        // The stored hash must equal HashPassword of the seed password with the stored salt.
        Assert.Equal(manager["password_hash"], Database.HashPassword("Manager123!", (string)manager["password_salt"]));

        // A sequence left behind MAX(id), as restored data leaves it, is moved past it again.
        db.ExecuteNonQuery("SELECT setval(pg_get_serial_sequence('brand', 'brand_id'), 1)");
        // A second Initialize must leave the counts as they were, and the next brand id must be 9,
        // one past the eight seeded brands.
        db.Initialize();
        Assert.Equal(new[] { 8, 10, 8, 10, 3 }, Counts(db));
        Assert.Equal(9, db.ExecuteScalarInt("INSERT INTO brand(name) VALUES('Volvo') RETURNING brand_id"));
    }

    [Fact]
    public void TriggersStampChangesWithTheSessionLogin()
    {
        var db = TestDatabase.Fresh();
        db.SetSession(new UserSession(2, "manager", "Менеджер проката", "manager"));
        // A second user signing in on another instance meanwhile doesn't take over these changes.
        new Database(TestDatabase.ConnectionString).SetSession(new UserSession(3, "viewer", "Аналитик", "viewer"));

        // Insert, update and delete of one client should each leave an audit row with the session
        // login, in that order by audit_id.
        var id = db.ExecuteScalarInt("INSERT INTO client(full_name) VALUES('Петров Пётр') RETURNING client_id");
        db.ExecuteNonQuery("UPDATE client SET phone = '+7(900)000-00-00' WHERE client_id = @id",
            new Dictionary<string, object?> { ["@id"] = id });
        db.ExecuteNonQuery("DELETE FROM client WHERE client_id = @id", new Dictionary<string, object?> { ["@id"] = id });

        var rows = db.Query("SELECT user_login, action, entity FROM audit_log WHERE entity_id = @id AND entity = 'client' ORDER BY audit_id",
            new Dictionary<string, object?> { ["@id"] = id }).Rows.Cast<DataRow>();
        Assert.Equal(new[] { "manager INSERT client", "manager UPDATE client", "manager DELETE client" },
            rows.Select(row => $"{row["user_login"]} {row["action"]} {row["entity"]}"));
    }

    [Fact]
    public void AuditWithoutASessionRecordsSystemAndANullId()
    {
        var db = TestDatabase.Fresh();

        // With no SetSession on this instance, the row records login 'system' and the null entity
        // id is stored as SQL NULL.
        db.Audit("EXPORT", "report", null, "monthly");

        var row = db.Query("SELECT user_login, entity_id FROM audit_log WHERE action = 'EXPORT'").Rows.Cast<DataRow>().Single();
        Assert.Equal("system", row["user_login"]);
        Assert.Equal(DBNull.Value, row["entity_id"]);
    }

    [Fact]
    public void ViewsGiveWhatTheSeedImplies()
    {
        var db = TestDatabase.Fresh();
        var ivanov = new Dictionary<string, object?> { ["name"] = "Иванов Алексей Петрович" };

        // The seed leaves four rows in v_available_cars.
        Assert.Equal(4, db.Query("SELECT * FROM v_available_cars").Rows.Count);
        Assert.Equal(new[] { "В456ГД77", "М001НО77" },
            db.Query("SELECT license_plate FROM v_rentals_full WHERE client_name = @name ORDER BY rental_id", ivanov)
                .Rows.Cast<DataRow>().Select(row => (string)row["license_plate"]));
        var stats = db.Query("SELECT total_rentals, total_spent FROM v_client_stats WHERE full_name = @name", ivanov).Rows[0];
        // The count comes back as a long and the total as a decimal: 69000 over this client's two
        // rentals.
        Assert.Equal(2L, stats["total_rentals"]);
        Assert.Equal(69000m, stats["total_spent"]);

        // MAX over no rows gives NULL, and ExecuteScalarInt is expected to return 0 for it.
        Assert.Equal(0, db.ExecuteScalarInt("SELECT MAX(brand_id) FROM brand WHERE name = 'none'"));
    }

    [Fact]
    public void HashPasswordIsPbkdf2Sha256OfAHexSalt()
    {
        Assert.Equal("4B2CDB5968A256076CAE3BB440C08B6BFB264AFC95158C76BB622BE55D353FDC",
            Database.HashPassword("Manager123!", "BE94A1405BF68D3CEBF5863F2E7AE692"));
        // The salt is read as hex, so a non-hex salt throws FormatException.
        Assert.Throws<FormatException>(() => Database.HashPassword("Manager123!", "not hex"));
    }
}
