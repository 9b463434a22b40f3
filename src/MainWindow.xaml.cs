/*
 * Main window of a stock and accounting desktop app: a left-hand navigation list switches the
 * Workspace between sections. Each section is either a dedicated page (overview, reports,
 * settings), a dialog or embedded workspace, or a generic list page filled by LoadRows. Shared
 * fields tie the async work together: generation invalidates loads that are still in flight when
 * the user navigates away or closes the window, and busy serialises write/print actions through
 * Run and blocks closing while one is running. Feature settings decide which navigation buttons,
 * overview cards and section tools appear.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace StokDepo;

public partial class MainWindow : Window
{
    /// <summary>
    /// The constructor seeds the section, filter and timer fields, then loads the XAML, fits the
    /// window to the screen, builds the navigation and wires the timer and window events.
    /// </summary>
    public MainWindow(Database database)
    {
        section="Özet";search="";
        searchDelay=new(){Interval=TimeSpan.FromMilliseconds(250)};
        licenseTimer=new(){Interval=TimeSpan.FromMinutes(5)};
        listFilter=new(null,null,"","all");
        db=database;InitializeComponent();
        // Clamp the designed size to the work area, then keep the minimum size no larger than the
        // clamped size, so a small screen never forces a window bigger than itself.
        Width=Math.Min(Width,SystemParameters.WorkArea.Width);
        Height=Math.Min(Height,SystemParameters.WorkArea.Height);
        MinWidth=Math.Min(MinWidth,Width);
        MinHeight=Math.Min(MinHeight,Height);
        CompanyLabel.Text=db.ReadSettings().Company;UserLabel.Text=db.Session.Name+" · "+db.Session.Role;
        // An active license shows its summary; otherwise the trial label is shown.
        TrialLabel.Text=db.License.Active ? db.License.Summary : db.Trial.Label;
        foreach(var name in new[]{"Özet","Ürünler","Alış / satış","Hızlı satış","Teklifler ve siparişler","Müşteriler ve tedarikçiler","Kasa ve borçlar","Raporlar","İşletmem ve ayarlar","Paketler ve ödeme"}){
            // "Paketler ve ödeme" opens the payment flow instead of navigating, so the current
            // section and its page stay as they were.
            var button=Ui.Button(name,async(_,_)=>{if(name=="Paketler ve ödeme")await OpenPayment();else await Navigate(name);});
            button.HorizontalContentAlignment=HorizontalAlignment.Left;button.Background=Brushes.Transparent;button.Foreground=Ui.Brush("#D5E2E5");button.BorderThickness=new(0);button.Padding=new(10,13,10,13);Navigation.Children.Add(button);
        }
        UpdateV4Navigation();
        // Debounce timer: each tick stops the timer first so rows load once per 250 ms pause, not
        // repeatedly.
        searchDelay.Tick+=async(_,_)=>{searchDelay.Stop();await LoadRows();};
        // The overview is shown first, then the license is checked and re-checked by the
        // five-minute timer; update checks are skipped in testing mode.
        Loaded+=async(_,_)=>{await Navigate("Özet");CheckLicense();licenseTimer.Start();if(!db.IsTesting)CheckUpdates(false);};
        licenseTimer.Tick+=async(_,_)=>await CheckLicense();
        // Closing is refused while busy is set, so a save or print started through Run cannot be
        // cut off.
        Closing+=(_,e)=>{if(busy){e.Cancel=true;Notify("Kayıt veya çıktı işlemi tamamlandıktan sonra pencereyi kapatabilirsiniz.");}};
        // Bumping generation makes any overview or reminder load still awaiting discard its result
        // instead of touching a closed window.
        Closed+=(_,_)=>{generation++;searchDelay.Stop();licenseTimer.Stop();updater?.Dispose();db.Trial.Save();};
    }
    public void Notify(string message)=>Status.Text=message;
    /// <summary>
    /// Runs one user action at a time. A second call while busy only shows a wait message.
    /// Exceptions are reported and turned into a failure status, and busy is always cleared.
    /// </summary>
    private async Task Run(Func<Task> action,string success="İşlem tamamlandı.")
    {
        if(busy){Notify("İşlem sürüyor. Tamamlanmasını bekleyin.");return;}busy=true;
        // An empty success text suppresses the status message; loadFailed adds a warning not to
        // save again when the list refresh failed.
        try{await action();if(success.Length>0)Notify(success+(loadFailed?" Liste yenilenemedi; yeniden kayıt yapmayın, listeyi yenileyin.":""));}
        catch(Exception ex){Ui.Error(this,ex);Notify("İşlem tamamlanamadı; kayıtlarınızı kontrol edin.");}
        finally{busy=false;}
    }
    private async Task Navigate(string name)
    {
        // Every navigation invalidates earlier async loads and resets paging, search and filters,
        // so each section starts clean.
        generation++;searchDelay.Stop();Notify("Hazır");section=name;page=0;search="";listFilter=new(null,null,"","all");Workspace.Children.Clear();table=null;
        foreach(var button in Navigation.Children.OfType<Button>())button.Background=button.Content.ToString()==name?Ui.Brush("#24505C"):Brushes.Transparent;
        try{
        // After the quick-sale dialog closes, the window returns to the overview first, because
        // Navigate resets the status to "Hazır" and would otherwise overwrite the sale
        // confirmation.
        if(name=="Hızlı satış"){var window=new QuickSaleWindow(db){Owner=this};window.ShowDialog();await Navigate("Özet");if(window.Saved!=null){Notify("Satış ve tahsilat kaydedildi: "+window.Saved.Number);if(Ui.Confirm(this,"Satış kaydedildi. Belgeyi görüntülemek ister misiniz?"))await Preview(window.Saved);}return;}
        if(name=="Teklifler ve siparişler"){Workspace.Children.Add(new TradeWorkspace(db,this));return;}
        // Sections without a dedicated page fall through to the generic list page and load their
        // rows.
        if(name=="Özet"){await Overview();return;}if(name=="İşletmem ve ayarlar"){SettingsPage();return;}if(name=="Raporlar"){ReportsPage();return;}ListPage();await LoadRows();
        }catch(Exception ex){Ui.Error(this,ex);}
    }
    private DockPanel Page(string title,string subtitle)
    {
        // Replaces the workspace with a DockPanel whose header is docked on top; the caller's next
        // child fills the rest.
        var panel=new DockPanel();var header=new StackPanel();header.Children.Add(Ui.Text(title,28,true));header.Children.Add(Ui.Note(subtitle));DockPanel.SetDock(header,Dock.Top);panel.Children.Add(header);Workspace.Children.Clear();Workspace.Children.Add(panel);return panel;
    }
    private async Task Overview()
    {
        // The generation is captured before the background query; if it has changed when the query
        // returns, the page was left and nothing is drawn.
        var version=generation;var page=Page("İşletmenize genel bakış","Stok, satış ve hesaplarınız bir arada.");var body=new StackPanel();page.Children.Add(new ScrollViewer{Content=body,VerticalScrollBarVisibility=ScrollBarVisibility.Auto});body.Children.Add(Ui.Note("Özet hazırlanıyor…"));
        var data=await Task.Run(db.Overview);if(version!=generation)return;body.Children.Clear();
        // Cards reflow to two columns when narrower than 840 px, e.g. at 800 px wide, 4 cards
        // become 2×2.
        var cards=new UniformGrid{Columns=4};cards.SizeChanged+=(_,_)=>cards.Columns=cards.ActualWidth<840?2:4;
        body.Children.Add(cards);
        // Receivable and payable cards appear only when the Cari setting is on, so there are
        // either two or four cards.
        foreach(var item in new[]{("STOK DEĞERİ",N.Money(data.Inventory),db.ReadSettings().CostMethod+" maliyet"),("ÜRÜNLER",data.Products.ToString(),data.Critical+" ürün kritik seviyede"),("ALACAĞIMIZ",N.Money(data.Receivable),data.Overdue+" kaydın vadesi geçti"),("BORCUMUZ",N.Money(data.Payable),"Müşteri / tedarikçi bakiyeleri")})if(db.ReadSettings().Cari||(item.Item1!="ALACAĞIMIZ"&&item.Item1!="BORCUMUZ")){var card=Ui.Card(new StackPanel{Children={new TextBlock{Text=item.Item1,Foreground=Ui.Brush("#69818B"),FontSize=11,FontWeight=FontWeights.Bold},new TextBlock{Text=item.Item2,FontSize=25,FontWeight=FontWeights.SemiBold,Margin=new(0,12,0,8)},Ui.Text(item.Item3)}});card.Margin=new(0,0,14,14);cards.Children.Add(card);}
        // Quick actions are disabled unless the session can write and the trial is active.
        var actions=new WrapPanel{Margin=new(0,12,0,20)};body.Children.Add(actions);actions.Children.Add(Ui.Button("+ Yeni satış",async(_,_)=>await EditDocument(null,"sale"),true));actions.Children.Add(Ui.Button("+ Stok girişi",async(_,_)=>await EditDocument(null,"stock-in")));actions.Children.Add(Ui.Button("+ Ürün ekle",async(_,_)=>await EditProduct(null)));actions.IsEnabled=db.Session.CanWrite&&db.Trial.Active;
        // The drafts button is shown only when a draft exists; its label carries the full draft
        // count.
        body.Children.Add(Ui.Note("Kasa: "+N.Money(data.Cash)+" · Kaydedilmiş para hareketleri"));if(db.ReadDraft()!=null){var btn=Ui.Button("Taslaklar · "+db.Drafts().Count,async(_,_)=>await ShowDrafts());btn.IsEnabled=db.Session.CanWrite&&db.Trial.Active;body.Children.Add(btn);}
        body.Children.Add(Ui.Text("Son işlemler",20,true));
        var recent=Ui.Grid(("Belge","Number",140),("İşlem","TypeName",140),("Müşteri / tedarikçi","PartyName",-1),("Toplam","TotalText",150),("Durum","Status",120));
        recent.ItemsSource=data.Recent;recent.Height=300;recent.Margin=new(0,14,0,0);recent.MouseDoubleClick+=async(_,_)=>{if(recent.SelectedItem is Document document)await OpenDocument(document);};
        body.Children.Add(Ui.Card(recent));
        // The same version is passed down so the reminder query can also give up after a
        // navigation.
        await AddV4Overview(body,version);
        if(data.Products==0)body.Children.Add(Ui.Note("Başlamak için ürünlerinizi ekleyin veya Excel’den içeri aktarın. Sonra başlangıç stoklarını kaydedin. Kılavuzdaki örnek akış size adım adım yardımcı olur."));
    }
    private void ReportsPage()
    {
        var page=Page("Raporlar","İşletmenizin durumunu inceleyin; PDF veya Excel uyumlu dosya alın.");var body=new StackPanel();page.Children.Add(new ScrollViewer{Content=body,VerticalScrollBarVisibility=ScrollBarVisibility.Auto});
        body.Children.Add(Ui.Button("Satış ve brüt kârlılık",(_,_)=>ProfitOptions(),false));
        // Cancelling the prompt does nothing. The day count is parsed inside Run, so bad input
        // such as "abc" surfaces through Run's error handling.
        body.Children.Add(Ui.Button("Uzun süredir satılmayan ürünler",async(_,_)=>{var input=Ui.Ask(this,"Yavaş hareket eden stoklar","Kaç gündür satılmayan ürünler?","90");if(input==null)return;await Run(async()=>{if(!int.TryParse(input,out var days))throw new InvalidOperationException("Tam gün sayısı girin.");var report=await Task.Run(()=>db.SlowStockReport(days));new OutputWindow(db.ReadSettings(),report,"Stok-Depo-Rapor"){Owner=this}.ShowDialog();},"İşlem tamamlandı.");},false));
        body.Children.Add(Ui.Button("Tarihli alış / satış raporu",async(_,_)=>await Navigate("Alış / satış"),false));
        body.Children.Add(Ui.Button("Tarihli kasa / borç raporu",async(_,_)=>await Navigate("Kasa ve borçlar"),false));
        body.Children.Add(Ui.Note("Bu listelerde tarih ve işlem filtrelerini seçin, ardından Listeyi yazdır veya Dışa aktar düğmesini kullanın. Ürün hareket dökümü Ürünler’de; hesap dökümü Müşteriler ve tedarikçiler’dedir."));
        // An empty success text keeps the status line quiet after printing.
        foreach(var item in new[]{"Stok listesi","Kritik stoklar","Borç / alacak listesi","Vadesi geçen borçlar"})body.Children.Add(Ui.Button(item+" · PDF / yazdır",async(_,_)=>await Run(()=>ListReport(item,false),""),false));
        body.Children.Add(Ui.Note("Liste ekranındaki arama sonuçlarını Dışa aktar ile CSV olarak kaydedebilirsiniz. CSV dosyası Excel’de açılır. İşlem geçmişi İşletmem ve ayarlar bölümündedir."));
    }
    /// <summary>
    /// Adds section-specific tool buttons; write gates editing tools, while viewing tools stay
    /// enabled.
    /// </summary>
    private void AddV3Tools(Panel tools,bool write)
    {
        // Extended selection on the products table allows multi-row actions. Bulk price/VAT also
        // requires an admin session, and the unit, price-list and label tools depend on their
        // settings.
        if(section=="Ürünler")
        {table.SelectionMode=DataGridSelectionMode.Extended;AddV3(tools,"Stok sayımı / depolar",async()=>await OpenStockWorkspace(),true);AddV3(tools,"Arşivdeki ürünler",async()=>await OpenArchiveWindow(true),true);AddV3(tools,"Toplu fiyat / KDV",async()=>await OpenBulkPrice(),write&&db.Session.Admin);if(db.ReadSettings().UnitConversions||db.ReadSettings().PriceLists)AddV3(tools,"Birim / fiyat listeleri",async()=>await OpenProductOptions(),write);if(db.ReadSettings().Labels)AddV3(tools,"Etiket yazdır",async()=>await Labels(),true);}
        else if(section=="Kasa ve borçlar"&&db.ReadSettings().PaymentAccounts)AddV3(tools,"Hesaplar arası aktarım",async()=>await OpenMoneyTransfers(),true);
        else if(section=="Müşteriler ve tedarikçiler")AddV3(tools,"Arşivdeki hesaplar",async()=>await OpenArchiveWindow(false),true);
        else if(section=="Alış / satış"){AddV3(tools,"Taslaklar",ShowDrafts,write);AddV3(tools,"Seçili belgeden iade",async()=>await ReturnSelectedDocument(),write);}
    }
    /// <summary>
    /// Wraps the action with ActionHandler and sets the button's enabled state before adding it to
    /// the panel.
    /// </summary>
    private void AddV3(Panel tools,string text,Func<Task> action,bool enabled){var button=Ui.Button(text,ActionHandler(action));button.IsEnabled=enabled;tools.Children.Add(button);}
    /// <summary>
    /// Picking a draft reopens it as a sale document; closing without a choice just refreshes the
    /// current list.
    /// </summary>
    private async Task ShowDrafts(){var window=new DraftsWindow(db){Owner=this};window.ShowDialog();if(window.Selected!=null)await EditDocument(window.Selected,"sale");else await Refresh();}
    /// <summary>
    /// The report is built inside OnSave, so missing dates raise there and leave the form open.
    /// Dates default to the first of the current month through today, e.g. on the 17th: 1st to
    /// 17th. The output window opens only after a confirmed dialog with a built report.
    /// </summary>
    private void ProfitOptions(){var window=new FormWindow("Satış ve brüt kârlılık",560,390){Owner=this};window.Message.Text="Maliyet, iskonto, KDV, işlem kuru ve müşteri iadeleri dikkate alınır. Tahsilat ayrı gösterilir.";var from=window.Date("Başlangıç",new(DateTime.Today.Year,DateTime.Today.Month,1));var to=window.Date("Bitiş",DateTime.Today);Report?report=null;window.SaveButton.Content="Raporu hazırla";window.OnSave=async()=>{if(from.SelectedDate is not {} start)throw new InvalidOperationException("Başlangıç tarihi seçin.");if(to.SelectedDate is not {} end)throw new InvalidOperationException("Bitiş tarihi seçin.");report=await Task.Run(()=>db.ProfitReport(start,end));};if(window.ShowDialog()==true&&report!=null)new OutputWindow(db.ReadSettings(),report,"Stok-Depo-Rapor"){Owner=this}.ShowDialog();}
    /// <summary>
    /// The quotes/orders section stays visible while trade files exist, even with both features
    /// off, so existing records remain reachable.
    /// </summary>
    private void UpdateV4Navigation(){var settings=db.ReadSettings();foreach(var button in Navigation.Children.OfType<Button>()){if(button.Content.ToString()=="Teklifler ve siparişler")button.Visibility=settings.SalesQuotes||settings.Purchasing||db.TradeFiles().Count>0?Visibility.Visible:Visibility.Collapsed;if(button.Content.ToString()=="Hızlı satış")button.Visibility=settings.QuickSale?Visibility.Visible:Visibility.Collapsed;}}
    /// <summary>
    /// Adds the quote/order and quick-sale controls to the settings form and returns a deferred
    /// action that copies their values into s when the caller runs it.
    /// </summary>
    private Action AddV4Options(FormWindow f,Settings s)
    {
        f.Fields.Children.Add(Ui.Text("Teklif, sipariş ve hızlı işlemler",20,true));f.Fields.Children.Add(Ui.Note("Kullanmadığınız seçenekleri kapalı bırakın. Mevcut kayıtlar silinmez. Stok değerleme yöntemi ile FIFO / FEFO konum önerisi farklı işlevlerdir."));
        var sales=f.Check("Satış teklifleri ve siparişleri",s.SalesQuotes);var purchase=f.Check("Satın alma talepleri ve firma fiyat karşılaştırması",s.Purchasing);var projects=f.Check("Tekliflerde proje adını göster",s.Projects);var reminders=f.Check("Özette termin hatırlatmalarını göster",s.Deadlines);var warning=f.Input("Termin uyarısı · kaç gün önceden (0–365)",s.DeliveryWarningDays.ToString(),false);var pick=f.Select("Çıkışta otomatik stok konumu önerisi",["Elle","FIFO","FEFO"],s.PickingMethod,false);var reservations=f.Check("Satış siparişlerinde stok ayırmayı göster",s.Reservations);var quick=f.Check("Barkodlu hızlı satış",s.QuickSale);var units=f.Check("Ürünlerde koli / paket gibi birim dönüşümleri",s.UnitConversions);var prices=f.Check("Perakende / toptan gibi ek fiyat listeleri",s.PriceLists);
        // A non-integer warning day count throws a user-facing error; the other fields have
        // already been written to s by then.
        return()=>{s.SalesQuotes=sales.IsChecked==true;s.Purchasing=purchase.IsChecked==true;s.Projects=projects.IsChecked==true;s.Deadlines=reminders.IsChecked==true;s.PickingMethod=pick.Text;s.Reservations=reservations.IsChecked==true;s.QuickSale=quick.IsChecked==true;s.UnitConversions=units.IsChecked==true;s.PriceLists=prices.IsChecked==true;if(!int.TryParse(warning.Text,out var days))throw new InvalidOperationException("Termin uyarısını tam gün olarak yazın.");s.DeliveryWarningDays=days;};
    }
    /// <summary>
    /// Adds the optional top-of-overview notices: the inventory cost warning and, when deadlines
    /// are enabled, a reminder summary button.
    /// </summary>
    private async Task AddV4Overview(Panel body,long version)
    {
        // The cost warning is inserted before any await, so it appears even if deadlines are off
        // or the reminder load is abandoned.
        if(db.InventoryCostWarning.Length>0)body.Children.Insert(0,Ui.Note(db.InventoryCostWarning));
        var settings=db.ReadSettings();if(!settings.Deadlines)return;
        var reminders=await Task.Run(()=>db.TradeReminders(DateTime.Today,settings.DeliveryWarningDays));if(version!=generation)return;
        // Inserting at index 0 puts the reminder button above the cost warning. The label shows
        // the total and the "Gecikti" count, e.g. "5 hatırlatma · 2 gecikmiş".
        body.Children.Insert(0,Ui.Button($"Terminler · {reminders.Count} hatırlatma · {reminders.Count(x=>x.Status=="Gecikti")} gecikmiş",(_,_)=>new TradeRemindersWindow(db){Owner=this}.ShowDialog(),false));
    }
}
