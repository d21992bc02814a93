namespace VelleTix.Core;

/// <summary>Editable aggregate that the UI holds.</summary>
/// <remarks>OrderDiscountMinor defaults to no discount and PromisedDeliveryOn to no
/// promised delivery date.</remarks>
public sealed record WorkOrderDraft(
    long? Id,
    string Number,
    long CustomerId,
    long VehicleId,
    DateOnly OrderDate,
    string Diagnosis,
    string RepairDescription,
    DateOnly? EstimateExpiresOn,
    string SignatureLabel,
    string AdditionalWorkNotice,
    IReadOnlyList<WorkLineDraft> Lines,
    IReadOnlyList<AdditionDraft> Additions,
    long OrderDiscountMinor = 0,
    DateOnly? PromisedDeliveryOn = null);

/// <summary>Loaded aggregate: draft + status + revision + payments + last quote.</summary>
public sealed record WorkOrderDetail(
    long Id,
    WorkOrderDraft Draft,
    WorkOrderStatus Status,
    int Revision,
    IReadOnlyList<PaymentEntry> Payments,
    CheckoutQuote LastQuote);

/// <summary>
/// Every member compares by value, so queries with equal text, kind, page and size are equal.
/// </summary>
public sealed record CatalogSearchQuery(string Text, string Kind, int Page = 1, int PageSize = 30);

/// <summary>
/// Record equality compares Items by list reference, so two pages holding the same rows in separate
/// lists are unequal.
/// </summary>
public sealed record CatalogPage(IReadOnlyList<CatalogRow> Items, int TotalCount, int Page, int PageSize);
