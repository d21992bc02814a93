/*
 * Starts the WPF app in the zh-TW culture, opens the storage service on the app-data database, and
 * builds the workspace view model and main window over it. The service is disposed on exit. If
 * startup fails, a warning shows the error and the app exits with code 1.
 */
using System.Globalization;
using VelleTix.App.Presentation;
using VelleTix.Import;
using System.IO;
using System.Windows;
using System.Windows.Markup;

namespace VelleTix.App;

public partial class App : Application
{
    private ImportV02Service? storage;

    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        CultureInfo.DefaultThreadCurrentCulture = CultureInfo.GetCultureInfo("zh-TW");
        CultureInfo.DefaultThreadCurrentUICulture = CultureInfo.GetCultureInfo("zh-TW");
        // Without this override, WPF bindings would format dates and numbers in the default
        // language rather than zh-TW.
        FrameworkElement.LanguageProperty.OverrideMetadata(
            typeof(FrameworkElement),
            new FrameworkPropertyMetadata(XmlLanguage.GetLanguage("zh-TW")));
        // Keeps the app running while opening is awaited and while an error box is shown, before
        // any main window exists.
        ShutdownMode = ShutdownMode.OnExplicitShutdown;
        try
        {
            var opened = await VelleTixServices.OpenAsync(AppDataPath.DatabasePath());
            storage = opened;
            // The preferences file sits beside the database file.
            var preferences = new JsonAppPreferencesStore(Path.Combine(Path.GetDirectoryName(AppDataPath.DatabasePath())!, "ui-preferences-v02.json"));
            var viewModel = new WorkspaceV02ViewModel(opened, opened, preferences);
            MainWindow = new MainWindow(viewModel, opened);
            ShutdownMode = ShutdownMode.OnMainWindowClose;
            MainWindow.Show();
        }
        catch (Exception ex)
        {
            MessageBox.Show(UiText.Error(ex), "無法啟動汽修賺錢專家", MessageBoxButton.OK, MessageBoxImage.Warning);
            Shutdown(1);
        }
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // Stays null if opening failed.
        storage?.Dispose();
        base.OnExit(e);
    }
}
