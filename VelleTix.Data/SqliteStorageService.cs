/*
 * Keeps a workshop's customers, vehicles, reminders, catalog items and shop settings in one SQLite
 * file. Each call opens a new unpooled connection and disposes it before returning.
 * InitializeAsync must run first: MigrateTo brings the file up to Schema.CurrentVersion, records
 * each applied step in schema_migrations and backs up a non-empty file before changing it. Methods
 * do their work synchronously before returning their task, and writes with several statements
 * share one transaction so they commit or roll back together. Small helpers convert between .NET
 * values and SQLite cells: nulls become DBNull, dates are stored as yyyy-MM-dd text, and plates
 * get a normalized key.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using VelleTix.Core;
using Microsoft.Data.Sqlite;

namespace VelleTix.Data;

public class SqliteStorageService : IStorageService
{
    /// <summary>
    /// The version Schema.Migrations reaches.
    /// </summary>
    private const int CurrentSchemaVersion = Schema.CurrentVersion;

    /// <summary>
    /// Absolute path of the database file. Its folder also holds the backups folder and the
    /// temporary file that ResetToEmptyAsync builds.
    /// </summary>
    private readonly string _databasePath;

    public SqliteStorageService(string databasePath)
    {
        // Resolving to a full path here fixes the location against the current directory at
        // construction time. It also gives Path.GetDirectoryName a folder to return in the methods
        // that create directories beside the file.
        _databasePath = Path.GetFullPath(databasePath);
    }

    public Task InitializeAsync(CancellationToken cancellationToken = default)
    {
        // Always targets the newest version; lower targets can only be reached by calling
        // MigrateTo directly.
        MigrateTo(CurrentSchemaVersion, cancellationToken);
        return Task.CompletedTask;
    }

    internal void MigrateTo(int targetVersion, CancellationToken cancellationToken = default)
    {
        // Versions are 1-based: version N runs Schema.Migrations[N - 1], so 0, or anything past
        // the newest version, has no script.
        if (targetVersion < 1 || targetVersion > CurrentSchemaVersion)
        {
            throw new ArgumentOutOfRangeException(nameof(targetVersion));
        }

        // Creates the parent folder, so opening a new path creates the file instead of failing.
        Directory.CreateDirectory(Path.GetDirectoryName(_databasePath)!);
        using var connection = Open();
        // A file without the schema_migrations table, including a brand-new empty one, counts as
        // version 0. Coalesce turns an empty table into 0, so Scalar never sees NULL.
        long currentVersion = Scalar(connection, "SELECT count(*) FROM sqlite_master WHERE type='table' AND name='schema_migrations'") != 0
            ? Scalar(connection, "SELECT coalesce(max(version), 0) FROM schema_migrations")
            : 0;
        // A file written by a newer schema is rejected outright, even when targetVersion is lower,
        // instead of being read with the older schema.
        if (currentVersion > CurrentSchemaVersion)
        {
            throw new InvalidOperationException("資料庫版本高於此程式，拒絕降級");
        }

        // The file is already at or past the target, so nothing runs and no backup is taken.
        if (currentVersion >= targetVersion)
        {
            return;
        }

        // Version 0 means there is no schema or data yet, so only an existing database is copied
        // before it is altered.
        if (currentVersion > 0)
        {
            Backup(connection);
        }

        // Each version gets its own transaction and its own schema_migrations row. Example: a file
        // at version 2 with target 4 runs Migrations[2], records 3 and commits, then runs
        // Migrations[3] and records 4. If step 4 throws, version 3 stays committed and the next
        // run resumes from there.
        for (long version = currentVersion + 1; version <= targetVersion; version++)
        {
            // Cancellation is only honoured between versions, never inside a half-applied one.
            cancellationToken.ThrowIfCancellationRequested();
            using var transaction = connection.BeginTransaction();
            if (version == 1)
            {
                // The bookkeeping table is created inside the first migration's transaction. If
                // that step fails, no table is left behind and the file still reads as version 0.
                Execute(connection, transaction, "CREATE TABLE schema_migrations (version INTEGER PRIMARY KEY, applied_at TEXT NOT NULL)");
            }

            Execute(connection, transaction, Schema.Migrations[(int)(version - 1)]);
            using var command = connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText = "INSERT INTO schema_migrations(version, applied_at) VALUES ($version, $at)";
            command.Parameters.AddWithValue("$version", version);
            // The round-trip "O" format keeps the UTC offset in the stored text.
            command.Parameters.AddWithValue("$at", DateTimeOffset.UtcNow.ToString("O"));
            command.ExecuteNonQuery();
            transaction.Commit();
        }
    }

    public Task<DashboardSummary> GetDashboardAsync(CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        using var connection = Open();
        // Runs three separate counts on one connection. The third counts only work orders in the
        // four listed statuses, so any other status is left out.
        return Task.FromResult(new DashboardSummary(
            Scalar(connection, "SELECT count(*) FROM customers"),
            Scalar(connection, "SELECT count(*) FROM vehicles"),
            Scalar(connection, "SELECT count(*) FROM work_orders WHERE status IN ('Estimate','InProgress','Completed','ImportReview')")));
    }

    public Task<long> CreateCustomerWithVehicleAsync(CustomerDraft customer, VehicleDraft vehicle, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(customer);
        ArgumentNullException.ThrowIfNull(vehicle);
        // All four texts must contain a non-whitespace character. PlateKey is stored exactly as
        // given; it is not run through NormalizePlate as it is in SaveVehicleAsync.
        if (string.IsNullOrWhiteSpace(customer.Code) || string.IsNullOrWhiteSpace(customer.Name) ||
            string.IsNullOrWhiteSpace(vehicle.Plate) || string.IsNullOrWhiteSpace(vehicle.PlateKey))
        {
            throw new ArgumentException("客戶代碼、名稱、車牌及正規化車牌不可空白");
        }

        cancellationToken.ThrowIfCancellationRequested();
        using var connection = Open();
        // One transaction covers both inserts. If the vehicle insert throws, the transaction is
        // disposed without a commit and the customer row is rolled back too.
        using var transaction = connection.BeginTransaction();
        long customerId;
        using (var command = connection.CreateCommand())
        {
            command.Transaction = transaction;
            command.CommandText = "INSERT INTO customers(code,name,address) VALUES ($code,$name,$address) RETURNING id";
            command.Parameters.AddWithValue("$code", customer.Code);
            command.Parameters.AddWithValue("$name", customer.Name);
            command.Parameters.AddWithValue("$address", (object?)customer.Address ?? DBNull.Value);
            // RETURNING id hands back the new row id as a long, which links the vehicle row below
            // to this customer.
            customerId = (long)command.ExecuteScalar()!;
        }

        using (var command = connection.CreateCommand())
        {
            command.Transaction = transaction;
            command.CommandText = "INSERT INTO vehicles(current_customer_id,plate,plate_key,model) VALUES ($customer,$plate,$key,$model)";
            command.Parameters.AddWithValue("$customer", customerId);
            command.Parameters.AddWithValue("$plate", vehicle.Plate);
            command.Parameters.AddWithValue("$key", vehicle.PlateKey);
            command.Parameters.AddWithValue("$model", (object?)vehicle.Model ?? DBNull.Value);
            command.ExecuteNonQuery();
        }

        transaction.Commit();
        return Task.FromResult(customerId);
    }

    /// <summary>
    /// Virtual and throwing here; a derived class can override both import methods to supply the
    /// feature.
    /// </summary>
    public virtual Task<ImportPreview> PreviewImportAsync(IReadOnlyList<string> paths, CancellationToken cancellationToken = default)
    {
        throw new NotSupportedException("此儲存服務未設定舊資料匯入功能");
    }

    public virtual Task<ImportResult> CommitImportAsync(CancellationToken cancellationToken = default)
    {
        throw new NotSupportedException("此儲存服務未設定舊資料匯入功能");
    }

    private SqliteConnection Open()
    {
        // ForeignKeys enables foreign-key enforcement for this connection. With pooling off,
        // disposing the connection closes the file instead of leaving a pooled handle on it.
        // DefaultTimeout sets the command timeout in seconds.
        var connection = new SqliteConnection(new SqliteConnectionStringBuilder
        {
            DataSource = _databasePath,
            ForeignKeys = true,
            Pooling = false,
            DefaultTimeout = 30
        }.ToString());
        connection.Open();
        return connection;
    }

    private void Backup(SqliteConnection source)
    {
        // Copies taken before a migration go to a backups folder beside the database.
        var backupDirectory = Path.Combine(Path.GetDirectoryName(_databasePath)!, "backups");
        Directory.CreateDirectory(backupDirectory);
        // The name carries the newest schema version, a UTC timestamp to the second and a GUID, so
        // two backups made in the same second still get distinct files.
        var backupPath = Path.Combine(backupDirectory, $"velletix-before-v{CurrentSchemaVersion}-{DateTimeOffset.UtcNow:yyyyMMddHHmmss}-{Guid.NewGuid():N}.db");
        var builder = new SqliteConnectionStringBuilder
        {
            DataSource = backupPath,
            Pooling = false
        };
        using var destination = new SqliteConnection(builder.ToString());
        destination.Open();
        // BackupDatabase uses SQLite's online backup to copy the whole source database into the
        // newly opened destination file.
        source.BackupDatabase(destination);
    }

    private static long Scalar(SqliteConnection connection, string sql)
    {
        using var command = connection.CreateCommand();
        command.CommandText = sql;
        // Only for queries whose first cell is an integer. A NULL or empty result would fail the
        // cast, which is why the callers use count and coalesce.
        return (long)command.ExecuteScalar()!;
    }

    private static void Execute(SqliteConnection connection, SqliteTransaction transaction, string sql)
    {
        using var command = connection.CreateCommand();
        // Binding the transaction is required: Microsoft.Data.Sqlite rejects a command on a
        // connection with a pending transaction unless the command is enlisted in it.
        command.Transaction = transaction;
        command.CommandText = sql;
        command.ExecuteNonQuery();
    }

    public Task<string> CreateBackupAsync(CancellationToken cancellationToken = default)
    {
        // Uses the same backups folder as the migration backups, but the file is named by
        // CreateBackupToAsync.
        var directory = Path.Combine(Path.GetDirectoryName(_databasePath)!, "backups");
        return CreateBackupToAsync(directory, cancellationToken);
    }

    public Task<string> CreateBackupToAsync(string directory, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Empty or whitespace-only folder paths are refused before any folder or file is created.
        if (string.IsNullOrWhiteSpace(directory))
        {
            throw new ArgumentException("請選擇備份資料夾", nameof(directory));
        }

        Directory.CreateDirectory(directory);
        // The timestamp is local time, unlike the UTC one in migration backups; the GUID keeps
        // names unique within the same second.
        var backupPath = Path.Combine(directory, $"VelleTix-備份-{DateTimeOffset.Now:yyyyMMdd-HHmmss}-{Guid.NewGuid():N}.db");
        using var source = Open();
        var builder = new SqliteConnectionStringBuilder
        {
            DataSource = backupPath,
            Pooling = false
        };
        using var destination = new SqliteConnection(builder.ToString());
        destination.Open();
        source.BackupDatabase(destination);
        // Returns the full path of the copy that was written.
        return Task.FromResult(backupPath);
    }

    public async Task ResetToEmptyAsync(CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // The fresh database is built beside the live file with a unique suffix, so the move below
        // stays within one folder.
        var temporary = _databasePath + ".reset-" + Guid.NewGuid().ToString("N");
        try
        {
            // A second service instance on the temporary path runs every migration, which produces
            // an empty database at the current version.
            await new SqliteStorageService(temporary).InitializeAsync(cancellationToken);
            cancellationToken.ThrowIfCancellationRequested();
            using (var connection = Open())
            using (var command = connection.CreateCommand())
            {
                // Switching the live file to rollback-journal mode makes SQLite fold any
                // write-ahead log back into the main file. SQLite answers with the mode actually
                // in effect, so any reply other than delete means the switch did not happen, and
                // the reset stops before the file is touched.
                command.CommandText = "PRAGMA journal_mode=DELETE";
                if (!string.Equals(command.ExecuteScalar() as string, "delete", StringComparison.OrdinalIgnoreCase))
                {
                    throw new IOException("資料仍在使用中，無法安全清空");
                }
            }

            // Overwrites the live database with the empty one. This happens only after the
            // connection above has been disposed.
            File.Move(temporary, _databasePath, true);
        }
        finally
        {
            // Runs after success and failure alike. After a successful move the temporary path no
            // longer exists; otherwise the partly built file is removed.
            if (File.Exists(temporary))
            {
                File.Delete(temporary);
            }
        }
    }

    public Task<IReadOnlyList<CustomerRow>> SearchCustomersAsync(string query, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        using var connection = Open();
        using var command = connection.CreateCommand();
        // An empty query matches every customer. Otherwise a customer matches when the text occurs
        // in its name, its code, any of its contact values or the plate of a vehicle it currently
        // owns. SQLite LIKE ignores case only for ASCII letters. The phone column is the primary
        // phone, or else the phone with the lowest id.
        command.CommandText = """
            SELECT c.id,c.code,c.name,c.address,
              (SELECT value FROM customer_contacts WHERE customer_id=c.id AND kind='Phone' ORDER BY is_primary DESC,id LIMIT 1)
            FROM customers c
            WHERE $q='' OR c.name LIKE $like ESCAPE '\' OR c.code LIKE $like ESCAPE '\' OR
              EXISTS(SELECT 1 FROM customer_contacts WHERE customer_id=c.id AND value LIKE $like ESCAPE '\') OR
              EXISTS(SELECT 1 FROM vehicles WHERE current_customer_id=c.id AND plate LIKE $like ESCAPE '\')
            ORDER BY c.name,c.id
            """;
        // query must not be null, because Replace is called on it below. Whitespace is not treated
        // as empty: a query of two spaces matches only values that contain two spaces.
        command.Parameters.AddWithValue("$q", query);
        // \, % and _ are escaped so they match literally. For example, "A_1" becomes "%A\_1%".
        command.Parameters.AddWithValue("$like", "%" + query.Replace("\\", "\\\\").Replace("%", "\\%").Replace("_", "\\_") + "%");
        var rows = new List<CustomerRow>();
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            // The phone (column 4) is passed before the address (column 3); Text turns NULL cells
            // into null.
            rows.Add(new CustomerRow(reader.GetInt64(0), reader.GetString(1), reader.GetString(2), Text(reader, 4), Text(reader, 3)));
        }

        return Task.FromResult<IReadOnlyList<CustomerRow>>(rows);
    }

    public Task<IReadOnlyList<VehicleRow>> GetVehiclesAsync(long customerId, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        using var connection = Open();
        using var command = connection.CreateCommand();
        // Each correlated subquery takes the newest active reminder of its kind, chosen by the
        // highest id. A vehicle without one gets NULL, which the Long and Date helpers turn into
        // null.
        command.CommandText = """
            SELECT v.id,v.current_customer_id,v.plate,v.model,v.odometer_km,
             (SELECT due_date FROM reminders WHERE vehicle_id=v.id AND kind='Maintenance' AND state='Active' ORDER BY id DESC LIMIT 1),
             (SELECT due_km FROM reminders WHERE vehicle_id=v.id AND kind='Maintenance' AND state='Active' ORDER BY id DESC LIMIT 1),
             (SELECT due_date FROM reminders WHERE vehicle_id=v.id AND kind='Inspection' AND state='Active' ORDER BY id DESC LIMIT 1)
            FROM vehicles v WHERE v.current_customer_id=$id ORDER BY v.plate,v.id
            """;
        command.Parameters.AddWithValue("$id", customerId);
        var rows = new List<VehicleRow>();
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            rows.Add(new VehicleRow(reader.GetInt64(0), reader.GetInt64(1), reader.GetString(2), Text(reader, 3), Long(reader, 4), Date(reader, 5), Long(reader, 6), Date(reader, 7)));
        }

        return Task.FromResult<IReadOnlyList<VehicleRow>>(rows);
    }

    public Task<long> SaveCustomerAsync(CustomerEditor customer, CancellationToken cancellationToken = default)
    {
        // Only the name is required; address and phone may be blank.
        if (string.IsNullOrWhiteSpace(customer.Name))
        {
            throw new ArgumentException("請輸入客戶姓名");
        }

        cancellationToken.ThrowIfCancellationRequested();
        using var connection = Open();
        // The customer row and its phone contact change in one transaction. One command is reused,
        // with Parameters.Clear between statements, so earlier bindings do not carry into later
        // SQL.
        using var transaction = connection.BeginTransaction();
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        long? customerId = customer.Id;
        if (!customerId.HasValue)
        {
            command.CommandText = "INSERT INTO customers(code,name,address) VALUES ($code,$name,$address) RETURNING id";
            // A new customer gets a generated code of "C-" plus 32 hex digits, so no code has to
            // be entered.
            command.Parameters.AddWithValue("$code", "C-" + Guid.NewGuid().ToString("N"));
            command.Parameters.AddWithValue("$name", customer.Name.Trim());
            command.Parameters.AddWithValue("$address", Db(customer.Address));
            customerId = (long)command.ExecuteScalar()!;
        }
        else
        {
            command.CommandText = "UPDATE customers SET name=$name,address=$address WHERE id=$id";
            command.Parameters.AddWithValue("$name", customer.Name.Trim());
            command.Parameters.AddWithValue("$address", Db(customer.Address));
            command.Parameters.AddWithValue("$id", customerId.Value);
            // An Id that matches no row changes nothing and throws, and the transaction is rolled
            // back.
            if (command.ExecuteNonQuery() != 1)
            {
                throw new InvalidOperationException("找不到客戶");
            }
        }

        command.Parameters.Clear();
        // Picks the one phone this editor manages: the primary one, or else the oldest by id. Any
        // other phone contacts are left untouched.
        command.CommandText = "SELECT id FROM customer_contacts WHERE customer_id=$id AND kind='Phone' ORDER BY is_primary DESC,id LIMIT 1";
        command.Parameters.AddWithValue("$id", customerId.Value);
        // ExecuteScalar returns null when no row matches, so phoneId is null exactly when the
        // customer has no phone contact yet.
        var phoneId = command.ExecuteScalar() as long?;
        command.Parameters.Clear();
        // A blank phone deletes only the managed phone contact. A non-blank phone updates that
        // contact in place and marks it primary, or inserts a new primary contact.
        if (string.IsNullOrWhiteSpace(customer.Phone))
        {
            if (phoneId.HasValue)
            {
                command.CommandText = "DELETE FROM customer_contacts WHERE id=$id";
                command.Parameters.AddWithValue("$id", phoneId.Value);
                command.ExecuteNonQuery();
            }
        }
        else
        {
            command.CommandText = !phoneId.HasValue
                ? "INSERT INTO customer_contacts(customer_id,kind,value,is_primary) VALUES ($customer,'Phone',$phone,1)"
                : "UPDATE customer_contacts SET value=$phone,is_primary=1 WHERE id=$id";
            command.Parameters.AddWithValue("$phone", customer.Phone.Trim());
            if (!phoneId.HasValue)
            {
                command.Parameters.AddWithValue("$customer", customerId.Value);
            }
            else
            {
                command.Parameters.AddWithValue("$id", phoneId.Value);
            }

            command.ExecuteNonQuery();
        }

        transaction.Commit();
        return Task.FromResult(customerId.Value);
    }

    public Task<long> SaveVehicleAsync(VehicleEditor vehicle, CancellationToken cancellationToken = default)
    {
        // A null MaintenanceKm passes this check, because a comparison with null is false; only
        // negative numbers are rejected.
        if (string.IsNullOrWhiteSpace(vehicle.Plate) || vehicle.CustomerId <= 0 ||
            vehicle.OdometerKm < 0 || vehicle.MaintenanceKm < 0)
        {
            throw new ArgumentException("車牌、車主或里程資料不正確");
        }

        cancellationToken.ThrowIfCancellationRequested();
        using var connection = Open();
        using var transaction = connection.BeginTransaction();
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        long? vehicleId = vehicle.Id;
        // The update matches only while the vehicle still belongs to CustomerId, and it never sets
        // current_customer_id, so it cannot change a vehicle's owner. When Id or owner does not
        // match, RETURNING yields no row and savedId is null.
        command.CommandText = !vehicleId.HasValue
            ? "INSERT INTO vehicles(current_customer_id,plate,plate_key,model,odometer_km) VALUES ($customer,$plate,$key,$model,$km) RETURNING id"
            : "UPDATE vehicles SET plate=$plate,plate_key=$key,model=$model,odometer_km=$km WHERE id=$id AND current_customer_id=$customer RETURNING id";
        command.Parameters.AddWithValue("$customer", vehicle.CustomerId);
        command.Parameters.AddWithValue("$plate", vehicle.Plate.Trim());
        // plate_key is always recomputed from the entered plate, whatever value it held before.
        command.Parameters.AddWithValue("$key", NormalizePlate(vehicle.Plate));
        command.Parameters.AddWithValue("$model", Db(vehicle.Model));
        command.Parameters.AddWithValue("$km", Db(vehicle.OdometerKm));
        if (vehicleId.HasValue)
        {
            command.Parameters.AddWithValue("$id", vehicleId.Value);
        }

        var savedId = command.ExecuteScalar() as long?;
        if (!savedId.HasValue)
        {
            throw new InvalidOperationException("找不到車輛或車主");
        }

        vehicleId = savedId.Value;
        command.Parameters.Clear();
        // Both reminder kinds are deleted in every state and rebuilt from the editor, so clearing
        // a field in the editor removes its reminder.
        command.CommandText = "DELETE FROM reminders WHERE vehicle_id=$id AND kind IN ('Maintenance','Inspection') ";
        command.Parameters.AddWithValue("$id", vehicleId.Value);
        command.ExecuteNonQuery();

        // A maintenance reminder needs a date or a positive km, and a km of 0 is stored as NULL
        // like an empty one. Example: no date and km 5000 gives a row with due_date NULL and
        // due_km 5000.
        if (vehicle.MaintenanceDate.HasValue || vehicle.MaintenanceKm > 0)
        {
            command.Parameters.Clear();
            command.CommandText = "INSERT INTO reminders(vehicle_id,kind,due_date,due_km) VALUES ($id,'Maintenance',$date,$km)";
            command.Parameters.AddWithValue("$id", vehicleId.Value);
            // Dates are written as invariant yyyy-MM-dd text, the only format the Date helper
            // reads back.
            command.Parameters.AddWithValue("$date", Db(vehicle.MaintenanceDate?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)));
            command.Parameters.AddWithValue("$km", Db(vehicle.MaintenanceKm > 0 ? vehicle.MaintenanceKm : null));
            command.ExecuteNonQuery();
        }

        if (vehicle.InspectionDate.HasValue)
        {
            command.Parameters.Clear();
            command.CommandText = "INSERT INTO reminders(vehicle_id,kind,due_date) VALUES ($id,'Inspection',$date)";
            command.Parameters.AddWithValue("$id", vehicleId.Value);
            command.Parameters.AddWithValue("$date", vehicle.InspectionDate.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
            command.ExecuteNonQuery();
        }

        transaction.Commit();
        return Task.FromResult(vehicleId.Value);
    }

    public Task<IReadOnlyList<CatalogRow>> GetCatalogAsync(CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        using var connection = Open();
        using var command = connection.CreateCommand();
        // Service items and parts are merged into one list with a fixed kind label, and ORDER BY
        // 2,3 sorts by that label and then by code. Ids come from two tables and can repeat, so a
        // row is identified by id and kind together. A NULL part unit becomes an empty string; the
        // service item unit is read as it is.
        command.CommandText = "SELECT id,'項目',code,name,unit,default_labor_minor FROM service_items UNION ALL SELECT id,'零件',code,name,coalesce(unit,''),default_price_minor FROM parts ORDER BY 2,3";
        var rows = new List<CatalogRow>();
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            rows.Add(new CatalogRow(reader.GetInt64(0), reader.GetString(1), reader.GetString(2), reader.GetString(3), reader.GetString(4), reader.GetInt64(5)));
        }

        return Task.FromResult<IReadOnlyList<CatalogRow>>(rows);
    }

    public Task<long> SaveCatalogAsync(CatalogEditor item, CancellationToken cancellationToken = default)
    {
        // Kind must be one of the two labels that GetCatalogAsync emits, and it selects the table.
        var validKind = item.Kind is "項目" or "零件";
        if (!validKind || string.IsNullOrWhiteSpace(item.Code) || string.IsNullOrWhiteSpace(item.Name) || item.PriceMinor < 0)
        {
            throw new ArgumentException("目錄資料不正確");
        }

        cancellationToken.ThrowIfCancellationRequested();
        using var connection = Open();
        using var command = connection.CreateCommand();
        // The table and price column come only from these fixed literals, never from the editor's
        // text; every value is bound as a parameter.
        var table = item.Kind == "項目" ? "service_items" : "parts";
        var priceColumn = item.Kind == "項目" ? "default_labor_minor" : "default_price_minor";
        command.CommandText = !item.Id.HasValue
            ? $"INSERT INTO {table}(code,name,unit,{priceColumn}) VALUES ($code,$name,$unit,$price) RETURNING id"
            : $"UPDATE {table} SET code=$code,name=$name,unit=$unit,{priceColumn}=$price WHERE id=$id RETURNING id";
        command.Parameters.AddWithValue("$code", item.Code.Trim());
        command.Parameters.AddWithValue("$name", item.Name.Trim());
        command.Parameters.AddWithValue("$price", item.PriceMinor);
        // Unit must not be null, because Trim is called on it.
        command.Parameters.AddWithValue("$unit", item.Unit.Trim());
        if (item.Id.HasValue)
        {
            command.Parameters.AddWithValue("$id", item.Id.Value);
        }

        // This is a single statement, so no transaction is used. RETURNING id gives null when an
        // update matches no row.
        var savedId = command.ExecuteScalar() as long?;
        if (!savedId.HasValue)
        {
            throw new InvalidOperationException("找不到目錄項目");
        }

        return Task.FromResult(savedId.Value);
    }

    public Task<IReadOnlyList<ReminderRow>> GetRemindersAsync(CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        using var connection = Open();
        using var command = connection.CreateCommand();
        // Every vehicle that has an owner appears. Because of the LEFT JOIN, a vehicle without
        // active reminders yields one row with NULL reminder fields, and a vehicle with both kinds
        // yields two rows. SQLite sorts NULL first in ascending order, so rows without a due date
        // lead the list.
        command.CommandText = """
            SELECT v.id,c.id,c.name,c.address,v.plate,r.kind,r.due_date,r.due_km,v.odometer_km
            FROM vehicles v JOIN customers c ON c.id=v.current_customer_id
            LEFT JOIN reminders r ON r.vehicle_id=v.id AND r.state='Active' AND r.kind IN ('Maintenance','Inspection')
            ORDER BY r.due_date,c.name,v.plate
            """;
        var rows = new List<ReminderRow>();
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            // A vehicle with no matching reminder is reported with the kind "Missing".
            rows.Add(new ReminderRow(reader.GetInt64(0), reader.GetInt64(1), reader.GetString(2), Text(reader, 3), reader.GetString(4), Text(reader, 5) ?? "Missing", Date(reader, 6), Long(reader, 7), Long(reader, 8)));
        }

        return Task.FromResult<IReadOnlyList<ReminderRow>>(rows);
    }

    public Task<ShopSettings> GetShopSettingsAsync(CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        using var connection = Open();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT value_json FROM app_settings WHERE key='shop'";
        var json = command.ExecuteScalar() as string;
        // If no row is stored, or the JSON deserializes to null, ShopSettings.Default is returned
        // instead.
        var settings = json != null
            ? JsonSerializer.Deserialize<ShopSettings>(json) ?? ShopSettings.Default
            : ShopSettings.Default;
        return Task.FromResult(settings);
    }

    public Task SaveShopSettingsAsync(ShopSettings settings, CancellationToken cancellationToken = default)
    {
        // Rejects out-of-range values before anything is written. The hourly rate and reminder
        // days must not be negative, reminder days are at most 3650, and the card fee and tax
        // percentages must lie within 0 to 100.
        if (settings.HourlyRateMinor < 0 ||
            settings.ReminderDays < 0 || settings.ReminderDays > 3650 ||
            settings.CardFeePercent < 0m || settings.CardFeePercent > 100m ||
            settings.TaxPercent < 0m || settings.TaxPercent > 100m)
        {
            throw new ArgumentOutOfRangeException(nameof(settings));
        }

        cancellationToken.ThrowIfCancellationRequested();
        using var connection = Open();
        using var command = connection.CreateCommand();
        // The upsert is keyed on key, so one 'shop' row is kept and replaced on each save.
        command.CommandText = "INSERT INTO app_settings(key,value_json) VALUES ('shop',$json) ON CONFLICT(key) DO UPDATE SET value_json=excluded.value_json";
        command.Parameters.AddWithValue("$json", JsonSerializer.Serialize(settings));
        command.ExecuteNonQuery();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Maps null to DBNull.Value so the parameter binds as SQL NULL.
    /// </summary>
    private static object Db(object? value) => value ?? DBNull.Value;

    private static string? Text(SqliteDataReader reader, int index) =>
        reader.IsDBNull(index) ? null : reader.GetString(index);

    private static long? Long(SqliteDataReader reader, int index) =>
        reader.IsDBNull(index) ? null : reader.GetInt64(index);

    /// <summary>
    /// Returns null for NULL cells and for text that is not exactly yyyy-MM-dd, instead of
    /// throwing.
    /// </summary>
    private static DateOnly? Date(SqliteDataReader reader, int index) =>
        DateOnly.TryParseExact(Text(reader, index), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var date)
            ? date
            : null;

    /// <summary>
    /// Example: " ab-12 3 " becomes "AB123". Full-width characters fold to ASCII through NFKC, as
    /// the vehicle search folds its query.
    /// </summary>
    private static string NormalizePlate(string plate) =>
        new(plate.Normalize(NormalizationForm.FormKC).Where(char.IsLetterOrDigit).Select(char.ToUpperInvariant).ToArray());
}
