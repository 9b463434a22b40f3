/*
 * Handles the order and offer workflow on trade files. It cancels the open remainder of an order,
 * links an order line to a product, checks stock reserved by approved orders, and builds delivery
 * and offer reminders. It also stores vendor offers on purchase requests, records the chosen
 * offer, and converts an accepted sales offer or a purchase request into orders. Each write runs
 * inside `Write` with a transaction and refuses to go on when the caller's revision no longer
 * matches the stored file. Open quantity is worked out the same way everywhere: ordered minus
 * canceled minus receipts from documents that are not canceled, never below zero.
 */
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace StokDepo;

public sealed partial class Database
{
    public void CancelTradeRemainder(string id, long revision, string reason) => Write((db, tx) =>
    {
        // The revision check rejects a stale screen, and only approved orders reach the cancel
        // step.
        RequireTrade(db, tx);
        N.Text(reason, "İptal gerekçesi");
        var f = ReadTrade(db, tx, id) ?? throw new InvalidOperationException("Sipariş bulunamadı.");
        if (f.Revision != revision || !IsOrder(f.Kind) || f.Status != "Onaylandı") throw new InvalidOperationException("Onaylı ve güncel siparişi açın.");
        if (f.Lines.All(l => l.Remaining == 0)) throw new InvalidOperationException("Siparişin açık miktarı yok.");
        // Every line's open quantity moves into `Canceled`, so a line with 10 ordered, 6 received
        // and 0 canceled ends with 4 canceled and 0 open. Lines that were already closed add 0,
        // but their `Reason` is still overwritten.
        foreach (var l in f.Lines) { l.Canceled += l.Remaining; l.Reason = reason; }
        SaveTradeCore(db, tx, f, true);
        return 0;
    }, true);

    /// <summary>
    /// Throws when current and future stock in a warehouse would fall below what approved reserving
    /// orders still need, checked for each distinct product.
    /// </summary>
    static void ValidateReservations(SqliteConnection db, SqliteTransaction? tx, IEnumerable<string> products)
    {
        // Receipts whose document is canceled do not count, and `LEFT JOIN` with `COALESCE` still
        // counts receipts that have no document. Each line's open quantity is clamped at 0 before
        // summing, so an over-delivered line cannot offset another line.
        string Unfulfilled = "SUM(MAX(0,l.quantity-l.canceled-COALESCE((SELECT SUM(r.quantity) FROM trade_receipts r LEFT JOIN documents d ON d.id=r.document WHERE r.line=l.id AND COALESCE(d.canceled,0)=0),0)))";
        foreach (var p in products.Distinct())
        {
            var ws = Query(db, "SELECT l.warehouse," + Unfulfilled + " FROM trade_lines l JOIN trade_files f ON f.id=l.file WHERE l.product=$p AND l.reserve=1 AND f.status='Onaylandı' GROUP BY l.warehouse HAVING " + Unfulfilled + ">0", r => (r.GetString(0), r.GetInt64(1)), tx, ("$p", p));
            foreach (var (warehouse, reserved) in ws)
            {
                // The sign of each movement comes from the document type's `stock` value, except
                // for transfers, which use the line's own `stock_direction`. The rows are net
                // totals per date, in date order.
                var moves = Query(db, "SELECT d.date,SUM(l.quantity*(CASE WHEN d.type='transfer' THEN l.stock_direction ELSE t.stock END)) FROM lines l JOIN documents d ON d.id=l.document JOIN types t ON t.id=d.type WHERE l.product=$p AND l.warehouse=$w AND d.canceled=0 GROUP BY d.date ORDER BY d.date", r => (r.GetString(0), r.GetInt64(1)), tx, ("$p", p), ("$w", warehouse));
                string today = N.Date(DateTime.Today);
                // Dates are compared as ordinal strings, so the stored date text must sort in
                // calendar order. Everything up to and including today forms the starting balance.
                long at = moves.Where(x => string.CompareOrdinal(x.Item1, today) <= 0).Sum(x => x.Item2), min = at;
                // Walks the future dates and keeps the lowest running balance. For example, 10 on
                // hand, then -8 and +5 gives balances of 2 and 7, so the minimum is 2. With 3
                // reserved, that throws. `checked` turns an overflow into an exception.
                foreach (var m in moves.Where(x => string.CompareOrdinal(x.Item1, today) > 0)) { at = checked(at + m.Item2); min = Math.Min(min, at); }
                if (min < reserved) throw new InvalidOperationException("Bu ürünün siparişe ayrılmış stoğu var. İşlem kullanılabilir miktarı aşıyor; önce siparişin ayırma seçimini veya kalan miktarını düzenleyin.");
            }
        }
    }
    /// <summary>
    /// Uses the same open-quantity rule as the reservation check. An empty `warehouse` sums over
    /// all warehouses, and no matching rows yields 0.
    /// </summary>
    public decimal ReservedStock(string product, string warehouse = "")
    {
        using var db = Open();
        return N.D(Convert.ToInt64(Scalar(db, "SELECT COALESCE(SUM(MAX(0,l.quantity-l.canceled-COALESCE((SELECT SUM(r.quantity) FROM trade_receipts r LEFT JOIN documents d ON d.id=r.document WHERE r.line=l.id AND COALESCE(d.canceled,0)=0),0))),0) FROM trade_lines l JOIN trade_files f ON f.id=l.file WHERE l.product=$p AND ($w='' OR l.warehouse=$w) AND l.reserve=1 AND f.status='Onaylandı'", null, ("$p", product), ("$w", warehouse))));
    }

