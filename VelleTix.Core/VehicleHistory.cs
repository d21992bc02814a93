namespace VelleTix.Core;

/// <summary>Short vehicle header with its owner and basic vehicle details.</summary>
public sealed record VehicleQuickResult(
    long VehicleId,
    long CustomerId,
    string Plate,
    string CustomerName,
    string? Make,
    string? Model,
    int? ModelYear,
    string? RawYear,
    string? Color,
    string? Vin);

/// <summary>One ownership interval, with EndsOn == null meaning still current.</summary>
public sealed record OwnershipPeriod(
    long CustomerId,
    string CustomerName,
    DateOnly StartsOn,
    DateOnly? EndsOn);

/// <summary>
/// A vehicle header together with its ownership periods, service orders and reminders.
/// </summary>
public sealed record VehicleHistory(
    VehicleQuickResult Vehicle,
    IReadOnlyList<OwnershipPeriod> Ownerships,
    IReadOnlyList<WorkOrderSummary> Orders,
    IReadOnlyList<ReminderRow> Reminders);

/// <summary>One row of the service history.</summary>
public sealed record WorkOrderSummary(
    long Id,
    string Number,
    WorkOrderStatus Status,
    DateOnly OrderDate,
    long TotalMinor,
    long DueMinor);
