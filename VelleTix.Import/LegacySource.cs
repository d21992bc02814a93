using System.Security.Cryptography;
using System.Text;

namespace VelleTix.Import;

/// <summary>A column as the legacy source declares it; Length and Decimals are null where the type has none.</summary>
public sealed record LegacyColumn(string Name, string Type, int? Length, int? Decimals);

/// <summary>One source row: column name exactly as the source spells it, to its text ("" for NULL).</summary>
public sealed record LegacyRow(IReadOnlyDictionary<string, string> Values);

/// <summary>A known layout of one legacy file.</summary>
public sealed record SchemaVariant(string SourceFile, string Fingerprint);

public static class SchemaFingerprint
{
    public static string Compute(IEnumerable<LegacyTable> tables) =>
        Compute(tables.Select(table => (table.Name, (IEnumerable<LegacyColumn>)table.Columns)));

    /// <summary>
    /// Hex SHA-256 of the table names and their columns' names, types, lengths and decimals. Tables
    /// are sorted by name, so their order does not matter; column order stays as declared.
    /// </summary>
    public static string Compute(IEnumerable<(string Name, IEnumerable<LegacyColumn> Columns)> tables)
    {
        var text = new StringBuilder();
        foreach (var (name, columns) in tables.OrderBy(table => table.Name, StringComparer.Ordinal))
        {
            text.Append("T\u001f").Append(name).Append('\n');
            foreach (var column in columns)
            {
                text.Append("C\u001f").Append(column.Name).Append('\u001f').Append(column.Type).Append('\u001f')
                    .Append(column.Length).Append('\u001f').Append(column.Decimals).Append('\n');
            }
        }

        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text.ToString()))).ToLowerInvariant();
    }
}
