/*
 * Records a full or partial delivery against a trade order: goods received for a purchase order
 * ("Alış siparişi") or shipped for any other kind. The top grid lists order lines that still have
 * quantity left. AddLine opens a per-line dialog whose LineEntry appends TradeReceipt rows to the
 * DeliveryForm's shared rows list, and RemoveLine takes them out again. SaveAsync sends every
 * queued row, plus an optional payment or collection, in a single ReceiveTrade call. That call
 * carries the order's revision and a request id made once per window.
 */
using System.Windows;
using System.Windows.Controls;

namespace StokDepo;

public sealed class TradeDeliveryWindow : FormWindow
{
    /// <summary>
    /// Any kind other than the purchase-order text is treated as a sale, for the title and for
    /// every label below.
    /// </summary>
    public TradeDeliveryWindow(Database db, TradeFile order) : base(order.Kind == "Alış siparişi" ? "Teslim al" : "Sevk et", 940, 860)
    {
        bool purchase = order.Kind == "Alış siparişi";
        // The request id is created once, so each save attempt from this window sends the same id.
        DeliveryForm form = new() { db = db, window = this, order = order, rows = [], requestId = N.Id() };
        Message.Text = order.Number + " · " + order.PartyName + ". Yalnızca gerçekleşen miktarı girin; eksik teslimat açık kalır. Stok ve borç / " + (purchase ? "ödeme" : "tahsilat") + " bu adımda birlikte oluşur.";
        form.remaining = Ui.Grid(("Malzeme", "Name", -2), ("Sipariş", "QuantityText", 120), ("Kalan", "RemainingText", 120), ("Ürün", "ProductLinkText", 130));
        // This list is filtered once, when the window opens, and is not refreshed; AddLine
        // subtracts the rows already queued from it instead.
        form.remaining.IsReadOnly = true; form.remaining.Height = 200; form.remaining.ItemsSource = order.Lines.Where(static l => l.Remaining > 0).ToList();
        Field("Kalan sipariş kalemleri", form.remaining);
        WrapPanel tools = new(); Fields.Children.Add(tools);
        tools.Children.Add(Ui.Button(purchase ? "Seçili kalemi teslim al" : "Seçili kalemi sevk et", form.AddLine, false));
        tools.Children.Add(Ui.Button("Satırı çıkar", form.RemoveLine, false));
        form.grid = Ui.Grid(("Malzeme", "Line.Name", -2), ("Miktar", "Line.Quantity", 100), ("Birim", "Line.Unit", 80), ("Raf", "Line.Shelf", 90), ("Lot", "Line.Lot", 100), ("Seri", "Line.Serial", 110));
        form.grid.Height = 180; Field(purchase ? "Teslim alınacaklar" : "Sevk edilecekler", form.grid);
        form.date = Date("Teslim tarihi", DateTime.Today);
        WrapPanel pay = new();
        form.paid = new CheckBox { Content = purchase ? "Bu teslimatla birlikte ödeme kaydet" : "Bu sevkiyatla birlikte tahsilat kaydet", VerticalAlignment = VerticalAlignment.Center, Margin = new(0, 0, 10, 4) };
        form.account = new ComboBox { ItemsSource = db.MoneyAccounts(), DisplayMemberPath = "Name", SelectedValuePath = "Id", SelectedValue = "cash", Width = 160, Margin = new(0, 0, 10, 4) };
        // When the setting is off, the picker is hidden but still sends its default "cash" value.
        if (!db.ReadSettings().PaymentAccounts) form.account.Visibility = Visibility.Collapsed;
        form.payment = new TextBox { Width = 130, ToolTip = "Ödenen TL tutarı. Boş bırakırsanız tamamı ödenir.", Margin = new(0, 0, 10, 4) };
        pay.Children.Add(form.paid); pay.Children.Add(form.account); pay.Children.Add(form.payment); pay.Children.Add(Ui.Text("TL · boşsa tamamı", 11));
        Field("Ödeme / tahsilat", pay);
        form.RefreshGrid();
        SaveButton.Content = purchase ? "Teslimatı kaydet" : "Sevkiyatı kaydet";
        OnSave = form.SaveAsync;
    }
    private sealed class DeliveryForm
    {
        public Database db;
        public TradeDeliveryWindow window;
        public TradeFile order;
        public DataGrid grid;
        public List<TradeReceipt> rows;
        public DataGrid remaining;
        public DatePicker date;
        public CheckBox paid;
        public ComboBox account;
        public TextBox payment;
        public string requestId;

