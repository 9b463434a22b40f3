/*
 * Saves quotes, purchase requests, orders and material templates, and records deliveries against
 * orders, all inside Write transactions. SaveTrade and SetTradeStatus both go through
 * SaveTradeCore, which validates the whole record, upserts the header and lines, bumps the
 * revision and writes history and audit rows. The workflow flag lets status changes and deliveries
 * pass the draft-only and delivered-line checks, and deliveryUpdate also skips the period lock.
 * ReceiveTrade builds a stock document from delivered rows and then re-saves the order through
 * SaveTradeCore. A requestId makes a repeated delivery call return the same document id.
 */
using Microsoft.Data.Sqlite;
using System.Text.Json;
namespace StokDepo;
public sealed partial class Database
{
    /// <summary>
    /// Rejects a trade whose date falls on or before the stored period lock date, compared as
    /// strings via N.Date; with no lock value set, every date passes.
    /// </summary>
    static void CheckTradeDate(SqliteConnection db, SqliteTransaction tx, TradeFile f)
    {
        var l = Scalar(db, "SELECT value FROM settings WHERE key='period_lock_date'", tx) as string;
        if (!string.IsNullOrEmpty(l) && string.CompareOrdinal(N.Date(f.Date), l) <= 0) throw new InvalidOperationException(PeriodError);
    }
    /// <summary>
    /// Checks one line's amounts under the document's currency and rate; each failed rule throws,
    /// so callers treat returning as approval.
    /// </summary>
    static void ValidatePrice(Line l, string currency, decimal rate)
    {
        l.ValidateConversion();
        N.Text(l.Name, "Ürün / malzeme", 500); N.Text(l.Unit, "Birim", 60);
        if (l.Quantity <= 0 || l.Price < 0 || l.Discount < 0 || l.Discount > 100 || l.Tax < 0 || l.Tax > 100 || l.Extra < 0) throw new InvalidOperationException("Miktar pozitif, fiyat ve ek gider sıfır veya pozitif, oranlar 0–100 olmalı.");
        N.Q(l.Quantity); N.Q(l.Price); N.Q(l.Discount); N.Q(l.Tax); N.Q(rate);
        // Extra must come back unchanged from N.C then N.M, the round trip the message ties to two
        // decimal places.
        if (N.M(N.C(l.Extra)) != l.Extra) throw new InvalidOperationException("Ek gider en fazla iki ondalık basamak içerebilir.");
        // The currency code must be three characters and the rate must be in (0, 1,000,000]; TRY
        // must use exactly 1.
        if (currency.Length != 3 || rate <= 0 || rate > 1000000 || (currency == "TRY" && rate != 1)) throw new InvalidOperationException("Döviz kurunu kontrol edin; TL kuru 1 olmalı.");
        // The converted line total goes through N.C only for its checks; the result is discarded.
        N.C(l.Total * rate);
    }
    /// <summary>
    /// Each row stores the UTC time in round-trip "O" format, the session user and the full
    /// serialized record for that revision.
    /// </summary>
    void RecordTradeHistory(SqliteConnection db, SqliteTransaction tx, string id, long revision, string action, object body) => Execute(db, "INSERT INTO trade_history VALUES($i,$r,$t,$u,$a,$b)", tx, ("$i", id), ("$r", revision), ("$t", DateTime.UtcNow.ToString("O")), ("$u", Session.Name), ("$a", action), ("$b", JsonSerializer.Serialize(body, Json)));
    /// <summary>
    /// Serializes the record without the fields the server assigns or the workflow changes (number,
    /// revision, party name, received and canceled), so two submissions of the same content compare
    /// equal.
    /// </summary>
    static string TradeRequest(TradeFile input)
    {
        var f = input.Copy(); f.Number = ""; f.Revision = 0; f.PartyName = ""; foreach (var l in f.Lines) { l.Received = 0; l.Canceled = 0; }
        return JsonSerializer.Serialize(f, Json);
    }
    /// <summary>
    /// Works on a copy, so the caller's object gets only the assigned number, revision and party
    /// name, and only after Write returns without throwing.
    /// </summary>
    public void SaveTrade(TradeFile input)
    {
        var f = input.Copy();
        Write((db, tx) => { RequireTrade(db, tx); SaveTradeCore(db, tx, f); return 0; });
        input.Number = f.Number; input.Revision = f.Revision; input.PartyName = f.PartyName;
    }
    /// <summary>
    /// workflow is true for status changes and deliveries, and deliveryUpdate is true only for
    /// deliveries; the tx! uses below expect a non-null transaction.
    /// </summary>
    void SaveTradeCore(SqliteConnection db, SqliteTransaction? tx, TradeFile f, bool workflow = false, bool deliveryUpdate = false)
    {
        var cur = ReadTrade(db, tx, f.Id);
        // A revision-0 save whose content already matches the stored record is a repeat of a
        // create that succeeded; it returns the stored number and revision instead of failing the
        // revision check.
        if (cur is not null && f.Revision == 0 && TradeRequest(cur) == TradeRequest(f))
        {
            f.Number = cur.Number; f.Revision = cur.Revision; f.PartyName = cur.PartyName;
            return;
        }
        // Optimistic concurrency: the caller's revision must equal the stored one, and canceled or
        // converted records are closed to every save, workflow included.
        if (cur is not null && (cur.Revision != f.Revision || cur.Status is "İptal" or "Siparişe dönüştü")) throw new InvalidOperationException("Kayıt değişmiş veya kapanmış. Listeyi yenileyip yeniden açın.");
        if (cur is null && f.Revision != 0) throw new InvalidOperationException("Bu kayıt artık bulunamadı; yeni bir kayıt açın.");
        if (cur is not null && (cur.Kind != f.Kind || cur.SourceId != f.SourceId)) throw new InvalidOperationException("Kayıt türü ve kaynak bağlantısı değiştirilemez.");
        if (!workflow && cur is not null && cur.Status != "Taslak") throw new InvalidOperationException("Gönderilmiş / onaylanmış kaydı değiştirmek için Yeni revizyon düğmesini kullanın.");
        // Outside workflow the saved status must stay draft, and a record with a SourceId cannot
        // be created directly.
        if (!workflow && (f.Status != "Taslak" || (f.SourceId.Length > 0 && cur is null))) throw new InvalidOperationException("Durum değiştirmek için ilgili işlem düğmesini kullanın.");
        if (f.Kind is not ("Satış teklifi" or "Satın alma talebi" or "Satış siparişi" or "Alış siparişi" or "Malzeme şablonu")) throw new InvalidOperationException("Belge türü geçersiz.");
        N.Text(f.Title, "Başlık / proje adı", 200);
        // Between 1 and 1000 lines are allowed, and line ids must be unique because later steps
        // match lines by id.
        if (f.Lines.Count is < 1 or > 1000 || f.Lines.Select(x => x.Id).Distinct().Count() != f.Lines.Count) throw new InvalidOperationException("1–1000 farklı satır ekleyin.");
        if (f.Date.Year is < 1900 or > 2100 || (f.ValidUntil is DateTime v && v < f.Date) || f.Project.Length > 200 || f.Note.Length > 4000 || f.Terms.Length > 2000 || f.ConfirmationMessage.Length > 4000) throw new InvalidOperationException("Tarih, geçerlilik veya açıklama alanlarını kontrol edin.");
        if (!deliveryUpdate)
        {
            CheckTradeDate(db, tx!, f);
            // The stored date is checked as well, so a record cannot be moved out of a locked
            // period by giving it a new date.
            if (cur is not null) CheckTradeDate(db, tx!, cur);
        }
        if (Scalar(db, "SELECT name FROM lists WHERE kind='currency' AND name=$c", tx, ("$c", f.Currency)) is null) throw new InvalidOperationException("Para birimini ayarlardan ekleyin.");
        // PartyName always comes from the active parties row; the client value is ignored, and an
        // empty PartyId clears it.
        f.PartyName = f.PartyId.Length == 0 ? "" : (Scalar(db, "SELECT name FROM parties WHERE id=$i AND archived=0", tx, ("$i", f.PartyId)) as string ?? throw new InvalidOperationException("Etkin müşteri / tedarikçi seçin."));
        if (IsOrder(f.Kind) && f.PartyId.Length == 0) throw new InvalidOperationException("Sipariş için müşteri / tedarikçi seçin.");
        if (cur is not null && cur.Lines.Any(l => l.Received > 0 || l.Canceled > 0) && !workflow) throw new InvalidOperationException("Teslimatlı sipariş değiştirilemez. Kalan miktarı iptal edebilir, yeni sipariş açabilirsiniz.");
        foreach (var l in f.Lines)
        {
            ValidatePrice(l.Amount, f.Currency, f.Rate);
            if (l.Amount.ProductId.Length > 0)
            {
                // If no product row exists, SingleOrDefault yields the default tuple (null,
                // false), so a missing product fails the null check on the next line.
                var p = Query(db, "SELECT unit,archived FROM products WHERE id=$i", r => (r.IsDBNull(0) ? null : r.GetString(0), r.GetInt64(1) == 1), tx, ("$i", l.Amount.ProductId)).SingleOrDefault();
                if (p.Item1 is null || p.Item2) throw new InvalidOperationException(l.Name + ": etkin ürün seçin.");
                if (l.Amount.Unit != p.Item1) throw new InvalidOperationException(l.Name + ": ürünün birimi değişmiş. Satırı güncelleyin.");
            }
            else if (l.Amount.InputUnit.Length > 0 || l.Amount.Lot.Length > 0 || l.Amount.Serial.Length > 0 || l.Amount.Expiry is not null) throw new InvalidOperationException("Serbest malzemede stok konumu, lot/seri ve birim dönüşümü kullanılmaz. Önce ürüne bağlayın.");
            if (Scalar(db, "SELECT id FROM warehouses WHERE id=$i AND archived=0", tx, ("$i", l.Amount.WarehouseId)) is null) throw new InvalidOperationException("Etkin depo seçin.");
            if (l.Delivery is not null && l.Delivery.Value < f.Date) throw new InvalidOperationException("Teslim tarihi belge tarihinden önce olamaz.");
            var old = cur?.Lines.SingleOrDefault(x => x.Id == l.Id);
            // Once a line has vendor offers, its product, quantity, unit and name are frozen so
            // the collected prices still match it.
            if (old is not null && Scalar(db, "SELECT id FROM vendor_offers WHERE line=$l LIMIT 1", tx, ("$l", l.Id)) is not null && (old.Amount.ProductId != l.Amount.ProductId || old.Amount.Quantity != l.Amount.Quantity || old.Amount.Unit != l.Amount.Unit || old.Name != l.Name)) throw new InvalidOperationException("Fiyat toplanmış kalemin malzemesi, miktarı ve birimi değiştirilemez. Yeni talep oluşturun.");
            // Outside workflow, received and canceled amounts come from the stored line, so a
            // client cannot set them; new lines start at zero.
            if (!workflow) { l.Canceled = old?.Canceled ?? 0; l.Received = old?.Received ?? 0; }
            // Example: quantity 10 with 6 received allows at most 4 canceled.
            if (l.Canceled < 0 || l.Canceled + l.Received > l.Amount.Quantity) throw new InvalidOperationException("Teslim / iptal miktarları siparişi aşıyor.");
            var owner = Scalar(db, "SELECT file FROM trade_lines WHERE id=$i", tx, ("$i", l.Id)) as string;
            // A line id already stored under another record cannot be taken over; CopyTrade gives
            // copied lines fresh ids for this reason.
            if (owner is not null && owner != f.Id) throw new InvalidOperationException("Kalem başka belgeye ait; kopyalama düğmesini kullanın.");
        }
        N.C(f.Total * f.Rate);
        // Orders of both kinds get the SP prefix, and the counter is the count of all trade_files
        // rows plus one. A sales quote dated in year Y with 41 existing rows becomes ST-Y-000042.
        // An existing record keeps its number.
        f.Number = cur?.Number ?? (f.Kind == "Satış teklifi" ? "ST" : f.Kind == "Satın alma talebi" ? "TA" : f.Kind == "Malzeme şablonu" ? "MS" : "SP") + "-" + f.Date.Year + "-" + (Convert.ToInt64(Scalar(db, "SELECT COUNT(*) FROM trade_files", tx)) + 1).ToString("D6");
        f.Revision = (cur?.Revision ?? 0) + 1;
        var body = JsonSerializer.Serialize(f, Json);
        // The upsert leaves number and kind unchanged on conflict; search holds folded text from
        // the number, title, project, party and line names.
        Execute(db, "INSERT INTO trade_files VALUES($i,$n,$k,$t,$p,$party,$d,$s,$r,$b,$q,$u)\nON CONFLICT(id) DO UPDATE SET title=excluded.title,project=excluded.project,party=excluded.party,date=excluded.date,status=excluded.status,revision=excluded.revision,body=excluded.body,search=excluded.search,updated=excluded.updated", tx, ("$i", f.Id), ("$n", f.Number), ("$k", f.Kind), ("$t", f.Title), ("$p", f.Project), ("$party", f.PartyId.Length == 0 ? null : f.PartyId), ("$d", N.Date(f.Date)), ("$s", f.Status), ("$r", f.Revision), ("$b", body), ("$q", N.Fold(f.Number + " " + f.Title + " " + f.Project + " " + f.PartyName + " " + string.Join(' ', f.Lines.Select(l => l.Amount.Name)))), ("$u", DateTime.UtcNow.ToString("O")));
        // Stored lines missing from the new list are deleted, unless a vendor offer refers to
        // them.
        foreach (var l in cur?.Lines.Where(x => f.Lines.All(y => y.Id != x.Id)) ?? Array.Empty<TradeLine>())
        {
            if (Scalar(db, "SELECT id FROM vendor_offers WHERE line=$l LIMIT 1", tx, ("$l", l.Id)) is not null) throw new InvalidOperationException("Fiyatı bulunan kalem silinemez; yeni talep açın.");
            Execute(db, "DELETE FROM trade_lines WHERE id=$i", tx, ("$i", l.Id));
        }
        foreach (var l in f.Lines)
        {
            // reserve is 1 only for product lines of an approved sales order with ReserveStock
            // set.
            Execute(db, "INSERT INTO trade_lines VALUES($i,$f,$p,$w,$q,$c,$r,$d,$b)\nON CONFLICT(id) DO UPDATE SET product=excluded.product,warehouse=excluded.warehouse,quantity=excluded.quantity,canceled=excluded.canceled,reserve=excluded.reserve,delivery=excluded.delivery,body=excluded.body", tx, ("$i", l.Id), ("$f", f.Id), ("$p", l.Amount.ProductId.Length == 0 ? null : l.Amount.ProductId), ("$w", l.Amount.WarehouseId), ("$q", N.Q(l.Amount.Quantity)), ("$c", N.Q(l.Canceled)), ("$r", l.Amount.ProductId.Length > 0 && f.Kind == "Satış siparişi" && f.Status == "Onaylandı" && f.ReserveStock ? 1 : 0), ("$d", l.Delivery is null ? null : N.Date(l.Delivery.Value)), ("$b", JsonSerializer.Serialize(l, Json)));
        }
        // Reservations are checked after every line is written, so the check sees the new
        // quantities and reserve flags.
        ValidateReservations(db, tx, f.Lines.Where(l => l.Amount.ProductId.Length > 0).Select(x => x.Amount.ProductId));
        RecordTradeHistory(db, tx!, f.Id, f.Revision, cur is null ? "Oluşturuldu" : "Güncellendi", f);
        Audit(db, tx!, "Teklif / sipariş", f.Id, new { cur?.Revision }, new { f.Number, f.Kind, f.Status, f.Revision });
    }
    public void SetTradeStatus(string id, long revision, string status) => Write((db, tx) =>
    {
        RequireTrade(db, tx);
        var f = ReadTrade(db, tx, id) ?? throw new InvalidOperationException("Kayıt bulunamadı.");
        if (f.Revision != revision) throw new InvalidOperationException("Kayıt değişti; yeniden açın.");
        // Allowed transitions: Sent only from draft for quotes and requests; Accepted only for a
        // sent sales quote whose ValidUntil is empty or not yet past; Rejected only for a draft or
        // sent sales quote; Approved only for a draft order. Back to draft is allowed only when no
        // line has deliveries or cancellations; Cancel is allowed while the record is open and
        // nothing has been received.
        var ok = status switch { "Gönderildi" => f.Status == "Taslak" && !IsOrder(f.Kind) && f.Kind != "Malzeme şablonu", "Kabul edildi" => f.Kind == "Satış teklifi" && f.Status == "Gönderildi" && (f.ValidUntil is not { } through || through >= DateTime.Today), "Reddedildi" => f.Kind == "Satış teklifi" && f.Status is "Taslak" or "Gönderildi", "Onaylandı" => IsOrder(f.Kind) && f.Status == "Taslak", "Taslak" => f.Status is "Gönderildi" or "Reddedildi" or "Kabul edildi" or "Onaylandı" && !f.Lines.Any(l => l.Received > 0 || l.Canceled > 0), "İptal" => f.Status is not ("İptal" or "Siparişe dönüştü") && !f.Lines.Any(l => l.Received > 0), _ => false };
        if (!ok) throw new InvalidOperationException("Bu durum değişikliği uygun değil. Teslim edilmiş siparişin kalanını iptal edebilirsiniz.");
        f.Status = status;
        // Saving with workflow=true bumps the revision and writes history, so the caller's
        // revision is stale afterwards.
        SaveTradeCore(db, tx, f, true);
        return 0;
    });
    /// <summary>
    /// History rows come newest revision first.
    /// </summary>
    public List<TradeHistory> TradeHistory(string id) { using var db = Open(); return Query(db, "SELECT revision,time,actor,action,body FROM trade_history WHERE entity=$i ORDER BY revision DESC", r => new TradeHistory(r.GetInt64(0), r.GetString(1), r.GetString(2), r.GetString(3), r.GetString(4)), null, ("$i", id)); }
    /// <summary>
    /// Returns an unsaved draft copy with new ids. Unless a kind is given, a sales order becomes a
    /// sales quote, a purchase order becomes a purchase request, and other kinds stay the same.
    /// </summary>
    public TradeFile CopyTrade(string id, string? kind = null)
    {
        var f = GetTrade(id) ?? throw new InvalidOperationException("Kayıt bulunamadı.");
        f.Id = N.Id(); f.Number = ""; f.Revision = 0; f.Status = "Taslak"; f.SourceId = ""; f.Date = DateTime.Today; f.ValidUntil = null; f.ReserveStock = false; f.ConfirmationMessage = "";
        f.Kind = kind ?? (IsOrder(f.Kind) ? (f.Kind == "Satış siparişi" ? "Satış teklifi" : "Satın alma talebi") : f.Kind);
        foreach (var l in f.Lines) { l.Id = N.Id(); l.Amount.Id = N.Id(); l.Received = 0; l.Canceled = 0; l.SourceLine = ""; l.SelectedOffer = ""; l.Reason = ""; l.Delivery = null; }
        return f;
    }
    public string ReceiveTrade(string requestId, string orderId, long revision, DateTime date, IReadOnlyList<TradeReceipt> rows, Settlement? payment = null) => Write((db, tx) =>
    {
        RequireTrade(db, tx);
        var args = JsonSerializer.Serialize(new { orderId, revision, date, rows, payment }, Json);
        // A repeated requestId returns the document id stored for it; args are part of that stored
        // operation.
        if (OperationResult(db, tx, requestId, "trade-delivery", args) is { } saved) return saved;
        var o = ReadTrade(db, tx, orderId) ?? throw new InvalidOperationException("Sipariş bulunamadı.");
        if (o.Revision != revision || !IsOrder(o.Kind) || o.Status != "Onaylandı") throw new InvalidOperationException("Sipariş değişti veya onaylanmadı. Yeniden açın.");
        // The delivery date must be between the order date and today, inclusive.
        if (date.Date < o.Date || date.Date > DateTime.Today) throw new InvalidOperationException("Teslim tarihi sipariş tarihinden önce veya bugünden sonra olamaz.");
        if (rows.Count is < 1 or > 1000) throw new InvalidOperationException("Teslim alınacak / sevk edilecek en az bir kalem girin.");
        var doc = new Document { TypeId = o.Kind == "Alış siparişi" ? "purchase" : "sale", PartyId = o.PartyId, Date = date.Date, Currency = o.Currency, Rate = o.Rate, Note = o.Number + " teslimatı", Payment = payment ?? new() };
        // Rows are grouped by order line so the total delivered on one line can be checked against
        // its remaining quantity before any row is written.
        foreach (var group in rows.GroupBy(r => r.OrderLineId))
        {
            var l = o.Lines.SingleOrDefault(x => x.Id == group.Key) ?? throw new InvalidOperationException("Sipariş kalemi bulunamadı.");
            if (l.Amount.ProductId.Length == 0) throw new InvalidOperationException(l.Name + ": stok işlemi için önce sipariş ekranından Ürüne bağla düğmesini kullanın.");
            var sum = group.Sum(r => r.Line.Quantity);
            if (sum <= 0 || sum > l.Remaining) throw new InvalidOperationException(l.Name + ": teslim miktarı kalan miktarı aşıyor.");
            // allocated is the extra cost already assigned to this line by receipts whose
            // documents are not canceled.
            var allocated = N.M(Convert.ToInt64(Scalar(db, "SELECT COALESCE(SUM(r.extra),0) FROM trade_receipts r JOIN documents d ON d.id=r.document WHERE r.line=$i AND d.canceled=0", tx, ("$i", l.Id))));
            var before = l.Received;
            foreach (var row in group)
            {
                N.Q(row.Line.Quantity);
                if (row.Line.Quantity <= 0) throw new InvalidOperationException("Teslim miktarı pozitif olmalı.");
                if (row.Line.ProductId != l.Amount.ProductId) throw new InvalidOperationException("Teslimat ürünü siparişle aynı olmalı.");
                var part = l.Amount.Copy();
                part.Id = N.Id(); part.Quantity = row.Line.Quantity; part.WarehouseId = row.Line.WarehouseId; part.Shelf = row.Line.Shelf; part.Lot = row.Line.Lot; part.Serial = row.Line.Serial; part.Expiry = row.Line.Expiry; before += part.Quantity;
                // Extra cost is assigned by cumulative share, so rounding does not build up.
                // Example: Extra 10, quantity 4, 1 already received with 2.50 allocated; receiving
                // 2 gives before 3, cumulative 7.50 and a part extra of 5.00. The last delivery
                // always brings the total to Extra.
                var cumulative = N.M(N.C(l.Extra * before / l.Amount.Quantity));
                part.Extra = cumulative - allocated; allocated = cumulative;
                doc.Lines.Add(part);
                // Each receipt row links the order line to the new document and its document line
                // through ids assigned before the document is saved.
                Execute(db, "INSERT INTO trade_receipts(id,order_id,line,document,quantity,extra,document_line) VALUES($i,$o,$l,$d,$q,$e,$dl)", tx, ("$i", N.Id()), ("$o", o.Id), ("$l", l.Id), ("$d", doc.Id), ("$q", N.Q(part.Quantity)), ("$e", N.C(part.Extra)), ("$dl", part.Id));
            }
        }
        SaveDocumentEnvelope(db, tx, doc);
        // The order is read again after the receipts and document are written, so the save below
        // works from the state after delivery rather than the copy read at the start.
        o = ReadTrade(db, tx, o.Id)!;
        // Both flags are set: the delivered-line and draft checks are bypassed, the period lock is
        // skipped, and the order gets a new revision and a history row.
        SaveTradeCore(db, tx, o, true, true);
        StoreOperation(db, tx, requestId, "trade-delivery", args, doc.Id);
        return doc.Id;
    });
}
