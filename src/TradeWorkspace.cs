/*
 * Lists trade records with a search box, a kind selector, a date range, paging and a toolbar of
 * actions. Every filter change resets the page to 0, stores the filters under the "trade-list"
 * view key and calls Load. Load queries on a background thread and drops any result whose
 * generation number is no longer current, so only the newest request fills the grid. A shared busy
 * flag plus disabling the toolbar keeps actions from overlapping, and the stored preferences
 * restore the filters when the control is built.
 */
namespace StokDepo;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

public sealed class TradeWorkspace:UserControl
{
    /// <summary>
    /// generation is bumped by every Load and on Unloaded to invalidate older queries. from, to and
    /// page hold the active date range and the zero-based page.
    /// </summary>
    readonly Database db;readonly Window owner;readonly DataGrid grid;readonly ComboBox kind;readonly TextBlock status=Ui.Note("");readonly TextBox search=new(){Width=235,ToolTip="Numara, proje, firma veya malzeme ara"};readonly DispatcherTimer timer=new(){Interval=TimeSpan.FromMilliseconds(250)};DateTime? from,to;int page;long generation;bool busy;
    public TradeWorkspace(Database database,Window parent){db=database;owner=parent;var settings=db.ReadSettings();
        var root=new DockPanel();Content=root;
        var top=new StackPanel();var topScroll=new ScrollViewer{Content=top,MaxHeight=270,VerticalScrollBarVisibility=ScrollBarVisibility.Auto};
        DockPanel.SetDock(topScroll,Dock.Top);root.Children.Add(topScroll);
        top.Children.Add(Ui.Text("Teklifler ve siparişler",26,true));
        top.Children.Add(Ui.Note("Kaydı seçip Aç / ayrıntılar'a basın veya satıra çift tıklayın. Gelen fiyatlar için satın alma talebini seçip Firma fiyatları / karşılaştır'ı kullanın. Deneme süresi devam ederken bu özellikler kullanılabilir."));
        var kinds=new List<string>{"Tüm kayıtlar"};if(settings.SalesQuotes)kinds.AddRange(["Satış teklifi","Satış siparişi"]);if(settings.Purchasing)kinds.AddRange(["Satın alma talebi","Alış siparişi"]);
        kinds.Add("Malzeme şablonu");
        // Kinds switched off in settings are still offered when records of that kind exist, so old
        // data stays filterable. This costs one query per such kind, run synchronously here.
        kinds.AddRange(new[]{"Satış teklifi","Satış siparişi","Satın alma talebi","Alış siparişi"}.Where(k=>!kinds.Contains(k)&&db.TradeFiles(k,"",0,null,null).Count>0));
        kind=Ui.Combo(kinds,"Tüm kayıtlar",false);kind.Width=200;
        var filters=new WrapPanel();
        filters.Children.Add(search);filters.Children.Add(kind);
        top.Children.Add(filters);
        var dates=new RecordFilterBar(owner,async f=>{from=f.From;to=f.To;page=0;SaveFilter();await Load();},null,false);
        top.Children.Add(new Expander{Header="Tarih aralığı",Content=dates});
        grid=Ui.Grid(("Numara","Number",140),("Tür","Kind",150),("Başlık","Title",-2),("Firma","PartyName",-1),("Proje","Project",130),("Tarih","DateText",100),("Tutar","TotalText",130),("Durum","StateText",130));
        var tools=new WrapPanel();top.Children.Add(tools);
        // Creating and copying need both write permission and an active trial, while the other
        // actions stay enabled.
        bool writable=db.Session.CanWrite&&db.Trial.Active;
        // Each toolbar action ignores clicks while another runs and disables the toolbar.
        // Exceptions, including "nothing selected", go to the status line and an error dialog, and
        // the finally block always re-enables the toolbar.
        Action<string,Func<Task>,bool>add=(t,action,allowed)=>{var b=Ui.Button(t,async (_,_)=>{if(busy)return;busy=true;tools.IsEnabled=false;try{await action();}catch(Exception ex){status.Text=ex.Message;Ui.Error(owner,ex);}finally{busy=false;tools.IsEnabled=true;}},false);b.IsEnabled=allowed;tools.Children.Add(b);};
        add("+ Yeni teklif / talep",AddNew,writable);
        add("Aç / ayrıntılar",()=>OpenReview(),true);
        // Double-click and Enter bypass the toolbar buttons, so they repeat the same busy guard
        // here.
        async Task OpenSelected(){if(busy||grid.SelectedItem==null)return;busy=true;tools.IsEnabled=false;try{await OpenReview();}catch(Exception ex){status.Text=ex.Message;Ui.Error(owner,ex);}finally{busy=false;tools.IsEnabled=true;}}
        // Only double-clicks landing inside a row open a record; clicks on headers or empty space
        // are ignored.
        grid.MouseDoubleClick+=async(_,e)=>{if(grid.ContainerFromElement(e.OriginalSource as DependencyObject) is DataGridRow)await OpenSelected();};
        // Marking Enter as handled stops the grid's own Enter navigation before the record opens.
        grid.PreviewKeyDown+=async(_,e)=>{if(e.Key==Key.Enter&&grid.SelectedItem!=null){e.Handled=true;await OpenSelected();}};
        add("Firma fiyatları / karşılaştır",async()=>{var f=Selected();if(f.Kind!="Satın alma talebi")throw new InvalidOperationException("Firma karşılaştırması için Satın alma talebi türündeki kaydı seçin. Satış teklifinde müşteri fiyatları doğrudan satırlara girilir.");new VendorComparisonWindow(db,f.Id){Owner=owner}.ShowDialog();await Load();},true);
        add("Kopyala / şablondan oluştur",Copy,writable);
        add("PDF / yazdır",()=>{new OutputWindow(db.ReadSettings(),TradeOutputs.External(Selected()),"Stok-Depo-Rapor"){Owner=owner}.ShowDialog();return Task.CompletedTask;},true);
        add("Terminler",()=>{new TradeRemindersWindow(db){Owner=owner}.ShowDialog();return Task.CompletedTask;},true);
        add("Filtreleri temizle",ClearFilters,true);
        tools.Children.Add(GridPreferences.Attach(db,"trade-list",grid,owner));
        var pager=new WrapPanel();
        // Previous is clamped at page 0. Next increments freely, and Load then adopts whatever
        // page number the query reports.
        pager.Children.Add(Ui.Button("‹ Önceki",async(_,_)=>{page=Math.Max(0,page-1);await Load();},false));
        pager.Children.Add(Ui.Button("Sonraki ›",async(_,_)=>{page++;await Load();},false));
        pager.Children.Add(status);DockPanel.SetDock(pager,Dock.Bottom);root.Children.Add(pager);
        root.Children.Add(grid);
        // These values are restored before the TextChanged and SelectionChanged handlers are
        // attached, so restoring triggers no load. The first load comes from Loaded.
        var pref=db.ViewSettings("trade-list");search.Text=pref.Search;from=pref.Filter.From;to=pref.Filter.To;
        dates.From.SelectedDate=from;dates.To.SelectedDate=to;
        if(kinds.Contains(pref.Filter.Kind))kind.SelectedItem=pref.Filter.Kind;
        // Typing restarts the 250 ms timer on each keystroke, so saving and loading happen once,
        // after the user pauses.
        timer.Tick+=async(_,_)=>{timer.Stop();SaveFilter();await Load();};
        search.TextChanged+=(_,_)=>{page=0;timer.Stop();timer.Start();};
        kind.SelectionChanged+=async(_,_)=>{page=0;SaveFilter();await Load();};
        Loaded+=async(_,_)=>await Load();Unloaded+=(_,_)=>{generation++;timer.Stop();};
        // Clearing the text and kind can raise their own change handlers and extra loads. The
        // generation check keeps only the last result.
        async Task ClearFilters(){search.Text="";kind.SelectedIndex=0;from=to=null;
            dates.From.SelectedDate=null;dates.To.SelectedDate=null;
            page=0;SaveFilter();await Load();}
    }
    /// <summary>
    /// A failed save is only shown in the status line and does not stop loading.
    /// </summary>
    void SaveFilter(){try{db.SaveViewSettings("trade-list",p=>{p.Search=search.Text;p.Filter=new(from,to,kind.SelectedItem as string??"","all");});}catch(Exception ex){status.Text=ex.Message;}}
    async Task Load(){
        long version=++generation;
        // The filters are copied before the await so edits made meanwhile cannot change this
        // query. The all-records entry is sent as an empty kind.
        string k=kind.SelectedItem is string v&&v!="Tüm kayıtlar"?v:"",q=search.Text;DateTime? start=from,end=to;int current=page;
        try{
            // Lifted comparison on nullable dates is false when either date is null, so this check
            // applies only when both are set.
            if(start>end)throw new InvalidOperationException("Başlangıç tarihi bitişten sonra olamaz.");
            var result=await Task.Run(()=>db.TradeFiles(k,q,current,start,end));
            if(version!=generation)return;
            grid.ItemsSource=result.Rows;page=result.Number;
            // For example, 12 rows on page index 0 with a search term give "12 kayıt · Sayfa 1 ·
            // Filtre etkin".
            status.Text=$"{result.Count} kayıt · Sayfa {page+1}"+((q.Length>0||start!=null||end!=null||k.Length>0)?" · Filtre etkin":"")+(result.Count==0?" · Yeni teklif / talep ile başlayın.":"");
        }catch(Exception ex){if(version==generation)status.Text=ex.Message;}
    }
    TradeFile Selected()=>grid.SelectedItem as TradeFile??throw new InvalidOperationException("Önce listeden bir kayıt seçin. Liste boşsa Yeni teklif / talep ile başlayın.");
    /// <summary>
    /// The form only picks the kind, and its save does nothing. kinds[0] always exists because the
    /// template entry is always added. The list reloads only if the editor reports success.
    /// </summary>
    async Task AddNew(){var kinds=new List<string>();if(db.ReadSettings().SalesQuotes)kinds.Add("Satış teklifi");if(db.ReadSettings().Purchasing)kinds.Add("Satın alma talebi");kinds.Add("Malzeme şablonu");var f=new FormWindow("Yeni kayıt",480,310){Owner=owner};var choice=f.Select("Ne hazırlayacaksınız?",kinds,kinds[0],false);f.OnSave=()=>Task.CompletedTask;if(f.ShowDialog()==true&&new TradeEditor(db,new TradeFile{Kind=choice.Text}){Owner=owner}.ShowDialog()==true)await Load();}
    /// <summary>
    /// Copying a template produces a purchase request when purchasing is enabled, otherwise a sales
    /// quote. Other kinds pass null and keep their own kind.
    /// </summary>
    async Task Copy(){var selected=Selected();string? type=selected.Kind=="Malzeme şablonu"?(db.ReadSettings().Purchasing?"Satın alma talebi":"Satış teklifi"):null;var f=await Task.Run(()=>db.CopyTrade(selected.Id,type));if(new TradeEditor(db,f){Owner=owner}.ShowDialog()==true)await Load();}
    async Task OpenReview(){
        string id=Selected().Id;
        var f=await Task.Run(()=>db.GetTrade(id))??throw new InvalidOperationException("Kayıt bulunamadı.");
        // The list reloads after the review dialog closes, whatever its result.
        new TradeReviewWindow(db,f){Owner=owner}.ShowDialog();await Load();
    }
}
