/*
 * Runs a workshop workspace screen covering vehicle lookup, work-order editing, checkout quoting
 * and payment, catalog browsing with suggested parts, printing, shop settings, data import and a
 * full data reset. The constructor builds every command through Command, which wraps each action
 * in GuardAsync so only one runs at a time and any exception ends up in Message. Order content
 * lives in fields and observable collections, and edits reach MarkDirty, which discards quotes and
 * print output until the order is saved and quoted again. Code that fills the editor from storage
 * sets loading first so those fills don't count as edits. The draft vehicle and customer ids, set
 * by NewOrderCoreAsync or OpenOrderAsync, decide whether anything can be edited.
 */
using System.Collections.ObjectModel;
using VelleTix.Core;

namespace VelleTix.App.Presentation;

public sealed partial class WorkspaceV02ViewModel : Observable
{
    /// <summary>
    /// The order, catalog, vehicle history and import operations go through service. Customers,
    /// shop settings, reminders and backups go through storage. The local preference record goes
    /// through preferences.
    /// </summary>
    private readonly IVelleTixV02Service service;
    private readonly IStorageService storage;
    private readonly IAppPreferencesStore preferences;
    /// <summary>
    /// True while the editor holds content that has not been saved. MarkDirty and NewOrderCoreAsync
    /// set it. A save, an open, a cancel, a delete or a reset clears it. PayCommand, PayAsync,
    /// OpenOrderAsync and NewOrderCoreAsync check it.
    /// </summary>
    private bool dirty;
    /// <summary>
    /// While true, MarkDirty does nothing, so code that fills the editor from storage is not
    /// counted as user edits. Every place that sets it resets it in a finally block.
    /// </summary>
    private bool loading;
    /// <summary>
    /// Holds each command created by Command, so one loop can call Refresh on all of them when
    /// dirty, paging or busy state changes.
    /// </summary>
    private readonly List<AsyncCommand> commands = [];
    /// <summary>
    /// Identify the vehicle and owner of the order in the editor. Null means no order is open,
    /// which makes Editable false and makes BuildDraft throw.
    /// </summary>
    private long? draftVehicleId, draftCustomerId;
    private string draftPlate = "", draftCustomerName = "", draftVehicleInfo = "";
    /// <summary>
    /// Pages are 1-based and totals come from the last search. The next-page predicates use page
    /// sizes of 30 for catalog and parts and 100 for orders. For example, with catalogTotal 65:
    /// page 2 gives 2*30=60&lt;65, so next is allowed; page 3 gives 90, which is not below 65, so
    /// it is blocked.
    /// </summary>
    private int catalogPage = 1, catalogTotal, partsPage = 1, partsTotal, orderPage = 1, orderTotal;
    /// <summary>
    /// The vehicle whose history panel is shown. It is the fallback when nothing is selected in
    /// Vehicles, and it is required by the vehicle-edit and transfer commands.
    /// </summary>
    private VehicleQuickResult? displayedVehicle;
    /// <summary>
    /// Incremented by each catalog search. A response that comes back after a newer search has
    /// started no longer matches and is dropped.
    /// </summary>
    private long catalogVersion;
    /// <summary>
    /// Local ids for addition groups. OpenOrderAsync moves it past the highest id loaded from
    /// storage so new groups never reuse an id.
    /// </summary>
    private long nextAdditionId = 1;
    private bool hasInputErrors;

    public WorkspaceV02ViewModel(IVelleTixV02Service service, IStorageService storage, IAppPreferencesStore preferences)
    {
        this.service = service; this.storage = storage; this.preferences = preferences;
        // Each command passes only its own condition. Command adds the Busy and HasInputErrors
        // checks in front of it.
        SearchCommand = Command(() => SearchAsync());
        // Uses the same fallback order as OpenVehicleAsync: the list selection first, then the
        // vehicle already on display.
        OpenVehicleCommand = Command(() => OpenVehicleAsync(), () => (SelectedVehicle ?? displayedVehicle) is not null);
        // The predicate ensures SelectedOtherVehicle is set whenever the command runs, which
        // covers the null-forgiving operator.
        OpenOtherVehicleCommand = Command(() => OpenVehicleCoreAsync(SelectedOtherVehicle!), () => SelectedOtherVehicle is not null);
        HistoryNewOrderCommand = Command(() => NewOrderCoreAsync(displayedVehicle!), () => displayedVehicle is not null);
        NewOrderCommand = Command(() => NewOrderAsync(), () => (SelectedVehicle ?? displayedVehicle) is not null);
        OpenOrderCommand = Command(() => OpenOrderAsync(), () => SelectedHistoryOrder is not null);
        SaveCommand = Command(() => SaveAsync(), () => Editable);
        // QuoteAsync ends by switching to tab 3. This command then moves back to tab 2 so the user
        // stays in the editor after a save-and-quote.
        SaveQuoteCommand = Command(async () =>
            {
                await QuoteAsync();
                SelectedTab = 2;
            }, () => Editable);
        QuoteCommand = Command(() => QuoteAsync(), () => Editable);
        NextStatusCommand = Command(() => AdvanceAsync(), () => NextStatus is not null);
        // WorkOrderTransitions decides whether Cancelled can be reached from the order's current
        // status. The button is enabled only in that case.
        CancelOrderCommand = Command(() => CancelAsync(), () => CurrentOrder is not null && WorkOrderTransitions.CanMove(CurrentOrder.Status, WorkOrderStatus.Cancelled));
        // Only an unpaid order still in Estimate can be deleted outright. Any other order must go
        // through cancel.
        DeleteDraftCommand = Command(() => DeleteDraftAsync(), () => CurrentOrder?.Status == WorkOrderStatus.Estimate && CurrentOrder.Payments.Count == 0);
        AddLineCommand = Command(() =>
            {
                // HourlyRate is copied into the new line as a decimal value. Later changes to the
                // shop rate leave lines that already exist unchanged.
                var line = new LineEditor { HourlyRate = HourlyRate };
                // Adding to Lines fires CollectionChanged. That hooks the row's Changed event and
                // marks the order dirty.
                Lines.Add(line); SelectedLine = line;
                return Task.CompletedTask;
            }, () => Editable);
        RemoveLineCommand = Command(() => { if (SelectedLine is not null) Lines.Remove(SelectedLine); return Task.CompletedTask; }, () => Editable && SelectedLine is not null);
        AddAdditionCommand = Command(() =>
            {
                // Addition ids come from the local counter, not from storage. Each new addition
                // starts with the customer name of the open draft.
                var addition = new AdditionEditor { Id = nextAdditionId++, CustomerName = draftCustomerName };
                Additions.Add(addition);
                SelectedAddition = addition;
                return Task.CompletedTask;
            }, () => Editable);
        AssignAdditionCommand = Command(() =>
            {
                // Links the line to the addition only by id. ClearAdditionCommand undoes the link
                // by setting the id to null.
                if (SelectedLine is not null && SelectedAddition is not null)
                    SelectedLine.AdditionId = SelectedAddition.Id;
                return Task.CompletedTask;
            }, () => Editable && SelectedLine is not null && SelectedAddition is not null);
        ClearAdditionCommand = Command(() =>
            {
                if (SelectedLine is not null) SelectedLine.AdditionId = null;
                return Task.CompletedTask;
            }, () => Editable && SelectedLine is not null);
        // A new catalog search always starts from page 1. The paging commands below keep the
        // current page instead.
        SearchCatalogCommand = Command(() => SearchCatalogAsync(true), () => true);
        PreviousCatalogCommand = Command(async () =>
            {
                // The page number changes before the search. SearchCatalogAsync then takes the
                // page the service actually returned, so an out-of-range request gets corrected.
                catalogPage--;
                await SearchCatalogAsync(false);
            }, () => catalogPage > 1);
        NextCatalogCommand = Command(async () =>
            {
                catalogPage++;
                await SearchCatalogAsync(false);
            }, () => catalogPage * 30 < catalogTotal);
        SearchPartsCommand = Command(() => SearchPartsAsync(true), () => true);
        PreviousPartsCommand = Command(async () =>
            {
                partsPage--;
                await SearchPartsAsync(false);
            }, () => partsPage > 1);
        NextPartsCommand = Command(async () =>
            {
                partsPage++;
                await SearchPartsAsync(false);
            }, () => partsPage * 30 < partsTotal);
        AddCatalogCommand = Command(() => AddCatalogAsync(), () => Editable && SelectedCatalogItem is not null);
        AddCatalogWithPartsCommand = Command(AddCatalogWithPartsAsync, () => Editable && SelectedCatalogItem is not null);
        // Repeats the checks that PayAsync makes: the order is AwaitingCheckout, a quote is
        // selected, and nothing is left unsaved.
        PayCommand = Command(() => PayAsync(), () => CurrentOrder?.Status == WorkOrderStatus.AwaitingCheckout && SelectedQuote is not null && !dirty);
        PrintCommand = Command(() => PreparePrintAsync(), () => CurrentOrder is not null);
        SaveSettingsCommand = Command(() => SaveSettingsAsync());
        DrillImportCommand = Command(() => DrillImportAsync(), () => !string.IsNullOrWhiteSpace(ImportFolder));
        // A commit needs both a drill that marked the import ready and the user's explicit
        // confirmation.
        CommitImportCommand = Command(CommitImportAsync, () => importReady && ImportConfirmed);
        RefreshCommand = Command(() => RefreshHomeAsync());
        PreviousOrdersCommand = Command(async () =>
            {
                orderPage--;
                await RefreshHomeAsync();
            }, () => orderPage > 1);
        NextOrdersCommand = Command(async () =>
            {
                orderPage++;
                await RefreshHomeAsync();
            }, () => orderPage * 100 < orderTotal);
        SaveVehicleCommand = Command(() => SaveVehicleAsync(), () => displayedVehicle is not null);
        TransferVehicleCommand = Command(() => TransferVehicleAsync(), () => displayedVehicle is not null);
        SearchTransferCustomersCommand = Command(async () =>
            {
                // Shows at most 50 matching customers. A single match is selected automatically,
                // which also fills TransferCustomerId.
                Replace(TransferCustomers, (await storage.SearchCustomersAsync(TransferQuery.Trim())).Take(50));
                SelectedTransferCustomer = TransferCustomers.Count == 1 ? TransferCustomers[0] : null;
            });
        DismissTourCommand = Command(() =>
            {
                // Saves the current preferences with only TourSeen changed, so the tour stays
                // hidden on later starts.
                preferences.Save(CapturePreferences() with { TourSeen = true });
                ShowTour = false;
                return Task.CompletedTask;
            });
        Lines.CollectionChanged += (_, e) =>
            {
                // Any add, remove or reset calls MarkDirty. New rows also have their own Changed
                // event hooked, so edits inside a line count as well.
                if (e.NewItems is not null) foreach (LineEditor row in e.NewItems) row.Changed += MarkDirty;
                MarkDirty();
            };
        Additions.CollectionChanged += (_, e) =>
            {
                if (e.NewItems is not null) foreach (AdditionEditor row in e.NewItems) row.Changed += MarkDirty;
                MarkDirty();
            };
        // Calls Refresh on every registered command whenever the base class raises Changed.
        Changed += () => { foreach (var command in commands) command.Refresh(); };
        PropertyChanged += (_, e) =>
            {
                // These order header fields are part of the saved draft, so changing any of them
                // invalidates quotes and print output.
                if (e.PropertyName is nameof(Number) or nameof(Diagnosis) or nameof(ExpiresOn) or nameof(RepairDescription)
                    or nameof(Discount) or nameof(SignatureLabel) or nameof(AdditionalNotice) or nameof(PromisedDeliveryOn))
                    MarkDirty();
                // The order content is unchanged, so dirty is not set. Only the selected quote is
                // dropped, because it was computed with the old invoice or payment terms.
                if (e.PropertyName is nameof(IssueInvoice) or nameof(PaymentMethod))
                {
                    SelectedQuote = null;
                    DueText = "付款條件已改，請重新試算";
                }
                // A new source folder makes the last drill meaningless. Its readiness,
                // confirmation, sources and problems are all cleared so CommitImportCommand cannot
                // use them.
                if (e.PropertyName == nameof(ImportFolder))
                {
                    importReady = false;
                    ImportConfirmed = false;
                    ImportSources.Clear();
                    ImportProblems.Clear();
                    ImportSummary = "來源已變更，請重新演練";
                }
                if (e.PropertyName == nameof(CurrentOrder))
                {
                    // StatusText, Editable and NextActionText are computed from CurrentOrder and
                    // do not notify on their own, so they are raised here.
                    Notify(nameof(StatusText));
                    Notify(nameof(Editable));
                    Notify(nameof(NextActionText));
                }
                // Any change to the shop identity or layout used in print output discards the
                // prepared print model so it is built again.
                if (e.PropertyName is nameof(PrintOrientation) or nameof(ShopAddress)
                    or nameof(ShopContact) or nameof(ShopTaxId) or nameof(PrintKind)
                    or nameof(DocumentHeader) or nameof(ShopName))
                    PrintModel = null;
                // On returning to the search tab with nothing selected, the vehicle on display is
                // selected again if it is still in the result list.
                if (e.PropertyName == nameof(SelectedTab) && SelectedTab == 0 && SelectedVehicle is null && displayedVehicle is not null)
                    SelectedVehicle = Vehicles.FirstOrDefault(v => v.VehicleId == displayedVehicle.VehicleId);
            };
    }

