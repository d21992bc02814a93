/*
 * Integration tests of the legacy import against copied fixture folders, each with its own
 * database file. Most go through ImportStorageService. PreviewImportAsync builds a plan from the
 * discovered files, and CommitImportAsync writes it, saves a backup under backups and records an
 * import run. A later preview reports rows that are already linked as skipped. Rows reads tables
 * directly, so the tests check what was stored rather than only returned counts, and WriteRules
 * lets a test change a copy of the shipped rules before giving it to ImportEngine. The remaining
 * tests cover date parsing, plate keys and schema fingerprints.
 */
using System.Globalization;
using System.Text.Json.Nodes;
using Microsoft.Data.Sqlite;
using VelleTix.Import;

namespace VelleTix.Tests;

public sealed class ImportTests
{
    /// <summary>
    /// Runs any SQL and flattens each result row into pipe-joined text, with NULL as empty and
    /// invariant culture for numbers. INSERT statements also run through here and simply return no
    /// rows.
    /// </summary>
    private static string[] Rows(string database, string sql)
    {
        // Pooling is off so the file is released on dispose, leaving it free for the service and
        // later reads.
        using var connection = new SqliteConnection($"Data Source={database};Pooling=false");
        connection.Open();
        using var command = connection.CreateCommand();
        command.CommandText = sql;
        using var reader = command.ExecuteReader();
        var rows = new List<string>();
        while (reader.Read())
            rows.Add(string.Join("|", Enumerable.Range(0, reader.FieldCount).Select(i => Convert.ToString(reader.GetValue(i), CultureInfo.InvariantCulture))));
        return [.. rows];
    }

    /// <summary>
    /// Issues become table:row:code strings sorted ordinally, so assertions do not depend on the
    /// order issues were found.
    /// </summary>
    private static string[] Problems(VelleTix.Core.ImportPreview preview) =>
        [.. preview.Problems.Select(p => $"{p.Table}:{p.Row}:{p.Code}").Order(StringComparer.Ordinal)];

    private static async Task<ImportStorageService> OpenAsync(TempFolder temp)
    {
        var storage = new ImportStorageService(temp.DatabasePath);
        await storage.InitializeAsync();
        return storage;
    }

    /// <summary>Writes a copy of the shipped rules file, changed by edit, and returns its path.</summary>
    private static string WriteRules(TempFolder temp, Action<JsonNode> edit)
    {
        // The rules file is read from a Rules folder beside the test binaries.
        var rules = JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Rules", "customer-vehicle-v1.json")))!;
        edit(rules);
        var path = Path.Combine(temp.Path, "rules.json");
        File.WriteAllText(path, rules.ToJsonString());
        return path;
    }

    /// <summary>
    /// Single throws unless exactly one sources entry has this file name.
    /// </summary>
    private static JsonNode Source(JsonNode rules, string file) =>
        rules["sources"]!.AsArray().Single(s => (string)s!["file"]! == file)!;

