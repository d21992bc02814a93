/*
 * Immutable records shared by the core: shop settings with built-in defaults, per-vehicle reminder
 * rows and the narrower candidates used for printing, and import problems whose string code is
 * turned into a user-facing message.
 */
namespace VelleTix.Core;

public sealed record ShopSettings(
    string Name,
    string Contact,
    int ReminderDays,
    decimal CardFeePercent,
    decimal TaxPercent,
    bool CardSurchargeEnabled = false,
    long HourlyRateMinor = 120000,
    string DocumentHeader = "",
    string Address = "",
    string TaxId = "")
{
    /// <summary>
    /// Default is an expression-bodied property, so each read builds a new record; it passes every
    /// field explicitly, with ReminderDays 30, CardFeePercent 0 and TaxPercent 5.
    /// </summary>
    public static ShopSettings Default => new("", "", 30, 0, 5, false, 120000, "", "", "");
}

/// <summary>
/// DueDate, DueKm and OdometerKm are nullable, so a row may carry a date due, a distance due, both
/// or neither.
/// </summary>
public sealed record ReminderRow(
    long VehicleId,
    long CustomerId,
    string CustomerName,
    string Address,
    string Plate,
    string Kind,
    DateOnly? DueDate,
    long? DueKm,
    long? OdometerKm);

public sealed record ImportProblem(string File, string Table, long Row, string Code)
{
    /// <summary>
    /// Exact codes are matched first, and MissingOrderNumber and MissingEstimateNumber share one
    /// message; other codes fall back on an ordinal prefix check, so "InvalidDate:x" gets the date
    /// text and unknown codes the generic one.
    /// </summary>
    public string Description => Code switch
    {
        "MissingColumn" => "來源缺少必要欄位", "MissingName" => "缺少客戶姓名", "UnlinkedPhone" => "電話無法連結車輛",
        "AmbiguousPhoneLink" => "電話對應多輛車，請核對", "DuplicatePlate" => "車牌重複，請核對",
        "UnverifiedInspectionSemantics" => "驗車日期欄位語意待確認，未啟用提醒", "UnverifiedInsurancePeriod" => "保險起訖欄位語意待確認，未啟用提醒",
        "BlankCatalogPrice" => "來源價格空白，請核對目錄價格", "UnknownOrderDate" => "來源工單日期無法辨識，請核對",
        "MissingCustomerOrPlate" => "缺少客戶姓名或車牌", "MissingCustomerCodeOrName" => "缺少客戶代碼或姓名",
        "DuplicateCustomerCode" => "客戶代碼重複或對應姓名不同", "MissingCatalogCodeOrName" => "缺少目錄代碼或名稱",
        "DuplicateCatalogCode" => "目錄代碼重複", "MissingOrderNumber" => "缺少工單或估價單號",
        "MissingEstimateNumber" => "缺少工單或估價單號", "DuplicateOrderNumber" => "工單號碼重複",
        "MissingVehicle" => "來源工單無法連結車輛", "OrphanSourceRow" => "來源明細或付款無法連結工單",
        "AmbiguousExistingPlate" => "資料庫內有多台相同車牌，請核對",
        "UnresolvedPreviousImport" => "前次匯入待確認的來源列，尚未新增",
        _ => Code.StartsWith("InvalidDate:", StringComparison.Ordinal) ? "日期格式無效，請核對"
             : Code.StartsWith("InvalidNumber:", StringComparison.Ordinal) ? "數字格式無效，請核對" : "資料需人工核對"
    };
}

/// <summary>
/// Holds a subset of ReminderRow's fields, dropping names, plate and odometer.
/// </summary>
public sealed record ReminderPrintCandidate(long CustomerId, long VehicleId, string Kind, string Address, DateOnly? DueDate, long? DueKm);
