using VelleTix.Core;
using VelleTix.Data;

namespace VelleTix.Import;

/// <summary>
/// The service the program opens. It holds the drilled plan between DrillImportAsync and
/// CommitDrilledImportAsync; the plan is dropped on a new drill, after a commit and on Dispose.
/// </summary>
public sealed class ImportV02Service : SqliteV02Service, IDisposable
{
    private readonly string _databasePath;
    private readonly ImportEngine _engine = new();
    private ImportPlan? _plan;

    public ImportV02Service(string databasePath) : base(databasePath) { _databasePath = Path.GetFullPath(databasePath); }

    public override async Task<ImportDrillResult> DrillImportAsync(IReadOnlyList<string> paths, CancellationToken cancellationToken = default)
    {
        // A failed drill leaves no plan, so commit refuses until a drill succeeds.
        _plan?.Dispose(); _plan = null;
        if (paths.Count == 0) throw new ArgumentException("請選擇來源資料夾");
        var plan = await _engine.PreviewAsync(paths, _databasePath, cancellationToken);
        _plan = plan;
        var summary = new ImportPreview(plan.Counts.Success, plan.Counts.Skipped, plan.Counts.Pending, plan.Counts.Failed,
            plan.Issues.Select(i => new ImportProblem(i.SourceFile, i.SourceTable, i.Row, i.Code)).ToArray(), plan.AlreadyImported);
        return new(summary, Sources(plan, "'Ready','Enrich'"));
    }

    public override async Task<ImportCommitResult> CommitDrilledImportAsync(CancellationToken cancellationToken = default)
    {
        var plan = _plan ?? throw new InvalidOperationException("請先執行演練");
        try
        {
            var receipt = await _engine.CommitAsync(plan, cancellationToken);
            var summary = new ImportResult(receipt.Counts.Success, receipt.Counts.Skipped, receipt.Counts.Pending, receipt.Counts.Failed, receipt.BackupPath, receipt.RunId);
            return new(summary, Sources(plan, "'Imported'"));
        }
        finally { _plan = null; plan.Dispose(); }
    }

    public override async Task<ImportPreview> PreviewImportAsync(IReadOnlyList<string> paths, CancellationToken cancellationToken = default)
        => (await DrillImportAsync(paths, cancellationToken)).Summary;

    public override async Task<ImportResult> CommitImportAsync(CancellationToken cancellationToken = default)
        => (await CommitDrilledImportAsync(cancellationToken)).Summary;

    /// <summary>
    /// One count per source file and table from the plan's staging rows; imported counts the rows
    /// whose outcome is one of the given SQL literals.
    /// </summary>
    private static IReadOnlyList<ImportSourceCount> Sources(ImportPlan plan, string importedOutcomes)
    {
        using var command = plan.Stage.CreateCommand();
        command.CommandText = $"SELECT file,table_name,count(*),sum(outcome IN ({importedOutcomes})),sum(outcome='Skipped'),sum(outcome='Pending'),sum(outcome='Failed') FROM rows GROUP BY file,table_name ORDER BY min(phase),file,table_name";
        using var reader = command.ExecuteReader();
        var sources = new List<ImportSourceCount>();
        while (reader.Read())
            sources.Add(new(reader.GetString(0), reader.GetString(1), reader.GetInt32(2), reader.GetInt32(3), reader.GetInt32(4), reader.GetInt32(5), reader.GetInt32(6)));
        return sources;
    }

    public void Dispose() { _plan?.Dispose(); _plan = null; }
}
