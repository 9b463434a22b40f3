/*
 * Adds Database members for trade record attachments, a project and order fulfilment report, paged
 * audit history, order confirmation text and barcode product lookup. Changes run inside Write,
 * which passes a connection and transaction to a callback. Reads use Open, and the report and
 * history also open a transaction so that their several queries run inside one transaction. Before
 * touching the owning trade record, attachment and message changes call RequireTrade, then
 * ReadTrade and CheckTradeDate. Attachment changes also write an Audit entry in the same
 * transaction.
 */
using Microsoft.Data.Sqlite;
using System.Text.Json;
using System.Globalization;
namespace StokDepo;
public sealed partial class Database
{
    static readonly JsonSerializerOptions Json = new() { WriteIndented = false };
    public static readonly string[] PermissionKeys = ["catalog", "documents", "cash", "stock"];
    public sealed record DebtChoice(string Id, string Label, bool Debt, decimal Remaining);
    /// <summary>
    /// The file must be 1 byte to 10 MB with a .pdf, .png, .jpg or .jpeg extension in any letter
    /// case. The owning record must already be saved and pass the date check, and it may hold at
    /// most 30 files, counted before the insert. Only the file name without a directory is stored,
    /// with a UTC round-trip timestamp. The audit entry keeps the name and byte count, not the
    /// content.
    /// </summary>
    public void AddTradeAttachment(string id, string entity, string name, byte[] bytes)
        => Write((db, tx) => { RequireTrade(db, tx); N.Text(name, "Dosya adı", 160); if (bytes.Length < 1 || bytes.Length > 10 * 1024 * 1024 || new[] { ".pdf", ".png", ".jpg", ".jpeg" }.All(e => e != System.IO.Path.GetExtension(name).ToLowerInvariant())) throw new InvalidOperationException("En fazla 10 MB PDF, PNG veya JPEG seçin."); var file = ReadTrade(db, tx, entity) ?? throw new InvalidOperationException("Önce talebi / teklifi kaydedin."); CheckTradeDate(db, tx, file); if (Convert.ToInt64(Scalar(db, "SELECT COUNT(*) FROM trade_attachments WHERE entity=$i", tx, ("$i", entity))) >= 30) throw new InvalidOperationException("Bir kayda en fazla 30 dosya eklenebilir."); Execute(db, "INSERT INTO trade_attachments VALUES($i,$e,$n,$b,$t)", tx, [("$i", id), ("$e", entity), ("$n", System.IO.Path.GetFileName(name)), ("$b", bytes), ("$t", DateTime.UtcNow.ToString("O"))]); Audit(db, tx, "Teklif dosyası eklendi", entity, null, new { name, bytes = bytes.Length }); return 0; }, false);
    /// <summary>
    /// Throws when no row matches or the stored value is not a byte array.
    /// </summary>
    public byte[] TradeAttachmentBytes(string id) { using var db = Open(true); return Scalar(db, "SELECT bytes FROM trade_attachments WHERE id=$i", null, ("$i", id)) as byte[] ?? throw new InvalidOperationException("Dosya bulunamadı."); }
    /// <summary>
    /// Finds the parent record through the attachment so that the same date check used when adding
    /// applies before the delete.
    /// </summary>
    public void RemoveTradeAttachment(string id) => Write((db, tx) => { RequireTrade(db, tx); string entity = Scalar(db, "SELECT entity FROM trade_attachments WHERE id=$i", tx, ("$i", id)) as string ?? throw new InvalidOperationException("Dosya bulunamadı."); var file = ReadTrade(db, tx, entity); CheckTradeDate(db, tx, file); Execute(db, "DELETE FROM trade_attachments WHERE id=$i", tx, ("$i", id)); Audit(db, tx, "Teklif dosyası kaldırıldı", entity, id, null); return 0; }, true);
    /// <summary>
    /// Builds one summary row per order line plus one row per delivery receipt. The title is the
    /// root record's project, or its title when there is no project.
    /// </summary>
    public Report TradeProgressReport(string id)
    {
        using var db = Open(true); using var tx = db.BeginTransaction(true); var root = ReadTrade(db, tx, id) ?? throw new InvalidOperationException("Kayıt bulunamadı.");
        // Gathers the root, records sharing its project and records whose JSON SourceId points at
        // it. The $project<>'' guard stops an empty project from matching every project-less
        // record.
        var ids = Query<string>(db, "SELECT id FROM trade_files WHERE id=$i OR ($project<>'' AND project=$project) OR json_extract(body,'$.SourceId')=$i ORDER BY date,number", r => r.GetString(0), tx, ("$i", id), ("$project", root.Project)); var docs = ids.Select(k => ReadTrade(db, tx, k)!).ToList();
        var rows = new List<string[]>();
        foreach (var f in docs.Where(f => IsOrder(f.Kind))) foreach (var l in f.Lines)
        {
            // The LEFT JOIN keeps receipts whose document line no longer exists; for these Total
            // is null and they show as old delivery records.
            var receipts = Query(db, "SELECT d.number,d.date,d.currency,d.canceled,l.total,d.rate\nFROM trade_receipts r JOIN documents d ON d.id=r.document LEFT JOIN lines l ON l.id=r.document_line\nWHERE r.line=$i ORDER BY d.date,d.number", r => new { Number = r.GetString(0), Date = N.Date(r.GetString(1)), Currency = r.GetString(2), Canceled = r.GetBoolean(3), Total = r.IsDBNull(4) ? (decimal?)null : N.M(r.GetInt64(4)), Rate = N.D(r.GetInt64(5)) }, tx, ("$i", l.Id));
            // Canceled and line-less receipts are skipped, and each total is converted by its
            // document rate; for example, a total of 100 at rate 2 adds 200.
            decimal delivered = receipts.Where(x => !x.Canceled && x.Total.HasValue).Sum(x => x.Total!.Value * x.Rate);
            rows.Add([$"{f.Number} · {f.PartyName}", l.Name, l.QuantityText, $"{N.Qty(l.Received)} / {N.Qty(l.Canceled)} / {N.Qty(l.Remaining)}", N.Money(delivered, "TRY"), l.DeliveryText]);
            foreach (var rx in receipts) rows.Add(["Teslimat: " + rx.Number, rx.Date.ToString("dd.MM.yyyy"), rx.Canceled ? "İptal" : "Geçerli", "", rx.Total is null ? "Eski teslim kaydı" : N.Money(rx.Total.Value, rx.Currency), ""]);
        }
        // A placeholder row keeps the report non-empty when there are no order lines.
        if (rows.Count == 0) rows.Add(["Henüz sipariş oluşturulmadı.", "", "", "", "", ""]);
        CheckReportCount(rows.Count, true);
        return new("Proje / sipariş gerçekleşme dökümü", root.Project.Length > 0 ? root.Project : root.Title, ["Sipariş / firma", "Malzeme", "Sipariş miktarı", "Teslim / iptal / kalan", "Teslim bedeli TL", "Termin"], [105, 105, 70, 90, 80, 61], rows, ["Teslim bedeli yalnızca iptal edilmemiş alış / satış belgeleridir; KDV ve satır ek giderleri dahildir. Bu tutar yapılan ödeme değildir. Sonraki ürün iadeleri ve para ödemeleri ilgili Alış / satış ve hesap dökümlerinde ayrıca izlenir.", "Talep ve firma fiyatları geçmiş revizyonlarında saklanır. Her kalem için sipariş edilen, teslim edilen, iptal edilen ve kalan miktarlar ayrıdır."]);
    }
    public Page<HistoryRow> History(RecordFilter options, string search = "", int page = 0, int size = 50)
    {
        options.Validate();
        if (size < 1) throw new ArgumentOutOfRangeException(nameof(size));
        // The search matches folded text of actor, action and entity joined together, with
        // backslash as the LIKE escape character.
        using var db = Open(false); using var tx = db.BeginTransaction(true); var w = new List<string> { "trfold(actor||' '||action||' '||entity) LIKE $q ESCAPE '\\'" }; var p = new List<(string, object)> { ("$q", Search(search)) };
        // Date bounds are local day starts converted to UTC; To is exclusive of the next day, so
        // To = the 5th keeps entries before the 6th begins.
        if (options.From is DateTime start) { w.Add("time>=$from"); p.Add(("$from", DateTime.SpecifyKind(start.Date, DateTimeKind.Local).ToUniversalTime().ToString("O"))); }
        if (options.To is DateTime end) { w.Add("time<$until"); p.Add(("$until", DateTime.SpecifyKind(end.Date.AddDays(1), DateTimeKind.Local).ToUniversalTime().ToString("O"))); }
        string where = string.Join(" AND ", w); long total = Convert.ToInt64(Scalar(db, "SELECT COUNT(*) FROM audit WHERE " + where, tx, [.. p]));
        // Clamps the page into range: 120 rows at size 50 allow pages 0 to 2, so page 7 becomes 2,
        // and 0 rows give page 0.
        page = Math.Clamp(page, 0, (int)Math.Max(0, (total - 1) / size));
        // The id tie-breaker gives entries with equal times a fixed order across pages. Stored
        // times are read as round-trip values and shown in local time.
        var rows = Query(db, $"SELECT id,time,actor,action,entity FROM audit WHERE {where} ORDER BY time DESC,id DESC LIMIT $limit OFFSET $offset", r => new HistoryRow(r.GetInt64(0), DateTime.Parse(r.GetString(1), null, DateTimeStyles.RoundtripKind).ToLocalTime(), r.GetString(2), r.GetString(3), r.GetString(4)), tx, [.. p, ("$limit", size), ("$offset", (long)page * size)]);
        return new(rows, total, page, size);
    }
    /// <summary>
    /// The order must pass OrderConfirmation.Validate and still carry the caller's revision, so
    /// edits made elsewhere are not overwritten. The trimmed message is saved through
    /// SaveTradeCore.
    /// </summary>
    public void SaveOrderMessage(string id, long revision, string message) => Write((db, tx) => { RequireTrade(db, tx); var file = ReadTrade(db, tx, id) ?? throw new InvalidOperationException("Sipariş bulunamadı."); OrderConfirmation.Validate(file); if (file.Revision != revision) throw new InvalidOperationException("Sipariş değişti; yeniden açın."); N.Text(message, "Sipariş onay yazısı", 4000); file.ConfirmationMessage = message.Trim(); SaveTradeCore(db, tx, file, true, false); return 0; }, false);
    /// <summary>
    /// An exact barcode match ranks before a folded product code match, and archived products never
    /// match. Stock is filled in only when a product is found.
    /// </summary>
    public Product? ProductByBarcode(string barcode) { using var db = Open(true); var p = Query(db, "SELECT " + ProductColumns + " FROM products p WHERE archived=0 AND (barcode=$b OR code_key=trfold($b)) ORDER BY CASE WHEN barcode=$b THEN 0 ELSE 1 END LIMIT 1", ProductMap, null, ("$b", barcode.Trim())).SingleOrDefault(); if (p is not null) p.Stock = N.D(Stock(db, p.Id, null)); return p; }
}
