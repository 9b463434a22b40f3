/*
 * Handles the main window's lifecycle events and the click handlers behind its settings page.
 * Loading opens the summary view and starts the license and update checks. Closing is refused
 * while the busy flag is set, and once the window has closed the timers stop and trial state is
 * saved. Settings handlers either open a dialog or run database work, such as backup and restore,
 * on a background thread through Run, passing a message string alongside the work. Section builds
 * the titled cards that hold these buttons.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;

namespace StokDepo;

/// <summary>Ana stok ve cari ekranı.</summary>
public partial class MainWindow : Window
{
    /// <summary>
    /// int.TryParse uses the current culture's integer rules, so empty text, decimals or
    /// out-of-range values throw an InvalidOperationException naming the field instead of yielding
    /// a default.
    /// </summary>
    private static int IntegerValue(TextBox input, string field)
    {
        if(!int.TryParse(input.Text,out var value)) throw new InvalidOperationException($"{field} tam sayı olmalı.");
        return value;
    }

    private List<Party> AllParties() => Database.ReadAll<Party>(page=>db.Parties("",page,500));

    private List<Document> AllDocuments() => Database.ReadAll<Document>(page=>db.Documents("",page,500));

    /// <summary>
    /// Stopping the timer before reloading means each start of searchDelay produces a single
    /// LoadRows call rather than a reload on every interval.
    /// </summary>
    private async void SearchDelay_Tick(object? sender, EventArgs e)
    { searchDelay.Stop(); await LoadRows(); }

    /// <summary>
    /// The summary page is shown first. CheckLicense is started without being awaited, so the
    /// license timer and the update check begin without waiting for it. The update check is skipped
    /// when the database reports testing, and it gets false here where the update button passes
    /// true.
    /// </summary>
    private async void Window_Loaded(object sender, RoutedEventArgs e)
    {
        await Navigate("Özet");
        CheckLicense();
        licenseTimer.Start();
        if(!db.IsTesting) CheckUpdates(false);
    }

    private async void LicenseTimer_Tick(object? sender, EventArgs e)
    { await CheckLicense(); }

    private void Window_Closing(object? sender, CancelEventArgs e)
    {
        // While busy is set, cancelling the close keeps a save or print in progress from being cut
        // off, and the user is told to retry once it finishes.
        if(busy)
        {
            e.Cancel=true;
            Notify("Kayıt veya çıktı işlemi tamamlandıktan sonra pencereyi kapatabilirsiniz.");
        }
    }

    /// <summary>
    /// The generation counter is advanced, and both timers stop so no further search or license
    /// ticks run. The updater is disposed only if one exists, and trial state is written through
    /// db.Trial.Save.
    /// </summary>
    private void Window_Closed(object? sender, EventArgs e)
    {
        generation++;
        searchDelay.Stop();
        licenseTimer.Stop();
        updater?.Dispose();
        db.Trial.Save();
    }

    /// <summary>
    /// Builds one settings card from a title, a note and the buttons stacked vertically, then
    /// appends it to body with 16 units of space below it so consecutive cards stay apart.
    /// </summary>
    private static void Section(StackPanel body,string title,string description,params Button[] buttons)
    {
        var panel=new StackPanel();
        panel.Children.Add(Ui.Text(title,19,true));
        panel.Children.Add(Ui.Note(description));
        // Each button sits in a left-aligned ContentControl, so it keeps its own width instead of
        // stretching across the vertical StackPanel.
        foreach(var button in buttons) panel.Children.Add(new ContentControl{Content=button,HorizontalAlignment=HorizontalAlignment.Left});
        var card=Ui.Card(panel);
        card.Margin=new Thickness(0,0,0,16);
        body.Children.Add(card);
    }

    /// <summary>
    /// The OnSave callback copies the trimmed text, the parsed VAT percent, the chosen valuation
    /// method and the two check boxes back into s, then saves on a background thread. The company
    /// label and the screen refresh only when the dialog returns true.
    /// </summary>
    private async void CompanyButton_Click(object sender, RoutedEventArgs e)
    {
        var s = db.ReadSettings();
        var f = new FormWindow("İşletmem", 720, 740) { Owner = this };
        var name = f.Input("Kendi işletmenizin adı", s.Company);
        var phone = f.Input("Telefon", s.Phone);
        var address = f.Input("Adres", s.Address, true);
        var tax = f.Input("Vergi dairesi / numarası", s.TaxInfo);
        var rate = f.Input("Yeni ürünlerde varsayılan KDV (%)", N.Qty(s.DefaultTax));
        var cost = f.Select("Stok değerleme yöntemi", new ObservableCollection<string> { "Ortalama", "FIFO", "LIFO" }, s.CostMethod);
        var cari = f.Check("Müşteri / tedarikçi borç ve alacak takibini göster", s.Cari);
        var currency = f.Check("Döviz seçeneklerini göster", s.Currency);
        f.OnSave=async()=>{
            s.Company=name.Text.Trim(); s.Phone=phone.Text.Trim(); s.Address=address.Text.Trim(); s.TaxInfo=tax.Text.Trim();
            // IsChecked is a nullable bool, so comparing it with true turns an indeterminate box
            // into false.
            s.DefaultTax=Ui.PercentValue(rate,"KDV"); s.CostMethod=cost.Text; s.Cari=cari.IsChecked==true; s.Currency=currency.IsChecked==true;
            await Task.Run(()=>db.SaveSettings(s));
        };
        if(f.ShowDialog()==true){ CompanyLabel.Text=s.Company; await Refresh(); }
    }

    private void LogoButton_Click(object sender, RoutedEventArgs e) => new CompanyLogoWindow(db){Owner=this}.ShowDialog();
    private void WorkOptionsButton_Click(object sender, RoutedEventArgs e) => WorkOptions();
    private void WarehousesButton_Click(object sender, RoutedEventArgs e) => StorageDefinitions(false);
    private void MoneyAccountsButton_Click(object sender, RoutedEventArgs e) => StorageDefinitions(true);
    private void DefinitionsButton_Click(object sender, RoutedEventArgs e) => Definitions();
    private void UsersButton_Click(object sender, RoutedEventArgs e) => UsersWindow();
    private void RecoveryButton_Click(object sender, RoutedEventArgs e) => RecoverySettings();

    /// <summary>
    /// The file name uses the local time down to the second, so backups taken in different seconds
    /// get distinct names, and the backup itself runs off the UI thread.
    /// </summary>
    private async void BackupButton_Click(object sender, RoutedEventArgs e) => await Run(()=>Task.Run(()=>db.Backup(Path.Combine(db.BackupDirectory(),"stok_"+DateTime.Now.ToString("yyyyMMdd_HHmmss")+".stokyedek"))),"Yedek alındı.");

    private void OpenBackupFolderButton_Click(object sender, RoutedEventArgs e)
    {
        // Errors from opening the folder are shown in a dialog owned by this window instead of
        // escaping the click handler.
        try{ OpenBackupFolder(); }
        catch(Exception ex){ Ui.Error(this,ex); }
    }

    private async void CheckBackup()
    { await Run(()=>Task.Run(db.DailyBackup),"Yedek kontrolü tamamlandı."); }
    private async void RestoreButton_Click(object sender, RoutedEventArgs e)
    {
        var open=new OpenFileDialog{Title="Geri yüklenecek yedeği seçin",Filter="Stok Depo yedekleri (*.stokyedek)|*.stokyedek",InitialDirectory=db.BackupDirectory()};
        // Returns early when the file picker is cancelled or the user does not confirm. Because ||
        // short-circuits, the confirmation is asked only after a file has been chosen.
        if(open.ShowDialog(this)!=true||MessageBox.Show(this,"Seçtiğiniz yedek geri yüklenecek, şu anki hesap otomatik olarak yedeklenecektir. Devam edilsin mi?","Yedek geri yükle",MessageBoxButton.YesNo,MessageBoxImage.Warning)!=MessageBoxResult.Yes) return;
        bool restored=false;
        // restored becomes true only after db.Restore returns without throwing, so the completion
        // message and Close below happen only for a finished restore. Run gets an empty message
        // string here, and the completion text comes from the MessageBox below.
        await Run(async()=>{await Task.Run(()=>db.Restore(open.FileName));restored=true;},"");
        if(!restored) return;
        MessageBox.Show(this,"Yedek geri yüklendi. Program kapanacak; yeniden açıldığında yedekteki kullanıcı adı ve şifreyle giriş yapın.","Geri yükleme tamamlandı");
        // Close raises Window_Closing and Window_Closed, so the timers stop and trial state is
        // saved.
        Close();
    }
    private void PeriodButton_Click(object sender, RoutedEventArgs e) => PeriodSettings();
    private async void UpdateButton_Click(object sender, RoutedEventArgs e) => await CheckUpdates(true);
    private void UpdateSettingsButton_Click(object sender, RoutedEventArgs e) => UpdateSettings();
    private async void SupportButton_Click(object sender, RoutedEventArgs e) => await ShowSupportReport();
    private void ResetButton_Click(object sender, RoutedEventArgs e) => ResetSettings();
    private void HistoryButton_Click(object sender, RoutedEventArgs e) => new HistoryWindow(db){Owner=this}.ShowDialog();
    private async void PaymentButton_Click(object sender, RoutedEventArgs e)=> await OpenPayment();
}
