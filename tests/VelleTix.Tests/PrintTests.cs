/*
 * Drives the workspace view model through print preparation and checks the paged print model and
 * its layout. Both tests build a customer, a car and an open order through the shared Workspace
 * helper, then prepare or request a print and inspect what the view model holds afterwards.
 */
using VelleTix.App.Presentation;
using VelleTix.Core;

namespace VelleTix.Tests;

public sealed class PrintTests : IDisposable
{
    private readonly Workspace w = new();

    public void Dispose() => w.Dispose();

    [Fact]
    public async Task PrintModelsSpillOntoMorePagesWithTheTableHeaderCarriedOver()
    {
        await w.CarAsync("王小明", "ABC-1234");
        await w.Service.SaveShopSettingsAsync(ShopSettings.Default with { Name = "好車廠" });
        await w.Vm.InitializeAsync();
        // Forty-five part lines at 100 each are more than one page holds, so every kind in either
        // orientation must spill onto later pages.
        await w.NewOrderAsync("ABC-1234", Enumerable.Range(1, 45).Select(i => Workspace.Part("零件" + i, 100)).ToArray());
        var layouts = new Dictionary<PrintOrientation, PrintLayout>();

        foreach (var (kind, title) in new[] { ("Estimate", "估價單"), ("WorkOrder", "維修單"), ("Receipt", "收據") })
        foreach (var orientation in new[] { PrintOrientation.Portrait, PrintOrientation.Landscape })
        {
            (w.Vm.PrintKind, w.Vm.PrintOrientation) = (kind, orientation);
            await w.Vm.PreparePrintAsync();
            var model = w.Vm.PrintModel!;
            var layout = layouts[orientation] = model.Layout;

            Assert.Equal((title, orientation, "店名：好車廠"), (model.Title, layout.Orientation, model.HeaderRows[0].Text));
            Assert.True(model.Pages.Count >= 2);
            Assert.Equal($"第 1／{model.Pages.Count} 頁", model.Pages[0].PageLabel);
            Assert.All(model.Pages, page => Assert.InRange(page.Rows.Count, 1, model.RowsPerPage));
            // Every page after the first restarts with the table header, so its detail rows keep
            // their column titles.
            Assert.All(model.Pages.Skip(1), page => Assert.Equal(PrintRowKind.TableHeader, page.Rows[0].Kind));
            var rows = model.Pages.SelectMany(p => p.Rows).ToArray();
            Assert.Equal(45, rows.Count(r => r.Kind == PrintRowKind.Detail));
            // Text rows are measured in Unicode scalar values, so each Chinese character counts as
            // one against the text width.
            Assert.All(rows.Where(r => r.Kind == PrintRowKind.Text), r => Assert.InRange(r.Text.EnumerateRunes().Count(), 0, layout.TextWidth));
            Assert.Equal(PrintRowKind.Signature, model.Pages[^1].Rows[^1].Kind);
            // Only the receipt carries a text row beginning with the amount-received label.
            Assert.Equal(kind == "Receipt", rows.Any(r => r.Text.StartsWith("已收：")));
            // The body's last row ends above the page label, which the renderer puts 60 above the edge.
            Assert.InRange(layout.BodyTop(model.HeaderRows.Count) + model.RowsPerPage * layout.RowHeight, 0, layout.PageHeight - 60);
            Assert.Equal(layout.ContentWidth, layout.ColumnWidths.Sum());
        }

        var (portrait, landscape) = (layouts[PrintOrientation.Portrait], layouts[PrintOrientation.Landscape]);
        Assert.Equal((794d, 1123d, 1123d, 794d), (portrait.PageWidth, portrait.PageHeight, landscape.PageWidth, landscape.PageHeight));
        Assert.True(landscape.TextWidth > portrait.TextWidth);
        // Landscape is wider but shorter, so with four header rows it fits fewer body rows than
        // portrait.
        Assert.True(landscape.BodyRowCapacity(4) < portrait.BodyRowCapacity(4));
    }

    [Fact]
    public async Task AnOverlongShopHeaderIsRefused()
    {
        await w.CarAsync("王小明", "ABC-1234");
        await w.NewOrderAsync("ABC-1234", Workspace.Part("機油", 100));
        await w.Vm.SaveAsync();
        // A 2000-character header cannot fit the page, so the print is refused with a message and
        // no model is kept.
        w.Vm.DocumentHeader = new string('店', 2000);

        await w.Vm.PrintCommand.ExecuteAsync();

        Assert.Equal("店家抬頭過長，請縮短店名、地址或聯絡方式後重新預覽", w.Vm.Message);
        Assert.Null(w.Vm.PrintModel);
    }
}
