/*
 * Immutable records that report counts and problems for an import, before and after it runs.
 */
namespace VelleTix.Core;

public sealed record ImportPreview(int Success, int Skipped, int Pending, int Failed, IReadOnlyList<ImportProblem> Problems, bool AlreadyImported);
public sealed record ImportResult(int Success, int Skipped, int Pending, int Failed, string? BackupPath, long? RunId);
