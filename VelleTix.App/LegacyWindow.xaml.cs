/*
 * Code-behind for a WPF window that manages a workshop's customers and their vehicles, service
 * reminders, a catalog of services and parts, shop settings, and a staged import of legacy data
 * files. Every async handler runs through Guard, which shows any exception as a warning box, so
 * input checks work by throwing ArgumentException. On load, storage is initialized and settings
 * are loaded before RefreshAll, because RefreshReminders reads DaysBox, which LoadSettings fills.
 * The nullable _editing fields hold edit state: null makes the next save an insert, and a value
 * makes it an update of that row. Import runs as preview, then backup, then commit, and the
 * buttons are enabled in that order.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Win32;
using System.Windows.Media;
using VelleTix.Core;
using VelleTix.Import;

namespace VelleTix.App;

public partial class LegacyWindow
{
    /// <summary>
    /// Opened in the system's default browser by OpenMvdis_Click.
    /// </summary>
    private const string MvdisUrl = "https://mvdvan.mvdis.gov.tw/mvdvan/mvdvan";
    private readonly IStorageService _storage;
    private readonly WorkspaceViewModel _viewModel;
    private readonly ObservableCollection<ReminderDisplay> _reminders = new();
    /// <summary>
    /// Written by RefreshReminders through TryParse, so after an unparsable DaysBox it holds 0
    /// before the exception is thrown.
    /// </summary>
    private int _days = 30;
    /// <summary>
    /// Null while a new vehicle is being entered; SaveVehicle_Click passes it to the editor, so a
    /// stale id here would overwrite that vehicle.
    /// </summary>
    private long? _editingVehicleId;
    private long? _editingCatalogId;
    /// <summary>
    /// Kind of the catalog row loaded into the editor, kept so SaveCatalog_Click can refuse a save
    /// that changes the kind of an existing row.
    /// </summary>
    private string? _editingCatalogKind;

    public LegacyWindow(IStorageService storage)
    {
        _storage = storage;
        InitializeComponent();
        _viewModel = new WorkspaceViewModel(_storage);
        RemindersGrid.ItemsSource = _reminders;
        // The three steps run in sequence inside one Guard, so a failure in any of them skips the
        // rest and shows a single message.
        Loaded += async (_, _) => await Guard(async () =>
        {
            await _storage.InitializeAsync();
            await LoadSettings();
            await RefreshAll();
        });
    }

    /// <summary>
    /// The single error boundary for async handlers: without it an exception from an async void
    /// handler would go unhandled instead of showing a message.
    /// </summary>
    private async Task Guard(Func<Task> action)
    {
        try { await action(); }
        catch (Exception ex) { MessageBox.Show(this, ex.Message, "操作未完成", MessageBoxButton.OK, MessageBoxImage.Warning); }
    }

    /// <summary>
    /// Reloads the status counts, reminders, customer search and catalog, in that order; an
    /// exception from RefreshReminders stops the search and catalog reload.
    /// </summary>
    private async Task RefreshAll()
    {
        var counts = await _storage.GetDashboardAsync();
        StatusText.Text = $"客戶 {counts.CustomerCount} 位 · 車輛 {counts.VehicleCount} 台 · 未結工單 {counts.OpenOrderCount} 張";
        await RefreshReminders();
        await Search();
        await RefreshCatalog();
    }

    private async Task RefreshReminders()
    {
        // Accepts whole days from 0 to 3650; text such as "abc" or "4000" throws here, before the
        // reminder list is cleared.
        if (!int.TryParse(DaysBox.Text, out _days) || _days is < 0 or > 3650)
            throw new ArgumentException("提醒天數請輸入 0 至 3650");
        // Windows and other systems use different time zone ids for Taipei. Taking today's date in
        // that zone keeps the overdue and today grouping independent of the machine's own zone
        // setting.
        var tz = TimeZoneInfo.FindSystemTimeZoneById(OperatingSystem.IsWindows() ? "Taipei Standard Time" : "Asia/Taipei");
        var today = DateOnly.FromDateTime(TimeZoneInfo.ConvertTime(DateTimeOffset.UtcNow, tz).DateTime);
        var groups = await _viewModel.GetReminderGroupsAsync(today, _days);
        _reminders.Clear();
        // This fixed array sets the display order of the groups; a group key returned by the view
        // model that is not listed here is not shown.
        foreach (var group in new[] { "逾期", "今日", "期間內", "里程到期", "缺日期" })
            if (groups.TryGetValue(group, out var rows))
                foreach (var row in rows)
                {
                    // Computed once per row and used only in the mileage text. With DueKm 50000
                    // the text reads "50,000 公里 · " followed by due, not due, or current odometer
                    // unknown; a null, zero or negative DueKm shows that no mileage is set.
                    var mileageDue = ReminderGrouping.MileageDue(row);
                    _reminders.Add(new ReminderDisplay(
                        row,
                        group,
                        row.DueDate is null ? "未設定日期" : $"{row.DueDate:yyyy/MM/dd} · {group}",
                        row.DueKm is null or <= 0
                            ? "未設定里程"
                            : $"{row.DueKm:N0} 公里 · {(mileageDue ? "已到期" : row.OdometerKm is null ? "目前里程未知" : "未到期")}"));
                }
    }

    private async Task Search()
    {
        CustomersGrid.ItemsSource = await _viewModel.SearchAsync(SearchBox.Text);
    }

    private async Task RefreshCatalog()
    {
        CatalogGrid.ItemsSource = await _storage.GetCatalogAsync();
    }

    private async void RefreshReminders_Click(object sender, RoutedEventArgs e) => await Guard(RefreshReminders);
    private async void Search_Click(object sender, RoutedEventArgs e) => await Guard(Search);
    private async void SearchBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter) await Guard(Search);
    }

    private void PrintPlaceholder_Click(object sender, RoutedEventArgs e)
    {
        // Collects the rows the user ticked through the Selected property, but only their count is
        // shown.
        var selections = _reminders.Where(r => r.Selected).Select(r => new ReminderPrintCandidate(
            r.Row.CustomerId, r.Row.VehicleId, r.Row.Kind, r.Row.Address, r.Row.DueDate, r.Row.DueKm)).ToArray();
        MessageBox.Show(this, $"已選取 {selections.Length} 筆。標籤與通知函列印將由 B06 提供。", "列印尚未開放");
    }

    private async void CustomersGrid_SelectionChanged(object sender, SelectionChangedEventArgs e) => await Guard(async () =>
    {
        // Resets the vehicle editor whenever the customer changes, so the next vehicle save cannot
        // update a vehicle of the previous customer.
        _editingVehicleId = null;
        ClearVehicle();
        // With no customer selected, the vehicle grid is emptied.
        VehiclesGrid.ItemsSource = CustomersGrid.SelectedItem is CustomerRow c
            ? await _storage.GetVehiclesAsync(c.Id) : null;
    });

    private void NewCustomer_Click(object sender, RoutedEventArgs e) => ShowCustomerEditor(null);

    private void EditCustomer_Click(object sender, RoutedEventArgs e)
    {
        if (CustomersGrid.SelectedItem is CustomerRow c) ShowCustomerEditor(c);
        else MessageBox.Show(this, "請先選取客戶");
    }

    private void ShowCustomerEditor(CustomerRow? existing)
    {
        var dialog = new Window
        {
            Title = existing is null ? "新增客戶" : "編輯客戶",
            Owner = this,
            Width = 530,
            Height = 380,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            FontSize = 19,
            Background = Brushes.White
        };
        var panel = new StackPanel { Margin = new Thickness(20) };
        var name = Field(panel, "姓名", existing?.Name);
        var phone = Field(panel, "電話", existing?.Phone);
        var address = Field(panel, "郵寄地址", existing?.Address);
        var save = new Button
        {
            Content = "儲存客戶",
            MinHeight = 42,
            Margin = new Thickness(0, 14, 0, 0)
        };
        // Saving closes the dialog by setting DialogResult, reruns the current search, and
        // reselects the saved customer by the id returned from storage. That selection fires
        // CustomersGrid_SelectionChanged, which loads the customer's vehicles. If the search text
        // filters the customer out, nothing is selected.
        save.Click += async (_, _) => await Guard(async () =>
        {
            var id = await _storage.SaveCustomerAsync(new CustomerEditor(existing?.Id, name.Text, phone.Text, address.Text));
            dialog.DialogResult = true;
            await Search();
            CustomersGrid.SelectedItem = CustomersGrid.ItemsSource.Cast<CustomerRow>().FirstOrDefault(c => c.Id == id);
        });
        panel.Children.Add(save);
        dialog.Content = panel;
        // Focus is set before ShowDialog, so the name box already has it when the modal dialog
        // opens.
        name.Focus();
        dialog.ShowDialog();
    }

    /// <summary>
    /// Adds a label and a text box to the panel and returns the box, which the caller reads when
    /// saving.
    /// </summary>
    private static TextBox Field(Panel panel, string label, string? value)
    {
        panel.Children.Add(new TextBlock { Text = label });
        var box = new TextBox { Text = value ?? "", MinHeight = 38, Margin = new Thickness(0, 4, 0, 10) };
        panel.Children.Add(box);
        return box;
    }

    private void VehiclesGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Clearing the selection returns here and leaves the editor fields and _editingVehicleId
        // unchanged.
        if (VehiclesGrid.SelectedItem is not VehicleRow v) return;
        _editingVehicleId = v.Id;
        PlateBox.Text = v.Plate;
        ModelBox.Text = v.Model ?? "";
        // Written with the invariant culture, so the number has no group separators and can be
        // read back by ParseKm.
        OdometerBox.Text = v.OdometerKm?.ToString(CultureInfo.InvariantCulture) ?? "";
        MaintenanceKmBox.Text = v.MaintenanceKm?.ToString(CultureInfo.InvariantCulture) ?? "";
        MaintenanceDatePicker.SelectedDate = v.MaintenanceDate?.ToDateTime(TimeOnly.MinValue);
        InspectionDatePicker.SelectedDate = v.InspectionDate?.ToDateTime(TimeOnly.MinValue);
    }

    private void NewVehicle_Click(object sender, RoutedEventArgs e)
    {
        _editingVehicleId = null;
        // Setting the selection to null fires VehiclesGrid_SelectionChanged, which returns at
        // once.
        VehiclesGrid.SelectedItem = null;
        ClearVehicle();
        PlateBox.Focus();
    }

    private void ClearVehicle()
    {
        PlateBox.Text = ModelBox.Text = OdometerBox.Text = MaintenanceKmBox.Text = "";
        MaintenanceDatePicker.SelectedDate = InspectionDatePicker.SelectedDate = null;
    }

    private async void SaveVehicle_Click(object sender, RoutedEventArgs e) => await Guard(async () =>
    {
        // A vehicle is always saved under the customer currently selected in the customer grid.
        if (CustomersGrid.SelectedItem is not CustomerRow customer) throw new ArgumentException("請先選取車主");
        await _storage.SaveVehicleAsync(new VehicleEditor(_editingVehicleId, customer.Id, PlateBox.Text, ModelBox.Text,
            ParseKm(OdometerBox.Text), ToDate(MaintenanceDatePicker.SelectedDate),
            ParseKm(MaintenanceKmBox.Text), ToDate(InspectionDatePicker.SelectedDate)));
        // Reloads the vehicle grid and the reminders, since the dates and mileage just saved
        // change what is due.
        VehiclesGrid.ItemsSource = await _storage.GetVehiclesAsync(customer.Id);
        await RefreshReminders();
        StatusText.Text = "車輛已儲存";
    });

    private static long? ParseKm(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        // NumberStyles.None allows digits only, so "1,200", "-5", " 80" and values too large for
        // long all fail and throw.
        if (!long.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out var value) || value < 0)
            throw new ArgumentException("公里數須為非負整數");
        return value;
    }

    private static DateOnly? ToDate(DateTime? date) => date is null ? null : DateOnly.FromDateTime(date.Value);

    private void CatalogGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (CatalogGrid.SelectedItem is not CatalogRow c) return;
        _editingCatalogId = c.Id; _editingCatalogKind = c.Kind;
        // Index 0 stands for the service kind "項目"; any other kind selects index 1, the parts
        // kind.
        CatalogKindBox.SelectedIndex = c.Kind == "項目" ? 0 : 1;
        CatalogCodeBox.Text = c.Code;
        CatalogNameBox.Text = c.Name;
        CatalogUnitBox.Text = c.Unit;
        // Prices are stored in hundredths: 12345 is shown as 123.45, and 1200 as 12 because the
        // format drops trailing zeros.
        CatalogPriceBox.Text = (c.PriceMinor / 100m).ToString("0.##", CultureInfo.CurrentCulture);
    }

    private void NewCatalog_Click(object sender, RoutedEventArgs e)
    {
        // _editingCatalogKind is left as it was; it is only checked while _editingCatalogId is
        // set.
        _editingCatalogId = null;
        CatalogGrid.SelectedItem = null;
        CatalogCodeBox.Text = CatalogNameBox.Text = CatalogUnitBox.Text = CatalogPriceBox.Text = "";
        CatalogCodeBox.Focus();
    }

    private async void SaveCatalog_Click(object sender, RoutedEventArgs e) => await Guard(async () =>
    {
        var kind = CatalogKindBox.SelectedIndex == 0 ? "項目" : "零件";
        // Services and parts are numbered apart, so an id only updates a row of its own kind.
        if (_editingCatalogId is not null && kind != _editingCatalogKind)
            throw new ArgumentException("既有項目不可變更類別，請按新增");
        // Parses the price in the current culture and converts it to hundredths: "12.345" becomes
        // 1234.5 and rounds away from zero to 1235. Text that cannot be parsed throws, and Guard
        // shows the message.
        var price = (long)Math.Round(decimal.Parse(CatalogPriceBox.Text, CultureInfo.CurrentCulture) * 100m,
            MidpointRounding.AwayFromZero);
        var id = await _storage.SaveCatalogAsync(new CatalogEditor(_editingCatalogId, kind, CatalogCodeBox.Text,
            CatalogNameBox.Text, CatalogUnitBox.Text, price));
        await RefreshCatalog();
        // Reselects by both id and kind, because a service and a part can share an id.
        CatalogGrid.SelectedItem = CatalogGrid.ItemsSource.Cast<CatalogRow>().FirstOrDefault(c => c.Id == id && c.Kind == kind);
        StatusText.Text = "專區名稱已儲存";
    });

    private async Task LoadSettings()
    {
        var s = await _viewModel.LoadSettingsAsync();
        ShopNameBox.Text = s.Name;
        ShopContactBox.Text = s.Contact;
        // The same value fills both the reminder days box and the settings box, so reminders start
        // with the shop's default window.
        DaysBox.Text = ShopDaysBox.Text = s.ReminderDays.ToString(CultureInfo.InvariantCulture);
        CardFeeBox.Text = s.CardFeePercent.ToString(CultureInfo.CurrentCulture);
        TaxBox.Text = s.TaxPercent.ToString(CultureInfo.CurrentCulture);
    }

    /// <summary>
    /// Row wrapper for the reminders grid. Selected is settable so the grid can bind a check box to
    /// it, and Kind maps the stored kind names to display text.
    /// </summary>
    private sealed class ReminderDisplay(ReminderRow row, string group, string dateStatus, string mileageStatus)
    {
        public ReminderRow Row { get; } = row;
        public bool Selected { get; set; }
        public long VehicleId => Row.VehicleId;
        public long CustomerId => Row.CustomerId;
        public string Customer => Row.CustomerName;
        public string Plate => Row.Plate;
        public string Address => Row.Address ?? "地址未設定";
        public string Kind => Row.Kind switch { "Maintenance" => "保養", "Inspection" => "驗車", _ => "未設定" };
        public string Group => group;
        public string DateStatus => dateStatus;
        public string MileageStatus => mileageStatus;
    }

    private async void SaveSettings_Click(object sender, RoutedEventArgs e) => await Guard(async () =>
    {
        // The rates are parsed with the current culture, the same culture LoadSettings uses to
        // show them.
        if (!int.TryParse(ShopDaysBox.Text, out var days) ||
            !decimal.TryParse(CardFeeBox.Text, out var card) ||
            !decimal.TryParse(TaxBox.Text, out var tax))
            throw new ArgumentException("提醒天數或費率格式不正確");
        // The with expression starts from the stored settings, so any fields not edited on this
        // form keep their saved values.
        var settings = await _storage.GetShopSettingsAsync() with
        {
            Name = ShopNameBox.Text.Trim(),
            Contact = ShopContactBox.Text.Trim(),
            ReminderDays = days,
            CardFeePercent = card,
            TaxPercent = tax
        };
        await _viewModel.SaveSettingsAsync(settings);
        // Copies the saved days into DaysBox, because RefreshReminders reads its window from that
        // box and not from the settings.
        DaysBox.Text = days.ToString(CultureInfo.InvariantCulture);
        await RefreshReminders();
        StatusText.Text = "設定已儲存";
    });

    private void OpenMvdis_Click(object sender, RoutedEventArgs e)
    {
        // UseShellExecute must be true for a URL to open in the default browser in .NET.
        try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(MvdisUrl) { UseShellExecute = true }); }
        catch (Exception ex) { MessageBox.Show(this, ex.Message, "無法開啟瀏覽器", MessageBoxButton.OK, MessageBoxImage.Warning); }
    }

    private void ChooseFolder_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFolderDialog { Title = "選擇舊資料來源資料夾" };
        if (dialog.ShowDialog(this) == true)
        {
            SourceFolderBox.Text = dialog.FolderName;
            // A new folder discards any earlier preview or backup, so the user must preview again
            // before backing up and committing.
            CommitImportButton.IsEnabled = BackupImportButton.IsEnabled = false;
            ImportSummaryText.Text = "尚未演練";
        }
    }

    private async void PreviewImport_Click(object sender, RoutedEventArgs e) => await Guard(async () =>
    {
        if (!Directory.Exists(SourceFolderBox.Text)) throw new ArgumentException("請先選擇來源資料夾");
        var sources = ImportEngine.DiscoverSourceFiles(SourceFolderBox.Text);
        if (sources.Length == 0) throw new ArgumentException("找不到支援的 Base.mdb 或 CUSTNAME／CUSTPHON.DBF");
        // MDB sources need the external MDBTools executables; a folder with only DBF files skips
        // this check.
        if (sources.Any(p => p.EndsWith(".mdb", StringComparison.OrdinalIgnoreCase)) && !MdbToolsAvailable())
            throw new InvalidOperationException("匯入 MDB 需安裝讀取工具 MDBTools。可先選只有 DBF 的資料夾匯入。");
        ImportSummaryText.Text = "正在掃描與演練…";
        var preview = await _storage.PreviewImportAsync(sources);
        ImportSummaryText.Text = $"成功 {preview.Success}／跳過 {preview.Skipped}／待處理 {preview.Pending}／失敗 {preview.Failed}";
        ImportProblemsGrid.ItemsSource = preview.Problems;
        // Backup, the next step, is allowed only when the source has not been imported yet, the
        // preview had no failures, and at least one record would succeed.
        BackupImportButton.IsEnabled = !preview.AlreadyImported && preview.Failed == 0 && preview.Success > 0;
        CommitImportButton.IsEnabled = false;
        ImportResultText.Text = preview.AlreadyImported ? "此來源已匯入，無需重複匯入。" : "請核對問題清單，再確認匯入。";
    });

    private static bool MdbToolsAvailable()
    {
        // On systems other than Windows the check is skipped and the tools are assumed present.
        if (!OperatingSystem.IsWindows()) return true;
        string[] tools = ["mdb-tables.exe", "mdb-schema.exe", "mdb-export.exe"];
        // Looks first in VELLETIX_MDBTOOLS_DIR, then the bundled tools folder, then each PATH
        // entry. A directory counts only if all three executables are in it.
        return (new[] { Environment.GetEnvironmentVariable("VELLETIX_MDBTOOLS_DIR"),
                        Path.Combine(AppContext.BaseDirectory, "tools", "mdbtools") }
                    .Concat((Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator)))
            .Any(dir => !string.IsNullOrWhiteSpace(dir) &&
                        tools.All(name => File.Exists(Path.Combine(dir, name))));
    }

    private async void BackupImport_Click(object sender, RoutedEventArgs e) => await Guard(async () =>
    {
        // The backup is taken before commit is enabled, so a commit always follows a fresh backup
        // in this window.
        var backup = await _storage.CreateBackupAsync();
        ImportResultText.Text = $"已備份目前資料：{backup}。請確認演練問題，再按確認匯入。";
        BackupImportButton.IsEnabled = false;
        CommitImportButton.IsEnabled = true;
    });

    private async void CommitImport_Click(object sender, RoutedEventArgs e) => await Guard(async () =>
    {
        // Answering No leaves the commit button enabled so the user can try again.
        if (MessageBox.Show(this, "已核對來源與演練結果？已備份現有資料庫。", "確認匯入",
            MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        // Disabled before the commit runs, which blocks a second click; if the commit throws, it
        // stays disabled until a new backup.
        CommitImportButton.IsEnabled = false;
        var result = await _storage.CommitImportAsync();
        // A null BackupPath is shown as a first-time database with no earlier data, and a null
        // RunId as a source that was already imported.
        ImportResultText.Text = $"匯入完成：成功 {result.Success}／跳過 {result.Skipped}／待處理 {result.Pending}／失敗 {result.Failed}。備份：{result.BackupPath ?? "首次建庫，無既有資料"}。批次：{result.RunId?.ToString() ?? "已匯入來源"}";
        await RefreshAll();
    });

    private async void VerifyImport_Click(object sender, RoutedEventArgs e) => await Guard(async () =>
    {
        await RefreshAll();
        // After refreshing, switches to the first tab so the imported data can be checked.
        MainTabs.SelectedIndex = 0;
    });
}
