/*
 * Enumerates the kinds of work line and whether labor is priced fixed or hourly.
 */
namespace VelleTix.Core;

public enum WorkLineCategory { Labor, Part, Consumable, Disposal, Outsource, Discount }
public enum LaborPriceMode { Fixed, Hourly }
