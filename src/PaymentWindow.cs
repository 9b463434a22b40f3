/*
 * Shows the licence state, lists plans from the last licence-server reply and opens the checkout
 * page in the browser. Check refreshes the shared licence when the window loads and on request,
 * then rebuilds the plan list from the new reply. Pay reads the checkout address from that same
 * reply, so it only proceeds after a check has received one.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;

namespace StokDepo;

/// <summary>Packages and payment: asks the licence server, lists its plans and opens its checkout page.</summary>
public sealed class PaymentWindow : Window
{
    private readonly Database db;
    private readonly Button check;
    private readonly TextBlock state = Ui.Note(""), price = Ui.Text("", 20, true), terms = Ui.Note("");
    private readonly ComboBox plans = new() { Margin = new Thickness(0, 0, 0, 8) };
    private Task? running;

    public PaymentWindow(Database database)
    {
        db = database;
        Ui.Size(this, "Paketler ve ödeme · Stok Depo 4.0.3", 760, 720);
        DockPanel root = new() { Margin = new Thickness(22) };
        Content = root;
        WrapPanel tools = new();
        DockPanel.SetDock(tools, Dock.Bottom); root.Children.Add(tools);
        StackPanel body = new();
        root.Children.Add(new ScrollViewer { Content = body, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        body.Children.Add(Ui.Text("Paketler ve ödeme", 24, true));
        body.Children.Add(state);
        body.Children.Add(plans); body.Children.Add(price); body.Children.Add(terms);
        body.Children.Add(Ui.Note("Ödeme PayTR güvenli ödeme sayfasında yapılır; otomatik kart çekimi yoktur. Ödemeden sonra Ödeme yaptım, kontrol et düğmesine basın. Süre bitse de kayıtlarınız silinmez."));
        // Price and terms follow the selected plan, and clearing the selection empties both.
        plans.SelectionChanged += (_, _) => { var p = plans.SelectedItem as LicensePlan; price.Text = p == null ? "" : N.Money(p.price, "TRY"); terms.Text = p?.terms ?? ""; };
        tools.Children.Add(Ui.Button("PayTR ile güvenli ödeme ↗", (_, _) => Pay(), true));
        tools.Children.Add(check = Ui.Button("Ödeme yaptım, kontrol et", async (_, _) => await Check()));
        tools.Children.Add(Ui.Button("Kayıtlarıma dön", (_, _) => Close()));
        Loaded += async (_, _) => await Check();
    }

    /// <summary>Asks the licence server again; a check already running is shared.</summary>
    public Task Check() => running is { IsCompleted: false } ? running : running = Refresh();

    /// <summary>
    /// This only runs through Check, which reuses an unfinished task, so the load event and
    /// repeated clicks never post two requests at once.
    /// </summary>
    private async Task Refresh()
    {
        check.Content = "Kontrol ediliyor…"; check.IsEnabled = false;
        try { await db.License.RefreshAsync(); }
        finally { check.Content = "Ödeme yaptım, kontrol et"; check.IsEnabled = true; }
        state.Text = db.License.Active ? "✓ " + db.License.Summary : db.License.Message;
        // The previously chosen plan id is remembered so the same plan is reselected after the
        // list is replaced. If it is gone, the first plan, or none, is selected.
        var old = (plans.SelectedItem as LicensePlan)?.id;
        // With no reply yet, the plan list is empty.
        var list = db.License.Reply?.plans ?? [];
        plans.ItemsSource = list;
        plans.SelectedItem = list.FirstOrDefault(p => p.id == old) ?? list.FirstOrDefault();
    }

    private void Pay()
    {
        var url = db.License.Reply?.checkout_url ?? "";
        if (url.Length == 0) { state.Text = "Ödeme sayfası şu anda kullanılamıyor. Bağlantınızı kontrol edip Ödeme yaptım, kontrol et düğmesine basın."; return; }
        // An address without "?" gets "?plan=", and one that already has a query gets "&plan=".
        // The plan id is percent-encoded.
        if (plans.SelectedItem is LicensePlan plan) url += (url.Contains('?') ? "&" : "?") + "plan=" + Uri.EscapeDataString(plan.id);
        // Shell execute hands the address to the default browser.
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
        catch (Exception ex) { Ui.Error(this, ex); }
    }
}
