using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;
using static VelleTix.Import.SupercarV02ImportProfile;

namespace VelleTix.Import;

/// <summary>The rules file: the profile that reads it, its version and the legacy sources it knows.</summary>
public sealed record RuleSet(string Profile, string Version, IReadOnlyList<SourceRule> Sources);

/// <summary>
/// One legacy source: its file and table, the columns it must have, the columns feeding each field
/// (the first non-blank one wins) and the schema fingerprints it is known by (none: no check).
/// </summary>
public sealed record SourceRule(string File, string Table, IReadOnlyList<string> Required,
    IReadOnlyDictionary<string, string[]> Fields, IReadOnlyList<string> Schemas);

/// <summary>
/// Imports customers, their vehicles and phones from Base.mdb (CUSTOMER), CUSTNAME.DBF and
/// CUSTPHON.DBF as its rules file describes them. Staging, links, backup and commit work as in
/// SupercarV02ImportProfile.
/// </summary>
public sealed class CustomerVehicleImportProfile(string rulesPath) : IImportProfile
{
    public string Id => "customer-vehicle";

    /// <summary>
    /// The phase order, in preview and commit: names first, so CUSTOMER rows can take a name by
    /// code, then the cars, then the phones that link to them.
    /// </summary>
    private static readonly string[] Phases = ["CUSTNAME", "CUSTOMER", "CUSTPHON"];

    private static readonly Regex DatePattern = new("^([0-9]{3,4})([-/.]?)([0-9]{2})\\2([0-9]{2})$");

