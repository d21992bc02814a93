/*
 * Pairs a legacy table's name, columns and header-reported row count with a deferred row reader
 * supplied by its source.
 */
using System.Runtime.CompilerServices;

namespace VelleTix.Import;

public sealed class LegacyTable
{
    private readonly Func<CancellationToken, IAsyncEnumerable<LegacyRow>> _readRows;
    public LegacyTable(string name, IReadOnlyList<LegacyColumn> columns, long? headerRowCount, Func<CancellationToken, IAsyncEnumerable<LegacyRow>> readRows)
    {
        _readRows = readRows;
        Name = name;
        Columns = columns;
        HeaderRowCount = headerRowCount;
    }
    public string Name { get; }
    public IReadOnlyList<LegacyColumn> Columns { get; }
    public long? HeaderRowCount { get; }
    public long EffectiveRowCount { get; private set; }
    public async IAsyncEnumerable<LegacyRow> ReadRowsAsync([EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        // Reset on each enumeration and counted as rows are yielded, so it reflects the true total
        // only after a full pass; a stopped enumeration leaves a partial count.
        EffectiveRowCount = 0;
        await foreach (var row in _readRows(cancellationToken).WithCancellation(cancellationToken))
        {
            EffectiveRowCount++;
            yield return row;
        }
    }
}
