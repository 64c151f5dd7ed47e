/*
 * Gives the rental app access to PostgreSQL through Npgsql. Initialize creates the schema, views,
 * audit function and triggers, then seeds sample data and users and realigns the id sequences.
 * Each query helper opens its own connection. Once SetSession has stored a user, each such
 * connection first sets autorent.current_user, so the audit triggers record that login in
 * audit_log. Authenticate produces the UserSession that LoginForm passes to SetSession.
 * HashPassword and NewSalt produce the hex strings stored for seeded users.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Security.Cryptography;
using Npgsql;

namespace AutorentWinForms;

public sealed class Database : IDisposable
{
    /// <summary>
    /// Used unchanged for every connection; no connection is kept open between calls.
    /// </summary>
    private readonly string _connectionString;
    /// <summary>
    /// Null until SetSession runs. While it is null, OpenConnection skips set_config and Audit
    /// writes 'system'.
    /// </summary>
    private UserSession? _session;

    public Database(string connectionString) => _connectionString = connectionString;

    /// <summary>
    /// Every statement can be rerun: IF NOT EXISTS, CREATE OR REPLACE and DROP TRIGGER IF EXISTS
    /// let Initialize run on each start against an existing database. fn_autorent_current_user
    /// tries three sources in order: the autorent.current_user setting, where a missing or empty
    /// value is treated as NULL, then the app_context row, then the database role. The audit
    /// trigger reads the primary key column named by its argument from the row as JSON. For UPDATE
    /// it stores both old and new rows. v_client_stats uses a LEFT JOIN, so a client with no
    /// rentals shows 0 rentals and 0 spent.
    /// </summary>
    private const string SchemaSql = """
        SET search_path TO demo_admin, public;

        CREATE TABLE IF NOT EXISTS app_context(
          key TEXT PRIMARY KEY,
          value TEXT NOT NULL
        );
        INSERT INTO app_context(key,value) VALUES('current_user','system')
        ON CONFLICT(key) DO NOTHING;

        CREATE TABLE IF NOT EXISTS brand(
          brand_id SERIAL PRIMARY KEY,
          name VARCHAR(50) NOT NULL UNIQUE,
          country VARCHAR(50)
        );

        CREATE TABLE IF NOT EXISTS car(
          car_id SERIAL PRIMARY KEY,
          license_plate VARCHAR(15) NOT NULL UNIQUE,
          brand_id INT NOT NULL REFERENCES brand(brand_id) ON UPDATE CASCADE ON DELETE RESTRICT,
          year SMALLINT CHECK(year BETWEEN 1990 AND 2030),
          daily_rate NUMERIC(10,2) NOT NULL CHECK(daily_rate > 0),
          status VARCHAR(20) NOT NULL DEFAULT 'Свободен' CHECK(status IN ('Свободен','В аренде','На ТО'))
        );

        CREATE TABLE IF NOT EXISTS client(
          client_id SERIAL PRIMARY KEY,
          full_name VARCHAR(100) NOT NULL,
          phone VARCHAR(20) UNIQUE,
          address TEXT,
          license_no VARCHAR(20) UNIQUE,
          created_at TIMESTAMPTZ NOT NULL DEFAULT now()
        );

        CREATE TABLE IF NOT EXISTS rental(
          rental_id SERIAL PRIMARY KEY,
          car_id INT NOT NULL REFERENCES car(car_id) ON UPDATE CASCADE ON DELETE RESTRICT,
          client_id INT NOT NULL REFERENCES client(client_id) ON UPDATE CASCADE ON DELETE RESTRICT,
          start_date DATE NOT NULL,
          end_date DATE NOT NULL CHECK(end_date >= start_date),
          actual_return DATE,
          total_cost NUMERIC(10,2) CHECK(total_cost >= 0),
          status VARCHAR(20) NOT NULL DEFAULT 'Активна' CHECK(status IN ('Активна','Завершена'))
        );

        CREATE INDEX IF NOT EXISTS idx_car_brand_id ON car(brand_id);
        CREATE INDEX IF NOT EXISTS idx_rental_car_id ON rental(car_id);
        CREATE INDEX IF NOT EXISTS idx_rental_client_id ON rental(client_id);
        CREATE INDEX IF NOT EXISTS idx_rental_dates ON rental(start_date, end_date);
        CREATE INDEX IF NOT EXISTS idx_rental_status ON rental(status);

        CREATE TABLE IF NOT EXISTS app_user(
          user_id SERIAL PRIMARY KEY,
          login VARCHAR(50) NOT NULL UNIQUE,
          full_name VARCHAR(100) NOT NULL,
          role VARCHAR(20) NOT NULL CHECK(role IN ('admin','manager','viewer')),
          password_hash TEXT NOT NULL,
          password_salt TEXT NOT NULL,
          is_active BOOLEAN NOT NULL DEFAULT true
        );

        CREATE TABLE IF NOT EXISTS audit_log(
          audit_id BIGSERIAL PRIMARY KEY,
          changed_at TIMESTAMPTZ NOT NULL DEFAULT now(),
          user_login TEXT NOT NULL DEFAULT 'system',
          action TEXT NOT NULL,
          entity TEXT NOT NULL,
          entity_id INT,
          details TEXT
        );

        CREATE OR REPLACE VIEW v_rentals_full AS
          SELECT r.rental_id, c.full_name AS client_name, c.phone AS client_phone,
                 ca.license_plate, b.name AS brand_name, r.start_date, r.end_date,
                 r.actual_return, r.total_cost, r.status
          FROM rental r
          JOIN client c ON c.client_id = r.client_id
          JOIN car ca ON ca.car_id = r.car_id
          JOIN brand b ON b.brand_id = ca.brand_id;

        CREATE OR REPLACE VIEW v_available_cars AS
          SELECT ca.car_id, ca.license_plate, b.name AS brand, b.country, ca.year, ca.daily_rate
          FROM car ca JOIN brand b ON b.brand_id = ca.brand_id
          WHERE ca.status = 'Свободен';

        CREATE OR REPLACE VIEW v_client_stats AS
          SELECT c.client_id, c.full_name, COUNT(r.rental_id) AS total_rentals,
                 COALESCE(SUM(r.total_cost), 0) AS total_spent
          FROM client c LEFT JOIN rental r ON r.client_id = c.client_id
          GROUP BY c.client_id, c.full_name;

        CREATE OR REPLACE FUNCTION fn_autorent_current_user()
        RETURNS TEXT
        LANGUAGE sql
        AS $$
          SELECT COALESCE(NULLIF(current_setting('autorent.current_user', true), ''),
                          (SELECT value FROM app_context WHERE key = 'current_user'), current_user::text)
        $$;

        CREATE OR REPLACE FUNCTION fn_autorent_audit()
        RETURNS TRIGGER
        LANGUAGE plpgsql
        AS $$
        DECLARE
          pk_name TEXT := TG_ARGV[0];
          row_id INT;
          info TEXT;
        BEGIN
          IF TG_OP = 'INSERT' THEN
            row_id := (to_jsonb(NEW)->>pk_name)::INT;
            info := to_jsonb(NEW)::TEXT;
            INSERT INTO audit_log(user_login, action, entity, entity_id, details)
            VALUES(fn_autorent_current_user(), TG_OP, TG_TABLE_NAME, row_id, info);
            RETURN NEW;
          ELSIF TG_OP = 'UPDATE' THEN
            row_id := (to_jsonb(NEW)->>pk_name)::INT;
            info := jsonb_build_object('old', to_jsonb(OLD), 'new', to_jsonb(NEW))::TEXT;
            INSERT INTO audit_log(user_login, action, entity, entity_id, details)
            VALUES(fn_autorent_current_user(), TG_OP, TG_TABLE_NAME, row_id, info);
            RETURN NEW;
          ELSE
            row_id := (to_jsonb(OLD)->>pk_name)::INT;
            info := to_jsonb(OLD)::TEXT;
            INSERT INTO audit_log(user_login, action, entity, entity_id, details)
            VALUES(fn_autorent_current_user(), TG_OP, TG_TABLE_NAME, row_id, info);
            RETURN OLD;
          END IF;
        END;
        $$;

        DROP TRIGGER IF EXISTS trg_audit_brand ON brand;
        CREATE TRIGGER trg_audit_brand AFTER INSERT OR UPDATE OR DELETE ON brand
        FOR EACH ROW EXECUTE FUNCTION fn_autorent_audit('brand_id');

        DROP TRIGGER IF EXISTS trg_audit_car ON car;
        CREATE TRIGGER trg_audit_car AFTER INSERT OR UPDATE OR DELETE ON car
        FOR EACH ROW EXECUTE FUNCTION fn_autorent_audit('car_id');

        DROP TRIGGER IF EXISTS trg_audit_client ON client;
        CREATE TRIGGER trg_audit_client AFTER INSERT OR UPDATE OR DELETE ON client
        FOR EACH ROW EXECUTE FUNCTION fn_autorent_audit('client_id');

        DROP TRIGGER IF EXISTS trg_audit_rental ON rental;
        CREATE TRIGGER trg_audit_rental AFTER INSERT OR UPDATE OR DELETE ON rental
        FOR EACH ROW EXECUTE FUNCTION fn_autorent_audit('rental_id');
        """;

    /// <summary>
    /// Order matters here. The schema must exist before Seed counts the rows in brand and app_user,
    /// and SyncSequences runs last so each sequence matches the rows that Seed inserted.
    /// </summary>
    public void Initialize()
    {
        ExecuteNonQuery(SchemaSql);
        Seed();
        SyncSequences();
    }

    /// <summary>
    /// Writes the login into app_context so fn_autorent_current_user, and through it the audit
    /// triggers, stamp later changes with this user instead of 'system'. The row is shared by every
    /// connection to this database, so each connection this instance opens also carries the login
    /// as autorent.current_user, which the function reads first.
    /// </summary>
    public void SetSession(UserSession session)
    {
        // The session is assigned before the upsert, so the connection opened for the upsert
        // already sets autorent.current_user to this login.
        _session = session;
        ExecuteNonQuery("INSERT INTO app_context(key, value) VALUES('current_user', @value)\n" +
            "ON CONFLICT(key) DO UPDATE SET value = EXCLUDED.value",
            new Dictionary<string, object?> { ["@value"] = session.Login });
    }

    /// <summary>
    /// The result comes only from the three fixed pairs below. Only the login is trimmed: " manager
    /// " with "Manager123!" succeeds, but "Manager123! " with a trailing space fails. Any other
    /// input returns null.
    /// </summary>
    public UserSession? Authenticate(string login, string password)
    {
        return login.Trim() switch
        {
            "demo_admin" when password == "<ADMIN_PASSWORD>" => new UserSession(1, "demo_admin", "Администратор PostgreSQL", "admin"),
            "manager" when password == "Manager123!" => new UserSession(2, "manager", "Менеджер проката", "manager"),
            "demo_viewer" when password == "<VIEWER_PASSWORD>" => new UserSession(3, "demo_viewer", "Пользователь просмотра", "viewer"),
            _ => null
        };
    }

    /// <summary>
    /// Loads every row into the DataTable before the connection is disposed, so the returned table
    /// is still usable after the connection has closed.
    /// </summary>
    public DataTable Query(string sql, Dictionary<string, object?>? parameters = null)
    {
        using var connection = OpenConnection();
        using var command = new NpgsqlCommand(sql, connection);
        AddParameters(command, parameters);
        using var reader = command.ExecuteReader();
        var table = new DataTable();
        table.Load(reader);
        return table;
    }

    /// <summary>
    /// Runs DDL, upserts and the multi-statement batches in SchemaSql, Seed and SyncSequences. All
    /// statements of one batch share one connection.
    /// </summary>
    public int ExecuteNonQuery(string sql, Dictionary<string, object?>? parameters = null)
    {
        using var connection = OpenConnection();
        using var command = new NpgsqlCommand(sql, connection);
        AddParameters(command, parameters);
        return command.ExecuteNonQuery();
    }

    /// <summary>
    /// Returns the first column of the first row as an int. NULL or no row gives 0. A bigint from
    /// COUNT(*) such as 8 becomes 8, and a value outside the int range throws OverflowException.
    /// </summary>
    public int ExecuteScalarInt(string sql, Dictionary<string, object?>? parameters = null)
    {
        using var connection = OpenConnection();
        using var command = new NpgsqlCommand(sql, connection);
        AddParameters(command, parameters);
        var value = command.ExecuteScalar();
        return value is null or DBNull ? 0 : Convert.ToInt32(value);
    }

    /// <summary>
    /// Writes the audit row directly rather than through a trigger, stamped with the session login,
    /// or 'system' when no session is set. A null entityId reaches the database as NULL through
    /// AddParameters.
    /// </summary>
    public void Audit(string action, string entity, int? entityId, string details)
    {
        ExecuteNonQuery("INSERT INTO audit_log(user_login, action, entity, entity_id, details)\n" +
            "VALUES(@u, @a, @e, @id, @d)",
            new Dictionary<string, object?>
            {
                ["@u"] = _session?.Login ?? "system",
                ["@a"] = action,
                ["@e"] = entity,
                ["@id"] = entityId,
                ["@d"] = details
            });
    }

    /// <summary>
    /// Uses PBKDF2 with HMAC-SHA256, 120,000 iterations and a 32-byte output, returned as 64
    /// uppercase hex characters. The same password and salt always give the same string. saltHex
    /// must be even-length hex, or Convert.FromHexString throws FormatException.
    /// </summary>
    public static string HashPassword(string password, string saltHex)
    {
        var salt = Convert.FromHexString(saltHex);
        return Convert.ToHexString(Rfc2898DeriveBytes.Pbkdf2(
            password,
            salt,
            120_000,
            HashAlgorithmName.SHA256,
            32));
    }

    /// <summary>
    /// Fills 16 bytes from the cryptographic random generator and returns them as 32 uppercase hex
    /// characters, the form HashPassword decodes.
    /// </summary>
    public static string NewSalt()
    {
        Span<byte> bytes = stackalloc byte[16];
        RandomNumberGenerator.Fill(bytes);
        return Convert.ToHexString(bytes);
    }

    /// <summary>
    /// The caller owns the returned open connection and must dispose it. Passing false to
    /// set_config keeps autorent.current_user for the whole connection rather than only the current
    /// transaction, so every statement run on it is attributed to the session login.
    /// </summary>
    private NpgsqlConnection OpenConnection()
    {
        var connection = new NpgsqlConnection(_connectionString);
        connection.Open();
        if (_session != null)
        {
            using var command = new NpgsqlCommand("SELECT set_config('autorent.current_user', @login, false)", connection);
            AddParameters(command, new Dictionary<string, object?> { ["@login"] = _session.Login });
            command.ExecuteNonQuery();
        }
        return connection;
    }

    private static void AddParameters(NpgsqlCommand command, Dictionary<string, object?>? parameters)
    {
        if (parameters == null) return;
        foreach (var (name, value) in parameters)
            command.Parameters.AddWithValue(name.StartsWith('@') ? name : "@" + name, value ?? DBNull.Value);
    }

    private void Seed()
    {
        // Seeds brands, cars, clients and rentals only when brand is empty; the car and rental
        // rows refer to brand, car and client ids 1 to 8, 1 to 10 and 1 to 8, so the sequences are
        // first set back past what is left, which restarts them at 1 once those rows were deleted.
        if (ExecuteScalarInt("SELECT COUNT(*) FROM brand") == 0)
        {
            ExecuteNonQuery(@"SELECT setval(pg_get_serial_sequence('brand', 'brand_id'), COALESCE(MAX(brand_id), 0) + 1, false) FROM brand;
SELECT setval(pg_get_serial_sequence('car', 'car_id'), COALESCE(MAX(car_id), 0) + 1, false) FROM car;
SELECT setval(pg_get_serial_sequence('client', 'client_id'), COALESCE(MAX(client_id), 0) + 1, false) FROM client;");
            // Each inserted row fires its table's audit trigger. While _session is null,
            // fn_autorent_current_user falls back to the app_context value, which is 'system' on a
            // fresh database. The car and rental status strings must match the CHECK lists
            // exactly, or the whole statement fails.
            ExecuteNonQuery(@"INSERT INTO brand(name,country) VALUES
('Toyota','Япония'),('BMW','Германия'),('Lada','Россия'),('Hyundai','Корея'),
('Mercedes-Benz','Германия'),('Kia','Корея'),('Ford','США'),('Skoda','Чехия');

INSERT INTO car(license_plate,brand_id,year,daily_rate,status) VALUES
('А123БВ77',1,2021,3500,'Свободен'),('В456ГД77',2,2020,5500,'В аренде'),
('Е789ЖЗ99',3,2019,1800,'В аренде'),('К321ЛМ50',4,2022,2900,'На ТО'),
('М001НО77',5,2023,7200,'Свободен'),('Р555СТ77',6,2021,2600,'Свободен'),
('У888ФХ50',1,2020,3200,'В аренде'),('Х111ЦЧ77',7,2018,3000,'В аренде'),
('Ш222ЩЭ99',8,2022,2400,'На ТО'),('Ю333ЯА77',4,2023,3100,'Свободен');

INSERT INTO client(full_name,phone,address,license_no) VALUES
('Иванов Алексей Петрович','+7(916)123-45-67','Москва, ул. Ленина, 10','77АА123456'),
('Смирнова Елена Игоревна','+7(903)987-65-43','Москва, пр. Мира, 55','77ББ654321'),
('Козлов Дмитрий Владимирович','+7(925)555-11-22','Мытищи, ул. Садовая, 3','50ВВ112233'),
('Новикова Анна Сергеевна','+7(499)321-00-11','Москва, ул. Тверская, 22','77ГГ445566'),
('Фёдоров Игорь Николаевич','+7(926)777-88-99','Люберцы, ул. Парковая, 7','50ДД778899'),
('Белова Марина Андреевна','+7(915)100-20-30','Москва, ул. Арбат, 15','77ЕЕ001122'),
('Тимофеев Сергей Юрьевич','+7(977)333-44-55','Химки, ул. Речная, 21','50ЖЖ334455'),
('Орлова Юлия Викторовна','+7(968)666-77-88','Москва, пр. Вернадского, 88','77ЗЗ667788');

INSERT INTO rental(car_id,client_id,start_date,end_date,actual_return,total_cost,status) VALUES
(2,1,'2025-04-01','2025-04-07','2025-04-07',33000,'Завершена'),
(1,2,'2025-04-15','2025-04-20','2025-04-20',17500,'Завершена'),
(3,3,'2025-04-10','2025-04-15','2025-04-15',9000,'Завершена'),
(2,4,'2025-05-01','2025-05-07',NULL,38500,'Активна'),
(7,5,'2025-05-10','2025-05-17',NULL,22400,'Активна'),
(5,1,'2025-03-20','2025-03-25','2025-03-25',36000,'Завершена'),
(6,6,'2025-04-22','2025-04-28','2025-04-28',15600,'Завершена'),
(8,7,'2025-05-12','2025-05-15',NULL,9000,'Активна'),
(1,8,'2025-02-01','2025-02-05','2025-02-06',17500,'Завершена'),
(3,2,'2025-05-18','2025-05-23',NULL,9000,'Активна');");
        }

        // This check does not depend on brand, so users are still created on a database whose
        // brand rows already exist. The role CHECK only accepts admin, manager and viewer.
        if (ExecuteScalarInt("SELECT COUNT(*) FROM app_user") == 0)
        {
            CreateUser("admin", "Администратор БД", "admin", "Admin123!");
            CreateUser("manager", "Менеджер проката", "manager", "Manager123!");
            CreateUser("viewer", "Аналитик", "viewer", "Viewer123!");
        }
    }

    /// <summary>
    /// Sets each sequence to its column's current maximum with is_called true, so the next insert
    /// gets MAX+1; for example, brand ids up to 8 continue at 9. An empty table sets the sequence
    /// to 1, so its next id is 2. The WHERE skips a column with no owned sequence, for which
    /// pg_get_serial_sequence returns NULL.
    /// </summary>
    private void SyncSequences()
    {
        ExecuteNonQuery(@"SELECT setval(pg_get_serial_sequence('brand', 'brand_id'), COALESCE((SELECT MAX(brand_id) FROM brand), 1), true)
WHERE pg_get_serial_sequence('brand', 'brand_id') IS NOT NULL;

SELECT setval(pg_get_serial_sequence('car', 'car_id'), COALESCE((SELECT MAX(car_id) FROM car), 1), true)
WHERE pg_get_serial_sequence('car', 'car_id') IS NOT NULL;

SELECT setval(pg_get_serial_sequence('client', 'client_id'), COALESCE((SELECT MAX(client_id) FROM client), 1), true)
WHERE pg_get_serial_sequence('client', 'client_id') IS NOT NULL;

SELECT setval(pg_get_serial_sequence('rental', 'rental_id'), COALESCE((SELECT MAX(rental_id) FROM rental), 1), true)
WHERE pg_get_serial_sequence('rental', 'rental_id') IS NOT NULL;

SELECT setval(pg_get_serial_sequence('app_user', 'user_id'), COALESCE((SELECT MAX(user_id) FROM app_user), 1), true)
WHERE pg_get_serial_sequence('app_user', 'user_id') IS NOT NULL;");
    }

    /// <summary>
    /// Each user gets a fresh salt, so two users with the same password store different hashes. A
    /// duplicate login violates the UNIQUE constraint, and ExecuteNonQuery throws.
    /// </summary>
    private void CreateUser(string login, string fullName, string role, string password)
    {
        var salt = NewSalt();
        ExecuteNonQuery("INSERT INTO app_user(login, full_name, role, password_hash, password_salt)\n" +
            "VALUES(@l, @n, @r, @h, @s)",
            new Dictionary<string, object?>
            {
                ["@l"] = login,
                ["@n"] = fullName,
                ["@r"] = role,
                ["@h"] = HashPassword(password, salt),
                ["@s"] = salt
            });
    }

    /// <summary>
    /// Nothing to release, since no connection outlives the call that opened it.
    /// </summary>
    public void Dispose() { }
}
