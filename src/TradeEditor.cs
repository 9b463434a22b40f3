/*
 * Builds the editing window for one trade document (`TradeFile`): header fields on top, then a
 * read-only grid of line items with buttons to add, edit, import and remove lines. Line changes go
 * straight into `File.Lines`. The header controls are copied into `File` only inside `OnSave`,
 * which then writes the whole document through `db.SaveTrade` on a worker thread. A JSON snapshot
 * of `File` plus every header control is taken when the window is first activated. On closing it
 * is compared again, so unsaved edits prompt a confirmation. Request-style kinds ("Satın alma
 * talebi", "Malzeme şablonu") hide the party, project-free and stock-reservation parts and use
 * different date labels.
 */
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace StokDepo;

public sealed class TradeEditor : FormWindow
{
    public TradeFile File { get; }

    /// <summary>
    /// The five listed kinds show only the kind as title even if numbered. Other kinds append the
    /// number when it is non-empty, e.g. Kind "Satış siparişi", Number "S-12" gives "Satış siparişi
    /// · S-12". An empty number gives just the kind. Width and height are capped by the screen
    /// size.
    /// </summary>
    public TradeEditor(Database db, TradeFile file) : base(
        (file.Kind, file.Number) switch
        {
            ("Satın alma talebi", _) => "Satın alma talebi",
            ("Sipariş çıkmayan malzeme talebi", _) => "Sipariş çıkmayan malzeme talebi",
            ("Satış teklifi", _) => "Satış teklifi",
            ("Üretim akışı", _) => "Üretim akışı",
            ("Malzeme şablonu", _) => "Malzeme şablonu",
            (_, { Length: > 0 }) => file.Kind + " · " + file.Number,
            _ => file.Kind
        }, Math.Min(Ui.Screen.Right, 1180), Math.Min(Ui.Screen.Bottom, 760))
    {
        File = file;
        // `request` switches the form to the request layout. It adds a project code field and
        // removes the party button and the stock reservation checkbox.
        var request = file.Kind is "Satın alma talebi" or "Malzeme şablonu";
        Message.Text = request
                       ? "Malzeme adı, ihtiyaç miktarı ve teslim tarihini kalem olarak girin."
                       : "Önce başlık ve cariyi yazın, sonra Kalem ekle düğmesine basın.";
        var dateLabel = request ? "İhtiyaç tarihi" : "Belge tarihi";
        var validLabel = request ? (file.Kind == "Malzeme şablonu" ? "İşlem tarihi" : "Gereken tarih") : "Geçerlilik tarihi";
        var title = Input("Belge başlığı", file.Title, false);
        TextBox? project = request ? Input("Proje kodu", file.Project, false) : null;
        Button? party = null;
        if (!request)
        {
            party = new Button { Content = "Cari seç" };
            // The chosen party is written into `File` immediately rather than in `OnSave`. A
            // cancelled pick returns null and leaves both the party and the button caption
            // unchanged.
            party.Click += delegate
            {
                var selected = CatalogForms.PickParty(this, db);
                if (selected == null)
                    return;
                File.PartyId = selected.Id;
                File.PartyName = selected.Name;
                party.Content = selected.Name;
            };
            Field("Cari", party);
        }
        var date = Date(dateLabel, file.Date);
        var valid = Date(validLabel, file.ValidUntil);
        var currency = Select("Para birimi", db.List("currency"), file.Currency, false);
        var rate = Input("Döviz kuru", N.Qty(file.Rate), false);
        // Selecting TRY forces the rate to 1. Other currencies keep whatever rate is typed.
        currency.SelectionChanged += delegate { if (currency.SelectedItem?.ToString() == "TRY") rate.Text = "1"; };
        var terms = Input("Teslim, ödeme ve özel şartlar", file.Terms, true);
        var note = Input("İç not", file.Note, true);
        CheckBox? reserve = request ? null : Check("Kalemler için stok ayır", file.ReserveStock);
        var grid = new DataGrid
        {
            IsReadOnly = true, Height = 390, AutoGenerateColumns = false, SelectionMode = DataGridSelectionMode.Single, SelectionUnit = DataGridSelectionUnit.FullRow,
            Columns =
            {
                new DataGridTextColumn { Header = "Malzeme", Binding = new Binding("Amount.Name") },
                new DataGridTextColumn { Header = "Miktar", Binding = new Binding("Amount.Quantity") },
                new DataGridTextColumn { Header = "Birim", Binding = new Binding("Amount.Unit") },
                new DataGridTextColumn { Header = "KDV", Binding = new Binding("Amount.Tax") },
                new DataGridTextColumn { Header = "İskonto %", Binding = new Binding("Amount.Discount") },
                new DataGridTextColumn { Header = "Birim fiyat", Binding = new Binding("Amount.Price") },
                new DataGridTextColumn { Header = "Termin", Binding = new Binding("DeliveryText") }
            }
        };
        // A new list is assigned on every call so the grid rebinds. `ToList` copies only the list,
        // so the grid rows are the same `TradeLine` objects held in `File.Lines`.
        void Refresh() { grid.ItemsSource = File.Lines.ToList(); }
        void Edit(bool add)
        {
            try
            {
                // Editing works on a copy of the selected line, so cancelling the line dialog
                // leaves the stored line untouched. With nothing selected, `line` stays null and
                // the check below reports it.
                var line = add ? null : (grid.SelectedItem as TradeLine)?.Copy();
                if (add)
                {
                    if (File.Lines.Count >= 1000) throw new InvalidOperationException("Bir belge en fazla 1000 kalem içerebilir.");
                    var product = CatalogForms.PickProduct(this, db);
                    if (product == null)
                        return;
                    // Sales kinds take the product's sell price and all other kinds its buy price.
                    // Tax and shelf are copied from the product.
                    line = new TradeLine { Amount = new Line { ProductId = product.Id, Name = product.Name, Unit = product.Unit, Price = File.Kind is "Satış teklifi" or "Satış siparişi" ? product.Sell : product.Buy, Tax = product.Tax, Shelf = product.Shelf } };
                }
                if (add && line is not null)
                {
                    var exchange = N.Parse(rate.Text);
                    if (exchange <= 0) throw new InvalidOperationException("Önce geçerli bir döviz kuru girin.");
                    // The catalogue price is divided by the typed exchange rate and rounded to 4
                    // decimals. For example, 120 at rate 30 gives 4. If settings store prices
                    // tax-included, it is then grossed up: with Tax 20, 4 × 1.2 = 4.8, and the
                    // line is flagged `TaxIncluded`. A rate of 0 or below stops the add before
                    // division.
                    line.Amount.Price = Math.Round(line.Amount.Price / exchange, 4, MidpointRounding.AwayFromZero);
                    if (db.ReadSettings().TaxIncluded)
                    {
                        line.Amount.Price = Math.Round(line.Amount.Price * (1 + line.Amount.Tax / 100), 4, MidpointRounding.AwayFromZero);
                        line.Amount.TaxIncluded = true;
                    }
                }
                if (line == null) throw new InvalidOperationException("Önce düzenlenecek satırı seçin.");
                // The same kind test passed here makes the line dialog hide price, tax and
                // discount inputs for request documents. A false result means the user cancelled,
                // so nothing is stored.
                if (!TradeLineEditor.Edit(this, db, line, currency.Text, File.Kind is "Satın alma talebi" or "Malzeme şablonu")) return;
                if (add) File.Lines.Add(line);
                else File.Lines[File.Lines.FindIndex(l => l.Id == line.Id)] = line;
                Refresh();
            }
            catch (Exception exception) { Message.Text = exception.Message; }
        }
        var addLine = Ui.Button("Kalem ekle", (_, _) => Edit(true));
        var change = Ui.Button("Kalemi düzenle", (_, _) => Edit(false));
        // Free lines have no product id, a default unit of "Adet", quantity 1, and tax settings
        // from the database settings. The 1000-line cap is checked before the dialog opens.
        var free = Ui.Button("Serbest malzeme kalemi ekle", (_, _) => {
            try
            {
                if (File.Lines.Count >= 1000) throw new InvalidOperationException("Bir belge en fazla 1000 kalem içerebilir.");
                var settings = db.ReadSettings();
                var line = new TradeLine { Amount = new Line { Name = "", Unit = "Adet", Quantity = 1, Tax = settings.DefaultTax, TaxIncluded = settings.TaxIncluded } };
                if (TradeLineEditor.Edit(this, db, line, currency.Text, File.Kind is "Satın alma talebi" or "Malzeme şablonu")) { File.Lines.Add(line); Refresh(); }
            }
            catch (Exception exception) { Message.Text = exception.Message; }
        });
        var excel = Ui.Button("Excel'den aktar", delegate
        {
            var settings = db.ReadSettings();
            var isRequest = File.Kind is "Satın alma talebi" or "Malzeme şablonu";
            // The import dialog receives the remaining capacity (1000 minus existing lines) and
            // the chosen document date, or today's date if none. Delivery dates earlier than that
            // date are rejected row by row.
            var dialog = new TradeImportWindow(settings, isRequest, 1000 - File.Lines.Count, date.SelectedDate ?? DateTime.Today) { Owner = this };
            if (dialog.ShowDialog() != true) return;
            File.Lines.AddRange(dialog.Lines);
            Refresh();
            Message.Text = $"{dialog.Lines.Count} serbest malzeme eklendi. Kalıcı saklamak için Kaydet düğmesine basın.";
        });
        var remove = Ui.Button("Kaldır", delegate {
            // Removal uses the grid's selected object, which is the same instance stored in
            // `File.Lines` because `Refresh` does not copy the lines.
            if (grid.SelectedItem is TradeLine line) { File.Lines.Remove(line); Refresh(); }
            else Message.Text = "Önce kaldırılacak satırı seçin.";
        });
        grid.MouseDoubleClick += (_, _) => Edit(false);
        Fields.Children.Add(new WrapPanel { Children = { addLine, change, free, excel, remove } });
        Field("Kalemler", grid);
        Refresh();
        string? initial = null;
        var saved = false;
        // The snapshot includes `File` itself, so added, edited or removed lines and a changed
        // party count as changes, along with the raw text of every header control.
        string Snapshot() => JsonSerializer.Serialize(new { File, Title = title.Text, Project = project?.Text, Date = date.Text, Valid = valid.Text, Currency = currency.Text, Rate = rate.Text, Terms = terms.Text, Note = note.Text, Reserve = reserve?.IsChecked });
        // `??=` keeps only the first activation's snapshot. Later activations, e.g. after a child
        // dialog closes, do not reset the baseline.
        Activated += (_, _) => initial ??= Snapshot();
        OnSave = async () =>
        {
            File.Title = title.Text.Trim();
            File.Project = project?.Text.Trim() ?? File.Project;
            // A missing document date aborts the save before anything is written. Title and fields
            // assigned above it are already copied into `File` by then.
            File.Date = date.SelectedDate ?? throw new InvalidOperationException("Belge tarihi seçin.");
            File.ValidUntil = valid.SelectedDate;
            File.Currency = currency.Text;
            File.Rate = N.Parse(rate.Text);
            File.Terms = terms.Text;
            File.Note = note.Text;
            File.ReserveStock = reserve?.IsChecked == true;
            await Task.Run(() => db.SaveTrade(File));
            saved = true;
        };
        // The prompt is skipped while a save is running, after a successful save, or if the window
        // never activated. Answering no to the confirmation cancels the close.
        Closing += (_, e) => { if (!Busy && !saved && initial != null && Snapshot() != initial && !Ui.Confirm(this, "Kaydedilmemiş değişiklikler var. Bunları bırakıp kapatmak istiyor musunuz? Saklamak için Hayır deyip Kaydet düğmesini kullanın.")) e.Cancel = true; };
    }
}
