/*
 * Wraps the storage service for the workspace: it trims searches, range-checks settings before
 * saving them, and buckets reminders by label.
 */
namespace VelleTix.Core;

public sealed class WorkspaceViewModel
{
    private IStorageService storage;

    public WorkspaceViewModel(IStorageService storage)
    {
        this.storage = storage;
    }

    public async Task<IReadOnlyList<CustomerRow>> SearchAsync(string query)
    {
        // A null query is searched as an empty string.
        return await storage.SearchCustomersAsync(query?.Trim() ?? "");
    }

    public async Task<ShopSettings> LoadSettingsAsync()
    {
        return await storage.GetShopSettingsAsync();
    }

    public async Task SaveSettingsAsync(ShopSettings settings)
    {
        // Invalid settings throw before anything is written, and both percentages must lie within
        // 0–100.
        if (settings.ReminderDays < 0 || settings.CardFeePercent < 0 || settings.CardFeePercent > 100 || settings.TaxPercent < 0 || settings.TaxPercent > 100)
            throw new ArgumentOutOfRangeException(nameof(settings), "天數與費率超出範圍");
        await storage.SaveShopSettingsAsync(settings);
    }

    public async Task<IReadOnlyDictionary<string, IReadOnlyList<ReminderRow>>> GetReminderGroupsAsync(DateOnly today, int days)
    {
        if (days < 0 || days > 3650)
            throw new ArgumentOutOfRangeException(nameof(days));
        IReadOnlyList<ReminderRow> reminders = await storage.GetRemindersAsync();
        return reminders
            .Where(r => r.Kind == "Maintenance" || r.Kind == "Inspection" || r.Kind == "Missing")
            .GroupBy(r => r.DueDate is null ? "缺日期" : (ReminderGrouping.Group(r, today, days) == "期間外" && ReminderGrouping.MileageDue(r) ? "里程到期" : ReminderGrouping.Group(r, today, days)))
            .ToDictionary(g => g.Key, g => (IReadOnlyList<ReminderRow>)g.ToList());
    }
}
