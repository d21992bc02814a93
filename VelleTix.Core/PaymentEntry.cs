using System;

namespace VelleTix.Core;

/// <summary>A single payment line recorded against a work order.</summary>
public sealed record PaymentEntry(
    long Id,
    long WorkOrderId,
    string Method,
    long AmountMinor,
    DateTimeOffset ReceivedAt,
    string? Note);