    private AsyncCommand Command(Func<Task> action, Func<bool>? predicate = null)
    {
        // The command can run only when nothing else is running, the view reports no input errors,
        // and the optional predicate passes. A missing predicate counts as true.
        var command = new AsyncCommand(() => GuardAsync(action), () => !Busy && !HasInputErrors && (predicate?.Invoke() ?? true));
        commands.Add(command);
        return command;
    }
    /// <summary>
    /// A call made while another action is running returns at once without doing anything. Message
    /// is cleared before each run. Any exception, including the validation ArgumentExceptions
    /// thrown below, becomes the user-visible Message. Busy is reset in finally even after a
    /// failure.
    /// </summary>
    public async Task GuardAsync(Func<Task> action)
    {
        if (Busy) return;
        Busy = true;
        try { Message = ""; await action(); }
        catch (Exception ex) { Message = UiText.Error(ex); }
        finally { Busy = false; }
    }

    private void MarkDirty()
    {
        // This returns early during programmatic loads. Otherwise, filling Lines or setting Number
        // from storage would make a freshly opened order look edited.
        if (loading) return;
        dirty = true;
        // All four quotes are dropped because their totals no longer match the edited content.
        CashQuote = InvoiceQuote = CardQuote = SelectedQuote = null;
        PrintModel = null;
        DueText = "內容已變更，請儲存並重新試算";
        // dirty is a plain field, so commands that depend on it, such as PayCommand, must be
        // refreshed here by hand.
        foreach (var command in commands) command.Refresh();
    }

    /// <summary>
    /// Views bind to these instances. Replace keeps the same instance and only swaps its contents.
    /// </summary>
    public ObservableCollection<VehicleQuickResult> Vehicles { get; } = [];
    public ObservableCollection<VehicleQuickResult> OtherVehicles { get; } = [];
    public ObservableCollection<CustomerRow> TransferCustomers { get; } = [];
    public ObservableCollection<OwnershipPeriod> Ownerships { get; } = [];
    public ObservableCollection<HistoryOrder> HistoryOrders { get; } = [];
    public ObservableCollection<HistoryOrder> DeliveryOrders { get; } = [];
    public ObservableCollection<HistoryOrder> UnpaidOrders { get; } = [];
    public ObservableCollection<HistoryOrder> Orders { get; } = [];
    public ObservableCollection<ReminderView> Reminders { get; } = [];
    public ObservableCollection<ReminderView> VehicleReminders { get; } = [];
    public ObservableCollection<LineEditor> Lines { get; } = [];
    public ObservableCollection<AdditionEditor> Additions { get; } = [];
    public ObservableCollection<CatalogRow> Catalog { get; } = [];
    public ObservableCollection<CatalogRow> SuggestedParts { get; } = [];
    public ObservableCollection<CatalogRow> RecommendedParts { get; } = [];
    public ObservableCollection<PaymentEntry> Payments { get; } = [];
    public ObservableCollection<ImportSourceCount> ImportSources { get; } = [];
    public ObservableCollection<ImportProblem> ImportProblems { get; } = [];

    /// <summary>
    /// QuoteAsync compares PaymentMethod with the second entry here to decide whether the selected
    /// quote uses card pricing.
    /// </summary>
    public IReadOnlyList<string> PaymentMethods { get; } = ["現金", "刷卡", "轉帳"];
    /// <summary>
    /// SearchCatalogAsync treats the first entry as no kind filter and sends null for it.
    /// </summary>
    public IReadOnlyList<string> CatalogKinds { get; } = ["全部", "項目", "零件"];

