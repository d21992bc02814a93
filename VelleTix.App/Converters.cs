/*
 * WPF value converters that turn core values into display text for one-way bindings. Each has a
 * type fallback: amounts that are not longs and timestamps that are not DateTimeOffset show a
 * dash, and a non-category shows an empty string. ConvertBack always returns Binding.DoNothing, so
 * edits in the target never write back.
 */
using System.Globalization;
using System.Windows.Data;
using VelleTix.App.Presentation;
using VelleTix.Core;

namespace VelleTix.App;

public sealed class MoneyConverter : IValueConverter
{
    public static MoneyConverter Instance { get; } = new();
    public object Convert(object value, Type type, object parameter, CultureInfo culture) =>
        value is long cents ? UiText.Money(cents) : "—";
    public object ConvertBack(object value, Type type, object parameter, CultureInfo culture) => Binding.DoNothing;
}

public sealed class CategoryConverter : IValueConverter
{
    public object Convert(object value, Type type, object parameter, CultureInfo culture) =>
        value is WorkLineCategory category ? UiText.Category(category) : "";
    public object ConvertBack(object value, Type type, object parameter, CultureInfo culture) => Binding.DoNothing;
}

public sealed class TaipeiDateTimeConverter : IValueConverter
{
    public static TaipeiDateTimeConverter Instance { get; } = new();
    /// <summary>
    /// The timestamp is shifted to a fixed UTC+8 offset before formatting, so 23:30 at +00:00 shows
    /// as 07:30 on the next day.
    /// </summary>
    public object Convert(object value, Type type, object parameter, CultureInfo culture) =>
        value is DateTimeOffset timestamp ? timestamp.ToOffset(TimeSpan.FromHours(8)).ToString("yyyy/MM/dd HH:mm") : "—";
    public object ConvertBack(object value, Type type, object parameter, CultureInfo culture) => Binding.DoNothing;
}
