/*
 * Connects the storage service's import calls to ImportEngine, writing into the same SQLite
 * database path that the base class opens. A preview must come before a commit.
 */
using VelleTix.Data;

namespace VelleTix.Import;
// Holds the previewed plan between PreviewImportAsync and CommitImportAsync;
// the plan is disposed after a commit, on a new preview, or at Dispose.
public sealed class ImportStorageService : SqliteStorageService, IDisposable
{
    private readonly string _databasePath;
    private ImportPlan? _plan;
    private readonly ImportEngine _engine = new();
    public ImportStorageService(string databasePath) : base(databasePath) { _databasePath = databasePath; }
    public override async Task<VelleTix.Core.ImportPreview> PreviewImportAsync(IReadOnlyList<string> paths, CancellationToken cancellationToken = default)
    {
        // The old plan is dropped before the new preview runs, so a failed preview leaves none and
        // a commit then throws.
        _plan?.Dispose(); _plan = null;
        if (paths.Count == 0) throw new ArgumentException("請選擇來源資料夾");
        var plan = await _engine.PreviewAsync(paths, _databasePath, cancellationToken);
        _plan = plan;
        return new(plan.Counts.Success, plan.Counts.Skipped, plan.Counts.Pending, plan.Counts.Failed, plan.Issues.Select(i => new VelleTix.Core.ImportProblem(i.SourceFile, i.SourceTable, i.Row, i.Code)).ToArray(), plan.AlreadyImported);
    }
    public override async Task<VelleTix.Core.ImportResult> CommitImportAsync(CancellationToken cancellationToken = default)
    {
        // The plan is cleared in the finally block even when the commit fails, so a retry needs a
        // fresh preview.
        var plan = _plan ?? throw new InvalidOperationException("請先執行演練");
        try
        {
            var receipt = await _engine.CommitAsync(plan, cancellationToken);
            return new(receipt.Counts.Success, receipt.Counts.Skipped, receipt.Counts.Pending, receipt.Counts.Failed, receipt.BackupPath, receipt.RunId);
        }
        finally { _plan = null; plan.Dispose(); }
    }
    public void Dispose() { _plan?.Dispose(); _plan = null; }
}