    [Fact]
    public async Task SupercarV02_fixture_previews_commits_and_previews_again_as_already_imported()
    {
        using var temp = new TempFolder();
        var files = ImportEngine.DiscoverSourceFiles(temp.CopyFixture("supercar-v02"));
        using var storage = await OpenAsync(temp);

        var preview = await storage.PreviewImportAsync(files);
        Assert.Equal((30, 0, 10, 0, false), (preview.Success, preview.Skipped, preview.Pending, preview.Failed, preview.AlreadyImported));
        Assert.Equal([
            "CUSTNAME:3:MissingCustomerCodeOrName", "CUSTNAME:4:DuplicateCustomerCode",
            "CUSTOMER:1:UnverifiedInspectionSemantics", "CUSTOMER:1:UnverifiedInsurancePeriod", "CUSTOMER:2:UnverifiedInspectionSemantics",
            "CUSTOMER:3:UnverifiedInspectionSemantics", "CUSTOMER:5:DuplicatePlate", "CUSTOMER:6:DuplicateCustomerCode",
            "CUSTOMER:9:UnverifiedInspectionSemantics", "FIXITEM:2:BlankCatalogPrice",
            "Item:2:BlankCatalogPrice", "Item:3:DuplicateCatalogCode", "Item:4:MissingCatalogCodeOrName",
            "PreRCarFix:2:MissingEstimateNumber", "RCARFIX:3:MissingVehicle", "RCARFIX:4:MissingOrderNumber",
            "RCARFIX:5:UnknownOrderDate", "SCarfix:2:OrphanSourceRow"], Problems(preview));

        // The F0002 payment above what is due and the CUSTNOTPAY row that does not match stay pending.
        var result = await storage.CommitImportAsync();
        // Two more rows are pending than at preview (12 against 10), leaving 28 imported.
        Assert.Equal((28, 0, 12, 0), (result.Success, result.Skipped, result.Pending, result.Failed));
        Assert.True(File.Exists(result.BackupPath));
        // Backups go to a backups folder beside the database.
        Assert.Equal(Path.Combine(temp.Path, "backups"), Path.GetDirectoryName(result.BackupPath));

        var db = temp.DatabasePath;
        // Rows taken from the CUSTNAME file get codes prefixed DBF-CUSTNAME-, and C004 and C008
        // carry their code as their name.
        Assert.Equal(["C001|王小明|0912-345-678", "C002|李美麗|0922-111-222", "C003|張大同|04-2345-6789", "C004|C004|0933-000-111",
            "C008|C008|0977-888-000", "C009|周杰|0966-999-999", "DBF-CUSTNAME-C004|吳小姐|", "DBF-CUSTNAME-N01|林老闆|"],
            Rows(db, "SELECT c.code,c.name,coalesce(group_concat(k.value),'') FROM customers c LEFT JOIN customer_contacts k ON k.customer_id=c.id GROUP BY c.id ORDER BY c.code"));
        Assert.Equal(["5678-XY|C002|HONDA|2023|", "7777-AB|C002|TOYOTA||", "ABC-1234|C001|TOYOTA|2015|JTDBR32E560123456",
            "KLM-0001|C003|NISSAN|2019|", "QQQ-9999|C004|MAZDA|2018|", "RST-0008|C008|SUZUKI|2017|", "UVW-0009|C009|KIA|2021|"],
            Rows(db, "SELECT v.plate,c.code,v.make,v.model_year,v.vin FROM vehicles v JOIN customers c ON c.id=v.current_customer_id ORDER BY v.plate"));
        // No reminders are written for this fixture, whereas the customer-vehicle run below writes
        // Inspection reminders.
        Assert.Empty(Rows(db, "SELECT * FROM reminders"));
        Assert.Equal(["ABC-1234|I01|2024-06-01|2025-06-01"], Rows(db, "SELECT v.plate,i.code,p.start_date,p.end_date FROM insurance_policies p JOIN vehicles v ON v.id=p.vehicle_id JOIN insurers i ON i.id=p.insurer_id"));
        // Amounts are minor units: F0001 totals 350000 with 300000 paid, leaving 50000 due. F0004
        // is stored with 1900-01-01 as its order date, and the estimate PRE-P001 is stored as an
        // order.
        Assert.Equal(["F0001|ABC-1234|2024-05-10|350000|300000|50000", "F0002|5678-XY|2024-06-01|100000|0|100000",
            "F0004|KLM-0001|1900-01-01|220000|0|220000", "PRE-P001|5678-XY|2024-07-01|840000|0|840000"],
            Rows(db, "SELECT o.number,o.plate_snapshot,o.order_date,o.total_minor,r.paid_minor,r.due_minor FROM work_orders o JOIN receivables r ON r.work_order_id=o.id ORDER BY o.number"));
        // qty_scaled is in thousandths: 1000 × 50000 / 1000 = 50000, 4000 × 35000 / 1000 = 140000
        // and 2000 × 400000 / 1000 = 800000.
        Assert.Equal(["F0001|1|Labor|1000|50000|50000", "F0001|2|Part|4000|35000|140000", "PRE-P001|1|Part|2000|400000|800000"],
            Rows(db, "SELECT o.number,l.line_no,l.line_category,l.qty_scaled,l.unit_price_minor,l.total_minor FROM work_order_lines l JOIN work_orders o ON o.id=l.work_order_id ORDER BY o.number,l.line_no"));
        // The two payments sum to 300000, the amount F0001 shows as paid.
        Assert.Equal(["Cash|200000", "Card|100000"], Rows(db, "SELECT method,amount_minor FROM payments ORDER BY id"));
        // P300 is marked LegacyAssociationStub in its specification and is still linked from S100.
        Assert.Equal(["P100|35000|", "P200|18000|", "P300|45000|LegacyAssociationStub"], Rows(db, "SELECT code,default_price_minor,specification FROM parts ORDER BY code"));
        Assert.Equal(["S100|50000|P100,P300", "S200|0|"],
            Rows(db, "SELECT s.code,s.default_labor_minor,coalesce(group_concat(p.code),'') FROM service_items s LEFT JOIN service_parts sp ON sp.service_id=s.id LEFT JOIN parts p ON p.id=sp.part_id GROUP BY s.id ORDER BY s.code"));
        // The run records 28 imported rows and 18 issues, as many as the problem codes listed for
        // the preview.
        Assert.Equal(["Completed|28|18"], Rows(db, "SELECT status,imported_count,issue_count FROM import_runs"));
        // Each imported row gets exactly one source link.
        Assert.Equal(["28"], Rows(db, "SELECT count(*) FROM import_source_links"));

        var again = await storage.PreviewImportAsync(files);
        // Linked rows come back as skipped, while the 12 pending rows are pending again.
        Assert.Equal((0, 28, 12, true), (again.Success, again.Skipped, again.Pending, again.AlreadyImported));
    }

