namespace VelleTix.Import;

public static class VelleTixServices
{
    /// <summary>Opens the database file the program works on, migrated to the current schema.</summary>
    public static async Task<ImportV02Service> OpenAsync(string databasePath)
    {
        var service = new ImportV02Service(databasePath);
        try
        {
            await service.InitializeAsync();
            return service;
        }
        catch
        {
            service.Dispose();
            throw;
        }
    }
}

public static class AppDataPath
{
    /// <summary>velletix.db in a VelleTix folder under the user's local application data folder.</summary>
    public static string DatabasePath() =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "VelleTix", "velletix.db");
}
