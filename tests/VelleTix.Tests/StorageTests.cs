/*
 * Exercises the SQLite storage service on a fresh database file per test: migrations, customers,
 * vehicles and their reminders, the catalog, shop settings, backup and reset. Open builds and
 * initialises the service on the temp folder's database path. Count opens a file directly, outside
 * the service, to check what was actually written there.
 */
using System.Globalization;
using Microsoft.Data.Sqlite;
using VelleTix.Core;
using VelleTix.Data;

namespace VelleTix.Tests;

public class StorageTests
{
    private static async Task<SqliteStorageService> Open(TempFolder temp)
    {
        var storage = new SqliteStorageService(temp.DatabasePath);
        await storage.InitializeAsync();
        return storage;
    }

    private static long Count(string path, string sql)
    {
        // Pooling is off, so the connection really closes on dispose and does not hold the file
        // open when the temp folder is deleted.
        using var db = new SqliteConnection($"Data Source={path};Pooling=False");
        db.Open();
        using var c = db.CreateCommand();
        c.CommandText = sql;
        return (long)c.ExecuteScalar()!;
    }

    [Fact]
    public async Task NewFile_IsMigratedToVersion6_AndReopensWithoutChange()
    {
        using var temp = new TempFolder();
        var storage = await Open(temp);
        // A second initialise on the same file must add no migration rows, so both the highest
        // version and the row count stay at six.
        await storage.InitializeAsync();
        Assert.Equal(6, Count(temp.DatabasePath, "SELECT max(version) FROM schema_migrations"));
        Assert.Equal(6, Count(temp.DatabasePath, "SELECT count(*) FROM schema_migrations"));
        Assert.Equal(new DashboardSummary(0, 0, 0), await storage.GetDashboardAsync());
    }

    [Fact]
    public async Task Customers_SaveSearchByPhoneAndUpdate()
    {
        using var temp = new TempFolder();
        var storage = await Open(temp);
        // The name is trimmed on save, and the phone search matches part of the number.
        var id = await storage.SaveCustomerAsync(new CustomerEditor(null, " 陳大文 ", "0912-345678", "台中"));
        var row = Assert.Single(await storage.SearchCustomersAsync("345678"));
        Assert.Equal((id, "陳大文", "0912-345678", "台中"), (row.Id, row.Name, row.Phone, row.Address));

        // A blank phone and a null address are both stored as null.
        await storage.SaveCustomerAsync(new CustomerEditor(id, "陳小文", " ", null));
        row = Assert.Single(await storage.SearchCustomersAsync(""));
        Assert.Equal(("陳小文", null, null), (row.Name, row.Phone, row.Address));
        // An empty query lists every customer, while a percent sign is matched literally and finds
        // nobody.
        Assert.Empty(await storage.SearchCustomersAsync("%"));
        // Saving with an id that does not exist is refused rather than inserting a new row.
        await Assert.ThrowsAsync<InvalidOperationException>(() => storage.SaveCustomerAsync(new CustomerEditor(id + 9, "X", null, null)));
    }