    private string query = "", catalogQuery = "", partsQuery = "", partsStatus = "", number = "", diagnosis = "", repairDescription = "", expiresOn = "", promisedDeliveryOn = "";
    private string vehicleVin = "", vehicleMake = "", vehicleModel = "", vehicleYear = "", vehicleColor = "";
    private string transferQuery = "", transferCustomerId = "", transferDate = "";
    private CustomerRow? selectedTransferCustomer;
    /// <summary>
    /// These are the defaults for the signature caption and the additional-work notice. BuildDraft
    /// rejects either one when blank.
    /// </summary>
    private string discount = "0", signatureLabel = "客人授權簽名", additionalNotice = "施工中可能發現額外項目，未經同意不施工";
    private string paymentMethod = "現金", paymentAmount = "", catalogKind = "全部";
    private string shopName = "", shopContact = "";
    private int reminderDays = 30;
    /// <summary>
    /// These are defaults until InitializeAsync loads shop settings. HourlyRate is then set to the
    /// stored minor-unit rate divided by 100.
    /// </summary>
    private decimal taxPercent = 5m, hourlyRate = 1200m;
    private string documentHeader = "", shopAddress = "", shopTaxId = "";
    private string importFolder = "", importSummary = "尚未演練", importNextStep = "選擇來源資料夾後執行演練。";
    private string message = "", vehicleInfo = "請先搜尋並選取車輛", odometer = "里程待確認", ownerContact = "", dashboardText = "", catalogStatus = "";
    public string Query { get => query; set => Set(ref query, value); }
    public string CatalogQuery { get => catalogQuery; set => Set(ref catalogQuery, value); }
    public string PartsQuery { get => partsQuery; set => Set(ref partsQuery, value); }
    public string PartsStatus { get => partsStatus; set => Set(ref partsStatus, value); }
    public string CatalogKind { get => catalogKind; set => Set(ref catalogKind, value); }
    /// <summary>
    /// While true, every command built by Command is disabled.
    /// </summary>
    public bool HasInputErrors { get => hasInputErrors; set => Set(ref hasInputErrors, value); }
    private int selectedTab;
    private VehicleQuickResult? selectedOtherVehicle, selectedVehicle;
    private HistoryOrder? selectedHistoryOrder;
    private CatalogRow? selectedCatalogItem;
    private LineEditor? selectedLine;
    private AdditionEditor? selectedAddition;
    public int SelectedTab { get => selectedTab; set => Set(ref selectedTab, value); }
    public VehicleQuickResult? SelectedOtherVehicle { get => selectedOtherVehicle; set => Set(ref selectedOtherVehicle, value); }
    public VehicleQuickResult? SelectedVehicle { get => selectedVehicle; set => Set(ref selectedVehicle, value); }
    public HistoryOrder? SelectedHistoryOrder { get => selectedHistoryOrder; set => Set(ref selectedHistoryOrder, value); }
    public CatalogRow? SelectedCatalogItem { get => selectedCatalogItem; set => Set(ref selectedCatalogItem, value); }
    public LineEditor? SelectedLine { get => selectedLine; set => Set(ref selectedLine, value); }
    public AdditionEditor? SelectedAddition { get => selectedAddition; set => Set(ref selectedAddition, value); }
    public string Number { get => number; set => Set(ref number, value); }
    public string Diagnosis { get => diagnosis; set => Set(ref diagnosis, value); }
    public string RepairDescription { get => repairDescription; set => Set(ref repairDescription, value); }
    public string ExpiresOn { get => expiresOn; set => Set(ref expiresOn, value); }
    public string PromisedDeliveryOn { get => promisedDeliveryOn; set => Set(ref promisedDeliveryOn, value); }
    public string VehicleVin { get => vehicleVin; set => Set(ref vehicleVin, value); }
    public string VehicleMake { get => vehicleMake; set => Set(ref vehicleMake, value); }
    public string VehicleModel { get => vehicleModel; set => Set(ref vehicleModel, value); }
    public string VehicleYear { get => vehicleYear; set => Set(ref vehicleYear, value); }
    public string VehicleColor { get => vehicleColor; set => Set(ref vehicleColor, value); }
    public string TransferQuery { get => transferQuery; set => Set(ref transferQuery, value); }
    public CustomerRow? SelectedTransferCustomer
    {
        get => selectedTransferCustomer;
        // The customer's Id is copied into TransferCustomerId as text, or an empty string when
        // cleared. TransferVehicleAsync parses that text with long.Parse.
        set { if (Set(ref selectedTransferCustomer, value)) TransferCustomerId = value?.Id.ToString() ?? ""; }
    }
    public string TransferCustomerId { get => transferCustomerId; set => Set(ref transferCustomerId, value); }
    public string TransferDate { get => transferDate; set => Set(ref transferDate, value); }
    public string Discount { get => discount; set => Set(ref discount, value); }
    public string SignatureLabel { get => signatureLabel; set => Set(ref signatureLabel, value); }
    public string AdditionalNotice { get => additionalNotice; set => Set(ref additionalNotice, value); }
    public bool IssueInvoice { get => issueInvoice; set => Set(ref issueInvoice, value); }
    public string PaymentMethod { get => paymentMethod; set => Set(ref paymentMethod, value); }
    public string PaymentAmount { get => paymentAmount; set => Set(ref paymentAmount, value); }
    public string ShopName { get => shopName; set => Set(ref shopName, value); }
    public string ShopContact { get => shopContact; set => Set(ref shopContact, value); }
    public int ReminderDays { get => reminderDays; set => Set(ref reminderDays, value); }
    public decimal TaxPercent { get => taxPercent; set => Set(ref taxPercent, value); }
    private bool issueInvoice, cardSurchargeEnabled;
    private decimal cardPercent;
    public bool CardSurchargeEnabled
    {
        get => cardSurchargeEnabled;
        set
        {
            // The display texts and surcharge flags depend on this setting, so they are raised
            // only when the value actually changes.
            if (Set(ref cardSurchargeEnabled, value))
            {
                Notify(nameof(CashText));
                Notify(nameof(InvoiceText));
                Notify(nameof(CardText));
                Notify(nameof(TotalText));
                Notify(nameof(ShowCardSurcharge));
                Notify(nameof(ShowCardPreviewSurcharge));
            }
        }
    }
    public decimal CardPercent { get => cardPercent; set => Set(ref cardPercent, value); }
    public decimal HourlyRate { get => hourlyRate; set => Set(ref hourlyRate, value); }
    public string DocumentHeader { get => documentHeader; set => Set(ref documentHeader, value); }
    private PrintOrientation printOrientation;
    public PrintOrientation PrintOrientation { get => printOrientation; set => Set(ref printOrientation, value); }
    public string ShopAddress { get => shopAddress; set => Set(ref shopAddress, value); }
    public string ShopTaxId { get => shopTaxId; set => Set(ref shopTaxId, value); }
    public string ImportFolder { get => importFolder; set => Set(ref importFolder, value); }
    public string ImportSummary { get => importSummary; set => Set(ref importSummary, value); }
    public string ImportNextStep { get => importNextStep; set => Set(ref importNextStep, value); }
    public string Message { get => message; set => Set(ref message, value); }
    private bool busy, showTour;
    public bool Busy { get => busy; set => Set(ref busy, value); }
    public bool ShowTour { get => showTour; set => Set(ref showTour, value); }
    public string VehicleInfo { get => vehicleInfo; set => Set(ref vehicleInfo, value); }
    public string Odometer { get => odometer; set => Set(ref odometer, value); }
    public string OwnerContact { get => ownerContact; set => Set(ref ownerContact, value); }
    public string DashboardText { get => dashboardText; set => Set(ref dashboardText, value); }
    public string CatalogStatus { get => catalogStatus; set => Set(ref catalogStatus, value); }
    /// <summary>
    /// This is computed from plain fields and never notifies on its own. RefreshHomeAsync raises it
    /// after changing orderTotal.
    /// </summary>
    public string OrderPageStatus => $"全站工單 {orderTotal} 筆 · 第 {orderPage} 頁";
    /// <summary>
    /// Built from the draft fields. NewOrderCoreAsync, OpenOrderAsync and ClearAllDataAsync notify
    /// it after changing those fields.
    /// </summary>
    public string DraftVehicle => draftPlate + " ／ " + draftCustomerName;
    public string DraftVehicleInfo => draftVehicleInfo;
    /// <summary>
    /// The year falls back from ModelYear to RawYear and then to a placeholder. Every other missing
    /// field also shows a placeholder.
    /// </summary>
    private static string VehicleDetails(VehicleQuickResult v)
        => $"{v.Make ?? "廠牌待確認"} ／ {v.Model ?? "車型待確認"} ／ {v.ModelYear?.ToString() ?? v.RawYear ?? "年份待確認"}\n車色：{v.Color ?? "待確認"}\nVIN：{v.Vin ?? "待確認（17 碼）"}";
    private WorkOrderDetail? currentOrder;
    public WorkOrderDetail? CurrentOrder { get => currentOrder; set => Set(ref currentOrder, value); }
    private CheckoutQuote? cashQuote, invoiceQuote, cardQuote, selectedQuote;
    public CheckoutQuote? CashQuote
    {
        get => cashQuote;
        set
        {
            // The six quote-derived members are raised only when this quote actually changes.
            if (Set(ref cashQuote, value))
            {
                Notify(nameof(CashText));
                Notify(nameof(InvoiceText));
                Notify(nameof(CardText));
                Notify(nameof(TotalText));
                Notify(nameof(ShowCardSurcharge));
                Notify(nameof(ShowCardPreviewSurcharge));
            }
        }
    }
    public CheckoutQuote? InvoiceQuote
    {
        get => invoiceQuote;
        set
        {
            if (Set(ref invoiceQuote, value))
            {
                Notify(nameof(CashText));
                Notify(nameof(InvoiceText));
                Notify(nameof(CardText));
                Notify(nameof(TotalText));
                Notify(nameof(ShowCardSurcharge));
                Notify(nameof(ShowCardPreviewSurcharge));
            }
        }
    }
    public CheckoutQuote? CardQuote
    {
        get => cardQuote;
        set
        {
            if (Set(ref cardQuote, value))
            {
                Notify(nameof(CashText));
                Notify(nameof(InvoiceText));
                Notify(nameof(CardText));
                Notify(nameof(TotalText));
                Notify(nameof(ShowCardSurcharge));
                Notify(nameof(ShowCardPreviewSurcharge));
            }
        }
    }
    public CheckoutQuote? SelectedQuote
    {
        get => selectedQuote;
        set
        {
            if (Set(ref selectedQuote, value))
            {
                Notify(nameof(CashText));
                Notify(nameof(InvoiceText));
                Notify(nameof(CardText));
                Notify(nameof(TotalText));
                Notify(nameof(ShowCardSurcharge));
                Notify(nameof(ShowCardPreviewSurcharge));
            }
        }
    }
    public string StatusText => CurrentOrder is null ? "尚未儲存" : $"{UiText.Status(CurrentOrder.Status)} · 修訂 {CurrentOrder.Revision}";
    /// <summary>A new order, or a stored one with no payment that has not ended, may be edited.</summary>
    public bool Editable => draftVehicleId is not null && (CurrentOrder is null || CurrentOrder.Payments.Count == 0
        && CurrentOrder.Status is not (WorkOrderStatus.Settled or WorkOrderStatus.Cancelled or WorkOrderStatus.Void));
    /// <summary>
    /// ImportReview moves back to Estimate. Settled, Cancelled, Void and any other status map to
    /// null, which disables NextStatusCommand and makes AdvanceAsync throw.
    /// </summary>
    public WorkOrderStatus? NextStatus => CurrentOrder?.Status switch
    {
        WorkOrderStatus.Estimate => WorkOrderStatus.Accepted,
        WorkOrderStatus.Accepted => WorkOrderStatus.InProgress,
        WorkOrderStatus.InProgress => WorkOrderStatus.AwaitingCheckout,
        WorkOrderStatus.AwaitingCheckout => WorkOrderStatus.Settled,
        WorkOrderStatus.ImportReview => WorkOrderStatus.Estimate,
        _ => null
    };
    /// <summary>
    /// The label describes the step NextStatus would take. A null next status shows the
    /// finished-flow text.
    /// </summary>
    public string NextActionText => NextStatus switch
    {
        WorkOrderStatus.Accepted => "客人同意，轉工單",
        WorkOrderStatus.InProgress => "開始施工",
        WorkOrderStatus.AwaitingCheckout => "完工，待結帳",
        WorkOrderStatus.Settled => "已付清，完成交車",
        WorkOrderStatus.Estimate => "確認來源，轉估價",
        _ => "流程已完成"
    };
    /// <summary>
    /// A missing quote shows a prompt to quote first. Amounts are kept in minor units and formatted
    /// by UiText.Money.
    /// </summary>
    public string CashText => CashQuote is null ? "請先試算" : UiText.Money(CashQuote.TotalMinor);
    public string InvoiceText => InvoiceQuote is null ? "請先試算" : UiText.Money(InvoiceQuote.TotalMinor);
    public string CardText => CardQuote is null ? "請先試算" : UiText.Money(CardQuote.TotalMinor);
    public string TotalText => SelectedQuote is null ? "請先試算" : UiText.Money(SelectedQuote.TotalMinor);
    /// <summary>
    /// The surcharge row is shown only when the shop enables surcharges and the quote in question
    /// actually applied one.
    /// </summary>
    public bool ShowCardSurcharge => CardSurchargeEnabled && SelectedQuote?.CardSurchargeApplied == true;
    public bool ShowCardPreviewSurcharge => CardSurchargeEnabled && CardQuote?.CardSurchargeApplied == true;
    private string dueText = "尚未試算";
    public string DueText { get => dueText; set => Set(ref dueText, value); }
    private string paidText = "尚無收款";
    public string PaidText { get => paidText; set => Set(ref paidText, value); }
    private PrintDocumentModel? printModel;
    public PrintDocumentModel? PrintModel { get => printModel; set => Set(ref printModel, value); }
    /// <summary>
    /// Passed as the snapshot kind to CreatePrintSnapshotAsync. Changing it discards the current
    /// PrintModel.
    /// </summary>
    private string printKind = "Estimate";
    public string PrintKind { get => printKind; set => Set(ref printKind, value); }

