/*
 * Builds a form that edits one product's unit conversions and price lists in two grids. The grids
 * are backed by in-memory lists loaded from the database. Adding and removing rows changes only
 * those lists. The form's save handler then passes copies of both lists to the database, together
 * with the product revision read when the window opened.
 */
using System.Windows.Controls;
namespace StokDepo;
public sealed class ProductOptionsWindow : FormWindow
{
    public ProductOptionsWindow(Database db, Product product) : base("Birimler ve fiyat listeleri", 760, 780)
    {
        Message.Text = product.Name + " · stok ana birimle (" + product.Unit + ") tutulur. 1 koli = 12 adet gibi oran ve TL/KDV hariç fiyat tanımlayın. Geçmiş belgelerin oranı değişmez.";
        var units = db.UnitRules(product.Id); var prices = db.PriceRules(product.Id);
        var unitGrid = Ui.Grid(("Birim", "Name", -1), ("Oran · " + product.Unit, "Factor", 160));
        var priceGrid = Ui.Grid(("Fiyat listesi", "Name", -1), ("Fiyat · TL / KDV hariç", "Price", 190));
        // Each call binds the grid to a new copy of the list, so the grid receives a new source
        // object after every add or remove instead of keeping the old one.
        void Load() { unitGrid.ItemsSource = units.ToList(); priceGrid.ItemsSource = prices.ToList(); }
        void Section<T>(string label, DataGrid grid, List<T> list, string name, string value, Func<string, decimal, T> make)
        {
            grid.Height = 190; Field(label, grid); var tools = new WrapPanel(); Fields.Children.Add(tools);
            tools.Children.Add(Ui.Button("Ekle", (_, _) =>
            {
                // An empty or cancelled name stops the add, but only a null value stops at the
                // second prompt, so an empty value still reaches N.Parse. Any exception from
                // parsing or from make is shown in Message, and the list is left unchanged.
                try { var n = Ui.Ask(this, label, name); if (string.IsNullOrEmpty(n)) return; var v = Ui.Ask(this, n, value); if (v == null) return; list.Add(make(n, N.Parse(v))); Load(); }
                catch (Exception ex) { Message.Text = ex.Message; }
            }, false));
            tools.Children.Add(Ui.Button("Seçiliyi kaldır", (_, _) => { if (grid.SelectedItem is T row) { list.Remove(row); Load(); } else Message.Text = "Önce satır seçin."; }, false));
        }
        Section("Birim dönüşümleri", unitGrid, units, "Birim adı · ör. koli", "1 birim kaç " + product.Unit + "?", (n, v) => new UnitRule(product.Id, n, v));
        Section("Fiyat listeleri", priceGrid, prices, "Liste adı · ör. Toptan", "1 " + product.Unit + " fiyatı · TL / KDV hariç", (n, v) => new PriceRule(product.Id, n, v));
        Load();
        // The lists are copied on the UI thread before Task.Run, so later edits in the window
        // cannot change what the background save receives.
        OnSave = async () => { var u = units.ToList(); var p = prices.ToList(); await Task.Run(() => db.SaveProductOptions(product.Id, product.Revision, u, p)); };
    }
}
