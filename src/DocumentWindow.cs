/*
 * A WPF window for editing one stock or trade document: header fields, an optional payment and a
 * grid of product lines. The document can be posted through Database or kept as a draft. Field
 * edits call Changed, which marks the window dirty, restarts a two-second timer and refreshes the
 * grid. When the timer fires, QueueDraft snapshots the form and chains a background draft write
 * onto pendingDraft. Save, DraftClose, Discard and OnClosing await that chain before their own
 * database call, and use busy to block overlapping actions. Lines are added or edited in a modal
 * form built by EditLine and AddLineOptions, where one line can be split into several suggested
 * stock locations.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace StokDepo;

public sealed class DocumentWindow:Window
{
    /// <summary>
    /// doc is the working document; Save replaces it with the snapshot it posted. types leaves out
    /// "transfer", so that type cannot be chosen here.
    /// </summary>
    readonly Database db; Document doc; readonly List<MovementType> types;
    readonly ComboBox type,currency; readonly TextBox rate,note;
    readonly DatePicker date,due;
    readonly Button party;
    readonly DataGrid lines;
    readonly TextBox lineSearch=new(){Width=210,ToolTip = "Bu belgedeki ürün açıklaması veya birimle ara",Margin=new(0,0,8,8)};
    readonly TextBlock lineCount=Ui.Text("",12),total=Ui.Text("",24,true),message=Ui.Note("");
    readonly WrapPanel actions=new();
    /// <summary>
    /// A debounce timer: Changed restarts it and its Tick stops it, so one draft write is queued
    /// about two seconds after the last edit in a burst.
    /// </summary>
    readonly DispatcherTimer draftTimer=new(){Interval=TimeSpan.FromSeconds(2)};
    /// <summary>
    /// The most recently queued draft write. Each new write awaits the previous one first, so
    /// writes run in order. It starts completed, so the first await returns at once.
    /// </summary>
    Task pendingDraft=Task.CompletedTask;
    /// <summary>
    /// busy blocks overlapping save, draft, discard and suggestion work. saved and allowClose let
    /// OnClosing pass without asking. dirty records edits that no draft close has covered yet.
    /// </summary>
    bool busy,saved,dirty,allowClose;
    public DocumentWindow(Database database,Document? original=null,string typeId="sale")
    {
        // A fresh Document with typeId is created only when no original is given, so the "sale"
        // default applies only to new documents.
        db=database;doc=original?.Copy()??new Document{TypeId=typeId};
        types=db.Types().Where(t=>t.Id!="transfer").ToList();
        Ui.Size(this,original==null? "Yeni alış / satış / stok işlemi" : doc.Number+" · Düzenle",1140,810);
        var root=new DockPanel();Content=root;
        actions.Margin=new(24,8,16,12);DockPanel.SetDock(actions,Dock.Bottom);root.Children.Add(actions);
        // Content keeps a minimum size of 740 x 610, so a small window scrolls instead of
        // squeezing the form. For a 1140 x 810 window it is 1076 x 660.
        var content=new DockPanel{Margin=new(24,24,24,4),Width=Math.Max(740,Width-64),Height=Math.Max(610,Height-150)};
        root.Children.Add(new ScrollViewer{Name="DocumentContentScroll",Content=content,VerticalScrollBarVisibility=ScrollBarVisibility.Auto,HorizontalScrollBarVisibility=ScrollBarVisibility.Auto});
        SizeChanged+=(_,_)=>{content.Width=Math.Max(740,ActualWidth-64);content.Height=Math.Max(610,ActualHeight-150);};
        var top=new StackPanel();DockPanel.SetDock(top,Dock.Top);content.Children.Add(top);
        // The heading distinguishes new, numbered, return-of-another-document and unnumbered draft
        // cases, in that order of priority.
        top.Children.Add(Ui.Text(original==null? "Yeni işlem" : doc.Number.Length>0? doc.Number : doc.ReturnOf.Length>0? "İade oluştur" : "Taslak işlem",26,true));
        top.Children.Add(Ui.Note("Ürünleri aynı belgeye ekleyin. Tek kayıtta stok ve hesaplar birlikte güncellenir."));
        var fields=new WrapPanel();top.Children.Add(fields);
        void Field(string label,FrameworkElement c,double width){var p=new StackPanel{Width=width,Margin=new(0,0,14,12)};p.Children.Add(Ui.Text(label,12,true));c.Margin=new(0,6,0,0);p.Children.Add(c);fields.Children.Add(p);}
        // A linked return (ReturnOf not empty) locks type, party, currency and rate so they stay
        // as they came from the source document.
        type=new ComboBox{ItemsSource=types,DisplayMemberPath="Name",SelectedValuePath="Id",SelectedValue=doc.TypeId};Field("İşlem türü",type,220);if(doc.ReturnOf.Length>0)type.IsEnabled=false;
        party=Ui.Button(doc.PartyName.Length>0? doc.PartyName : "Peşin / hesap seçilmedi",(_,_)=>{if(CatalogForms.PickParty(this,db)is{} x){doc.PartyId=x.Id;doc.PartyName=x.Name;party.Content=x.Name;Changed();}},false);
        Field("Müşteri / tedarikçi",party,250);var clear=Ui.Button("Hesabı kaldır",(_,_)=>{doc.PartyId="";doc.PartyName="";party.Content="Peşin / hesap seçilmedi";Changed();},false);clear.Margin=new(0,20,14,0);fields.Children.Add(clear);
        if(doc.ReturnOf.Length>0)
        {
            party.IsEnabled=false;
            clear.IsEnabled=false;
        }
        date=new DatePicker{SelectedDate=doc.Date};Field("İşlem tarihi",date,155);
        due=new DatePicker{SelectedDate=doc.Due};Field("Vade · isteğe bağlı",due,155);
        // The currency row appears when the setting enables it or when the document already uses a
        // non-TRY currency, so such a document stays editable after the setting is turned off.
        var money=new WrapPanel{Visibility= db.ReadSettings().Currency||doc.Currency!="TRY"? Visibility.Visible:Visibility.Collapsed};top.Children.Add(money);
        currency=Ui.Combo(db.List("currency"),doc.Currency,false)!;currency.Width=100;money.Children.Add(currency);
        rate=new TextBox{Text=N.Qty(doc.Rate),Width=120,Margin=new(12,0,12,8)};money.Children.Add(Ui.Text("  Kur: ",13));money.Children.Add(rate);money.Children.Add(Ui.Note("TL kuru 1 · Fiyatın KDV dahil / hariç seçimi ürün satırındadır. Stok işlemi borç oluşturmaz."));
        if(doc.ReturnOf.Length>0)
        {
            currency.IsEnabled=false;
            rate.IsReadOnly=true;
        }

        // BuildPayment must run after type exists, because it reads type.SelectedItem and
        // subscribes to its selection changes.
        BuildPayment(top);

        var bottom=new StackPanel();DockPanel.SetDock(bottom,Dock.Bottom);content.Children.Add(bottom);
        var totals=new DockPanel{Margin=new(0,16,0,8)};totals.Children.Add(total);bottom.Children.Add(totals);
        note=new TextBox{Text=doc.Note,AcceptsReturn=true,TextWrapping=TextWrapping.Wrap,MinHeight=54,MaxHeight=85,VerticalScrollBarVisibility=ScrollBarVisibility.Auto};
        bottom.Children.Add(Ui.Text("Açıklama",12,true));bottom.Children.Add(note);bottom.Children.Add(message);
        actions.Children.Add(Ui.Button("Kaydet",async(_,_)=>await Save()));
        actions.Children.Add(Ui.Button("Taslağı sakla ve kapat",async(_,_)=>await DraftClose(),false));
        actions.Children.Add(Ui.Button("Taslağı sil / vazgeç",async(_,_)=>await Discard(),false));

        // Added last so that, as the DockPanel's last child, the line grid fills the space left
        // between the top and bottom panels.
        var body=new DockPanel();content.Children.Add(body);
        var tools=new WrapPanel{Margin=new(0,12,0,6)};DockPanel.SetDock(tools,Dock.Top);body.Children.Add(tools);
        tools.Children.Add(Ui.Button("+ Ürün ekle",(_,_)=>Add()));tools.Children.Add(Ui.Button("Satırı düzenle",(_,_)=>Edit(),false));
        tools.Children.Add(Ui.Button("Satırı kaldır",(_,_)=>{if(lines.SelectedItem is Line x){doc.Lines.Remove(x);Refresh();Changed();}else message.Text="Önce kaldırmak istediğiniz ürün satırına tıklayın.";},false));
        lines=Ui.Grid(("Ürün / açıklama","Name",-2.0),("Miktar","Quantity",85.0),("Birim","Unit",80.0),("Birim fiyat","Price",110.0),("İskonto %","Discount",90.0),("KDV %","Tax",75.0),("Fiyat KDV","TaxMode",85.0),("Tutar","TotalText",115.0));
        body.Children.Add(lines);
        // Must follow the assignment of lines, because GridPreferences.Attach receives the grid.
        AddV4LineTools(tools);
        lines.MouseDoubleClick+=(_,_)=>Edit();
        var searchLabel=Ui.Text("Belgede ara",12,true);searchLabel.Margin=new(14,0,8,8);tools.Children.Add(searchLabel);
        tools.Children.Add(lineSearch);
        tools.Children.Add(lineCount);
        lineSearch.TextChanged+=(_,_)=>Refresh();
        type.SelectionChanged+=(_,_)=>Changed();
        // Choosing TRY forces the rate to 1, matching the note beside the rate box.
        currency.SelectionChanged+=(_,_)=>{if(currency.SelectedItem?.ToString()=="TRY")rate.Text="1";Changed();};
        rate.TextChanged+=(_,_)=>Changed();date.SelectedDateChanged+=(_,_)=>Changed();due.SelectedDateChanged+=(_,_)=>Changed();note.TextChanged+=(_,_)=>Changed();
        // Stopping inside Tick makes the timer one-shot until the next Changed call.
        draftTimer.Tick+=(_,_)=>{draftTimer.Stop();QueueDraft();};
        // Stopping the timer on Closed keeps a late tick from queueing a draft for a window that
        // is gone.
        Closing+=OnClosing;Closed+=(_,_)=>draftTimer.Stop();
        InputBindings.Add(new KeyBinding(new ActionCommand(async()=>await Save()),new KeyGesture(Key.S,ModifierKeys.Control)));
        Refresh();
    }
    void Add()
    {
        // Linked returns may only change quantities of lines copied from the source, so new
        // products are refused.
        if(doc.ReturnOf.Length>0)
        {
            message.Text="Bağlı iadeye yeni ürün eklenmez. Asıl belgedeki iade edilebilir satırların miktarını düzenleyin.";
            return;
        }
        if(CatalogForms.PickProduct(this,db)is not{} p)return;var t=type.SelectedItem as MovementType;
        // Incoming stock types (Stock > 0) default to the buy price and others to the sell price.
        // Types with Finance 0 get no tax and never tax-included pricing. A null type counts as a
        // finance type here.
        var line=new Line{ProductId=p.Id,Name=p.Name,Unit=p.Unit,Price=t?.Stock>0?p.Buy:p.Sell,Tax=t?.Finance==0?0:p.Tax,Shelf=p.Shelf,TaxIncluded=t?.Finance!=0&&db.ReadSettings().TaxIncluded};
        // Converts the net price to a tax-included price. For example, 100 at 20% becomes
        // 120.0000.
        if(line.TaxIncluded)line.Price=decimal.Round(line.Price*(1+line.Tax/100m),4,MidpointRounding.AwayFromZero);
        // Converts a TRY price into the document currency. For example, 120 at rate 40 gives 3. An
        // unparsable or zero rate lands in the catch, and the line is not added.
        if(currency.Text!="TRY"){try{line.Price=decimal.Round(line.Price/N.Parse(rate.Text),4);}catch{message.Text="Önce geçerli bir döviz kuru girin.";return;}}
        // An accepted stock suggestion returns several location lines, which are added instead of
        // the single line.
        if(EditLine(line,p.Stock,out var split)){doc.Lines.AddRange(split??new List<Line>{line});Refresh();Changed();}
    }
    void Edit()
    {
        if(lines.SelectedItem is not Line current)
        {
            message.Text=doc.Lines.Count==0? "Önce + Ürün ekle ile belgeye bir ürün ekleyin." : "Önce düzenlemek istediğiniz ürün satırına tıklayın.";
            return;
        }
        // The dialog edits a copy; the grid's line is replaced only when EditLine returns true.
        var l=current.Copy();var p=db.GetProduct(l.ProductId);
        if(p==null){message.Text="Bu satırın ürünü artık kayıtlı değil. Satırı kaldırıp ürünü yeniden ekleyin.";return;}
        if(EditLine(l,p.Stock,out var split))
        {
            // Replacing at the same index keeps line order. A split inserts all of its lines where
            // the old one was.
            var index=doc.Lines.IndexOf(current);doc.Lines.RemoveAt(index);doc.Lines.InsertRange(index,split??new List<Line>{l});Refresh();Changed();
        }
    }
    /// <summary>
    /// Rebinds the grid and updates the counter and total. With no search text the grid binds
    /// doc.Lines itself; Items.Refresh is needed because a List raises no change events.
    /// </summary>
    void Refresh()
    {
        var query=N.Fold(lineSearch.Text.Trim());
        var shown=query.Length==0?doc.Lines:doc.Lines.Where(l=>N.Fold(l.Name+" "+l.Unit).Contains(query)).ToList();
        lines.ItemsSource=shown;lines.Items.Refresh();
        // The hint is written only for an empty document, so other messages stay visible
        // otherwise.
        if(doc.Lines.Count==0)
            message.Text="İlk adım: + Ürün ekle düğmesinden kayıtlı bir ürün seçin. Müşteri seçmeden yapılan alış/satış tam ödemesiyle kasaya kaydedilir.";
        // With a filter the count reads shown / total, for example "3 / 10 kalem".
        lineCount.Text=query.Length==0?$"{doc.Lines.Count} kalem":$"{shown.Count} / {doc.Lines.Count} kalem";
        // The total uses the currency box text, falling back to doc.Currency while the box is
        // empty.
        total.Text="Genel toplam  "+N.Money(doc.Total,currency.Text.Length==0?doc.Currency:currency.Text);
    }
    void Changed()
    {
        dirty=true;draftTimer.Stop();draftTimer.Start();
        // lines is assigned only partway through the constructor. The check keeps Changed from
        // touching a null grid if it runs before then.
        if(lines!=null)Refresh();
    }
    /// <summary>
    /// Copies every form field into doc and returns doc.Copy() for background work. It throws when
    /// type or date is missing, or when rate or paid amount fail to parse; callers catch and show
    /// the message.
    /// </summary>
    Document Read()
    {
        doc.TypeId=(string?)type.SelectedValue??throw new InvalidOperationException("İşlem türü seçin.");
        doc.Date=date.SelectedDate??throw new InvalidOperationException("İşlem tarihi seçin.");
        doc.Due=due.SelectedDate;doc.Currency=currency.Text;doc.Rate=N.Parse(rate.Text);
        doc.Note=note.Text;ReadPayment();
        return doc.Copy();
    }
    void QueueDraft()
    {
        // Nothing is queued when there are no edits or another operation holds busy.
        if(!dirty||busy)return;
        try
        {
            var copy=Read();
            var previous=pendingDraft;
            // Each write first awaits the previous one and ignores its failure, so one failed
            // write does not block later drafts.
            pendingDraft=Task.Run(async()=>{try{await previous;}catch{}db.SaveDraft(copy);});
            // The continuation returns to the UI thread through the Dispatcher. The status is
            // shown only while the window is open and not saved, closing or busy.
            pendingDraft.ContinueWith(t=>Dispatcher.BeginInvoke(()=>
            {
                if(IsVisible&&!saved&&!allowClose&&!busy)
                    message.Text=t.IsFaulted? "Taslak kaydedilemedi. Kaydet düğmesini kullanın." : "Taslak bilgisayarınızda saklandı.";
            }));
        }
        catch
        {
            // Read failed, so no draft was queued for this burst of edits.
            message.Text="Taslak için tarih ve sayı alanlarını tamamlayın.";
        }
    }
    async Task Save()
    {
        // Posting requires at least one line.
        if(busy)return;if(doc.Lines.Count==0){message.Text="Kaydetmeden önce + Ürün ekle ile en az bir ürün ekleyin, miktar ve fiyatını kontrol edin.";return;}
        // Stopping the timer keeps a new draft write from being queued while posting.
        busy=true;actions.IsEnabled=false;message.Text="Kaydediliyor…";draftTimer.Stop();
        try
        {
            var copy=Read();
            // Any queued draft write must finish before ClearDraft runs, or it could store the
            // draft again after the post.
            try{await pendingDraft;}catch{}
            await Task.Run(()=>{db.SaveDocument(copy);db.ClearDraft(copy.Id);});
            // busy is cleared before DialogResult is set, because setting DialogResult closes the
            // dialog and OnClosing cancels while busy. saved lets that close pass.
            doc=copy;saved=true;busy=false;DialogResult=true;
        }
        catch(Exception ex)
        {
            // Validation and database errors both end here, and the window stays open.
            message.Text=ex.Message;
        }
        finally
        {
            busy=false;
            actions.IsEnabled=true;
        }
    }
    async Task DraftClose()
    {
        if(busy)return;busy=true;actions.IsEnabled=false;
        try
        {
            var copy=Read();try{await pendingDraft;}catch{}
            // Clearing dirty and busy before Close lets OnClosing allow the close without asking
            // again.
            await Task.Run(()=>db.SaveDraft(copy));dirty=false;busy=false;Close();
        }
        catch(Exception ex)
        {
            message.Text=ex.Message;
        }
        finally
        {
            busy=false;
            actions.IsEnabled=true;
        }
    }
    /// <summary>
    /// An async void handler can only cancel before its first await. So it cancels first, then
    /// stores the draft and calls Close again with allowClose set.
    /// </summary>
    async void OnClosing(object? s,System.ComponentModel.CancelEventArgs e)
    {
        // Order matters: already saved or released windows close, a busy window refuses, and a
        // window with no edits closes.
        if(allowClose||saved)return;if(busy){e.Cancel=true;return;}if(!dirty)return;
        e.Cancel=true;
        // Declining leaves the window open, since the close is already cancelled.
        if(!Ui.Confirm(this,"Belge henüz stok ve hesaplara işlenmedi. Son değişiklikler taslak olarak saklanıp pencere kapatılsın mı?"))
            return;
        busy=true;draftTimer.Stop();actions.IsEnabled=false;
        try
        {
            var copy=Read();try{await pendingDraft;}catch{}
            await Task.Run(()=>db.SaveDraft(copy));allowClose=true;busy=false;Close();
        }
        catch(Exception ex)
        {
            message.Text="Taslak kaydedilemedi: "+ex.Message;
        }
        finally
        {
            busy=false;
            actions.IsEnabled=true;
        }
    }
    /// <summary>
    /// Assigned by BuildPayment, which the constructor calls before any reader runs.
    /// </summary>
    CheckBox paid=null!;ComboBox account=null!;TextBox paidAmount=null!;
    void BuildPayment(Panel top)
    {
        var settings=db.ReadSettings();
        var box=new WrapPanel{Margin=new(0,4,0,8)};
        paid=new CheckBox{Content="Bu belgeyle birlikte ödeme / tahsilat kaydet",IsChecked=doc.Payment.Enabled,VerticalAlignment=VerticalAlignment.Center,Margin=new(0,0,10,4)};
        account=new ComboBox{ItemsSource=db.MoneyAccounts(),DisplayMemberPath="Name",SelectedValuePath="Id",SelectedValue=doc.Payment.AccountId,Width=160,Margin=new(0,0,10,4)};
        // A null Amount shows as an empty box, which the tooltip explains means the whole
        // document.
        paidAmount=new TextBox{Text=doc.Payment.Amount is {} amount?N.Qty(amount):"",Width=130,ToolTip="Ödenen TL tutarı. Boş bırakırsanız belgenin tamamı ödenir.",Margin=new(0,0,10,4)};
        box.Children.Add(paid);box.Children.Add(account);box.Children.Add(paidAmount);
        box.Children.Add(Ui.Text("TL · boşsa tamamı. Hesap seçilmediyse tam ödeme zorunludur.",11));
        top.Children.Add(box);
        // With payment accounts turned off, a document paying into "cash" hides the account
        // choice.
        if(!settings.PaymentAccounts && doc.Payment.AccountId=="cash")account.Visibility=Visibility.Collapsed;
        void ShowPayment()
        {
            // The payment row applies only to finance types; switching to a stock-only type also
            // unchecks payment.
            bool finance=(type.SelectedItem as MovementType)?.Finance!=0;
            box.Visibility=finance?Visibility.Visible:Visibility.Collapsed;
            if(!finance)paid.IsChecked=false;
        }
        type.SelectionChanged+=(_,_)=>ShowPayment();
        ShowPayment();
        // Handlers are attached after the first ShowPayment, so its initial uncheck does not mark
        // the window dirty.
        paid.Checked+=(_,_)=>Changed();paid.Unchecked+=(_,_)=>Changed();
        account.SelectionChanged+=(_,_)=>Changed();
        paidAmount.TextChanged+=(_,_)=>Changed();
    }
    void ReadPayment()
    {
        // An empty amount becomes null (the whole document), and no selected account becomes
        // "cash". N.Parse may throw, which Read's callers report.
        doc.Payment=new Settlement
        {
            Enabled=paid.IsChecked==true,
            AccountId=account.SelectedValue?.ToString()??"cash",
            Amount=string.IsNullOrWhiteSpace(paidAmount.Text)?null:N.Parse(paidAmount.Text)
        };
    }

    /// <summary>
    /// Shows a modal line form whose fields depend on settings and product tracking, then writes
    /// the values into l in OnSave. split is non-null only when an automatic stock suggestion was
    /// accepted. It returns true only when the form's dialog result is true.
    /// </summary>
    bool EditLine(Line l,decimal stock,out List<Line>? split)
    {
        var p=db.GetProduct(l.ProductId)??throw new InvalidOperationException("Ürün bulunamadı.");var settings=db.ReadSettings();
        var f=new FormWindow("Ürün satırı",620,800){Owner=this};f.Message.Text=$"Toplam stok: {N.Qty(stock)} {l.Unit}. Çıkış yaparken doğru depo / raf / lotu seçin.";
        var name=f.Input("Ürün / açıklama",l.Name);var qty=f.Input("Miktar · "+l.Unit,N.Qty(l.Quantity));
        var price=f.Input("Birim fiyat · "+currency.Text+" · sıfır olabilir",N.Qty(l.Price));
        var discount=f.Input("İskonto (%)",N.Qty(l.Discount));
        var tax=f.Input("KDV (%)",N.Qty(l.Tax));
        var extra=f.Input("Ek gider · satır toplamı, iskontoya dahil değil",N.Qty(l.Extra));
        var included=f.Check("Girilen birim fiyat KDV dahil",l.TaxIncluded);
        // Must follow the quantity, price, tax and included fields, because AddLineOptions
        // rewrites their text and reads them. The returned action runs only at save.
        var readOptions=AddLineOptions(f,p,l,qty,price,tax,included);
        var warehouse=new ComboBox{ItemsSource=db.Warehouses(false),DisplayMemberPath="Name",SelectedValuePath="Id",SelectedValue=l.WarehouseId};
        // Location fields also appear when the line already carries non-default location data, so
        // existing values are not hidden.
        bool showLocation=settings.Warehouses||settings.Tracking||p.Tracking!="Yok"||p.TrackExpiry||l.WarehouseId!="main"||l.Shelf.Length>0;
        TextBox? shelf=null,lot=null,serial=null;DatePicker? expiry=null;
        if(showLocation)
        {
            f.Field("Depo",warehouse);shelf=f.Input("Raf",l.Shelf);
            if(settings.Tracking||p.Tracking!="Yok"||l.Lot.Length>0||l.Serial.Length>0)
            {
                lot=f.Input("Lot numarası",l.Lot);serial=f.Input("Seri numarası · seri ürününde miktar 1",l.Serial);
            }
            if(settings.Tracking||p.TrackExpiry||l.Expiry!=null)expiry=f.Date("Son kullanma tarihi",l.Expiry);
            f.Fields.Children.Add(Ui.Button("Mevcut stoktan depo / lot / seri seç",(_,_)=>
            {
                // Loads up to 5001 bins to detect more than 5000, then pages 50 at a time in
                // memory. For example, page 2 shows items 100 to 149.
                var bin=new Picker<StockBin>(f,"Stok konumu seç",async(q,page)=>{var items=await Task.Run(()=>db.StockBins(p.Id,"",q,5001));if(items.Count>5000)throw new InvalidOperationException("Çok fazla stok satırı var. Lot veya seriyle aramayı daraltın.");return new Page<StockBin>(items.Skip(page*50).Take(50).ToList(),items.Count,page,50);},new[]{("Konum","Label",-2.0),("Son kullanma","ExpiryText",120.0)}).Pick();
                if(bin==null)return;warehouse.SelectedValue=bin.WarehouseId;shelf.Text=bin.Shelf;if(lot!=null)lot.Text=bin.Lot;if(serial!=null)serial.Text=bin.Serial;if(expiry!=null)expiry.SelectedDate=bin.Expiry;
            },false));
        }
        // Only customer returns ask for the cost of stock coming back, defaulting to the line's
        // ReturnCost or else the buy price.
        TextBox? cost=null;if((type.SelectedValue as string)=="customer-return")cost=f.Input("İadede stok birim maliyeti · TL",N.Qty(l.ReturnCost??p.Buy));
        if(l.SourceLineId.Length>0) // Return lines cannot change source or price.
        {
            name.IsReadOnly=true;price.IsReadOnly=true;extra.IsReadOnly=true;
            discount.IsReadOnly=true;tax.IsReadOnly=true;included.IsEnabled=false;
            if(lot!=null)lot.IsReadOnly=true;
            if(serial!=null)serial.IsReadOnly=true;
            if(expiry!=null)expiry.IsEnabled=false;
        }
        // Offered only for outgoing stock types (Stock == -1), for documents that are not linked
        // returns, and when the picking method is not "Elle".
        CheckBox? automatic=(type.SelectedItem as MovementType)?.Stock==-1&&doc.ReturnOf.Length==0&&settings.PickingMethod!="Elle"?f.Check(settings.PickingMethod+" ile uygun stok konumlarını öner · seçili depoda, kaydederken onayıma sun",false):null;
        List<Line>? suggested=null;
        f.OnSave=async()=>{
            // readOptions runs after quantity and price are parsed, because it may overwrite
            // l.Quantity and l.Price with base-unit values.
            l.Name=name.Text;l.Quantity=N.Parse(qty.Text);l.Price=string.IsNullOrWhiteSpace(price.Text)?0:N.Parse(price.Text);l.Discount=N.Percent(discount.Text,"İskonto");l.Tax=N.Percent(tax.Text,"KDV");l.TaxIncluded=included.IsChecked==true;l.Extra=N.Parse(extra.Text);readOptions();l.WarehouseId=warehouse.SelectedValue?.ToString()??l.WarehouseId;l.Shelf=shelf?.Text.Trim()??l.Shelf;l.Lot=lot?.Text.Trim()??l.Lot;l.Serial=serial?.Text.Trim()??l.Serial;if(expiry!=null)l.Expiry=expiry.SelectedDate;if(cost!=null)l.ReturnCost=N.Parse(cost.Text);
            if(l.Quantity<=0||l.Price<0)throw new InvalidOperationException("Miktar pozitif, fiyat sıfır veya pozitif olmalı.");N.Q(l.Quantity);N.Q(l.Price);
            if(automatic?.IsChecked==true)
            {
                var when=date.SelectedDate??throw new InvalidOperationException("İşlem tarihi seçin.");
                // Copies of every other line, compared by Id, go to SuggestStock along with this
                // line.
                var existing=doc.Lines.Where(x=>x.Id!=l.Id).Select(x=>x.Copy()).ToList();
                var result=await Task.Run(()=>db.SuggestStock(l,when,settings.PickingMethod,doc.Id,existing));
                // A document is capped at 1000 lines. For example, 995 existing plus 8 suggested
                // is refused.
                if(existing.Count+result.Count>1000)throw new InvalidOperationException("Belge 1000 kalemi aşar. Miktarı azaltın.");
                // The confirmation previews at most 15 locations, with an ellipsis for the rest.
                string list=string.Join("\n",result.Take(15).Select(x=>$"{x.Lot} {x.Serial} · {x.Shelf} · {N.Qty(x.Quantity)} {x.Unit} · {x.Expiry:dd.MM.yyyy}"));
                // Declining throws, so OnSave does not finish and suggested stays null.
                if(!Ui.Confirm(f,settings.PickingMethod+" önerisi:\n"+list+(result.Count>15?"\n…":"")+"\nBu konumlar belgeye eklensin mi?"))
                    throw new InvalidOperationException("Öneri uygulanmadı. Alanları değiştirebilir veya vazgeçebilirsiniz.");
                suggested=result;
            }
            else
            {
                // Tracking rules are checked only for manual entry; the suggestion path skips
                // them.
                if(p.Tracking=="Seri"&&(l.Quantity!=1||l.Serial.Length==0))throw new InvalidOperationException("Seri takipli ürün için bir seri numarası girin ve miktarı 1 yapın.");
                if(p.Tracking=="Lot"&&l.Lot.Length==0)throw new InvalidOperationException("Lot numarası girin.");
                if(p.TrackExpiry&&l.Expiry==null)throw new InvalidOperationException("Son kullanma tarihini seçin.");
            }
        };
        bool ok=f.ShowDialog()==true;
        // split is read after the dialog closes, so it holds whatever the last completed OnSave
        // set.
        split=suggested;
        return ok;
    }
    async Task Discard()
    {
        // Only the draft is removed; a posted document stays as it is, and the form is not read or
        // validated.
        if(busy||!Ui.Confirm(this,"Bu penceredeki kaydedilmemiş değişiklikler ve bu taslak silinsin mi? Daha önce işlenmiş belge değişmez."))
            return;
        busy=true;draftTimer.Stop();actions.IsEnabled=false;
        try
        {
            // The queued draft write finishes first, so it cannot recreate the draft after
            // ClearDraft.
            try{await pendingDraft;}catch{}
            await Task.Run(()=>db.ClearDraft(doc.Id));
            // allowClose and cleared busy let OnClosing pass without asking.
            dirty=false;allowClose=true;busy=false;Close();
        }
        catch(Exception ex)
        {
            message.Text=ex.Message;
        }
        finally
        {
            busy=false;
            actions.IsEnabled=true;
        }
    }

    /// <summary>
    /// Adds unit and price-list pickers for lines that are not from a return, and returns an action
    /// that writes the chosen unit into line at save. original keeps the values from before the
    /// dialog opened.
    /// </summary>
    Action AddLineOptions(FormWindow form,Product product,Line line,TextBox quantity,TextBox price,TextBox tax,CheckBox included)
    {
        var original=line.Copy();
        var rules=db.UnitRules(product.Id);
        var priceRules=db.PriceRules(product.Id);
        ComboBox? unit=null;
        // A line entered in another unit reopens with that unit's quantity and price, replacing
        // the base values EditLine filled in.
        string initialQuantity=N.Qty(line.InputUnit.Length>0?line.InputQuantity:line.Quantity);
        quantity.Text=initialQuantity;
        price.Text=N.Qty(line.InputUnit.Length>0?line.InputPrice:line.Price);
        if(line.SourceLineId.Length==0)
        {
            if(db.ReadSettings().UnitConversions||line.InputUnit.Length>0)
            {
                if(line.InputUnit.Length>0)
                {
                    // The line's stored unit and factor replace any current rule with that name,
                    // so reopening shows the factor the line was made with.
                    rules.RemoveAll(u=>u.Name==line.InputUnit);
                    rules.Add(new(product.Id,line.InputUnit,line.UnitFactor));
                }
                unit=new ComboBox
                {
                    ItemsSource=new[] { new UnitRule(product.Id,product.Unit,1) }.Concat(rules).ToList(),
                    DisplayMemberPath="Name",
                    SelectedValuePath="Name",
                    SelectedValue= line.InputUnit.Length>0?line.InputUnit:product.Unit
                };
                form.Field("İşlem birimi · stok ana birimle tutulur",unit);
                var conversion=Ui.Note(line.ConversionText);
                form.Fields.Children.Add(conversion);
                unit.SelectionChanged+=(_,_)=>
                {
                    if(unit.SelectedItem is UnitRule u)conversion.Text=$"1 {u.Name} = {N.Qty(u.Factor)} {product.Unit}. Miktarı ve fiyatı seçtiğiniz birime göre kontrol edin.";
                };
            }
        }
        if(line.SourceLineId.Length==0 && db.ReadSettings().PriceLists && priceRules.Count>0)
        {
            var list=new ComboBox{ItemsSource=priceRules,DisplayMemberPath="Name"};
            form.Field("Kayıtlı fiyat seç · seçmeden mevcut fiyat korunur",list);
            list.SelectionChanged+=(_,_)=>
            {
                try
                {
                    if(list.SelectedItem is PriceRule r)
                    {
                        var factor=(unit?.SelectedItem as UnitRule)?.Factor??1;
                        // The price is rule price × unit factor ÷ rate, with tax added when prices
                        // include it. For example, 10 × 12 ÷ 1 at 20% gives 144. A bad or zero
                        // rate shows in the form message.
                        var value=r.Price*factor/N.Parse(rate.Text);
                        if(included.IsChecked==true)value*=1+N.Percent(tax.Text,"KDV")/100m;
                        price.Text=N.Qty(decimal.Round(value,4,MidpointRounding.AwayFromZero));
                    }
                }
                catch(Exception x){form.Message.Text=x.Message;}
            };
        }
        return()=>
        {
            // Return lines never keep a conversion.
            if(line.SourceLineId.Length>0)
            {
                line.ClearConversion();
                return;
            }
            var selected=unit?.SelectedItem as UnitRule;
            if(selected==null||selected.Name==product.Unit)
            {
                line.ClearConversion();
                return;
            }
            decimal enteredPrice=N.Parse(price.Text);
            // When unit, factor and quantity text are unchanged, the original base quantity is
            // kept rather than recomputed. The base price is the entered price ÷ factor, for
            // example 144 per 12 gives 12.0000.
            if(original.InputUnit==selected.Name&&original.UnitFactor==selected.Factor&&quantity.Text==initialQuantity)
            {
                line.Quantity=original.Quantity;
                line.InputUnit=selected.Name;
                line.UnitFactor=selected.Factor;
                line.InputPrice=enteredPrice;
                line.Price=decimal.Round(enteredPrice/selected.Factor,4,MidpointRounding.AwayFromZero);
            }
            else line.ConvertUnit(selected.Name,selected.Factor,N.Parse(quantity.Text),enteredPrice);
        };
    }
    void AddV4LineTools(Panel tools)
    {
        tools.Children.Add(GridPreferences.Attach(db,"document-lines",lines,this));
        // Manual picking ("Elle") gets no suggestion button.
        if(db.ReadSettings().PickingMethod!="Elle")
        {
            tools.Children.Add(Ui.Button("FIFO / FEFO öner",async(_,_)=>
            {
                if(busy)return;
                try
                {
                    // Only outgoing stock on documents that are not linked returns can be split
                    // into suggested locations.
                    if((type.SelectedItem as MovementType)?.Stock!=-1||doc.ReturnOf.Length>0)
                        throw new InvalidOperationException("Otomatik lot önerisi stok çıkışı ve satışta kullanılır. Bağlı iadede asıl lot korunur.");
                    if(lines.SelectedItem is not Line l)throw new InvalidOperationException("Önce lotlara dağıtmak istediğiniz ürün satırını seçin.");
                    var when=date.SelectedDate??throw new InvalidOperationException("İşlem tarihi seçin.");
                    var method=db.ReadSettings().PickingMethod;
                    // Other lines are compared by reference here, unlike the Id comparison in
                    // EditLine.
                    var existing=doc.Lines.Where(x=>!ReferenceEquals(x,l)).Select(x=>x.Copy()).ToList();
                    busy=true;
                    tools.IsEnabled=false;
                    var result=await Task.Run(()=>db.SuggestStock(l,when,method,doc.Id,existing));
                    string list=string.Join("\n",result.Take(15).Select(x=>$"{x.Lot} {x.Serial} · {x.Shelf} · {N.Qty(x.Quantity)} {x.Unit} · {x.Expiry:dd.MM.yyyy}"));
                    // Declining returns with nothing changed; finally still clears busy and
                    // re-enables the tools.
                    if(!Ui.Confirm(this,method+" önerisi:\n"+list+(result.Count>15?"\n…":"")+"\nSeçili satır bu konumlara dağıtılsın mı?"))return;
                    // Count - 1 because the selected line is replaced by the result.
                    if(doc.Lines.Count-1+result.Count>1000)throw new InvalidOperationException("Belge 1000 kalemi aşar. Miktarı azaltın.");
                    int index=doc.Lines.IndexOf(l);doc.Lines.RemoveAt(index);doc.Lines.InsertRange(index,result);Changed();
                }
                catch(Exception ex){message.Text=ex.Message;}
                finally{busy=false;tools.IsEnabled=true;}
            },false));
        }
    }
}
