/*
 * Tests the main window's view model on a temporary database through the Workspace helper. The
 * helper builds the service, initialises it and joins it to the view model with a JSON preferences
 * file in the same folder. Tests seed data through the service and drive the view model's
 * properties and commands as the window would. They then check both the view model's text and what
 * the service stored. The last group checks the static error-text mapping and the line and
 * addition editors' own validation.
 */
using VelleTix.App.Presentation;
using VelleTix.Core;
using VelleTix.Data;

namespace VelleTix.Tests;

/// <summary>The main window's view model joined as App.OnStartup joins it, on a temporary database.</summary>
internal sealed class Workspace : IDisposable
{
    /// <summary>
    /// Each workspace owns its own temp folder, so the database and the preferences file go away on
    /// dispose.
    /// </summary>
    public readonly TempFolder Folder = new();
    public readonly SqliteV02Service Service;
    public readonly WorkspaceV02ViewModel Vm;

    public Workspace()
    {
        Service = new SqliteV02Service(Folder.DatabasePath);
        // Constructors cannot await, so the schema is set up by blocking on the initialise task.
        Service.InitializeAsync().GetAwaiter().GetResult();
        // The one service object is passed for both service parameters.
        Vm = new WorkspaceV02ViewModel(Service, Service, new JsonAppPreferencesStore(PreferencesPath));
    }

    public string PreferencesPath => Path.Combine(Folder.Path, "ui-preferences-v02.json");

    /// <summary>A customer (with a phone when given) owning one vehicle; plates are upper-case.</summary>
    public async Task<(long Customer, long Vehicle)> CarAsync(string name, string plate, string? phone = null)
    {
        // A random customer code keeps each call distinct, and the second vehicle key is the plate
        // without dashes.
        var customer = await Service.CreateCustomerWithVehicleAsync(new(Guid.NewGuid().ToString("N"), name), new(plate, plate.Replace("-", "")));
        if (phone is not null) await Service.SaveCustomerAsync(new(customer, name, phone, null));
        return (customer, (await Service.GetVehiclesAsync(customer))[0].Id);
    }

    /// <summary>Finds the plate, opens the vehicle and starts a new order holding the lines.</summary>
    public async Task NewOrderAsync(string plate, params LineEditor[] lines)
    {
        // The plate is searched and the vehicle opened first, so the new order is tied to that
        // car.
        Vm.Query = plate;
        await Vm.SearchAsync();
        await Vm.OpenVehicleAsync();
        await Vm.NewOrderAsync();
        foreach (var line in lines) Vm.Lines.Add(line);
    }

    /// <summary>
    /// Saves straight through the service with a fixed date and description and no additions.
    /// </summary>
    public Task<long> SaveOrderAsync(long customer, long vehicle, string number, params WorkLineDraft[] lines) =>
        Service.SaveWorkOrderAsync(new(null, number, customer, vehicle, new(2024, 5, 1), "", "換機油", null, "簽名", "注意", lines, []));

    /// <summary>
    /// Prices and quantities here are in whole units, and the view model turns them into minor
    /// units on save.
    /// </summary>
    public static LineEditor Part(string name, decimal price, decimal quantity = 1) => new() { Name = name, Price = price, Quantity = quantity };

    public void Dispose() => Folder.Dispose();
}

public sealed class WorkspaceViewModelTests : IDisposable
{
    private readonly Workspace w = new();
    private WorkspaceV02ViewModel Vm => w.Vm;

    public void Dispose() => w.Dispose();

    private async Task OpenVehicleAsync(string plate)
    {
        Vm.Query = plate;
        await Vm.SearchAsync();
        await Vm.OpenVehicleAsync();
    }

