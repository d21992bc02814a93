/*
 * Prices a checkout in minor currency units and checks payments against the result. Calculate
 * counts the eligible charge lines, subtracts the discount, adds invoice tax, then adds an
 * optional card surcharge on the taxed amount, and reports every step in a CheckoutQuote.
 * Remaining checks a new payment against earlier ones so the total is never exceeded. Sums use
 * checked arithmetic, so overflow throws instead of wrapping.
 */
namespace VelleTix.Core;

public sealed record OrderTotals(long SubtotalMinor, long DiscountMinor, long TaxMinor, long TotalMinor);

public sealed record CheckoutOptions(
    bool IssueInvoice,
    bool PayByCard,
    bool CardSurchargeEnabled = false,
    decimal TaxRate = 0.05m,
    decimal CardRate = 0m);

public sealed record CheckoutQuote(
    long SubtotalMinor,
    long DiscountMinor,
    long BaseMinor,
    long TaxMinor,
    long CardSurchargeMinor,
    long TotalMinor,
    decimal TaxRate,
    decimal CardRate,
    bool IssueInvoice,
    bool PayByCard,
    bool CardSurchargeApplied);

public sealed record ChargeLine(
    long TotalMinor,
    bool IsAdditional = false,
    bool IsApproved = true);

public static class CheckoutPricing
{
    /// <summary>
    /// 結帳稅額會四捨五入到整元；稅率為比例，例如 0.05 代表 5%。
    /// 刷卡附加費最後同樣以整元計算。
    /// </summary>
    public static CheckoutQuote Calculate(IEnumerable<ChargeLine> lines, long discountMinor, CheckoutOptions options)
    {
        ArgumentNullException.ThrowIfNull(lines);
        ArgumentNullException.ThrowIfNull(options);
        if (options.TaxRate is < 0m or > 1m || options.CardRate is < 0m or > 1m)
        {
            throw new ArgumentOutOfRangeException(nameof(options));
        }

        // The lines are copied to an array once, so the negative check and the sum both read the
        // same lines.
        var chargeLines = lines.ToArray();
        if (chargeLines.Any(line => line.TotalMinor < 0))
        {
            throw new ArgumentOutOfRangeException(nameof(lines));
        }

        // Ordinary lines always count, but additional lines count only when approved.
        var subtotal = chargeLines
            .Where(line => !line.IsAdditional || line.IsApproved)
            .Aggregate(0L, (sum, line) => checked(sum + line.TotalMinor));
        if (discountMinor < 0 || discountMinor > subtotal)
        {
            throw new ArgumentOutOfRangeException(nameof(discountMinor));
        }

        var baseMinor = checked(subtotal - discountMinor);
        // Tax is taken on the base divided by 100, rounded by Pricing.RoundMinor, then multiplied
        // by 100, so it is a whole multiple of 100 minor units. For example, a base of 12345 at
        // 0.05 gives 6.1725 before rounding.
        var taxMinor = options.IssueInvoice
            ? checked(Pricing.RoundMinor(baseMinor * options.TaxRate / 100m) * 100L)
            : 0L;
        var taxedMinor = checked(baseMinor + taxMinor);
        var surchargeApplied = options.PayByCard && options.CardSurchargeEnabled && options.CardRate > 0m;
        // The surcharge is taken on base plus tax, with the same divide, round and multiply-by-100
        // steps.
        var surchargeMinor = surchargeApplied
            ? checked(Pricing.RoundMinor(taxedMinor * options.CardRate / 100m) * 100L)
            : 0L;
        return new CheckoutQuote(
            subtotal,
            discountMinor,
            baseMinor,
            taxMinor,
            surchargeMinor,
            checked(taxedMinor + surchargeMinor),
            options.TaxRate,
            options.CardRate,
            options.IssueInvoice,
            options.PayByCard,
            surchargeApplied);
    }

    /// <summary>
    /// 把已收款與本次收款一起計算剩餘應收；不可超收。
    /// </summary>
    public static long Remaining(
        long totalMinor,
        IEnumerable<long> existingPaymentsMinor,
        long newPaymentMinor)
    {
        if (totalMinor < 0 || newPaymentMinor <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(newPaymentMinor));
        }

        // Each earlier payment must be positive; a zero or negative one throws partway through the
        // sum.
        var paidMinor = existingPaymentsMinor.Aggregate(0L, (sum, value) =>
            value <= 0 ? throw new ArgumentOutOfRangeException(nameof(existingPaymentsMinor)) : checked(sum + value));
        // Comparing the new payment with the remaining room avoids adding the two payments
        // together. For example, with a total of 1000 and 300 already paid, a new payment of 700
        // leaves 0, while 701 throws.
        if (paidMinor > totalMinor || newPaymentMinor > totalMinor - paidMinor)
        {
            throw new InvalidOperationException("收款超過應收金額");
        }

        return totalMinor - paidMinor - newPaymentMinor;
    }
}
