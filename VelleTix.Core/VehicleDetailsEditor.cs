/*
 * Carries one vehicle's identifying and descriptive details; model year and color may be null.
 */
namespace VelleTix.Core;

public sealed record VehicleDetailsEditor(
    long VehicleId,
    string Vin,
    string Make,
    string Model,
    int? ModelYear,
    string? Color);
