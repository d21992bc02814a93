/*
 * Reads a copied fixture folder of old shop files through the two legacy readers and checks the
 * tables, columns and rows they yield. Each test first copies the fixture into its own temp
 * folder, so the readers work on a throwaway copy that is deleted afterwards.
 */
using VelleTix.Import;

namespace VelleTix.Tests;

public sealed class LegacySourceTests
{
    [Fact]
    public async Task MdbLegacySource_reads_tables_columns_and_rows()
    {
        using var temp = new TempFolder();
        var folder = temp.CopyFixture("supercar-v02");

        var tables = await new MdbLegacySource(Path.Combine(folder, "Base.mdb"), null).GetTablesAsync();
        // Tables come back in the order the file lists them, not sorted by name.
        Assert.Equal(["INSURE", "STAFF", "SUPPLIAR", "CUSTOMER"], tables.Select(t => t.Name));
        var customer = tables.Single(t => t.Name == "CUSTOMER");
        // The .mdb reader leaves HeaderRowCount null, while the DBF reader below reports one.
        Assert.Null(customer.HeaderRowCount);
        Assert.Equal(new LegacyColumn("CUST", "Text", 10, null), customer.Columns[0]);
        Assert.Equal(16, customer.Columns.Count);
        var rows = new List<LegacyRow>();
        await foreach (var row in customer.ReadRowsAsync()) rows.Add(row);
        Assert.Equal(9, rows.Count);
        // The effective count is checked after the rows have been enumerated, and it matches the
        // nine read.
        Assert.Equal(9, customer.EffectiveRowCount);
        Assert.Equal("王小明", rows[0].Values["NAME"]);
        Assert.Equal("台北市信義區松仁路1號", rows[0].Values["ADDR_H"]);
        // An empty cell reads as an empty string, not null.
        Assert.Equal("", rows[3].Values["NAME"]);
        Assert.Equal("04-2345-6789", rows[2].Values["ACT_PHONE"]);

        // Chinese table columns, DateTime and Currency types, dates as mdb-export -T writes them.
        var estimate = Assert.Single(await new MdbLegacySource(Path.Combine(folder, "PreRCar089.MDB"), null).GetTablesAsync());
        Assert.Equal(
            [new("估價單號", "Text", 12, null), new("CAR_ID", "Text", 12, null), new("估價日期", "DateTime", null, null), new("估價金額", "Currency", null, null), new("總計", "Currency", null, null)],
            estimate.Columns);
        var first = await estimate.ReadRowsAsync().FirstAsync();
        Assert.Equal("P001", first.Values["估價單號"]);
        Assert.Equal("2024-07-01 00:00:00", first.Values["估價日期"]);
    }

    [Fact]
    public async Task DbfLegacySource_reads_Big5_text_and_skips_deleted_records()
    {
        using var temp = new TempFolder();
        var folder = temp.CopyFixture("supercar-v02");

        var table = Assert.Single(await new DbfLegacySource(Path.Combine(folder, "CUSTNAME.DBF")).GetTablesAsync());
        Assert.Equal("CUSTNAME", table.Name);
        Assert.Equal([new("NO", "C", 10, null), new("CUSTNAME", "C", 20, null)], table.Columns);
        // The header counts five records, but one is marked deleted and skipped, so four rows come
        // back. A blank name still reads as an empty string, and the repeated N01 is kept.
        Assert.Equal(5, table.HeaderRowCount);
        var rows = new List<string>();
        await foreach (var row in table.ReadRowsAsync()) rows.Add(row.Values["NO"] + "=" + row.Values["CUSTNAME"]);
        Assert.Equal(["C004=吳小姐", "N01=林老闆", "N02=", "N01=林二"], rows);
        Assert.Equal(4, table.EffectiveRowCount);
    }
}
