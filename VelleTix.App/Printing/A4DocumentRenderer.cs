/*
 * Turns an already paginated PrintDocumentModel into a WPF FixedDocument, with one FixedPage for
 * each entry in model.Pages. Every page repeats the title and the header rows, then places that
 * page's rows from the body top down, then adds the page label near the bottom. All sizes come
 * from model.Layout, and the Add helper places each text block at absolute coordinates.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using VelleTix.App.Presentation;

namespace VelleTix.App.Printing;

public static class A4DocumentRenderer
{
    public static FixedDocument Render(PrintDocumentModel model)
    {
        var layout = model.Layout;
        var document = new FixedDocument();
        document.DocumentPaginator.PageSize = new Size(layout.PageWidth, layout.PageHeight);
        foreach (var printPage in model.Pages)
        {
            var page = new FixedPage { Width = layout.PageWidth, Height = layout.PageHeight, Background = Brushes.White };
            Add(page, model.Title, 36, 24, layout.ContentWidth, 30, 22, bold: true);
            var y = 60d;
            foreach (var row in model.HeaderRows)
            {
                Add(page, row.Text, 40, y, layout.ContentWidth - 8, layout.RowHeight, layout.FontSize);
                y += layout.RowHeight;
            }
            // The body start comes from the layout's own formula for the header row count, not
            // from where the header loop stopped.
            y = layout.BodyTop(model.HeaderRows.Count);
            foreach (var row in printPage.Rows)
            {
                if (row.IsHeading)
                {
                    // The shaded band is added before the row's text, so the text draws on top of
                    // it.
                    Border band = new() { Background = new SolidColorBrush(Color.FromRgb(235, 241, 247)), Width = layout.ContentWidth, Height = layout.RowHeight };
                    FixedPage.SetLeft(band, 36);
                    FixedPage.SetTop(band, y);
                    page.Children.Add(band);
                }
                switch (row.Kind)
                {
                    case PrintRowKind.Detail or PrintRowKind.TableHeader:
                        // This needs at least five entries in ColumnWidths. Each cell is inset 4
                        // from its column's left edge and narrowed by 8, and the fifth cell
                        // (Amount) is always bold.
                        string[] cells = [row.Category, row.Text, row.Quantity, row.UnitPrice, row.Amount];
                        double x = 36;
                        for (var i = 0; i < cells.Length; i++)
                        {
                            double width = layout.ColumnWidths[i];
                            Add(page, cells[i], x + 4, y, width - 8, layout.RowHeight, layout.FontSize, row.IsHeading || i == 4);
                            x += width;
                        }
                        break;
                    default:
                        // Every other row kind is one text run across the full content width.
                        Add(page, row.Text, 40, y, layout.ContentWidth - 8, layout.RowHeight, layout.FontSize, row.IsHeading);
                        break;
                }
                y += layout.RowHeight;
            }
            // The label sits 60 above the page bottom, so a PageHeight of 842 puts it at a top of
            // 782.
            Add(page, printPage.PageLabel, 36, layout.PageHeight - 36 - 24, layout.ContentWidth, 24, 12);
            PageContent content = new();
            ((System.Windows.Markup.IAddChild)content).AddChild(page);
            document.Pages.Add(content);
        }
        return document;
    }

    /// <summary>
    /// Adds a fixed-size TextBlock with black text in the Microsoft JhengHei font at the given
    /// position on the page.
    /// </summary>
    private static void Add(FixedPage page, string text, double left, double top, double width, double height, double size, bool bold = false)
    {
        TextBlock block = new() { Text = text, Width = width, Height = height, FontSize = size, FontFamily = new FontFamily("Microsoft JhengHei"), FontWeight = bold ? FontWeights.Bold : FontWeights.Normal, Foreground = Brushes.Black };
        FixedPage.SetLeft(block, left);
        FixedPage.SetTop(block, top);
        page.Children.Add(block);
    }
}