    public AsyncCommand SearchCommand { get; }
    public AsyncCommand OpenVehicleCommand { get; }
    public AsyncCommand OpenOtherVehicleCommand { get; }
    public AsyncCommand HistoryNewOrderCommand { get; }
    public AsyncCommand NewOrderCommand { get; }
    public AsyncCommand OpenOrderCommand { get; }
    public AsyncCommand SaveCommand { get; }
    public AsyncCommand QuoteCommand { get; }
    public AsyncCommand SaveQuoteCommand { get; }
    public AsyncCommand NextStatusCommand { get; }
    public AsyncCommand CancelOrderCommand { get; }
    public AsyncCommand DeleteDraftCommand { get; }
    public AsyncCommand AddLineCommand { get; }
    public AsyncCommand RemoveLineCommand { get; }
    public AsyncCommand AddAdditionCommand { get; }
    public AsyncCommand AssignAdditionCommand { get; }
    public AsyncCommand ClearAdditionCommand { get; }
    public AsyncCommand SearchCatalogCommand { get; }
    public AsyncCommand SearchPartsCommand { get; }
    public AsyncCommand PreviousPartsCommand { get; }
    public AsyncCommand NextPartsCommand { get; }
    public AsyncCommand PreviousCatalogCommand { get; }
    public AsyncCommand NextCatalogCommand { get; }
    public AsyncCommand AddCatalogCommand { get; }
    public AsyncCommand AddCatalogWithPartsCommand { get; }
    public AsyncCommand PayCommand { get; }
    public AsyncCommand PrintCommand { get; }
    public AsyncCommand SaveSettingsCommand { get; }
    public AsyncCommand DrillImportCommand { get; }
    bool importReady, importConfirmed;
    public bool ImportConfirmed { get => importConfirmed; set => Set(ref importConfirmed, value); }
    public AsyncCommand CommitImportCommand { get; }
    public AsyncCommand RefreshCommand { get; }
    public AsyncCommand PreviousOrdersCommand { get; }
    public AsyncCommand NextOrdersCommand { get; }
    public AsyncCommand SaveVehicleCommand { get; }
    public AsyncCommand TransferVehicleCommand { get; }
    public AsyncCommand SearchTransferCustomersCommand { get; }
    public AsyncCommand DismissTourCommand { get; }

    public async Task InitializeAsync()
    {
        // Shop settings load before preferences because the preference migration below merges into
        // them.
        var settings = await storage.GetShopSettingsAsync();
        ShopName = settings.Name; ShopContact = settings.Contact; ReminderDays = settings.ReminderDays;
        TaxPercent = settings.TaxPercent; CardPercent = settings.CardFeePercent; CardSurchargeEnabled = settings.CardSurchargeEnabled;
        AppPreferences pref = preferences.Load();
        ShowTour = !pref.TourSeen;
        // A stored orientation outside the enum falls back to Portrait.
        PrintOrientation = Enum.IsDefined(pref.PrintOrientation) ? pref.PrintOrientation : PrintOrientation.Portrait;
        if (pref.HourlyRateMinor != 120_000 || pref.DocumentHeader.Length > 0 ||
            pref.ShopAddress.Length > 0 || pref.ShopTaxId.Length > 0)
        {
            // Values already in shop settings take priority. The preference rate is used only
            // while the stored rate still equals ShopSettings.Default's rate. Each text field is
            // taken from preferences only when the stored one is empty; for example, an empty
            // Address and a preference ShopAddress of "X" give Address "X".
            settings = settings with
            {
                HourlyRateMinor = settings.HourlyRateMinor == ShopSettings.Default.HourlyRateMinor
                    ? pref.HourlyRateMinor : settings.HourlyRateMinor,
                DocumentHeader = settings.DocumentHeader.Length == 0 ? pref.DocumentHeader : settings.DocumentHeader,
                Address = settings.Address.Length == 0 ? pref.ShopAddress : settings.Address,
                TaxId = settings.TaxId.Length == 0 ? pref.ShopTaxId : settings.TaxId
            };
            await storage.SaveShopSettingsAsync(settings);
        }
        HourlyRate = settings.HourlyRateMinor / 100m;
        DocumentHeader = settings.DocumentHeader;
        ShopAddress = settings.Address; ShopTaxId = settings.TaxId;
        if (pref.CatalogParts is not null)
        {
            // A catalog item's suggested parts are copied from preferences only when the service
            // has none for it, so existing stored suggestions are never overwritten.
            foreach ((var id, var parts) in pref.CatalogParts)
            {
                try
                {
                    if ((await service.GetSuggestedPartIdsAsync(id)).Count == 0)
                        await service.SaveSuggestedPartIdsAsync(id, parts);
                }
                catch (ArgumentException) { /* Bad private preference row is ignored. */ }
            }
        }
        // After migrating, the preference record is rewritten with default rate, empty header and
        // null catalog parts. Only TourSeen and the orientation are kept.
        if (pref.CatalogParts is not null ||
            pref.DocumentHeader.Length > 0 || pref.ShopAddress.Length > 0 || pref.ShopTaxId.Length > 0 ||
            pref.HourlyRateMinor != 120_000)
            preferences.Save(new AppPreferences(
                120_000, "", pref.TourSeen, null,
                PrintOrientation));
        // Lists are loaded last, after settings, so reminder filtering uses the loaded
        // ReminderDays.
        await RefreshHomeAsync();
        await SearchAsync();
        await SearchCatalogAsync(true);
    }