    [Fact]
    public async Task InitializeLoadsSettingsAndMovesOldPreferencesOnce()
    {
        var item = await w.Service.SaveCatalogAsync(new(null, "項目", "S1", "保養", "次", 50000));
        var part = await w.Service.SaveCatalogAsync(new(null, "零件", "P1", "機油芯", "個", 20000));
        await w.Service.SaveShopSettingsAsync(ShopSettings.Default with { Name = "好車廠", Address = "台北市" });
        // Old-style preferences hold values that now belong in shop settings and suggested parts,
        // while the settings already have a name and an address.
        new JsonAppPreferencesStore(w.PreferencesPath).Save(new(150_000, "好車廠估價", true, new() { [item] = [part] }, PrintOrientation.Landscape, "舊地址", "12345678"));

        await Vm.InitializeAsync();

        // A stored setting wins over the old preference; empty or default ones take it.
        Assert.Equal(("好車廠", 1500m, "好車廠估價", "台北市", "12345678"), (Vm.ShopName, Vm.HourlyRate, Vm.DocumentHeader, Vm.ShopAddress, Vm.ShopTaxId));
        Assert.Equal((PrintOrientation.Landscape, false), (Vm.PrintOrientation, Vm.ShowTour));
        // The old suggestion has been moved into the service.
        Assert.Equal(part, Assert.Single(await w.Service.GetSuggestedPartIdsAsync(item)));
        // The moved fields are blanked in the rewritten preferences, while the orientation stays.
        Assert.Equal(new AppPreferences(120_000, "", true, null, PrintOrientation.Landscape), new JsonAppPreferencesStore(w.PreferencesPath).Load());
        // The rate of 1500 from the preferences is now stored in shop settings as 150000 minor
        // units.
        Assert.Equal(150_000, (await w.Service.GetShopSettingsAsync()).HourlyRateMinor);
        // Initialising also loads the first catalog page, with both saved entries.
        Assert.Equal("共 2 筆 · 第 1 頁", Vm.CatalogStatus);
    }

    [Fact]
    public async Task HomeListsAHundredOrdersAPage()
    {
        var (customer, vehicle) = await w.CarAsync("王小明", "ABC-1234");
        for (var i = 0; i < 31; i++) await w.SaveOrderAsync(customer, vehicle, $"W-{i}");

        await Vm.RefreshCommand.ExecuteAsync();

        // All 31 orders fit on the first page, so there is no next page to go to.
        Assert.Equal(31, Vm.Orders.Count);
        Assert.Equal("全站工單 31 筆 · 第 1 頁", Vm.OrderPageStatus);
        Assert.False(Vm.NextOrdersCommand.CanExecute(null));
    }

    [Fact]
    public async Task QuickSearchOpensVehicleWithHistoryOwnerPhoneAndOtherVehicles()
    {
        var (customer, vehicle) = await w.CarAsync("王小明", "ABC-1234", "0912345678");
        await w.Service.SaveVehicleAsync(new(null, customer, "XYZ-9", null, null, null, null, null));
        await w.Service.SaveVehicleAsync(new(vehicle, customer, "ABC-1234", null, 900, null, null, null));
        await w.SaveOrderAsync(customer, vehicle, "W-1", [new(WorkLineCategory.Part, "機油", "", "", "", 1000, 50000)]);

        // The query lacks the dash yet finds ABC-1234, and a single match is selected at once.
        Vm.Query = "abc1234";
        await Vm.SearchCommand.ExecuteAsync();
        Assert.Same(Assert.Single(Vm.Vehicles), Vm.SelectedVehicle);
        await Vm.OpenVehicleCommand.ExecuteAsync();

        // Opening fills the owner's phone and the odometer from the later vehicle save, and
        // switches to tab index 1.
        Assert.Equal(("0912345678", "900 km", 1), (Vm.OwnerContact, Vm.Odometer, Vm.SelectedTab));
        Assert.Equal("XYZ-9", Assert.Single(Vm.OtherVehicles).Plate);
        var order = Assert.Single(Vm.HistoryOrders);
        // The history row shows the order's number, its work description and the estimate status
        // text.
        Assert.Equal(("W-1", "換機油", "估價中"), (order.Number, order.Description, order.Status));
    }

    [Fact]
    public async Task VehicleDetailsAreSavedAndABadYearIsReported()
    {
        var (customer, vehicle) = await w.CarAsync("王小明", "ABC-1234");
        await OpenVehicleAsync("ABC-1234");
        (Vm.VehicleVin, Vm.VehicleMake, Vm.VehicleModel, Vm.VehicleYear, Vm.VehicleColor) = ("1hgcm82633a004352", "Honda", "Fit", "2019", "白");

        // The year is typed as text; the save parses it and upper-cases the VIN.
        await Vm.SaveVehicleAsync();

        Assert.Equal(new VehicleQuickResult(vehicle, customer, "ABC-1234", "王小明", "Honda", "Fit", 2019, null, "白", "1HGCM82633A004352"),
            (await w.Service.GetVehicleHistoryAsync(vehicle))!.Vehicle);
        // The vehicle summary joins make, model and year with full-width slashes.
        Assert.Contains("Honda ／ Fit ／ 2019", Vm.VehicleInfo);
        Vm.VehicleYear = "明年";
        await Vm.SaveVehicleCommand.ExecuteAsync();
        // An unparsable year shows up as the format message rather than as a thrown exception.
        Assert.Equal("格式不正確，請輸入有效數字或西元日期（yyyy-MM-dd）。", Vm.Message);
    }

