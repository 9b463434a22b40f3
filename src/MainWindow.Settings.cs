/*
 * Builds the "İşletmem ve ayarlar" page of the main window and the modal dialogs its buttons open:
 * work options, warehouses and payment accounts, list definitions and movement types, users and
 * permissions, recovery code, updates, period lock, reset, support report and legacy import.
 * SettingsPage lays out cards whose buttons are enabled by the session's admin flag, often
 * combined with an active trial. Each dialog reads its current values from db, and on save writes
 * them back, usually on a worker thread through Task.Run. It then rebuilds the page or reloads the
 * grid it came from. The update fields are shared between CheckUpdates, ShowUpdate and
 * UpdateSettings.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Microsoft.Win32;

namespace StokDepo;

public partial class MainWindow {
  /// <summary>
  /// Created on first use by either CheckUpdates or UpdateSettings, so both share one service
  /// instance and its preferences.
  /// </summary>
  UpdateService? updater;
  /// <summary>
  /// Last release reported by a successful check; a check whose result is not Checked leaves it as
  /// it was, so the banner can outlive a failed check.
  /// </summary>
  UpdateRelease? availableUpdate;
  /// <summary>
  /// Re-entry guard for CheckUpdates, so that a manual check and an automatic one cannot run at the
  /// same time.
  /// </summary>
  bool updateChecking;
  readonly Database db;
  string section = null!;
  int page;
  string search = null!;
  long generation;
  bool busy;
  bool loadFailed;
  readonly DispatcherTimer searchDelay;
  readonly DispatcherTimer licenseTimer;
  Task? licenseCheck;
  bool expiryPromptShown;
  DataGrid table = null!;
  TextBlock count = null!;
  RecordFilter listFilter = null!;
  TextBlock listHint = null!;

  /// <summary>
  /// Reads the settings object once, binds each control to one property, and on save copies every
  /// control back into that same object before persisting it.
  /// </summary>
  void WorkOptions() {
    var s=db.ReadSettings(); var f=new FormWindow("Çalışma seçenekleri",760,800){Owner=this};
    f.Message.Text="Yalnızca ihtiyacınız olan seçenekleri açın. Seçeneği kapatmak kayıtları silmez; mevcut belgeler bilgilerini korur.";
    // AddV4Options returns a delegate that copies its own controls into s; it is called at the
    // start of OnSave.
    var readV4=AddV4Options(f,s);
    var included=f.Check("Yeni işlem satırlarında fiyatı KDV dahil gir",s.TaxIncluded);
    var productTax=f.Check("Ürün kartında KDV dahil / hariç fiyat yardımını göster",s.ProductTaxEntry);
    var warehouse=f.Check("Birden fazla depo / raf ve transfer kullan",s.Warehouses);
    var tracking=f.Check("Lot / seri / son kullanma takibini göster",s.Tracking);
    var labels=f.Check("Ürün etiketi yazdırmayı göster",s.Labels);
    var accounts=f.Check("İşlemde nakit / banka / kart hesabı seçimini göster",s.PaymentAccounts);
    var details=f.Check("Gelişmiş ürün bilgilerini göster",s.AdvancedProducts);
    var days=f.Input("Son kullanma tarihi uyarısı · kaç gün önceden",s.ExpiryWarningDays.ToString(),false);
    var auto=f.Check("Günlük otomatik tam yedek al",s.AutoBackup);
    var path=f.Input("Otomatik yedek klasörü · boşsa mevcut veri klasöründeki Yedekler",s.BackupFolder,false);
    // The picked folder only fills the text box; it is stored when the form is saved, after
    // trimming.
    f.Fields.Children.Add(Ui.Button("Yedek klasörü seç",(_,_)=>{
      var o=new OpenFolderDialog{Title="Otomatik yedek klasörünü seçin",Multiselect=false};
      if(o.ShowDialog()==true)path.Text=o.FolderName;
    },false));
    var keep=f.Input("Saklanacak günlük otomatik yedek sayısı · 2–365",s.BackupKeep.ToString(),false);
    var columns=f.Input("A4 etiket sütun sayısı · 1–5",s.LabelColumns.ToString(),false);
    var rows=f.Input("A4 etiket satır sayısı · 1–12",s.LabelRows.ToString(),false);
    var footnote=f.Input("Çıktılarda dipnot",s.OutputNote,true);
    var printer=f.Input("Tercih edilen yazıcı adı · boşsa Windows varsayılanı",s.Printer,false);
    f.OnSave=async() => {
      // Must run before SaveSettings so the extra options travel in the same object s as the rest
      // of the settings.
      readV4();
      s.TaxIncluded=included.IsChecked==true;s.ProductTaxEntry=productTax.IsChecked==true;s.Warehouses=warehouse.IsChecked==true;
      s.Tracking=tracking.IsChecked==true;s.Labels=labels.IsChecked==true;
      s.PaymentAccounts=accounts.IsChecked==true;s.AdvancedProducts=details.IsChecked==true;s.AutoBackup=auto.IsChecked==true;
      // The four numeric fields go through IntegerValue with a readable field name; the ranges in
      // the labels are only shown to the user here.
      s.ExpiryWarningDays=IntegerValue(days,"Son kullanma uyarı süresi");
      s.BackupFolder=path.Text.Trim();
      s.BackupKeep=IntegerValue(keep,"Saklanacak otomatik yedek sayısı");
      s.LabelColumns=IntegerValue(columns,"Etiket sütunu");
      s.LabelRows=IntegerValue(rows,"Etiket satırı");
      s.OutputNote=footnote.Text.Trim();s.Printer=printer.Text.Trim();
      // The save runs off the UI thread; all control values were already read above, because WPF
      // controls cannot be read from a worker thread.
      await Task.Run(()=>db.SaveSettings(s));
    };
    // Navigation and the page are rebuilt only after a confirmed save, so that toggled features
    // such as warehouses or labels take effect at once.
    if(f.ShowDialog()==true){UpdateV4Navigation();SettingsPage();}
  }

  /// <summary>
  /// Shows one modal list window for either money accounts (money true: name, kind and balance
  /// columns) or warehouses (name and closed flag). DefinitionEditor handles the add, edit and
  /// close buttons against the same grid.
  /// </summary>
  void StorageDefinitions(bool money) {
    var w=new Window{Owner=this};Ui.Size(w,money ? "Nakit / banka / kart hesapları" : "Depolar",800,650);
    var page=new DockPanel{Margin=new Thickness(24)};w.Content=page;
    var bar=new WrapPanel{};DockPanel.SetDock(bar,Dock.Bottom);page.Children.Add(bar);
    var grid=money ? Ui.Grid(("Hesap","Name",-2.0),("Tür","Kind",120.0),("Bakiye","BalanceText",150.0)) : Ui.Grid(("Depo","Name",-2.0),("Kapalı","Archived",100.0));
    page.Children.Add(grid);var editor=new DefinitionEditor(this,w,grid,money);
    bar.Children.Add(Ui.Button("+ Ekle",editor.New,true));
    bar.Children.Add(Ui.Button("Düzenle",editor.Change,false));
    bar.Children.Add(Ui.Button("Kapat",editor.Close,false));
    // Fills the grid before the modal loop starts, so the window never opens empty.
    editor.Load();
    w.ShowDialog();
  }

  void OpenBackupFolder() {
    var folder=db.BackupDirectory();
    // Creating the folder first means the shell launch has an existing path to open, even before
    // the first backup exists.
    Directory.CreateDirectory(folder);
    Process.Start(new ProcessStartInfo{FileName=folder,UseShellExecute=true});
  }

  void UpdateBanner_Click(object sender, RoutedEventArgs e) => ShowUpdate();

  /// <summary>
  /// After the await the window may have closed; the IsVisible check stops the code from touching
  /// the banner or showing a message box for a hidden window. The finally block clears the guard on
  /// every path, including the early returns.
  /// </summary>
  async Task CheckUpdates(bool manual) {
    if(updateChecking)return;
    updateChecking=true;
    try{
      updater??=new UpdateService(db.Root,null);
      var result=await updater.CheckAsync(manual,null);
      if(!IsVisible)return;
      if(result.Checked)availableUpdate=result.Release;
      // The banner follows the cached release rather than this result. For example, if an earlier
      // check found a release and this one failed (Checked false), the banner stays visible. It is
      // hidden only when a successful check finds nothing.
      if(availableUpdate!=null){UpdateBanner.Content="Yeni sürüm "+availableUpdate.Version+" · Ayrıntılar";UpdateBanner.Visibility=Visibility.Visible;}
      else if(result.Checked)UpdateBanner.Visibility=Visibility.Collapsed;
      // A manual check always gives feedback: the update window if this check returned a release,
      // otherwise the service's message.
      if(manual){
        if(result.Release!=null){ShowUpdate();return;}
        MessageBox.Show(this,result.Message,"Güncelleme kontrolü");
      }
    }finally{updateChecking=false;}
  }

  void ShowUpdate() {
    // Does nothing until a check has cached a release; the banner click relies on this.
    if(availableUpdate==null)return;
    new UpdateWindow(availableUpdate){Owner=this}.ShowDialog();
  }

  void UpdateSettings() {
    // The service is needed here for its Preferences, even if no check has run yet.
    updater??=new UpdateService(db.Root,null);
    var f=new FormWindow("Güncelleme tercihleri",580,460){Owner=this};
    f.Message.Text="Kurulu sürüm: "+UpdateService.Current.ToString(3)+". Yalnızca sürüm duyurusu alınır; işletme verileri gönderilmez.";
    var auto=f.Check("Program açıldığında yeni sürümü kontrol et",updater.Preferences.Automatic);
    f.Fields.Children.Add(Ui.Note("Kontrol arka planda, en fazla günde yaklaşık bir kez yapılır. Dosya kendiliğinden indirilip çalıştırılmaz. Güncellemeyi indirirken önce tam yedek alın ve eski programı kapatın."));
    // The preference is saved synchronously, so the callback returns an already completed task.
    f.OnSave=() => {updater.SetAutomatic(auto.IsChecked==true);return Task.CompletedTask;};
    f.ShowDialog();
  }

  void PeriodSettings() {
    // The page is rebuilt only on a confirmed change, because the period-lock card shows the
    // current lock date.
    if(new PeriodLockWindow(db){Owner=this}.ShowDialog()==true)SettingsPage();
  }

  void ResetSettings() {
    var reset=new ResetBusinessWindow(db){Owner=this};
    // On a confirmed reset, the backup path is shown once, and then the main window closes,
    // because the current business no longer exists.
    if(reset.ShowDialog()==true){
      MessageBox.Show(this,"İşletme sıfırlandı. Program yeniden açıldığında yeni işletmenizi oluşturabilirsiniz. Lisans ve deneme süresi korundu.\n\nEski işletmenin tam yedeği:\n"+reset.BackupPath,"Sıfırlama tamamlandı");
      Close();
    }
  }

  async Task ShowSupportReport() {
    await Run(async () => {
      // The preview is built on a worker thread; the window opens back on the UI thread after the
      // await.
      var report=await Task.Run(()=>SupportReport.Preview(db));
      new SupportReportWindow(report){Owner=this}.ShowDialog();
    },"");
  }

  /// <summary>
  /// Rebuilds the whole page from current db state each time, so callers use it to refresh after a
  /// change. Section appends a card with a title, wrapped text and a row of buttons to the
  /// scrolling body, in call order.
  /// </summary>
  void SettingsPage() {
    var view=Page("İşletmem ve ayarlar","Firma bilgileri, çalışma tercihleri, kullanıcılar ve yedekler.");
    var body=new StackPanel();
    view.Children.Add(new ScrollViewer{Content=body,VerticalScrollBarVisibility=ScrollBarVisibility.Auto});
    void Section(string title,string text,params Button[] buttons){
      var card=new StackPanel{Margin=new Thickness(0,0,0,20)};
      card.Children.Add(new TextBlock{Text=title,FontSize=18,FontWeight=FontWeights.SemiBold});
      card.Children.Add(new TextBlock{Text=text,TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,4,0,8)});
      var row=new WrapPanel();foreach(var b in buttons)row.Children.Add(b);card.Children.Add(row);
      body.Children.Add(card);
    }
    var company=Ui.Button("Firma bilgilerini ve tercihleri düzenle",CompanyButton_Click,false);
    // Editing company data, options, definitions, users and legacy import needs an admin session
    // and an active trial. Backup, restore, period lock and reset need admin only. Recovery,
    // history, updates, support and payment stay enabled for everyone.
    company.IsEnabled=db.Session.Admin&&db.Trial.Active;
    Section("İşletme bilgileri","Bu bilgiler belge başlıklarında kullanılır. Eski belgelerin işlem kuru ve satır tutarları değişmez.",company);
    var logo=Ui.Button("Firma logosu",LogoButton_Click,false);
    logo.IsEnabled=company.IsEnabled;
    Section("Belge logosu","Teklif, sipariş ve diğer çıktılara kendi logonuzu ekleyin.",logo);
    var options=Ui.Button("Çalışma seçenekleri",(_,_)=>WorkOptions(),false);
    options.IsEnabled=db.Session.Admin&&db.Trial.Active;
    var warehouses=Ui.Button("Depoları yönet",(_,_)=>StorageDefinitions(false),false);
    warehouses.IsEnabled=options.IsEnabled;
    var accounts=Ui.Button("Nakit / banka / kart hesapları",(_,_)=>StorageDefinitions(true),false);
    accounts.IsEnabled=options.IsEnabled;
    Section("Sade veya gelişmiş kullanım","KDV dahil giriş, depolar, lot/seri, etiketler, yedek hedefi ve belge tercihleri.",options,warehouses,accounts);
    var definitions=Ui.Button("Birim, kategori, döviz ve işlem türleri",(_,_)=>Definitions(),false);
    definitions.IsEnabled=db.Session.Admin&&db.Trial.Active;
    Section("İhtiyacınıza göre tanımlar","Takım, set veya özel stok hareketlerini burada tanımlayın.",definitions);
    var users=Ui.Button("Kullanıcıları ve yetkileri yönet",(_,_)=>UsersWindow(),false);
    users.IsEnabled=db.Session.Admin&&db.Trial.Active;
    Section("Kullanıcılar ve roller","Yönetici: tüm işlemler. Personel: günlük kayıtlar. İzleyici: görüntüleme ve raporlar. Şifreler özetlenerek saklanır.",users);
    Section("Hesabım ve kurtarma kodu","Şifrenizi unutursanız kurtarma kodunuzla yeni şifre belirleyebilirsiniz. Kodunuzu burada yenileyebilirsiniz; lisans süreniz bitse de bu işlem açıktır.",Ui.Button("Kurtarma kodumu oluştur / yenile",(_,_)=>RecoverySettings(),false));
    var backup=Ui.Button("Tam yedek al",BackupButton_Click,false);
    backup.IsEnabled=db.Session.Admin;
    var restore=Ui.Button("Yedeği geri yükle",RestoreButton_Click,false);
    restore.IsEnabled=db.Session.Admin;
    Section("Yedekleme ve geri yükleme","Ürünler, fotoğraflar, belgeler, müşteri/tedarikçiler, kasa, ayarlar ve kullanıcılar tek dosyadadır. Geri yükleme mevcut kayıtların yerine geçer. Günlük otomatik yedekler aynı disktedir; ayrıca USB veya başka diske yedek alın.",backup,restore);
    var last=db.LastBackup();
    // LastBackup returns either a date with its path or a message. The message text is shown when
    // no date is present.
    Section("Otomatik yedek durumu",last.Date.HasValue ? $"Son başarılı yedek: {last.Date:dd.MM.yyyy HH:mm} · {last.Path}" : last.Message,
      Ui.Button("Yedek klasörünü aç",(_,_)=>OpenBackupFolder(),false),Ui.Button("Otomatik yedeği şimdi kontrol et",(_,_)=>CheckBackup(),false));
    var legacy=Ui.Button("Eski Doğu Stok verilerini aktar",(_,_)=>ImportLegacy(),false);
    legacy.IsEnabled=db.Session.Admin&&db.Trial.Active;
    Section("Eski programdan geçiş","Eski ürünler, müşteri/tedarikçiler ve hareketler taşınır. Eski düz metin şifreler taşınmaz; kullanıcıları burada yeniden oluşturun. Eski tahsilatların belge eşleştirmesi olmadığı için vadeleri ayrıca kontrol edin.",legacy);
    var period=Ui.Button("Dönem kilidini yönet",(_,_)=>PeriodSettings(),false);
    period.IsEnabled=db.Session.Admin;
    var lockDate=db.PeriodLock();
    Section("Geçmiş işlemleri koruma",lockDate.HasValue ? $"{lockDate:dd.MM.yyyy} ve öncesi kilitli. Yeni tarihli işlemler kullanılabilir." : "Dönem kilidi kapalı. Kontrolü tamamlanan geçmiş işlemleri isteğe bağlı kilitleyin.",period);
    Section("Güncellemeler","Kurulu sürüm: "+UpdateService.Current.ToString(3)+". Yeni sürüm bildirimi ve uygun 32/64 bit indirme bağlantısı.",
      Ui.Button("Güncellemeleri kontrol et",async (_,_)=>await CheckUpdates(true),false),Ui.Button("Güncelleme tercihleri",(_,_)=>UpdateSettings(),false));
    Section("Teknik destek raporu","Sürüm ve teknik hata bilgilerini önizleyip ZIP olarak kaydedin. İşletme kayıtları ve şifreler gönderilmez.",Ui.Button("Destek raporu oluştur",async (_,_)=>await ShowSupportReport(),false));
    var reset=Ui.Button("İşletmeyi güvenli sıfırla",(_,_)=>ResetSettings(),false);
    reset.IsEnabled=db.Session.Admin;
    Section("Baştan başlamak","Yönetici şifresi, yazılı onay ve doğrulanmış tam yedek gerekir. Lisans ve deneme süresi korunur.",reset);
    var history=Ui.Button("İşlem geçmişini aç",HistoryButton_Click,false);
    Section("İşlem geçmişi","Kimin hangi kaydı oluşturduğunu, düzelttiğini veya iptal ettiğini tarih ve aramayla bulun; CSV dosyası alın.",history);
    // Shows the license summary while the license is active, otherwise the trial label.
    Section("Paketler ve ödeme",(db.License.Active ? db.License.Summary : db.Trial.Label)+". Süre bitince görüntüleme, dışa aktarma ve yedekleme açık kalır. Aylık, 6 aylık, yıllık ve süresiz paketleri ödeme ekranından inceleyebilirsiniz.",
      Ui.Button("Paketleri incele / ödeme kontrolü",PaymentButton_Click,false));
    body.Children.Add(Ui.Note("Veri klasörü: "+db.Root));
  }

  /// <summary>
  /// Generates the new code once, when the form opens, so the code shown in RecoveryCodeWindow is
  /// the same one that is stored.
  /// </summary>
  void RecoverySettings() {
    var user=db.Session;
    var form=new FormWindow("Kurtarma kodum",540,420){Owner=this};
    form.Message.Text="Yeni kod oluşturduğunuzda önceki kod geçersiz olur. Mevcut şifrenizle hesabınızı doğrulayın.";
    var password=new PasswordBox{MaxLength=200};
    form.Field("Mevcut şifreniz",password);
    form.SaveButton.Content="Kurtarma kodu oluştur";
    var code=Database.NewRecoveryCode();
    form.OnSave=async () => {
      var pass=password.Password;
      // The return value of Login is unused; the call checks the typed password for the current
      // user before the code is shown or stored.
      await Task.Run(()=>db.Login(user.Name,pass));
      // If the user does not confirm the code window, throwing ends OnSave before SetRecoveryCode
      // runs, so the previous code stays in force.
      if(new RecoveryCodeWindow(user.Name,code){Owner=form}.ShowDialog()!=true)throw new InvalidOperationException("Kod değiştirilmedi.");
      await Task.Run(()=>db.SetRecoveryCode(pass,code));
    };
    form.ShowDialog();
  }

  void Definitions() {
    var w=new Window{Owner=this};Ui.Size(w,"Tanımlar",820,690);
    var page=new DockPanel{Margin=new Thickness(24)};w.Content=page;
    var tabs=new TabControl();page.Children.Add(tabs);
    // Builds one tab per list kind. Each iteration gets its own kind, title and list, so every
    // button's lambda works on its own tab.
    foreach(var (kind,title) in new[]{("unit","Birimler"),("category","Kategoriler"),("currency","Dövizler")}){
      var tab=new DockPanel();
      var bar=new WrapPanel();DockPanel.SetDock(bar,Dock.Bottom);tab.Children.Add(bar);
      var list=new ListBox{ItemsSource=db.List(kind),FontSize=16,Padding=new Thickness(12)};tab.Children.Add(list);
      bar.Children.Add(Ui.Button("+ Ekle",(_,_)=>{
        var n=Ui.Ask(w,title,"Yeni ad / kod","");
        if(n==null)return;
        // SaveList takes (kind, new name, old name, delete): add passes no old name, rename passes
        // the selected one, and delete passes true. After each change the list is reloaded from
        // db, and errors are shown in this window.
        try{db.SaveList(kind,n,null,false);list.ItemsSource=db.List(kind);}catch(Exception ex){Ui.Error(w,ex);}
      },false));
      bar.Children.Add(Ui.Button("Adını değiştir",(_,_)=>{
        // The selected item must be a string name; without a selection the user gets a prompt and
        // nothing changes.
        if(list.SelectedItem is not string old){MessageBox.Show(w,"Önce adını değiştirmek istediğiniz tanımı listeden seçin.","Tanım seçin");return;}
        var n=Ui.Ask(w,title,"Yeni ad",old);
        if(n==null)return;
        try{db.SaveList(kind,n,old,false);list.ItemsSource=db.List(kind);}catch(Exception ex){Ui.Error(w,ex);}
      },false));
      bar.Children.Add(Ui.Button("Sil",(_,_)=>{
        if(list.SelectedItem is not string item){MessageBox.Show(w,"Önce silmek istediğiniz tanımı listeden seçin.","Tanım seçin");return;}
        if(!Ui.Confirm(w,item+" silinsin mi?"))return;
        try{db.SaveList(kind,item,null,true);list.ItemsSource=db.List(kind);}catch(Exception ex){Ui.Error(w,ex);}
      },false));
      tabs.Items.Add(new TabItem{Header=title,Content=tab});
    }
    var types=new DockPanel();
    var add=Ui.Button("+ İşlem türü",(_,_)=>{
      var f=new FormWindow("İşlem türü ekle",580,500){Owner=w};
      f.Message.Text="Adı siz belirleyin; stok ve hesap etkisini açıkça seçin. Kullanılan tür sonradan değiştirilmez.";
      var name=f.Input("Ad","",false);
      var stock=f.Select("Stok etkisi",new[]{"Stok artar","Stok azalır"},"Stok artar",false);
      var finance=f.Select("Borç / alacak etkisi",new[]{"Hesaba etkisi yok","Alacağımız artar","Borcumuz artar"},"Hesaba etkisi yok",false);
      f.OnSave=() => {
        // Maps the choices to signs. Stock: index 0 gives +1, anything else -1. Finance: index 0
        // gives 0, 1 gives +1, 2 gives -1. For example "Stok azalır" with "Borcumuz artar" saves
        // (-1, -1).
        db.SaveType(new MovementType(N.Id(),name.Text,stock.SelectedIndex==0 ? 1 : -1,finance.SelectedIndex==0 ? 0 : finance.SelectedIndex==1 ? 1 : -1,false));
        return Task.CompletedTask;
      };
      // The types list is bound once, so the whole window is closed and reopened to show the new
      // type.
      if(f.ShowDialog()==true){w.Close();Definitions();}
    },false);
    DockPanel.SetDock(add,Dock.Bottom);types.Children.Add(add);
    types.Children.Add(new ListBox{ItemsSource=db.Types(),DisplayMemberPath="Name",FontSize=16});
    tabs.Items.Add(new TabItem{Header="İşlem türleri",Content=types});
    w.ShowDialog();
  }

  void UsersWindow() {
    var w=new Window{Owner=this};Ui.Size(w,"Kullanıcılar ve roller",820,620);
    var page=new DockPanel{Margin=new Thickness(24)};w.Content=page;
    var bar=new WrapPanel();DockPanel.SetDock(bar,Dock.Bottom);page.Children.Add(bar);
    var grid=Ui.Grid(("Kullanıcı adı","Name",-1.0),("Rol","Role",180.0));
    // The grid is reloaded from db.Users() after every add, edit or close, rather than updated in
    // place.
    grid.ItemsSource=db.Users();page.Children.Add(grid);
    bar.Children.Add(Ui.Button("+ Kullanıcı",(_,_)=>AddUser(w,grid),true));
    bar.Children.Add(Ui.Button("Düzenle",(_,_)=>EditUser(w,grid),false));
    bar.Children.Add(Ui.Button("Hesabı kapat",(_,_)=>CloseUser(w,grid),false));
    w.ShowDialog();
  }

  /// <summary>
  /// Key and label pairs for the staff permission checkboxes, which appear in this order. The keys
  /// are what SaveUser receives.
  /// </summary>
  static readonly (string Key,string Label)[] Permissions=[("catalog","Ürün ve müşteri / tedarikçi kartları"),("documents","Alış / satış"),("cash","Kasa ve borçlar"),("stock","Stok hareketleri")];

  void AddUser(Window w,DataGrid grid)=>UserForm(w,grid,null);

  void EditUser(Window w,DataGrid grid){if(grid.SelectedItem is User u)UserForm(w,grid,u);else MessageBox.Show(w,"Önce kullanıcıyı listeden seçin.","Kullanıcı seçin");}

  /// <summary>
  /// One form serves both add (user null) and edit. A new user gets a fresh id from N.Id() and
  /// starts with every key in Database.PermissionKeys checked. An existing user starts from the
  /// permissions stored for them.
  /// </summary>
  void UserForm(Window w,DataGrid grid,User? user) {
    var f=new FormWindow(user==null?"Yeni kullanıcı":"Kullanıcıyı düzenle",600,640){Owner=w};
    f.Message.Text=user==null?"Şifre en az 8 karakter olmalı.":"Şifreyi boş bırakırsanız mevcut şifre korunur.";
    var name=f.Input("Kullanıcı adı",user?.Name??"");
    var role=f.Select("Rol",["Yönetici","Personel","İzleyici"],user?.Role??"Personel");
    var password=new PasswordBox{MaxLength=200};f.Field("Şifre",password);
    var allowed=user==null?Database.PermissionKeys.ToHashSet():db.UserPermissions(user.Id);
    f.Fields.Children.Add(Ui.Note("Personel yetkileri"));
    var checks=Permissions.Select(p=>(p.Key,Box:f.Check(p.Label,allowed.Contains(p.Key)))).ToList();
    f.OnSave=async()=>{
      // Every control value is copied into locals on the UI thread before Task.Run. The password
      // may be empty when editing, which the form message says keeps the current password.
      var id=user?.Id??N.Id();var n=name.Text;var r=role.Text;var pass=password.Password;var keys=checks.Where(c=>c.Box.IsChecked==true).Select(c=>c.Key).ToArray();
      await Task.Run(()=>db.SaveUser(id,n,pass,r,false,keys));
    };
    if(f.ShowDialog()==true)grid.ItemsSource=db.Users();
  }

  void CloseUser(Window w,DataGrid grid) {
    if(grid.SelectedItem is not User u){MessageBox.Show(w,"Önce kapatılacak kullanıcıyı seçin.","Kullanıcı seçin");return;}
    if(!Ui.Confirm(w,u.Name+" hesabı kapatılsın mı? Geçmiş kayıtlar korunur."))return;
    // Closing reuses SaveUser with an empty password and the flag set to true, and passes no
    // permission keys. It runs on the UI thread and reloads the grid on success.
    try{db.SaveUser(u.Id,u.Name,"",u.Role,true);grid.ItemsSource=db.Users();}catch(Exception ex){Ui.Error(w,ex);}
  }

  /// <summary>
  /// async void because it is started from a button lambda. The work runs inside Run, which
  /// receives an empty string as its second argument.
  /// </summary>
  async void ImportLegacy() {
    var open=new OpenFileDialog{Title="Eski Doğu Stok veritabanını seçin",Filter="Doğu Stok veritabanı (*.db;*.sqlite)|*.db;*.sqlite|Tüm dosyalar|*.*"};
    if(open.ShowDialog(this)!=true)return;
    await Run(async()=>{
      // A read-only preview of the chosen file is shown first. Declining the confirmation returns
      // before ImportLegacy touches the data.
      var file=open.FileName;var preview=await Task.Run(()=>db.PreviewLegacy(file));
      if(!Ui.Confirm(this,preview+"\n\nAktarım başlatılsın mı?"))return;
      var result=await Task.Run(()=>db.ImportLegacy(file));
      // After the import result is shown, Refresh reloads the main view so that imported records
      // appear.
      MessageBox.Show(this,result,"Eski programdan geçiş");await Refresh();
    },"");
  }
}
