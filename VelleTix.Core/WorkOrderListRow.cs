using System;

namespace VelleTix.Core;

/// <summary>
/// Row of the work order list: the order summary together with the vehicle plate
/// and the promised delivery date.
/// </summary>
public sealed record WorkOrderListRow(
    WorkOrderSummary Order,
    string Plate,
    DateOnly? PromisedDeliveryOn);
