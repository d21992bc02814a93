/*
 * Declares the import contracts: a profile previews source paths against a target path as an
 * ImportPlan, and a legacy source lists its tables.
 */
namespace VelleTix.Import;

public interface IImportProfile
{
    string Id { get; }

    Task<ImportPlan> PreviewAsync(
        IReadOnlyList<string> sourcePaths,
        string targetPath,
        CancellationToken cancellationToken = default
    );

    /// <summary>
    /// Takes an ImportPlan, the type PreviewAsync returns, and yields an ImportReceipt.
    /// </summary>
    Task<ImportReceipt> CommitAsync(ImportPlan plan, CancellationToken cancellationToken = default);
}

public interface ILegacySource
{
    Task<IReadOnlyList<LegacyTable>> GetTablesAsync(CancellationToken cancellationToken = default);
}