    public async Task SearchAsync()
    {
        // The quick vehicle lookup runs first. The customer fallback below runs only when it finds
        // nothing and the query is not blank.
        var rows = (await service.QuickFindVehiclesAsync(Query.Trim())).ToList();
        if (rows.Count == 0 && !string.IsNullOrWhiteSpace(Query))
        {
            var people = await storage.SearchCustomersAsync(Query.Trim());
            foreach (var person in people)
            {
                // For each matching customer, every vehicle they own is turned into a quick-result
                // row through its history. Vehicles already listed are skipped, and adding stops
                // once 20 rows exist.
                var owned = await storage.GetVehiclesAsync(person.Id);
                foreach (var vehicle in owned)
                {
                    if (rows.Count >= 20) break;
                    var history = await service.GetVehicleHistoryAsync(vehicle.Id);
                    if (history is not null && rows.All(v => v.VehicleId != vehicle.Id)) rows.Add(history.Vehicle);
                }
            }
        }
        Replace(Vehicles, rows);
        // A single hit is selected automatically so OpenVehicleCommand can run at once.
        SelectedVehicle = Vehicles.Count == 1 ? Vehicles[0] : null;
        Message = Vehicles.Count == 0 ? "找不到車輛；可到客戶維護新增後重新搜尋。" : $"找到 {Vehicles.Count} 台車（快查最多 20 筆）";
    }

    /// <summary>
    /// With neither a selection nor a displayed vehicle, this throws. GuardAsync shows the message.
    /// </summary>
    public Task OpenVehicleAsync() => OpenVehicleCoreAsync(SelectedVehicle ?? displayedVehicle ?? throw new ArgumentException("請先選取車輛"));
    private async Task OpenVehicleCoreAsync(VehicleQuickResult selected)
    {
        // A vehicle with no history row cannot be opened, and everything below depends on
        // history.Vehicle.
        var history = await service.GetVehicleHistoryAsync(selected.VehicleId) ?? throw new InvalidOperationException("找不到車輛履歷");
        var v = history.Vehicle;
        displayedVehicle = v; SelectedVehicle = v;
        // Transfer inputs from a previously opened vehicle are cleared so they cannot be applied
        // to this one.
        SelectedTransferCustomer = null; TransferCustomerId = ""; TransferCustomers.Clear();
        VehicleVin = v.Vin ?? ""; VehicleMake = v.Make ?? ""; VehicleModel = v.Model ?? "";
        VehicleYear = v.ModelYear?.ToString() ?? ""; VehicleColor = v.Color ?? "";
        // Defaults to today in the yyyy-MM-dd form that TransferVehicleAsync parses exactly.
        TransferDate = DateOnly.FromDateTime(UiText.Now.DateTime).ToString("yyyy-MM-dd");
        VehicleInfo = $"{v.Plate}　{v.CustomerName}\n{v.Make ?? "廠牌待確認"} ／ {v.Model ?? "車型待確認"} ／ {v.ModelYear?.ToString() ?? v.RawYear ?? "年份待確認"}\n車色：{v.Color ?? "待確認"}\nVIN：{v.Vin ?? "待確認（17 碼）"}";
        Replace(Ownerships, history.Ownerships);
        Replace(VehicleReminders, history.Reminders.Select(r => new ReminderView(r)));
        // The owner's phone comes from searching customers by name and then matching the exact id,
        // so another customer with the same name is not picked.
        var customer = (await storage.SearchCustomersAsync(v.CustomerName)).FirstOrDefault(c => c.Id == v.CustomerId);
        OwnerContact = customer?.Phone ?? "聯絡電話待確認";
        var cars = await storage.GetVehiclesAsync(v.CustomerId);
        // The odometer reading comes from the owner's vehicle list, not from the history row.
        var odo = cars.FirstOrDefault(x => x.Id == v.VehicleId)?.OdometerKm;
        Odometer = odo is null ? "里程待確認" : $"{odo:N0} km";

        var siblings = new List<VehicleQuickResult>();
        // The owner's other vehicles each need a history lookup to become rows. A vehicle without
        // history is left out.
        foreach (var sibling in cars.Where(x => x.Id != v.VehicleId))
        {
            var siblingHistory = await service.GetVehicleHistoryAsync(sibling.Id);
            if (siblingHistory is not null) siblings.Add(siblingHistory.Vehicle);
        }
        Replace(OtherVehicles, siblings);

        var rows = new List<HistoryOrder>();
        foreach (var summary in history.Orders)
        {
            // Each past order is loaded in full only to choose its label. An order with no stored
            // lines, or no detail at all, gets the label for records with no work details.
            var detail = await service.GetWorkOrderAsync(summary.Id);
            rows.Add(new HistoryOrder(summary,
                detail is not null && detail.Draft.Lines.Count > 0 ? detail.Draft.RepairDescription ?? "維修工單" : "來源無施工明細"));
        }
        // Newest orders are listed first. The view then switches to the vehicle tab.
        Replace(HistoryOrders, rows.OrderByDescending(x => x.Date));
        SelectedTab = 1;
    }

    public async Task SaveVehicleAsync()
    {
        var target = displayedVehicle ?? throw new ArgumentException("請先開啟車輛");
        await service.UpdateVehicleDetailsAsync(new VehicleDetailsEditor(
            target.VehicleId, VehicleVin, VehicleMake, VehicleModel,
            string.IsNullOrWhiteSpace(VehicleYear) ? null : int.Parse(VehicleYear), VehicleColor));
        // The vehicle is reopened so the panel, the lists and displayedVehicle reflect the stored
        // values.
        await OpenVehicleCoreAsync(target);
        Message = "車籍已儲存";
    }

    public async Task TransferVehicleAsync()
    {
        var target = displayedVehicle ?? throw new ArgumentException("請先開啟車輛");
        // An empty or non-numeric customer id makes long.Parse throw. The date must match
        // yyyy-MM-dd exactly.
        await service.TransferVehicleAsync(target.VehicleId, long.Parse(TransferCustomerId),
            DateOnly.ParseExact(TransferDate, "yyyy-MM-dd"));
        // History is read again because the owner changed. The panel is rebuilt from the new
        // ownership.
        var history = await service.GetVehicleHistoryAsync(target.VehicleId);
        await OpenVehicleCoreAsync(history!.Vehicle);
        Message = "過戶已記錄；舊工單仍保留原車主";
    }

    public async Task RefreshHomeAsync()
    {
        var dashboard = await storage.GetDashboardAsync();
        DashboardText = $"客戶 {dashboard.CustomerCount} 位 · 車輛 {dashboard.VehicleCount} 台 · {UiText.Now:yyyy/MM/dd HH:mm} 台北";
        var today = DateOnly.FromDateTime(UiText.Now.DateTime);
        // A reminder is listed when it has no due date, is due within ReminderDays of today, or is
        // due by mileage. With 30 days, a reminder due exactly 30 days out is shown, while one due
        // 31 days out is shown only if mileage makes it due.
        Replace(Reminders, (await storage.GetRemindersAsync())
            .Where(r => r.DueDate is not { } date || date <= today.AddDays(ReminderDays) || ReminderGrouping.MileageDue(r))
            .Select(r => new ReminderView(r)));
        // Loads the current page of 100 orders. The total drives the next-page predicate and the
        // page status text.
        var recent = await service.SearchWorkOrdersAsync(orderPage, 100);
        orderTotal = recent.TotalCount;
        Notify(nameof(OrderPageStatus));
        Replace(Orders, recent.Items.Select(x => new HistoryOrder(x.Order, x.Plate)));
        var deliveries = await service.GetTodayDeliveryOrdersAsync(today);
        Replace(DeliveryOrders, deliveries.Select(r => new HistoryOrder(r.Order, r.Plate, r.Order.TotalMinor != 0)));
        // The unpaid list is filtered from the loaded Orders page, so it covers only that page.
        // Cancelled and Void orders are left out even when they still show an amount due.
        Replace(UnpaidOrders, Orders.Where(r => r.Source.DueMinor > 0 && r.Source.Status is not WorkOrderStatus.Cancelled and not WorkOrderStatus.Void));
        // orderPage and orderTotal are plain fields, so the paging commands are refreshed here.
        foreach (var command in commands) command.Refresh();
    }

