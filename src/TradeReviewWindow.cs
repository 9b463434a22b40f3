/*
 * Shows one trade record (a quote, a purchase request or an order) with a header, a line grid and
 * a toolbar whose buttons depend on the record's kind and status. Build recreates the whole window
 * content from the current file. Every toolbar action goes through one wrapper that blocks
 * overlapping clicks with busy, reloads the record by Id once the action finishes and calls Build
 * again, so the buttons always match the latest status. Email, history and attachment views open
 * as modal windows owned by this one, and only the attachment view changes data.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace StokDepo;

public sealed class TradeReviewWindow : Window
{
    private readonly Database db;
    /// <summary>
    /// Replaced by a freshly loaded copy after every successful action, so each call that passes
    /// file.Revision uses the revision from the latest load.
    /// </summary>
    private TradeFile file;
    /// <summary>
    /// True while a toolbar action is awaited; it stops a second click and stops the window from
    /// closing.
    /// </summary>
    private bool busy;
    /// <summary>
    /// Starts as an empty note so it is never null. Build replaces it on each pass, and the action
    /// catch writes to whichever note is current.
    /// </summary>
    private TextBlock info = Ui.Note("");
    public TradeReviewWindow(Database database, TradeFile source)
    {
        db = database;
        file = source;
        Ui.Size(this, file.Number + " · " + file.Kind, 1130, 790);
        Build();
        // Cancels closing while an action is in flight, so the awaited reload and Build never run
        // against a closed window.
        Closing += (_,e)=>{if(busy)e.Cancel=true;};
    }
    /// <summary>
    /// Replaces Content with new controls on each call, so old buttons and their handlers are
    /// dropped with the previous tree.
    /// </summary>
    private void Build()
    {
        DockPanel root = new();
        root.Margin = new(22);
        Content = root;
        StackPanel head = new();
        head.Children.Add(Ui.Text(file.Title,25,true));
        head.Children.Add(Ui.Note(file.Number+" · "+file.Kind+" · "+file.PartyName+" · "+file.StateText+" · Revizyon "+file.Revision));
        // Header and tools share a scroll area capped at 245 pixels, so a long row of wrapped
        // buttons cannot push the grid off screen.
        var fileScroll = new ScrollViewer { Content = head, MaxHeight = 245, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        DockPanel.SetDock(fileScroll,Dock.Top);
        root.Children.Add(fileScroll);
        WrapPanel tools = new();
        head.Children.Add(tools);
        // Uses the same Kind.Contains("siparişi") test as the order block below, so the hint text
        // always matches the order action set.
        info = Ui.Note(file.Kind.Contains("siparişi")
            ? "Onay stok değiştirmez. Teslim al / sevk et ile gerçekleşen miktarı kaydedin. Yanlış teslimatı Alış / satış bölümünden iptal edince miktar yeniden açılır."
            : "PDF'ye iç notlar ve rakip firma fiyatları eklenmez. Kayıtları onaylamadan önce miktar, KDV, döviz ve tarihleri kontrol edin.");
        DockPanel.SetDock(info,Dock.Bottom);
        root.Children.Add(info);
        DataGrid grid = Ui.Grid(("Malzeme","Name",-2),("Sipariş / ihtiyaç","QuantityText",140),("Teslim","Received",85),("İptal","Canceled",85),("Kalan","RemainingText",105),("Termin","DeliveryText",105),("Tutar","TotalText",125));
        grid.ItemsSource = file.Lines;
        root.Children.Add(grid);
        // Write actions need both a writable session and an active trial. Read-only actions pass
        // true instead.
        bool allowed = db.Session.CanWrite && db.Trial.Active;
        // When the action throws, the record is not reloaded and the window is not rebuilt, and
        // the exception message appears in the info note. After a normal return, the record is
        // reloaded even when the user cancelled a prompt and nothing changed.
        void Add(string text, Func<Task> action, bool allowed = true)
        {
            Button button = Ui.Button(text, async (_,_) =>
            {
                if(busy)return;busy=true;tools.IsEnabled=false;
                // The reload runs on the thread pool, and a missing record turns into an error
                // message instead of a null file.
                try{await action();file=await Task.Run(()=>db.GetTrade(file.Id))??throw new InvalidOperationException("Kayıt bulunamadı.");Build();}
                catch(Exception exception){info.Text=exception.Message;}
                finally{busy=false;tools.IsEnabled=true;}
            },false);
            button.IsEnabled=allowed;
            tools.Children.Add(button);
        }
        // The draft check runs at click time, so the button is shown for every status but refuses
        // non-drafts with a hint to create a new revision first.
        Add("Düzenle",()=>{if(file.Status!="Taslak")throw new InvalidOperationException("Önce Yeni revizyon ile taslağa dönün.");new TradeEditor(db,file){Owner=this}.ShowDialog();return Task.CompletedTask;},allowed);
        // Not offered when the record is already a draft, cancelled, or converted to orders,
        // because those states have no approved version to reopen.
        if(file.Status!="Taslak" && file.Status!="İptal" && file.Status!="Siparişe dönüştü")Add("Yeni revizyon",async()=>{if(Ui.Confirm(this,"Kayıt taslağa alınacak. Siparişe ayrılan stok serbest kalır; yeniden onay gerekir. Devam edilsin mi?"))await Task.Run(()=>db.SetTradeStatus(file.Id,file.Revision,"Taslak"));},allowed);
        if(file.Kind=="Satış teklifi" || file.Kind=="Satın alma talebi")
        {
            if(file.Status=="Taslak")Add("Gönderildi olarak işaretle",()=>Task.Run(()=>db.SetTradeStatus(file.Id,file.Revision,"Gönderildi")),allowed);
            if(file.Kind=="Satış teklifi" && file.Status=="Gönderildi"){Add("Kabul edildi",()=>Task.Run(()=>db.SetTradeStatus(file.Id,file.Revision,"Kabul edildi")),allowed);Add("Reddedildi",()=>Task.Run(()=>db.SetTradeStatus(file.Id,file.Revision,"Reddedildi")),allowed);}
            // Vendor comparison stays enabled without write rights, since only viewing is
            // guaranteed here.
            if(file.Kind=="Satın alma talebi")Add("Firma fiyatları / karşılaştır",()=>{new VendorComparisonWindow(db,file.Id){Owner=this}.ShowDialog();return Task.CompletedTask;},true);
            Add("Sipariş oluştur",async()=>
            {
                if(!Ui.Confirm(this,"Seçimlerinizden taslak sipariş oluşturulsun mu? Bu adım stok veya borç oluşturmaz."))return;
                // A new master id is made for each conversion. The returned id list can hold
                // several orders, and its count is reported.
                string orderMasterId=N.Id();var ids=await Task.Run(()=>db.ConvertTrade(orderMasterId,file.Id,file.Revision));
                MessageBox.Show(this,$"{ids.Count} sipariş oluşturuldu. Listeden açıp onaylayın; ürün geldiğinde Teslim al / sevk et kullanın.","Siparişler hazır");
            },allowed&&file.Status!="Siparişe dönüştü" && file.Status!="İptal");
        }
        if(file.Kind.Contains("siparişi"))
        {
            // Offered only while at least one line has an empty ProductId. The user must select
            // that line in the grid before clicking.
            if(file.Lines.Any(l=>l.Amount.ProductId.Length==0))Add("Serbest malzemeyi ürüne bağla",async()=>
            {
                TradeLine line=grid.SelectedItem as TradeLine??throw new InvalidOperationException("Önce aşağıdaki listeden serbest malzemeyi seçin.");
                if(line.Amount.ProductId.Length>0)throw new InvalidOperationException("Bu malzeme zaten ürün kartına bağlı.");
                var product=CatalogForms.PickProduct(this,db);if(product==null)return;
                if(Ui.Confirm(this,line.Name+" → "+product.Name+" eşleştirilsin mi? Birimler aynı olmalı; fiyat ve miktar değişmez."))await Task.Run(()=>db.LinkTradeProduct(file.Id,file.Revision,line.Id,product.Id));
            },allowed);
            if(file.Status=="Taslak")Add("Siparişi onayla",()=>Task.Run(()=>db.SetTradeStatus(file.Id,file.Revision,"Onaylandı")),allowed);
            // Approves, then reloads before opening the confirmation window, so that window
            // receives the record in its approved state.
            if(file.Kind=="Alış siparişi" && file.Status=="Taslak")Add("Onayla ve e-posta hazırla",async()=>{await Task.Run(()=>db.SetTradeStatus(file.Id,file.Revision,"Onaylandı"));var current=await Task.Run(()=>db.GetTrade(file.Id))??throw new InvalidOperationException("Sipariş bulunamadı.");file=current;new OrderConfirmationWindow(db,file,true){Owner=this}.ShowDialog();},allowed);
            if(file.Kind=="Alış siparişi" && file.Status=="Onaylandı")Add("Sipariş onay yazısı",()=>{new OrderConfirmationWindow(db,file,false){Owner=this}.ShowDialog();return Task.CompletedTask;},true);
            // The label follows the kind. The status check is made on click, so a draft order
            // shows the button but refuses with a message.
            Add(file.Kind=="Alış siparişi"?"Teslim al":"Sevk et",()=>{if(file.Status!="Onaylandı")throw new InvalidOperationException("Önce siparişi onaylayın.");new TradeDeliveryWindow(db,file){Owner=this}.ShowDialog();return Task.CompletedTask;},
                allowed);
            // A null reason means the prompt was dismissed, and nothing happens. An empty reason
            // still proceeds. Only admins get this button enabled.
            Add("Kalan miktarı iptal et",async()=>{string? reason=Ui.Ask(this,"Kalan siparişi iptal et","İptal gerekçesi","");if(reason!=null && Ui.Confirm(this,"Teslim edilmemiş bütün miktarlar iptal edilsin mi? Önceki teslimatlar korunur."))await Task.Run(()=>db.CancelTradeRemainder(file.Id,file.Revision,reason));},allowed&&db.Session.Admin);
        }
        // Renders the external view of the current record. It stays available without write
        // rights.
        Add("PDF / yazdır",()=>{new OutputWindow(db.ReadSettings(),TradeOutputs.External(file,""),"Stok-Depo-Rapor"){Owner=this}.ShowDialog();return Task.CompletedTask;},true);
        Add("E-posta hazırla",()=>{PrepareEmail();return Task.CompletedTask;},true);
        Add("Dosyalar",()=>{Attachments();return Task.CompletedTask;},true);
        Add("Sipariş / teslimat dökümü",async()=>{var report=await Task.Run(()=>db.TradeProgressReport(file.Id));new OutputWindow(db.ReadSettings(),report,"Stok-Depo-Rapor"){Owner=this}.ShowDialog();},true);
        Add("Geçmiş",()=>{History();return Task.CompletedTask;},true);
        Add("Kaydı iptal et",async()=>{if(Ui.Confirm(this,"Bu kayıt iptal edilsin mi? Geçmişi korunur."))await Task.Run(()=>db.SetTradeStatus(file.Id,file.Revision,"İptal"));},allowed&&db.Session.Admin);
        // Added last, so the grid layout control sits after all action buttons. Its settings are
        // stored under the key "trade-details".
        tools.Children.Add(GridPreferences.Attach(db,"trade-details",grid,this));
    }
    /// <summary>
    /// Fills the recipient from the party's email when the record has a PartyId, then opens a
    /// mailto link or copies the text.
    /// </summary>
    private void PrepareEmail()
    {
        FormWindow dialog = new("E-posta mesajı hazırla",700,660){Owner=this};
        dialog.Message.Text="Varsayılan e-posta uygulamanızda taslak açılır; gönderme kararını siz verirsiniz. PDF'yi önce kaydedip mesaja ekleyin. Tarayıcıda kullanıyorsanız mesajı kopyalayabilirsiniz.";
        Party? selectedParty = file.PartyId.Length>0 ? db.GetParty(file.PartyId) : null;
        TextBox email = dialog.Input("Alıcı e-posta", selectedParty?.Email ?? "", false);
        TextBox subject = dialog.Input("Konu", file.Number+" · "+file.Title, false);
        TextBox body = dialog.Input("Mesaj", "Merhaba,\n\n"+file.Title+" için "+file.Number+" numaralı belgemizi bilginize sunarız.\nTeslim tarihleri ve şartlar için ekli PDF'yi inceleyebilirsiniz.\n\nİyi çalışmalar.\n"+db.ReadSettings().Company, true);
        dialog.SaveButton.Content="E-posta uygulamasında aç";
        dialog.Actions.Children.Add(Ui.Button("Mesajı kopyala",(_,_)=>{Clipboard.SetText(subject.Text+"\n\n"+body.Text);dialog.Message.Text="Mesaj kopyalandı. Kullandığınız e-posta sayfasına yapıştırabilirsiniz.";},false));
        // MailAddress throws on malformed input. Comparing Address with the trimmed text also
        // rejects input with a display name or extra parts, because Address keeps only the bare
        // address.
        dialog.OnSave=()=>{var address=new System.Net.Mail.MailAddress(email.Text.Trim());if(address.Address!=email.Text.Trim())throw new InvalidOperationException("Geçerli tek bir e-posta adresi girin.");
            // Each part is percent-escaped into a mailto URI. Past 12000 characters the user is
            // sent to the copy option, because very long links may not open.
            string uri="mailto:"+Uri.EscapeDataString(address.Address)+"?subject="+Uri.EscapeDataString(subject.Text)+"&body="+Uri.EscapeDataString(body.Text);if(uri.Length>12000)throw new InvalidOperationException("Mesaj çok uzun; Mesajı kopyala seçeneğini kullanın.");
            // Shell execution hands the URI to whatever mail handler the system has registered.
            Process.Start(new ProcessStartInfo(uri){UseShellExecute=true});return Task.CompletedTask;};dialog.ShowDialog();
    }
    /// <summary>
    /// Lists stored revisions. It loads them on the UI thread, since it only reads data.
    /// </summary>
    private void History()
    {
        Window w = new(){Owner=this};Ui.Size(w,"Teklif / sipariş geçmişi",850,650);DockPanel root=new();root.Margin=new(22);w.Content=root;
        TextBlock note=Ui.Note("Her kayıt revizyonu saklanır. Satıra çift tıklayarak o tarihteki belgeyi inceleyin.");DockPanel.SetDock(note,Dock.Top);root.Children.Add(note);
        DataGrid grid=Ui.Grid(("Revizyon","Revision",85),("Zaman (UTC)","At",220),("Kullanıcı","Actor",150),("İşlem","Action",-1));root.Children.Add(grid);grid.ItemsSource=db.TradeHistory(file.Id);
        // Each history row holds the record as JSON. Double-clicking deserializes it into a
        // TradeFile and renders it the same way as the PDF button, and any parse error is shown in
        // the note.
        grid.MouseDoubleClick+=(_,_)=>{try{var h=grid.SelectedItem as TradeHistory;if(h!=null){var v=System.Text.Json.JsonSerializer.Deserialize<TradeFile>(h.Body)!;new OutputWindow(db.ReadSettings(),TradeOutputs.External(v,""),"Stok-Depo-Rapor"){Owner=w}.ShowDialog();}}catch(Exception exception){note.Text=exception.Message;}};
        w.ShowDialog();
    }
    /// <summary>
    /// Uses its own running flag, separate from busy, so attachment work is guarded only within
    /// this window, and the list is refreshed after each action.
    /// </summary>
    private void Attachments()
    {
        Window w=new(){Owner=this};Ui.Size(w,"Teklife bağlı dosyalar",760,560);DockPanel root=new();root.Margin=new(22);w.Content=root;WrapPanel actions=new();DockPanel.SetDock(actions,Dock.Bottom);root.Children.Add(actions);
        // Refresh is called once here to fill the grid, and again after each successful attachment
        // action.
        DataGrid grid=Ui.Grid(("Dosya","Name",-2),("Boyut (bayt)","Size",130));root.Children.Add(grid);void Refresh()=>grid.ItemsSource=db.Attachments(file.Id);Refresh();
        bool running=false;void Add(string text,Func<Task>action,bool allowed=true){Button b=Ui.Button(text,async(_,_)=>{if(running)return;running=true;actions.IsEnabled=false;try{await action();Refresh();}catch(Exception exception){Ui.Error(w,exception);}finally{running=false;actions.IsEnabled=true;}},false);b.IsEnabled=allowed;actions.Children.Add(b);}
        // Only the file name is stored, without its folder. The size is checked before reading,
        // and 10_485_760 is 10 × 1024 × 1024 bytes.
        Add("+ PDF / resim ekle",async()=>{Microsoft.Win32.OpenFileDialog dialog=new(){Filter="Teklif dosyası|*.pdf;*.png;*.jpg;*.jpeg"};if(dialog.ShowDialog(w)!=true)return;string name=Path.GetFileName(dialog.FileName);if(new FileInfo(dialog.FileName).Length>10_485_760)throw new InvalidOperationException("En fazla 10 MB seçin.");var bytes=await File.ReadAllBytesAsync(dialog.FileName);await Task.Run(()=>db.AddTradeAttachment(N.Id(),file.Id,name,bytes));},db.Session.CanWrite&&db.Trial.Active);
        // Bytes are fetched on the thread pool and then written to the chosen path. Export needs
        // no write rights.
        Add("Dışarı kaydet",async()=>{TradeAttachment attachment=grid.SelectedItem as TradeAttachment??throw new InvalidOperationException("Önce dosya seçin.");Microsoft.Win32.SaveFileDialog save=new(){FileName=attachment.Name,Filter="Dosya|*.*"};if(save.ShowDialog(w)==true){var bytes=await Task.Run(()=>db.TradeAttachmentBytes(attachment.Id));await File.WriteAllBytesAsync(save.FileName,bytes);}},true);
        // Removal needs an admin and an active trial, but not CanWrite.
        Add("Kaldır",async()=>{TradeAttachment attachment=grid.SelectedItem as TradeAttachment??throw new InvalidOperationException("Önce dosya seçin.");if(Ui.Confirm(w,"Ekli dosya kaldırılsın mı?"))await Task.Run(()=>db.RemoveTradeAttachment(attachment.Id));},db.Session.Admin&&db.Trial.Active);
        // Blocks closing while an attachment action is running, just like the main window does.
        w.Closing+=(_,e)=>{if(running)e.Cancel=true;};w.ShowDialog();
    }
}
