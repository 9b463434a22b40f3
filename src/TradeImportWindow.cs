/*
 * Turns pasted clipboard text or an XLSX/CSV file into rows of strings and lets the user pick a
 * source column for each known field. It previews the parsed rows and, on save, fills Lines only
 * when no row has an error. Apply stores the raw rows and sets up the column choices;
 * UpdatePreview and OnSave both re-run TradeImport.Preview over the same rows, mapping and header
 * state. TradeOutputs builds two Report layouts from a TradeFile: an outward document with totals
 * per tax rate, and an internal list of vendor offers for each line.
 */
using System.Windows.Controls;

namespace StokDepo;

/// <summary>Kaynak dosyadan malzeme satırlarını okur, önizler ve mevcut belgeye ekler; ürün kartı yaratmaz.</summary>
public sealed class TradeImportWindow : FormWindow
{
    /// <summary>
    /// One combo per TradeImport.Columns entry. Item 0 is "not used", so each combo's selected
    /// index minus one is the source column index handed to Preview, and "not used" becomes -1.
    /// </summary>
    private readonly ComboBox[] mapping;
    private readonly CheckBox header;
    private readonly DataGrid preview;
    /// <summary>
    /// Set while a file is being read in the background; it blocks a second open, saving and
    /// closing the window.
    /// </summary>
    private bool reading;
    /// <summary>
    /// True while Apply rewrites the header box and combos, so their change events don't each
    /// rebuild the preview; Apply runs a single preview once it is done.
    /// </summary>
    private bool configuring;
    private List<string[]> rows = [];
    public List<TradeLine> Lines { get; private set; } = [];

