/*
 * Lets a user scan barcodes or pick products to count stock in one warehouse. Each hit adds or
 * increments a row keyed by product, warehouse, shelf, lot, serial and expiry. Every row change
 * goes through one task chain, so asynchronous lookups apply in click or scan order. Saving waits
 * for that chain, then hands a snapshot to SaveStockCount. Closing is blocked while queued work is
 * still running.
 */
using System.Windows.Controls;
using System.Windows.Input;
namespace StokDepo;
public sealed class BarcodeCountWindow : FormWindow
{
    public BarcodeCountWindow(Database db) : base("Barkodla stok sayımı", 950, 780)
    {
        Message.Text = "Her okutma sayılan miktara 1 ekler. Yalnızca listeye aldığınız konumlar sayılır; diğer ürünlerin stoğu sıfırlanmaz. Kaydetmeden önce miktarları kontrol edin.";
        // Refresh locks this choice once rows exist, so all counted bins belong to one warehouse.
        var warehouse = new ComboBox { ItemsSource = db.Warehouses(false), DisplayMemberPath = "Name", SelectedValuePath = "Id", SelectedValue = "main" }; Field("Sayılacak depo", warehouse);
        var barcode = Input("Barkod okut · Enter ile say", "", false); var date = Date("Sayım tarihi", DateTime.Today); var reason = Input("Sayım açıklaması", "Barkodlu sayım", false);
        var rows = new List<StockCountRow>();
        var grid = Ui.Grid(("Ürün", "Bin.ProductName", -2), ("Konum", "Bin.Label", -2), ("Sayılan", "Counted", 100)); grid.Height = 300; Fields.Children.Add(grid);
        var actions = new WrapPanel(); Fields.Children.Add(actions);
        // Tail of the action chain; each new action awaits the previous tail.
        Task pending = Task.CompletedTask;
        bool saved = false;
        // Yield returns control before the work starts. Errors are shown in Message instead of
        // propagating, so the chain never faults and later actions still run.
        async Task Enqueue(Task previous, Func<Task> action) { await Task.Yield(); try { await previous; await action(); } catch (Exception ex) { Message.Text = ex.Message; } }
        // Input arriving while Busy is set is dropped rather than queued.
        void Queue(Func<Task> action) { if (Busy) return; pending = Enqueue(pending, action); }
        // A fresh list is assigned so the grid rebinds after in-place record replacement.
        void Refresh() { grid.ItemsSource = rows.ToList(); warehouse.IsEnabled = rows.Count == 0; }
        async Task AddBin(Product p)
        {
            string id = warehouse.SelectedValue?.ToString() ?? "main";
            var bins = await Task.Run(() => db.StockBins(p.Id, id, "", 5000));
            StockBin? chosen;
            // Lot, serial or expiry tracking, or more than one bin, requires a choice. The picker
            // filters by folded label and pages by 50; for example, page 2 shows filtered items
            // 100 to 149.
            if (p.Tracking != "Yok" || p.TrackExpiry || bins.Count > 1)
            {
                chosen = new Picker<StockBin>(this, "Sayılacak konum", (q, page) =>
                {
                    var filtered = bins.Where(b => N.Fold(b.Label).Contains(N.Fold(q))).ToList();
                    return Task.FromResult(new Page<StockBin>(filtered.Skip(page * 50).Take(50).ToList(), filtered.Count, page, 50));
                }, [
                    ("Konum", "Label", -1), ("SKT", "ExpiryText", 110)
                ], null, true).Pick();
                if (chosen is null) return;
            }
            else chosen = bins.SingleOrDefault() ?? new StockBin(p.Id, p.Name, p.Code, p.Unit, id, db.Warehouses(false).Single(w => w.Id == id).Name, p.Shelf, "", "", null, 0);
            int index = rows.FindIndex(r => r.Bin.ProductId == chosen.ProductId && r.Bin.WarehouseId == chosen.WarehouseId && r.Bin.Shelf == chosen.Shelf && r.Bin.Lot == chosen.Lot && r.Bin.Serial == chosen.Serial && r.Bin.Expiry == chosen.Expiry);
            if (index < 0)
            {
                if (rows.Count >= 1000) throw new InvalidOperationException("Bir sayımda en fazla 1000 konum kullanın.");
                rows.Add(new StockCountRow(chosen, 1));
            }
            else { if (chosen.Serial.Length > 0) throw new InvalidOperationException("Bu seri numarası zaten sayıldı."); rows[index] = rows[index] with { Counted = rows[index].Counted + 1 }; }
            Refresh(); barcode.Focus();
        }
        barcode.KeyDown += (_, e) =>
        {
            if (e.Key != Key.Enter) return;
            e.Handled = true;
            if (Busy) return;
            // The box is cleared before queuing so the next scan can be typed at once.
            string code = barcode.Text.Trim(); barcode.Clear();
            if (code.Length == 0) return;
            async Task ReadCode()
            {
                var exact = await Task.Run(() => db.ProductByBarcode(code));
                if (exact is null) throw new InvalidOperationException("Bu barkod kayıtlı değil; Ürün seç ile bulun veya ürün kartına barkod ekleyin.");
                await AddBin(exact);
            }
            Queue(ReadCode);
        };
        actions.Children.Add(Ui.Button("Ürün seç", (_, _) => Queue(async () => { var p = CatalogForms.PickProduct(this, db); if (p is not null) await AddBin(p); })));
        actions.Children.Add(Ui.Button("Sayılan miktarı düzelt", (_, _) => Queue(() =>
        {
            if (grid.SelectedItem is not StockCountRow selected) throw new InvalidOperationException("Önce sayım satırını seçin.");
            string? value = Ui.Ask(this, "Sayılan miktar", selected.Bin.ProductName, N.Qty(selected.Counted));
            if (value is null) return Task.CompletedTask;
            // Edited values follow the same rules as scans: no negatives, and serial rows hold 0
            // or 1.
            decimal quantity = N.Parse(value); N.Q(quantity);
            if (quantity < 0 || (selected.Bin.Serial.Length > 0 && quantity > 1)) throw new InvalidOperationException("Miktar negatif olamaz; seri miktarı 0 veya 1 olmalı.");
            // StockCountRow is replaced with a with-copy rather than mutated.
            rows[rows.IndexOf(selected)] = selected with { Counted = quantity }; Refresh();
            return Task.CompletedTask;
        })));
        actions.Children.Add(Ui.Button("Listeden çıkar", (_, _) => Queue(() => { if (grid.SelectedItem is StockCountRow selected) { rows.Remove(selected); Refresh(); } return Task.CompletedTask; })));
        // Created once per window, so every save attempt from this window sends the same id.
        var requestId = N.Id();
        OnSave = async () =>
        {
            // Queued scans must land before the snapshot is taken.
            await pending;
            var copy = rows.ToList();
            DateTime when = date.SelectedDate ?? throw new InvalidOperationException("Tarih seçin.");
            string reasonText = reason.Text;
            await Task.Run(() => db.SaveStockCount(requestId, copy, when, reasonText));
            // Suppresses the discard prompt on close.
            saved = true;
        };
        Closing += (_, e) =>
        {
            if (!pending.IsCompleted)
            {
                e.Cancel = true;
                Message.Text = "Okutulan barkod işleniyor; tamamlanmasını bekleyin.";
                return;
            }
            // The prompt appears only when unsaved rows would be lost and no save is running.
            if (!saved && !Busy && rows.Count > 0 && !Ui.Confirm(this, "Sayım kaydedilmedi. Sayılan miktarları bırakıp kapatmak istiyor musunuz?"))
                e.Cancel = true;
        };
    }
}
