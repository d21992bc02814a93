namespace VelleTix.Core;

/// <summary>
/// What was printed for a work order at one revision; Checkout is the quote the totals came from.
/// </summary>
public sealed record PrintSnapshot(
    long WorkOrderId,
    string DocumentKind,
    int Revision,
    WorkOrderDocument Model,
    DateTimeOffset CreatedAt,
    CheckoutQuote? Checkout);

/// <summary>The order as printed: header fields, the approved lines and their totals.</summary>
public sealed record WorkOrderDocument(
    string Number,
    WorkOrderStatus Status,
    DateOnly OrderDate,
    string CustomerName,
    string? CustomerAddress,
    string Plate,
    IReadOnlyList<WorkOrderLineDocument> Lines,
    OrderTotals Totals,
    int Revision,
    string? Vin,
    string? Diagnosis,
    string? RepairDescription,
    DateOnly? EstimateExpiresOn,
    string? SignatureLabel,
    string? AdditionalWorkNotice);

/// <summary>One printed line, numbered from 1.</summary>
public sealed record WorkOrderLineDocument(
    int LineNo,
    string Category,
    string Name,
    string? Unit,
    long QuantityScaled,
    long UnitPriceMinor,
    long DiscountMinor,
    long TotalMinor);