    public Task NewOrderAsync() => NewOrderCoreAsync(SelectedVehicle ?? displayedVehicle ?? throw new ArgumentException("請先查車並選取車輛"));
    private Task NewOrderCoreAsync(VehicleQuickResult v)
    {
        // This refuses to replace an open draft that has unsaved content. The user must save or
        // deal with it first.
        if (dirty && draftVehicleId is not null) throw new InvalidOperationException("目前工單有未儲存內容，請先儲存草稿再開新單");
        loading = true;
        try
        {
            CurrentOrder = null;
            draftVehicleId = v.VehicleId; draftCustomerId = v.CustomerId;
            draftPlate = v.Plate; draftCustomerName = v.CustomerName;
            draftVehicleInfo = VehicleDetails(v);
            // The estimate number is E- followed by the current time stamp and the first four hex
            // characters of a new Guid.
            Number = $"E-{UiText.Now:yyMMdd-HHmmss}-{Guid.NewGuid().ToString("N")[..4]}";
            Diagnosis = RepairDescription = PromisedDeliveryOn = "";
            Discount = "0";
            // New estimates expire 14 days from today by default.
            ExpiresOn = DateOnly.FromDateTime(UiText.Now.DateTime).AddDays(14).ToString("yyyy-MM-dd");
            Lines.Clear(); Additions.Clear(); Payments.Clear();
            CashQuote = InvoiceQuote = CardQuote = SelectedQuote = null;
            SelectedLine = null; SelectedAddition = null;
            PrintModel = null;
        }
        finally { loading = false; }
        // This is set after loading ends so the new order counts as unsaved. SaveAsync therefore
        // won't skip it, and OpenOrderAsync will refuse to discard it.
        dirty = true;
        Notify(nameof(DraftVehicle)); Notify(nameof(DraftVehicleInfo)); Notify(nameof(Editable));
        SelectedTab = 2; DueText = "尚未試算"; PaidText = "尚無收款";
        return Task.CompletedTask;
    }

    public async Task OpenOrderAsync()
    {
        // Any unsaved content blocks opening another order, including a fresh new order that has
        // never been saved.
        if (dirty) throw new InvalidOperationException("目前工單有未儲存內容，請先儲存");
        // The predicate ensures a history row is selected. A summary with no stored detail cannot
        // be opened.
        var detail = await service.GetWorkOrderAsync(SelectedHistoryOrder!.Id)
            ?? throw new InvalidOperationException("來源只有歷史摘要，無施工明細可開啟");
        loading = true;
        try
        {
            CurrentOrder = detail;
            var draft = detail.Draft;
            draftVehicleId = draft.VehicleId; draftCustomerId = draft.CustomerId;
            var history = await service.GetVehicleHistoryAsync(draft.VehicleId);
            draftPlate = history?.Vehicle.Plate ?? "車牌待確認";
            // The owner's name is found by searching all customers with an empty query and then
            // matching the draft's customer id.
            var customers = await storage.SearchCustomersAsync("");
            draftCustomerName = customers.FirstOrDefault(c => c.Id == draft.CustomerId)?.Name ?? "車主待確認";
            draftVehicleInfo = history is not null ? VehicleDetails(history.Vehicle) : "車輛資料待確認";
            Number = draft.Number; Diagnosis = draft.Diagnosis ?? ""; RepairDescription = draft.RepairDescription ?? "";
            ExpiresOn = draft.EstimateExpiresOn?.ToString("yyyy-MM-dd") ?? "";
            SignatureLabel = draft.SignatureLabel ?? "客人授權簽名";
            PromisedDeliveryOn = draft.PromisedDeliveryOn?.ToString("yyyy-MM-dd") ?? "";
            AdditionalNotice = draft.AdditionalWorkNotice;
            // The stored discount is in minor units. Dividing by 100 turns it back into the text
            // form that UiText.Amount parses when saving.
            Discount = (draft.OrderDiscountMinor / 100m).ToString();
            Replace(Lines, draft.Lines.Select(LineEditor.From));
            Replace(Additions, draft.Additions.Select(AdditionEditor.From));
            // Sets the counter past the highest loaded addition id. Ids {3, 7} give 8; no
            // additions, or only null ids, give 1.
            nextAdditionId = Math.Max(1, Additions.Select(a => a.Id ?? 0).DefaultIfEmpty(0).Max() + 1);
            Replace(Payments, detail.Payments);
            // The last stored quote becomes the selected one, while the three comparison quotes
            // stay empty until QuoteAsync runs.
            SelectedQuote = detail.LastQuote;
            PrintModel = null;
            CashQuote = InvoiceQuote = CardQuote = null;
            var receivable = await service.GetReceivableAsync(detail.Id);
            DueText = receivable is null ? "請先試算" : UiText.Money(receivable.DueMinor);
            PaidText = receivable is null ? "尚無收款" : UiText.Money(receivable.PaidMinor);
        }
        finally { loading = false; }
        // The order was just read from storage, so any marks set while loading are discarded.
        dirty = false;
        Notify(nameof(DraftVehicle)); Notify(nameof(DraftVehicleInfo)); Notify(nameof(Editable));
        SelectedTab = 2;
    }

    public WorkOrderDraft BuildDraft()
    {
        // Validation happens here so both SaveAsync and every caller that saves first, such as
        // QuoteAsync, AdvanceAsync and PreparePrintAsync, fail with a readable message.
        if (draftVehicleId is null || draftCustomerId is null) throw new ArgumentException("請先選取車輛開新工單");
        if (string.IsNullOrWhiteSpace(Number)) throw new ArgumentException("請輸入單號");
        if (string.IsNullOrWhiteSpace(SignatureLabel) || string.IsNullOrWhiteSpace(AdditionalNotice)) throw new ArgumentException("請保留簽名欄與加修注意事項");
        // An existing order keeps its original order date; a new one uses today. Non-blank date
        // fields must be exactly yyyy-MM-dd or ParseExact throws.
        return new WorkOrderDraft(CurrentOrder?.Id, Number.Trim(), draftCustomerId.Value, draftVehicleId.Value,
            CurrentOrder?.Draft.OrderDate ?? DateOnly.FromDateTime(UiText.Now.DateTime), Diagnosis, RepairDescription,
            string.IsNullOrWhiteSpace(ExpiresOn) ? null : DateOnly.ParseExact(ExpiresOn, "yyyy-MM-dd"),
            SignatureLabel, AdditionalNotice, Lines.Select(l => l.ToDraft()).ToArray(), Additions.Select(a => a.ToDraft()).ToArray(),
            UiText.Amount(Discount),
            string.IsNullOrWhiteSpace(PromisedDeliveryOn) ? null : DateOnly.ParseExact(PromisedDeliveryOn, "yyyy-MM-dd"));
    }

    public async Task SaveAsync()
    {
        // Checked again here because SaveAsync is public and is also called from QuoteAsync,
        // AdvanceAsync and PreparePrintAsync.
        if (!Editable) throw new InvalidOperationException("已有收款或已結束的工單不可改價");
        // An already stored order with no changes is not saved again. A new order always is,
        // because CurrentOrder is null.
        if (!dirty && CurrentOrder is not null) return;
        long id = await service.SaveWorkOrderAsync(BuildDraft());
        // The full order is read back so CurrentOrder carries the stored id, status, revision and
        // payments.
        CurrentOrder = await service.GetWorkOrderAsync(id) ?? throw new InvalidOperationException("儲存後找不到工單");
        dirty = false;
        await RefreshHomeAsync();
        Message = "草稿已儲存至本機資料庫";
    }

    private CheckoutOptions Options(bool invoice, bool card) =>
        new(invoice, card, CardSurchargeEnabled, TaxPercent / 100m, CardPercent / 100m);

    public async Task QuoteAsync()
    {
        // Quotes are always computed against stored content, so pending edits or a never-saved
        // order are saved first.
        if (dirty || CurrentOrder is null) await SaveAsync();
        long id = CurrentOrder!.Id;
        // Cleared first so a failure partway through leaves no selected quote from before.
        SelectedQuote = null;
        // Refresh every legal option so toggling cash / card / invoice needs no second save.
        CashQuote = await QuoteOrNull(false, false);
        InvoiceQuote = await QuoteOrNull(true, false);
        // The cash and invoice previews each fix the invoice choice, but the card preview follows
        // the current IssueInvoice setting.
        CardQuote = await QuoteOrNull(IssueInvoice, true);
        // This quote uses the actual payment terms and is the one PayCommand requires. Unlike the
        // previews, an error here is never swallowed.
        SelectedQuote = await service.QuoteCheckoutAsync(id, Options(IssueInvoice, PaymentMethod == "刷卡"));
        // The order is read again after quoting so CurrentOrder matches what is stored.
        CurrentOrder = await service.GetWorkOrderAsync(id);
        var receivable = await service.GetReceivableAsync(id);
        DueText = receivable is null ? "請先試算" : UiText.Money(receivable.DueMinor);
        PaidText = receivable is null ? "尚無收款" : UiText.Money(receivable.PaidMinor);
        await RefreshHomeAsync();
        SelectedTab = 3;

        async Task<CheckoutQuote?> QuoteOrNull(bool invoice, bool card)
        {
            try { return await service.QuoteCheckoutAsync(id, Options(invoice, card)); }
            catch (InvalidOperationException) when (Payments.Count > 0) { return null; }
        }
    }

