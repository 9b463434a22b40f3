/*
 * Turns text pasted from a spreadsheet into trade lines in two steps. `ClipboardRows` splits
 * tab/newline text with spreadsheet-style quoting into string arrays. `Preview` then maps chosen
 * source columns onto the seven target fields in `Columns` and validates each row. A row's error
 * is kept with the row instead of aborting the import, so the caller can show every problem at
 * once. Whole-import problems such as bad mapping, no rows or too many rows still throw.
 */
using System.Globalization;
using System.Text;

namespace StokDepo;

public sealed record TradeImportRow(int Row, TradeLine Line, string Error)
{
    public string Name => Line.Name;
    public string Unit => Line.Amount.Unit;
    public string Quantity => N.Qty(Line.Amount.Quantity);
    public string Price => N.Qty(Line.Amount.Price);
    public string Tax => N.Qty(Line.Amount.Tax);
    public string Delivery => Line.DeliveryText;
}
public static class TradeImport
{
    public static List<string[]> ClipboardRows(string text)
    {
        // The size guard runs before any parsing so very large pastes are refused at once.
        if (text.Length > 2_000_000) throw new InvalidOperationException("Yapıştırılan metin çok büyük. En fazla 1000 kalem aktarın.");
        var result = new List<string[]>();
        var row = new List<string>();
        var cell = new StringBuilder();
        var quoted = false;
        for (var i = 0; i < text.Length; i++)
        {
            var character = text[i];
            // A quote opens a quoted cell only at the start of a cell; elsewhere it is literal
            // text. Inside quotes, a doubled quote becomes one quote character. Tabs and newlines
            // are kept as cell text. For example, `"a""b"<TAB>c` yields the cells `a"b` and `c`.
            if (character == '"' && (quoted || cell.Length == 0))
            {
                if (quoted && i + 1 < text.Length && text[i + 1] == '"') { cell.Append('"'); i++; }
                else quoted = !quoted;
            }
            else if (character == '\t' && !quoted) { row.Add(cell.ToString()); cell.Clear(); }
            else if ((character == '\r' || character == '\n') && !quoted)
            {
                // A CRLF pair is consumed as one row break, so Windows line endings do not create
                // extra blank rows.
                if (character == '\r' && i + 1 < text.Length && text[i + 1] == '\n') i++;
                row.Add(cell.ToString()); cell.Clear();
                // Rows whose cells are all empty are dropped and do not count toward the row
                // limit.
                if (row.Any(s => s.Length > 0)) result.Add(row.ToArray());
                row.Clear();
            }
            else cell.Append(character);
            // Up to 1001 rows are allowed so that a header plus 1000 data rows fits. Rows are
            // capped at 100 cells.
            if (result.Count > 1001 || row.Count > 100) throw new InvalidOperationException("En fazla 1000 kalem ve 100 kaynak sütunu aktarılabilir.");
        }
        if (quoted) throw new InvalidOperationException("Metinde kapanmamış çift tırnak var. Excel hücrelerini yeniden kopyalayın.");
        // Text with no trailing newline still yields its last row. Unlike rows ended by a newline,
        // this row is not checked for being all empty.
        if (cell.Length > 0 || row.Count > 0) { row.Add(cell.ToString()); result.Add(row.ToArray()); }
        return result;
    }

    public static List<TradeImportRow> Preview(List<string[]> rows, int[] map, bool hasHeader, Settings settings, bool request, DateTime date, int capacity)
    {
        // `map[i]` is the source column index for `Columns[i]`, or negative when unmapped.
        // Material (0) and quantity (1) must be mapped.
        if (map.Length != Columns.Length || map[0] < 0 || map[1] < 0) throw new InvalidOperationException("Malzeme ve Miktar sütunlarını eşleştirin.");
        if (map.Where(i => i >= 0).Distinct().Count() != map.Count(i => i >= 0)) throw new InvalidOperationException("Aynı kaynak sütunu iki farklı alana bağlamayın.");
        var records = rows.Skip(hasHeader ? 1 : 0).ToList();
        if (records.Count < 1) throw new InvalidOperationException("Aktarılacak satır bulunamadı.");
        // The whole import is refused rather than truncated when the rows exceed both the hard
        // limit of 1000 and the capacity left in the document.
        if (records.Count > Math.Min(1000, capacity)) throw new InvalidOperationException($"Bu belgeye en fazla {capacity} kalem daha eklenebilir. Satırlar bölünmeden aktarılmadı.");
        var result = new List<TradeImportRow>();
        // Row numbers start at 2 when a header row was skipped, so the first data row is reported
        // as row 2.
        var row = hasHeader ? 2 : 1;
        foreach (var record in records)
        {
            // An unmapped field, or a map index beyond this record's cell count (short rows),
            // reads as an empty string.
            string Value(int i) => map[i] < 0 || map[i] >= record.Length ? "" : (record[map[i]] ?? "").Trim();
            var item = new TradeLine();
            var line = item.Amount;
            var error = "";
            try
            {
                line.Name = Value(0); N.Text(line.Name, "Malzeme", 500);
                line.Quantity = N.Parse(Value(1)); if (line.Quantity <= 0) throw new InvalidOperationException("Miktar pozitif olmalı."); N.Q(line.Quantity);
                line.Unit = Value(2).Length == 0 ? "Adet" : Value(2); N.Text(line.Unit, "Birim", 60);
                line.Tax = settings.DefaultTax; line.TaxIncluded = settings.TaxIncluded;
                // Request documents keep price 0 and the default tax from settings. Price, tax and
                // discount columns are read only for other kinds.
                if (!request)
                {
                    line.Price = Value(3).Length == 0 ? 0 : N.Parse(Value(3)); if (line.Price < 0) throw new InvalidOperationException("Fiyat negatif olamaz."); N.Q(line.Price);
                    line.Tax = Value(4).Length == 0 ? settings.DefaultTax : N.Percent(Value(4), "KDV");
                    line.Discount = Value(5).Length == 0 ? 0 : N.Percent(Value(5), "İskonto"); N.C(line.Total);
                }
                if (Value(6).Length > 0)
                {
                    var raw = Value(6);
                    // Text dates are tried first in the listed day-first and ISO formats.
                    // Otherwise a plain number in the 2–73415 range is read as a spreadsheet
                    // serial date. Anything else is an error for this row.
                    if (DateTime.TryParseExact(raw, new[] { "dd.MM.yyyy", "d.M.yyyy", "yyyy-MM-dd", "dd/MM/yyyy", "d/M/yyyy" }, N.Tr, DateTimeStyles.None, out var parsed)) item.Delivery = parsed.Date;
                    else if (double.TryParse(raw, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var oa) && oa is >= 2 and <= 73415) item.Delivery = DateTime.FromOADate(oa).Date;
                    else throw new InvalidOperationException("Termin tarihini gün.ay.yıl biçiminde yazın.");
                    if (item.Delivery < date || item.Delivery?.Year > 2100) throw new InvalidOperationException("Termin belge tarihinden önce veya 2100 sonrasında olamaz.");
                }
            }
            catch (Exception exception) when (exception is InvalidOperationException or OverflowException or ArgumentException)
            {
                error = exception.Message;
            }
            result.Add(new TradeImportRow(row++, item, error));
        }
        return result;
    }

    public static readonly string[] Columns = new[] { "Malzeme", "Miktar", "Birim", "Birim fiyat", "KDV", "İskonto", "Termin" };
}