    [Fact]
    public async Task SupercarV02_orders_lines_and_payments_attach_to_what_an_earlier_run_imported()
    {
        using var temp = new TempFolder();
        var folder = temp.CopyFixture("supercar-v02");
        string[] Files(params string[] names) => [.. names.Select(name => Path.Combine(folder, name))];
        using var storage = await OpenAsync(temp);
        // The first run imports the customer file alone.
        await storage.PreviewImportAsync(Files("Base.mdb"));
        await storage.CommitImportAsync();

        // Orders without the customer file find their vehicles from the first run.
        var preview = await storage.PreviewImportAsync(Files("RCar089.MDB"));
        var result = await storage.CommitImportAsync();
        // The order file previews and commits with the same 3 ready and 2 pending.
        Assert.Equal((3, 2), (preview.Success, preview.Pending));
        Assert.Equal((3, 2), (result.Success, result.Pending));

        // Lines and payments without the order file find their orders from the second run.
        preview = await storage.PreviewImportAsync(Files("SCar089.MDB", "Cust_Pay.MDB"));
        result = await storage.CommitImportAsync();
        // The preview finds 4 ready, but the commit lands 3, so one row turns pending at commit.
        // Either way the total is 5 rows.
        Assert.Equal((4, 1), (preview.Success, preview.Pending));
        Assert.Equal((3, 2), (result.Success, result.Pending));
        // F0001 ends with one line, 300000 paid and 50000 due, all attached to the order from the
        // second run.
        Assert.Equal(["F0001|1|300000|50000"], Rows(temp.DatabasePath,
            "SELECT o.number,(SELECT count(*) FROM work_order_lines l WHERE l.work_order_id=o.id),r.paid_minor,r.due_minor FROM work_orders o JOIN receivables r ON r.work_order_id=o.id WHERE o.number='F0001'"));

        // Rows linked by the first run still hold their plates and codes for the duplicate checks.
        preview = await storage.PreviewImportAsync(ImportEngine.DiscoverSourceFiles(folder));
        // Duplicate checks see values from earlier runs, not only from the files being previewed.
        Assert.Contains("CUSTOMER:5:DuplicatePlate", Problems(preview));
        Assert.Contains("CUSTOMER:6:DuplicateCustomerCode", Problems(preview));
    }

