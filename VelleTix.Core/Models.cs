/*
 * Immutable records for customers, vehicles and catalog entries, with row records holding required
 * ids and editor records making the id nullable; the catalog row also turns its integer price in
 * hundredths into culture-formatted text.
 */
using System.Globalization;

namespace VelleTix.Core;

/// <summary>A vehicle with plate/model plus its odometer, maintenance and inspection due fields.</summary>
public sealed record VehicleRow(
    long Id,
    long CustomerId,
    string Plate,
    string Model,
    long? OdometerKm,
    DateOnly? MaintenanceDate,
    long? MaintenanceKm,
    DateOnly? InspectionDate);

public sealed record CustomerEditor(long? Id, string Name, string? Phone, string? Address);

/// <summary>
/// Unlike VehicleRow, Id is nullable, and Model may be null.
/// </summary>
public sealed record VehicleEditor(
    long? Id,
    long CustomerId,
    string Plate,
    string? Model,
    long? OdometerKm,
    DateOnly? MaintenanceDate,
    long? MaintenanceKm,
    DateOnly? InspectionDate);

/// <summary>
/// Price divides PriceMinor by 100 and drops decimals when whole: 150000 gives 1,500 and 1999 gives
/// 19.99 under an English culture.
/// </summary>
public sealed record CatalogRow(long Id, string Kind, string Code, string Name, string Unit, long PriceMinor)
{
    /// <summary>Locale-formatted price.</summary>
    public string Price => (PriceMinor / 100m).ToString(
        PriceMinor % 100 == 0 ? "N0" : "N2",
        CultureInfo.CurrentCulture);
}

/// <summary>
/// Carries the same fields as CatalogRow, but Id may be null.
/// </summary>
public sealed record CatalogEditor(long? Id, string Kind, string Code, string Name, string Unit, long PriceMinor);
