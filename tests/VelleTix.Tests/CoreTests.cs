/*
 * Tests the checkout pricing, payment, line-pricing and work-order transition rules, plus one
 * reminder-grouping test backed by a real storage file. All amounts are integers in minor units.
 * The Quote helper fixes both rates and sets the third option flag true, varying only the invoice
 * and card flags. The reminder test saves vehicles through SqliteStorageService and then asks
 * WorkspaceViewModel to sort them into named groups.
 */
using VelleTix.Core;
using VelleTix.Data;

namespace VelleTix.Tests;

public class CoreTests
{
    /// <summary>
    /// The rates 0.05 and 0.02 are the tax and card surcharge that the worked numbers below rely
    /// on.
    /// </summary>
    private static CheckoutQuote Quote(bool invoice, bool card, params ChargeLine[] lines) =>
        CheckoutPricing.Calculate(lines, 0, new CheckoutOptions(invoice, card, true, 0.05m, 0.02m));

    [Fact]
    public void Checkout_TaxesInWholeUnits_AndSurchargesTheTaxedAmount()
    {
        // 12345 at 5% is 617.25, yet the tax comes out as 600, so tax is charged in whole units of
        // 100 minor. The total is 12345 + 600 = 12945, with no surcharge because no card is used.
        var q = Quote(true, false, new ChargeLine(12_345));
        Assert.Equal((600L, 12_945L, 0L), (q.TaxMinor, q.TotalMinor, q.CardSurchargeMinor));

        // 100000 + 5000 tax = 105000; 2% of that is 21 whole units, not the 20 of the untaxed base.
        q = Quote(true, true, new ChargeLine(100_000));
        Assert.Equal((5_000L, 2_100L, 107_100L), (q.TaxMinor, q.CardSurchargeMinor, q.TotalMinor));
        Assert.True(q.CardSurchargeApplied);

        // With the third option flag false, the surcharge stays 0 even though the card flag is
        // set. Without the invoice flag, no tax is added either.
        q = CheckoutPricing.Calculate([new ChargeLine(100_000)], 0, new CheckoutOptions(false, true, false, 0.05m, 0.02m));
        Assert.Equal((0L, 0L, 100_000L), (q.TaxMinor, q.CardSurchargeMinor, q.TotalMinor));
    }

    [Fact]
    public void Checkout_LeavesUnacceptedAdditionOut_AndBoundsTheDiscount()
    {
        // ChargeLine(500, true, false) is left out of the subtotal, while ChargeLine(300, true,
        // true) counts, giving 1000 + 300 = 1300.
        ChargeLine[] lines = [new(1_000), new(500, true, false), new(300, true, true)];
        Assert.Equal(1_300, Quote(false, false, lines).SubtotalMinor);
        // A discount one minor unit above the 1300 subtotal is refused.
        Assert.Throws<ArgumentOutOfRangeException>(() =>
            CheckoutPricing.Calculate(lines, 1_301, new CheckoutOptions(false, false)));
    }

    [Fact]
    public void Remaining_CountsEarlierPayments_AndRefusesOverPayment()
    {
        // Remaining subtracts the earlier payments and the new one from the total: 1000 − 400 −
        // 600 = 0 and 1000 − 400 − 200 − 300 = 100. Paying 601 after 400 would pass 1000 by 1, so
        // it throws.
        Assert.Equal(0, CheckoutPricing.Remaining(1_000, [400], 600));
        Assert.Equal(100, CheckoutPricing.Remaining(1_000, [400, 200], 300));
        Assert.Throws<InvalidOperationException>(() => CheckoutPricing.Remaining(1_000, [400], 601));
    }

    [Fact]
    public void Pricing_RoundsHalvesAwayFromZero_AndRefusesOversizedDiscount()
    {
        // One of the first two arguments is a quantity scaled by 1000. 2500 × 333 / 1000 = 832.5,
        // which rounds half away from zero to 833. The next case gives 1500 × 2000 / 1000 − 500 =
        // 2500.
        Assert.Equal(833, Pricing.LineTotal(2_500, 333, 0)); // 832.5
        Assert.Equal(2_500, Pricing.LineTotal(1_500, 2_000, 500));
        // ToMinor scales by 100 (15.5 → 1550), and ToScaledQuantity by 1000 (1.5 → 1500).
        Assert.Equal((1550L, 1500L), (Pricing.ToMinor(15.5m), Pricing.ToScaledQuantity(1.5m)));
        // 1000 × 100 / 1000 = 100, so a discount of 101 exceeds the line and throws.
        Assert.Throws<ArgumentException>(() => Pricing.LineTotal(1_000, 100, 101));
    }

