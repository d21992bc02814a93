/*
 * Turns stored values into on-screen text and reads user input back into stored units. It keeps
 * interface preferences in a JSON file, and it converts line and add-on repair edit fields to
 * drafts and back. Editors hold major-unit decimals while drafts hold minor units and scaled
 * quantities. Each ToDraft validates first and throws ArgumentException with a Chinese message,
 * which UiText.Error then shows verbatim. The history and reminder records only wrap source rows
 * for display.
 */
using System.Text.Json;
using VelleTix.Core;

namespace VelleTix.App.Presentation;

/// <summary>金額、時間、狀態與錯誤訊息的介面文字。</summary>
public static class UiText
{
    /// <summary>將最小單位金額以無小數點或兩位小數方式呈現。</summary>
    public static string Amount(long minor)
    {
        // Divides by 100m, so 12345 becomes 123.45 and is shown with N2, while 12300 becomes 123
        // and is shown with N0; group separators follow the current culture.
        var value = minor / 100m;
        return value.ToString(minor % 100 == 0 ? "N0" : "N2");
    }

    public static string Money(long minor)
    {
        return $"NT$ {Amount(minor)}";
    }

    /// <summary>店家顯示與資料時間都以台北時間為準。</summary>
    public static DateTimeOffset Now => TimeZoneInfo.ConvertTime(
        DateTimeOffset.UtcNow,
        TimeZoneInfo.FindSystemTimeZoneById(OperatingSystem.IsWindows() ? "Taipei Standard Time" : "Asia/Taipei"));

    /// <summary>狀態與類別集中在此，以免同一業務語彙散落多個視窗。</summary>
    public static string Status(WorkOrderStatus status)
    {
        // Void and Cancelled share one label, and any other unlisted status falls back to the
        // historical-status label rather than throwing.
        return status switch
        {
            WorkOrderStatus.Estimate => "估價中",
            WorkOrderStatus.Accepted => "客人已同意",
            WorkOrderStatus.InProgress => "施工中",
            WorkOrderStatus.AwaitingCheckout => "待結帳／交車",
            WorkOrderStatus.Settled => "已付清",
            WorkOrderStatus.Void or WorkOrderStatus.Cancelled => "已取消",
            WorkOrderStatus.ImportReview => "匯入待確認",
            _ => "歷史狀態"
        };
    }

    public static string Category(WorkLineCategory kind)
    {
        // Any category other than the five listed gets the discount label.
        return kind switch
        {
            WorkLineCategory.Labor => "工資",
            WorkLineCategory.Part => "零件",
            WorkLineCategory.Consumable => "油液耗材",
            WorkLineCategory.Disposal => "環保處理費",
            WorkLineCategory.Outsource => "外包",
            _ => "折扣"
        };
    }

    /// <summary>內部錯誤訊息不全數外流；只回覆可直接採取的操作提示。</summary>
    public static string Error(Exception ex)
    {
        // Switch arms are tried top to bottom, so ArgumentOutOfRangeException gets the range hint
        // even when its message is Chinese. Other exceptions pass their message through only if it
        // contains a character in U+4E00–U+9FFF.
        return ex switch
        {
            NotSupportedException => "目前服務不支援此操作，請確認使用完整的正式版本。",
            ArgumentOutOfRangeException => "數量、金額或費率超出範圍，請核對輸入及折扣。",
            FormatException => "格式不正確，請輸入有效數字或西元日期（yyyy-MM-dd）。",
            OverflowException => "數字過大，請核對輸入。",
            System.IO.IOException => "無法讀寫檔案，請確認路徑與存取權限。",
            // 名稱不合法、編號不可重用、已結訂單等，業務規則訊息可直接採取。
            _ when ex.Message.Any(c => c >= '一' && c <= '鿿') => ex.Message,
            _ => "操作未完成，請核對資料後重試。"
        };
    }

    /// <summary>
    /// decimal.Parse uses the current culture and throws FormatException or OverflowException, both
    /// of which Error maps to input hints.
    /// </summary>
    public static long Amount(string text)
    {
        return Pricing.ToMinor(decimal.Parse(text));
    }
}

/// <summary>介面偏好與版面設定的不可變快照；更新即建立新副本再落檔。</summary>
public sealed record AppPreferences(
    long HourlyRateMinor = 120_000,
    string DocumentHeader = "",
    bool TourSeen = false,
    Dictionary<long, long[]?>? CatalogParts = null,
    PrintOrientation PrintOrientation = PrintOrientation.Portrait,
    string ShopAddress = "",
    string ShopTaxId = "");

/// <summary>Windows 桌面端使用者設定 JSON 存取。</summary>
public sealed class JsonAppPreferencesStore(string path) : IAppPreferencesStore
{
    public AppPreferences Load()
    {
        // A missing file yields the record's defaults instead of an error.
        if (!File.Exists(path))
        {
            return new AppPreferences();
        }

        // The deserializer returns null for a JSON null literal, and the fallback gives defaults
        // there as well.
        return JsonSerializer.Deserialize<AppPreferences>(File.ReadAllText(path)) ?? new AppPreferences();
    }