        internal void RefreshGrid()
        {
            // A fresh copy is assigned because a plain List does not announce adds or removes, so
            // rebinding the same instance would not show them.
            grid.ItemsSource = rows.ToList();
        }

        internal void AddLine(object sender, RoutedEventArgs e)
        {
            try
            {
                LineEntry entry = new LineEntry();
                entry.form = this;
                entry.source = (remaining.SelectedItem as TradeLine) ?? throw new InvalidOperationException("Önce yukarıdan malzeme seçin.");
                // An empty ProductId marks a free-text line that is not linked to a product; it
                // cannot be delivered until it is linked.
                if (entry.source.Amount.ProductId.Length == 0)
                {
                    throw new InvalidOperationException("Bu serbest malzeme için sipariş ekranına dönüp Serbest malzemeyi ürüne bağla düğmesini kullanın.");
                }
                entry.product = db.GetProduct(entry.source.Amount.ProductId) ?? throw new InvalidOperationException("Ürün bulunamadı.");
                // Rows already queued for the same order line reduce what is left; for example,
                // Remaining 10 with 4 and 3 queued leaves 3, and a result of 0 stops here.
                entry.left = entry.source.Remaining - rows.Where(entry.IsSameLine).Sum(static r => r.Line.Quantity);
                if (entry.left <= 0m)
                {
                    throw new InvalidOperationException("Bu kalemin kalan miktarı listeye eklendi.");
                }
                entry.dialog = new FormWindow("Teslim miktarı ve konumu", 600, 740) { Owner = window };
                // A serial-tracked product defaults to one unit (left 5 gives 1, left 0.5 gives
                // 0.5); other products default to the whole remaining quantity.
                entry.quantity = entry.dialog.Input("Miktar · " + entry.source.Amount.Unit, N.Qty(entry.product.Tracking == "Seri" ? Math.Min(1m, entry.left) : entry.left), false);
                entry.warehouse = new ComboBox
                {
                    ItemsSource = db.Warehouses(false),
                    DisplayMemberPath = "Name",
                    SelectedValuePath = "Id",
                    SelectedValue = entry.source.Amount.WarehouseId
                };
                entry.dialog.Field("Depo", entry.warehouse);
                entry.shelf = entry.dialog.Input("Raf", entry.source.Amount.Shelf, false);
                entry.lot = entry.dialog.Input("Lot · lot takipli üründe zorunlu", "", false);
                entry.serial = entry.dialog.Input("Seri · seri takipli üründe miktar 1", "", false);
                entry.expiry = entry.dialog.Date("Son kullanma tarihi", default);
                // Stock picking applies only to sales orders; for purchases picking is null, so
                // AddToList keeps the line exactly as entered.
                entry.picking = order.Kind == "Satış siparişi" ? entry.dialog.Select("Stok seçimi", ["Elle", "FIFO", "FEFO"], db.ReadSettings().PickingMethod, false) : null;
                if (order.Kind == "Satış siparişi")
                {
                    entry.dialog.Fields.Children.Add(Ui.Button("Mevcut konumu seç", entry.PickBin, false));
                }
                entry.dialog.OnSave = entry.AddToList;
                entry.dialog.ShowDialog();
            }
            catch (Exception ex)
            {
                // Errors, including validation throws, are shown in the window's message area
                // rather than passed on.
                window.Message.Text = ex.Message;
            }
        }

        internal void RemoveLine(object sender, RoutedEventArgs e)
        {
            if (grid.SelectedItem is TradeReceipt row)
            {
                rows.Remove(row);
                RefreshGrid();
                return;
            }
            window.Message.Text = "Önce aşağıdaki teslim listesinden satır seçin.";
        }

