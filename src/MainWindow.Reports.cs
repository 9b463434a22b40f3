/*
 * Report and print actions for the main window. Each method loads its data through db inside
 * Task.Run so the window stays responsive. It then opens an OutputWindow as a modal dialog owned
 * by this window, passing the saved settings. When there is nothing to show, the methods give a
 * hint or notice and open no window.
 */
using System.Windows;

namespace StokDepo;

public partial class MainWindow : Window
{
    private async Task ShowDocumentOutput(Document d)
    {
        // The document is reloaded by id from the database instead of using the passed object, and
        // a missing record ends the action with an exception.
        var document = await Task.Run(() => db.GetDocument(d.Id)) ?? throw new InvalidOperationException("Belge bulunamadı.");
        new OutputWindow(db.ReadSettings(), document) { Owner = this }.ShowDialog();
    }

    private async Task ShowReportOutput(string s, string q, RecordFilter f)
    {
        // A report with no rows is taken to mean nothing usable was selected, so the selection
        // hint is shown instead of an empty output window.
        var report = await Task.Run(() => db.ListReport(s, q, f, true));
        if (report.Rows.Count == 0) { ShowSelectionHint(); return; }
        new OutputWindow(db.ReadSettings(), report, "Stok-Depo-Rapor", null) { Owner = this }.ShowDialog();
    }

    /// <summary>
    /// Prints barcode labels for the selected grid rows, with the copy count and price option taken
    /// from a small form.
    /// </summary>
    private async Task Labels()
    {
        var products = table.SelectedItems.Cast<Product>().ToList();
        if (products.Count == 0) { ShowSelectionHint(); return; }
        var form = new FormWindow("Etiket yazdır", 520, 360) { Owner = this };
        form.Message.Text = products.Count + " ürünün Code128 barkodlu etiketi hazırlanır.";
        var copies = form.Input("Her üründen kaç etiket", "1");
        var price = form.Check("Satış fiyatını yazdır", true);
        var settings = db.ReadSettings(); int count = 0;
        // count is captured by the closure and only gets its value when the form is saved; a
        // cancelled form returns before it is read.
        form.OnSave = () => { count = IntegerValue(copies, "Etiket sayısı"); return Task.CompletedTask; };
        if (form.ShowDialog() != true) return;
        // Each product is read again by id so the label builder gets full records; one missing
        // product aborts the whole print.
        var full = await Task.Run(() => products.Select(p => db.GetProduct(p.Id) ?? throw new InvalidOperationException("Ürün bulunamadı.")).ToList());
        // The Report given here holds only a title and one column; the label pages themselves come
        // from the LabelOutput.Build callback.
        new OutputWindow(settings, new Report("Etiket", "", ["Ürün"], [511], [], []), "Etiket", () => LabelOutput.Build(settings, full, count, price.IsChecked == true)) { Owner = this }.ShowDialog();
    }

    private async Task ListReport(string kind, bool archived)
    {
        // The two stock kinds share ProductReport, and "Kritik stoklar" passes true to
        // db.Products. Any kind not matched falls to the overdue list, which joins open documents
        // with db.OverdueDebts rows.
        var report = await Task.Run(() => kind switch
        {
            "Stok listesi" or "Kritik stoklar" => ProductReport(kind, Database.ReadAll(page => archived ? db.ArchivedProducts("", page) : db.Products("", page, 500, kind == "Kritik stoklar"))),
            "Borç / alacak listesi" => new Report(kind, DateTime.Today.ToString("dd.MM.yyyy"), ["Hesap", "Tür", "Telefon", "Bakiye"], [190, 100, 100, 121],
                AllParties().Where(x => x.Balance != 0).Select(x => new[] { x.Name, x.Kind, x.Phone, x.BalanceText }).ToList(), ["Pozitif bakiye alacağımız, negatif bakiye borcumuzdur."]),
            _ => new Report(kind, DateTime.Today.ToString("dd.MM.yyyy"), ["Hesap", "İşlem", "Vade", "Kalan"], [190, 100, 100, 121],
                Database.ReadAll(page => db.Documents("", page, 500, "", true)).Select(x => new[] { x.PartyName, x.TypeName, x.Due?.ToString("dd.MM.yyyy") ?? "", N.Money(x.Remaining) })
                    .Concat(db.OverdueDebts().Select(x => new[] { x.PartyName, x.Kind, x.Due?.ToString("dd.MM.yyyy") ?? "", x.RemainingText })).ToList(), ["Vadesi bugünden önce olan açık belge, borç ve alacak kayıtları."])
        });
        if (report.Rows.Count == 0) { Notify("Listelenecek kayıt yok."); return; }
        new OutputWindow(db.ReadSettings(), report, "Stok-Depo-Rapor") { Owner = this }.ShowDialog();
    }

    /// <summary>
    /// Column widths add up to 511 (80+190+90+70+81), the same total as the other report layouts
    /// here.
    /// </summary>
    private static Report ProductReport(string title, List<Product> products) => new(title, DateTime.Today.ToString("dd.MM.yyyy"), ["Kod", "Ürün", "Stok", "Kritik", "Satış fiyatı"], [80, 190, 90, 70, 81],
        products.Select(p => new[] { p.Code, p.Identity, p.StockText, N.Qty(p.Critical), p.PriceText }).ToList(), [products.Count + " ürün."]);
}
