/*
 * Tests the work-order side of the service end to end on a temp database. It covers pricing of
 * saved drafts, status transitions together with the legacy status column, checkout quotes and
 * payments, print snapshots, deletion, vehicle transfer and details, catalog paging, suggested
 * parts and the delivery and order lists. Open seeds one customer owning one vehicle and returns
 * the service with both ids. Draft builds the standard four-line order, and Legacy reads the old
 * status text straight from the table.
 */
using Microsoft.Data.Sqlite;
using VelleTix.Core;
using VelleTix.Data;

namespace VelleTix.Tests;

public class WorkOrderServiceTests
{
    /// <summary>
    /// A fixed order date keeps the paging order and the delivery lookups reproducible.
    /// </summary>
    private static readonly DateOnly Day = new(2030, 4, 1);

    private static async Task<(SqliteV02Service Svc, long Customer, long Vehicle)> Open(TempFolder temp)
    {
        var svc = new SqliteV02Service(temp.DatabasePath);
        await svc.InitializeAsync();
        var customer = await svc.CreateCustomerWithVehicleAsync(new CustomerDraft("C1", "王小明", "台北"), new VehicleDraft("ABC-1234", "ABC1234"));
        // The customer's first vehicle is the one just created with it.
        return (svc, customer, (await svc.GetVehiclesAsync(customer))[0].Id);
    }

    // Hourly labour 90 min at 1200.00/h (180000), two parts at 350.00 (70000), a 100.00 discount
    // line and a 500.00 part tied to an addition the customer has not accepted.
    private static WorkOrderDraft Draft(long customer, long vehicle, string number = "W-1", DateOnly? date = null, DateOnly? delivery = null) =>
        new(null, number, customer, vehicle, date ?? Day, "異音", "更換", null, "客戶簽名", "加修需同意",
            [
                new(WorkLineCategory.Labor, "檢修", "L1", "", "時", 1000, 0, LaborMode: LaborPriceMode.Hourly, LaborMinutes: 90, HourlyRateMinor: 120_000),
                new(WorkLineCategory.Part, "機油", "P1", "PN-1", "瓶", 2000, 35_000),
                new(WorkLineCategory.Discount, "折扣", "", "", "", 1000, 10_000),
                new(WorkLineCategory.Part, "煞車片", "P2", "", "組", 1000, 50_000, AdditionId: 7),
            ],
            [new AdditionDraft(7, "煞車", "磨損", false)], 0, delivery);

    private static string Legacy(TempFolder temp, long id)
    {
        using var db = new SqliteConnection($"Data Source={temp.DatabasePath};Pooling=False");
        db.Open();
        using var c = db.CreateCommand();
        c.CommandText = $"SELECT status FROM work_orders WHERE id={id}";
        // Returns the text in the legacy status column, which differs from the enum name for
        // several states.
        return (string)c.ExecuteScalar()!;
    }

    [Fact]
    public async Task SaveDraft_PricesHourlyLabourAndDiscount_AndLeavesTheUnacceptedAdditionOut()
    {
        using var temp = new TempFolder();
        var (svc, customer, vehicle) = await Open(temp);
        var id = await svc.SaveWorkOrderAsync(Draft(customer, vehicle));

        var order = (await svc.GetWorkOrderAsync(id))!;
        // A fresh save starts as an estimate at revision one and keeps all four lines, including
        // the one tied to the unaccepted addition.
        Assert.Equal((WorkOrderStatus.Estimate, 1, 4), (order.Status, order.Revision, order.Draft.Lines.Count));
        Assert.Equal((LaborPriceMode.Hourly, 90), (order.Draft.Lines[0].LaborMode, order.Draft.Lines[0].LaborMinutes));
        var addition = Assert.Single(order.Draft.Additions);
        // The part line stays linked to the stored addition through its id.
        Assert.Equal(addition.Id, order.Draft.Lines[3].AdditionId);
        var q = await svc.QuoteCheckoutAsync(id, new(false, false));
        // Quantities are in thousandths, so 2000 is two bottles at 35000, giving 70000. Labour
        // 180000 plus parts 70000 gives a subtotal of 250000, less the 10000 discount gives
        // 240000, and the unaccepted 50000 line counts nowhere.
        Assert.Equal((250_000L, 10_000L, 240_000L), (q.SubtotalMinor, q.DiscountMinor, q.TotalMinor));

        // Accepting the addition on a second save brings its line in.
        await svc.SaveWorkOrderAsync(order.Draft with { Additions = [addition with { Accepted = true, CustomerName = "王小明" }] });
        // The second save raises the revision and clears the earlier quote.
        order = (await svc.GetWorkOrderAsync(id))!;
        Assert.Equal((2, true, "王小明"), (order.Revision, order.Draft.Additions[0].Accepted, order.Draft.Additions[0].CustomerName));
        Assert.Null(order.LastQuote);
        // With the addition accepted, its 50000 line joins the subtotal: 250000 + 50000 = 300000.
        Assert.Equal(300_000, (await svc.QuoteCheckoutAsync(id, new(false, false))).SubtotalMinor);
        // A draft whose line names an addition id that is not among its additions is refused.
        await Assert.ThrowsAsync<ArgumentException>(() => svc.SaveWorkOrderAsync(Draft(customer, vehicle, "W-2") with { Additions = [] }));
    }