    /// <summary>
    /// Reads yyyy-MM-dd, yyyy/MM/dd, yyyy.MM.dd and yyyyMMdd, and the same with a three-digit Minguo
    /// year (year + 1911); a trailing time is ignored. For example, "1140920" gives "2025-09-20";
    /// an impossible date such as "2025/13/45" gives null.
    /// </summary>
    public static string? ParseDate(string? value)
    {
        var match = DatePattern.Match((value ?? "").Trim().Split(' ')[0]);
        if (!match.Success) return null;
        var year = int.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture) + (match.Groups[1].Length == 3 ? 1911 : 0);
        var month = int.Parse(match.Groups[3].Value, CultureInfo.InvariantCulture);
        var day = int.Parse(match.Groups[4].Value, CultureInfo.InvariantCulture);
        return year >= 1 && month is >= 1 and <= 12 && day >= 1 && day <= DateTime.DaysInMonth(year, month)
            ? new DateOnly(year, month, day).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) : null;
    }

    /// <summary>Letters and digits only, NFKC-folded and upper-cased, as SqliteV02Service searches.</summary>
    public static string PlateKey(string? value) =>
        new((value ?? "").Normalize(NormalizationForm.FormKC).Where(char.IsLetterOrDigit).Select(char.ToUpperInvariant).ToArray());

    public static Task<InvalidDataException> SchemaMismatchAsync(SourceRule rule, IReadOnlyList<LegacyTable> tables,
        IReadOnlyList<string> sourcePaths, string targetPath, CancellationToken cancellationToken) =>
        Task.FromResult(new InvalidDataException(
            $"來源檔案 {sourcePaths.FirstOrDefault(p => Path.GetFileName(p).Equals(rule.File, StringComparison.OrdinalIgnoreCase)) ?? rule.File} 的結構指紋 {SchemaFingerprint.Compute(tables)} 不在匯入規則已知的版本中，請確認檔案來源。"));

    private static string Field(SourceRule rule, IReadOnlyDictionary<string, string> values, string field)
        => rule.Fields.TryGetValue(field, out var columns) ? First(values, columns) : "";

    public async Task<ImportPlan> PreviewAsync(IReadOnlyList<string> sourcePaths, string targetPath, CancellationToken cancellationToken = default)
    {
        var rules = JsonSerializer.Deserialize<RuleSet>(await File.ReadAllTextAsync(rulesPath, cancellationToken),
            new JsonSerializerOptions { PropertyNameCaseInsensitive = true })!;
        var paths = sourcePaths.Select(Path.GetFullPath).OrderBy(Path.GetFileName, StringComparer.OrdinalIgnoreCase).ToArray();
        var fingerprint = await Fingerprint(paths, cancellationToken);
        targetPath = Path.GetFullPath(targetPath);
        using var existing = File.Exists(targetPath) ? Open(targetPath, true) : null;
        // Every source is read whole before any row is judged, so the phases can run in order.
        var sources = new List<(int Phase, SourceRule Rule, string File, string Table, bool MissingColumn, List<LegacyRow> Rows)>();
        foreach (var path in paths)
        {
            var file = Path.GetFileName(path);
            var rule = rules.Sources.FirstOrDefault(s => s.File.Equals(file, StringComparison.OrdinalIgnoreCase));
            var phase = rule == null ? -1 : Array.IndexOf(Phases, rule.Table.ToUpperInvariant());
            if (rule == null || phase < 0) throw new InvalidDataException("不支援來源：" + file);
            ILegacySource source = Path.GetExtension(path).Equals(".dbf", StringComparison.OrdinalIgnoreCase)
                ? new DbfLegacySource(path) : new MdbLegacySource(path, null, TimeSpan.FromMinutes(10));
            var table = (await source.GetTablesAsync(cancellationToken)).FirstOrDefault(t => t.Name.Equals(rule.Table, StringComparison.OrdinalIgnoreCase))
                ?? throw new InvalidDataException($"無法辨識來源檔案 {file}：缺少表 {rule.Table}。請確認檔案與讀取工具編碼。");
            var rows = new List<LegacyRow>();
            await foreach (var row in table.ReadRowsAsync(cancellationToken)) rows.Add(row);
            sources.Add((phase, rule, file, table.Name, rule.Required.Except(table.Columns.Select(c => c.Name)).Any(), rows));
        }
        var stage = new SqliteConnection("Data Source=:memory:");
        stage.Open();
        try
        {
            Exec(stage, null, "CREATE TABLE rows(file TEXT,table_name TEXT,row_no INTEGER,phase INTEGER,payload TEXT,outcome TEXT,reason TEXT,PRIMARY KEY(file,table_name,row_no))");
            var issues = new List<ImportIssue>();
            var names = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var namedCodes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var customers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var plates = new HashSet<string>(StringComparer.Ordinal);
            // Every CUSTOMER row not yet imported counts as a car a phone could belong to, pending or not.
            var cars = new Dictionary<string, long>(StringComparer.Ordinal);
            foreach (var (phase, rule, file, table, missingColumn, rows) in sources.OrderBy(s => s.Phase))
                for (var i = 0; i < rows.Count; i++)
                {
                    long row = i + 1;
                    var values = rows[i].Values;
                    var code = Field(rule, values, "code"); var name = Field(rule, values, "name"); var key = PlateKey(Field(rule, values, "plate"));
                    if (phase == 1 && name.Length == 0) name = names.GetValueOrDefault(code, "");
                    if (phase == 1 && code.Length == 0) code = "PLATE-" + key;
                    // As in the v02 profile, a row counts as imported when its file, table and row
                    // number already have a link.
                    var linked = existing != null && Scalar(existing, null,
                        "SELECT count(*) FROM import_source_links WHERE source_file=$f AND source_table=$t AND source_key=$k",
                        ("$f", file), ("$t", table), ("$k", row.ToString(CultureInfo.InvariantCulture))) > 0;
                    bool CodeHasOtherName() => existing != null && Scalar(existing, null, "SELECT count(*) FROM customers WHERE code=$code AND name<>$name", ("$code", code), ("$name", name)) > 0;
                    long ExistingVehicleCount() => existing == null ? 0 : Scalar(existing, null, "SELECT count(*) FROM vehicles WHERE plate_key=$key", ("$key", key));
                    // Linked rows are judged too, so their codes, names and plates count as seen.
                    var reason = missingColumn ? "MissingColumn" : phase switch
                    {
                        0 => code.Length == 0 || name.Length == 0 ? "MissingCustomerCodeOrName" : !namedCodes.Add(code) || CodeHasOtherName() ? "DuplicateCustomerCode" : null,
                        1 => name.Length == 0 ? "MissingName" : key.Length == 0 ? "MissingCustomerOrPlate"
                            : plates.Contains(key) || ExistingVehicleCount() > 0 ? "DuplicatePlate"
                            : (customers.TryGetValue(code, out var seen) && seen != name) || CodeHasOtherName() ? "DuplicateCustomerCode" : null,
                        _ => (cars.GetValueOrDefault(key) + ExistingVehicleCount()) switch { 0 => "UnlinkedPhone", > 1 => "AmbiguousPhoneLink", _ => null }
                    };
                    if (linked) reason = null;
                    if (reason == null && phase == 0) names[code] = customers[code] = name;
                    if (reason == null && phase == 1) { plates.Add(key); customers[code] = name; }
                    if (!linked && phase == 1)
                    {
                        cars[key] = cars.GetValueOrDefault(key) + 1;
                        var year = Field(rule, values, "year"); var inspection = Field(rule, values, "inspection");
                        if (year.Length > 0 && !int.TryParse(year, NumberStyles.None, CultureInfo.InvariantCulture, out _)) issues.Add(new(file, table, row, "InvalidNumber:" + rule.Fields["year"][0]));
                        if (inspection.Length > 0 && ParseDate(inspection) == null) issues.Add(new(file, table, row, "InvalidDate:" + rule.Fields["inspection"][0]));
                    }
                    if (reason != null) issues.Add(new(file, table, row, reason));
                    // The payload holds the fields as approved, with the name taken from CUSTNAME
                    // where CUSTOMER has none.
                    var payload = rule.Fields.Keys.ToDictionary(field => field, field => Field(rule, values, field));
                    if (phase == 1) { payload["code"] = code; payload["name"] = name; }
                    Exec(stage, null, "INSERT INTO rows VALUES($f,$t,$r,$p,$json,$out,$reason)",
                        ("$f", file), ("$t", table), ("$r", row), ("$p", phase), ("$json", JsonSerializer.Serialize(payload)),
                        ("$out", linked ? "Skipped" : reason == null ? "Ready" : "Pending"), ("$reason", reason));
                }
            var counts = new ImportCounts(
                (int)Scalar(stage, null, "SELECT count(*) FROM rows WHERE outcome='Ready'"),
                (int)Scalar(stage, null, "SELECT count(*) FROM rows WHERE outcome='Skipped'"),
                (int)Scalar(stage, null, "SELECT count(*) FROM rows WHERE outcome='Pending'"));
            return new ImportPlan(stage, targetPath, paths, fingerprint, rules.Version, Id, counts, issues,
                counts.Success == 0 && counts.Skipped > 0);
        }
        catch
        {
            stage.Dispose();
            throw;
        }
    }

    public async Task<ImportReceipt> CommitAsync(ImportPlan plan, CancellationToken cancellationToken = default)
    {
        if (plan.ProfileId != Id) throw new ArgumentException("profile 不符");
        // The files are hashed again, so a preview is never applied to files changed since.
        if (await Fingerprint(plan.Paths, cancellationToken) != plan.Fingerprint)
            throw new InvalidOperationException("來源在演練後變更");
        // When nothing is ready, no backup is taken and no run is recorded.
        if (plan.Counts.Success == 0) return new ImportReceipt(plan.Counts, plan.IssueCounts, null, null);
        using var db = Open(plan.TargetPath);
        var backupPath = Backup(db, plan.TargetPath, "customer-vehicle");
        using var tx = db.BeginTransaction();
        try
        {
            // As in the v02 profile, a run with the same fingerprint and rule version is reused.
            var run = Scalar(db, tx, "SELECT id FROM import_runs WHERE source_fingerprint=$fp AND rule_version=$v", ("$fp", plan.Fingerprint), ("$v", plan.RuleVersion));
            if (run == 0) run = Insert(db, tx, "INSERT INTO import_runs(source_fingerprint,rule_version,status,scanned_count,imported_count,issue_count) VALUES($fp,$v,'Running',$scanned,0,0)",
                ("$fp", plan.Fingerprint), ("$v", plan.RuleVersion), ("$scanned", plan.Counts.Success + plan.Counts.Skipped + plan.Counts.Pending));
            var ready = new List<(string File, string Table, long Row, string Payload)>();
            using (var c = Cmd(plan.Stage, null, "SELECT file,table_name,row_no,payload FROM rows WHERE outcome='Ready' ORDER BY phase,file,row_no"))
            using (var reader = c.ExecuteReader())
                while (reader.Read()) ready.Add((reader.GetString(0), reader.GetString(1), reader.GetInt64(2), reader.GetString(3)));
            int imported = 0, pending = plan.Counts.Pending;
            var outcomes = new List<(string File, string Table, long Row, string Outcome)>();
            foreach (var (file, table, row, payload) in ready)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var (entity, id) = ImportRow(db, tx, table, JsonSerializer.Deserialize<Dictionary<string, string>>(payload)!);
                // As in the v02 profile, the staged row takes its outcome once the target has
                // committed; a row that cannot be applied gets no link and stays pending.
                outcomes.Add((file, table, row, id == null ? "Pending" : "Imported"));
                if (id == null) { pending++; continue; }
                var key = row.ToString(CultureInfo.InvariantCulture);
                Exec(db, tx, "INSERT INTO import_source_links(source_file,source_table,source_key,target_entity,target_id,first_run_id) VALUES($f,$t,$k,$e,$id,$run)",
                    ("$f", file), ("$t", table), ("$k", key), ("$e", entity), ("$id", id), ("$run", run));
                Exec(db, tx, "INSERT OR IGNORE INTO import_records(run_id,source_file,source_table,source_key,source_row,target_entity,target_id,approved_values_json) VALUES($run,$f,$t,$k,$r,$e,$id,$json)",
                    ("$run", run), ("$f", file), ("$t", table), ("$k", key), ("$r", row), ("$e", entity), ("$id", id), ("$json", payload));
                imported++;
            }
            // An issue already stored for this run is not stored twice.
            foreach (var issue in plan.Issues)
                Exec(db, tx, "INSERT INTO import_issues(run_id,source_row,error_code,detail) SELECT $run,$row,$code,$detail WHERE NOT EXISTS(SELECT 1 FROM import_issues WHERE run_id=$run AND source_row=$row AND error_code=$code AND detail=$detail)",
                    ("$run", run), ("$row", issue.Row), ("$code", issue.Code), ("$detail", issue.SourceFile + "/" + issue.SourceTable));
            Exec(db, tx, "UPDATE import_runs SET status='Completed',imported_count=imported_count+$n,issue_count=(SELECT count(*) FROM import_issues WHERE run_id=$id) WHERE id=$id", ("$n", imported), ("$id", run));
            tx.Commit();
            foreach (var (file, table, row, outcome) in outcomes)
                Exec(plan.Stage, null, "UPDATE rows SET outcome=$out WHERE file=$f AND table_name=$t AND row_no=$r",
                    ("$out", outcome), ("$f", file), ("$t", table), ("$r", row));
            return new ImportReceipt(new ImportCounts(imported, plan.Counts.Skipped, pending), plan.IssueCounts, run, backupPath);
        }
        catch { tx.Rollback(); throw; }
    }

    private static (string Entity, long? Id) ImportRow(SqliteConnection db, SqliteTransaction tx, string table, IReadOnlyDictionary<string, string> r)
    {
        long? CustomerId(string code)
        {
            using var c = Cmd(db, tx, "SELECT id FROM customers WHERE code=$code", ("$code", code));
            return c.ExecuteScalar() as long?;
        }
        switch (table.ToUpperInvariant())
        {
            case "CUSTNAME":
                return ("customers", CustomerId(F(r, "code")) ?? Insert(db, tx, "INSERT INTO customers(code,name) VALUES($code,$name)", ("$code", F(r, "code")), ("$name", F(r, "name"))));
            case "CUSTOMER":
            {
                // A customer named by CUSTNAME earlier in this run, or in an earlier run, gets the
                // address CUSTOMER gives when it has none.
                var customer = CustomerId(F(r, "code"));
                if (customer == null) customer = Insert(db, tx, "INSERT INTO customers(code,name,address) VALUES($code,$name,$address)", ("$code", F(r, "code")), ("$name", F(r, "name")), ("$address", Db(F(r, "address"))));
                else Exec(db, tx, "UPDATE customers SET address=coalesce(address,$address) WHERE id=$id", ("$address", Db(F(r, "address"))), ("$id", customer));
                var phone = F(r, "phone");
                if (phone.Length > 0 && Scalar(db, tx, "SELECT count(*) FROM customer_contacts WHERE customer_id=$id AND kind='Phone' AND value=$phone", ("$id", customer), ("$phone", phone)) == 0)
                    Exec(db, tx, "INSERT INTO customer_contacts(customer_id,kind,value,is_primary) VALUES($id,'Phone',$phone,1)", ("$id", customer), ("$phone", phone));
                // CAR_YEAR goes in as the plain number it is (a Minguo year stays 112).
                var year = int.TryParse(F(r, "year"), NumberStyles.None, CultureInfo.InvariantCulture, out var y) ? y : (int?)null;
                var vehicle = Insert(db, tx, "INSERT INTO vehicles(current_customer_id,plate,plate_key,model,model_year) VALUES($customer,$plate,$key,$model,$year)",
                    ("$customer", customer), ("$plate", F(r, "plate")), ("$key", PlateKey(F(r, "plate"))), ("$model", Db(F(r, "model"))), ("$year", year));
                var due = ParseDate(F(r, "inspection"));
                if (due != null) Exec(db, tx, "INSERT INTO reminders(vehicle_id,kind,due_date) VALUES($id,'Inspection',$due)", ("$id", vehicle), ("$due", due));
                return ("vehicles", vehicle);
            }
            default:
            {
                long? owner;
                using (var c = Cmd(db, tx, "SELECT current_customer_id FROM vehicles WHERE plate_key=$key", ("$key", PlateKey(F(r, "plate")))))
                    owner = c.ExecuteScalar() as long?;
                if (owner == null) return ("customer_contacts", null);
                using (var c = Cmd(db, tx, "SELECT id FROM customer_contacts WHERE customer_id=$id AND kind='Phone' AND value=$phone", ("$id", owner), ("$phone", F(r, "phone"))))
                    if (c.ExecuteScalar() is long contact) return ("customer_contacts", contact);
                return ("customer_contacts", Insert(db, tx, "INSERT INTO customer_contacts(customer_id,kind,value,is_primary) VALUES($id,'Phone',$phone,0)", ("$id", owner), ("$phone", F(r, "phone"))));
            }
        }
    }
}
