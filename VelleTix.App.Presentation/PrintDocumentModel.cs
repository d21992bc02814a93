/*
 * Builds a paginated A4 document for an estimate, a work order or a receipt from a print snapshot
 * and the matching draft. Build first checks that the snapshot and the draft agree. It wraps the
 * shop header rows into a separate list, whose length reduces the body capacity of every page.
 * Body rows go through the local helpers Add and Text, which open a new page when the current one
 * is full. Once the item table has begun, each new page starts with a repeated table header row.
 * Detail rows pair snapshot lines with accepted draft lines by index. Wrap does all line breaking
 * by counting runes.
 */
using VelleTix.Core;
namespace VelleTix.App.Presentation;
public sealed record PrintDocumentModel(string Title,string ShopHeader,string Contact,string Number,IReadOnlyList<PrintPage> Pages,CheckoutQuote Checkout,string SignatureLabel,PrintLayout Layout,IReadOnlyList<PrintRow> HeaderRows)
{
    /// <summary>
    /// Recomputes the same capacity that Build paginated against.
    /// </summary>
    public int RowsPerPage => Layout.BodyRowCapacity(HeaderRows.Count);
    public static PrintDocumentModel Build(PrintSnapshot snapshot,string header,string contact,WorkOrderDraft draft,IReadOnlyList<PaymentEntry> payments,string paidText,string dueText,PrintVehicleContext? vehicleContext=null,PrintOrientation orientation=PrintOrientation.Portrait,string shopAddress="",string shopTaxId="")
    {
        // Rejects integer values cast to PrintOrientation that are not defined members.
        if(!Enum.IsDefined(orientation))throw new ArgumentException("請選擇 A4 直式或 A4 橫式");
        var checkout=snapshot.Checkout??throw new InvalidOperationException("缺少結帳快照，無法列印；請由服務重新產生");
        if(draft.Id!=snapshot.WorkOrderId||draft.Number!=snapshot.Model.Number)throw new InvalidOperationException("列印快照與工單不一致，請重新預覽");
        var title=snapshot.DocumentKind switch{"Estimate"=>"估價單","WorkOrder"=>"維修單","Receipt"=>"收據",_=>throw new ArgumentException("未知單據類型")};
        var model=snapshot.Model;
        var layout=new PrintLayout(orientation);
        var headerRows=new List<PrintRow>();
        // Header rows go to headerRows, not to pages, and are counted against capacity.
        void Header(string text){headerRows.AddRange(Wrap(text,layout.TextWidth).Select(part=>new PrintRow(part,"","","",false,"",PrintRowKind.Text)));}
        Header("店名："+header);
        Header("地址："+shopAddress);
        Header("電話："+contact+"\u3000統編："+shopTaxId);
        Header($"單號：{model.Number}\u3000日期：{model.OrderDate:yyyy/MM/dd}");
        var capacity=layout.BodyRowCapacity(headerRows.Count);
        if(capacity<6)throw new InvalidOperationException("店家抬頭過長，請縮短店名、地址或聯絡方式後重新預覽");
        var pages=new List<List<PrintRow>>{new()};
        var tableHeader=new PrintRow("品名／料號","數量","單價（元）","小計（元）",true,"類別",PrintRowKind.TableHeader);
        var tableStarted=false;
        // After tableStarted is set, each new page begins with tableHeader, and that row counts
        // toward capacity.
        void CarryHeader(){pages.Add(tableStarted?[tableHeader]:[]);}
        // Breaks only when the page holds exactly capacity rows; checking before every insert
        // keeps pages from exceeding it.
        void Add(PrintRow row){if(pages[^1].Count==capacity)CarryHeader();pages[^1].Add(row);}
        void Text(string text,bool heading=false){foreach(var part in Wrap(text,layout.TextWidth))Add(new PrintRow(part,"","","",heading,"",PrintRowKind.Text));}
        Text("客戶："+model.CustomerName+"\u3000車牌："+model.Plate);
        if(!string.IsNullOrWhiteSpace(model.CustomerAddress))Text("客戶地址："+model.CustomerAddress);
        Text("廠牌／車型／年份："+(vehicleContext?.Description??"待確認"));
        Text("里程（目前資料）："+(vehicleContext?.Odometer??"待確認"));
        Text($"VIN：{model.Vin??"待確認（17 碼）"}\u3000狀態：{UiText.Status(model.Status)}\u3000修訂：{snapshot.Revision}");
        Text("診斷結果："+(model.Diagnosis??"未填寫"));
        Text("維修項目說明："+(model.RepairDescription??"未填寫"));
        tableStarted=true;
        // This keeps the table header from being left alone at a page bottom. For example, with
        // capacity 40 and 39 rows used, only one row remains, so a new page is opened; that page
        // already starts with the header.
        if(capacity-pages[^1].Count<2)CarryHeader();else Add(tableHeader);
        // Keeps unlinked lines and lines whose addition was accepted, in draft order, so index i
        // lines up with model.Lines[i].
        var approved=draft.Lines.Where(l=>!l.AdditionId.HasValue||draft.Additions.Any(a=>a.Id==l.AdditionId&&a.Accepted)).ToArray();
        if(approved.Length!=model.Lines.Count)throw new InvalidOperationException("施工明細與列印快照不一致，請重新產生");
        for(var index=0;index<model.Lines.Count;index++)
        {
            var line=model.Lines[index];
            var draftLine=approved[index];
            var name=line.Name;
            if(!string.IsNullOrWhiteSpace(draftLine.VendorName))name+="\u3000廠商："+draftLine.VendorName;
            if(!string.IsNullOrWhiteSpace(draftLine.PartNumber))name+="\u3000料號："+draftLine.PartNumber;
            // QuantityScaled is in thousandths, so 1500 prints as 1.5.
            var quantity=$"{line.QuantityScaled/1000m:0.###} {line.Unit}";
            var unitPrice=line.UnitPriceMinor;
            if(draftLine.LaborMode==LaborPriceMode.Hourly)
            {
                // Missing minutes or rate count as 0. For example, 90 minutes gives 1.5 hours, and
                // a rate of 120000 prints as 1200.
                var hours=(draftLine.LaborMinutes??0)/60m;
                var rate=draftLine.HourlyRateMinor??0L;
                name+=$"\u3000工時：{hours:0.####} 小時 × {rate/100m:0.##}";
                quantity=$"{hours:0.####} 小時";
                unitPrice=rate;
            }
            var fields=new[]{UiText.Category(draftLine.Category),name,quantity,UiText.Amount(unitPrice),UiText.Amount(line.TotalMinor)};
            // The character count per column is (column width − 8) / font size, and never less
            // than 1. For example, a width of 100 with font size 10 gives 9 runes.
            string[] Fit(string value,int column)=>Wrap(value,Math.Max(1,(int)((layout.ColumnWidths[column]-8d)/layout.FontSize))).ToArray();
            var wrapped=fields.Select(Fit).ToArray();
            var needed=wrapped.Max(f=>f.Length);
            // A line that fits on a page beside the header is moved whole to the next page. A
            // longer line flows across pages through Add.
            if(needed<=capacity-1&&pages[^1].Count+needed>capacity)CarryHeader();
            for(var row=0;row<needed;row++)
            {
                // Columns with fewer wrapped rows are padded with blanks. The category in column 0
                // goes into the sixth PrintRow slot.
                string Cell(int column)=>row<wrapped[column].Length?wrapped[column][row]:"";
                Add(new(Cell(1),Cell(2),Cell(3),Cell(4),false,Cell(0),PrintRowKind.Detail));
            }
        }
        // Consent times are shown at a fixed UTC+8 offset.
        foreach(var addition in draft.Additions)Text($"加修 #{addition.Id}：{addition.Title}；原因：{addition.Reason}；"+(addition.Accepted?$"已同意／{addition.CustomerName}／{addition.ConsentMethod}／{addition.AcceptedAt?.ToOffset(TimeSpan.FromHours(8)):yyyy/MM/dd HH:mm zzz}":"未同意，不併入結帳"));
        // Each of the five categories prints a subtotal, even when it is zero, by looking up the
        // category in approved at the same index.
        foreach(var category in new[]{WorkLineCategory.Labor,WorkLineCategory.Part,WorkLineCategory.Consumable,WorkLineCategory.Outsource,WorkLineCategory.Disposal}){var subtotal=model.Lines.Where((_,index)=>approved[index].Category==category).Sum(l=>l.TotalMinor);Text(UiText.Category(category)+"小計："+UiText.Money(subtotal));}
        Text("費用小計："+UiText.Money(checkout.SubtotalMinor)+"\u3000折扣："+UiText.Money(checkout.DiscountMinor));
        Text($"折後現金基價：{UiText.Money(checkout.BaseMinor)}\u3000稅額（{checkout.TaxRate:P0}）：{UiText.Money(checkout.TaxMinor)}");
        if(checkout.CardSurchargeApplied)Text($"刷卡加成（{checkout.CardRate:P2}）：{UiText.Money(checkout.CardSurchargeMinor)}");
        Text("應收總額："+UiText.Money(checkout.TotalMinor),true);
        if(snapshot.DocumentKind=="Receipt"){foreach(var payment in payments)Text($"收款：{payment.ReceivedAt.ToOffset(TimeSpan.FromHours(8)):yyyy/MM/dd HH:mm}\u3000{payment.Method}\u3000{UiText.Money(payment.AmountMinor)}");Text("已收："+paidText+"\u3000未收："+dueText);}
        Text("注意事項："+(model.AdditionalWorkNotice??"施工中可能發現額外項目，未經同意不施工"));
        if(snapshot.DocumentKind=="Estimate")Text("估價有效期限："+(model.EstimateExpiresOn?.ToString("yyyy/MM/dd")??"待確認"));
        Text("");
        var signatureLabel=model.SignatureLabel??"客人授權簽名";
        var signature=Wrap(signatureLabel+"：________________\u3000日期：____________",layout.TextWidth).Concat(Wrap("技師：________________\u3000接待：________________",layout.TextWidth)).Select(part=>new PrintRow(part,"","","",false,"",PrintRowKind.Signature)).ToArray();
        // The signature block must fit on one page beside the table header row.
        if(signature.Length>capacity-1)throw new InvalidOperationException("簽名欄標題過長，請縮短後重新預覽");
        // The block is appended directly rather than through Add, so it is never split across
        // pages.
        if(pages[^1].Count+signature.Length>capacity)CarryHeader();
        pages[^1].AddRange(signature);
        return new(title,header,contact,model.Number,pages.Select((rows,index)=>new PrintPage(index+1,pages.Count,rows)).ToArray(),checkout,signatureLabel,layout,headerRows);
    }
    /// <summary>
    /// Removes carriage returns, splits on newlines and cuts each paragraph into runs of width
    /// runes, so surrogate pairs stay intact. An empty paragraph yields one empty line.
    /// </summary>
    public static IEnumerable<string> Wrap(string text,int width)
    {
        foreach(var paragraph in text.Replace("\r","").Split('\n'))
        {
            var runes=paragraph.EnumerateRunes().ToArray();
            if(runes.Length==0){yield return "";continue;}
            foreach(var line in runes.Chunk(width))yield return string.Concat(line.Select(r=>r.ToString()));
        }
    }
}
