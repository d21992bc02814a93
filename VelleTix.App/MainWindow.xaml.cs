/*
 * Connects a workspace view model to the window's WPF controls. Key presses, clicks and
 * double-clicks become view-model commands, and catalog and parts searches are debounced. The
 * window also tracks binding validation errors and renders and prints the current print model. The
 * shared state is the viewModel, the inputErrors set and two timers. Print needs PrintModel to be
 * set and PrintViewer.Document to have been rendered from it by ViewModel_PropertyChanged.
 */
using System;
using System.Linq;
using System.Printing;
using VelleTix.App.Presentation;
using VelleTix.App.Printing;
using VelleTix.Core;
using Microsoft.Win32;
using System.Windows;
using System.Windows.Controls;
using System.ComponentModel;
using System.Collections.Generic;
using System.Windows.Threading;
using System.Windows.Input;

namespace VelleTix.App;
public partial class MainWindow : Window
{
    private readonly WorkspaceV02ViewModel viewModel;
    private readonly IStorageService storage;
    /// <summary>
    /// Holds the validation errors that are currently active. HasInputErrors is true while the set
    /// is non-empty, and the set ignores an error that is added twice.
    /// </summary>
    private readonly HashSet<ValidationError> inputErrors = new();
    /// <summary>
    /// Every change restarts this timer, so a search runs only once 300 ms pass with no further
    /// change. For example, typing three characters 100 ms apart gives a single search about 300 ms
    /// after the last one.
    /// </summary>
    private readonly DispatcherTimer catalogDebounce = new() { Interval = TimeSpan.FromMilliseconds(300) };
    private readonly DispatcherTimer partsDebounce = new() { Interval = TimeSpan.FromMilliseconds(300) };
    public MainWindow(WorkspaceV02ViewModel viewModel, IStorageService storage)
    {
        InitializeComponent();
        this.storage = storage;
        this.viewModel = viewModel;
        // The Changed handlers return early while DataContext is null, so events raised before
        // this assignment start no search.
        DataContext = viewModel;
        // Sends the viewer's Print command through Print(false), which sets A4 and the layout's
        // orientation, and marks the command handled.
        PrintViewer.CommandBindings.Add(new CommandBinding(ApplicationCommands.Print, (_, args) => { Print(false); args.Handled = true; }));
        // Binding validation errors bubble up to the window; Added and Removed actions keep
        // inputErrors in step.
        AddHandler(Validation.ErrorEvent, new EventHandler<ValidationErrorEventArgs>((_, args) =>
        {
            if (args.Action == ValidationErrorEventAction.Added) inputErrors.Add(args.Error); else inputErrors.Remove(args.Error);
            viewModel.HasInputErrors = inputErrors.Count > 0;
            // The message is set only while errors exist; clearing every error leaves the last
            // message in place.
            if (viewModel.HasInputErrors) viewModel.Message = "紅框欄位格式不正確，請輸入有效數字後再操作。";
        }));
        // Focus moves to the quick search box only after the guarded initialization has finished.
        Loaded += async (_, _) =>
        {
            await viewModel.GuardAsync(viewModel.InitializeAsync);
            QuickSearchBox.Focus();
        };
        // Stopping first keeps the timer from firing again while the search is awaited. If the
        // view model is busy, the timer restarts and tries again 300 ms later, so searches never
        // overlap here.
        catalogDebounce.Tick += async (_, _) => { catalogDebounce.Stop(); if (viewModel.Busy) catalogDebounce.Start(); else await viewModel.SearchCatalogCommand.ExecuteAsync(); };
        partsDebounce.Tick += async (_, _) => { partsDebounce.Stop(); if (viewModel.Busy) partsDebounce.Start(); else await viewModel.SearchPartsCommand.ExecuteAsync(); };
        viewModel.PropertyChanged += ViewModel_PropertyChanged;
        // Stops both timers so no tick fires after close, and unsubscribes so the view model no
        // longer references this window.
        Closed += (_, _) =>
        {
            catalogDebounce.Stop();
            partsDebounce.Stop();
            viewModel.PropertyChanged -= ViewModel_PropertyChanged;
        };
    }

