/*
 * Writes one section's records to a CSV file the user picks, and returns false only when the save
 * dialog is not confirmed. The two posting registers are written in one pass from the filtered
 * report, using its CSV-specific headers and rows when it has them. Products, parties and any
 * other section are read in pages of 500 and built into rows here. All database reads and file
 * writing run on a worker thread, so exceptions reach the caller through the awaited task.
 */
using System.Windows;
using Microsoft.Win32;

namespace StokDepo;

public static class Exports
{
    public static async Task<bool> Save(Window owner, Database db, string section, string search = "", RecordFilter? options = null)
    {
        // Slashes in the section name are replaced so the default name has no path separator, e.g.
        // "Alış / satış" becomes "Alış - satış.csv".
        var dlg = new SaveFileDialog { Filter = "Excel uyumlu CSV|*.csv", FileName = section.Replace('/', '-') + ".csv" };
        // ShowDialog returns a nullable bool, so a cancelled or closed dialog returns false and
        // nothing is written.
        if (dlg.ShowDialog(owner) != true) return false;

        // Posting registers are exported from the filtered data set itself: no page limit, one block of truth.
        if (section is "Alış / satış" or "Kasa ve borçlar")
        {
            await Task.Run(() =>
            {
                // Without caller options, a filter with null bounds, empty text and "all" is used.
                var r = db.ListReport(section, search, options ?? new RecordFilter(null, null, "", "all"), false);
                Tabular.Csv(dlg.FileName, new[] { r.CsvHeaders ?? r.Headers }.Concat(r.CsvRows ?? r.Rows));
            });
            return true;
        }

        await Task.Run(() =>
        {
            var rows = new List<string[]>();
            if (section == "Ürünler")
            {
                rows.Add(Tabular.Columns);
                // Paging stops once the pages read cover page.Count, e.g. with a count of 1200,
                // pages 0, 1 and 2 are read and the loop exits at 3 × 500 ≥ 1200.
                for (int o = 0; ; o++)
                {
                    var page = db.Products(search, o, 500);
                    rows.AddRange(page.Rows.Select(p => new[] { p.Name, p.Barcode, p.Category, p.Unit, N.Qty(p.Buy), N.Qty(p.Sell), N.Qty(p.Tax), N.Qty(p.Critical), N.Qty(p.Stock), p.Note }));
                    if ((o + 1) * 500 >= page.Count) break;
                }
            }
            else if (section == "Müşteriler ve tedarikçiler")
            {
                rows.Add(new[] { "Ad / firma", "Tür", "İlgili kişi", "Telefon", "E-posta", "Adres", "Bakiye TL (+ alacak / - borç)" });
                for (int o = 0; ; o++)
                {
                    var page = db.Parties(search, o, 500);
                    rows.AddRange(page.Rows.Select(p => new[] { p.Name, p.Kind, p.Contact, p.Phone, p.Email, p.Address, N.Qty(p.Balance) }));
                    if ((o + 1) * 500 >= page.Count) break;
                }
            }
            else if (section == "Alış / satış")
            {
                rows.Add(new[] { "Belge", "Tarih", "İşlem", "Hesap", "Döviz", "Toplam", "Kalan TL", "Durum" });
                for (int o = 0; ; o++)
                {
                    var page = db.Documents(search, o, 500);
                    rows.AddRange(page.Rows.Select(p => new[] { p.Number, p.Date.ToString("dd.MM.yyyy"), p.TypeName, p.PartyName, p.Currency, N.Qty(p.Total), N.Qty(p.Remaining), p.Status }));
                    if ((o + 1) * 500 >= page.Count) break;
                }
            }
            else
            {
                // Sections that match none of the names above are exported as cash entries.
                rows.Add(new[] { "Tarih", "Hesap", "İşlem", "Tutar TL", "Açıklama", "Durum" });
                for (int o = 0; ; o++)
                {
                    var page = db.Cash(search, o, 500);
                    rows.AddRange(page.Rows.Select(p => new[] { p.Date.ToString("dd.MM.yyyy"), p.PartyName, p.Kind, N.Qty(p.Amount), p.Note, p.Status }));
                    if ((o + 1) * 500 >= page.Count) break;
                }
            }
            Tabular.Csv(dlg.FileName, rows);
        });
        return true;
    }
}