    [Fact]
    public async Task CustomerVehicle_fixture_previews_commits_and_previews_again_as_already_imported()
    {
        using var temp = new TempFolder();
        var files = ImportEngine.DiscoverSourceFiles(temp.CopyFixture("customer-vehicle"));
        // Discovery also finds CUSTPHON.DBF in a DBF subfolder and returns the files in this
        // order.
        Assert.Equal(["Base.mdb", "CUSTNAME.DBF", "CUSTPHON.DBF"], files.Select(Path.GetFileName));
        using var storage = await OpenAsync(temp);

        var preview = await storage.PreviewImportAsync(files);
        Assert.Equal((9, 0, 7, 0, false), (preview.Success, preview.Skipped, preview.Pending, preview.Failed, preview.AlreadyImported));
        Assert.Equal([
            "CUSTNAME:3:MissingCustomerCodeOrName", "CUSTNAME:4:DuplicateCustomerCode",
            "CUSTOMER:5:DuplicatePlate", "CUSTOMER:6:DuplicateCustomerCode", "CUSTOMER:7:InvalidNumber:CAR_YEAR",
            "CUSTOMER:8:MissingName", "CUSTOMER:9:InvalidDate:VERIFY_DAT",
            "CUSTPHON:2:AmbiguousPhoneLink", "CUSTPHON:3:UnlinkedPhone"], Problems(preview));

        var result = await storage.CommitImportAsync();
        Assert.Equal((9, 0, 7, 0), (result.Success, result.Skipped, result.Pending, result.Failed));
        Assert.True(File.Exists(result.BackupPath));

        var db = temp.DatabasePath;
        // C004 takes its name from CUSTNAME.DBF; N01 is a customer of its own; CUSTPHON adds a phone to C002.
        Assert.Equal(["C001|王小明|台北市信義區松仁路1號|0912-345-678", "C002|李美麗|台中市西屯區|0922-111-222,04-2345-0000",
            "C003|張大同|高雄市前鎮區|04-2345-6789", "C004|吳小姐|新北市板橋區|0933-000-111", "C009|周杰|台南市|0966-999-999", "N01|林老闆||"],
            Rows(db, "SELECT c.code,c.name,coalesce(c.address,''),coalesce(group_concat(k.value),'') FROM customers c LEFT JOIN (SELECT * FROM customer_contacts ORDER BY id) k ON k.customer_id=c.id GROUP BY c.id ORDER BY c.code"));
        Assert.Equal(["5678-XY|5678XY|C002|FIT|112|2025-06-15", "7777-AB|7777AB|C002|YARIS||", "ABC-1234|ABC1234|C001|ALTIS|2015|2025-03-01",
            "KLM-0001|KLM0001|C003||201905|2025-09-20", "QQQ-9999|QQQ9999|C004|3|2018|", "UVW-0009|UVW0009|C009|PICANTO|2021|"],
            Rows(db, "SELECT v.plate,v.plate_key,c.code,v.model,v.model_year,coalesce(r.due_date,'') FROM vehicles v JOIN customers c ON c.id=v.current_customer_id LEFT JOIN reminders r ON r.vehicle_id=v.id AND r.kind='Inspection' ORDER BY v.plate"));
        // The run is recorded with 9 imported rows and 9 issues under rule version
        // customer-vehicle-v1.
        Assert.Equal(["customer-vehicle-v1|Completed|9|9"], Rows(db, "SELECT rule_version,status,imported_count,issue_count FROM import_runs"));
        // Two rows came from CUSTNAME and one from CUSTPHON; every other link comes from CUSTOMER.
        Assert.Equal(["CUSTNAME.DBF|CUSTNAME|2|customers", "CUSTPHON.DBF|CUSTPHON|1|customer_contacts"],
            Rows(db, "SELECT source_file,source_table,count(*),target_entity FROM import_source_links WHERE source_table<>'CUSTOMER' GROUP BY source_file"));
        // There are as many import records as source links.
        Assert.Equal(["9|9"], Rows(db, "SELECT (SELECT count(*) FROM import_source_links),(SELECT count(*) FROM import_records)"));

        // A rerun skips what is linked and, with nothing ready, takes no backup and records no run.
        var again = await storage.PreviewImportAsync(files);
        Assert.Equal((0, 9, 7, true), (again.Success, again.Skipped, again.Pending, again.AlreadyImported));
        // On a rerun the Invalid issues no longer appear, while duplicate and phone-link issues
        // are reported again.
        Assert.Equal(Problems(preview).Where(p => !p.Contains("Invalid")), Problems(again));
        var none = await storage.CommitImportAsync();
        // With nothing ready, the result has no run id and no backup path.
        Assert.Equal((0, 9, 7, null, null), (none.Success, none.Skipped, none.Pending, none.RunId, none.BackupPath));
        // The backups folder still holds only the first commit's file.
        Assert.Single(Directory.GetFiles(Path.Combine(temp.Path, "backups")));
        Assert.Equal(["1"], Rows(db, "SELECT count(*) FROM import_runs"));
    }