    /// <summary>
    /// Reports open order lines whose delivery is due by `today + days`, including overdue lines of
    /// any age, merged with offer reminders.
    /// </summary>
    public List<TradeReminder> TradeReminders(DateTime today, int days = 7)
    {
        if (days is < 0 or > 365) throw new InvalidOperationException("Uyarı süresi 0–365 gün olmalı.");
        using var db = Open();
        // With today on the 10th and `days` set to 7, the cutoff is the 17th. A line due on the
        // 9th is labelled "Gecikti", one due on the 10th "Bugün", and one due on the 15th
        // "Yaklaşıyor".
        var cutoff = N.Date(today.Date.AddDays(days));
        // The open quantity is repeated in the `WHERE` clause so that fully delivered or canceled
        // lines drop out. Party and item names come from the stored JSON bodies.
        return Query(db, @"SELECT f.id,f.number,f.title,f.body,l.body,l.delivery,MAX(0,l.quantity-l.canceled-COALESCE((SELECT SUM(r.quantity) FROM trade_receipts r LEFT JOIN documents d ON d.id=r.document WHERE r.line=l.id AND COALESCE(d.canceled,0)=0),0))
FROM trade_lines l JOIN trade_files f ON f.id=l.file
WHERE f.kind IN ('Satış siparişi','Alış siparişi') AND f.status='Onaylandı' AND l.delivery<=$u AND MAX(0,l.quantity-l.canceled-COALESCE((SELECT SUM(r.quantity) FROM trade_receipts r LEFT JOIN documents d ON d.id=r.document WHERE r.line=l.id AND COALESCE(d.canceled,0)=0),0))>0
ORDER BY l.delivery,f.number,l.id LIMIT 1000", r => { var d = N.Date(r.GetString(5)); return new TradeReminder(r.GetString(0), r.GetString(1), r.GetString(2), JsonSerializer.Deserialize<TradeFile>(r.GetString(3))!.PartyName, JsonSerializer.Deserialize<TradeLine>(r.GetString(4))!.Name, d, d < today.Date ? "Gecikti" : d == today.Date ? "Bugün" : "Yaklaşıyor", N.D(r.GetInt64(6))); }, null, ("$u", cutoff))
            .Concat(OfferReminders(today.Date, days))
            .OrderBy(r => r.Date).ThenBy(r => r.Number).Take(1000).ToList();
    }

    /// <summary>
    /// A revised document (revision above 0) that already has a delivery receipt against it is
    /// refused.
    /// </summary>
    static void CheckTradeLinkedDocument(SqliteConnection db, SqliteTransaction tx, Document d)
    {
        if (d.Revision > 0 && Scalar(db, "SELECT id FROM trade_receipts WHERE document=$i LIMIT 1", tx, ("$i", d.Id)) is not null) throw new InvalidOperationException("Bu belge sipariş teslimatından oluştu. Düzeltmek için belgeyi iptal edin; siparişin miktarı yeniden açılır. Ardından doğru teslimatı kaydedin.");
    }

    /// <summary>
    /// Each order touched by the document's receipts is read and saved once with `deliveryUpdate`
    /// set, and one audit entry is written per order. The `!` assumes every referenced order still
    /// exists.
    /// </summary>
    void ReopenTradeDelivery(SqliteConnection db, SqliteTransaction tx, string document)
    {
        foreach (var order in Query(db, "SELECT DISTINCT order_id FROM trade_receipts WHERE document=$d", r => r.GetString(0), tx, ("$d", document)))
        {
            var o = ReadTrade(db, tx, order)!; SaveTradeCore(db, tx, o, workflow: true, deliveryUpdate: true);
            Audit(db, tx, "Teslimat iptaliyle sipariş miktarı açıldı", order, null, document);
        }
    }

    /// <summary>
    /// Attaches a product to a free-text order line, but only while the order is a draft or
    /// approved and at the given revision.
    /// </summary>
    public void LinkTradeProduct(string fileId, long revision, string lineId, string productId) => Write((db, tx) =>
    {
        RequireTrade(db, tx);
        var f = ReadTrade(db, tx, fileId) ?? throw new InvalidOperationException("Sipariş bulunamadı.");
        if (!IsOrder(f.Kind) || f.Revision != revision || f.Status is not ("Taslak" or "Onaylandı")) throw new InvalidOperationException("Sipariş değişmiş veya kapanmış. Yeniden açın.");
        var l = f.Lines.SingleOrDefault(l => l.Id == lineId) ?? throw new InvalidOperationException("Malzeme bulunamadı.");
        // The line must have no product yet and no received or canceled quantity, so quantities
        // already moved stay tied to what they were.
        if (l.Amount.ProductId.Length > 0 || l.Received != 0 || l.Canceled != 0) throw new InvalidOperationException("Yalnızca henüz ürüne bağlanmamış ve teslim edilmemiş malzeme eşleştirilebilir.");
        // The product must exist and not be archived, and its unit must equal the line's unit
        // exactly.
        string unit = Query(db, "SELECT unit FROM products WHERE id=$i AND archived=0", r => r.GetString(0), tx, ("$i", productId)).SingleOrDefault() ?? throw new InvalidOperationException("Etkin ürün seçin veya ürün kartı oluşturun.");
        if (unit != l.Amount.Unit) throw new InvalidOperationException("Ürün birimi malzemenin birimiyle aynı olmalı: " + l.Amount.Unit);
        l.Amount.ProductId = productId;
        SaveTradeCore(db, tx, f, true);
        return 0;
    });

    /// <summary>
    /// An empty `line` returns every offer on the file, oldest update first, with id breaking ties.
    /// </summary>
    public List<VendorOffer> Offers(string file, string line = "") { using var db = Open(); return ReadOffers(db, null, file, line); }
    static List<VendorOffer> ReadOffers(SqliteConnection db, SqliteTransaction? tx, string file, string line = "") => Query(db, "SELECT body FROM vendor_offers WHERE file=$f AND ($l='' OR line=$l) ORDER BY updated,id", r => JsonSerializer.Deserialize<VendorOffer>(r.GetString(0))!, tx, ("$f", file), ("$l", line));

    /// <summary>
    /// The JSON round trip works on a copy, so the caller's object gets its new revision and party
    /// name only after the transaction succeeds.
    /// </summary>
    public void SaveOffer(VendorOffer input)
    {
        var offer = JsonSerializer.Deserialize<VendorOffer>(JsonSerializer.Serialize(input))!;
        Write((db, tx) =>
        {
            RequireTrade(db, tx);
            var f = ReadTrade(db, tx, offer.FileId) ?? throw new InvalidOperationException("Talep bulunamadı.");
            CheckTradeDate(db, tx, f);
            // Prices can only be entered on a purchase request that is neither canceled nor
            // already converted.
            if (f.Kind != "Satın alma talebi" || f.Status is "İptal" or "Siparişe dönüştü") throw new InvalidOperationException("Bu talebe yeni fiyat girilemez.");
            var l = f.Lines.SingleOrDefault(l => l.Id == offer.LineId) ?? throw new InvalidOperationException("Malzeme bulunamadı.");
            var old = ReadOffers(db, tx, f.Id, offer.LineId).SingleOrDefault(x => x.Id == offer.Id);
            // Optimistic concurrency: a new offer must arrive with revision 0, and an existing one
            // must carry the stored revision.
            if (old is not null && old.Revision != offer.Revision || old is null && offer.Revision != 0) throw new InvalidOperationException("Firma fiyatı değişti. Yeniden açın.");
            if (old is not null && (old.PartyId != offer.PartyId || old.LineId != offer.LineId)) throw new InvalidOperationException("Fiyatın firması / malzemesi değiştirilemez.");
            // The party name is always refreshed from the active supplier record, not taken from
            // the input.
            offer.PartyName = Scalar(db, "SELECT name FROM parties WHERE id=$i AND archived=0", tx, ("$i", offer.PartyId)) as string ?? throw new InvalidOperationException("Etkin tedarikçi seçin.");
            if (Scalar(db, "SELECT name FROM lists WHERE kind='currency' AND name=$c", tx, ("$c", offer.Currency)) is null) throw new InvalidOperationException("Para birimini ayarlardan ekleyin.");
            // The offer must quote exactly the line's product, quantity and unit, so offers on one
            // line can be compared directly.
            if (offer.Amount.ProductId != l.Amount.ProductId || offer.Amount.Quantity != l.Amount.Quantity || offer.Amount.Unit != l.Amount.Unit) throw new InvalidOperationException("Karşılaştırma için aynı ürün, birim ve miktarı kullanın. Farklı ambalajı önce ana birime çevirin.");
            ValidatePrice(offer.Amount, offer.Currency, offer.Rate);
            if (offer.Delivery < f.Date || offer.ValidUntil < f.Date || offer.Terms.Length > 2000 || offer.Note.Length > 4000) throw new InvalidOperationException("Termin, geçerlilik ve açıklamaları kontrol edin.");
            // A new offer is stored with revision 1, and each later save adds 1.
            offer.Revision = (old?.Revision ?? 0) + 1;
            // An upsert on `id`. On conflict only the revision, body and timestamp change, because
            // party and line were already checked as unchanged.
            Execute(db, "INSERT INTO vendor_offers VALUES($i,$f,$l,$p,$r,$b,$u) ON CONFLICT(id) DO UPDATE SET revision=excluded.revision,body=excluded.body,updated=excluded.updated", tx, ("$i", offer.Id), ("$f", f.Id), ("$l", offer.LineId), ("$p", offer.PartyId), ("$r", offer.Revision), ("$b", JsonSerializer.Serialize(offer, Json)), ("$u", DateTime.UtcNow.ToString("O")));
            // Changing the offer that was selected clears the selection, so a decision made on the
            // old price cannot be carried forward.
            if (l.SelectedOffer == offer.Id) { l.SelectedOffer = ""; l.Reason = "Firma fiyatı yenilendi; yeniden seçim gerekiyor."; }
            SaveTradeCore(db, tx, f, true);
            RecordTradeHistory(db, tx, offer.Id, offer.Revision, "Firma fiyatı", offer);
            return 0;
        });
        input.Revision = offer.Revision;
        input.PartyName = offer.PartyName;
    }

    public void ChooseOffer(string file, long revision, string line, string offer, string reason)
        => Write((db, tx) =>
        {
            RequireTrade(db, tx);
            var f = ReadTrade(db, tx, file) ?? throw new InvalidOperationException("Talep bulunamadı.");
            if (f.Revision != revision || f.Kind != "Satın alma talebi" || f.Status is "İptal" or "Siparişe dönüştü") throw new InvalidOperationException("Talep değişti veya kapandı. Yeniden açın.");
            var l = f.Lines.SingleOrDefault(x => x.Id == line) ?? throw new InvalidOperationException("Kalem bulunamadı.");
            var o = ReadOffers(db, tx, file, line).SingleOrDefault(x => x.Id == offer) ?? throw new InvalidOperationException("Firma fiyatı bulunamadı.");
            // A null `ValidUntil` means no expiry. An offer that expired before today cannot be
            // chosen.
            if (o.ValidUntil is not null && o.ValidUntil < DateTime.Today) throw new InvalidOperationException("Firma fiyatının geçerliliği dolmuş. Önce güncel fiyatı alın.");
            N.Text(reason, "Seçim gerekçesi");
            l.SelectedOffer = offer; l.Reason = reason.Trim();
            SaveTradeCore(db, tx, f, true);
            return 0;
        });

    /// <summary>
    /// A repeated `requestId` with the same id and revision returns the order ids stored the first
    /// time, without creating new orders.
    /// </summary>
    public List<string> ConvertTrade(string requestId, string id, long revision)
        => Write((db, tx) =>
        {
            RequireTrade(db, tx);
            string fp = JsonSerializer.Serialize(new { id, revision });
            if (OperationResult(db, tx, requestId, "trade-convert", fp) is { } old) return JsonSerializer.Deserialize<List<string>>(old)!;
            var f = ReadTrade(db, tx, id) ?? throw new InvalidOperationException("Teklif bulunamadı.");
            if (f.Revision != revision || f.Status is "İptal" or "Siparişe dönüştü") throw new InvalidOperationException("Teklif değişti / dönüştürüldü. Listeyi yenileyin.");
            var targets = new List<TradeFile>();
            if (f.Kind == "Satış teklifi")
            {
                if (f.Status != "Kabul edildi") throw new InvalidOperationException("Önce teklifin kabul edildiğini işaretleyin.");
                // The accepted sales offer is copied into one draft sales order with new ids and
                // no validity date, and each line keeps its source line id.
                var so = f.Copy(); so.Id = N.Id(); so.Number = ""; so.Revision = 0; so.Kind = "Satış siparişi"; so.Status = "Taslak"; so.SourceId = f.Id; so.Date = DateTime.Today; so.ValidUntil = null;
                // Delivery dates earlier than the order date are moved up to it.
                foreach (var l in so.Lines) { l.SourceLine = l.Id; l.Id = N.Id(); l.Amount.Id = N.Id(); if (l.Delivery < so.Date) l.Delivery = so.Date; }
                targets.Add(so);
            }
            else if (f.Kind == "Satın alma talebi")
            {
                // Every line needs a selected offer.
                if (f.Lines.Any(l => l.SelectedOffer.Length == 0)) throw new InvalidOperationException("Her malzeme için bir firma seçin. Cevap gelmeyen firma sıfır fiyat sayılmaz.");
                var all = ReadOffers(db, tx, id);
                var selected = f.Lines.Select(l => (line: l, offer: all.SingleOrDefault(x => x.Id == l.SelectedOffer) ?? throw new InvalidOperationException("Seçilen fiyat bulunamadı."))).ToList();
                // A null `ValidUntil` compares as false here, so offers without expiry pass.
                if (selected.Any(x => x.offer.ValidUntil < DateTime.Today)) throw new InvalidOperationException("Seçilen fiyatlardan biri geçerliliğini yitirmiş. Güncel fiyatı alın.");
                // One purchase order is created per distinct party, currency, rate and terms. For
                // example, two lines priced by supplier A with the same terms and one by supplier
                // B give 2 orders.
                foreach (var g in selected.GroupBy(x => (x.offer.PartyId, x.offer.Currency, x.offer.Rate, x.offer.Terms)))
                {
                    var po = new TradeFile { Kind = "Alış siparişi", Title = f.Title, Project = f.Project, PartyId = g.Key.PartyId, Currency = g.Key.Currency, Rate = g.Key.Rate, Terms = g.Key.Terms, SourceId = id };
                    foreach (var x in g) { var l = new TradeLine { Amount = x.offer.Amount.Copy(), Delivery = x.offer.Delivery, SourceLine = x.line.Id, SelectedOffer = x.offer.Id, Reason = x.line.Reason }; l.Amount.Id = N.Id(); if (l.Delivery < po.Date) l.Delivery = po.Date; po.Lines.Add(l); }
                    targets.Add(po);
                }
            }
            else throw new InvalidOperationException("Satış teklifi veya satın alma talebi seçin.");
            // The new orders are saved before the source is marked as converted, and the returned
            // ids are stored under `requestId` for replays.
            foreach (var x in targets) SaveTradeCore(db, tx, x, true);
            f.Status = "Siparişe dönüştü";
            SaveTradeCore(db, tx, f, true);
            var ids = targets.Select(x => x.Id).ToList();
            StoreOperation(db, tx, requestId, "trade-convert", fp, JsonSerializer.Serialize(ids));
            return ids;
        });

    /// <summary>
    /// Returns only the id, name and byte length of each attachment, not the stored bytes.
    /// </summary>
    public List<TradeAttachment> Attachments(string entity) { using var db = Open(); return Query(db, "SELECT id,name,length(bytes) FROM trade_attachments WHERE entity=$i ORDER BY created,id", r => new TradeAttachment(r.GetString(0), r.GetString(1), r.GetInt64(2)), null, ("$i", entity)); }
}
