/*
 * Declares a second service contract for vehicle lookup and history, work order editing and status
 * changes, catalog search, checkout quotes, payments, print snapshots, a drill-then-commit import
 * and suggested parts per service item, together with WorkOrderTransitions, the table of allowed
 * work order status moves. Several members default to throwing NotSupportedException, so an
 * implementation may leave them out until a caller uses them. The import pair mirrors the storage
 * contract's preview and commit but also returns counts per source.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace VelleTix.Core;

public sealed record ImportDrillResult(ImportPreview Summary, IReadOnlyList<ImportSourceCount> Sources);
public sealed record ImportCommitResult(ImportResult Summary, IReadOnlyList<ImportSourceCount> Sources);

public interface IVelleTixV02Service
{
    Task<IReadOnlyList<VehicleQuickResult>> QuickFindVehiclesAsync(string query, int limit = 20, CancellationToken cancellationToken = default);
    Task UpdateVehicleDetailsAsync(VehicleDetailsEditor editor, CancellationToken cancellationToken = default)
        => throw new NotSupportedException();
    Task TransferVehicleAsync(long vehicleId, long newCustomerId, DateOnly effectiveOn, CancellationToken cancellationToken = default)
        => throw new NotSupportedException();
    Task<VehicleHistory> GetVehicleHistoryAsync(long vehicleId, CancellationToken cancellationToken = default);
    /// <summary>
    /// Paging starts at 1, with 30 rows per page by default.
    /// </summary>
    Task<WorkOrderPage> SearchWorkOrdersAsync(int page = 1, int pageSize = 30, CancellationToken cancellationToken = default)
        => throw new NotSupportedException();
    Task<IReadOnlyList<WorkOrderListRow>> GetTodayDeliveryOrdersAsync(DateOnly today, CancellationToken cancellationToken = default)
        => throw new NotSupportedException();
    Task<WorkOrderDetail> GetWorkOrderAsync(long id, CancellationToken cancellationToken = default);
    Task<long> SaveWorkOrderAsync(WorkOrderDraft draft, CancellationToken cancellationToken = default);
    Task DeleteDraftWorkOrderAsync(long id, CancellationToken cancellationToken = default);
    /// <summary>
    /// Takes the status the caller believes the order is in as well as the target, and
    /// WorkOrderTransitions below defines which pairs of statuses are legal.
    /// </summary>
    Task TransitionWorkOrderAsync(long id, WorkOrderStatus expected, WorkOrderStatus next, CancellationToken cancellationToken = default);
    Task<CatalogPage> SearchCatalogAsync(CatalogSearchQuery query, CancellationToken cancellationToken = default);
    Task<CheckoutQuote> QuoteCheckoutAsync(long workOrderId, CheckoutOptions options, CancellationToken cancellationToken = default);
    Task<ReceivableResult> RecordPaymentAsync(long workOrderId, string method, long amountMinor, CancellationToken cancellationToken = default);
    Task<ReceivableResult> GetReceivableAsync(long workOrderId, CancellationToken cancellationToken = default) => throw new NotSupportedException();
    Task<PrintSnapshot> CreatePrintSnapshotAsync(long workOrderId, string kind, CancellationToken cancellationToken = default);
    Task<ImportDrillResult> DrillImportAsync(IReadOnlyList<string> paths, CancellationToken cancellationToken = default);
    Task<ImportCommitResult> CommitDrilledImportAsync(CancellationToken cancellationToken = default);
    Task<IReadOnlyList<long>> GetSuggestedPartIdsAsync(long serviceItemId, CancellationToken cancellationToken = default)
        => throw new NotSupportedException();
    Task<IReadOnlyList<CatalogRow>> GetSuggestedPartsAsync(long serviceItemId, CancellationToken cancellationToken = default)
        => throw new NotSupportedException();
    Task SaveSuggestedPartIdsAsync(long serviceItemId, IReadOnlyList<long> partIds, CancellationToken cancellationToken = default)
        => throw new NotSupportedException();
}

public static class WorkOrderTransitions
{
    /// <summary>
    /// Only the listed pairs are legal. Settled and Cancelled have no way out, and a status never
    /// moves to itself. InProgress cannot be cancelled but may skip straight to Settled, and
    /// ImportReview may go anywhere except InProgress. For example, Estimate to InProgress falls to
    /// the default arm and returns false.
    /// </summary>
    public static bool CanMove(WorkOrderStatus from, WorkOrderStatus to) => (from, to) switch
    {
        (WorkOrderStatus.Estimate, WorkOrderStatus.Accepted or WorkOrderStatus.Cancelled) => true,
        (WorkOrderStatus.Accepted, WorkOrderStatus.InProgress or WorkOrderStatus.Cancelled) => true,
        (WorkOrderStatus.InProgress, WorkOrderStatus.AwaitingCheckout or WorkOrderStatus.Settled) => true,
        (WorkOrderStatus.AwaitingCheckout, WorkOrderStatus.Settled or WorkOrderStatus.Cancelled) => true,
        (WorkOrderStatus.ImportReview, WorkOrderStatus.Estimate or WorkOrderStatus.Accepted or WorkOrderStatus.Cancelled or WorkOrderStatus.AwaitingCheckout or WorkOrderStatus.Settled) => true,
        _ => false,
    };

    /// <summary>
    /// Returns the target unchanged when CanMove allows it and otherwise throws
    /// InvalidOperationException naming both statuses, so a caller gets either the new status or an
    /// exception, never a silent no-op.
    /// </summary>
    public static WorkOrderStatus Move(WorkOrderStatus from, WorkOrderStatus to) =>
        CanMove(from, to) ? to : throw new InvalidOperationException($"不可從 {from} 轉為 {to}");
}
