/*
 * Declares two immutable records holding work-line and addition values, with money amounts as long
 * minor units.
 */
namespace VelleTix.Core;

/// <summary>
/// The discount defaults to zero, and the labor, vendor and addition fields default to null when
/// omitted.
/// </summary>
public sealed record WorkLineDraft(
    WorkLineCategory Category,
    string Name,
    string Code,
    string PartNumber,
    string Unit,
    long QuantityScaled,
    long UnitPriceMinor,
    long DiscountMinor = 0,
    LaborPriceMode? LaborMode = null,
    int? LaborMinutes = null,
    long? HourlyRateMinor = null,
    long? VendorId = null,
    long? AdditionId = null,
    string? VendorName = null);

/// <summary>
/// The acceptance time, consent method and customer name default to null when omitted.
/// </summary>
public sealed record AdditionDraft(
    long? Id,
    string Title,
    string Reason,
    bool Accepted,
    DateTimeOffset? AcceptedAt = null,
    string? ConsentMethod = null,
    string? CustomerName = null);