    [Fact]
    public async Task Checkout_Payments_Transitions_AndPrintSnapshot()
    {
        using var temp = new TempFolder();
        var (svc, customer, vehicle) = await Open(temp);
        var id = await svc.SaveWorkOrderAsync(Draft(customer, vehicle));
        // Before any transition, a payment on the fresh estimate is refused.
        await Assert.ThrowsAsync<InvalidOperationException>(() => svc.RecordPaymentAsync(id, "現金", 100));

        await svc.TransitionWorkOrderAsync(id, WorkOrderStatus.Estimate, WorkOrderStatus.Accepted);
        // The legacy column still reads Estimate after acceptance.
        Assert.Equal("Estimate", Legacy(temp, id));
        await svc.TransitionWorkOrderAsync(id, WorkOrderStatus.Accepted, WorkOrderStatus.InProgress);
        await svc.TransitionWorkOrderAsync(id, WorkOrderStatus.InProgress, WorkOrderStatus.AwaitingCheckout);
        // Awaiting checkout is written as Completed in the legacy column.
        Assert.Equal("Completed", Legacy(temp, id));
        // A transition whose expected current status does not match the order's status is refused.
        await Assert.ThrowsAsync<InvalidOperationException>(() => svc.TransitionWorkOrderAsync(id, WorkOrderStatus.InProgress, WorkOrderStatus.Settled));

        // Base 240000: tax 12000, card 2% of 252000 is 50.4 units, so 5000.
        var q = await svc.QuoteCheckoutAsync(id, new(true, true, true, 0.05m, 0.02m));
        // The total adds both charges to the base: 240000 + 12000 + 5000 = 257000.
        Assert.Equal((12_000L, 5_000L, 257_000L), (q.TaxMinor, q.CardSurchargeMinor, q.TotalMinor));
        // A part payment of 200000 leaves 57000 receivable.
        Assert.Equal(new ReceivableResult(id, 257_000, 200_000, 57_000), await svc.RecordPaymentAsync(id, "現金", 200_000));
        // Paying more than the amount due is refused.
        await Assert.ThrowsAsync<InvalidOperationException>(() => svc.RecordPaymentAsync(id, "刷卡", 57_001));
        // Settling is refused while money is still owed.
        await Assert.ThrowsAsync<InvalidOperationException>(() => svc.TransitionWorkOrderAsync(id, WorkOrderStatus.AwaitingCheckout, WorkOrderStatus.Settled));
        var order = (await svc.GetWorkOrderAsync(id))!;
        // Once a payment exists, the order's draft can no longer be saved.
        await Assert.ThrowsAsync<InvalidOperationException>(() => svc.SaveWorkOrderAsync(order.Draft));

        // The second payment clears the balance; after that, settling succeeds and both payments
        // are kept.
        Assert.Equal(0, (await svc.RecordPaymentAsync(id, "刷卡", 57_000)).DueMinor);
        await svc.TransitionWorkOrderAsync(id, WorkOrderStatus.AwaitingCheckout, WorkOrderStatus.Settled);
        Assert.Equal("Settled", Legacy(temp, id));
        Assert.Equal(2, (await svc.GetWorkOrderAsync(id))!.Payments.Count);

        var snap = await svc.CreatePrintSnapshotAsync(id, "Receipt");
        Assert.Equal((WorkOrderStatus.Settled, "王小明", "ABC-1234"), (snap.Model.Status, snap.Model.CustomerName, snap.Model.Plate));
        // The snapshot holds only the three priced lines, numbered from 1, and leaves out the
        // unaccepted addition's part.
        Assert.Equal(["1:檢修:180000", "2:機油:70000", "3:折扣:10000"], snap.Model.Lines.Select(l => $"{l.LineNo}:{l.Name}:{l.TotalMinor}"));
        // Totals carry subtotal, discount, tax and grand total, while the card surcharge is read
        // from the checkout the snapshot keeps.
        Assert.Equal(new OrderTotals(250_000, 10_000, 12_000, 257_000), snap.Model.Totals);
        Assert.Equal(5_000, snap.Checkout!.CardSurchargeMinor);
        // An unknown print kind is refused.
        await Assert.ThrowsAsync<ArgumentOutOfRangeException>(() => svc.CreatePrintSnapshotAsync(id, "Other"));
    }

