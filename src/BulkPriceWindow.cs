/*
 * Lets the user pick a product scope (selected products, one category or all), an optional
 * percentage change to the sales price and an optional new VAT rate. It builds a preview on a
 * background thread through db.PreviewBulkPrices and shows it 50 rows per page. Any change to the
 * scope, category or inputs drops the preview and unticks the confirmation. Saving applies the
 * previewed result only when it still matches the current inputs and the user has confirmed.
 */
using System.Windows;
using System.Windows.Controls;

namespace StokDepo;

public sealed class BulkPriceWindow : FormWindow
{
    private BulkPricePreview preview;
    private int page;
    /// <summary>
    /// Holds the scope, category, price and tax texts joined with "|", recorded when the preview
    /// was built; OnSave compares it with the current texts to reject a stale preview.
    /// </summary>
    private string inputs = "";

    public BulkPriceWindow(Database db, IReadOnlyList<Product> selected) : base("Toplu fiyat / KDV güncelle", 820, 790)
    {
        Message.Text = "Önce kapsamı ve oranları seçin. Geçmiş belgeler değişmez; KDV hariç satış fiyatı esas alınır.";
        var scope = Select("Uygulanacak ürünler", new[] { "Seçili ürünler", "Kategori", "Tüm ürünler" }, selected.Count > 0 ? "Seçili ürünler" : "Kategori");
        var category = Select("Kategori", db.List("category"), db.List("category").FirstOrDefault() ?? "");
        var price = Input("Satış fiyatı değişimi (%) · boşsa değişmez");
        var tax = Input("Yeni KDV (%) · boşsa değişmez");
        var count = Ui.Text("Henüz önizleme yapılmadı.", 15, true);
        Fields.Children.Add(count);
        var grid = Ui.Grid(new(string, string, double)[]
        {
            ("Ürün", nameof(BulkPriceRow.Name), -2), ("Eski satış", nameof(BulkPriceRow.OldPrice), 110),
            ("Yeni satış", nameof(BulkPriceRow.NewPrice), 110), ("Eski KDV", nameof(BulkPriceRow.OldTax), 95),
            ("Yeni KDV", nameof(BulkPriceRow.NewTax), 95)
        });
        grid.Height = 230;
        Fields.Children.Add(grid);
        var confirm = Check("Gösterilen kapsamdaki ürünlerin güncellenmesini onaylıyorum.", false);
        SaveButton.Content = "Onayla ve uygula";
        SaveButton.IsEnabled = false;
        // Deferred through the dispatcher so that Clear, which reads scope.Text to enable the
        // category box, runs after the selection change has finished.
        scope.SelectionChanged += (_, _) => Dispatcher.BeginInvoke(Clear);
        category.SelectionChanged += (_, _) => Clear();
        price.TextChanged += (_, _) => Clear();
        tax.TextChanged += (_, _) => Clear();
        // Ticking the box enables saving only if a preview exists.
        confirm.Checked += (_, _) => SaveButton.IsEnabled = preview is not null;
        confirm.Unchecked += (_, _) => SaveButton.IsEnabled = false;
        var commands = new WrapPanel();
        Fields.Children.Add(commands);
        bool preparing = false;
        commands.Children.Add(Ui.Button("Önizle", async (_, _) =>
        {
            // Ignores further clicks while a preview is being built, since the handler awaits and
            // the button stays clickable.
            if (preparing) return;
            preparing = true;
            Fields.IsEnabled = false;
            SaveButton.IsEnabled = false;
            confirm.IsChecked = false;
            try
            {
                // All inputs are read before the await, so the background query and the stored key
                // describe the same values.
                var key = scope.Text + "|" + category.Text + "|" + price.Text + "|" + tax.Text;
                var kind = scope.Text;
                var categoryName = category.Text;
                // A blank field becomes null, which is passed on to mean no change.
                var increase = string.IsNullOrWhiteSpace(price.Text) ? (decimal?)null : N.Parse(price.Text);
                var rate = string.IsNullOrWhiteSpace(tax.Text) ? (decimal?)null : N.Percent(tax.Text, "KDV");
                var value = await Task.Run(() => db.PreviewBulkPrices(kind, categoryName, selected.Select(p => p.Id).ToArray(), increase, rate));
                preview = value;
                inputs = key;
                page = 0;
                Show();
                Message.Text = "Kapsamı ve önizlemeyi kontrol edip onay kutusunu işaretleyin.";
            }
            catch (Exception ex) { preview = null; Message.Text = ex.Message; }
            finally { preparing = false; Fields.IsEnabled = true; category.IsEnabled = scope.Text == "Kategori"; }
        }));
        commands.Children.Add(Ui.Button("‹ Önceki", (_, _) => { page = Math.Max(0, page - 1); Show(); }));
        // The last page index is (Count - 1) / 50: 120 rows give pages 0 to 2, and an empty list
        // gives 0.
        commands.Children.Add(Ui.Button("Sonraki ›", (_, _) => { if (preview is not null) page = Math.Min((preview.Rows.Count - 1) / 50, page + 1); Show(); }));
        category.IsEnabled = scope.Text == "Kategori";
        void Clear()
        {
            preview = null;
            inputs = "";
            page = 0;
            confirm.IsChecked = false;
            SaveButton.IsEnabled = false;
            category.IsEnabled = scope.Text == "Kategori";
            Show();
        }
        void Show()
        {
            var rows = preview?.Rows;
            grid.ItemsSource = rows?.Skip(page * 50).Take(50).ToList();
            // The page count rounds up and is at least 1: 120 rows give (120 + 49) / 50 = 3.
            count.Text = rows is null ? "Henüz önizleme yapılmadı." : $"{rows.Count:N0} ürün etkilenecek · Önizleme sayfası {page + 1} / {Math.Max(1, (rows.Count + 49) / 50)}";
        }
        OnSave = async () =>
        {
            // Fails unless a preview exists, its key matches the current inputs and the box is
            // ticked.
            if (preview is null || inputs != scope.Text + "|" + category.Text + "|" + price.Text + "|" + tax.Text || confirm.IsChecked != true) throw new InvalidOperationException("Güncel önizlemeyi oluşturup onaylayın.");
            // The preview reference is taken here, so a Clear during the save does not change what
            // is applied.
            var value = preview;
            await Task.Run(() => db.ApplyBulkPrices(value));
        };
    }
}