    /// <summary>
    /// Repeats the PayCommand predicate because this method is public. A payment is only recorded
    /// against an AwaitingCheckout order whose current content has been saved and quoted.
    /// </summary>
    public async Task PayAsync()
    {
        if (CurrentOrder?.Status != WorkOrderStatus.AwaitingCheckout) throw new InvalidOperationException("請先將工單轉為待結帳");
        if (dirty || SelectedQuote is null) throw new InvalidOperationException("請先儲存並試算本次結帳");
        // UiText.Amount parses the typed amount. The returned receivable gives the new due and
        // paid totals without another lookup.
        var receivable = await service.RecordPaymentAsync(CurrentOrder.Id, PaymentMethod, UiText.Amount(PaymentAmount));
        DueText = UiText.Money(receivable.DueMinor); PaidText = UiText.Money(receivable.PaidMinor);
        // The order is reloaded so Payments and the status-driven commands reflect the new
        // payment.
        CurrentOrder = await service.GetWorkOrderAsync(CurrentOrder.Id);
        Replace(Payments, CurrentOrder!.Payments);
        PaymentAmount = "";
        PrintModel = null;
        // A due amount of zero means fully paid. Anything else is reported as a partial payment
        // with the rest still receivable.
        Message = receivable.DueMinor == 0 ? "款項已收齊，可完成交車" : "已記錄部分付款，剩餘保留應收";
        await RefreshHomeAsync();
    }

    public async Task AdvanceAsync()
    {
        // Pending edits are saved before the status moves. NextStatus is read after the save
        // because the save can replace CurrentOrder.
        if (dirty || CurrentOrder is null) await SaveAsync();
        var next = NextStatus ?? throw new InvalidOperationException("目前無下一個狀態");
        // The current status is passed along with the target, presumably so the service can check
        // the transition against the state the screen last saw.
        await service.TransitionWorkOrderAsync(CurrentOrder!.Id, CurrentOrder.Status, next);
        CurrentOrder = await service.GetWorkOrderAsync(CurrentOrder.Id);
        PrintModel = null;
        await RefreshHomeAsync();
    }

    public async Task CancelAsync()
    {
        // The predicate guarantees CurrentOrder is set and that Cancelled is reachable from its
        // status.
        await service.TransitionWorkOrderAsync(CurrentOrder!.Id, CurrentOrder.Status, WorkOrderStatus.Cancelled);
        CurrentOrder = await service.GetWorkOrderAsync(CurrentOrder.Id);
        // A cancelled order is no longer editable, so any leftover dirty flag is cleared to stop
        // it blocking OpenOrderAsync or NewOrderCoreAsync.
        dirty = false;
        PrintModel = null;
        await RefreshHomeAsync();
    }

    public async Task DeleteDraftAsync()
    {
        // The predicate limits this to unpaid Estimate orders. The ids are cleared right after so
        // Editable turns false.
        await service.DeleteDraftWorkOrderAsync(CurrentOrder!.Id);
        CurrentOrder = null;
        draftVehicleId = draftCustomerId = null;
        loading = true;
        // The collections are cleared under loading so clearing them does not mark the now-deleted
        // order dirty.
        try { Lines.Clear(); Additions.Clear(); }
        finally { loading = false; }
        dirty = false;
        SelectedQuote = null;
        PrintModel = null;
        Notify(nameof(Editable));
        SelectedTab = 0;
        await RefreshHomeAsync();
    }

    public async Task SearchCatalogAsync(bool reset)
    {
        // Example: search A takes version 1 and search B takes version 2; when A's result arrives
        // late, 1 no longer equals 2, so it is dropped.
        long version = ++catalogVersion;
        int requestedPage = reset ? 1 : catalogPage;
        var result = await service.SearchCatalogAsync(
            new CatalogSearchQuery(CatalogQuery.Trim(), CatalogKind == "全部" ? null : CatalogKind, requestedPage));
        if (version != catalogVersion) return;
        // The page the service returned is adopted, which may differ from the one requested.
        catalogPage = result.Page;
        catalogTotal = result.TotalCount;
        SelectedCatalogItem = null;
        Replace(Catalog, result.Items);
        CatalogStatus = $"共 {result.TotalCount} 筆 · 第 {result.Page} 頁";
        // The selection is cleared, so parts lists tied to the previous item are cleared too.
        RecommendedParts.Clear(); SuggestedParts.Clear(); PartsStatus = "";
        foreach (var command in commands) command.Refresh();
    }

    public async Task SuggestPartsAsync()
    {
        SuggestedParts.Clear(); RecommendedParts.Clear();
        var item = SelectedCatalogItem;
        // Suggested parts apply only to labor items. Any other selection shows a prompt and loads
        // nothing.
        if (item?.Kind != "項目") { PartsStatus = "請先在左側選取「項目」"; return; }
        await SearchPartsAsync(true);
        var recommended = await service.GetSuggestedPartsAsync(item.Id);
        // If the user picked another item while the request was running, the recommendations are
        // for the old item and are dropped.
        if (SelectedCatalogItem != item) return;
        Replace(RecommendedParts, recommended);
    }

    public async Task SearchPartsAsync(bool reset)
    {
        // Always filters to parts. Unlike the catalog search, there is no version check, so a
        // later response is simply shown as it arrives.
        var page = await service.SearchCatalogAsync(new CatalogSearchQuery(PartsQuery.Trim(), "零件", reset ? 1 : partsPage));
        partsPage = page.Page; partsTotal = page.TotalCount;
        Replace(SuggestedParts, page.Items);
        PartsStatus = $"共 {partsTotal} 筆 · 第 {partsPage} 頁";
        foreach (var command in commands) command.Refresh();
    }

    public async Task SaveSuggestedPartsAsync(IEnumerable<long> ids)
    {
        if (SelectedCatalogItem?.Kind != "項目") throw new ArgumentException("請先選取工資項目，再設定搭配零件");
        // Duplicate ids are removed before the empty-list check, so repeats of one id count once.
        long[] selected = ids.Distinct().ToArray();
        if (selected.Length == 0) throw new ArgumentException("請先在候選清單選取零件");
        await service.SaveSuggestedPartIdsAsync(SelectedCatalogItem.Id,
            RecommendedParts.Select(p => p.Id).Concat(selected).Distinct().ToArray());
        // Reloads from storage so RecommendedParts shows what was actually saved.
        await SuggestPartsAsync();
        Message = "建議搭配零件已儲存至資料庫；帶入時複製數量 1 與目錄價格";
    }

    public async Task RemoveSuggestedPartAsync(long id)
    {
        // Only an id already in the current recommendations can be removed.
        if (SelectedCatalogItem?.Kind != "項目" || RecommendedParts.All(p => p.Id != id))
            throw new ArgumentException("請先選取已設定的建議零件");
        // The full list without the removed id is written back.
        await service.SaveSuggestedPartIdsAsync(SelectedCatalogItem.Id,
            RecommendedParts.Where(p => p.Id != id).Select(p => p.Id).ToArray());
        await SuggestPartsAsync();
        Message = "已移除這顆建議零件";
    }

    public async Task BackupToAsync(string folder)
    {
        string path = await storage.CreateBackupToAsync(folder);
        Message = "備份完成：" + path;
    }

    public async Task ClearAllDataAsync(Func<bool> firstConfirmation, Func<string?> typedConfirmation)
    {
        // A backup is made before any confirmation, and clearing stops if the backup file does not
        // exist.
        string backup = await storage.CreateBackupAsync();
        if (!File.Exists(backup)) throw new IOException("自動備份未完成，資料未清空");
        // Both confirmations are required: the first callback must return true, and the typed
        // text, after trimming, must equal the expected word exactly. A null typed result counts
        // as cancel.
        if (!firstConfirmation() || typedConfirmation()?.Trim() != "清空")
        {
            Message = "已取消清空；自動備份保留在：" + backup;
            return;
        }
        await storage.ResetToEmptyAsync();
        // Preferences are reset to defaults with TourSeen true, so the tour does not reappear
        // after the reset.
        preferences.Save(new AppPreferences(120_000, "", true, null,
            PrintOrientation.Portrait));
        // Every field, list and selection is reset under loading so clearing Lines and Additions
        // does not mark anything dirty.
        loading = true;
        try
        {
            CurrentOrder = null; CashQuote = InvoiceQuote = CardQuote = SelectedQuote = null;
            PrintModel = null;
            draftVehicleId = draftCustomerId = null; draftCustomerName = draftPlate = draftVehicleInfo = "";
            displayedVehicle = null; nextAdditionId = 1; catalogPage = 1; catalogTotal = 0;
            partsPage = 1; partsTotal = 0; orderPage = 1; dirty = false;
            Vehicles.Clear(); Catalog.Clear(); Lines.Clear(); Additions.Clear(); Payments.Clear();
            RecommendedParts.Clear(); SuggestedParts.Clear(); HistoryOrders.Clear(); Ownerships.Clear();
            VehicleReminders.Clear(); OtherVehicles.Clear();
            TransferCustomers.Clear(); ImportSources.Clear(); ImportProblems.Clear();
            SelectedVehicle = SelectedOtherVehicle = null; SelectedHistoryOrder = null;
            SelectedCatalogItem = null; SelectedLine = null; SelectedAddition = null; SelectedTransferCustomer = null;
            VehicleInfo = "請先搜尋並選取車輛"; OwnerContact = ""; Odometer = "里程待確認";
            Number = Diagnosis = RepairDescription = ExpiresOn = PromisedDeliveryOn = "";
            VehicleVin = VehicleMake = VehicleModel = VehicleYear = VehicleColor = "";
            TransferCustomerId = TransferDate = TransferQuery = "";
            PartsStatus = PartsQuery = CatalogQuery = Query = "";
            CatalogKind = "全部"; CatalogStatus = "共 0 筆 · 第 1 頁";
            Discount = "0"; SignatureLabel = "客人授權簽名";
            AdditionalNotice = "施工中可能發現額外項目，未經同意不施工";
            IssueInvoice = false; PaymentMethod = "現金"; PaymentAmount = ""; PrintKind = "Estimate";
            PaidText = "尚無收款"; DueText = "尚未試算";
            importReady = false; ImportConfirmed = false; ImportFolder = "";
            ImportSummary = "尚未演練"; ImportNextStep = "選擇來源資料夾後執行演練。";
            SelectedTab = 0;
        }
        finally { loading = false; dirty = false; }
        Notify(nameof(DraftVehicle)); Notify(nameof(DraftVehicleInfo)); Notify(nameof(Editable));
        foreach (var command in commands) command.Refresh();
        // Reloads shop settings, home lists, vehicle search and the catalog from the now empty
        // storage.
        await InitializeAsync();
        Message = "資料已清空，可匯入自家資料。清空前備份保留在：" + backup;
    }

