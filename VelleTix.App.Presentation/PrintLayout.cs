namespace VelleTix.App.Presentation;

/// <summary>One printed row; table rows fill the five columns, other kinds use Text only.</summary>
public sealed record PrintRow(string Text, string Quantity, string UnitPrice, string Amount, bool IsHeading, string Category, PrintRowKind Kind);

public sealed record PrintPage(int PageNumber, int PageCount, IReadOnlyList<PrintRow> Rows)
{
    public string PageLabel => $"第 {PageNumber}／{PageCount} 頁";
}

public sealed record PrintVehicleContext(string Description, string Odometer);

/// <summary>
/// A4 at 96 dpi in the renderer's units: 36 margin each side, title above 60, page label 60 above
/// the bottom edge. Text is counted as one FontSize-wide character per rune.
/// </summary>
public sealed record PrintLayout(PrintOrientation Orientation)
{
    private const double Margin = 36, TitleBottom = 60, LabelSpace = 60;
    private bool Landscape => Orientation == PrintOrientation.Landscape;
    public double PageWidth => Landscape ? 1123 : 794;
    public double PageHeight => Landscape ? 794 : 1123;
    public double ContentWidth => PageWidth - 2 * Margin;
    public double RowHeight => 22;
    public double FontSize => 13;
    /// <summary>Text rows are drawn 8 narrower than the content (4 inset each side).</summary>
    public int TextWidth => (int)((ContentWidth - 8) / FontSize);
    /// <summary>Category, name, quantity, unit price, amount; the name takes what is left.</summary>
    public IReadOnlyList<double> ColumnWidths => [80, ContentWidth - 420, 90, 120, 130];
    public double BodyTop(int headerRows) => TitleBottom + headerRows * RowHeight;
    public int BodyRowCapacity(int headerRows) => (int)((PageHeight - LabelSpace - BodyTop(headerRows)) / RowHeight);
}
