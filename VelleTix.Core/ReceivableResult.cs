namespace VelleTix.Core;

/// <summary>Aggregate totals for a single work order.</summary>
public sealed record ReceivableResult(
    long WorkOrderId,
    long TotalMinor,
    long PaidMinor,
    long DueMinor);