    public void Save(AppPreferences value)
    {
        // CreateDirectory does nothing when the folder already exists.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // The full JSON is written to a side file first and then moved over the target with
        // overwrite. A reader therefore finds either the old file or the complete new one, not a
        // half-written file.
        var temporary = path + ".tmp";
        File.WriteAllText(temporary, JsonSerializer.Serialize(value));
        File.Move(temporary, path, true);
    }
}

/// <summary>估價明細列編輯狀態；保存為工作中的 Draft，不直接改已成立估價。</summary>
public sealed class LineEditor : Observable
{
    /// <summary>
    /// Defaults for a new line are a part, quantity 1 and 60 minutes at 1200 per hour, which is
    /// 120_000 minor units divided by 100 and matches AppPreferences. Money fields stay in major
    /// units until ToDraft.
    /// </summary>
    private WorkLineCategory category = WorkLineCategory.Part;
    private string name = "", partNumber = "", code = "", unit = "個", vendor = "";
    private decimal quantity = 1, price, hourlyRate = 1200, lineDiscount;
    private bool hourly;
    private int minutes = 60;
    private long? vendorId, additionId;

    public WorkLineCategory Category { get => category; set => Set(ref category, value); }
    public string Name { get => name; set => Set(ref name, value); }
    /// <summary>原廠零件編號。</summary>
    public string PartNumber { get => partNumber; set => Set(ref partNumber, value); }
    public string Code { get => code; set => Set(ref code, value); }
    public string Unit { get => unit; set => Set(ref unit, value); }
    public string Vendor { get => vendor; set => Set(ref vendor, value); }
    public decimal Quantity { get => quantity; set => Set(ref quantity, value); }
    public decimal Price { get => price; set => Set(ref price, value); }
    public decimal HourlyRate { get => hourlyRate; set => Set(ref hourlyRate, value); }
    public bool Hourly { get => hourly; set => Set(ref hourly, value); }
    public int Minutes { get => minutes; set => Set(ref minutes, value); }
    public decimal LineDiscount { get => lineDiscount; set => Set(ref lineDiscount, value); }
    public long? VendorId { get => vendorId; set => Set(ref vendorId, value); }
    public long? AdditionId { get => additionId; set => Set(ref additionId, value); }

    /// <summary>工單明細之計價種類，供類別選單繫結。</summary>
    public static IReadOnlyList<WorkLineCategory> Categories { get; } =
        [WorkLineCategory.Labor, WorkLineCategory.Part, WorkLineCategory.Consumable, WorkLineCategory.Disposal, WorkLineCategory.Outsource];

    /// <summary>
    /// Validation runs before any conversion, so no draft is built from invalid input.
    /// </summary>
    public WorkLineDraft ToDraft()
    {
        if (string.IsNullOrWhiteSpace(Name))
        {
            throw new ArgumentException("請輸入維修項目或零件名稱");
        }
        // A vendor name is required only for outsourced lines, and only those lines carry it into
        // the draft, trimmed.
        if (Category == WorkLineCategory.Outsource && string.IsNullOrWhiteSpace(Vendor))
        {
            throw new ArgumentException("外包請輸入廠商名稱");
        }
        // Zero price and zero discount are allowed, but quantity must be strictly positive.
        if (Quantity <= 0 || Price < 0 || Minutes < 0 || HourlyRate < 0 || LineDiscount < 0)
        {
            throw new ArgumentException("數量須大於零，費用與工時不可為負");
        }

        // Labor mode is set only for labor lines and is null otherwise. Minutes and hourly rate
        // are passed for every category.
        return new WorkLineDraft(
            Category,
            Name,
            Code,
            PartNumber,
            Unit,
            Pricing.ToScaledQuantity(Quantity),
            Pricing.ToMinor(Price),
            Pricing.ToMinor(LineDiscount),
            Category == WorkLineCategory.Labor ? (Hourly ? LaborPriceMode.Hourly : LaborPriceMode.Fixed) : null,
            Minutes,
            Pricing.ToMinor(HourlyRate),
            VendorId,
            AdditionId,
            Category == WorkLineCategory.Outsource ? Vendor.Trim() : null);
    }