        internal async Task SaveAsync()
        {
            DateTime? selectedDate = date.SelectedDate;
            if (!selectedDate.HasValue)
            {
                throw new InvalidOperationException("Teslim tarihi seçin.");
            }
            DateTime when = selectedDate.Value;
            Settlement settlement = new Settlement
            {
                Enabled = paid.IsChecked == true,
                AccountId = account.SelectedValue?.ToString() ?? "cash",
                Amount = string.IsNullOrWhiteSpace(payment.Text) ? null : N.Parse(payment.Text)
            };
            // A copy is taken so that the background task sends exactly the rows queued at this
            // moment.
            List<TradeReceipt> selected = rows.ToList();
            await Task.Run(() => db.ReceiveTrade(requestId, order.Id, order.Revision, when, selected, settlement));
        }
    }

    private sealed class LineEntry
    {
        public TradeLine source;
        public FormWindow dialog;
        public Product product;
        public ComboBox warehouse;
        public TextBox shelf;
        public TextBox lot;
        public TextBox serial;
        public DatePicker expiry;
        public TextBox quantity;
        public decimal left;
        public ComboBox picking;
        public DeliveryForm form;

        internal bool IsSameLine(TradeReceipt r) => r.OrderLineId == source.Id;

        internal void PickBin(object sender, RoutedEventArgs e)
        {
            // The picker loads its pages through FindBins; when nothing is picked, the dialog
            // fields are left unchanged.
            StockBin bin = new Picker<StockBin>(dialog, "Konum seç", FindBins, [("Konum", nameof(StockBin.Label), -1), ("SKT", nameof(StockBin.ExpiryText), 120)], null, true).Pick();
            if (bin != null)
            {
                warehouse.SelectedValue = bin.WarehouseId;
                shelf.Text = bin.Shelf;
                lot.Text = bin.Lot;
                serial.Text = bin.Serial;
                expiry.SelectedDate = bin.Expiry;
            }
        }

        internal Task<Page<StockBin>> FindBins(string q, int page)
        {
            // Each call fetches up to 5000 bins matching q and pages them in memory, 50 at a time;
            // page 2 returns items 100 to 149, and the total is capped by that fetch limit.
            List<StockBin> all = form.db.StockBins(product.Id, "", q, 5000);
            return Task.FromResult(new Page<StockBin>([.. all.Skip(page * 50).Take(50)], all.Count, page, 50));
        }

        internal Task AddToList()
        {
            decimal amount = N.Parse(quantity.Text);
            // The quantity must lie in (0, left]: with 3 left, 3 is accepted and 3.5 or 0 is
            // rejected.
            if (amount <= 0 || amount > left)
            {
                throw new InvalidOperationException("Miktar pozitif ve kalan miktardan küçük / eşit olmalı.");
            }
            N.Q(amount);
            // The order line's amount is copied and then overridden with the entered quantity,
            // location, lot, serial and expiry.
            Line line = source.Amount.Copy();
            line.Quantity = amount;
            line.WarehouseId = warehouse.SelectedValue?.ToString() ?? "main";
            line.Shelf = shelf.Text.Trim();
            line.Lot = lot.Text.Trim();
            line.Serial = serial.Text.Trim();
            line.Expiry = expiry.SelectedDate;
            // With FIFO or FEFO, SuggestStock gets the delivery date (or today) and the lines
            // already queued, and it may return several lines. Each one becomes its own receipt
            // tied to the same order line.
            List<Line> suggestions = picking?.Text is "FIFO" or "FEFO"
                ? form.db.SuggestStock(line, form.date.SelectedDate ?? DateTime.Today, picking.Text, "", [.. form.rows.Select(static r => r.Line)])
                : [line];
            foreach (Line suggestion in suggestions)
            {
                form.rows.Add(new TradeReceipt(source.Id, suggestion));
            }

            form.RefreshGrid();
            return Task.CompletedTask;
        }
    }
}
