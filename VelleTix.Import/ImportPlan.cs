using Microsoft.Data.Sqlite;

namespace VelleTix.Import;

public sealed record ImportCounts(int Success, int Skipped, int Pending, int Failed = 0);

public sealed record ImportIssue(string SourceFile, string SourceTable, long Row, string Code);

/// <summary>What a commit did; RunId and BackupPath are null when nothing was ready.</summary>
public sealed record ImportReceipt(ImportCounts Counts, IReadOnlyDictionary<string, int> IssueCounts, long? RunId, string? BackupPath);

/// <summary>
/// A previewed import. It owns the in-memory staging connection that holds every source row with
/// its outcome, and disposes it.
/// </summary>
public sealed class ImportPlan(
    SqliteConnection stage,
    string targetPath,
    string[] paths,
    string fingerprint,
    string ruleVersion,
    string profileId,
    ImportCounts counts,
    IReadOnlyList<ImportIssue> issues,
    bool alreadyImported) : IDisposable
{
    public SqliteConnection Stage { get; } = stage;
    public string TargetPath { get; } = targetPath;
    public string[] Paths { get; } = paths;
    public string Fingerprint { get; } = fingerprint;
    public string RuleVersion { get; } = ruleVersion;
    public string ProfileId { get; } = profileId;
    public ImportCounts Counts { get; } = counts;
    public IReadOnlyList<ImportIssue> Issues { get; } = issues;
    public bool AlreadyImported { get; } = alreadyImported;

    /// <summary>The number of issues per code.</summary>
    public IReadOnlyDictionary<string, int> IssueCounts { get; } =
        issues.GroupBy(issue => issue.Code).ToDictionary(group => group.Key, group => group.Count());

    public void Dispose() => Stage.Dispose();
}
