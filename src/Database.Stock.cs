/*
 * Keeps stock counts, bin-to-bin transfers, FIFO/FEFO stock picking, user permissions and
 * per-screen view preferences in SQLite. Counts and transfers run inside Write and are idempotent
 * by request id: OperationResult looks up v3_operations before any work, and StoreOperation
 * records the result in the same transaction after SaveDocumentCore has saved the generated
 * documents. SuggestStock reads each bin's dated net movements, keeps only what stays available
 * through future-dated outflows and planned lines, then splits the requested quantity across bins
 * in FIFO or FEFO order. RequireFeature and UserPermissions both read the JSON permission list on
 * users.
 */
using Microsoft.Data.Sqlite;
using System.Text.Json;
namespace StokDepo;
public sealed partial class Database
{
    /// <summary>
    /// Quantity is not part of bin identity, so two bins that differ only by expiry are distinct.
    /// </summary>
    static bool SameBin(StockBin a, StockBin b) => a.ProductId == b.ProductId && a.WarehouseId == b.WarehouseId
        && a.Shelf == b.Shelf && a.Lot == b.Lot && a.Serial == b.Serial && a.Expiry == b.Expiry;
    static Line BinLine(StockBin bin, decimal quantity) => new()
    {
        ProductId = bin.ProductId, Name = bin.ProductName, Unit = bin.Unit,
        Quantity = quantity, WarehouseId = bin.WarehouseId, Shelf = bin.Shelf,
        Lot = bin.Lot, Serial = bin.Serial, Expiry = bin.Expiry
    };
    /// <summary>
    /// Returns one readable text per changed bin. A replay with the same request id returns the
    /// stored list before any validation runs.
    /// </summary>
    public List<string> SaveStockCount(string requestId, IReadOnlyList<StockCountRow> rows,
        DateTime date, string reason) => Write((db, tx) =>
        {
            var payload = JsonSerializer.Serialize(new { rows, date, reason }, Json);
            // Reusing an id with a different kind or payload throws, so a retry cannot silently
            // apply changed rows.
            var existing = OperationResult(db, tx, requestId, "stock", payload);
            if (existing != null) return [.. JsonSerializer.Deserialize<List<string>>(existing) ?? []];
            N.Text(reason, "Sayım açıklaması", 4000);
            if (rows.Count < 1 || rows.Count > 1000)
                throw new InvalidOperationException("Sayımda 1–1000 satır olmalı.");
            var adjustments = new List<string>();
            var gain = new Document { TypeId = "stock-in", Date = date, Note = reason };
            var loss = new Document { TypeId = "stock-out", Date = date, Note = reason };
            foreach (var g in rows.GroupBy(r => (r.Bin.ProductId, r.Bin.WarehouseId)))
            {
                var current = ReadBins(db, tx, g.Key.ProductId, g.Key.WarehouseId, "");
                foreach (var row in g)
                {
                    if (row.Counted < 0) throw new InvalidOperationException("Sayılan miktar negatif olamaz.");
                    N.Q(row.Counted);
                    // A bin that no longer exists counts as zero on hand.
                    var quantity = current.FirstOrDefault(b => SameBin(b, row.Bin))?.Quantity ?? 0;
                    // The bin quantity captured when the count was opened must equal today's. For
                    // example, opened at 10 but now 8 after a sale, so this throws and the whole
                    // transaction saves nothing.
                    if (quantity != row.Bin.Quantity)
                        throw new InvalidOperationException(row.Bin.ProductName + ": sayım açıldıktan sonra stok değişti. Sayım kaydedilmedi; yeniden açın.");
                    // Counted 7 against 10 on hand gives delta -3, which becomes a 3-unit line on
                    // the stock-out document and a "-3" adjustment text.
                    var delta = row.Counted - quantity;
                    if (delta == 0) continue;
                    (delta > 0 ? gain : loss).Lines.Add(BinLine(row.Bin, Math.Abs(delta)));
                    adjustments.Add(row.Bin.ProductName + " · " + row.Bin.Shelf + "/" + row.Bin.Lot + "/" + row.Bin.Serial + " · " + (delta > 0 ? "+" : "-") + N.Qty(Math.Abs(delta)));
                }
            }
            // Only documents with lines are saved, losses before gains; a count with no
            // differences saves no document but still records the operation.
            foreach (var doc in new[] { loss, gain }.Where(d => d.Lines.Count > 0)) SaveDocumentCore(db, tx, doc, false);
            // The adjustment list is stored as the result, so a replay returns exactly the same
            // texts.
            StoreOperation(db, tx, requestId, "stock", payload, JsonSerializer.Serialize(adjustments));
            return adjustments;
        });
    public string SaveTransfer(string requestId, IReadOnlyList<TransferRow> rows, DateTime date,
        string reason) => Write((db, tx) =>
        {
            var payload = JsonSerializer.Serialize(new { rows, date, reason }, Json);
            var existing = OperationResult(db, tx, requestId, "transfer", payload);
            if (existing != null) return existing;
            N.Text(reason, "Transfer açıklaması", 4000);
            if (rows.Count < 1 || rows.Count > 500) throw new InvalidOperationException("Transferde 1–500 satır seçin.");
            var doc = new Document { TypeId = "transfer", Date = date, Note = reason };
            foreach (var row in rows)
            {
                // && binds tighter than ||, so this rejects a non-positive quantity, or a target
                // with both the same warehouse and the same shelf. The same shelf name in another
                // warehouse is allowed.
                if (row.Quantity <= decimal.Zero || row.Bin.WarehouseId == row.TargetWarehouse
                    && row.Bin.Shelf == row.TargetShelf) throw new InvalidOperationException("Miktar pozitif ve hedef depo / raf farklı olmalı.");
                var source = BinLine(row.Bin, row.Quantity); source.StockDirection = -1;
                // The target copies lot, serial and expiry from the source but needs its own id.
                // The -1/+1 directions are what SuggestStock's query uses to net transfer lines.
                var target = source.Copy(); target.Id = N.Id(); target.WarehouseId = row.TargetWarehouse; target.Shelf = row.TargetShelf; target.StockDirection = 1;
                doc.Lines.Add(source); doc.Lines.Add(target);
            }
            SaveDocumentCore(db, tx, doc, false);
            StoreOperation(db, tx, requestId, "transfer", payload, doc.Id);
            return doc.Id;
        });

