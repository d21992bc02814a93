/*
 * Routes a preview of legacy database files to an import profile, then hands the resulting plan
 * back to that same profile for commit. If any source file name is in the fixed v02 set, the
 * "supercar-v02" profile is used at once. Otherwise the profile id is read from the rules JSON.
 * When Base.mdb is supplied under "customer-vehicle", its table-layout fingerprint is checked
 * against the rules' listed schemas before previewing. Commit finds the profile by the plan's
 * ProfileId, so the engine needs the same profile set that produced the plan.
 */
using System.Text.Json;

namespace VelleTix.Import;
public sealed class ImportEngine
{
    /// <summary>
    /// Compared case-insensitively against bare file names, so one matching source routes the whole
    /// batch to the v02 profile.
    /// </summary>
    private static readonly HashSet<string> V02Files = new(StringComparer.OrdinalIgnoreCase) { "RCar089.MDB", "SCar089.MDB", "PreRCar089.MDB", "PreSCar089.MDB", "Fixrpt.mdb", "Item.MDB", "FixItem.MDB", "Cust_Pay.MDB", "WORK.MDB" };
    private readonly string _rulesPath; private readonly IReadOnlyDictionary<string, IImportProfile> _profiles;
    public ImportEngine(string? rulesPath = null, IEnumerable<IImportProfile>? profiles = null)
    {
        // Prefers tools/Rules under the application base directory and uses Rules/ there only when
        // that file is absent.
        _rulesPath = rulesPath ?? (File.Exists(Path.Combine(AppContext.BaseDirectory, "tools", "Rules", "customer-vehicle-v1.json")) ? Path.Combine(AppContext.BaseDirectory, "tools", "Rules", "customer-vehicle-v1.json") : Path.Combine(AppContext.BaseDirectory, "Rules", "customer-vehicle-v1.json"));
        // Keys are case-sensitive profile Ids; duplicate Ids make ToDictionary throw.
        _profiles = (profiles ?? [new CustomerVehicleImportProfile(_rulesPath), new SupercarV02ImportProfile()]).ToDictionary(p => p.Id, StringComparer.Ordinal);
    }
    public async Task<ImportPlan> PreviewAsync(IReadOnlyList<string> sourcePaths, string targetPath, CancellationToken cancellationToken = default)
    {
        if (sourcePaths.Any(path => V02Files.Contains(Path.GetFileName(path))))
            return await _profiles["supercar-v02"].PreviewAsync(sourcePaths, targetPath, cancellationToken);
        using var document = JsonDocument.Parse(await File.ReadAllTextAsync(_rulesPath, cancellationToken));
        var id = document.RootElement.GetProperty("profile").GetString();
        if (id is null || !_profiles.TryGetValue(id, out var profile)) throw new InvalidDataException("沒有對應的匯入 profile");
        // Only the first Base.mdb, with its name matched ignoring case, takes part in the schema
        // check.
        var basePath = sourcePaths.FirstOrDefault(path => Path.GetFileName(path).Equals("Base.mdb", StringComparison.OrdinalIgnoreCase));
        if (basePath != null && id == "customer-vehicle")
        {
            var rules = JsonSerializer.Deserialize<RuleSet>(document.RootElement.GetRawText(), new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            var baseRule = rules?.Sources.FirstOrDefault(source => source.File.Equals("Base.mdb", StringComparison.OrdinalIgnoreCase));
            // A rule with an empty or missing Schemas list skips the check entirely.
            if (baseRule is { Schemas.Count: > 0 })
            {
                // Schema check only reads the table layout; no rows are enumerated here.
                var tables = await new MdbLegacySource(basePath, null).GetTablesAsync(cancellationToken);
                // Fingerprints are compared ignoring case; a layout not listed aborts the preview
                // with the exception built by SchemaMismatchAsync.
                if (!baseRule.Schemas.Contains(SchemaFingerprint.Compute(tables), StringComparer.OrdinalIgnoreCase))
                    throw await CustomerVehicleImportProfile.SchemaMismatchAsync(baseRule, tables, sourcePaths, targetPath, cancellationToken);
            }
        }
        return await profile.PreviewAsync(sourcePaths, targetPath, cancellationToken);
    }
    public Task<ImportReceipt> CommitAsync(ImportPlan plan, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(plan);
        if (!_profiles.TryGetValue(plan.ProfileId, out var profile)) throw new InvalidOperationException("匯入 profile 已不在此程式中");
        return profile.CommitAsync(plan, cancellationToken);
    }
    public static string[] DiscoverSourceFiles(string folder)
    {
        // Scans only the top level of the folder; lowercasing the extension lets .MDB and .DBF
        // match.
        var all = Directory.EnumerateFiles(folder).Where(p => Path.GetExtension(p).ToLowerInvariant() is ".mdb" or ".dbf").ToArray();
        if (all.Length > 0) return all;
        // Fallback layout: MDB files under MDB/, DBF files under DBF/.
        return new[] { "Base.mdb", "CUSTNAME.DBF", "CUSTPHON.DBF" }.Select(name => Path.Combine(folder, name.EndsWith("mdb", StringComparison.OrdinalIgnoreCase) ? "MDB" : "DBF", name)).Where(File.Exists).ToArray();
    }
    public static string? ParseDate(string? value) => CustomerVehicleImportProfile.ParseDate(value);
    public static string PlateKey(string? value) => CustomerVehicleImportProfile.PlateKey(value);
}
