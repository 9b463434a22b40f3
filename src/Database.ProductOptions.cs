/*
 * Handles product-level edits, manual stock corrections, product deletion, recovery-code password
 * reset and two report helpers on the shared SQLite database. Catalog writes run through Write
 * with a connection and transaction. They use products.revision as an optimistic check: callers
 * pass the revision they loaded, and a mismatch aborts the change. Stock changes can be replayed
 * by their request id, because the result is stored as a receipt in the audit table. Recovery
 * codes are stored only as SHA-256 hashes in user_recovery. A single recovery_limit row counts
 * failed recovery attempts for all users, and lock (gate) serializes the methods that set or use
 * codes.
 */
using Microsoft.Data.Sqlite;
using System.Text.Json;
using System.Text;
using System.Security.Cryptography;

namespace StokDepo;

public sealed partial class Database
{
    /// <summary>
    /// Replaces the product's whole set of unit and price rules in one write and bumps the product
    /// revision, so an empty list clears that kind of rule.
    /// </summary>
    public void SaveProductOptions(string product, long revision, IReadOnlyList<UnitRule> units, IReadOnlyList<PriceRule> prices)
    {
        Write((db, tx) =>
        {
            RequireFeature(db, tx, "catalog");
            // SingleOrDefault on a tuple gives a default tuple when no row matches, so a null unit
            // here means the product is missing or archived.
            var current = Query(db, "SELECT revision,unit FROM products WHERE id=$i AND archived=0", r => (revision: r.GetInt64(0), unit: r.GetString(1)), tx, ("$i", product)).SingleOrDefault();
            if (current.unit is null || current.revision != revision)
                throw new InvalidOperationException("Ürün değişti; seçenekleri yeniden açın.");
            if (units.Count > 30 || prices.Count > 30)
                throw new InvalidOperationException("En fazla 30 birim ve 30 fiyat listesi tanımlayın.");
            // Duplicates are found by comparing NameKey values rather than raw text, so two names
            // that map to the same key are rejected even if they are typed differently.
            if (units.Select(u => NameKey(u.Name)).Distinct().Count() != units.Count ||
                prices.Select(p => NameKey(p.Name)).Distinct().Count() != prices.Count)
                throw new InvalidOperationException("Aynı ad iki kez kullanılamaz.");
            foreach (var u in units)
            {
                N.Text(u.Name, "Birim", 60);
                // A unit rule must belong to this product and have a factor above zero. Its name
                // may not map to the same key as the product's base unit.
                if (u.ProductId != product || u.Factor <= 0 || NameKey(u.Name) == NameKey(current.unit))
                    throw new InvalidOperationException("Farklı bir birim adı ve pozitif dönüşüm oranı girin.");
                N.Q(u.Factor);
            }
            foreach (var p in prices)
            {
                N.Text(p.Name, "Fiyat listesi", 60);
                // A price of zero is allowed and only negative prices are rejected.
                if (p.ProductId != product || p.Price < 0) throw new InvalidOperationException("Fiyat sıfır veya pozitif olmalı.");
                N.Q(p.Price);
            }
            // All validation runs before this delete, so a rejected item leaves the existing rules
            // untouched. Delete-then-insert is what makes the save a full replacement.
            Execute(db, "DELETE FROM unit_rules WHERE product=$p; DELETE FROM price_rules WHERE product=$p", tx, ("$p", product));
            // Names are trimmed when stored, while the duplicate and base-unit checks above
            // compared NameKey values.
            foreach (var u in units) Execute(db, "INSERT INTO unit_rules VALUES($p,$n,$f)", tx, ("$p", product), ("$n", u.Name.Trim()), ("$f", N.Q(u.Factor)));
            foreach (var p in prices) Execute(db, "INSERT INTO price_rules VALUES($p,$n,$f)", tx, ("$p", product), ("$n", p.Name.Trim()), ("$f", N.Q(p.Price)));
            // Bumping the revision makes any other editor still holding the old revision fail the
            // revision check on their next save.
            Execute(db, "UPDATE products SET revision=revision+1 WHERE id=$i", tx, ("$i", product));
            Audit(db, tx, "Ürün birimleri / fiyatları", product, null, new { units, prices });
            return 0;
        }, false);
    }
    /// <summary>
    /// Records a manual stock add, remove or set-to-count as a stock-in or stock-out document, and
    /// returns the before and after stock.
    /// </summary>
    public StockChangeResult ChangeProductStock(StockChangeRequest request)
    {
        return Write((db, tx) =>
        {
            // The id must be a 32-character hex GUID in "N" form, and it becomes the document id.
            if (!Guid.TryParseExact(request.Id, "N", out _))
                throw new InvalidOperationException("Stok işlemi kimliği geçersiz. Pencereyi yeniden açın.");
            // If a document with this id already exists, the latest audit receipt for it is read.
            // When the stored request equals this one, the earlier result is returned without
            // writing again, so a retried submit does not apply the change twice.
            if (Scalar(db, "SELECT id FROM documents WHERE id=$i", tx, ("$i", request.Id)) is not null)
            {
                // Without a receipt, the id belongs to some other document, so the call fails
                // instead of replaying.
                var receipt = JsonSerializer.Deserialize<StockChangeReceipt>(Scalar(db, "SELECT after FROM audit WHERE entity=$i AND action='Ürün stok işlemi' ORDER BY id DESC LIMIT 1", tx, ("$i", request.Id)) as string
                    ?? throw new InvalidOperationException("İşlem kimliği zaten kullanılıyor. Pencereyi yeniden açın."))!;
                if (receipt.Request != request) throw new InvalidOperationException("Bu stok işlemi zaten kaydedildi. Yeni işlem için pencereyi yeniden açın.");
                return receipt.Result;
            }
            if (request.Mode is not ("add" or "remove" or "set"))
                throw new InvalidOperationException("Stok işlemi seçin.");
            N.Q(request.Quantity); N.Q(request.UnitCost); N.Text(request.Reason, "İşlem nedeni", 1000);
            // Add and remove need a positive quantity. Set may be zero, which means counting the
            // stock down to nothing.
            if (request.Quantity < 0 || request.Mode is not "set" && request.Quantity == 0)
                throw new InvalidOperationException("Eklenecek / azaltılacak miktar sıfırdan büyük olmalı. Gerçek stok miktarı sıfır olabilir.");
            if (request.UnitCost < 0) throw new InvalidOperationException("Stok birim maliyeti negatif olamaz.");
            // Re-read the exact revision's stock inside the critical section and stop on any concurrent change.
            var product = Query(db, "SELECT " + ProductColumns + " FROM products p WHERE id=$i AND archived=0", ProductMap, tx, ("$i", request.ProductId)).SingleOrDefault()
                ?? throw new InvalidOperationException("Ürün bulunamadı veya arşivlendi. Ürün listesini yenileyin.");
            // Stock is recomputed from movements through Stock rather than taken from the products
            // row.
            product.Stock = N.D(Stock(db, product.Id, tx));
            // Both the revision and the stock the caller saw must still hold, so a movement saved
            // by someone else in between aborts this change.
            if (product.Revision != request.Revision || product.Stock != request.ExpectedStock)
                throw new InvalidOperationException("Ürün bilgileri veya stok miktarı değişti. Güncel stok: " + product.StockText + ". Pencereyi kapatıp yeniden açın; miktarı tekrar kontrol edin.");
            // Set turns the counted quantity into a difference: with stock 12 and a count of 8 the
            // delta is -4, while remove 3 gives -3.
            var delta = request.Mode switch { "add" => request.Quantity, "remove" => -request.Quantity, _ => request.Quantity - product.Stock };
            // Only set can reach zero here, because add and remove with a zero quantity are
            // rejected earlier.
            if (delta == 0) throw new InvalidOperationException("Girilen miktar mevcut stokla aynı. Kaydedilecek bir düzeltme yok.");
            // For example, stock 2 with remove 5 would leave -3 and is refused.
            if (product.Stock + delta < 0) throw new InvalidOperationException("Stok yetersiz. Mevcut stok: " + product.StockText + ". Azaltılacak miktarı kontrol edin.");
            if (product.Tracking != "Yok" || product.TrackExpiry)
                throw new InvalidOperationException("Bu ürün lot / seri / tarih ile takip ediliyor. Alış / satış ekranından stok hareketi veya Stok sayımı / depolar ekranından konumlu sayım yapın.");
            // Any bin outside warehouse "main", on another shelf, or carrying a lot or serial
            // means the stock is split across locations. Such products are sent to the
            // location-based count instead.
            if (ReadBins(db, tx, product.Id, "", "", PdfRowLimit).Any(b => b.WarehouseId != "main" || b.Shelf != product.Shelf || b.Lot.Length > 0 || b.Serial.Length > 0))
                throw new InvalidOperationException("Bu ürün birden fazla konumda izleniyor. Stok sayımı / depolar bölümünden ilgili konumu seçin.");
            N.Q(delta); N.Q(product.Stock + delta);
            var action = request.Mode switch { "add" => "Ürün kartından stok ekleme", "remove" => "Ürün kartından stok azaltma", _ => "Sayım / miktar düzeltme" };
            // The date keeps only the day part, and the sign of delta picks the document type.
            // Quantity is the absolute delta, and the unit cost is used only for incoming stock.
            var doc = new Document
            {
                Id = request.Id, Date = request.Date.Date, TypeId = delta > 0 ? "stock-in" : "stock-out",
                Note = $"{action}: {N.Qty(product.Stock)} → {N.Qty(product.Stock+delta)} {product.Unit}. {request.Reason.Trim()}",
                Lines = [new Line { ProductId = product.Id, Name = product.Name, Unit = product.Unit, Quantity = Math.Abs(delta),
                    Price = delta > 0 ? request.UnitCost : 0, Tax = 0, Shelf = product.Shelf }]
            };
            SaveDocumentCore(db, tx, doc, false);
            var result = new StockChangeResult(doc.Id, product.Stock, product.Stock + delta, delta, product.Unit);
            // The receipt is stored under the request id with this action text, which the replay
            // query filters on, so the two strings must match.
            Audit(db, tx, "Ürün stok işlemi", request.Id, null, new StockChangeReceipt(request, result));
            return result;
        }, false);
    }
    /// <summary>
    /// Gathers everything that decides whether a product may be deleted, including draft references
    /// and open trade lines.
    /// </summary>
    private static ProductRemovalState ReadProductRemoval(SqliteConnection db, SqliteTransaction tx, string id)
    {
        var product = Query(db, "SELECT " + ProductColumns + " FROM products p WHERE id=$i AND archived=0", ProductMap, tx, ("$i", id)).SingleOrDefault()
            ?? throw new InvalidOperationException("Ürün silinmiş veya arşivlenmiş. Listeyi yenileyin.");
        product.Stock = N.D(Stock(db, id, tx));
        var lines = Scalar(db, "SELECT 1 FROM lines WHERE product=$i LIMIT 1", tx, ("$i", id)) is not null;
        // Every draft body is checked in memory through ProductUsageScope, so a draft that
        // mentions the product blocks removal.
        var refs = Query(db, "SELECT body FROM drafts_v3", r => r.GetString(0), tx).Any(new ProductUsageScope { id = id }.UsesProduct);
        // A trade line counts as open unless its file is cancelled, rejected or converted. Order
        // lines also need a remaining quantity above zero: ordered 10, cancelled 2 and received 8
        // through non-cancelled documents leaves 0, which is not open.
        var trade = Scalar(db, "SELECT l.id FROM trade_lines l JOIN trade_files f ON f.id=l.file WHERE l.product=$i AND f.status NOT IN ('İptal','Reddedildi','Siparişe dönüştü') AND (f.kind NOT IN ('Satış siparişi','Alış siparişi') OR MAX(0,l.quantity-l.canceled-COALESCE((SELECT SUM(r.quantity) FROM trade_receipts r LEFT JOIN documents d ON d.id=r.document WHERE r.line=l.id AND COALESCE(d.canceled,0)=0),0))>0) LIMIT 1", tx, ("$i", id)) is not null;
        // Any trade line at all, even in a closed file, counts as history alongside document
        // lines.
        lines |= Scalar(db, "SELECT id FROM trade_lines WHERE product=$i LIMIT 1", tx, ("$i", id)) is not null;
        return new ProductRemovalState(product, lines, refs) { HasTrade = trade };
    }
    public ProductRemovalState ProductRemoval(string id)
    {
        // A deferred transaction keeps all the reads on one consistent snapshot. It is never
        // committed because nothing is written.
        using var db = Open(); using var tx = db.BeginTransaction(true); return ReadProductRemoval(db, tx, id);
    }
    public void DeleteUnusedProduct(Product p)
    {
        Write((db, tx) =>
        {
            // The state is read again inside the write transaction, so a line or draft added after
            // the dialog opened still blocks the delete.
            var state = ReadProductRemoval(db, tx, p.Id);
            if (state.BlockReason.Length > 0) throw new InvalidOperationException(state.BlockReason);
            if (state.HasHistory) throw new InvalidOperationException("Bu ürünün geçmiş işlemleri var. Silmek yerine Arşivle seçeneğini kullanın.");
            Execute(db, "DELETE FROM unit_rules WHERE product=$i; DELETE FROM price_rules WHERE product=$i", tx, ("$i", p.Id));
            // The delete matches the revision the caller loaded, and zero affected rows means the
            // product changed or was archived in the meantime.
            if (Execute(db, "DELETE FROM products WHERE id=$i AND revision=$r AND archived=0", tx, ("$i", p.Id), ("$r", p.Revision)) != 1)
                throw new InvalidOperationException("Ürün bilgileri değişti. Pencereyi yeniden açıp kontrol edin.");
            Audit(db, tx, "İşlem görmemiş ürün silme", p.Id, state.Product, null);
            return 0;
        }, true);
    }
    /// <summary>
    /// Sixteen random bytes give 32 uppercase hex characters in eight groups of four, in the form
    /// SD-XXXX-…-XXXX.
    /// </summary>
    public static string NewRecoveryCode()
    {
        var raw=Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
        return "SD-"+string.Join("-",raw.Chunk(4).Select(c=>new string(c)));
    }
    static string? RecoveryHash(string code)
    {
        // Reject oversized attacker-controlled text before allocating normalized copies.
        if (code.Length > 150) return null;
        // Hyphens and whitespace are dropped and case is folded, so a code typed in lower case or
        // with spaces hashes the same as the printed form. The result must be "SD" plus 32 hex
        // digits, 34 characters in all.
        var normalized = string.Concat(code.Where(c => c != '-' && !char.IsWhiteSpace(c))).ToUpperInvariant();
        if (normalized.Length != 34 || !normalized.StartsWith("SD", StringComparison.Ordinal) ||
            !normalized.AsSpan(2).ToArray().All(char.IsAsciiHexDigit)) return null;
        // Returns uppercase hex of a SHA-256 over a fixed prefix and the normalized code, or null
        // for any malformed input.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("StokDepo.Recovery.v1|" + normalized)));
    }
    static void StoreRecovery(SqliteConnection db, SqliteTransaction tx, string id, string code)
    {
        // Each user has one row, so storing a new code overwrites and invalidates the previous
        // one.
        var h = RecoveryHash(code) ?? throw new InvalidOperationException("Kurtarma kodunun biçimi geçersiz.");
        Execute(db, "INSERT INTO user_recovery(user,code_hash,created)VALUES($u,$h,$t) ON CONFLICT(user)DO UPDATE SET code_hash=excluded.code_hash,created=excluded.created", tx,
            ("$u", id), ("$h", h), ("$t", DateTime.UtcNow.ToString("O")));
    }
    public bool HasRecoveryCode()
    {
        // Without a session the answer is false, and an archived user counts as having no code.
        if (Session is null) return false;
        using var db = Open();
        return Convert.ToInt64(Scalar(db, "SELECT COUNT(*) FROM user_recovery r JOIN users u ON u.id=r.user WHERE r.user=$u AND u.archived=0", null, ("$u", Session.Id))) > 0;
    }
    public void SetRecoveryCode(string currentPassword, string code)
    {
        lock (gate)
        {
            var sessionUser = Session ?? throw new UnauthorizedAccessException("Önce giriş yapın.");
            // The same UI validation/login throttle checks prevent a stolen idle session from silently replacing the password-reset factor.
            if (Login(sessionUser.Name, currentPassword).Id != sessionUser.Id) { Session = null; throw new UnauthorizedAccessException("Hesap değişti. Yeniden giriş yapın."); }
            using var db = Open(); using var tx=db.BeginTransaction();
            // The password is read again inside the transaction, so a change made between the
            // login check and this point is caught before the code is replaced.
            var stored = Scalar(db,"SELECT password FROM users WHERE id=$u AND archived=0",tx,("$u",sessionUser.Id)) as string ?? throw new UnauthorizedAccessException("Hesap veya şifre değişti. Yeniden giriş yapın.");
            if(!PasswordMatches(currentPassword,stored)) throw new UnauthorizedAccessException("Hesap veya şifre değişti. Yeniden giriş yapın.");
            StoreRecovery(db,tx,sessionUser.Id,code);
            Audit(db,tx,"Kurtarma kodu yenilendi",sessionUser.Id,null,new{sessionUser.Name});
            // The transaction is disposed at the end of the using block, so without this commit
            // the new code and audit row would be discarded.
            tx.Commit();
        }
    }
    /// <summary>
    /// Finds the non-archived user whose name and recovery-code hash both match, while enforcing
    /// the shared failure lockout.
    /// </summary>
    static User RecoveryIdentity(SqliteConnection db, SqliteTransaction tx, string name, string code)
    {
        long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        var lim = Query(db, "SELECT failures,locked_until FROM recovery_limit WHERE id=1", r => (failures: r.GetInt32(0),locked: r.GetInt64(1)), tx).Single();
        if (lim.locked > now) throw new UnauthorizedAccessException("Çok sayıda hatalı kurtarma denemesi. İki dakika sonra tekrar deneyin.");
        var user = Query(db, "SELECT u.id,u.name,u.role FROM users u JOIN user_recovery r ON r.user=u.id WHERE u.normalized=$n AND u.archived=0 AND r.code_hash=$h", r => new User(r.GetString(0), r.GetString(1), r.GetString(2)), tx, ("$n", N.Fold(name.Trim())), ("$h", RecoveryHash(code) ?? "")).SingleOrDefault();
        if (user is null)
        {
            // Failures count up to a cap of 5, and reaching 5 locks recovery for 120 seconds. The
            // first failure after a lock has expired starts again at 1 and clears the lock.
            int f = lim.locked > 0 ? 1 : Math.Min(5, lim.failures + 1);
            Execute(db, "UPDATE recovery_limit SET failures=$f,locked_until=$l WHERE id=1", tx, ("$f",f),("$l",f>=5?now+120:0));
            // The counter is committed before throwing so the failure is kept even though the
            // caller's work stops on the exception.
            tx.Commit(); throw new UnauthorizedAccessException("Kullanıcı adı veya kurtarma kodu hatalı. Kod kullanılmış ya da yenilenmiş olabilir.");
        }
        return user;
    }
    public User CheckRecoveryCode(string name, string code)
    {
        lock (gate)
            using (var db=Open()) using (var tx=db.BeginTransaction())
            {
                // A successful match resets the shared counter for everyone.
                var u=RecoveryIdentity(db,tx,name,code); Execute(db,"UPDATE recovery_limit SET failures=0,locked_until=0 WHERE id=1",tx); tx.Commit(); return u;
            }
    }
    public User RecoverPassword(string name, string code, string newPassword, string replacementCode)
    {
        // The new password is hashed and the replacement code checked before taking the lock.
        // Because the comparison is on hashes, the same code in a different format is still
        // rejected as unchanged.
        string hash=HashPassword(newPassword); if((RecoveryHash(replacementCode) ?? throw new InvalidOperationException("Yeni kurtarma kodu geçersiz.")) == RecoveryHash(code)) throw new InvalidOperationException("Yeni kurtarma kodu eskisinden farklı olmalı.");
        lock(gate) using(var db=Open()) using(var tx=db.BeginTransaction()){
            var u=RecoveryIdentity(db,tx,name,code);
            // Clearing failed and locked also lifts any normal login lockout on the account.
            Execute(db,"UPDATE users SET password=$p,failed=0,locked=0 WHERE id=$u AND archived=0",tx,("$p",hash),("$u",u.Id));
            StoreRecovery(db,tx,u.Id,replacementCode); Execute(db,"UPDATE recovery_limit SET failures=0,locked_until=0 WHERE id=1",tx);
            // The audit row stores empty before and after values, and the session is cleared so
            // the current user must sign in again.
            Execute(db,"INSERT INTO audit(time,actor,action,entity,before,after)VALUES($t,$u,'Şifre kurtarma',$i,'{}','{}')",tx,("$t",DateTime.UtcNow.ToString("O")),("$u",u.Name),("$i",u.Id)); tx.Commit(); Session=null; return u;
        }
    }
    /// <summary>
    /// Builds reminders from sent offers and purchase requests, taking the first 1000 by date and
    /// id. Offers or requests whose validity ends within the given days are labelled overdue, today
    /// or upcoming.
    /// </summary>
    private List<TradeReminder> OfferReminders(DateTime today, int days)
    {
        using var db = Open(true);
        var list = new List<TradeReminder>();
        foreach (var f in Query(db, "SELECT body FROM trade_files WHERE status='Gönderildi' AND kind IN ('Satış teklifi','Satın alma talebi') ORDER BY date,id LIMIT 1000", r => JsonSerializer.Deserialize<TradeFile>(r.GetString(0))!, null))
        {
            if (f.ValidUntil is { } v && v <= today.AddDays(days)) list.Add(new(f.Id,f.Number,f.Title,f.PartyName,"Teklif geçerlilik sonu",v,v<today?"Gecikti":v==today?"Bugün":"Yaklaşıyor",0));
            if(f.Kind=="Satın alma talebi"){
                // Purchase-request lines with no vendor offer are counted, giving one
                // price-pending reminder per file dated by the file date.
                var n=Convert.ToInt32(Scalar(db,"SELECT COUNT(*) FROM trade_lines l WHERE l.file=$f AND NOT EXISTS(SELECT 1 FROM vendor_offers o WHERE o.line=l.id)",null,("$f",f.Id)));
                if(n>0)list.Add(new(f.Id,f.Number,f.Title,"",$"{n} malzemeye henüz fiyat girilmedi",f.Date,"Fiyat bekliyor",0));
            }
        }
        return list;
    }
    // PDF must not create multi-megabyte documents; operators can always export every row as CSV.
    static void CheckReportCount(long count, bool pdf){
        // Only PDF output is limited, and a count equal to PdfRowLimit still passes.
        if (pdf && count > PdfRowLimit) throw new InvalidOperationException($"Bu seçim {count:N0} kayıt içeriyor. PDF için tarih aralığını {PdfRowLimit:N0} kayda kadar daraltın. Tüm kayıtları CSV olarak dışa aktarabilirsiniz.");
    }
}