    [Fact]
    public async Task TransferMovesTheVehicleToTheChosenCustomer()
    {
        var (_, vehicle) = await w.CarAsync("王小明", "ABC-1234");
        var (buyer, _) = await w.CarAsync("陳大華", "DEF-5678");
        await OpenVehicleAsync("ABC-1234");
        Vm.TransferQuery = "陳大華";
        // Searching by name finds the one other customer and fills the transfer id as text.
        await Vm.SearchTransferCustomersCommand.ExecuteAsync();
        Assert.Equal(buyer.ToString(), Vm.TransferCustomerId);

        await Vm.TransferVehicleAsync();

        // After the transfer, the ownership list holds the seller and then the buyer, and the
        // summary leads with the plate and the new owner.
        Assert.Equal(new[] { "王小明", "陳大華" }, Vm.Ownerships.Select(o => o.CustomerName));
        Assert.StartsWith("ABC-1234　陳大華", Vm.VehicleInfo);
        Assert.Contains(await w.Service.GetVehiclesAsync(buyer), v => v.Id == vehicle);
    }

    [Fact]
    public async Task OrderIsSavedQuotedAdvancedPaidInTwoPartsAndSettled()
    {
        await w.CarAsync("王小明", "ABC-1234");
        (Vm.CardSurchargeEnabled, Vm.CardPercent) = (true, 2m);
        // The lines come to 2 × 500 = 1000, then 800, then 90 minutes at 1200 an hour = 1800.
        await w.NewOrderAsync("ABC-1234", Workspace.Part("機油", 500, 2),
            new() { Category = WorkLineCategory.Labor, Name = "檢查", Price = 800 },
            new() { Category = WorkLineCategory.Labor, Name = "更換", Hourly = true, Minutes = 90, HourlyRate = 1200 });
        // The command leaves a new addition selected, and the line added next points at it by id.
        await Vm.AddAdditionCommand.ExecuteAsync();
        var addition = Vm.SelectedAddition!;
        (addition.Title, addition.Method, addition.Accepted) = ("煞車片", "電話", true);
        Vm.Lines.Add(new() { Name = "煞車片", Price = 1000, AdditionId = addition.Id });

        await Vm.SaveAsync();
        Assert.Equal(WorkOrderStatus.Estimate, Vm.CurrentOrder!.Status);
        // The accepted addition comes back with the owner's name as its customer name, which the
        // editor left unset.
        Assert.Equal("王小明", Assert.Single(Vm.CurrentOrder.Draft.Additions).CustomerName);
        await Vm.QuoteAsync();

        // 1000 + 800 + 90 minutes at 1200 + the accepted 1000 = 4600; invoice adds 5%, card 2%.
        Assert.Equal((460000L, 483000L, 469200L, 460000L), (Vm.CashQuote!.TotalMinor, Vm.InvoiceQuote!.TotalMinor, Vm.CardQuote!.TotalMinor, Vm.SelectedQuote!.TotalMinor));
        foreach (var next in new[] { WorkOrderStatus.Accepted, WorkOrderStatus.InProgress, WorkOrderStatus.AwaitingCheckout })
        {
            // Each advance moves the order one status on, from estimate to awaiting checkout in
            // three steps.
            await Vm.AdvanceAsync();
            Assert.Equal(next, Vm.CurrentOrder!.Status);
        }
        Assert.Equal("已付清，完成交車", Vm.NextActionText);
        // Amounts are typed in whole units and stored times 100, as the payments list below shows.
        Vm.PaymentAmount = "1000";
        await Vm.PayCommand.ExecuteAsync();
        Assert.Equal("已記錄部分付款，剩餘保留應收", Vm.Message);
        Vm.PaymentAmount = "3600";
        await Vm.PayCommand.ExecuteAsync();
        // 1000 + 3600 covers the 4600 due.
        Assert.Equal("款項已收齊，可完成交車", Vm.Message);
        // With the balance paid, the next-status command settles the order, clears the message and
        // leaves no further status.
        await Vm.NextStatusCommand.ExecuteAsync();

        Assert.Equal("", Vm.Message);
        Assert.Equal(WorkOrderStatus.Settled, Vm.CurrentOrder!.Status);
        Assert.Equal(new[] { 100000L, 360000L }, Vm.Payments.Select(p => p.AmountMinor));
        Assert.Null(Vm.NextStatus);
    }