    /// <summary>
    /// Each row is one move. Staying in the same status counts as refused, and import review may go
    /// straight to settled but not back into progress.
    /// </summary>
    [Theory]
    [InlineData(WorkOrderStatus.Estimate, WorkOrderStatus.Accepted, true)]
    [InlineData(WorkOrderStatus.Estimate, WorkOrderStatus.InProgress, false)]
    [InlineData(WorkOrderStatus.Accepted, WorkOrderStatus.InProgress, true)]
    [InlineData(WorkOrderStatus.InProgress, WorkOrderStatus.Settled, true)]
    [InlineData(WorkOrderStatus.InProgress, WorkOrderStatus.Cancelled, false)]
    [InlineData(WorkOrderStatus.AwaitingCheckout, WorkOrderStatus.Settled, true)]
    [InlineData(WorkOrderStatus.Settled, WorkOrderStatus.Cancelled, false)]
    [InlineData(WorkOrderStatus.Cancelled, WorkOrderStatus.Estimate, false)]
    [InlineData(WorkOrderStatus.Estimate, WorkOrderStatus.Estimate, false)]
    [InlineData(WorkOrderStatus.ImportReview, WorkOrderStatus.Settled, true)]
    [InlineData(WorkOrderStatus.ImportReview, WorkOrderStatus.InProgress, false)]
    public void Transitions_AllowOnlyListedMoves(WorkOrderStatus from, WorkOrderStatus to, bool allowed)
    {
        // Move must agree with CanMove: it returns the target status when the move is allowed and
        // throws when it is not.
        Assert.Equal(allowed, WorkOrderTransitions.CanMove(from, to));
        if (allowed)
            Assert.Equal(to, WorkOrderTransitions.Move(from, to));
        else
            Assert.Throws<InvalidOperationException>(() => WorkOrderTransitions.Move(from, to));
    }

    [Fact]
    public async Task Workspace_GroupsRemindersByWindowMileageAndMissingDate()
    {
        using var temp = new TempFolder();
        var storage = new SqliteStorageService(temp.DatabasePath);
        await storage.InitializeAsync();
        var owner = await storage.SaveCustomerAsync(new CustomerEditor(null, "王小明", null, "台北"));
        // A fixed date keeps the grouping independent of the real clock.
        var today = new DateOnly(2030, 3, 1);
        async Task Car(string plate, DateOnly? inspection, DateOnly? maintenance = null, long? dueKm = null, long? km = null) =>
            await storage.SaveVehicleAsync(new VehicleEditor(null, owner, plate, null, km, maintenance, dueKm, inspection));
        // With a 7-day window from 1 March, each car is built to fall into exactly one group.
        // A-1's inspection is a day overdue and A-2's maintenance is due today. A-3 is on day 7,
        // the inside edge, and A-4 on day 8, just outside. A-5 is at 6000 km against 5000 due
        // though its date is 30 days away, and A-6 has no date.
        await Car("A-1", today.AddDays(-1));
        await Car("A-2", null, today);
        await Car("A-3", today.AddDays(7));
        await Car("A-4", today.AddDays(8));
        await Car("A-5", null, today.AddDays(30), 5_000, 6_000);
        await Car("A-6", null);

        // The second argument is the window length in days.
        var groups = await new WorkspaceViewModel(storage).GetReminderGroupsAsync(today, 7);

        string Plates(string key) => string.Join(",", groups[key].Select(r => r.Plate));
        // Six groups, each holding a single plate, so no vehicle lands in two groups.
        Assert.Equal(6, groups.Count);
        Assert.Equal(("A-1", "A-2", "A-3", "A-4", "A-5", "A-6"),
            (Plates("逾期"), Plates("今日"), Plates("期間內"), Plates("期間外"), Plates("里程到期"), Plates("缺日期")));
        // A negative window length is refused.
        await Assert.ThrowsAsync<ArgumentOutOfRangeException>(() => new WorkspaceViewModel(storage).GetReminderGroupsAsync(today, -1));
    }
}
