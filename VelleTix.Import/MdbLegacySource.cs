/*
 * Lists an .mdb file's tables and columns by running mdbtools programs as child processes and
 * parsing what they print. The row read for each table is deferred to a delegate stored in its
 * LegacyTable. GetTablesAsync runs mdb-tables once, then mdb-schema once per table, and turns
 * schema lines into columns with the ColumnLine pattern. ReadRowsAsync runs mdb-export and passes
 * its CSV through ParseCsv into dictionaries keyed by the header record. Every program run goes
 * through RunAsync, which finds the executable with ToolPath and applies the shared _timeout.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;

namespace VelleTix.Import;

/// <summary>
/// Reads an Access file through mdbtools: mdb-tables for the tables, mdb-schema for the columns and
/// mdb-export for the rows, which run only when a table's rows are enumerated.
/// </summary>
public sealed partial class MdbLegacySource(string path, string? toolsDirectory, TimeSpan? timeout = null) : ILegacySource
{
    /// <summary>
    /// A null timeout means two minutes. The limit is set again for each program run, so listing
    /// many tables can take several multiples of it in total.
    /// </summary>
    private readonly TimeSpan _timeout = timeout ?? TimeSpan.FromMinutes(2);

    public async Task<IReadOnlyList<LegacyTable>> GetTablesAsync(CancellationToken cancellationToken = default)
    {
        // "-1" asks for one table name per line. Splitting on '\n' with TrimEntries also strips a
        // trailing '\r', and blank lines are dropped, so output with no names gives an empty list.
        var names = (await RunAsync("mdb-tables", ["-1", path], cancellationToken))
            .Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        var tables = new List<LegacyTable>();
        foreach (var name in names)
        {
            // Columns are fetched by table name, so a file with N tables costs N + 1 program runs
            // before any row is read.
            var schema = await RunAsync("mdb-schema", ["-T", name, path], cancellationToken);
            // Column lines look like "\t[CUST]\t\t\tText (10), "; "Text (20)" gives length 20.
            var columns = ColumnLine().Matches(schema).Select(m => new LegacyColumn(
                m.Groups["name"].Value, m.Groups["type"].Value.Trim(),
                m.Groups["length"].Success ? int.Parse(m.Groups["length"].Value) : null,
                m.Groups["decimals"].Success ? int.Parse(m.Groups["decimals"].Value) : null)).ToArray();
            // Nothing is exported here: the lambda captures this table's name, and each
            // enumeration of the rows runs mdb-export afresh.
            tables.Add(new LegacyTable(name, columns, null, ct => ReadRowsAsync(name, ct)));
        }

        // Tables come back in the order mdb-tables printed them.
        return tables;
    }

    /// <summary>
    /// The whole export is read into memory before the first row is yielded. EnumeratorCancellation
    /// lets a token given through WithCancellation reach RunAsync.
    /// </summary>
    private async IAsyncEnumerable<LegacyRow> ReadRowsAsync(string table, [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        // "-T" sets the format for date-time values, so they arrive as text such as "2024-05-10
        // 00:00:00".
        var csv = await RunAsync("mdb-export", ["-T", "%Y-%m-%d %H:%M:%S", path, table], cancellationToken);
        string[]? header = null;
        foreach (var record in ParseCsv(csv))
        {
            // The first record supplies the column names, and every later record becomes one row.
            if (header is null) { header = record; continue; }
            // Keys compare ordinally, so a lookup must use the exact case the export printed.
            var values = new Dictionary<string, string>(StringComparer.Ordinal);
            // Each row is shaped by the header: header [A,B,C] with record [1,2] gives {A:1, B:2,
            // C:""}. Fields past the header length are dropped, and if a header name repeats, the
            // later value wins.
            for (var i = 0; i < header.Length; i++) values[header[i]] = i < record.Length ? record[i] : "";
            yield return new LegacyRow(values);
        }
    }

    /// <summary>
    /// Splits CSV text into records. Quoted fields may hold commas, doubled quotes and line breaks;
    /// an empty unquoted field (NULL) reads as "".
    /// </summary>
    private static IEnumerable<string[]> ParseCsv(string text)
    {
        // fields collects the finished fields of the current record, and field builds the one
        // being read.
        var fields = new List<string>();
        var field = new StringBuilder();
        // quoted tracks whether the parser is inside quotes. any marks that the current line has
        // started a record, so a line holding only "" or a lone comma still yields a record, while
        // an empty line yields none.
        bool quoted = false, any = false;
        for (var i = 0; i < text.Length; i++)
        {
            var c = text[i];
            if (quoted)
            {
                // Inside quotes, commas and newlines are kept as data. A doubled quote appends one
                // quote and skips its twin, so "a""b" reads as a"b. A single quote ends quoting,
                // but later characters still go into the same field.
                if (c != '"') field.Append(c);
                else if (i + 1 < text.Length && text[i + 1] == '"') { field.Append('"'); i++; }
                else quoted = false;
            }
            else if (c == '"') { quoted = true; any = true; }
            else if (c == ',') { fields.Add(field.ToString()); field.Clear(); any = true; }
            else if (c == '\n')
            {
                // A newline outside quotes closes the record. Tracing 1,,"x" followed by a newline
                // gives ["1", "", "x"].
                if (any || field.Length > 0) { fields.Add(field.ToString()); yield return fields.ToArray(); }
                // State is reset so the next line starts a new record.
                fields.Clear(); field.Clear(); any = false;
            }
            else if (c != '\r') { field.Append(c); any = true; }
        }

        // Text that does not end in a newline still yields its last record. An unclosed quote
        // leaves the rest of the text in that final field.
        if (any || field.Length > 0) { fields.Add(field.ToString()); yield return fields.ToArray(); }
    }

    /// <summary>
    /// Runs one mdbtools program on the file. A program that cannot start, fails or outlasts the
    /// timeout throws an exception that names the file.
    /// </summary>
    private async Task<string> RunAsync(string tool, string[] arguments, CancellationToken cancellationToken)
    {
        // When ToolPath returns a bare name, UseShellExecute = false lets the program be looked up
        // on PATH. Both streams are decoded as UTF-8, so non-ASCII table and column names read the
        // same whatever the console code page.
        var start = new ProcessStartInfo(ToolPath(tool))
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            StandardOutputEncoding = Encoding.UTF8,
            StandardErrorEncoding = Encoding.UTF8,
        };
        // ArgumentList passes each entry as one argument, so paths and table names containing
        // spaces stay whole.
        foreach (var argument in arguments) start.ArgumentList.Add(argument);
        // Error messages name only the file, not its full path.
        var file = Path.GetFileName(path);
        using var process = new Process { StartInfo = start };
        // Start throws Win32Exception when the program is missing or cannot be started; that is
        // rethrown as InvalidOperationException naming the tool and the file.
        try { process.Start(); }
        catch (Win32Exception ex) { throw new InvalidOperationException($"無法執行 {tool} 讀取 {file}：{ex.Message}", ex); }
        // The linked source fires on either the caller's token or the timeout, and that one token
        // governs both stream reads and the exit wait.
        using var limit = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        limit.CancelAfter(_timeout);
        // Both pipes are drained at the same time as the exit wait. Reading them one after another
        // could stall if the child fills the other pipe's buffer and blocks.
        var output = process.StandardOutput.ReadToEndAsync(limit.Token);
        var error = process.StandardError.ReadToEndAsync(limit.Token);
        try { await process.WaitForExitAsync(limit.Token); await Task.WhenAll(output, error); }
        catch (OperationCanceledException)
        {
            // Kill(true) ends the whole process tree so no child program keeps running.
            process.Kill(true);
            // If the caller cancelled, OperationCanceledException propagates. Otherwise only the
            // timeout can have fired, and it is reported as TimeoutException.
            cancellationToken.ThrowIfCancellationRequested();
            throw new TimeoutException($"{tool} 讀取 {file} 逾時");
        }

        // A nonzero exit code throws InvalidDataException with the trimmed stderr text. The output
        // is returned only on exit code 0.
        if (process.ExitCode != 0)
            throw new InvalidDataException($"{tool} 無法讀取 {file}（代碼 {process.ExitCode}）：{error.Result.Trim()}");
        return output.Result;
    }

    /// <summary>
    /// The tool comes from toolsDirectory, else VELLETIX_MDBTOOLS_DIR, else tools/mdbtools under the
    /// app's folder, else PATH: the order LegacyWindow.MdbToolsAvailable checks.
    /// </summary>
    private string ToolPath(string tool)
    {
        // On Windows ".exe" is appended. Null or blank directories are skipped, and the first
        // directory holding the program wins. Example: with no toolsDirectory and the variable
        // unset, the result is BaseDirectory/tools/mdbtools/mdb-tables if that file exists, else
        // plain "mdb-tables".
        var name = OperatingSystem.IsWindows() ? tool + ".exe" : tool;
        return new[] { toolsDirectory, Environment.GetEnvironmentVariable("VELLETIX_MDBTOOLS_DIR"), Path.Combine(AppContext.BaseDirectory, "tools", "mdbtools") }
            .Where(dir => !string.IsNullOrWhiteSpace(dir))
            .Select(dir => Path.Combine(dir!, name))
            .FirstOrDefault(File.Exists) ?? name;
    }

    /// <summary>
    /// Multiline makes ^ and $ match per line. A match needs a bracketed name, a type made of
    /// letters, slashes and spaces, an optional "(length)" or "(length, decimals)", an optional NOT
    /// NULL and an optional comma. "[PRICE] Numeric (10, 2)," gives Numeric, 10, 2. Lines that do
    /// not start with a bracket, such as CREATE TABLE lines, are ignored.
    /// </summary>
    [GeneratedRegex(@"^\s*\[(?<name>[^\]]+)\]\s+(?<type>[A-Za-z][A-Za-z/ ]*?)\s*(\((?<length>\d+)(\s*,\s*(?<decimals>\d+))?\))?(\s+NOT NULL)?\s*,?\s*$", RegexOptions.Multiline)]
    private static partial Regex ColumnLine();
}