    [Fact]
    public async Task CancelEndsTheOrderAndLocksIt()
    {
        await w.CarAsync("王小明", "ABC-1234");
        await w.NewOrderAsync("ABC-1234", Workspace.Part("機油", 500));
        await Vm.SaveAsync();

        // Cancelling locks the order and drops it from the unpaid list, while the order list still
        // shows it as cancelled.
        await Vm.CancelOrderCommand.ExecuteAsync();

        Assert.Equal(WorkOrderStatus.Cancelled, Vm.CurrentOrder!.Status);
        Assert.StartsWith("已取消", Vm.StatusText);
        Assert.False(Vm.Editable);
        Assert.Equal("已取消", Assert.Single(Vm.Orders).Status);
        Assert.Empty(Vm.UnpaidOrders);
    }

    [Fact]
    public async Task ADraftIsDeletedButAnAcceptedOrderIsNot()
    {
        await w.CarAsync("王小明", "ABC-1234");
        await w.NewOrderAsync("ABC-1234", Workspace.Part("機油", 500));
        await Vm.SaveAsync();
        var id = Vm.CurrentOrder!.Id;

        // Deleting a saved draft clears the open order and removes it from storage and from the
        // list.
        await Vm.DeleteDraftCommand.ExecuteAsync();

        Assert.Null(Vm.CurrentOrder);
        Assert.False(Vm.Editable);
        Assert.Null(await w.Service.GetWorkOrderAsync(id));
        Assert.Empty(Vm.Orders);
        await w.NewOrderAsync("ABC-1234", Workspace.Part("機油", 500));
        await Vm.AdvanceAsync();
        // Once the new order is advanced past the estimate, delete is no longer offered.
        Assert.False(Vm.DeleteDraftCommand.CanExecute(null));
    }

    [Fact]
    public async Task CatalogSearchPagesThirtyRowsAtATime()
    {
        for (var i = 0; i < 35; i++) await w.Service.SaveCatalogAsync(new(null, "零件", $"P{i:00}", "零件" + i, "個", 100));
        await w.Service.SaveCatalogAsync(new(null, "項目", "S1", "保養", "次", 100));

        await Vm.SearchCatalogCommand.ExecuteAsync();
        // The 36 entries give a first page of 30, with the service first, and a second page of 6.
        Assert.Equal((30, "共 36 筆 · 第 1 頁", "項目"), (Vm.Catalog.Count, Vm.CatalogStatus, Vm.Catalog[0].Kind));
        await Vm.NextCatalogCommand.ExecuteAsync();
        Assert.Equal((6, "共 36 筆 · 第 2 頁"), (Vm.Catalog.Count, Vm.CatalogStatus));
        Assert.False(Vm.NextCatalogCommand.CanExecute(null));
        (Vm.CatalogKind, Vm.CatalogQuery) = ("項目", "保");
        // Filtering by kind and a one-character name fragment narrows the list to the one service.
        await Vm.SearchCatalogCommand.ExecuteAsync();
        Assert.Equal("S1", Assert.Single(Vm.Catalog).Code);
    }