    public Task AddCatalogAsync()
    {
        // The catalog row is added to the open order, and the view switches to the editor tab.
        AddCatalogRow(SelectedCatalogItem ?? throw new ArgumentException("請先選取目錄項目"));
        SelectedTab = 2;
        return Task.CompletedTask;
    }

    public void AddCatalogRow(CatalogRow item)
    {
        // Adding requires an editable open order. AddCatalogWithPartsAsync relies on this throwing
        // before any line is added.
        if (!Editable) throw new InvalidOperationException("請先開啟可編輯工單");
        Lines.Add(new LineEditor
        {
            Category = item.Kind == "項目" ? WorkLineCategory.Labor : WorkLineCategory.Part,
            Code = item.Code,
            PartNumber = item.Kind == "零件" ? item.Code : "",
            Name = item.Name, Unit = item.Unit, Price = item.PriceMinor / 100m,
            HourlyRate = HourlyRate
        });
    }

    public async Task AddCatalogWithPartsAsync()
    {
        var selected = SelectedCatalogItem ?? throw new ArgumentException("請先選取目錄項目");
        // Recommended parts are fetched only for labor items and are added after the item itself.
        var recommended = selected.Kind == "項目"
            ? await service.GetSuggestedPartsAsync(selected.Id)
            : Array.Empty<CatalogRow>();
        AddCatalogRow(selected);
        foreach (var part in recommended) AddCatalogRow(part);
        SelectedTab = 2;
    }

    public async Task PreparePrintAsync()
    {
        // Printing always works from a saved, quoted order, so whatever is missing is done first.
        if (dirty || CurrentOrder is null) await SaveAsync();
        if (SelectedQuote is null) await QuoteAsync();
        var snapshot = await service.CreatePrintSnapshotAsync(CurrentOrder!.Id, PrintKind);
        // The snapshot must match the revision the screen holds. A mismatch means the order
        // changed in storage, and printing is refused.
        if (snapshot.Revision != CurrentOrder.Revision) throw new InvalidOperationException("工單版本已改變，請重新開啟工單後再列印");
        var history = await service.GetVehicleHistoryAsync(CurrentOrder.Draft.VehicleId);
        var vehicleRow = (await storage.GetVehiclesAsync(CurrentOrder.Draft.CustomerId)).FirstOrDefault(v => v.Id == CurrentOrder.Draft.VehicleId);
        var vehicle = history?.Vehicle;
        // The vehicle line and the odometer each fall back to placeholder text when history or the
        // vehicle row is missing.
        var vehicleContext = new PrintVehicleContext(vehicle is not null ? $"{vehicle.Make ?? "廠牌待確認"} ／ {vehicle.Model ?? "車型待確認"} ／ {vehicle.ModelYear?.ToString() ?? vehicle.RawYear ?? "年份待確認"}" : "廠牌／車型／年份待確認", vehicleRow?.OdometerKm is { } odo ? $"{odo:N0} km" : "里程待確認");
        // The document header falls back to the shop name when empty. Paid and due amounts are
        // taken from the texts shown on screen.
        PrintModel = PrintDocumentModel.Build(snapshot, DocumentHeader.Length > 0 ? DocumentHeader : ShopName,
            ShopContact, CurrentOrder.Draft, Payments.ToArray(), PaidText, DueText, vehicleContext, PrintOrientation, ShopAddress, ShopTaxId);
        SelectedTab = 4;
    }

    /// <summary>
    /// The rate, header and catalog parts are written as defaults. Only TourSeen and the
    /// orientation carry real values.
    /// </summary>
    private AppPreferences CapturePreferences() => new(
                120_000, "", !ShowTour, null,
                PrintOrientation);
    public async Task SaveSettingsAsync()
    {
        // The rate must not be negative. Reminder days must be 0–3650, and tax and card rates
        // 0–100 percent.
        if (HourlyRate < 0 || ReminderDays is < 0 or > 3650 || TaxPercent is < 0 or > 100 || CardPercent is < 0 or > 100)
            throw new ArgumentException("工時費率須非負，提醒天數 0–3650，稅率／刷卡率 0–100%");
        if (!Enum.IsDefined(PrintOrientation)) throw new ArgumentException("請選擇 A4 直式或 A4 橫式");
        // The decimal hourly rate is converted to minor units by Pricing.ToMinor before storing.
        await storage.SaveShopSettingsAsync(new ShopSettings(ShopName.Trim(), ShopContact.Trim(), ReminderDays,
            CardPercent, TaxPercent, CardSurchargeEnabled, Pricing.ToMinor(HourlyRate),
            DocumentHeader.Trim(), ShopAddress.Trim(), ShopTaxId.Trim()));
        preferences.Save(CapturePreferences());
        // Tax and card rates feed Options, so all quotes and print output are discarded. dirty is
        // left as it was because the order content did not change.
        CashQuote = InvoiceQuote = CardQuote = SelectedQuote = null;
        PrintModel = null;
        Message = "店家設定已儲存；工時費率只套用新行項，請重新試算結帳";
    }

    public async Task DrillImportAsync()
    {
        // Readiness and the earlier results are cleared first, so a drill that fails below leaves
        // nothing committable.
        importReady = false; ImportConfirmed = false; ImportProblems.Clear(); ImportSources.Clear();
        if (!Directory.Exists(ImportFolder)) throw new ArgumentException("找不到來源資料夾");
        // Only files directly in the folder are scanned. Extensions are matched case-insensitively
        // against .mdb and .dbf.
        string[] files = [.. Directory.EnumerateFiles(ImportFolder)
            .Where(static p => Path.GetExtension(p).ToLowerInvariant() is ".mdb" or ".dbf")];
        if (files.Length == 0) throw new ArgumentException("資料夾沒有 MDB 或 DBF 檔案");
        var result = await service.DrillImportAsync(files);
        Replace(ImportSources, result.Sources);
        Replace(ImportProblems, result.Summary.Problems);
        var summary = result.Summary;
        ImportSummary = $"演練：成功 {summary.Success} ／ 跳過 {summary.Skipped} ／ 待確認 {summary.Pending} ／ 失敗 {summary.Failed}";
        // A commit is allowed only when at least one row succeeded and none failed. For example,
        // 10 successes with 1 failure is not ready.
        importReady = summary.Success > 0 && summary.Failed == 0;
        ImportNextStep = importReady ? "核對結果後提交；服務會先備份再以交易匯入。" : "沒有可新增資料；請核對待確認清單，重跑不會重複新增。";
    }

    public async Task CommitImportAsync()
    {
        if (!importReady || !ImportConfirmed) throw new InvalidOperationException("請先成功演練、核對清單並勾選確認再提交");
        // Readiness is cleared before the call, so any further commit, successful or not, needs a
        // new drill and confirmation.
        importReady = false; ImportConfirmed = false;
        ImportCommitResult result;
        try { result = await service.CommitDrilledImportAsync(); }
        catch { ImportNextStep = "提交未完成；請重新演練後核對再提交。"; throw; }
        ImportResult summary = result.Summary;
        Replace(ImportSources, result.Sources);
        ImportSummary = $"匯入完成：成功 {summary.Success} ／ 跳過 {summary.Skipped} ／ 待確認 {summary.Pending} ／ 失敗 {summary.Failed}；備份：{summary.BackupPath ?? "無"}";
        ImportNextStep = summary.Pending > 0 || summary.Failed > 0 ? "請核對下方來源與問題清單；保險、驗車語意待人工確認。" : "請回首頁查車並核對履歷。";
        importReady = false;
        // Imported data can change orders, reminders and catalog rows, so both the home lists and
        // catalog page 1 are reloaded.
        await RefreshHomeAsync(); await SearchCatalogAsync(true);
    }

    // Keeps the same collection instance while replacing its contents.
    private static void Replace<T>(ObservableCollection<T> target, IEnumerable<T> values)
    {
        // Clear and the following Adds raise one reset and one add per item. For Lines and
        // Additions, each of those calls MarkDirty unless loading is set.
        target.Clear();
        foreach (T value in values) target.Add(value);
    }
}