    public TradeImportWindow(Settings settings, bool request, int capacity, DateTime date) : base("Excel / panodan malzeme aktar", 1040, 830)
    {
        Message.Text = "Excel'deki hücreleri kopyalayıp Panodan al'a basın veya XLSX / CSV açın. Önizlemeyi kontrol edin. " +
                       "Ürün kartı açılmaz; malzemeler bu belgeye eklenir.";
        var actions = new WrapPanel();
        Fields.Children.Add(actions);
        var count = Ui.Note("");
        header = Check("İlk satır sütun başlığıdır", true);
        mapping = TradeImport.Columns.Select(_ => new ComboBox { MinWidth = 180 }).ToArray();
        var mapPanel = new WrapPanel();
        Fields.Children.Add(mapPanel);
        for (int i = 0; i < mapping.Length; i++)
        {
            // For requests, columns 3, 4 and 5 get no visible combo. Apply still forces them to
            // "not used", so Preview receives -1 for them.
            bool skip = request && i is 3 or 4 or 5; // fiyat/KDV/iskonto talepte yok
            if (skip) continue;
            var box = new StackPanel { Width = 215, Margin = new System.Windows.Thickness(0, 0, 10, 6) };
            box.Children.Add(Ui.Text(TradeImport.Columns[i], 13, true));
            box.Children.Add(mapping[i]);
            mapPanel.Children.Add(box);
            mapping[i].SelectionChanged += (_, _) => UpdatePreview();
        }
        Fields.Children.Add(Ui.Note(request
            ? "Satın alma talebinde firma fiyatları daha sonra Firma fiyatları / karşılaştır bölümüne girilir."
            : "Fiyatlar belgenin para birimindedir. Boş fiyat 0; boş KDV işletmenizin varsayılan oranıdır. " +
              "KDV dahil/hariç tercihi çalışma ayarınızdan alınır."));
        preview = Ui.Grid(("Satır", "Row", 60d), ("Malzeme", "Name", -2d), ("Miktar", "Quantity", 95d), ("Birim", "Unit", 80d),
                           ("Fiyat", "Price", 90d), ("KDV", "Tax", 70d), ("Termin", "Delivery", 100d), ("Kontrol", "Error", 230d));
        preview.Height = 260;
        Fields.Children.Add(preview);
        Fields.Children.Add(count);
        SaveButton.Content = "Önizlenen kalemleri ekle";
        actions.Children.Add(Ui.Button("Panodan al", (_, _) =>
        {
            try { Apply(TradeImport.ClipboardRows(System.Windows.Clipboard.GetText())); }
            catch (Exception ex) { Message.Text = ex.Message; }
        }));
        actions.Children.Add(Ui.Button("XLSX / CSV aç", async (_, _) =>
        {
            if (reading) return;
            var dialog = new Microsoft.Win32.OpenFileDialog { Filter = "Excel / CSV|*.xlsx;*.csv" };
            if (dialog.ShowDialog(this) != true) return;
            reading = true;
            actions.IsEnabled = false;
            SaveButton.IsEnabled = false;
            // Tabular.Read runs on a pool thread; Apply changes controls, so it runs after the
            // await, back on the window's thread.
            try { Apply(await Task.Run(() => Tabular.Read(dialog.FileName))); }
            catch (Exception ex) { Message.Text = ex.Message; }
            finally
            {
                reading = false;
                actions.IsEnabled = true;
                SaveButton.IsEnabled = true;
            }
        }));
        actions.Children.Add(Ui.Button("CSV şablonu kaydet", (_, _) =>
        {
            try
            {
                var dialog = new Microsoft.Win32.SaveFileDialog { Filter = "CSV|*.csv", FileName = "Teklif-malzemeleri.csv" };
                if (dialog.ShowDialog(this) == true)
                    Tabular.Csv(dialog.FileName, request
                        ? new[] { new[] { "Malzeme", "Miktar", "Birim", "Termin" } }
                        : new[] { TradeImport.Columns });
            }
            catch (Exception ex) { Message.Text = ex.Message; }
        }));
        header.Checked += (_, _) => UpdatePreview();
        header.Unchecked += (_, _) => UpdatePreview();
        // The window cannot close while a file read is still in flight.
        Closing += (_, e) => { if (reading) e.Cancel = true; };
        OnSave = () =>
        {
            // Save re-runs the preview instead of reading the grid, so the check uses the current
            // mapping and header choice.
            if (reading) throw new InvalidOperationException("Dosyanın okunmasını bekleyin.");
            var lines = PreviewRows();
            var bad = lines.FirstOrDefault(r => r.Error.Length > 0);
            if (bad != null) throw new InvalidOperationException($"Satır {bad.Row}: {bad.Error} Kaynağı düzeltip yeniden alın.");
            // Copy is called on each line, so the lines handed out are not the objects held by the
            // preview rows.
            Lines = lines.Select(r => r.Line.Copy()).ToList();
            return Task.CompletedTask;
        };

        List<TradeImportRow> PreviewRows() =>
            TradeImport.Preview(rows, mapping.Select(c => c.SelectedIndex - 1).ToArray(), header.IsChecked == true,
                                settings, request, date, capacity);

        void UpdatePreview()
        {
            // Nothing is rebuilt before a source is loaded, while Apply is reconfiguring, or if an
            // event fires before the grid exists.
            if (configuring || rows.Count == 0 || preview == null) return;
            try
            {
                var data = PreviewRows();
                preview.ItemsSource = data;
                count.Text = data.Count + " satır · " + data.Count(i => i.Error.Length > 0) +
                             " hatalı. Hatalı satır varsa aktarım başlamaz.";
                Message.Text = "Önizlemeyi kontrol edin. Kalemleri ekledikten sonra ana belgeyi Kaydet ile saklayın.";
            }
            catch (Exception ex)
            {
                preview.ItemsSource = null;
                // A failing preview clears the grid and shows the error in the count line, instead
                // of leaving stale rows on screen.
                count.Text = ex.Message;
            }
        }

        void Apply(List<string[]> data)
        {
            if (data.Count == 0) throw new InvalidOperationException("Kaynakta okunabilir satır yok.");
            // The limit is 1001 rows, which leaves room for 1000 item rows plus one header row.
            if (data.Count > 1001) throw new InvalidOperationException("Bir defada en fazla 1000 kalem aktarın.");
            // Width is the longest row, so ragged sources still get a combo entry for every column
            // that appears anywhere.
            int width = data.Max(r => r.Length);
            if (width > 100) throw new InvalidOperationException("Kaynak en fazla 100 sütun içerebilir.");
            rows = data;
            configuring = true;
            try
            {
                var titles = rows[0];
                // The first row is taken as a header when any trimmed cell, after N.Fold, equals
                // one of these names.
                header.IsChecked = titles.Any(t => new[] { "malzeme", "urun adi", "urun", "miktar" }
                    .Contains(N.Fold(t.Trim())));
                // aliases[i] is read for each mapping index, so this list must keep one group per
                // column, in the same order as the combos.
                string[][] aliases =
                [
                    ["malzeme","malzeme adi","urun adi","urun","aciklama"], ["miktar","adet"], ["birim"],
                    ["birim fiyat","fiyat"], ["kdv","kdv %","kdv orani"], ["iskonto","iskonto %"],
                    ["termin","tarih","teslim tarihi"]
                ];
                for (int i = 0; i < mapping.Length; i++)
                {
                    // Example: width 3 with titles ["Malzeme","Miktar"] gives "— Kullanma", "1 ·
                    // Malzeme", "2 · Miktar", "3 · ". Columns past the first row's length get an
                    // empty title.
                    mapping[i].ItemsSource = new[] { "— Kullanma" }.Concat(Enumerable.Range(0, width).Select(n => (n + 1) + " · " + (n < titles.Length ? titles[n] : "")))
                        .ToArray();
                    // With a header, the first title matching an alias is chosen. Without one,
                    // field i maps straight to source column i.
                    int detected = header.IsChecked == true ? Array.FindIndex(titles, t => aliases[i].Contains(N.Fold(t.Trim()))) : i;
                    bool skip = request && i is 3 or 4 or 5;
                    // Example: no header and width 4 select source columns 1–4 for fields 0–3.
                    // Later fields fall back to "not used" because detected is not below width.
                    // The same happens when no alias matched (-1).
                    mapping[i].SelectedIndex = skip ? 0 : detected >= 0 && detected < width ? detected + 1 : 0;
                }
            }
            finally { configuring = false; }
            UpdatePreview();
        }
    }
}