    [Fact]
    public async Task CancelAndDelete_OnlyDraftsAreDeleted()
    {
        using var temp = new TempFolder();
        var (svc, customer, vehicle) = await Open(temp);
        var cancelled = await svc.SaveWorkOrderAsync(Draft(customer, vehicle, "W-1"));
        var draft = await svc.SaveWorkOrderAsync(Draft(customer, vehicle, "W-2"));
        // A print snapshot of the second draft does not stop it being deleted below.
        await svc.CreatePrintSnapshotAsync(draft, "Estimate");

        await svc.TransitionWorkOrderAsync(cancelled, WorkOrderStatus.Estimate, WorkOrderStatus.Cancelled);
        // Cancelling writes Void to the legacy column, and a cancelled order cannot be deleted as
        // a draft.
        Assert.Equal("Void", Legacy(temp, cancelled));
        await Assert.ThrowsAsync<InvalidOperationException>(() => svc.DeleteDraftWorkOrderAsync(cancelled));
        await svc.DeleteDraftWorkOrderAsync(draft);
        Assert.Null(await svc.GetWorkOrderAsync(draft));
        // Only the cancelled order remains in the search.
        Assert.Equal(1, (await svc.SearchWorkOrdersAsync()).TotalCount);
    }

    [Fact]
    public async Task TransferVehicle_AndUpdateDetails()
    {
        using var temp = new TempFolder();
        var (svc, customer, vehicle) = await Open(temp);
        var buyer = await svc.SaveCustomerAsync(new CustomerEditor(null, "李四", null, null));

        await svc.TransferVehicleAsync(vehicle, buyer, Day);
        var history = (await svc.GetVehicleHistoryAsync(vehicle))!;
        Assert.Equal(buyer, history.Vehicle.CustomerId);
        // Ownership is split at the transfer date: the seller's period ends the day before, and
        // the buyer's starts on that date with no end.
        Assert.Equal([new OwnershipPeriod(customer, "王小明", new(1900, 1, 1), Day.AddDays(-1)), new OwnershipPeriod(buyer, "李四", Day, null)], history.Ownerships);
        // Transferring to the current owner again, even on a later date, is refused, and so is
        // handing the car back to the seller on the same day.
        await Assert.ThrowsAsync<ArgumentException>(() => svc.TransferVehicleAsync(vehicle, buyer, Day.AddDays(1)));
        await Assert.ThrowsAsync<ArgumentException>(() => svc.TransferVehicleAsync(vehicle, customer, Day));

        await svc.UpdateVehicleDetailsAsync(new VehicleDetailsEditor(vehicle, " 1hgcm82633a004352 ", "Honda", "Accord", 2003, "銀"));
        // The VIN comes back trimmed and upper-cased. A lower-case query with a space in place of
        // the dash still finds the plate, which is now listed under the buyer.
        var found = Assert.Single(await svc.QuickFindVehiclesAsync("abc 1234"));
        Assert.Equal(("1HGCM82633A004352", "Honda", 2003, "李四"), (found.Vin, found.Make, found.ModelYear, found.CustomerName));
        await Assert.ThrowsAsync<ArgumentException>(() => svc.UpdateVehicleDetailsAsync(new VehicleDetailsEditor(vehicle, "1HGCM82633A00435I", "Honda", "Accord", null, null)));
        await Assert.ThrowsAsync<ArgumentException>(() => svc.UpdateVehicleDetailsAsync(new VehicleDetailsEditor(vehicle, "1HGCM82633A00435", "Honda", "Accord", null, null)));
    }

