namespace VelleTix.Core;

/// <summary>
/// Money is held in minor units (cents) and quantities scaled by 1000; every rounding is 四捨五入,
/// halves away from zero.
/// </summary>
public static class Pricing
{
    /// <summary>Rounds to a whole number; a result beyond long throws OverflowException.</summary>
    public static long RoundMinor(decimal value) =>
        (long)decimal.Round(value, 0, MidpointRounding.AwayFromZero);

    /// <summary>
    /// Quantity (scaled by 1000) times unit price, rounded, less the line discount. For example,
    /// 1500 x 2000 gives 3000, and a discount of 500 leaves 2500.
    /// </summary>
    public static long LineTotal(long quantityScaled, long unitPriceMinor, long discountMinor)
    {
        var amount = RoundMinor((decimal)quantityScaled * unitPriceMinor / 1000m);
        if (discountMinor > amount)
        {
            throw new ArgumentException("行項折扣超過金額");
        }

        return checked(amount - discountMinor);
    }

    /// <summary>Amount to minor units: 15.5 becomes 1550.</summary>
    public static long ToMinor(decimal amount) => RoundMinor(amount * 100m);

    /// <summary>Quantity scaled by 1000: 1.5 becomes 1500.</summary>
    public static long ToScaledQuantity(decimal quantity) => RoundMinor(quantity * 1000m);
}