/// <summary>Belgenin dışarı verilecek çıktısı ve iç kullanım için firma fiyat karşılaştırması.</summary>
public static class TradeOutputs
{
    public static Report External(TradeFile f, string recipient = "")
    {
        // Requests and material templates carry no prices, so they get no money notes and use the
        // four-column request layout.
        bool request = f.Kind is "Satın alma talebi" or "Malzeme şablonu";
        string period = $"{f.Number} · {f.Date:dd.MM.yyyy} · Revizyon {f.Revision}";
        var notes = new List<string> { f.Title };
        if (f.Project.Length > 0) notes.Add("Proje: " + f.Project);
        notes.Add("Muhatap: " + (recipient.Length > 0 ? recipient : f.PartyName));
        if (f.ValidUntil.HasValue) notes.Add("Geçerlilik: " + f.ValidUntil.Value.ToString("dd.MM.yyyy"));
        if (!request)
        {
            notes.Add("KDV hariç: " + N.Money(f.Lines.Sum(l => l.Amount.Net), f.Currency));
            // One note is added per distinct tax rate, with that rate's summed tax amount.
            foreach (var g in f.Lines.GroupBy(l => l.Amount.Tax))
                notes.Add("KDV %" + N.Qty(g.Key) + ": " + N.Money(g.Sum(l => l.Amount.TaxAmount), f.Currency));
            notes.Add("GENEL TOPLAM: " + N.Money(f.Total, f.Currency));
            // Non-TRY documents also show the rate and the TRY value of Total times Rate, passed
            // through N.C and then N.M.
            if (f.Currency != "TRY") notes.Add("İşlem kuru: " + N.Qty(f.Rate) + " · TL karşılığı: " + N.Money(N.M(N.C(f.Total * f.Rate)), "TRY"));
        }
        notes.Add(f.Terms);
        notes.Add("Bu belge fatura veya stok teslim belgesi değildir.");
        // Header texts and width values are paired by position, six of each. Each line's name
        // notes whether its price includes tax and any extra cost above zero.
        if (!request) return new Report(f.Kind, period, ["Ürün / açıklama", "Miktar", "Fiyat", "İsk/KDV %", "Tutar", "Termin"], [174, 50, 70, 65, 77, 75],
            f.Lines.Select(l => new[] { l.Name + (l.Amount.TaxIncluded ? " · KDV dahil fiyat" : " · KDV hariç fiyat") + (l.Extra > 0 ? " · Ek gider: " + N.Money(l.Extra, f.Currency) : ""), l.QuantityText, N.Money(l.Amount.Price, f.Currency), N.Qty(l.Amount.Discount) + " / " + N.Qty(l.Amount.Tax), N.Money(l.Amount.Total, f.Currency), l.DeliveryText }).ToList(), notes);
        // Only name, quantity, unit and delivery are shown here; no price, discount or tax reaches
        // this output.
        return new Report("Fiyat teklifi talebi", period, ["Ürün / teknik açıklama", "Miktar", "Birim", "İhtiyaç tarihi"], [285, 65, 65, 96],
            f.Lines.Select(l => new[] { l.Name, N.Qty(l.Amount.Quantity), l.Amount.Unit, l.DeliveryText }).ToList(), notes);
    }

    public static Report Comparison(TradeFile f, IReadOnlyList<VendorOffer> offers)
    {
        var rows = new List<string[]>();
        foreach (var l in f.Lines)
        {
            var lineOffers = offers.Where(o => o.LineId == l.Id).ToList();
            // A line with no offers still gets a placeholder row, so every document line appears
            // in the comparison.
            if (lineOffers.Count == 0) rows.Add(new[] { l.Name, l.QuantityText, "Fiyat gelmedi", "—", "—", "—" });
            foreach (var o in lineOffers)
                rows.Add(new[] { l.Name, l.QuantityText, o.PartyName, o.TotalText + "\nKur: " + N.Qty(o.Rate), o.ComparisonText, o.DeliveryText + (l.SelectedOffer == o.Id ? " · SEÇİLDİ" : "") });
        }
        return new Report("İÇ KULLANIM · Firma fiyat karşılaştırması", f.Number + " · " + f.Title,
                          ["Malzeme", "Miktar", "Firma", "Döviz / kur", "Toplam TL", "Termin / seçim"],
                          [120, 55, 95, 85, 75, 81], rows,
                          ["Aynı miktar ve ana birim karşılaştırılır. KDV, iskonto ve ek gider dahil TL toplamları her firmanın kaydedilmiş kuruyla hesaplanır. Boş fiyat sıfır değildir.",
                           "Bu rapor diğer firmaların fiyatlarını içerir; tedarikçiye gönderilecek talep PDF'si ayrı hazırlanır."]);
    }
}
