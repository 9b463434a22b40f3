/*
 * Shows one product's movements or one account's statement as a paged grid, with PDF and CSV
 * export. Filter changes, the paging buttons and the payment dialog all lead to Reload. Reload
 * queries the database on a worker thread and applies the result only if no newer reload has
 * started since. Output builds a whole-ledger report off the UI thread while the window is
 * disabled and cannot be closed. It then either writes a CSV file or opens the report in a modal
 * preview, reloading the grid afterwards.
 */
using System.Windows;
using System.Windows.Controls;

namespace StokDepo;

public class LedgerWindow : Window
{
    private readonly Database db;
    private readonly string id, label;
    private readonly bool product;
    private readonly DataGrid grid;
    /// <summary>
    /// summary holds the period totals, a note or error text, and count holds the row total and
    /// page number.
    /// </summary>
    private readonly TextBlock summary = Ui.Note("Hazırlanıyor…"), count = Ui.Text("", 14);
    private int page;
    private RecordFilter filter = new(null, null, "", "all");
    // Avoid two simultaneous database tasks per ledger window: an older query can otherwise
    // resolve late and erase a newer result/error.
    private long generation;
    /// <summary>
    /// Stays set for the whole of Output, which blocks a second export and cancels any attempt to
    /// close the window.
    /// </summary>
    private bool outputBusy;

