/*
 * Integration tests that open the service through VelleTixServices.OpenAsync, so it arrives with
 * its database already initialized. The first test drives the import through WorkspaceV02ViewModel
 * commands: drill, commit, a search for the imported plate, and a second drill over the same
 * folder. The second calls preview and commit on the service directly and checks that a commit
 * needs a preceding preview and uses it up. Each test gets its own TempFolder, released through
 * Dispose.
 */
using VelleTix.App.Presentation;
using VelleTix.Core;
using VelleTix.Import;

namespace VelleTix.Tests;

/// <summary>The service the program opens, joined to the main window's view model as App.OnStartup joins them.</summary>
public sealed class ImportServiceTests : IDisposable
{
    private readonly TempFolder temp = new();

    public void Dispose() => temp.Dispose();

    [Fact]
    public async Task Workspace_drills_commits_and_finds_the_imported_vehicle_with_its_orders()
    {
        using var service = await VelleTixServices.OpenAsync(temp.DatabasePath);
        // The same service fills both dependencies, and preferences go to a ui.json inside the
        // temp folder.
        var vm = new WorkspaceV02ViewModel(service, service, new JsonAppPreferencesStore(Path.Combine(temp.Path, "ui.json")));
        await vm.InitializeAsync();
        vm.ImportFolder = temp.CopyFixture("supercar-v02");

        await vm.DrillImportCommand.ExecuteAsync();
        // A drill only previews: 30 rows ready and 10 pending, with nothing written.
        Assert.Equal("演練：成功 30 ／ 跳過 0 ／ 待確認 10 ／ 失敗 0", vm.ImportSummary);
        Assert.Equal(14, vm.ImportSources.Count);
        // The counts add up per source file: 5 rows = 3 success + 0 skipped + 2 pending + 0
        // failed, and 9 = 7 + 0 + 2 + 0.
        Assert.Contains(new ImportSourceCount("RCar089.MDB", "RCARFIX", 5, 3, 0, 2, 0), vm.ImportSources);
        Assert.Contains(new ImportSourceCount("Base.mdb", "CUSTOMER", 9, 7, 0, 2, 0), vm.ImportSources);
        Assert.Contains(vm.ImportProblems, p => p is { File: "RCar089.MDB", Code: "MissingVehicle" });

        vm.ImportConfirmed = true;
        await vm.CommitImportCommand.ExecuteAsync();
        // The commit lands 28 rather than the drilled 30, because two rows turn pending while it
        // runs.
        Assert.StartsWith("匯入完成：成功 28 ／ 跳過 0 ／ 待確認 12 ／ 失敗 0；備份：", vm.ImportSummary);
        // The overpaying F0002 payment and the CUSTNOTPAY row that no longer matches stay pending.
        Assert.Contains(new ImportSourceCount("Cust_Pay.MDB", "Cust_Pay", 3, 2, 0, 1, 0), vm.ImportSources);
        Assert.Contains(new ImportSourceCount("WORK.MDB", "CUSTNOTPAY", 2, 1, 0, 1, 0), vm.ImportSources);

        // The query is lower case with no hyphen, yet it must still find the stored ABC-1234.
        vm.Query = "abc1234";
        await vm.SearchAsync();
        await vm.OpenVehicleAsync();
        Assert.Contains("王小明", vm.VehicleInfo);
        var order = Assert.Single(vm.HistoryOrders);
        // Amounts display from minor units, so 350000 shows as NT$ 3,500.
        Assert.Equal(("F0001", "匯入待確認", "NT$ 3,500", "NT$ 500"), (order.Number, order.Status, order.Total, order.Due));

        // A second drill of the same folder finds nothing new, so commit stays off.
        await vm.DrillImportCommand.ExecuteAsync();
        Assert.Equal("演練：成功 0 ／ 跳過 28 ／ 待確認 12 ／ 失敗 0", vm.ImportSummary);
        // With nothing ready, the commit command cannot run.
        Assert.False(vm.CommitImportCommand.CanExecute(null));
    }

    [Fact]
    public async Task Legacy_window_calls_preview_and_commit_on_the_same_service()
    {
        using var service = await VelleTixServices.OpenAsync(temp.DatabasePath);
        // Committing before any preview throws because no plan exists yet.
        await Assert.ThrowsAsync<InvalidOperationException>(() => service.CommitImportAsync());
        var sources = ImportEngine.DiscoverSourceFiles(temp.CopyFixture("customer-vehicle"));

        var preview = await service.PreviewImportAsync(sources);
        Assert.Equal((9, 0, 7, false), (preview.Success, preview.Skipped, preview.Pending, preview.AlreadyImported));
        var result = await service.CommitImportAsync();
        Assert.Equal((9, 7), (result.Success, result.Pending));
        Assert.True(File.Exists(result.BackupPath));
        Assert.Contains(await service.SearchCustomersAsync("04-2345-0000"), c => c.Name == "李美麗");
        // The plan is gone after a commit.
        await Assert.ThrowsAsync<InvalidOperationException>(() => service.CommitDrilledImportAsync());
        // Previewing the same sources again reports them as already imported.
        Assert.True((await service.PreviewImportAsync(sources)).AlreadyImported);
    }
}