    private static string? OperationResult(SqliteConnection db, SqliteTransaction tx, string id,
        string kind, string request)
    {
        // A missing row reads as a default tuple whose Kind is null, which means no earlier run.
        N.Text(id, "İşlem kimliği", 100);
        var row = Query(db, "SELECT kind,request,result FROM v3_operations WHERE id=$i",
            r => (Kind: r.GetString(0), Request: r.GetString(1), Result: r.GetString(2)), tx,
            ("$i", id)).SingleOrDefault();
        if (row.Kind == null) return null;
        if (row.Kind != kind || row.Request != request)
            throw new InvalidOperationException("Bu işlem daha önce farklı içerikle işlendi. Pencereyi yeniden açın.");
        return row.Result;
    }
    private static void StoreOperation(SqliteConnection db, SqliteTransaction tx, string id,
        string kind, string request, string result) => Execute(db,
        "INSERT INTO v3_operations VALUES($i,$k,$q,$r)", tx, ("$i", id), ("$k", kind),
        ("$q", request), ("$r", result));
    /// <summary>
    /// A missing, empty or whitespace permissions value gives the full PermissionKeys set.
    /// </summary>
    public HashSet<string> UserPermissions(string user)
    {
        using var db = Open(); Require(db, true);
        string? raw = Scalar(db, "SELECT permissions FROM users WHERE id=$i", null, ("$i", user)) as string;
        return string.IsNullOrWhiteSpace(raw)
            ? PermissionKeys.ToHashSet()
            : JsonSerializer.Deserialize<HashSet<string>>(raw) ?? [];
    }
    public void SaveUserPermissions(string user, IEnumerable<string> keys)
        => Write((db, tx) =>
        {
            // Duplicates are removed before checking, and any unknown key rejects the whole list.
            var list = keys.Distinct().ToList();
            if (list.Any(k => !PermissionKeys.Contains(k))) throw new InvalidOperationException("Geçersiz yetki.");
            // Only an active, non-archived user is updated; any row count other than one throws
            // before the audit entry is written.
            if (Execute(db, "UPDATE users SET permissions=$p WHERE id=$i AND archived=0",
                tx, ("$p", JsonSerializer.Serialize(list)), ("$i", user)) != 1) throw new InvalidOperationException("Kullanıcı bulunamadı.");
            Audit(db, tx, "Kullanıcı işlem yetkileri", user, null, list);
            return 0;
        }, true);
    /// <summary>
    /// Yönetici passes always. A missing or archived user, a null Session, or the İzleyici role
    /// always fails. An empty permission string allows every feature, matching UserPermissions.
    /// </summary>
    private void RequireFeature(SqliteConnection db, SqliteTransaction? tx, string feature)
    {
        var user = Query(db, "SELECT role,permissions FROM users WHERE id=$i AND archived=0",
            r => (Role: r.GetString(0), Raw: r.GetString(1)), tx,
            ("$i", Session?.Id)).SingleOrDefault();
        if (user.Role == "Yönetici") return;
        if (user.Role == null || user.Role == "İzleyici"
            || user.Raw.Length > 0 && !(JsonSerializer.Deserialize<HashSet<string>>(user.Raw) ?? []).Contains(feature))
            throw new UnauthorizedAccessException("Bu işlem hesabınızın yetkileri dışında. Yöneticiniz İşletmem ve ayarlar → Kullanıcılar bölümünden yetki verebilir.");
    }
    static void CheckArchivedParty(SqliteConnection db, SqliteTransaction? tx, string id)
    {
        // An empty party id means no party, so there is nothing to check.
        if (id.Length == 0) return;
        // Throws only when the party is archived and its BalanceSql balance is non-zero.
        bool open = Scalar(db, "SELECT id FROM parties p WHERE id=$i AND archived=1 AND (" + BalanceSql + ")<>0", tx, ("$i", id)) != null;
        if (open) throw new InvalidOperationException("Bu değişiklik arşivlenmiş hesapta borç / alacak oluşturur. Önce hesabı arşivden etkinleştirin.");
    }
    public List<Line> SuggestStock(Line template, DateTime date, string method,
        string excludeDocument = "", IReadOnlyList<Line>? planned = null)
    {
        // Validation happens before any connection is opened.
        if (method is not ("FIFO" or "FEFO")) throw new InvalidOperationException("FIFO veya FEFO seçin.");
        N.Q(template.Quantity);
        if (template.Quantity <= decimal.Zero) throw new InvalidOperationException("Miktar pozitif olmalı.");
        using var db = Open(true);
        using var tx = db.BeginTransaction(true);
        // Nets quantities per bin and date: transfer lines use their own stock_direction, other
        // documents use their type's stock sign. The MIN gives the earliest creation time of an
        // inbound movement. Canceled documents and excludeDocument are left out, so a document
        // being edited does not count its own lines. Fetching one row past the limit detects
        // overflow.
        var moves = Query(db, "SELECT l.shelf,l.lot,l.serial,COALESCE(l.expiry,''),d.date,SUM(l.quantity*(CASE WHEN d.type='transfer' THEN l.stock_direction ELSE t.stock END)),MIN(CASE WHEN (CASE WHEN d.type='transfer' THEN l.stock_direction ELSE t.stock END)>0 THEN d.created END)\n" +
            "FROM lines l JOIN documents d ON d.id=l.document JOIN types t ON t.id=d.type\nWHERE l.product=$p AND l.warehouse=$w AND d.canceled=0 AND d.id<>$exclude\n" +
            "GROUP BY l.shelf,l.lot,l.serial,l.expiry,d.date ORDER BY d.date\n" +
            "LIMIT 100001",
            r => new {
                Shelf = r.GetString(0), Lot = r.GetString(1), Serial = r.GetString(2),
                Expiry = r.GetString(3), Date = r.GetString(4), Qty = N.D(r.GetInt64(5)),
                Created = r.IsDBNull(6) ? "" : r.GetString(6)}, tx,
            ("$p", template.ProductId), ("$w", template.WarehouseId), ("$exclude", excludeDocument)).ToList();
        if (moves.Count > 100000) throw new InvalidOperationException("Bu ürünün hareket sayısı otomatik öneri sınırını aşıyor. Mevcut stoktan konum seçin.");
        string day = N.Date(date.Date);
        var bins = moves.GroupBy(m => new { m.Shelf, m.Lot, m.Serial, m.Expiry }).Select(g =>
        {
            // Rows arrive sorted by date and GroupBy keeps that order, so later movements are
            // walked in time order. On-day balance 10 followed by -6 then +4 gives running
            // balances 4 and 8, so the lowest is 4 and only 4 can be taken without a future
            // outflow going negative.
            decimal balance = g.Where(x => string.CompareOrdinal(x.Date, day) <= 0).Sum(x => x.Qty);
            decimal lowest = balance;
            foreach (var later in g.Where(x => string.CompareOrdinal(x.Date, day) > 0))
            { balance += later.Qty; lowest = Math.Min(lowest, balance); }
            // Planned lines on the same bin are subtracted. A null expiry matches the empty string
            // the query returns for no expiry.
            decimal reserved = (planned ?? []).Where(l => l.ProductId == template.ProductId
                && l.WarehouseId == template.WarehouseId && l.Shelf == g.Key.Shelf
                && l.Lot == g.Key.Lot && l.Serial == g.Key.Serial
                && (l.Expiry is { } d ? N.Date(d) : "") == g.Key.Expiry).Sum(l => l.Quantity);
            // The earliest receipt on or before the day sets the FIFO age. A bin with none gets
            // "9999" and sorts last.
            var first = g.Where(x => x.Qty > decimal.Zero && string.CompareOrdinal(x.Date, day) <= 0)
                .OrderBy(x => x.Date).ThenBy(x => x.Created).FirstOrDefault();
            return (g.Key.Shelf, g.Key.Lot, g.Key.Serial, g.Key.Expiry, Available: Math.Max(decimal.Zero, lowest - reserved),
                First: first?.Date ?? "9999", Created: first?.Created ?? "");
        }).Where(x => x.Available > decimal.Zero && (x.Expiry.Length == 0 || string.CompareOrdinal(x.Expiry,day)>=0))
            .OrderBy(x => method == "FEFO" ? x.Expiry.Length == 0 ? "9999-12-31" : x.Expiry : x.First, StringComparer.Ordinal)
            .ThenBy(x => x.First, StringComparer.Ordinal).ThenBy(x => x.Created, StringComparer.Ordinal).ThenBy(x => x.Lot, StringComparer.Ordinal).ThenBy(x => x.Serial, StringComparer.Ordinal).ThenBy(x => x.Shelf, StringComparer.Ordinal)
            .ToList();
        decimal remaining = template.Quantity;
        decimal selected = 0, prorated = 0;
        var lines = new List<Line>();
        foreach (var bin in bins)
        {
            // Bins are filled in sort order until the requested quantity is used up.
            if (remaining == decimal.Zero) break;
            var line = template.Copy();
            line.Id = N.Id();
            line.Quantity = Math.Min(remaining, bin.Available);
            line.Shelf = bin.Shelf; line.Lot = bin.Lot; line.Serial = bin.Serial;
            line.Expiry = bin.Expiry.Length != 0 ? N.Date(bin.Expiry) : null;
            selected += line.Quantity;
            // Extra is split by cumulative share, and each line gets the difference from the
            // previous rounded total, so rounding never drifts. Once the whole quantity is
            // selected, the parts sum to the rounded full Extra.
            decimal part = N.M(N.C(template.Extra * selected / template.Quantity));
            line.Extra = part - prorated; prorated = part; lines.Add(line);
            remaining -= line.Quantity;
        }
        // No partial result is returned; a shortage throws with the missing amount.
        if (remaining > decimal.Zero) throw new InvalidOperationException(
            $"Uygun stok yetersiz. {N.Qty(remaining)} {template.Unit} eksik. Tarihi geçmiş lotlar önerilmez; gelecekteki girişler kullanılamaz.");
        return lines;
    }
    public (decimal Price, string Party, DateTime Date)? LastPurchase(string product)
    {
        using var db = Open(true);
        // Sessionless and İzleyici callers get null instead of the exception RequireFeature would
        // raise.
        if(Session==null||Session.Role=="İzleyici")return null;
        RequireFeature(db, null, "documents");
        var rows=Query(db,"SELECT l.price,d.party_name,d.date,d.rate,l.tax_included,l.tax FROM lines l JOIN documents d ON d.id=l.document WHERE l.product=$p AND d.type='purchase' AND d.canceled=0 ORDER BY d.date DESC,d.created DESC,d.id,l.position LIMIT 1",r=>(Price:N.D(r.GetInt64(0)),Party:r.GetString(1),Date:N.Date(r.GetString(2)),Rate:N.D(r.GetInt64(3)),Inclusive:r.GetBoolean(4),Tax:N.D(r.GetInt64(5))),null,("$p",product));
        // Price is converted by the document rate, and tax is removed when included. Price 118
        // with rate 1 and tax 18 inclusive gives 118 / 1.18 = 100.
        if(rows.Count==0)return null;var p=rows[0];return(p.Price*p.Rate/(p.Inclusive?1+p.Tax/100m:1),p.Party,p.Date);
    }
    public ViewPreference ViewSettings(string screen)
    {
        if(Session==null)return new();
        using var db=Open(true);
        string?raw=Scalar(db,"SELECT body FROM view_preferences WHERE user=$u AND screen=$s",null,("$u",Session.Id),("$s",screen)) as string;
        // A missing or unreadable preference falls back to defaults.
        try{return raw==null?new():JsonSerializer.Deserialize<ViewPreference>(raw)??new();}catch(JsonException){return new();}
    }
    public void SaveViewSettings(string screen,Action<ViewPreference>change) {
        if(Session==null)return;
        N.Text(screen,"Ekran",120);
        // The lock makes the read-modify-write atomic within this instance. The body is capped at
        // 30000 characters, requires an active user, and is upserted per user and screen.
        lock(gate){ViewPreference p=ViewSettings(screen);change(p);string raw=JsonSerializer.Serialize( p);if(raw.Length>30000)throw new InvalidOperationException("Görünüm tercihi çok büyük.");using var db=Open();if(Scalar(db,"SELECT id FROM users WHERE id=$u AND archived=0",null,("$u",Session.Id))==null)throw new UnauthorizedAccessException("Kullanıcı hesabı kapalı.");Execute(db,"INSERT INTO view_preferences VALUES($u,$s,$b) ON CONFLICT(user,screen) DO UPDATE SET body=excluded.body",null,("$u",Session.Id),("$s",screen),("$b",raw));}}
    /// <summary>
    /// Factors are converted from stored integers with N.D and returned sorted by name.
    /// </summary>
    public List<UnitRule> UnitRules(string product){using var db=Open(true);return Query(db,"SELECT product,name,factor FROM unit_rules WHERE product=$p ORDER BY name",r=>new UnitRule(r.GetString(0),r.GetString(1),N.D(r.GetInt64(2))),null,("$p",product));}
    /// <summary>
    /// Prices are converted from stored integers with N.D and returned sorted by name, like
    /// UnitRules.
    /// </summary>
    public List<PriceRule> PriceRules(string product){using var db=Open(true);return Query(db,"SELECT product,name,price FROM price_rules WHERE product=$p ORDER BY name",r=>new PriceRule(r.GetString(0),r.GetString(1),N.D(r.GetInt64(2))),null,("$p",product));}
}
