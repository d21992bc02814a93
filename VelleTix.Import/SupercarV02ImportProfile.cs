/*
 * Turns a set of legacy Access and dBASE files into rows of the target SQLite database in two
 * passes. PreviewAsync reads every supported source table into an in-memory staging table and
 * marks each row Ready, Enrich, Skipped or Pending with a reason. It then demotes rows whose
 * vehicle or work order cannot be found and returns the staging connection inside an ImportPlan.
 * CommitAsync checks that the sources still hash to the plan's fingerprint, backs up the target,
 * and replays the staged rows in phase order inside one transaction, calling ImportRow for each
 * and linking results through import_source_links. Lookup dictionaries built during the replay let
 * later phases, such as work order lines and payments, find the ids created by earlier phases.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace VelleTix.Import;

/// <summary>
/// Import profile for legacy «極速事務機» (Supercar v0.2) databases.
/// All legacy values are evidence, not workflow truth. Ambiguous values become pending
/// review.
/// </summary>
public sealed class SupercarV02ImportProfile : IImportProfile
{
    /// <summary>
    /// Must equal plan.ProfileId, which CommitAsync checks before it touches the target.
    /// </summary>
    public string Id => "supercar-v02";
    /// <summary>
    /// Paired with the source fingerprint to find import_runs rows. A new value means earlier
    /// completed runs no longer count in PreviewAsync, and CommitAsync opens a fresh run.
    /// </summary>
    private const string RuleVersion = "supercar-v02-1";
    /// <summary>
    /// Maps each accepted source file name, compared case-insensitively, to its main table and a
    /// phase. Staged rows are replayed ordered by phase, then file, then row: customers (10) come
    /// before catalog items (20, 25), orders (30), estimates (35), lines (40, 41), payments (50)
    /// and unpaid balances (60). Files that share phase 40 are ordered by file name.
    /// </summary>
    private static readonly Dictionary<string, (string Table, int Phase)> Sources =
        new(StringComparer.OrdinalIgnoreCase)
        {
            ["Base.mdb"] = ("CUSTOMER", 10),
            ["RCar089.MDB"] = ("RCARFIX", 30),
            ["SCar089.MDB"] = ("SCarfix", 40),
            ["Fixrpt.mdb"] = ("FIXRPT", 40),
            ["PreRCar089.MDB"] = ("PreRCarFix", 35),
            ["PreSCar089.MDB"] = ("PreSCarFix", 41),
            ["Item.MDB"] = ("Item", 20),
            ["FixItem.MDB"] = ("FIXITEM", 25),
            ["Cust_Pay.MDB"] = ("Cust_Pay", 50),
            ["WORK.MDB"] = ("CUSTNOTPAY", 60),
            ["CUSTNAME.DBF"] = ("CUSTNAME", 11)
        };

    /// <summary>
    /// Builds a command on db, optionally bound to tx, with each named parameter; a null value is
    /// bound as DBNull. The caller owns and disposes the returned command.
    /// </summary>
    internal static SqliteCommand Cmd(SqliteConnection db, SqliteTransaction? tx,
        string sql, params (string Name, object? Value)[] args)
    {
        var c = db.CreateCommand();
        c.Transaction = tx; c.CommandText = sql;
        foreach (var a in args) c.Parameters.AddWithValue(a.Name, a.Value ?? DBNull.Value);
        return c;
    }

    internal static long Scalar(SqliteConnection db, SqliteTransaction? tx, string sql,
        params (string Name, object? Value)[] args)
    {
        using var c = Cmd(db, tx, sql, args);
        // When the query returns no row, ExecuteScalar yields null and Convert.ToInt64 turns it
        // into 0. FindOrderId and the receivable lookups rely on that 0 to mean not found.
        return Convert.ToInt64(c.ExecuteScalar(), CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Runs an INSERT and returns the id of the written row, appending RETURNING id unless the
    /// statement already has it. With ON CONFLICT ... DO UPDATE, the id returned is that of the
    /// existing row.
    /// </summary>
    internal static long Insert(SqliteConnection db, SqliteTransaction tx, string sql,
        params (string Name, object? Value)[] args)
        => Scalar(db, tx,
            sql.Contains(" RETURNING id", StringComparison.OrdinalIgnoreCase)
                ? sql : sql + " RETURNING id", args);

    internal static void Exec(SqliteConnection db, SqliteTransaction? tx, string sql,
        params (string Name, object? Value)[] args)
    {
        using var c = Cmd(db, tx, sql, args);
        c.ExecuteNonQuery();
    }

    /// <summary>
    /// Reads a column as trimmed text, or an empty string when the column is absent, so callers
    /// test Length rather than null.
    /// </summary>
    internal static string F(IReadOnlyDictionary<string, string> r, string key)
        => r.TryGetValue(key, out var v) ? v.Trim() : "";

    /// <summary>
    /// Returns the first listed column that is non-empty after trimming, or an empty string when
    /// all are blank or absent. For example, with CUST blank and CUSTNO "A7", the result is "A7".
    /// </summary>
    internal static string First(IReadOnlyDictionary<string, string> r, params string[] keys)
        => keys.Select(k => F(r, k)).FirstOrDefault(s => s.Length > 0) ?? "";

    /// <summary>
    /// Maps blank or whitespace text to SQL NULL, so optional columns are stored as NULL rather
    /// than as empty strings.
    /// </summary>
    internal static object Db(string value) => string.IsNullOrWhiteSpace(value) ? DBNull.Value : value;
    private static string? Date(string value) => ImportEngine.ParseDate(value);

    /// <summary>
    /// Extracts a four-digit year from a legacy year field or returns null. Six digits are read as
    /// year and month, so "201905" gives "2019". Four digits are accepted within 1950..2100. Three
    /// digits within 40..200 are counted from 1911, so "108" gives "2019". Anything else, including
    /// a six-digit value with month 13, gives null.
    /// </summary>
    private static string? Year(string value)
    {
        var s = value.Trim();
        if (s.Length == 6 && int.TryParse(s[..4], out var y) && int.TryParse(s[4..], out var m) && y >= 1950 && y <= 2100 && m is >= 1 and <= 12)
            return s[..4];
        if (s.Length == 4 && int.TryParse(s, out y) && y is >= 1950 and <= 2100) return s;
        if (s.Length == 3 && int.TryParse(s, out y) && y is >= 40 and <= 200) return (y + 1911).ToString(CultureInfo.InvariantCulture);
        return null;
    }

    /// <summary>
    /// Converts a decimal amount to minor units by multiplying by 100 and rounding half away from
    /// zero, so "12.345" becomes 1235 and "1,200" becomes 120000. Unparseable, negative, or
    /// 1,000,000,000 and above become 0, which callers treat as absent.
    /// </summary>
    private static long Money(string raw)
        => decimal.TryParse(raw, NumberStyles.Number, CultureInfo.InvariantCulture, out var v)
            && v >= 0 && v < 1000000000m ? (long)decimal.Round(v * 100m, 0, MidpointRounding.AwayFromZero) : 0;

    /// <summary>
    /// Scales a quantity by 1000 with the same rounding, so "2.5" becomes 2500. Unparseable,
    /// negative or too large input becomes 1000, a quantity of one, rather than 0.
    /// </summary>
    private static long Qty(string raw)
        => decimal.TryParse(raw, NumberStyles.Number, CultureInfo.InvariantCulture, out var v)
           && v >= 0 && v < 1_000_000m
            ? (long)decimal.Round(v * 1000m, 0, MidpointRounding.AwayFromZero) : 1000;

    /// <summary>
    /// Legacy tables name the plate column differently, and the first non-empty of the three is
    /// used.
    /// </summary>
    private static string Plate(IReadOnlyDictionary<string, string> r)
        => First(r, "CAR_ID", "Car_Id", "車牌號碼");
    /// <summary>
    /// Normalises a plate with ImportEngine.PlateKey. A plate that yields no key becomes an empty
    /// string, which PreviewAsync rejects for CUSTOMER rows.
    /// </summary>
    private static string Key(string s) => ImportEngine.PlateKey(s) ?? "";

    /// <summary>
    /// Decides whether an already-linked CUSTOMER row should be replayed to fill gaps in the target
    /// vehicle. It returns true only when exactly one vehicle has the plate key and that vehicle
    /// lacks make, model year, raw year or colour while the source supplies it. A model_year above
    /// 2100 counts as missing.
    /// </summary>
    private static bool NeedsEnrichment(SqliteConnection db, IReadOnlyDictionary<string, string> values)
    {
        using var c = Cmd(db, null,
            "SELECT make,model_year,raw_year,color FROM vehicles WHERE plate_key=$key",
            ("$key", Key(Plate(values))));
        using var reader = c.ExecuteReader();
        if (!reader.Read()) return false;
        var make = (reader.IsDBNull(0) || reader.GetString(0).Length == 0) && F(values, "CARFACTOR2").Length > 0;
        var year = (reader.IsDBNull(1) || reader.GetInt64(1) > 2100) && Year(F(values, "CAR_YEAR")) != null;
        var raw = (reader.IsDBNull(2) || reader.GetString(2).Length == 0) && F(values, "CAR_YEAR").Length > 0;
        var color = (reader.IsDBNull(3) || reader.GetString(3).Length == 0) && F(values, "CAR_COLOR").Length > 0;
        var needed = make || year || raw || color;
        // A second row means two vehicles share the plate key, and such a vehicle is never
        // enriched.
        return !reader.Read() && needed;
    }

    /// <summary>
    /// Pooling is off so that disposing the connection releases the file, and foreign keys are
    /// enforced on every connection opened here. ReadWriteCreate lets CommitAsync create a target
    /// that does not yet exist.
    /// </summary>
    internal static SqliteConnection Open(string path, bool readOnly = false)
    {
        var b = new SqliteConnectionStringBuilder { DataSource = path,
            Mode = readOnly ? SqliteOpenMode.ReadOnly : SqliteOpenMode.ReadWriteCreate,
            ForeignKeys = true, Pooling = false,
            DefaultTimeout = 60 };
        var connection = new SqliteConnection(b.ToString());
        connection.Open(); return connection;
    }

    /// <summary>
    /// Hashes the sources with SHA-256 into lowercase hex. Each file adds its upper-cased name, a
    /// NUL separator, then its bytes, so renaming, reordering, adding or editing any file changes
    /// the result. Callers pass paths already sorted by file name, so the order is stable.
    /// </summary>
    internal static async Task<string> Fingerprint(string[] paths, CancellationToken ct)
    {
        using var h = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        foreach (var path in paths)
        {
            h.AppendData(System.Text.Encoding.UTF8.GetBytes(Path.GetFileName(path).ToUpperInvariant() + "\0"));
            await using var s = File.OpenRead(path);
            var buffer = new byte[65536]; int n;
            while ((n = await s.ReadAsync(buffer, ct)) > 0) h.AppendData(buffer.AsSpan(0, n));
        }
        return Convert.ToHexString(h.GetHashAndReset()).ToLowerInvariant();
    }

    /// <summary>
    /// Builds an ImportPlan without writing to the target. The target, when present, is opened
    /// read-only and used only to look up links, runs and vehicles.
    /// </summary>
    public async Task<ImportPlan> PreviewAsync(IReadOnlyList<string> sourcePaths,
        string targetPath, CancellationToken cancellationToken = default)
    {
        if (sourcePaths.Count == 0) throw new ArgumentException("來源不可空白");
        // Paths are made absolute and sorted by file name, so the fingerprint and the staged order
        // do not depend on the order the caller passed them in.
        var paths = sourcePaths.Select(Path.GetFullPath).OrderBy(Path.GetFileName,
            StringComparer.OrdinalIgnoreCase).ToArray();
        // Two sources with the same file name from different folders would map to the same table
        // and share staging keys, so they are rejected.
        if (paths.Select(Path.GetFileName).Distinct(StringComparer.OrdinalIgnoreCase).Count()
            != paths.Length) throw new ArgumentException("來源檔名重複");
        var fingerprint = await Fingerprint(paths, cancellationToken);
        targetPath = Path.GetFullPath(targetPath);
        using var existing = File.Exists(targetPath) ? Open(targetPath, true) : null;
        // True when a run with this exact fingerprint and rule version already completed. In that
        // case an unlinked row is held for review instead of being treated as new.
        var completed = existing != null && Scalar(existing, null,
            "SELECT count(*) FROM import_runs WHERE source_fingerprint=$fp AND rule_version=$version AND status='Completed'",
            ("$fp", fingerprint), ("$version", RuleVersion)) > 0;
        // Staging lives in a private in-memory database that exists only as long as this
        // connection, which passes to the plan.
        var stage = new SqliteConnection("Data Source=:memory:");
        stage.Open();
        try
        {
            // Rows are keyed by file, source table and 1-based row number. The payload holds the
            // row as JSON, outcome is Ready, Enrich, Skipped or Pending, and reason is set only
            // for flagged rows.
            Exec(stage, null, "CREATE TABLE rows(file TEXT,table_name TEXT,row_no INTEGER,phase INTEGER,payload TEXT,outcome TEXT,reason TEXT,PRIMARY KEY(file,table_name,row_no))");
            // Serves the phase, file, row order in which ResolveRelations and CommitAsync read
            // rows.
            Exec(stage, null, "CREATE INDEX ix_rows_phase ON rows(phase,file,row_no)");
            // These collections span all files, so duplicates are caught across files as well as
            // within one. They hold plate keys from CUSTOMER, codes per catalog table and for
            // CUSTNAME, and the first name seen for each customer code.
            var seenPlate = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var seenCodes = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
            var seenCustomers = new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase);
            foreach (var path in paths)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var file = Path.GetFileName(path);
                // Only file names listed in Sources are accepted, and any other file aborts the
                // whole preview.
                if (!Sources.TryGetValue(file, out var spec))
                    throw new InvalidDataException("不支援來源：" + file);
                ILegacySource source = Path.GetExtension(path).Equals(".dbf", StringComparison.OrdinalIgnoreCase)
                    ? new DbfLegacySource(path)
                    : new MdbLegacySource(path, null, TimeSpan.FromMinutes(10));
                var tables = await source.GetTablesAsync(cancellationToken);
                // Base.mdb carries the insurer, staff and vendor tables besides CUSTOMER. Only its
                // main table is required; the others are read when present.
                var names = file.Equals("Base.mdb", StringComparison.OrdinalIgnoreCase)
                    ? new[] { "INSURE", "STAFF", "SUPPLIAR", "CUSTOMER" }
                    : new[] { spec.Table };
                foreach (var tableName in names)
                {
                    var table = tables.FirstOrDefault(t => t.Name.Equals(tableName, StringComparison.OrdinalIgnoreCase));
                    // A missing main table stops the preview with an error rather than staging
                    // nothing for that file.
                    if (table == null && tableName.Equals(spec.Table, StringComparison.OrdinalIgnoreCase))
                        throw new InvalidDataException($"無法辨識來源檔案 {file}：缺少表 {tableName}。請確認檔案與讀取工具編碼。");
                    if (table == null) continue;
                    // Estimate tables must have their estimate number column, since without it no
                    // row could be tied to an order.
                    if ((tableName.Equals("PreRCarFix",StringComparison.OrdinalIgnoreCase)
                         || tableName.Equals("PreSCarFix",StringComparison.OrdinalIgnoreCase))
                        && !table.Columns.Any(c=>c.Name.Equals("估價單號",StringComparison.OrdinalIgnoreCase)))
                        throw new InvalidDataException($"無法辨識來源檔案 {file}：表 {tableName} 缺少欄位 估價單號。請確認檔案與讀取工具編碼。");
                    // Lookup tables get phases 1 to 3, so insurers exist before CUSTOMER rows
                    // attach insurance policies to them.
                    var phase = tableName.ToUpperInvariant() switch { "INSURE" => 1, "STAFF" => 2, "SUPPLIAR" => 3, _ => spec.Phase };
                    long row = 0;
                    await foreach (var data in table.ReadRowsAsync(cancellationToken))
                    {
                        // The row number is the position in read order and also the source key
                        // stored in import_source_links. Links therefore stay valid only while the
                        // source yields its rows in the same order.
                        var current = ++row;
                        var values = data.Values;
                        // reason stays null for rows without a problem, and Cmd stores that null
                        // as SQL NULL.
                        string outcome = "Ready", reason = null!;
                        // A link for this file, table and row number means the row was imported
                        // before.
                        if (existing != null && Scalar(existing, null,
                            "SELECT count(*) FROM import_source_links WHERE source_file=$f AND source_table=$t AND source_key=$k",
                            ("$f", file), ("$t", table.Name),
                            ("$k", current.ToString(CultureInfo.InvariantCulture))) > 0)
                        {
                            // A linked CUSTOMER row becomes Enrich when the target vehicle has
                            // gaps the source can fill; every other linked row is Skipped.
                            outcome = tableName.Equals("CUSTOMER", StringComparison.OrdinalIgnoreCase)
                                && NeedsEnrichment(existing, values) ? "Enrich" : "Skipped";
                            // A linked row still holds its plate and customer code, so a later row
                            // repeating them is flagged as it was on the first import.
                            if (tableName.Equals("CUSTOMER", StringComparison.OrdinalIgnoreCase)) { seenPlate.Add(Key(Plate(values))); seenCustomers.TryAdd(First(values, "CUST", "CUSTNO"), First(values, "NAME", "CUST")); }
                        }
                        else if (completed) { outcome = "Pending"; reason = "UnresolvedPreviousImport"; }
                        else if (tableName.Equals("CUSTOMER", StringComparison.OrdinalIgnoreCase))
                        {
                            // A CUSTOMER row needs a plate key and a name. The name falls back to
                            // the CUST column, which is also the first column tried for the code.
                            var key = Key(Plate(values));
                            if (key.Length == 0 || First(values, "NAME", "CUST").Length == 0) { outcome = "Pending"; reason = "MissingCustomerOrPlate"; }
                            else if (!seenPlate.Add(key)) { outcome = "Pending"; reason = "DuplicatePlate"; }
                            else if (existing != null && Scalar(existing, null, "SELECT count(*) FROM vehicles WHERE plate_key=$key", ("$key", key)) > 1) { outcome = "Pending"; reason = "AmbiguousExistingPlate"; }
                            // The code check runs even when a plate check above already made the
                            // row Pending, and its reason then replaces the earlier one. A code is
                            // recorded on first sight regardless of outcome.
                            var code = First(values, "CUST", "CUSTNO");
                            var name = First(values, "NAME", "CUST");
                            // Names are compared exactly, so a difference only in case or spacing
                            // inside the name also counts as a clash.
                            if (code.Length > 0 && seenCustomers.TryGetValue(code, out var previousCustomer) && previousCustomer != name) { outcome = "Pending"; reason = "DuplicateCustomerCode"; }
                            else if (code.Length > 0) seenCustomers[code] = name;
                        }
                        else if (tableName.Equals("Item", StringComparison.OrdinalIgnoreCase) || tableName.Equals("FIXITEM", StringComparison.OrdinalIgnoreCase))
                        {
                            // Item and FIXITEM name their code and name columns differently. Both
                            // values are required, and a code repeated within the same table sends
                            // the later row to review.
                            var code = First(values, tableName.Equals("Item", StringComparison.OrdinalIgnoreCase) ? "ItemNo" : "FIXITEMNO");
                            var name = First(values, tableName.Equals("Item", StringComparison.OrdinalIgnoreCase) ? "ItemName" : "FIXITEM");
                            if (code.Length == 0 || name.Length == 0) { outcome = "Pending"; reason = "MissingCatalogCodeOrName"; }
                            else
                            {
                                if (!seenCodes.TryGetValue(tableName, out var set)) seenCodes[tableName] = set = new(StringComparer.OrdinalIgnoreCase);
                                if (!set.Add(code)) { outcome = "Pending"; reason = "DuplicateCatalogCode"; }
                            }
                        }
                        else if (tableName.Equals("RCARFIX", StringComparison.OrdinalIgnoreCase) && F(values, "FIX_NO").Length == 0) { outcome = "Pending"; reason = "MissingOrderNumber"; }
                        else if (tableName.Equals("PreRCarFix",StringComparison.OrdinalIgnoreCase) && F(values,"估價單號").Length==0){ outcome="Pending"; reason="MissingEstimateNumber"; }
                        else if (tableName.Equals("CUSTNAME",StringComparison.OrdinalIgnoreCase))
                        {
                            // CUSTNAME rows follow the same duplicate-code rule but keep their own
                            // set, apart from CUSTOMER codes.
                            var code=F(values,"NO"); var name=F(values,"CUSTNAME");
                            if (code.Length==0||name.Length==0){outcome="Pending";reason="MissingCustomerCodeOrName";}
                            else {
                                if(!seenCodes.TryGetValue("CUSTNAME",out var set)) seenCodes["CUSTNAME"]=set=new(StringComparer.OrdinalIgnoreCase);
                                if(!set.Add(code)){outcome="Pending";reason="DuplicateCustomerCode";}
                            }
                        }
                        // Every row is staged whatever its outcome, so the counts and later passes
                        // see the whole source.
                        Exec(stage, null, "INSERT INTO rows VALUES($f,$t,$r,$p,$json,$out,$reason)",
                            ("$f", file), ("$t", table.Name), ("$r", current), ("$p", phase),
                            ("$json", JsonSerializer.Serialize(values)), ("$out", outcome), ("$reason", reason));
                    }
                }
            }
            // Runs only after all files are staged, because orders and their lines can come from
            // different files.
            ResolveRelations(stage, existing);
            var issues = new List<ImportIssue>();
            // Issues are raised for every flagged row. CUSTOMER rows are also read here to raise
            // warnings about date fields whose meaning is not yet confirmed.
            using (var command = Cmd(stage, null,
                "SELECT file,table_name,row_no,reason,payload,outcome FROM rows WHERE reason IS NOT NULL OR table_name='CUSTOMER'"))
            using (var reader = command.ExecuteReader())
                while (reader.Read())
                {
                    var file = reader.GetString(0); var table = reader.GetString(1); var row = reader.GetInt64(2);
                    if (!reader.IsDBNull(3)) issues.Add(new(file, table, row, reader.GetString(3)));
                    // Skipped customer rows get no warnings, while Ready, Enrich and Pending ones
                    // can collect both warnings on top of their reason.
                    if (table == "CUSTOMER" && reader.GetString(5) != "Skipped")
                    {
                        var values = JsonSerializer.Deserialize<Dictionary<string,string>>(reader.GetString(4))!;
                        if (F(values,"VERIFY_DAT").Length > 0 || F(values,"RealVerify").Length > 0)
                            issues.Add(new(file,table,row,"UnverifiedInspectionSemantics"));
                        if (F(values,"SUREDATE11").Length > 0 || F(values,"SUREDATE12").Length > 0)
                            issues.Add(new(file,table,row,"UnverifiedInsurancePeriod"));
                    }
                }
            // These warnings only report and never change an outcome. ImportRow still imports such
            // rows, using Sale_B or 0 as the price and 1900-01-01 as the order date.
            using (var command = Cmd(stage, null, "SELECT file,table_name,row_no,payload FROM rows WHERE outcome='Ready' AND table_name IN ('Item','FIXITEM','RCARFIX')"))
            using (var reader = command.ExecuteReader())
                while(reader.Read()){
                    var values=JsonSerializer.Deserialize<Dictionary<string,string>>(reader.GetString(3))!;
                    var table=reader.GetString(1);
                    if((table.Equals("Item",StringComparison.OrdinalIgnoreCase)&&F(values,"Sale_A").Length==0)
                       ||(table.Equals("FIXITEM",StringComparison.OrdinalIgnoreCase)&&F(values,"FIXCASH").Length==0))
                        issues.Add(new(reader.GetString(0),table,reader.GetInt64(2),"BlankCatalogPrice"));
                    if(table.Equals("RCARFIX",StringComparison.OrdinalIgnoreCase)
                       &&Date(First(values,"DATE","IN_DATE"))==null)
                        issues.Add(new(reader.GetString(0),table,reader.GetInt64(2),"UnknownOrderDate"));
                }
            // Success counts Ready and Enrich rows. With 0 of those and 5 Skipped, the last plan
            // argument is true, marking a source that is already fully imported.
            var counts = new ImportCounts(
                (int)Scalar(stage, null, "SELECT count(*) FROM rows WHERE outcome IN ('Ready','Enrich')"),
                (int)Scalar(stage, null, "SELECT count(*) FROM rows WHERE outcome='Skipped'"),
                (int)Scalar(stage, null, "SELECT count(*) FROM rows WHERE outcome='Pending'"));
            return new ImportPlan(stage, targetPath, paths, fingerprint,
                RuleVersion, Id, counts, issues, counts.Success == 0 && counts.Skipped > 0);
        }
        catch
        {
            // The staging connection is disposed only on failure; on success it belongs to the
            // returned plan.
            stage.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Demotes staged rows whose parent cannot be found, walking rows in phase order so that
    /// parents are seen before children. Only Ready and Skipped rows take part: Skipped rows count
    /// as present parents, while Pending and Enrich rows neither supply parents nor get checked.
    /// </summary>
    private static void ResolveRelations(SqliteConnection stage, SqliteConnection? existing)
    {
        var vehicles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var orders = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Changes are collected here and applied once the scan is finished, so the rows being read
        // are not altered mid-scan.
        var blocked = new List<(string File, string Table, long Row, string Reason)>();
        using (var command = Cmd(stage,null,"SELECT file,table_name,row_no,payload,outcome FROM rows ORDER BY phase,file,row_no"))
        using (var reader = command.ExecuteReader())
            while(reader.Read()){
                var table=reader.GetString(1); var outcome=reader.GetString(4);
                if(!(outcome=="Ready"||outcome=="Skipped")) continue;
                var values=JsonSerializer.Deserialize<Dictionary<string,string>>(reader.GetString(3))!;
                if(table.Equals("CUSTOMER",StringComparison.OrdinalIgnoreCase)) vehicles.Add(Key(Plate(values)));
                else if(table.Equals("RCARFIX",StringComparison.OrdinalIgnoreCase)||table.Equals("PreRCarFix",StringComparison.OrdinalIgnoreCase)){
                    // Estimate numbers get a PRE- prefix so they share one namespace with repair
                    // order numbers. ImportRow and the PreSCarFix line check use the same prefix.
                    var number=table.Equals("RCARFIX",StringComparison.OrdinalIgnoreCase)?F(values,"FIX_NO"):"PRE-"+F(values,"估價單號");
                    var plate=Key(Plate(values));
                    // An order whose plate is neither staged nor in the target is blocked. The
                    // continue keeps its number out of orders, so its lines, payments and balances
                    // become orphans unless the target already holds that number.
                    if(outcome=="Ready"&&!vehicles.Contains(plate)&&(existing==null||Scalar(existing,null,"SELECT count(*) FROM vehicles WHERE plate_key=$key",("$key",plate))==0)){
                        blocked.Add((reader.GetString(0),table,reader.GetInt64(2),"MissingVehicle")); continue;}
                    // The first Ready or Skipped row claims a number, and a later Ready row with
                    // the same number is blocked. Child rows with that number still attach to the
                    // first order.
                    if(!orders.Add(number)&&outcome=="Ready") blocked.Add((reader.GetString(0),table,reader.GetInt64(2),"DuplicateOrderNumber"));
                } else {
                    // Child tables name their parent order; PreSCarFix uses the estimate number
                    // with the same prefix. Tables not listed, such as CUSTNAME or INSURE, have no
                    // parent and are never orphaned.
                    var related=table.ToUpperInvariant() switch{"SCARFIX"=>First(values,"Fix_No","FIX_NO"),"FIXRPT"=>First(values,"Fix_No","FIX_NO"),"PRESCARFIX"=>"PRE-"+F(values,"估價單號"),"CUST_PAY"=>F(values,"Fix_No"),"CUSTNOTPAY"=>F(values,"Fix_No"),_=>null};
                    // A child is an orphan when its order number was not claimed in this pass and
                    // is not present in the target's work_orders.
                    if(outcome=="Ready"&&related!=null&&!orders.Contains(related)&&(existing==null||Scalar(existing,null,"SELECT count(*) FROM work_orders WHERE number=$number",("$number",related))==0)) blocked.Add((reader.GetString(0),table,reader.GetInt64(2),"OrphanSourceRow"));
                }
            }
        // Blocked rows become Pending with their reason, so PreviewAsync reports them as issues
        // and counts them as pending.
        foreach(var row in blocked) Exec(stage,null,"UPDATE rows SET outcome='Pending',reason=$reason WHERE file=$file AND table_name=$table AND row_no=$row",("$reason",row.Reason),("$file",row.File),("$table",row.Table),("$row",row.Row));
    }

    /// <summary>
    /// Copies the target into backups/ beside it before an import, as before-{name}-import-*.db,
    /// and returns the copy's path.
    /// </summary>
    internal static string Backup(SqliteConnection db, string targetPath, string name)
    {
        var backupDir = Path.Combine(Path.GetDirectoryName(targetPath)!, "backups");
        Directory.CreateDirectory(backupDir);
        // The timestamp plus a GUID keeps names unique when several backups run within the same
        // second.
        var backupPath = Path.Combine(backupDir, $"before-{name}-import-{DateTimeOffset.UtcNow:yyyyMMddHHmmss}-{Guid.NewGuid():N}.db");
        var backupBuilder = new SqliteConnectionStringBuilder { DataSource = backupPath, Pooling = false };
        using (var backup = new SqliteConnection(backupBuilder.ToString()))
        {
            backup.Open();
            // Copies through SQLite's online backup API from the open connection, so the copy
            // reflects the database as it is now.
            db.BackupDatabase(backup);
        }
        return backupPath;
    }

    /// <summary>
    /// Applies a plan to the target in one transaction. It refuses a plan from another profile or
    /// one whose sources changed since preview. It returns early, with no backup and no run, when
    /// nothing is importable; otherwise it backs up the target before any write.
    /// </summary>
    public async Task<ImportReceipt> CommitAsync(ImportPlan plan, CancellationToken cancellationToken = default)
    {
        if (plan.ProfileId != Id) throw new ArgumentException("profile 不符");
        if (await Fingerprint(plan.Paths, cancellationToken) != plan.Fingerprint)
            throw new InvalidOperationException("來源在演練後變更");
        using var db = Open(plan.TargetPath);
        // With no Ready or Enrich rows, the receipt carries null for both the run id and the
        // backup path.
        if (plan.Counts.Success == 0) return new ImportReceipt(plan.Counts, plan.IssueCounts, null, null);
        var backupPath = Backup(db, plan.TargetPath, "supercar");
        using var tx = db.BeginTransaction();
        try
        {
            long run;
            // A run row for the same fingerprint and rule version is reused whatever its status,
            // so repeating a commit adds to that run. A missing row reads as null and becomes 0.
            using (var c = Cmd(db, tx, "SELECT id FROM import_runs WHERE source_fingerprint=$fp AND rule_version=$v", ("$fp", plan.Fingerprint), ("$v", RuleVersion))) run = c.ExecuteScalar() as long? ?? 0;
            // A new run starts as Running with the plan's total row count and pending count, and
            // is marked Completed only just before commit.
            if (run == 0) run = Insert(db, tx, "INSERT INTO import_runs(source_fingerprint,rule_version,status,scanned_count,imported_count,issue_count) VALUES($fp,$v,'Running',$scanned,0,$issues)", ("$fp", plan.Fingerprint), ("$v", RuleVersion), ("$scanned", plan.Counts.Success + plan.Counts.Pending + plan.Counts.Skipped), ("$issues", plan.Counts.Pending));
            // These dictionaries map plate key to vehicle and owner, order number to work order
            // id, part code to part id, and insurer code to insurer id. ImportRow and RegisterMap
            // fill them so that later phases resolve ids created or linked earlier in the same
            // commit.
            var cars = new Dictionary<string, (long Vehicle, long Customer)>(StringComparer.OrdinalIgnoreCase);
            var orders = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
            var parts = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
            var insurers = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
            // Rows are replayed in the order ResolveRelations used, so parents are imported before
            // their children.
            using var rows = Cmd(plan.Stage, null, "SELECT file,table_name,row_no,payload,outcome FROM rows ORDER BY phase,file,row_no").ExecuteReader();
            // Pending and skipped start from the preview's counts, and pending grows when a row
            // fails at import time.
            int imported = 0, pending = plan.Counts.Pending, skipped = plan.Counts.Skipped;
            var updates = new List<(string File, string Table, long Row, string Outcome)>();
            while (rows.Read())
            {
                cancellationToken.ThrowIfCancellationRequested();
                var file = rows.GetString(0); var table = rows.GetString(1); var row = rows.GetInt64(2);
                var sourceKey = row.ToString(CultureInfo.InvariantCulture);
                var r = JsonSerializer.Deserialize<Dictionary<string, string>>(rows.GetString(3))!;
                var outcome = rows.GetString(4);
                long? id = null; string entity = "";
                // Links are re-checked inside the transaction. A row linked since the preview
                // becomes Skipped rather than being imported twice, while an Enrich row keeps its
                // outcome.
                using (var link = Cmd(db, tx, "SELECT target_entity,target_id FROM import_source_links WHERE source_file=$f AND source_table=$t AND source_key=$k", ("$f", file), ("$t", table), ("$k", sourceKey)))
                using (var linked = link.ExecuteReader())
                    if (linked.Read()) { entity = linked.GetString(0); id = linked.GetInt64(1); if (outcome != "Enrich") outcome = "Skipped"; }
                // Enrich replays a CUSTOMER row that already has a link: ImportRow fills empty
                // vehicle columns, and no new link or import record is written.
                if(outcome=="Enrich")
                {
                    var enriched=ImportRow(db,tx,table,r,cars,orders,parts,insurers);
                    entity=enriched.Entity;id=enriched.Id;
                    if(id==null){pending++;updates.Add((file,table,row,"Pending"));}
                    else{imported++;updates.Add((file,table,row,"Imported"));}
                }
                else
                {
                    if (outcome == "Ready")
                    {
                        var result = ImportRow(db, tx, table, r, cars, orders, parts, insurers);
                        entity = result.Entity; id = result.Id;
                        // A row that cannot be imported now is counted as pending and gets no
                        // link, so a later preview stages it again.
                        if (id == null) { pending++; updates.Add((file, table, row, "Pending")); continue; }
                        // The link records the run that first imported the row. Later previews use
                        // it to mark the row Skipped.
                        Exec(db, tx, "INSERT INTO import_source_links(source_file,source_table,source_key,target_entity,target_id,first_run_id) VALUES($f,$t,$k,$e,$id,$run)", ("$f", file), ("$t", table), ("$k", sourceKey), ("$e", entity), ("$id", id.Value), ("$run", run));
                        imported++;
                        // Stores the staged JSON payload as the approved values. OR IGNORE lets
                        // the insert pass silently when it would break a constraint.
                        Exec(db, tx, "INSERT OR IGNORE INTO import_records(run_id,source_file,source_table,source_key,source_row,target_entity,target_id,approved_values_json) VALUES($run,$f,$t,$k,$r,$e,$id,$json)", ("$run", run), ("$f", file), ("$t", table), ("$k", sourceKey), ("$r", row), ("$e", entity), ("$id", id.Value), ("$json", rows.GetString(3)));
                        updates.Add((file, table, row, "Imported"));
                    }
                    // A skipped row already in the target still feeds the lookup maps, so later
                    // rows of this commit can refer to it.
                    if (outcome == "Skipped" && id.HasValue) RegisterMap(table, r, id.Value, cars, orders, parts, insurers, db, tx);
                }
            }
            // The staging reader is closed before its rows are updated, and they are updated only
            // once the target has committed, so a failed commit leaves them as they were.
            rows.Close();
            // Issues already stored for this run are keyed by row, code and detail, so reusing a
            // run does not store the same issue twice. The detail is the source file and table,
            // such as "Base.mdb/CUSTOMER".
            var persisted=new HashSet<string>(StringComparer.Ordinal);
            using(var c=Cmd(db,tx,"SELECT source_row,error_code,detail FROM import_issues WHERE run_id=$run",("$run",run)))
            using(var r=c.ExecuteReader())while(r.Read())persisted.Add(r.GetInt64(0)+"|"+r.GetString(1)+"|"+(r.IsDBNull(2)?"":r.GetString(2)));
            foreach(var issue in plan.Issues){ var detail=issue.SourceFile+"/"+issue.SourceTable;
                if(persisted.Add(issue.Row+"|"+issue.Code+"|"+detail))
                Exec(db, tx, "INSERT INTO import_issues(run_id,source_row,error_code,detail) VALUES($run,$row,$code,$detail)", ("$run", run), ("$row", issue.Row), ("$code", issue.Code), ("$detail", detail));}
            // imported_count accumulates across commits that reuse the run, while issue_count is
            // recounted from the stored issues.
            Exec(db, tx, "UPDATE import_runs SET status='Completed',imported_count=imported_count+$n,issue_count=(SELECT count(*) FROM import_issues WHERE run_id=$id) WHERE id=$id", ("$n", imported), ("$id", run));
            tx.Commit();
            // Staging outcomes move to Imported or Pending only after a successful commit.
            foreach (var u in updates) Exec(plan.Stage, null, "UPDATE rows SET outcome=$out WHERE file=$file AND table_name=$table AND row_no=$row", ("$out", u.Outcome), ("$file", u.File), ("$table", u.Table), ("$row", u.Row));
            // Skipped is the preview's count and leaves out rows found linked during this commit.
            return new ImportReceipt(new ImportCounts(imported, skipped, pending), plan.IssueCounts, run, backupPath);
        }
        catch { tx.Rollback(); throw; }
    }

    /// <summary>
    /// Puts the target id of an already-linked row into the matching lookup map. Only CUSTOMER,
    /// RCARFIX, PreRCarFix, Item and INSURE rows are mapped, and a vehicle's owner is read back
    /// from the target.
    /// </summary>
    private static void RegisterMap(string table, IReadOnlyDictionary<string, string> r, long id, Dictionary<string,(long,long)> cars, Dictionary<string,long> orders, Dictionary<string,long> parts, Dictionary<string,long> insurers, SqliteConnection db, SqliteTransaction tx)
    {
        switch(table.ToUpperInvariant())
        {
            case "CUSTOMER":cars[Key(Plate(r))]=(id,Scalar(db,tx,"SELECT current_customer_id FROM vehicles WHERE id=$id",("$id",id)));break;
            case "RCARFIX":orders[F(r,"FIX_NO")]=id;break;
            case "PRERCARFIX":orders["PRE-"+F(r,"估價單號")]=id;break;
            case "ITEM":parts[F(r,"ItemNo")]=id;break;
            case "INSURE":insurers[F(r,"INSURENO")]=id;break;
        }
    }

    /// <summary>
    /// An order from this plan, else one already in the target with that number, as the preview
    /// allows; 0 when neither has it.
    /// </summary>
    private static long FindOrderId(SqliteConnection db, SqliteTransaction tx, Dictionary<string,long> orders, string number) =>
        orders.TryGetValue(number, out var id) ? id : Scalar(db, tx, "SELECT id FROM work_orders WHERE number=$number", ("$number", number));

    /// <summary>
    /// Writes one staged row into the target and returns the entity name with the id linked to the
    /// row. A null id means the row goes to review instead. The branch is chosen by source table
    /// name, compared case-insensitively.
    /// </summary>
    private static (string Entity,long? Id) ImportRow(SqliteConnection db, SqliteTransaction tx, string table, IReadOnlyDictionary<string,string> r,
        Dictionary<string,(long Vehicle,long Customer)> cars, Dictionary<string,long> orders, Dictionary<string,long> parts, Dictionary<string,long> insurers)
    {
        switch (table.ToUpperInvariant())
        {
            // Insurers are upserted by code: an existing insurer gets the new name but keeps its
            // phone and address. The id is mapped so CUSTOMER rows can attach policies to it.
            case "INSURE":{
                var code=F(r,"INSURENO");
                var name=First(r,"INSURE","INSU");
                if(code.Length==0||name.Length==0)return("insurers",null);
                var id=Insert(db,tx,"INSERT INTO insurers(code,name,phone,address) VALUES($code,$name,$phone,$address) ON CONFLICT(code) DO UPDATE SET name=excluded.name RETURNING id",("$code",code),("$name",name),("$phone",Db(F(r,"PHONE"))),("$address",Db(F(r,"ADDRESS"))));
                insurers[code]=id;
                return("insurers",id);
            }
            case "STAFF":{
                var name=F(r,"NAME");
                if(name.Length==0)return("staff",null);
                // Staff are upserted by source code, replacing name and role, with role taken from
                // TITLE, else DEPART. A blank code is stored as NULL, and since SQLite treats
                // NULLs in a unique index as distinct, each such row inserts a new staff member.
                var id=Insert(db,tx,"INSERT INTO staff(source_code,name,role) VALUES($code,$name,$role) ON CONFLICT(source_code) DO UPDATE SET name=excluded.name,role=excluded.role RETURNING id",("$code",Db(F(r,"STAFFNO"))),("$name",name),("$role",Db(First(r,"TITLE","DEPART"))));
                return("staff",id);
            }
            case "SUPPLIAR":{
                var name=F(r,"SUPPLIAR");
                if(name.Length==0)return("vendors",null);
                // Vendors follow the same pattern, with the code from SUPPNO, else SUPP; only the
                // name is updated on conflict.
                var id=Insert(db,tx,"INSERT INTO vendors(code,name,phone,note) VALUES($code,$name,$phone,$note) ON CONFLICT(code) DO UPDATE SET name=excluded.name RETURNING id",("$code",Db(First(r,"SUPPNO","SUPP"))),("$name",name),("$phone",Db(F(r,"PHONE1"))),("$note",Db(F(r,"NOTE"))));
                return("vendors",id);
            }
            case "CUSTNAME":{
                var name=F(r,"CUSTNAME"); if(name.Length==0)return("customers",null);
                // DBF customer codes get a prefix, so NO "12" becomes DBF-CUSTNAME-12. An existing
                // code is never overwritten; the row goes to review instead.
                var code="DBF-CUSTNAME-"+F(r,"NO");
                if(Scalar(db,tx,"SELECT count(*) FROM customers WHERE code=$code",("$code",code))>0)
                    return("customers",null);
                var id=Insert(db,tx,"INSERT INTO customers(code,name) VALUES($code,$name)",
                    ("$code",code),("$name",name));
                return("customers",id);
            }
            case "CUSTOMER":
            {
                // Without a customer code, PLATE- followed by the plate key stands in, so each
                // plate gets its own customer.
                var plate = Plate(r); var code = First(r, "CUST", "CUSTNO");
                if (code.Length == 0) code = "PLATE-" + Key(plate);
                var name = First(r, "NAME", "CUST");
                long customer = 0, vehicle = 0;
                // A second vehicle with the same plate key makes the row ambiguous, and it goes to
                // review.
                using (var v = Cmd(db, tx, "SELECT id,current_customer_id FROM vehicles WHERE plate_key=$key", ("$key", Key(plate))))
                using (var reader = v.ExecuteReader()) if (reader.Read()) { vehicle = reader.GetInt64(0); customer = reader.GetInt64(1); if (reader.Read()) return ("vehicles", null); }
                // A plate already in the target is not duplicated. Only the vehicle's empty fields
                // are filled, and the row links to that vehicle with its current owner; customer,
                // contacts and ownership are left alone.
                if (vehicle > 0)
                {
                    // A VIN is kept only when it has exactly 17 characters.
                    var y = Year(F(r,"CAR_YEAR")); var vin=First(r,"VIN","CAR_NO");if(vin.Length!=17)vin="";
                    // coalesce(nullif(col,''),$new) keeps any non-empty value and fills only NULL
                    // or empty ones. model_year is replaced only when it is missing or above 2100.
                    Exec(db,tx,"UPDATE vehicles SET make=coalesce(nullif(make,''),$make),model=coalesce(nullif(model,''),$model),model_year=CASE WHEN model_year IS NULL OR model_year>2100 THEN $year ELSE model_year END,raw_year=coalesce(nullif(raw_year,''),$raw),color=coalesce(nullif(color,''),$color),vin=coalesce(nullif(vin,''),$vin) WHERE id=$id",
                        ("$make",Db(F(r,"CARFACTOR2"))),("$model",Db(F(r,"CAR_STYLE"))),("$year",y==null?DBNull.Value:(object)int.Parse(y)),("$raw",Db(F(r,"CAR_YEAR"))),("$color",Db(F(r,"CAR_COLOR"))),("$vin",Db(vin)),("$id",vehicle));
                    cars[Key(plate)]=(vehicle,customer); return("vehicles",vehicle);
                }
                // An existing customer with the same code is reused only if its name matches
                // exactly. Otherwise the row goes to review rather than attaching the car to a
                // different customer record.
                using (var c = Cmd(db, tx, "SELECT id,name FROM customers WHERE code=$code", ("$code", code))) using (var reader = c.ExecuteReader())
                    if (reader.Read()) { if (!reader.GetString(1).Equals(name, StringComparison.Ordinal)) return ("vehicles", null); customer = reader.GetInt64(0); }
                // A new customer takes the home address from ADDR_H.
                if (customer == 0) customer = Insert(db, tx, "INSERT INTO customers(code,name,address) VALUES($code,$name,$address)", ("$code", code), ("$name", name), ("$address", Db(F(r, "ADDR_H"))));
                var phone = First(r, "PHONE", "ACT_PHONE");
                // The phone is added as a primary contact unless the same number is already on
                // file for that customer.
                if (phone.Length > 0 && Scalar(db, tx, "SELECT count(*) FROM customer_contacts WHERE customer_id=$id AND kind='Phone' AND value=$phone", ("$id", customer), ("$phone", phone)) == 0)
                    Exec(db, tx, "INSERT INTO customer_contacts(customer_id,kind,value,is_primary) VALUES($id,'Phone',$phone,1)", ("$id", customer), ("$phone", phone));
                var year = F(r, "CAR_YEAR"); var car = First(r, "VIN", "CAR_NO");
                if (car.Length is not 17) car = "";
                // model_year holds the parsed year when Year accepts the text, and raw_year keeps
                // the text as given, so "108" stores 2019 and "108".
                vehicle = Insert(db, tx, "INSERT INTO vehicles(current_customer_id,plate,plate_key,make,model,model_year,raw_year,color,vin) VALUES($customer,$plate,$key,$make,$model,$year,$raw,$color,$vin)",
                    ("$customer", customer), ("$plate", plate), ("$key", Key(plate)), ("$make", Db(F(r, "CARFACTOR2"))), ("$model", Db(F(r, "CAR_STYLE"))), ("$year", (Year(year)==null?DBNull.Value:(object)int.Parse(Year(year)!))),
                    ("$raw", Db(year)), ("$color", Db(F(r, "CAR_COLOR"))), ("$vin", Db(car)));
                cars[Key(plate)] = (vehicle, customer);
                // The source has no transfer date, so ownership starts at a fixed placeholder date
                // with a source note.
                Exec(db, tx, "INSERT INTO vehicle_ownerships(vehicle_id,customer_id,start_date,source_note) VALUES($v,$c,'1900-01-01','來源未提供過戶日')", ("$v", vehicle), ("$c", customer));
                var insurer = F(r, "INSURENO1");
                // A policy is created only when the insurer code was imported or linked earlier in
                // this commit. It is marked Unknown and Pending, and dates that do not parse are
                // stored as NULL.
                if (insurer.Length > 0 && insurers.TryGetValue(insurer, out var insurerId))
                    Exec(db, tx, "INSERT INTO insurance_policies(vehicle_id,customer_id,insurer_id,kind,start_date,end_date,note,confirmation_state) VALUES($v,$c,$i,'Unknown',$start,$end,$note,'Pending')", ("$v", vehicle), ("$c", customer), ("$i", insurerId), ("$start", Date(F(r,"SUREDATE11"))), ("$end", Date(F(r,"SUREDATE12"))), ("$note", "保險起訖與 VERIFY_DAT/RealVerify 語意待店家確認"));
                return ("vehicles", vehicle);
            }
            case "ITEM":
            {
                var code = F(r, "ItemNo");
                // An existing part blocks the row unless it is a stub that a FIXITEM row created
                // for an unknown code. Such a stub is completed from the Item row and its marker
                // cleared.
                using (var hit = Cmd(db, tx, "SELECT id,specification FROM parts WHERE code=$code", ("$code", code)))
                using (var existing = hit.ExecuteReader())
                    if (existing.Read()) {
                        var existingId=existing.GetInt64(0);
                        var stub=!existing.IsDBNull(1)&&existing.GetString(1)=="LegacyAssociationStub";
                        // The reader is closed before the update runs on the same connection and
                        // transaction.
                        existing.Close(); if(!stub)return("parts",null);
                        // The sale price comes from Sale_A, else Sale_B, and the cost from Sell.
                        Exec(db,tx,"UPDATE parts SET name=$name,unit=$unit,default_price_minor=$price,cost_minor=$cost,specification=NULL WHERE id=$id",
                            ("$name",F(r,"ItemName")),("$unit",Db(F(r,"Unit"))),("$price",Money(First(r,"Sale_A","Sale_B"))),("$cost",Money(F(r,"Sell"))),("$id",existingId));
                        parts[code]=existingId;return("parts",existingId);
                    }
                var id = Insert(db, tx, "INSERT INTO parts(code,name,unit,default_price_minor,cost_minor) VALUES($code,$name,$unit,$price,$cost)",
                    ("$code", code), ("$name", F(r, "ItemName")), ("$unit", Db(F(r, "Unit"))), ("$price", Money(First(r,"Sale_A","Sale_B"))), ("$cost", Money(F(r, "Sell"))));
                parts[code] = id; return ("parts", id);
            }
            case "FIXITEM":
            {
                var code = F(r, "FIXITEMNO");
                // An existing service code sends the row to review; service items are never
                // updated.
                if (Scalar(db, tx, "SELECT count(*) FROM service_items WHERE code=$code", ("$code", code)) > 0) return ("service_items", null);
                // The unit is fixed text, and the labour and cost defaults come from FIXCASH and
                // FIXCOST.
                var id = Insert(db, tx, "INSERT INTO service_items(code,name,unit,default_labor_minor,default_cost_minor,note) VALUES($code,$name,'次',$price,$cost,$note)",
                    ("$code", code), ("$name", F(r, "FIXITEM")), ("$price", Money(F(r, "FIXCASH"))), ("$cost", Money(F(r, "FIXCOST"))), ("$note", Db(F(r, "NETIC"))));
                for (int j=1;j<=6;j++)
                {
                    var partCode=F(r,"ItemNo"+j);
                    if(partCode.Length==0)continue;
                    // A part code not mapped in this commit is inserted as a stub. If the code
                    // already exists, the no-op update lets RETURNING yield the existing id
                    // without changing that part.
                    if(!parts.TryGetValue(partCode,out var partId)){
                        partId=Insert(db,tx,"INSERT INTO parts(code,name,default_price_minor,specification) VALUES($code,$name,$price,'LegacyAssociationStub') ON CONFLICT(code) DO UPDATE SET id=id RETURNING id",("$code",partCode),("$name",First(r,"ItemName"+j,"ItemNo"+j)),("$price",Money(F(r,"ItemSale"+j))));
                        parts[partCode]=partId;}
                    // A blank quantity becomes 1000, a quantity of one. The slot price is used
                    // both for a new stub and for this line.
                    Exec(db,tx,"INSERT INTO service_parts(service_id,part_id,line_no,qty_scaled,unit_price_minor,default_use) VALUES($service,$part,$no,$qty,$price,1)",
                        ("$service",id),("$part",partId),("$no",j),("$qty",Qty(F(r,"ItemQty"+j))),("$price",Money(F(r,"ItemSale"+j))));
                }
                return ("service_items", id);
            }
            // Repair orders and estimates share this path. Estimates read differently named
            // columns, get a PRE- prefixed number, and take status Estimate instead of
            // ImportReview.
            case "RCARFIX":
            case "PRERCARFIX":
            {
                var isEstimate=table.Equals("PreRCarFix",StringComparison.OrdinalIgnoreCase);
                var number = isEstimate ? "PRE-"+F(r,"估價單號") : F(r, "FIX_NO");
                var plate = Key(Plate(r));
                // The vehicle must be known from a CUSTOMER row in this run or be in the target
                // already, as the preview allows. A plate key held by two vehicles goes to review.
                if (!cars.TryGetValue(plate, out var ids))
                {
                    using (var v = Cmd(db, tx, "SELECT id,current_customer_id FROM vehicles WHERE plate_key=$key", ("$key", plate)))
                    using (var hit = v.ExecuteReader()) if (hit.Read()) { ids = (hit.GetInt64(0), hit.GetInt64(1)); if (hit.Read()) ids = default; }
                    if (ids.Vehicle == 0) return ("work_orders", null);
                }
                // An order number already in the target sends the row to review.
                if (Scalar(db, tx, "SELECT count(*) FROM work_orders WHERE number=$number", ("$number", number)) > 0) return ("work_orders", null);
                // A date that does not parse becomes the placeholder 1900-01-01.
                var date = Date(isEstimate ? F(r,"估價日期") : First(r, "DATE", "IN_DATE"))??"1900-01-01";
                // Each total prefers one amount when it is positive and falls back to the other.
                // For example, REALTOTAL blank and TOTAL "3500" give 350000.
                var total = isEstimate ? (Money(F(r,"總計")) > 0 ? Money(F(r,"總計")) : Money(F(r,"估價金額")))
                    : (Money(F(r, "REALTOTAL")) > 0 ? Money(F(r, "REALTOTAL")) : Money(F(r, "TOTAL")));
                // The subtotal is set to the total. The note is cleared once a line row is
                // imported for this order.
                var id = Insert(db, tx, "INSERT INTO work_orders(number,customer_id,vehicle_id,status,workflow_status,order_date,plate_snapshot,total_minor,subtotal_minor,note) VALUES($number,$customer,$vehicle,$status,$workflow,$date,$plate,$total,$total,$note)",
                    ("$number", number), ("$customer", ids.Customer), ("$vehicle", ids.Vehicle), ("$status", isEstimate?"Estimate":"ImportReview"), ("$workflow", isEstimate?"Estimate":"ImportReview"), ("$date", date), ("$plate", Plate(r)), ("$total", total), ("$note", isEstimate?"匯入估價":"來源無施工明細（如未匯入明細）"));
                // A receivable is opened with the whole total due and nothing paid; CUST_PAY and
                // CUSTNOTPAY rows later read and update it.
                Exec(db, tx, "INSERT INTO receivables(work_order_id,total_minor,paid_minor,due_minor,updated_at) VALUES($id,$total,0,$total,$at)", ("$id", id), ("$total", total), ("$at", DateTimeOffset.UtcNow.ToString("O")));
                // Estimates also get a version 1 record holding the customer and vehicle ids and
                // the whole source row as JSON.
                if(isEstimate)Exec(db,tx,"INSERT INTO estimates(work_order_id,version,issued_on,customer_snapshot_json,model_json) VALUES($id,1,$date,$customer,$model)",
                    ("$id",id),("$date",date),("$customer",JsonSerializer.Serialize(new{customer=ids.Customer,vehicle=ids.Vehicle})),("$model",JsonSerializer.Serialize(r)));
                // Mapped so that line, payment and balance rows in later phases find this order
                // without a query.
                orders[number] = id;
                return ("work_orders", id);
            }
            case "FIXRPT":
            case "SCARFIX":
            case "PRESCARFIX":
            {
                // FIXRPT, SCarfix and PreSCarFix rows become lines of an order, found by number in
                // this commit's map or else in the target. If no order is found, the row goes to
                // review.
                var isEstimate=table.Equals("PreSCarFix",StringComparison.OrdinalIgnoreCase);
                var number = isEstimate ? "PRE-"+F(r,"估價單號") : First(r, "Fix_No", "FIX_NO");
                var order = FindOrderId(db, tx, orders, number); if (order == 0) return ("work_order_lines", null);
                // A blank name gets a fixed placeholder name.
                var name = isEstimate?F(r,"零件名稱"):First(r, "ItemName", "FixItemName"); if (name.Length == 0) name = "來源未命名項目";
                var itemCode = isEstimate?F(r,"零件代號"):First(r,"ItemNo","FixItemNo");
                // Only FIXRPT rows with a FixItemName are labour; all others, estimate lines
                // included, are parts.
                var category = isEstimate?"Part":(table.Equals("FIXRPT",StringComparison.OrdinalIgnoreCase)&&F(r,"FixItemName").Length>0?"Labor":"Part");
                var qty = Qty(isEstimate?F(r,"數量"):First(r,"Quantity","FixQuantity")); var price = Money(isEstimate?F(r,"單價"):First(r,"Sale","FixSale"));
                // When the source total is 0 or missing, it is quantity times price with the
                // quantity scale removed. For example, qty "2" gives 2000 and price "150" gives
                // 15000, so 2000 × 15000 / 1000 = 30000, which is 300.00.
                var total = Money(isEstimate?First(r,"總計","小計"):First(r,"Total","FixTotal")); if(total==0)total=(long)decimal.Round((decimal)qty*price/1000m,0,MidpointRounding.AwayFromZero);
                // Lines are appended after the order's highest existing line number, starting at
                // 1.
                var lineNo = Scalar(db, tx, "SELECT coalesce(max(line_no),0)+1 FROM work_order_lines WHERE work_order_id=$id", ("$id", order));
                var id = Insert(db, tx, "INSERT INTO work_order_lines(work_order_id,line_no,kind,line_category,code_snapshot,name_snapshot,unit,qty_scaled,unit_price_minor,discount_minor,total_minor) VALUES($order,$no,$kind,$cat,$code,$name,$unit,$qty,$price,0,$total)",
                    ("$order", order), ("$no", lineNo), ("$kind", category=="Part"?"Part":"Labor"), ("$cat", category), ("$code", Db(itemCode)), ("$name", name), ("$unit", Db(isEstimate?F(r,"單位"):First(r,"Unit","FixUnit"))), ("$qty", qty), ("$price", price), ("$total", total));
                // Clears the order's placeholder note now that the order has a line.
                Exec(db, tx, "UPDATE work_orders SET note=NULL WHERE id=$id", ("$id", order));
                return ("work_order_lines", id);
            }
            case "CUST_PAY":
            {
                // Payments are applied against the order's receivable. A missing receivable reads
                // as total 0 and paid 0, so any payment is then rejected.
                var number = F(r, "Fix_No");
                var order = FindOrderId(db, tx, orders, number); if (order == 0) return ("payments", null);
                var total = Scalar(db, tx, "SELECT total_minor FROM receivables WHERE work_order_id=$id", ("$id", order));
                var paid = Scalar(db, tx, "SELECT paid_minor FROM receivables WHERE work_order_id=$id", ("$id", order));
                // The amount is Total, or Cash when Total gives 0.
                var amount = Money(F(r, "Total")); if (amount == 0) amount = Money(F(r, "Cash"));
                // A payment must be positive and no more than what is still due. For example,
                // total 10000 and paid 4000 leave 6000, so 7000 goes to review.
                if (amount <= 0 || amount > total - paid) return ("payments", null);
                // Without a parseable In_Date, the current UTC date is used. The receipt time is
                // noon at a +08:00 offset on that date.
                var paidAt=Date(F(r,"In_Date")) ?? DateTimeOffset.UtcNow.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                // The method is Card if CardPay is positive, else Check if Check is positive, else
                // Cash.
                var method=Money(F(r,"CardPay"))>0?"Card":Money(F(r,"Check"))>0?"Check":"Cash";
                var id=Insert(db,tx,"INSERT INTO payments(work_order_id,paid_on,received_at,method,amount_minor) VALUES($order,$at,$received,$method,$amount)",
                    ("$order",order),("$at",paidAt),("$received",paidAt+"T12:00:00+08:00"),("$method",method),("$amount",amount));
                // paid and due are updated together, so due stays equal to total minus paid.
                Exec(db,tx,"UPDATE receivables SET paid_minor=$paid,due_minor=$due,updated_at=$at WHERE work_order_id=$order",("$paid",paid+amount),("$due",total-paid-amount),("$at",DateTimeOffset.UtcNow.ToString("O")),("$order",order));
                return("payments",id);
            }
            // Unpaid rows write nothing; they only confirm that the source's NotPays equals the
            // receivable's current due, which already reflects payments replayed in phase 50. A
            // match links the row to the order id, by which receivables are keyed, and a mismatch
            // goes to review.
            case "CUSTNOTPAY":
            {
                var number = F(r, "Fix_No");
                var order = FindOrderId(db, tx, orders, number); if (order == 0) return ("receivables", null);
                var notPays = Money(F(r, "NotPays"));
                var due = Scalar(db, tx, "SELECT due_minor FROM receivables WHERE work_order_id=$id", ("$id", order));
                if (notPays != due) return ("receivables", null);
                return ("receivables", order);
            }
            // Rows from tables without a branch here are never imported and end up pending.
            default: return ("unknown", null);
        }
    }
}