    [Fact]
    public async Task CustomerVehicle_preview_flags_missing_columns_and_plates_already_in_the_database()
    {
        using var temp = new TempFolder();
        var files = ImportEngine.DiscoverSourceFiles(temp.CopyFixture("customer-vehicle"));
        // Opening and disposing the service creates the schema before the raw inserts.
        using (var storage = await OpenAsync(temp)) { }
        // The inserted plate "uvw 0009" has key UVW0009, the same key as the fixture's UVW-0009,
        // so the preview flags a DuplicatePlate.
        Rows(temp.DatabasePath, "INSERT INTO customers(code,name) VALUES('X1','店內客戶'); INSERT INTO vehicles(current_customer_id,plate,plate_key) VALUES(1,'uvw 0009','UVW0009')");
        // The rules copy adds OWNER to CUSTPHON's required columns, which produces MissingColumn
        // issues.
        var rules = WriteRules(temp, r => Source(r, "CUSTPHON.DBF")["required"]!.AsArray().Add("OWNER"));

        using var plan = await new ImportEngine(rules).PreviewAsync(files, temp.DatabasePath);
        Assert.Equal(new ImportCounts(7, 0, 9), plan.Counts);
        Assert.Equal(3, plan.IssueCounts["MissingColumn"]);
        Assert.Contains(new ImportIssue("Base.mdb", "CUSTOMER", 9, "DuplicatePlate"), plan.Issues);
    }

    /// <summary>
    /// Dates read as Western year-first, or as Minguo years where year + 1911 gives the Western
    /// year (114 + 1911 = 2025). Separators may be -, / or . or absent, but must match each other,
    /// and a time after the date is dropped. Impossible dates such as 2025/02/29 give null.
    /// </summary>
    [Theory]
    [InlineData("2025-03-01", "2025-03-01")]
    [InlineData("2025/03/01", "2025-03-01")]
    [InlineData("2025.03.01", "2025-03-01")]
    [InlineData("20250301", "2025-03-01")]
    [InlineData("2024-05-10 00:00:00", "2024-05-10")]
    [InlineData("114/06/15", "2025-06-15")]
    [InlineData("114-06-15", "2025-06-15")]
    [InlineData("114.06.15", "2025-06-15")]
    [InlineData("1140920", "2025-09-20")]
    [InlineData("2024/02/29", "2024-02-29")]
    [InlineData("2025/02/29", null)]
    [InlineData("2025/13/45", null)]
    [InlineData("2025/03-01", null)]
    [InlineData("ABCD", null)]
    [InlineData("", null)]
    [InlineData(null, null)]
    public void ParseDate_reads_western_and_Minguo_spellings(string? value, string? expected) =>
        Assert.Equal(expected, ImportEngine.ParseDate(value));

