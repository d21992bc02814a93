/*
 * Labels reminders by their due date relative to today, and tests the odometer against the due
 * mileage.
 */
namespace VelleTix.Core;

public static class ReminderGrouping
{
    /// <summary>
    /// The checks run in order, and a missing date or a days value of 0 falls through to 期間外; for
    /// example, a due date of today+3 with days 7 gives 期間內.
    /// </summary>
    public static string Group(ReminderRow reminder, DateOnly today, int days)
    {
        if (reminder.DueDate is { } due)
        {
            if (due < today)
                return "逾期";
            if (due == today)
                return "今日";
            if (days > 0 && due <= today.AddDays(days))
                return "期間內";
        }
        return "期間外";
    }

    public static bool MileageDue(ReminderRow reminder)
    {
        return reminder.DueKm is > 0 && reminder.OdometerKm is not null && reminder.OdometerKm >= reminder.DueKm.Value;
    }
}
