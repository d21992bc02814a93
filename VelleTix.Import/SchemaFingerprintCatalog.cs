/*
 * Builds a catalog of legacy schema variants from the schema files listed in index.json, pairing
 * each database's source file with a fingerprint of its tables and columns, then filters that
 * catalog by file name and fingerprint.
 */
using System.Text.Json;
namespace VelleTix.Import;
public static class SchemaFingerprintCatalog
{
  public static IReadOnlyList<SchemaVariant> Load(string schemaDirectory)
  {
    using var index = JsonDocument.Parse(File.ReadAllText(Path.Combine(schemaDirectory,"index.json")));
    var variants=new List<SchemaVariant>();
    foreach(var file in index.RootElement.GetProperty("schema_files").EnumerateArray())
    {
      var fileName=file.GetProperty("schema_file").GetString()!;
      using var doc=JsonDocument.Parse(File.ReadAllText(Path.Combine(schemaDirectory,fileName)));
      foreach(var database in doc.RootElement.GetProperty("databases").EnumerateArray())
      {
        // Each column must have a length property, which becomes null when it is not a number;
        // decimals may be missing and is null unless numeric.
        var tables=database.GetProperty("tables").EnumerateArray().Select(table=>(table.GetProperty("name").GetString()!,(IEnumerable<LegacyColumn>)table.GetProperty("columns").EnumerateArray().Select(column=>new LegacyColumn(column.GetProperty("name").GetString()!,column.GetProperty("type").GetString()!,column.GetProperty("length").ValueKind==JsonValueKind.Number?column.GetProperty("length").GetInt32():null,column.TryGetProperty("decimals",out var d)&&d.ValueKind==JsonValueKind.Number?d.GetInt32():null)).ToArray())).ToArray();
        variants.Add(new(database.GetProperty("file").GetString()!,SchemaFingerprint.Compute(tables)));
      }
    }
    return variants;
  }
  /// <summary>
  /// Only the file-name part of SourceFile is compared, ignoring case, while fingerprints must
  /// match exactly; the result may hold several variants or none.
  /// </summary>
  public static IReadOnlyList<SchemaVariant> Match(string fileName, string fingerprint, IEnumerable<SchemaVariant> catalog)=>catalog.Where(v=>Path.GetFileName(v.SourceFile).Equals(fileName,StringComparison.OrdinalIgnoreCase) && v.Fingerprint==fingerprint).ToArray();
}