    public LedgerWindow(Database database, string entityId, string entityName, bool isProduct)
    {
        db = database; id = entityId; label = entityName; product = isProduct;
        Ui.Size(this, (product ? "Ürün hareketleri · " : "Hesap dökümü · ") + label, 1160, 810);
        DockPanel panel = new() { Margin = new Thickness(22) };
        Content = panel;
        StackPanel heading = new(); heading.Children.Add(Ui.Text(label, 24, true));
        // A new filter always restarts at the first page.
        heading.Children.Add(new RecordFilterBar(this, async value => { filter = value; page = 0; await Reload(); }));
        heading.Children.Add(summary);
        DockPanel.SetDock(heading, Dock.Top); panel.Children.Add(heading);
        WrapPanel tools = new(); DockPanel.SetDock(tools, Dock.Bottom); panel.Children.Add(tools);
        tools.Children.Add(Ui.Button(product ? "PDF hareket dökümü" : "PDF hesap dökümü", async (_, _) => await Output(false)));
        tools.Children.Add(Ui.Button("CSV dışa aktar", async (_, _) => await Output(true), false));
        if (!product)
        {
            Button collection = Ui.Button("Tahsilat / ödeme ekle", async (_, _) =>
            {
                var window = new CashWindow(db, new CashEntry { PartyId = id, PartyName = label }) { Owner = this };
                if (window.ShowDialog() == true) await Reload();
            }, false);
            // Adding a payment requires both a writable session and an active trial.
            collection.IsEnabled = db.Session.CanWrite && db.Trial.Active; tools.Children.Add(collection);
        }
        // Previous stops at page 0, while Next has no bound here; Reload writes back the page
        // number the query returns.
        tools.Children.Add(Ui.Button("‹ Önceki", async (_, _) => { page = Math.Max(0, page - 1); await Reload(); }, false));
        tools.Children.Add(Ui.Button("Sonraki ›", async (_, _) => { page++; await Reload(); }, false));
        tools.Children.Add(Ui.Button("Kapat", (_, _) => Close(), false));
        tools.Children.Add(count);
        grid = Ui.Grid(("Tarih", nameof(LedgerRow.DateText), 95), ("Belge", nameof(LedgerRow.Number), 150),
            ("İşlem", nameof(LedgerRow.Kind), 140), (product ? "Hesap" : "Açıklama", nameof(LedgerRow.Name), -1),
            (product ? "Giriş" : "Artış TL", nameof(LedgerRow.IncreaseText), 100),
            (product ? "Çıkış" : "Azalış TL", nameof(LedgerRow.DecreaseText), 100),
            (product ? "Kalan" : "Bakiye TL", nameof(LedgerRow.BalanceText), 110), ("Durum", nameof(LedgerRow.State), 90));
        panel.Children.Add(Ui.Card(grid));
        Loaded += async (_, _) => await Reload();
        Closing += (_, e) => { if (outputBusy) e.Cancel = true; };
        // Bumping generation on close makes any query still running discard its result.
        Closed += (_, _) => { generation++; };
    }
    private async Task Reload()
    {
        // Each call takes a new version, and the later checks compare it with generation, so a
        // slower older query cannot overwrite a newer result or error.
        long version = ++generation;
        // Filter and page are copied before the await, so changes made in the meantime do not
        // alter this query.
        var currentFilter = filter; var currentPage = page;
        grid.IsEnabled = false;
        try
        {
            var loaded = await Task.Run(() => db.Ledger(id, product, currentFilter, currentPage));
            if (version != generation) return;
            grid.ItemsSource = loaded.Page.Rows;
            // Adopts the page number the query settled on, which may differ from the one
            // requested.
            page = loaded.Page.Number;
            summary.Text = $"{currentFilter.DateLabel} · Devir: {Money(loaded.Opening)} · Artış: {Money(loaded.Increase)} · Azalış: {Money(loaded.Decrease)} · Dönem sonu: {Money(loaded.Closing)}" +
                (product ? "\nMiktarlar ürünün birimindedir; iptal edilen belgeler dahil edilmez." : "\nPozitif bakiye alacağımız, negatif bakiye borcumuzdur. İptaller bakiyeyi etkilemez.");
            count.Text = $"{loaded.Page.Count:N0} kayıt · Sayfa {page + 1}";
        }
        catch (Exception exception)
        {
            if (version == generation) { grid.ItemsSource = null; count.Text = "Liste yüklenemedi."; summary.Text = exception.Message + " Yeniden Filtrele düğmesine basabilirsiniz."; }
        }
        finally { if (version == generation) grid.IsEnabled = true; }
        return;
        // Product ledgers show quantities, and account ledgers show money.
        string Money(decimal value) => product ? N.Qty(value) : N.Money(value);
    }
    private async Task Output(bool csv)
    {
        if (outputBusy) return;
        var currentFilter = filter; string? file = null;
        if (csv)
        {
            Microsoft.Win32.SaveFileDialog dialog = new() { Filter = "Excel uyumlu CSV|*.csv", FileName = product ? "Urun-hareketleri.csv" : "Hesap-dokumu.csv" };
            // Cancelling the save dialog returns before anything is disabled.
            if (dialog.ShowDialog(this) != true) return; file = dialog.FileName;
        }
        // Whole-ledger report generation can take noticeable time on a large database.
        // Keep the owner modal fixed for the duration: concurrent report reads on this window's
        // connection would otherwise let a late completion reopen a report after Kapat.
        outputBusy = true; IsEnabled = false;
        summary.Text = "Çıktı hazırlanıyor…";
        try
        {
            var report = await Task.Run(() => db.LedgerReport(id, label, product, currentFilter, !csv));
            if (csv)
            {
                // Uses the CSV-specific headers and rows when the report supplies them, and falls
                // back to the display ones otherwise.
                await Task.Run(() => Tabular.Csv(file!, new[] { report.CsvHeaders ?? report.Headers }.Concat(report.CsvRows ?? report.Rows)));
                summary.Text = "CSV kaydedildi: " + file;
                return;
            }
            // The preview opens only while the window is still visible, and the window is
            // re-enabled first; the grid reloads once the preview closes.
            if (IsVisible) { IsEnabled = true; new OutputWindow(db.ReadSettings(), report, "Stok-Depo-Rapor") { Owner = this }.ShowDialog(); await Reload(); }
        }
        catch (Exception exception) { summary.Text = "Çıktı oluşturulamadı: " + exception.Message; Ui.Error(this, exception); }
        finally { outputBusy = false; IsEnabled = true; }
    }
}
/// <summary>
/// An account statement is a ledger window fixed to one party, in money mode.
/// </summary>
public sealed class StatementWindow : LedgerWindow { public StatementWindow(Database db, Party party) : base(db, party.Id, party.Name, false) { } }