    [Fact]
    public async Task Vehicles_KeepTheirReminders_AndTheRemindersListShowsEachKind()
    {
        using var temp = new TempFolder();
        var storage = await Open(temp);
        var owner = await storage.SaveCustomerAsync(new CustomerEditor(null, "林", null, "高雄"));
        var due = new DateOnly(2030, 5, 1);
        var id = await storage.SaveVehicleAsync(new VehicleEditor(null, owner, "ab-123", "Civic", 42_000, due, 45_000, due.AddDays(9)));
        await storage.SaveVehicleAsync(new VehicleEditor(null, owner, "ZZ-9", null, null, null, null, null));

        var car = (await storage.GetVehiclesAsync(owner)).Single(v => v.Id == id);
        Assert.Equal(new VehicleRow(id, owner, "ab-123", "Civic", 42_000, due, 45_000, due.AddDays(9)), car);
        var reminders = await storage.GetRemindersAsync();
        // The vehicle with no dates is listed as missing first. The other yields one maintenance
        // and one inspection reminder, and its plate keeps the lower case it was typed in.
        Assert.Equal(["ZZ-9:Missing", "ab-123:Maintenance", "ab-123:Inspection"], reminders.Select(r => r.Plate + ":" + r.Kind));
        Assert.Equal(42_000, reminders[1].OdometerKm);

        // Saving again replaces the reminders with what the editor holds.
        await storage.SaveVehicleAsync(new VehicleEditor(id, owner, "ab-123", "Civic", 43_000, null, null, null));
        // With both dates cleared, the first car now reports missing too, giving two.
        Assert.Equal(2, (await storage.GetRemindersAsync()).Count(r => r.Kind == "Missing"));
        // Changing the owner through a plain vehicle save is refused.
        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            storage.SaveVehicleAsync(new VehicleEditor(id, owner + 1, "ab-123", null, null, null, null, null)));
    }

    [Fact]
    public async Task Vehicles_TypedFullWidthOnATaiwanCalendar_KeepTheirPlateKeyAndReminderDate()
    {
        using var temp = new TempFolder();
        var svc = new SqliteV02Service(temp.DatabasePath);
        await svc.InitializeAsync();
        var owner = await svc.SaveCustomerAsync(new CustomerEditor(null, "林", null, null));
        // The current culture is swapped for one using the Taiwan calendar, where 2030 is year
        // 119, and it is restored in finally.
        var culture = (CultureInfo)CultureInfo.GetCultureInfo("zh-TW").Clone();
        culture.DateTimeFormat.Calendar = new TaiwanCalendar();
        var before = CultureInfo.CurrentCulture;
        CultureInfo.CurrentCulture = culture;
        try { await svc.SaveVehicleAsync(new VehicleEditor(null, owner, "ＡＢＣ－１２３４", null, null, null, null, new DateOnly(2030, 5, 1))); }
        finally { CultureInfo.CurrentCulture = before; }

        // The full-width plate is found by a lower-case half-width query, and the inspection date
        // reads back as the same Gregorian date.
        Assert.Single(await svc.QuickFindVehiclesAsync("abc-1234"));
        Assert.Equal(new DateOnly(2030, 5, 1), Assert.Single(await svc.GetVehiclesAsync(owner)).InspectionDate);
    }

    [Fact]
    public async Task Catalog_SavesServicesAndParts_AndSettingsRoundTrip()
    {
        using var temp = new TempFolder();
        var storage = await Open(temp);
        var service = await storage.SaveCatalogAsync(new CatalogEditor(null, "項目", "S1", "保養", "次", 80_000));
        await storage.SaveCatalogAsync(new CatalogEditor(null, "零件", "P1", "機油", "瓶", 35_050));
        await storage.SaveCatalogAsync(new CatalogEditor(service, "項目", "S1", "大保養", "次", 90_000));
        var rows = await storage.GetCatalogAsync();
        // Catalog rows list parts before services. The service saved again under its id has its
        // name and price replaced rather than duplicated.
        Assert.Equal(["零件:P1:機油:35050", "項目:S1:大保養:90000"], rows.Select(r => $"{r.Kind}:{r.Code}:{r.Name}:{r.PriceMinor}"));
        // This editor, with a kind other than the two above and an empty unit, is refused.
        await Assert.ThrowsAsync<ArgumentException>(() => storage.SaveCatalogAsync(new CatalogEditor(null, "其他", "X", "X", "", 1)));

        Assert.Equal(ShopSettings.Default, await storage.GetShopSettingsAsync());
        var settings = new ShopSettings("好車廠", "02-1234", 14, 2.5m, 5, true, 150_000, "估價單", "台北市", "12345678");
        await storage.SaveShopSettingsAsync(settings);
        Assert.Equal(settings, await storage.GetShopSettingsAsync());
        // A tax rate above 100 percent is rejected.
        await Assert.ThrowsAsync<ArgumentOutOfRangeException>(() => storage.SaveShopSettingsAsync(settings with { TaxPercent = 101 }));
    }

    [Fact]
    public async Task BackupToFolder_CopiesTheData_AndResetEmptiesTheFile()
    {
        using var temp = new TempFolder();
        var storage = await Open(temp);
        await storage.CreateCustomerWithVehicleAsync(new CustomerDraft("C1", "張"), new VehicleDraft("AB-1", "AB1"));

        var backup = await storage.CreateBackupToAsync(Path.Combine(temp.Path, "備份"));
        // The backup is written inside the chosen folder and holds the vehicle.
        Assert.StartsWith(Path.Combine(temp.Path, "備份"), backup);
        Assert.Equal(1, Count(backup, "SELECT count(*) FROM vehicles"));

        await storage.ResetToEmptyAsync();
        Assert.Equal(new DashboardSummary(0, 0, 0), await storage.GetDashboardAsync());
        // Reset empties the data but keeps the schema at version six, and the backup file is left
        // as it was.
        Assert.Equal(6, Count(temp.DatabasePath, "SELECT max(version) FROM schema_migrations"));
        Assert.Equal(1, Count(backup, "SELECT count(*) FROM customers"));
    }
}
