/*
 * Dialogs for maintenance and settings tasks: period lock, business reset with backup, support
 * report export, update notice, draft picker and archive browser. The form-based dialogs derive
 * from FormWindow and put their work in OnSave. OnSave copies control values into locals on the UI
 * thread, then runs the database or file call inside Task.Run. The other windows build a DockPanel
 * by hand, with a button row docked at the bottom.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;

namespace StokDepo;

public sealed class PeriodLockWindow : FormWindow
{
    public PeriodLockWindow(Database db) : base("Dönem kilidi", 620, 610)
    {
        // The lock read at open time is passed to SetPeriodLock along with the new value. When no
        // lock exists, the picker defaults to yesterday.
        var old = db.PeriodLock();
        Message.Text = "Kontrolünü tamamladığınız tarihe kadar alış/satış, stok ve kasa kayıtlarını koruyun. Kilit tarihi dahildir. Yeni tarihli ödeme ve iadeler yapılabilir.";
        var enabled = Check("Dönem kilidini kullan", old != null);
        var date = Date("Bu tarih ve öncesi kilitli", old ?? DateTime.Today.AddDays(-1));
        date.IsEnabled = enabled.IsChecked == true;
        enabled.Checked += (_, _) => date.IsEnabled = true;
        enabled.Unchecked += (_, _) => date.IsEnabled = false;
        Fields.Children.Add(Ui.Note("Kilidi değiştirmek veya kaldırmak yönetici şifresi gerektirir ve işlem geçmişine yazılır. Bugünü seçerseniz bugün yeni hareket kaydedemezsiniz. Yedek geri yükleme, yedekteki kilidi geri getirir."));
        var password = new PasswordBox { MaxLength = 200 };
        Field("Mevcut yönetici şifresi", password);
        OnSave = async () =>
        {
            // When the lock is enabled, a date must be picked. When it is disabled, until becomes
            // null and the lock is removed.
            if (enabled.IsChecked == true && date.SelectedDate is not DateTime value) throw new InvalidOperationException("Kilit tarihi seçin.");
            var until = enabled.IsChecked == true ? date.SelectedDate : (DateTime?)null;
            // The password is read here on the UI thread, because WPF controls cannot be accessed
            // from inside Task.Run.
            var pass = password.Password;
            await Task.Run(() => db.SetPeriodLock(until, old, pass));
        };
    }
}

public sealed class ResetBusinessWindow : FormWindow
{
    /// <summary>
    /// Holds the path returned by ResetBusiness after a successful save; it stays empty when the
    /// dialog is cancelled or the reset throws.
    /// </summary>
    public string BackupPath { get; private set; } = "";

    public ResetBusinessWindow(Database db) : base("İşletmeyi güvenli sıfırla", 650, 680)
    {
        SaveButton.Content = "Yedek al ve işletmeyi sıfırla";
        // Turning off IsDefault means pressing Enter does not trigger the reset button.
        SaveButton.IsDefault = false;
        Message.Text = "Tüm işletme kayıtları, kullanıcılar ve ayarlar kaldırılır. Program yeniden açıldığında ilk kurulum gelir. Lisans, deneme süresi ve önceki yedekler korunur.";
        Fields.Children.Add(Ui.Note("Yanlış kayıt düzeltmek için sıfırlamayın; ilgili kaydı düzenleyin. Sıfırlamadan önce tam yedek alınır ve doğrulanır. Yedek alınamazsa sıfırlama başlamaz."));
        var target = Input("Eski işletmenin tam yedeği", "");
        // Read-only, so the path can only come from the save dialog below.
        target.IsReadOnly = true;
        Fields.Children.Add(Ui.Button("Yedek dosyasını seç", (_, _) =>
        {
            // The suggested name carries a yyyyMMdd-HHmmss timestamp, so repeated resets do not
            // overwrite an earlier backup by default.
            var dialog = new SaveFileDialog { Filter = "Stok Depo tam yedek|*.stokyedek", FileName = "Sifirlama-oncesi-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".stokyedek" };
            if (dialog.ShowDialog(this) == true) target.Text = dialog.FileName;
        }));
        var password = new PasswordBox { MaxLength = 200 };
        Field("Mevcut yönetici şifresi", password);
        var confirmation = Input("Onaylamak için İŞLETMEMİ SIFIRLA yazın", "");
        OnSave = async () =>
        {
            // Only an empty path is checked here. The password and the typed confirmation text are
            // passed to ResetBusiness unchecked.
            if (target.Text.Length == 0) throw new InvalidOperationException("Önce yedek dosyasını seçin.");
            var pass = password.Password;
            var text = confirmation.Text;
            var path = target.Text;
            BackupPath = await Task.Run(() => db.ResetBusiness(pass, text, path));
        };
    }
}

public sealed class SupportReportWindow : FormWindow
{
    public SupportReportWindow(string preview) : base("Destek raporu", 760, 670)
    {
        Message.Text = "Aşağıdaki teknik bilgileri inceleyin. Rapor kayıtlarınızı veya şifrelerinizi içermez; kendiliğinden gönderilmez. ZIP’i gerekirse yapımcıyla paylaşabilirsiniz.";
        // The same preview text shown read-only here is the string written into the ZIP, so what
        // is saved is what the user reviewed.
        var details = Input("Rapora eklenecek bilgiler", preview, true);
        details.IsReadOnly = true; details.Height = 310; details.VerticalScrollBarVisibility = ScrollBarVisibility.Auto; details.FontSize = 12;
        SaveButton.Content = "ZIP olarak kaydet";
        OnSave = async () =>
        {
            var dialog = new SaveFileDialog { Filter = "Destek raporu|*.zip", FileName = "Stok-Depo-Destek-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".zip" };
            // Cancelling the file dialog throws with a message instead of returning normally.
            if (dialog.ShowDialog(this) != true) throw new InvalidOperationException("Rapor kaydedilmedi.");
            var path = dialog.FileName;
            await Task.Run(() => SupportReport.Save(path, preview));
        };
    }
}

/// <summary>
/// Shows details of an available release and can open its download page. Nothing is downloaded or
/// installed from this window.
/// </summary>
public sealed class UpdateWindow : Window
{
    public UpdateWindow(UpdateRelease release)
    {
        Ui.Size(this, "Stok Depo güncellemesi", 640, 560);
        Content = new DockPanel { Margin = new Thickness(24) };
        var root = (DockPanel)Content;
        var tools = new WrapPanel();
        DockPanel.SetDock(tools, Dock.Bottom);
        root.Children.Add(tools);
        tools.Children.Add(Ui.Button("İndirme sayfasını aç", (_, _) => OpenReleasePage(release), true));
        // Clipboard access can throw when another process holds the clipboard, so errors are shown
        // in a message instead of escaping the click handler.
        tools.Children.Add(Ui.Button("SHA256 kopyala", (_, _) => { try { Clipboard.SetText(release.Sha256); } catch (Exception error) { Ui.Error(this, error); } }));
        tools.Children.Add(Ui.Button("Kapat", (_, _) => Close()));
        var panel = new StackPanel();
        root.Children.Add(new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        panel.Children.Add(Ui.Text("Stok Depo " + release.Version + " hazır", 24, true));
        // Only "x64" is shown as 64 bit; any other architecture value reads as 32 bit. ToString(3)
        // prints three version components.
        panel.Children.Add(Ui.Note($"Bilgisayarınıza uygun sürüm: {(release.Architecture == "x64" ? "64" : "32")} bit. Kurulu sürüm: {UpdateService.Current.ToString(3)}."));
        panel.Children.Add(Ui.Text(release.Notes, 14, false));
        panel.Children.Add(Ui.Note("Önce tam yedek alın. İndirdiğiniz paketi açın; eski programı kapatıp yeni EXE’yi aynı Windows hesabıyla çalıştırın. Kayıtlarınız ve lisansınız korunur."));
        panel.Children.Add(Ui.Note("İndirme adresi: " + release.Url));
        panel.Children.Add(Ui.Note("İndirme dosyasının SHA256 değeri: " + release.Sha256));
    }

    private void OpenReleasePage(UpdateRelease release)
    {
        try
        {
            // The address must pass UpdateService.SafeDownload before it is handed to the shell. A
            // rejected address throws, and the catch below reports it.
            if (!UpdateService.SafeDownload(release.Url)) throw new InvalidDataException("İndirme adresi doğrulanamadı.");
            // UseShellExecute lets Windows open the URL with the default browser instead of
            // treating it as a program path.
            Process.Start(new ProcessStartInfo(release.Url) { UseShellExecute = true });
        }
        catch (Exception ex) { Ui.Error(this, ex); }
    }
}

public sealed class DraftsWindow : Window
{
    /// <summary>
    /// Set to the chosen draft's document just before the window closes; it stays null if the user
    /// closes without choosing.
    /// </summary>
    public Document? Selected { get; private set; }

    public DraftsWindow(Database db)
    {
        Ui.Size(this, "Taslaklar", 860, 600);
        Content = new DockPanel { Margin = new Thickness(24) };
        var dock = (DockPanel)Content;
        var tools = new WrapPanel();
        DockPanel.SetDock(tools, Dock.Bottom);
        dock.Children.Add(tools);
        var grid = Ui.Grid(("Taslak", "Title", -2), ("Son değişiklik", "Updated", 190));
        dock.Children.Add(grid);
        tools.Children.Add(Ui.Button("Devam et", (_, _) => OpenSelected(), true));
        tools.Children.Add(Ui.Button("Taslağı sil", (_, _) =>
        {
            // Deletion needs both a selected row and a confirmation, and the grid is then reloaded
            // from db.Drafts.
            if (grid.SelectedItem is StoredDraft draft && Ui.Confirm(this, "Yalnızca seçili taslak silinsin mi?"))
            {
                db.ClearDraft(draft.Id);
                Refresh();
            }
        }));
        tools.Children.Add(Ui.Button("Kapat", (_, _) => Close()));
        grid.MouseDoubleClick += (_, _) => OpenSelected();
        void Refresh() => grid.ItemsSource = db.Drafts();
        void OpenSelected()
        {
            if (grid.SelectedItem is StoredDraft draft)
            {
                Selected = draft.Document;
                Close();
            }
            else MessageBox.Show(this, "Önce bir taslak seçin.");
        }
        Refresh();
    }
}

/// <summary>
/// Browses archived products or parties page by page, with search and an admin-only restore.
/// </summary>
public sealed class ArchiveWindow : Window
{
    public ArchiveWindow(Database db, bool products)
    {
        Ui.Size(this, products ? "Arşivdeki ürünler" : "Arşivdeki hesaplar", 850, 620);
        Content = new DockPanel { Margin = new Thickness(24) };
        var root = (DockPanel)Content;
        var find = new TextBox { Margin = new Thickness(0, 0, 0, 12), ToolTip = "Ad / barkod / telefon ile ara" };
        DockPanel.SetDock(find, Dock.Top);
        root.Children.Add(find);
        var tools = new WrapPanel();
        DockPanel.SetDock(tools, Dock.Bottom);
        root.Children.Add(tools);
        var grid = Ui.Grid(("Ad", "Name", -2), (products ? "Barkod" : "Telefon", products ? "Barcode" : "Phone", 150));
        root.Children.Add(grid);
        var info = Ui.Text("", 12, false);
        var page = 0;
        // A counter shared by every Load call; only the call holding the latest value may write to
        // the grid.
        var generation = 0L;
        var restore = Ui.Button("Yeniden etkinleştir", async (_, _) =>
        {
            if (grid.SelectedItem == null) { info.Text = "Önce bir kayıt seçin."; return; }
            if (!Ui.Confirm(this, "Seçili kayıt yeniden kullanım listesine alınsın mı?")) return;
            tools.IsEnabled = false;
            try
            {
                var selected = grid.SelectedItem;
                // The selection is copied before Task.Run. Any item that is not a Product is cast
                // to Party.
                await Task.Run(() => { if (selected is Product product) db.RestoreProduct(product); else db.RestoreParty((Party)selected); });
                await Load();
            }
            catch (Exception ex) { info.Text = ex.Message; }
            finally { tools.IsEnabled = true; }
        });
        // Restore is enabled only when the session is an admin and the trial is active.
        restore.IsEnabled = db.Session.Admin && db.Trial.Active;
        tools.Children.Add(restore);
        tools.Children.Add(Ui.Button("‹", async (_, _) => { page = Math.Max(0, page - 1); await Load(); }));
        // The page count has no upper limit here; Load replaces page with result.Number returned
        // by the database.
        tools.Children.Add(Ui.Button("›", async (_, _) => { page++; await Load(); }));
        tools.Children.Add(info);
        // Acts as a debounce. Each keystroke resets to page 0 and restarts the 250 ms timer, so
        // Load runs only after typing pauses.
        var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
        timer.Tick += async (_, _) => { timer.Stop(); await Load(); };
        find.TextChanged += (_, _) => { page = 0; timer.Stop(); timer.Start(); };
        Loaded += async (_, _) => await Load();
        // Bumping generation on close makes any Load still running discard its result.
        Closed += (_, _) => { generation++; timer.Stop(); };
        async Task Load()
        {
            // Example: a load started as version 1 is still running when a keystroke starts
            // version 2; when version 1 returns, 1 differs from 2, so its rows are dropped.
            var version = ++generation;
            var query = find.Text;
            try
            {
                if (products)
                {
                    var result = await Task.Run(() => db.ArchivedProducts(query, page));
                    if (version != generation) return;
                    grid.ItemsSource = result.Rows; page = result.Number; info.Text = result.Count + " kayıt";
                }
                else
                {
                    var result = await Task.Run(() => db.ArchivedParties(query, page));
                    if (version != generation) return;
                    grid.ItemsSource = result.Rows; page = result.Number; info.Text = result.Count + " kayıt";
                }
            }
            catch (Exception ex) { info.Text = ex.Message; }
        }
    }
}
