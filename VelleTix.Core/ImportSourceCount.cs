namespace VelleTix.Core;

/// <summary>Per-source row counts of an import.</summary>
public sealed record ImportSourceCount(
    string SourceFile,
    string SourceTable,
    int Scanned,
    int Imported,
    int Skipped,
    int Pending,
    int Failed);