    /// <summary>
    /// Full-width characters fold to ASCII, punctuation is dropped, letters are upper-cased, and
    /// null gives "".
    /// </summary>
    [Theory]
    [InlineData("abc-1234", "ABC1234")]
    [InlineData("ＡＢＣ－１２３４", "ABC1234")]
    [InlineData(null, "")]
    public void PlateKey_keeps_folded_letters_and_digits(string? plate, string expected) =>
        Assert.Equal(expected, ImportEngine.PlateKey(plate));

    [Fact]
    public void SchemaFingerprint_ignores_table_order_and_changes_with_any_column_detail()
    {
        LegacyColumn code = new("CUST", "Text", 10, null), price = new("PRICE", "Currency", null, null);
        (string, IEnumerable<LegacyColumn>) Table(string name, params LegacyColumn[] columns) => (name, columns);
        // The fingerprint covers table and column definitions only.
        var fingerprint = SchemaFingerprint.Compute([Table("A", code), Table("B", price)]);

        // The result is 64 lowercase hex characters.
        Assert.Matches("^[0-9a-f]{64}$", fingerprint);
        Assert.Equal(fingerprint, SchemaFingerprint.Compute([Table("B", price), Table("A", code)]));
        // LegacyTable input gives the same fingerprint as name-and-column pairs, so neither the
        // third argument (3 or null) nor the row reader affects it.
        Assert.Equal(fingerprint, SchemaFingerprint.Compute([new LegacyTable("B", [price], null, _ => AsyncEnumerable.Empty<LegacyRow>()),
            new LegacyTable("A", [code], 3, _ => AsyncEnumerable.Empty<LegacyRow>())]));
        // Each case changes one detail: a column name, type, length or decimals, a table name, or
        // an added column.
        Assert.All(new[]
        {
            SchemaFingerprint.Compute([Table("A", code with { Name = "CUSTNO" }), Table("B", price)]),
            SchemaFingerprint.Compute([Table("A", code with { Type = "Memo" }), Table("B", price)]),
            SchemaFingerprint.Compute([Table("A", code with { Length = 12 }), Table("B", price)]),
            SchemaFingerprint.Compute([Table("A", code), Table("B", price with { Decimals = 2 })]),
            SchemaFingerprint.Compute([Table("A", code), Table("C", price)]),
            SchemaFingerprint.Compute([Table("A", code, price), Table("B", price)]),
        }, other => Assert.NotEqual(fingerprint, other));
    }

    [Fact]
    public void SchemaFingerprintCatalog_loads_each_database_and_matches_by_file_name_and_fingerprint()
    {
        using var temp = new TempFolder();
        // The index lists schema files, and each of those lists databases with their tables and
        // columns.
        File.WriteAllText(Path.Combine(temp.Path, "index.json"), """{"schema_files":[{"schema_file":"v1.json"}]}""");
        File.WriteAllText(Path.Combine(temp.Path, "v1.json"), """
            {"databases":[
              {"file":"shop/Base.mdb","tables":[{"name":"CUSTOMER","columns":[
                {"name":"CUST","type":"Text","length":10,"decimals":null},{"name":"PAID","type":"Numeric","length":"n/a","decimals":2}]}]},
              {"file":"Item.MDB","tables":[{"name":"Item","columns":[{"name":"ItemNo","type":"Text","length":10}]}]}]}
            """);

        var catalog = SchemaFingerprintCatalog.Load(temp.Path);
        // The "n/a" length is read as null, matching a null length in the computed fingerprint.
        var baseFingerprint = SchemaFingerprint.Compute([("CUSTOMER", (IEnumerable<LegacyColumn>)[new("CUST", "Text", 10, null), new("PAID", "Numeric", null, 2)])]);
        Assert.Equal([new SchemaVariant("shop/Base.mdb", baseFingerprint),
            new SchemaVariant("Item.MDB", SchemaFingerprint.Compute([("Item", (IEnumerable<LegacyColumn>)[new("ItemNo", "Text", 10, null)])]))], catalog);
        // File names match case-insensitively and ignore the folder part, so BASE.MDB matches
        // shop/Base.mdb.
        Assert.Equal([catalog[0]], SchemaFingerprintCatalog.Match("BASE.MDB", baseFingerprint, catalog));
        // The right fingerprint under another file's name does not match.
        Assert.Empty(SchemaFingerprintCatalog.Match("Item.MDB", baseFingerprint, catalog));
        // In the catalog the fingerprint must match in exact case.
        Assert.Empty(SchemaFingerprintCatalog.Match("Base.mdb", baseFingerprint.ToUpperInvariant(), catalog));
    }

