/*
 * Defines the storage contract for customers, vehicles, catalog items, reminders, shop settings,
 * backups and file imports, plus the small records it takes and returns. Every member is
 * asynchronous and accepts an optional cancellation token. Two members, CreateBackupToAsync and
 * ResetToEmptyAsync, have default bodies that throw NotSupportedException, so an implementation
 * that does not override them fails only when they are called.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace VelleTix.Core;

/// <summary>
/// Address is optional and defaults to null, so a customer can be drafted from a code and a name
/// alone.
/// </summary>
public sealed record CustomerDraft(string Code, string Name, string? Address = null);
public sealed record VehicleDraft(string Plate, string PlateKey, string? Model = null);
public sealed record DashboardSummary(long CustomerCount, long VehicleCount, long OpenOrderCount);
public sealed record CustomerRow(long Id, string Code, string Name, string? Phone, string? Address);

public interface IStorageService
{
    Task InitializeAsync(CancellationToken cancellationToken = default);
    Task<DashboardSummary> GetDashboardAsync(CancellationToken cancellationToken = default);
    Task<IReadOnlyList<CustomerRow>> SearchCustomersAsync(string query, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<VehicleRow>> GetVehiclesAsync(long customerId, CancellationToken cancellationToken = default);
    Task<long> SaveCustomerAsync(CustomerEditor customer, CancellationToken cancellationToken = default);
    Task<long> SaveVehicleAsync(VehicleEditor vehicle, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<CatalogRow>> GetCatalogAsync(CancellationToken cancellationToken = default);
    Task<long> SaveCatalogAsync(CatalogEditor item, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<ReminderRow>> GetRemindersAsync(CancellationToken cancellationToken = default);
    Task<ShopSettings> GetShopSettingsAsync(CancellationToken cancellationToken = default);
    Task SaveShopSettingsAsync(ShopSettings settings, CancellationToken cancellationToken = default);
    Task<string> CreateBackupAsync(CancellationToken cancellationToken = default);
    Task<string> CreateBackupToAsync(string directory, CancellationToken cancellationToken = default)
        => throw new NotSupportedException();
    Task ResetToEmptyAsync(CancellationToken cancellationToken = default) => throw new NotSupportedException();
    /// <summary>
    /// Import takes two calls: the preview reads the given paths, and CommitImportAsync receives no
    /// paths, so whatever it writes must be held by the implementation between the two calls.
    /// </summary>
    Task<ImportPreview> PreviewImportAsync(IReadOnlyList<string> paths, CancellationToken cancellationToken = default);
    Task<ImportResult> CommitImportAsync(CancellationToken cancellationToken = default);
    Task<long> CreateCustomerWithVehicleAsync(CustomerDraft customer, VehicleDraft vehicle, CancellationToken cancellationToken = default);
}