    [Fact]
    public async Task CatalogSearchPages_AndSuggestedPartsKeepTheirOrder()
    {
        using var temp = new TempFolder();
        var (svc, _, _) = await Open(temp);
        var service = await svc.SaveCatalogAsync(new CatalogEditor(null, "項目", "S1", "保養", "次", 80_000));
        var p = new List<long>();
        foreach (var code in new[] { "P1", "P2", "P3" })
            p.Add(await svc.SaveCatalogAsync(new CatalogEditor(null, "零件", code, "零件" + code, "個", 1_000)));

        // Page 2 of size 3 over four rows holds just the fourth row, P3.
        var page = await svc.SearchCatalogAsync(new CatalogSearchQuery("", "全部", 2, 3));
        Assert.Equal((4, "P3"), (page.TotalCount, Assert.Single(page.Items).Code));
        // The code search ignores case and is limited to the given kind, so a service name
        // searched among parts finds nothing.
        page = await svc.SearchCatalogAsync(new CatalogSearchQuery("p2", "零件"));
        Assert.Equal(p[1], Assert.Single(page.Items).Id);
        Assert.Equal(0, (await svc.SearchCatalogAsync(new CatalogSearchQuery("保養", "零件"))).TotalCount);

        // Duplicates are dropped and first-seen order is kept: P3, then P1.
        await svc.SaveSuggestedPartIdsAsync(service, [p[2], p[0], p[2]]);
        Assert.Equal([p[2], p[0]], (await svc.GetSuggestedPartsAsync(service)).Select(r => r.Id));
        // An unknown part id refuses the whole save, and the stored list stays as it was.
        await Assert.ThrowsAsync<ArgumentException>(() => svc.SaveSuggestedPartIdsAsync(service, [p[1], 999]));
        Assert.Equal([p[2], p[0]], await svc.GetSuggestedPartIdsAsync(service));
    }

    [Fact]
    public async Task TodayDeliveries_AndWorkOrderPaging()
    {
        using var temp = new TempFolder();
        var (svc, customer, vehicle) = await Open(temp);
        var due = await svc.SaveWorkOrderAsync(Draft(customer, vehicle, "W-1", Day, Day));
        await svc.SaveWorkOrderAsync(Draft(customer, vehicle, "W-2", Day.AddDays(1), Day));
        await svc.SaveWorkOrderAsync(Draft(customer, vehicle, "W-3", Day.AddDays(2)));
        await svc.TransitionWorkOrderAsync(due, WorkOrderStatus.Estimate, WorkOrderStatus.Accepted);
        await svc.TransitionWorkOrderAsync(due, WorkOrderStatus.Accepted, WorkOrderStatus.InProgress);
        await svc.TransitionWorkOrderAsync(due, WorkOrderStatus.InProgress, WorkOrderStatus.AwaitingCheckout);

        // W-2 also promises delivery that day but is still an estimate and is not listed. W-1,
        // awaiting checkout, is listed with its full 240000 still due.
        var today = Assert.Single(await svc.GetTodayDeliveryOrdersAsync(Day));
        Assert.Equal(("W-1", "ABC-1234", 240_000L), (today.Order.Number, today.Plate, today.Order.DueMinor));
        Assert.Empty(await svc.GetTodayDeliveryOrdersAsync(Day.AddDays(1)));

        // Orders are paged newest order date first, two to a page.
        var page = await svc.SearchWorkOrdersAsync(1, 2);
        Assert.Equal(3, page.TotalCount);
        Assert.Equal(["W-3", "W-2"], page.Items.Select(r => r.Order.Number));
        page = await svc.SearchWorkOrdersAsync(2, 2);
        // The only order on page two is W-1, shown with its status and promised date.
        Assert.Equal((WorkOrderStatus.AwaitingCheckout, Day), (Assert.Single(page.Items).Order.Status, page.Items[0].PromisedDeliveryOn));
    }
}