    /// <summary>
    /// Reverses ToDraft: a scaled quantity of 2500 becomes 2.5 and 15000 minor becomes 150. A
    /// missing unit becomes empty rather than the default unit, and missing minutes become 0 rather
    /// than 60. Values are assigned through the property setters.
    /// </summary>
    public static LineEditor From(WorkLineDraft line)
    {
        return new LineEditor
        {
            Category = line.Category,
            Name = line.Name,
            Code = line.Code ?? "",
            PartNumber = line.PartNumber ?? "",
            Unit = line.Unit ?? "",
            Quantity = (decimal)line.QuantityScaled / 1_000,
            Price = (decimal)line.UnitPriceMinor / 100,
            Hourly = line.LaborMode == LaborPriceMode.Hourly,
            Minutes = line.LaborMinutes ?? 0,
            HourlyRate = (decimal)(line.HourlyRateMinor ?? 0) / 100,
            AdditionId = line.AdditionId,
            LineDiscount = (decimal)line.DiscountMinor / 100,
            VendorId = line.VendorId,
            Vendor = line.VendorName ?? ""
        };
    }
}

/// <summary>追加維修編輯狀態；同意狀態與時間由核准動作決定。</summary>
public sealed class AdditionEditor : Observable
{
    /// <summary>
    /// The title defaults to a generic add-on repair label so a new row is never blank.
    /// </summary>
    private string title = "追加維修", reason = "", method = "", customerName = "";
    private bool accepted;
    private DateTimeOffset? acceptedAt;

    public long? Id { get; init; }
    public string Title { get => title; set => Set(ref title, value); }
    public string Reason { get => reason; set => Set(ref reason, value); }
    public string Method { get => method; set => Set(ref method, value); }
    public string CustomerName { get => customerName; set => Set(ref customerName, value); }

    public bool Accepted
    {
        get => accepted;
        set
        {
            // The timestamp changes only when Set reports a real change, so assigning true again
            // keeps the first consent time. Setting false clears the time, and ConsentTime is
            // notified because it is computed from that time.
            if (Set(ref accepted, value))
            {
                acceptedAt = value ? UiText.Now : null;
                Notify(nameof(ConsentTime));
            }
        }
    }

    /// <summary>顯示同意時間；尚未同意時註明不併入結帳。</summary>
    public string ConsentTime => acceptedAt?.ToString("yyyy/MM/dd HH:mm zzz") ?? "尚未同意，不併入結帳";

    /// <summary>
    /// A non-accepted add-on may leave consent details blank, but accepted ones need both the
    /// consent method and the customer name.
    /// </summary>
    public AdditionDraft ToDraft()
    {
        if (string.IsNullOrWhiteSpace(Title))
        {
            throw new ArgumentException("請輸入加修項目名稱");
        }
        if (Accepted && (string.IsNullOrWhiteSpace(Method) || string.IsNullOrWhiteSpace(CustomerName)))
        {
            throw new ArgumentException("同意加修須記錄客人姓名與同意方式");
        }

        // The consent time passed is the one captured by the Accepted setter or loaded by From,
        // not the current time.
        return new AdditionDraft(Id, Title, Reason, Accepted, acceptedAt, Method, CustomerName);
    }

    public static AdditionEditor From(AdditionDraft row)
    {
        // Backing fields are set directly, bypassing the Accepted setter so a loaded AcceptedAt is
        // not replaced with the current time, and no change notifications fire.
        return new AdditionEditor
        {
            Id = row.Id,
            title = row.Title,
            reason = row.Reason ?? "",
            method = row.ConsentMethod ?? "",
            customerName = row.CustomerName ?? "",
            accepted = row.Accepted,
            acceptedAt = row.AcceptedAt
        };
    }
}

/// <summary>車主工單歷史可見摘要。歷史單若尚未建立服務項目，顯示待整理描述而非金額。</summary>
public sealed record HistoryOrder(WorkOrderSummary Source, string Description, bool HasQuote = true)
{
    public long Id => Source.Id;
    public string Number => Source.Number;
    public DateOnly Date => Source.OrderDate;
    public string Status => UiText.Status(Source.Status);

    /// <summary>
    /// Without a quote both money columns show a to-be-calculated placeholder instead of a possibly
    /// meaningless zero.
    /// </summary>
    public string Total => HasQuote ? UiText.Money(Source.TotalMinor) : "待試算";

    public string Due => HasQuote ? UiText.Money(Source.DueMinor) : "待試算";
}

/// <summary>到期提醒的顯示文字。</summary>
public sealed record ReminderView(ReminderRow Source)
{
    public string Plate => Source.Plate;
    public string Customer => Source.CustomerName;

    /// <summary>
    /// Raw kind strings outside the three known values show a to-be-confirmed label.
    /// </summary>
    public string Kind => Source.Kind switch
    {
        "Maintenance" => "保養",
        "Inspection" => "驗車",
        "Insurance" => "保險（待確認）",
        _ => "待確認"
    };

    /// <summary>
    /// A missing date or mileage is replaced by a placeholder; a DueKm of 15000 shows as 15,000 km.
    /// </summary>
    public string Due => $"{Source.DueDate?.ToString("yyyy/MM/dd") ?? "日期待確認"} ／ {Source.DueKm?.ToString("N0") ?? "—"} km";
}