    [Fact]
    public async Task Rules_listing_another_Base_mdb_fingerprint_stop_the_preview_and_the_real_one_lets_it_through()
    {
        using var temp = new TempFolder();
        var files = ImportEngine.DiscoverSourceFiles(temp.CopyFixture("customer-vehicle"));
        // The real fingerprint of the fixture's Base.mdb, read through mdbtools.
        var actual = SchemaFingerprint.Compute(await new MdbLegacySource(files[0], null).GetTablesAsync());

        var other = WriteRules(temp, r => Source(r, "Base.mdb")["schemas"] = new JsonArray("0000"));
        // Rules that list only another fingerprint make the preview throw, naming the file and the
        // actual fingerprint.
        var error = await Assert.ThrowsAsync<InvalidDataException>(() => new ImportEngine(other).PreviewAsync(files, temp.DatabasePath));
        Assert.Contains("Base.mdb", error.Message);
        Assert.Contains(actual, error.Message);

        // The real fingerprint listed in upper case is accepted, so the rules check ignores case,
        // unlike SchemaFingerprintCatalog.Match.
        var known = WriteRules(temp, r => Source(r, "Base.mdb")["schemas"] = new JsonArray("0000", actual.ToUpperInvariant()));
        using var plan = await new ImportEngine(known).PreviewAsync(files, temp.DatabasePath);
        Assert.Equal(9, plan.Counts.Success);
    }

    [Fact]
    public async Task A_v02_file_without_its_table_is_refused()
    {
        using var temp = new TempFolder();
        var folder = temp.CopyFixture("supercar-v02");
        // Base.mdb copied under the name RCar089.MDB is matched by name but lacks the RCARFIX
        // table.
        File.Copy(Path.Combine(folder, "Base.mdb"), Path.Combine(temp.Path, "RCar089.MDB"));

        var error = await Assert.ThrowsAsync<InvalidDataException>(() => new ImportEngine().PreviewAsync([Path.Combine(temp.Path, "RCar089.MDB")], temp.DatabasePath));
        Assert.Contains("RCar089.MDB", error.Message);
        Assert.Contains("RCARFIX", error.Message);
    }

    [Theory]
    [InlineData("supercar-v02", "CUSTNAME.DBF")]
    [InlineData("customer-vehicle", "DBF/CUSTPHON.DBF")]
    public async Task A_source_changed_after_the_preview_is_not_committed(string fixture, string changed)
    {
        using var temp = new TempFolder();
        var folder = temp.CopyFixture(fixture);
        using var storage = await OpenAsync(temp);
        await storage.PreviewImportAsync(ImportEngine.DiscoverSourceFiles(folder));
        // Appending one space changes the source after the preview.
        File.AppendAllText(Path.Combine(folder, changed), " ");

        // The commit is refused: no customer or run is written and no backups folder is created.
        await Assert.ThrowsAsync<InvalidOperationException>(() => storage.CommitImportAsync());
        Assert.Equal(["0|0"], Rows(temp.DatabasePath, "SELECT (SELECT count(*) FROM customers),(SELECT count(*) FROM import_runs)"));
        Assert.False(Directory.Exists(Path.Combine(temp.Path, "backups")));
    }
}