    [Fact]
    public async Task SuggestedPartsAreSavedRemovedAndAddedWithTheirItem()
    {
        await w.CarAsync("王小明", "ABC-1234");
        await w.Service.SaveCatalogAsync(new(null, "項目", "S1", "保養", "次", 80000));
        var filter = await w.Service.SaveCatalogAsync(new(null, "零件", "P1", "機油芯", "個", 20000));
        var oil = await w.Service.SaveCatalogAsync(new(null, "零件", "P2", "機油", "瓶", 30000));
        await Vm.SearchCatalogAsync(true);
        Vm.SelectedCatalogItem = Vm.Catalog.Single(c => c.Kind == "項目");
        // The two saved parts are offered as candidates for the selected service.
        await Vm.SuggestPartsAsync();
        Assert.Equal(2, Vm.SuggestedParts.Count);

        // The repeated filter id is dropped, and first-seen order is kept.
        await Vm.SaveSuggestedPartsAsync([filter, oil, filter]);
        Assert.Equal(new[] { filter, oil }, Vm.RecommendedParts.Select(p => p.Id));
        await Vm.RemoveSuggestedPartAsync(filter);
        Assert.Equal(oil, Assert.Single(Vm.RecommendedParts).Id);

        await w.NewOrderAsync("ABC-1234");
        // Adding the service with its parts brings in a labour line at 800 and the one remaining
        // suggested part at 300.
        await Vm.AddCatalogWithPartsCommand.ExecuteAsync();
        Assert.Equal(new[] { (WorkLineCategory.Labor, "保養", 800m), (WorkLineCategory.Part, "機油", 300m) }, Vm.Lines.Select(l => (l.Category, l.Name, l.Price)));
    }

    [Fact]
    public async Task ShopSettingsAreSavedAndOutOfRangeValuesRefused()
    {
        (Vm.ShopName, Vm.TaxPercent, Vm.HourlyRate, Vm.PrintOrientation) = ("好車廠", 10m, 1500m, PrintOrientation.Landscape);
        // A rate of 1500 per hour is stored as 150000 minor units, and the orientation is written
        // to the preferences file.
        await Vm.SaveSettingsCommand.ExecuteAsync();
        var saved = await w.Service.GetShopSettingsAsync();
        Assert.Equal(("好車廠", 10m, 150_000L), (saved.Name, saved.TaxPercent, saved.HourlyRateMinor));
        Assert.Equal(PrintOrientation.Landscape, new JsonAppPreferencesStore(w.PreferencesPath).Load().PrintOrientation);

        (Vm.ShopName, Vm.ReminderDays) = ("別家", 3651);
        // 3651 reminder days is out of range, so the whole save is refused and the earlier name
        // stays.
        await Vm.SaveSettingsCommand.ExecuteAsync();

        Assert.Equal("工時費率須非負，提醒天數 0–3650，稅率／刷卡率 0–100%", Vm.Message);
        Assert.Equal("好車廠", (await w.Service.GetShopSettingsAsync()).Name);
    }

    [Fact]
    public async Task BackupCopiesTheDatabaseToTheChosenFolder()
    {
        await w.CarAsync("王小明", "ABC-1234");
        var folder = Path.Combine(w.Folder.Path, "外接碟");

        // The backup lands as the only file in a folder that did not exist before, and it opens as
        // a working database.
        await Vm.BackupToAsync(folder);

        var file = Assert.Single(Directory.GetFiles(folder));
        Assert.Equal("備份完成：" + file, Vm.Message);
        Assert.Equal(1, (await new SqliteV02Service(file).GetDashboardAsync()).CustomerCount);
    }

    [Fact]
    public async Task ClearAllDataNeedsTheTypedConfirmation()
    {
        await w.CarAsync("王小明", "ABC-1234");
        await Vm.InitializeAsync();

        // The first callback confirms, but the typed word must match after trimming, so a
        // different word cancels and the vehicle stays.
        await Vm.ClearAllDataAsync(() => true, () => "清除");
        Assert.StartsWith("已取消清空", Vm.Message);
        Assert.Single(Vm.Vehicles);
        await Vm.ClearAllDataAsync(() => true, () => " 清空 ");

        // The accepted confirmation empties storage and the loaded vehicle list.
        Assert.StartsWith("資料已清空", Vm.Message);
        Assert.Equal(0, (await w.Service.GetDashboardAsync()).CustomerCount);
        Assert.Empty(Vm.Vehicles);
    }