    private void ViewModel_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // A new PrintModel re-renders the preview document; a null model clears the viewer.
        if (e.PropertyName == nameof(WorkspaceV02ViewModel.PrintModel))
            PrintViewer.Document = viewModel.PrintModel is { } model ? A4DocumentRenderer.Render(model) : null;
    }
    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Handled in the preview phase at window level, so F2 reaches the quick search from any
        // focused control.
        if (e.Key != Key.F2) return;
        QuickSearchBox.Focus(); QuickSearchBox.SelectAll(); e.Handled = true;
    }
    private async void Search_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        // Switches to tab index 0 before searching.
        e.Handled = true; viewModel.SelectedTab = 0; await viewModel.SearchCommand.ExecuteAsync();
    }
    private async void Vehicle_DoubleClick(object sender, MouseButtonEventArgs e) => await viewModel.OpenVehicleCommand.ExecuteAsync();
    private async void Order_DoubleClick(object sender, MouseButtonEventArgs e) => await viewModel.OpenOrderCommand.ExecuteAsync();
    private void GoCatalog_Click(object sender, RoutedEventArgs e) => viewModel.SelectedTab = 5;
    private void Tour_Click(object sender, RoutedEventArgs e) => viewModel.ShowTour = true;
    private async void Legacy_Click(object sender, RoutedEventArgs e)
    {
        // ShowDialog blocks until the legacy window closes; the data is then reloaded and the
        // import folder cleared.
        new LegacyWindow(storage) { Owner = this }.ShowDialog();
        viewModel.ImportFolder = "";
        await viewModel.GuardAsync(viewModel.InitializeAsync);
        viewModel.Message = "客戶、車輛、目錄與店家設定已重新讀取。";
    }
    private async Task Preview(string kind)
    {
        // PrintKind is assigned before PrintCommand runs; the preview updates through the
        // PrintModel change handler.
        viewModel.PrintKind = kind;
        await viewModel.PrintCommand.ExecuteAsync();
    }
    private async void Estimate_Click(object sender, RoutedEventArgs e) => await Preview("Estimate");
    private async void WorkOrderPrint_Click(object sender, RoutedEventArgs e) => await Preview("WorkOrder");
    private async void Receipt_Click(object sender, RoutedEventArgs e) => await Preview("Receipt");
    private void CatalogQuery_Changed(object sender, TextChangedEventArgs e)
    {
        if (DataContext is null) return;
        catalogDebounce.Stop();
        catalogDebounce.Start();
    }
    private void CatalogKind_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (DataContext is null) return;
        // A change of catalog kind restarts the same debounce as typing does.
        catalogDebounce.Stop();
        catalogDebounce.Start();
    }
    private async void Catalog_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        // Stops any pending debounce so pressing Enter does not trigger a second, delayed search.
        e.Handled = true; catalogDebounce.Stop(); await viewModel.SearchCatalogCommand.ExecuteAsync();
    }
    private void PartsQuery_Changed(object sender, TextChangedEventArgs e)
    {
        if (DataContext is null) return;
        partsDebounce.Stop();
        partsDebounce.Start();
    }
    private async void Parts_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        e.Handled = true; partsDebounce.Stop(); await viewModel.SearchPartsCommand.ExecuteAsync();
    }
    private async void Catalog_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (DataContext is null) return;
        // Each catalog selection change asks the view model for matching parts, guarded like the
        // other commands.
        await viewModel.GuardAsync(viewModel.SuggestPartsAsync);
    }
    private async void AddSuggestedPart_Click(object sender, RoutedEventArgs e)
    {
        if (SuggestedPartsGrid.SelectedItem is not CatalogRow row) { viewModel.Message = "請先選取搭配零件"; return; }
        // AddCatalogRow is synchronous, so the lambda returns a completed task to fit GuardAsync;
        // after adding, the view moves to tab index 2.
        await viewModel.GuardAsync(() => { viewModel.AddCatalogRow(row); viewModel.SelectedTab = 2; return Task.CompletedTask; });
    }
    private async void SaveSuggestedParts_Click(object sender, RoutedEventArgs e)
    {
        // Collects the Ids of every selected row; an empty selection passes an empty array.
        var ids = SuggestedPartsGrid.SelectedItems.Cast<CatalogRow>().Select(p => p.Id).ToArray();
        await viewModel.GuardAsync(() => viewModel.SaveSuggestedPartsAsync(ids));
    }
    private async void RemoveSuggestedPart_Click(object sender, RoutedEventArgs e)
    {
        if (RecommendedPartsList.SelectedItem is not CatalogRow row) { viewModel.Message = "請先選取要移除的建議零件"; return; }
        // Asks for confirmation only when exactly one recommended part remains; any answer other
        // than Yes cancels the removal.
        if (viewModel.RecommendedParts.Count == 1 && MessageBox.Show(this, "這是最後一顆建議零件。移除後此項目將沒有建議搭配，確定嗎？", "確認清空建議搭配", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
        await viewModel.GuardAsync(() => viewModel.RemoveSuggestedPartAsync(row.Id));
    }
    private void ChooseImport_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFolderDialog { Title = "選擇店家授權的 MDB／DBF 來源資料夾" };
        if (dialog.ShowDialog(this) == true) viewModel.ImportFolder = dialog.FolderName;
    }
    private async void BackupData_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFolderDialog { Title = "選擇備份要存放的資料夾" };
        if (dialog.ShowDialog(this) == true) await viewModel.GuardAsync(() => viewModel.BackupToAsync(dialog.FolderName));
    }
    private async void ClearData_Click(object sender, RoutedEventArgs e)
        => await viewModel.GuardAsync(() => viewModel.ClearAllDataAsync(
            () => MessageBox.Show(this, "已自動備份目前資料。確定要清空所有客戶、車輛、工單與設定嗎？", "第一次確認", MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes,
            AskClearWord));
    /// <summary>
    /// Builds the second confirmation dialog in code. It returns the typed text only when the
    /// confirm button closes it; Cancel, Escape or the close box return null. Enter triggers the
    /// confirm button through IsDefault.
    /// </summary>
    private string? AskClearWord()
    {
        var dialog = new Window { Title = "第二次確認", Owner = this, Width = 430, Height = 210, WindowStartupLocation = WindowStartupLocation.CenterOwner, ResizeMode = ResizeMode.NoResize };
        var panel = new StackPanel { Margin = new Thickness(20) };
        panel.Children.Add(new TextBlock { Text = "請輸入「清空」兩個字，再按確認。所有資料將重新開始。", TextWrapping = TextWrapping.Wrap });
        var input = new TextBox { Margin = new Thickness(0, 12, 0, 12), MinHeight = 38 };
        panel.Children.Add(input);
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right };
        var cancel = new Button { Content = "取消", MinWidth = 90, Margin = new Thickness(0, 0, 8, 0), IsCancel = true };
        var ok = new Button { Content = "確認清空", MinWidth = 100, IsDefault = true };
        ok.Click += (_, _) => { dialog.DialogResult = true; dialog.Close(); };
        buttons.Children.Add(cancel); buttons.Children.Add(ok); panel.Children.Add(buttons);
        dialog.Content = panel;
        dialog.Loaded += (_, _) => input.Focus();
        return dialog.ShowDialog() == true ? input.Text : null;
    }
    private void VerifyImport_Click(object sender, RoutedEventArgs e)
    {
        viewModel.SelectedTab = 0; QuickSearchBox.Focus();
    }
    private void Print_Click(object sender, RoutedEventArgs e) => Print(false);
    private void Pdf_Click(object sender, RoutedEventArgs e) => Print(true);
    private void Print(bool pdf)
    {
        try
        {
            if (viewModel.PrintModel is null || PrintViewer.Document is null) { viewModel.Message = "請先更新列印預覽"; return; }
            var dialog = new PrintDialog();
            if (pdf)
            {
                using (var printServer = new LocalPrintServer())
                {
                    // For PDF output, the queue is picked by exact name from the local print
                    // server; if it is missing, a message is shown and nothing prints.
                    var queue = printServer.GetPrintQueues().FirstOrDefault(q => q.Name == "Microsoft Print to PDF");
                    if (queue is null) { viewModel.Message = "找不到 Microsoft Print to PDF，請先在 Windows 啟用此印表機。"; return; }
                    dialog.PrintQueue = queue;
                }
            }
            // Orientation and A4 size go into the ticket before the dialog opens, so they appear
            // as its defaults.
            dialog.PrintTicket.PageOrientation = viewModel.PrintModel.Layout.Orientation == PrintOrientation.Landscape ? PageOrientation.Landscape : PageOrientation.Portrait;
            dialog.PrintTicket.PageMediaSize = new PageMediaSize(PageMediaSizeName.ISOA4);
            if (dialog.ShowDialog() == true)
                dialog.PrintDocument(PrintViewer.Document.DocumentPaginator, viewModel.PrintModel.Title + "-" + viewModel.PrintModel.Number);
        }
        catch (Exception)
        {
            // Every exception from queue lookup, the dialog or printing ends here and becomes one
            // generic retry message.
            viewModel.Message = "列印未完成，請確認印表機或 PDF 儲存位置後重試。";
        }
    }
}
