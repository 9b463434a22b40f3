/*
 * Shows a paged list of transfers between money accounts, reloading it on a background thread
 * whenever the filter, page, or data changes, and lets the user add or cancel a transfer. Add and
 * Cancel share the busy flag, which stops them overlapping and keeps the window from closing
 * mid-operation. ProductPriceEntry attaches to a product form's buy, sell and VAT boxes. It lets
 * prices be typed with VAT included or excluded, converts the box contents when the mode is
 * toggled, and always reads them back as VAT-excluded values.
 */
using System.Windows;
using System.Windows.Controls;

namespace StokDepo;

public sealed class MoneyTransfersWindow : Window
{
    /// <summary>
    /// Row wrapper for the grid: Source and Target hold display names resolved in LoadPage, while
    /// the other columns pass through from the transfer.
    /// </summary>
    private sealed record TransferView(MoneyTransfer Item, string Source, string Target)
    {
        public string DateText => Item.DateText;
        public string AmountText => Item.AmountText;
        public string Note => Item.Note;
        public string Status => Item.Status;
    }
    public MoneyTransfersWindow(Database db)
    {
        this.db = db;
        Ui.Size(this, "Kasa / banka arası aktarım", 980, 700);
        var root = new DockPanel { Margin = new Thickness(22) };
        Content = root;
        var top = new StackPanel();
        top.Children.Add(Ui.Text("Hesaplar arası aktarım", 24, true));
        info = Ui.Note("Aktarım, kaynağı azaltıp hedefi artırır. Satış, tahsilat, gelir veya gider sayılmaz; toplam paranız değişmez. Yanlış kaydı iptal edip yenisini girin.");
        top.Children.Add(info);
        DockPanel.SetDock(top, Dock.Top);
        root.Children.Add(top);
        var actions = new WrapPanel();
        top.Children.Add(actions);
        grid = Ui.Grid(new (string, string, double)[]
        {
            ("Tarih", nameof(TransferView.DateText), 110),
            ("Kaynak", nameof(TransferView.Source), 140),
            ("Hedef", nameof(TransferView.Target), 140),
            ("Tutar", nameof(TransferView.AmountText), 130),
            ("Açıklama", nameof(TransferView.Note), -1),
            ("Durum", nameof(TransferView.Status), 100),
        });
        root.Children.Add(grid);
        top.Children.Add(new RecordFilterBar(this, Filter));
        actions.Children.Add(Ui.Button("+ Aktarım", (_, _) => Add(), true));
        actions.Children.Add(Ui.Button("Seçili aktarımı iptal et", (_, _) => Cancel(), false));
        actions.Children.Add(Ui.Button("‹", (_, _) => Move(-1), false));
        actions.Children.Add(Ui.Button("›", (_, _) => Move(1), false));
        Loaded += async (_, _) => await LoadPage();
        // LoadPage does not set busy, so only a pending add or cancel blocks closing.
        Closing += (_, e) => { if (busy) e.Cancel = true; };
    }
    private readonly Database db; private int page; private DateTime? from, to; private readonly DataGrid grid; private readonly TextBlock info; private bool busy;
    private async Task LoadPage()
    {
        try
        {
            // The requested page is replaced by the page number the result reports, so Move's
            // upper bound is whatever the database returns.
            var value = await Task.Run(() => db.MoneyTransfers(page, from, to));
            page = value.Number;
            // Account names are looked up on the UI thread; an id with no matching account is
            // shown as the raw id.
            var accounts = db.MoneyAccounts().ToDictionary(x => x.Id, x => x.Name);
            grid.ItemsSource = value.Rows.Select(x => new TransferView(
                x,
                accounts.GetValueOrDefault(x.Source, x.Source),
                accounts.GetValueOrDefault(x.Target, x.Target))).ToList();
            info.Text = $"{value.Count} aktarım · Sayfa {page + 1} · Gelir/gider toplamlarına dahil değildir.";
        }
        catch (Exception error) { info.Text = error.Message; }
    }
    private async Task Filter(RecordFilter filter)
    {
        from = filter.From;
        to = filter.To;
        page = 0;
        await LoadPage();
    }
    private async void Add()
    {
        // The flag is set before any await, so a second click while an operation is running
        // returns immediately.
        if (busy) return; busy = true;
        try
        {
            var form = new FormWindow("Para aktar", 580, 580) { Owner = this };
            var accounts = db.MoneyAccounts();
            ComboBox source = new() { ItemsSource = accounts, DisplayMemberPath = "Name", SelectedValuePath = "Id", SelectedValue = "cash" };
            ComboBox target = new() { ItemsSource = accounts, DisplayMemberPath = "Name", SelectedValuePath = "Id", SelectedValue = "bank" };
            form.Field("Kaynak hesap", source); form.Field("Hedef hesap", target);
            var date = form.Date("Tarih", DateTime.Today);
            var amount = form.Input("Aktarılan TL tutarı");
            var note = form.Input("Açıklama");
            // The id is created once per dialog, so every save attempt from this form carries the
            // same transfer id.
            var id = N.Id();
            form.OnSave = async () =>
            {
                // An empty account selection becomes an empty id rather than null.
                var value = new MoneyTransfer(id, date.SelectedDate ?? throw new InvalidOperationException("Tarih seçin."),
                    source.SelectedValue?.ToString() ?? "", target.SelectedValue?.ToString() ?? "", N.Parse(amount.Text), note.Text);
                await Task.Run(() => db.SaveMoneyTransfer(value));
            };
            // The list reloads after the dialog closes whether or not anything was saved.
            form.ShowDialog(); await LoadPage();
        }
        catch (Exception error) { info.Text = error.Message; }
        finally { busy = false; }
    }
    private async void Cancel()
    {
        if (busy) return; busy = true;
        try
        {
            if (grid.SelectedItem is not TransferView row) throw new InvalidOperationException("Önce aktarım seçin.");
            // If the user declines, nothing is cancelled, but the page still reloads.
            if (Ui.Confirm(this, "Para aktarımı iptal edilsin mi? İki hesabın etkisi birlikte geri alınır."))
                await Task.Run(() => db.CancelMoneyTransfer(row.Item));
            await LoadPage();
        }
        catch (Exception error) { info.Text = error.Message; }
        finally { busy = false; }
    }
    /// <summary>
    /// Paging never goes below page 0. It is not guarded by busy.
    /// </summary>
    private async void Move(int step) { page = Math.Max(0, page + step); await LoadPage(); }
}
/// <summary>
/// The boxes show net prices when included is false and VAT-inclusive prices when it is true; Read
/// converts either case to net.
/// </summary>
public sealed class ProductPriceEntry
{
    private readonly TextBox buy, sell, tax;
    private bool included;
    private bool changing;
    public ProductPriceEntry(FormWindow form, TextBox buy, TextBox sell, TextBox tax, bool enabled)
    {
        this.buy = buy; this.sell = sell; this.tax = tax;
        // Without the checkbox, included stays false and Read returns the parsed text unchanged.
        if (!enabled) return;
        var mode = form.Check("Ürün fiyatlarını KDV dahil gir", false);
        var summary = Ui.Note("");
        form.Fields.Children.Insert(form.Fields.Children.IndexOf(tax) + 1, summary);
        int index = form.Fields.Children.IndexOf(mode);
        form.Fields.Children.RemoveAt(index);
        // After the checkbox is removed, inserting it at IndexOf(buy) - 1 places it before the
        // element directly preceding the buy box, which Labels treats as that box's label.
        form.Fields.Children.Insert(form.Fields.Children.IndexOf(buy) - 1, mode);
        mode.Checked += (_, _) => Convert();
        mode.Unchecked += (_, _) => Convert();
        buy.TextChanged += (_, _) => Update();
        sell.TextChanged += (_, _) => Update();
        tax.TextChanged += (_, _) => Update();
        Update();
        void Labels()
        {
            foreach (var pair in new (TextBox Box, string Name)[] { (buy, "Alış birim fiyatı"), (sell, "Satış birim fiyatı") })
            {
                var index = form.Fields.Children.IndexOf(pair.Box);
                if (index > 0 && form.Fields.Children[index - 1] is TextBlock label)
                    label.Text = pair.Name + " · TL / KDV " + (included ? "dahil" : "hariç");
            }
        }
        void Update()
        {
            try
            {
                var rate = N.Percent(tax.Text, "KDV");
                var b = Read(buy);
                var s = Read(sell);
                summary.Text = Explain("Alış", b, rate) + "\n" + Explain("Satış", s, rate) + "\nKayıtlı birim fiyat KDV hariç ve en fazla 4 ondalıktır. İşlemde dahil fiyat girişi ayrıca seçilebilir.";
            }
            catch { summary.Text = "Özeti görmek için geçerli fiyat ve KDV oranı girin."; }
        }
        void Convert()
        {
            // The changing flag stops Convert from re-entering when the catch block resets
            // IsChecked, which raises Checked or Unchecked again.
            if (changing) return;
            try
            {
                var rate = N.Percent(tax.Text, "KDV");
                var b = Read(buy);
                var s = Read(sell);
                // Both prices were read in the old mode, so they are net; they are then rewritten
                // for the new mode. For example, at 20% a box showing 120 gross reads as 100 net;
                // unchecking shows 100, and checking again shows 120.
                included = mode.IsChecked == true;
                changing = true;
                buy.Text = N.Qty(included ? GrossPrice(b, rate) : b);
                sell.Text = N.Qty(included ? GrossPrice(s, rate) : s);
                Labels();
                Update();
            }
            catch (Exception error) { changing = true; mode.IsChecked = included; form.Message.Text = error.Message; }
            finally { changing = false; }
        }
    }
    private static string Explain(string title, decimal price, decimal rate)
    {
        // Uses a one-unit line so the summary shows the same net, tax and total figures a line
        // item would compute.
        var line = new Line { Price = price, Tax = rate, Quantity = 1 };
        return title + ": KDV hariç " + N.Money(line.Net, "TRY") + " + KDV " + N.Money(line.TaxAmount, "TRY") + " = " + N.Money(line.Total, "TRY");
    }
    public static decimal NetPrice(decimal price, decimal rate)
    {
        // Rates outside 0–100 and negative prices are rejected before dividing.
        if (price < 0 || rate is < 0 or > 100) throw new InvalidOperationException("Fiyat ve KDV oranını kontrol edin.");
        N.Q(price);
        // Example: 120 at 20% gives 120 / 1.2 = 100.0000; results are rounded to 4 decimals, with
        // halves rounded away from zero.
        return decimal.Round(price / (1 + rate / 100m), 4, MidpointRounding.AwayFromZero);
    }
    /// <summary>
    /// Inverse of NetPrice without its range checks; 100 at 20% gives 120.0000.
    /// </summary>
    public static decimal GrossPrice(decimal price, decimal rate) => decimal.Round(price * (1 + rate / 100m), 4, MidpointRounding.AwayFromZero);
    private decimal Read(TextBox field)
    {
        // A blank box counts as 0, so an empty price is not a parse error.
        var value = string.IsNullOrWhiteSpace(field.Text) ? 0 : N.Parse(field.Text);
        return included ? NetPrice(value, N.Percent(tax.Text, "KDV")) : value;
    }
    public decimal ReadBuy() => Read(buy);
    public decimal ReadSell() => Read(sell);
}