    [Fact]
    public async Task AnOpenedOrderIsEditableUntilItHasAPayment()
    {
        var (customer, vehicle) = await w.CarAsync("王小明", "ABC-1234");
        var id = await w.SaveOrderAsync(customer, vehicle, "W-1", [new(WorkLineCategory.Part, "機油", "", "", "", 1000, 50000)]);
        // A quote alone does not lock the order.
        await w.Service.QuoteCheckoutAsync(id, new(false, false));
        await OpenVehicleAsync("ABC-1234");
        Vm.SelectedHistoryOrder = Vm.HistoryOrders.Single();
        await Vm.OpenOrderCommand.ExecuteAsync();
        Assert.True(Vm.Editable);

        // A payment made through the service locks the order once it is opened again.
        await w.Service.RecordPaymentAsync(id, "現金", 10000);
        await Vm.OpenOrderCommand.ExecuteAsync();

        Assert.False(Vm.Editable);
        Assert.False(Vm.SaveCommand.CanExecute(null));
        // Save is disabled, and calling it directly throws with the lock message.
        Assert.Equal("已有收款或已結束的工單不可改價", (await Assert.ThrowsAsync<InvalidOperationException>(Vm.SaveAsync)).Message);
    }

    /// <summary>
    /// Maps exception types to the text shown to the user. An invalid-operation message in Chinese
    /// is shown unchanged, while the English empty-sequence message is replaced with a generic one.
    /// </summary>
    public static TheoryData<Exception, string> Errors => new()
    {
        { new NotSupportedException(), "目前服務不支援此操作，請確認使用完整的正式版本。" },
        { new ArgumentOutOfRangeException("x", "超出範圍"), "數量、金額或費率超出範圍，請核對輸入及折扣。" },
        { new FormatException(), "格式不正確，請輸入有效數字或西元日期（yyyy-MM-dd）。" },
        { new OverflowException(), "數字過大，請核對輸入。" },
        { new FileNotFoundException("x"), "無法讀寫檔案，請確認路徑與存取權限。" },
        { new InvalidOperationException("已收款不可改價"), "已收款不可改價" },
        { new InvalidOperationException("Sequence contains no elements"), "操作未完成，請核對資料後重試。" },
    };

    [Theory, MemberData(nameof(Errors))]
    public void ErrorsBecomeMessagesTheUserCanActOn(Exception error, string expected) => Assert.Equal(expected, UiText.Error(error));

    [Theory]
    [InlineData(WorkLineCategory.Part, " ", "", 1, 0, 0, "請輸入維修項目或零件名稱")]
    [InlineData(WorkLineCategory.Outsource, "鈑金", " ", 1, 0, 0, "外包請輸入廠商名稱")]
    [InlineData(WorkLineCategory.Part, "機油", "", 0, 0, 0, "數量須大於零，費用與工時不可為負")]
    [InlineData(WorkLineCategory.Part, "機油", "", 1, -1, 0, "數量須大於零，費用與工時不可為負")]
    [InlineData(WorkLineCategory.Labor, "工資", "", 1, 0, -1, "數量須大於零，費用與工時不可為負")]
    public void LineEditorRefusesIncompleteLines(WorkLineCategory category, string name, string vendor, int quantity, int price, int minutes, string expected)
    {
        // The integer test values fill the editor's decimal fields. ToDraft refuses each bad case
        // with its own message.
        var line = new LineEditor { Category = category, Name = name, Vendor = vendor, Quantity = quantity, Price = price, Minutes = minutes };
        Assert.Equal(expected, Assert.Throws<ArgumentException>(line.ToDraft).Message);
    }

    [Theory]
    [InlineData(" ", "電話", "請輸入加修項目名稱")]
    [InlineData("煞車片", "", "同意加修須記錄客人姓名與同意方式")]
    public void AdditionEditorRefusesAMissingTitleOrConsentRecord(string title, string method, string expected)
    {
        // An accepted addition needs a title and a consent method; the customer name is supplied
        // so that only the field under test fails.
        var addition = new AdditionEditor { Title = title, Method = method, CustomerName = "王小明", Accepted = true };
        Assert.Equal(expected, Assert.Throws<ArgumentException>(addition.ToDraft).Message);
    }

    /// <summary>
    /// A null id stays null through From and ToDraft, so a new addition is sent back without an id.
    /// </summary>
    [Fact]
    public void AnAdditionWithoutAnIdIsSentBackWithoutOne() =>
        Assert.Null(AdditionEditor.From(new AdditionDraft(null, "煞車片", "磨損", false)).ToDraft().Id);
}
