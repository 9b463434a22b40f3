/*
 * Group runners for the database self-tests. Each builds its own seeded database and registers
 * named checks through the test callback. Checks in a group share that database and run in
 * registration order, so later checks see earlier changes, such as stock 21 following 20 plus 1.
 * SafetyChecks seeds entries before a lock date ten days back. V3Checks shares one StoreScope with
 * PriceScope and StockScope. PaymentChecks is asynchronous, records results in tests itself, and
 * calls fail on any exception.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;

namespace StokDepo;

// Orchestrators of the database-only self-test groups called from Run(string[]).
public static partial class Verification
{
    static void SafetyChecks(string root, Action<string, Action> test)
    {
        var db = SafeSeed(root, "main");
        // The entries are dated 12 and 11 days ago, before this date, so they fall inside the
        // period the lock checks close.
        var until = DateTime.Today.AddDays(-10);
        var p = new Product { Name = "Kilitli ürün", Buy = 10, Sell = 20 };
        db.SaveProduct(p);
        db.SaveDocument(new Document { TypeId = "stock-in", Date = until.AddDays(-2), Lines = [new Line { ProductId = p.Id, Name = p.Name, Quantity = 20, Price = 10 }] });
        var party = new Party { Name = "Kilitli müşteri" };
        db.SaveParty(party);
        // The sale of 2 comes from the 20 received the day before, and the cash entry of 5 is tied
        // to that sale.
        var sale = new Document { Date = until.AddDays(-1), PartyId = party.Id, Lines = [new Line { ProductId = p.Id, Name = p.Name, Quantity = 2, Price = 20 }] };
        db.SaveDocument(sale);
        var cash = new CashEntry { PartyId = party.Id, DocumentId = sale.Id, Date = until.AddDays(-1), Amount = 5 };
        db.SaveCash(cash);
        db.SaveCash(new CashEntry { Kind = "Diğer gelir", Date = until.AddDays(-1), Amount = 10 });
        test("3.0.1 dönem kilidi yalnız yönetici şifresiyle ve geçmiş tarihe konur", () => PeriodLockRules(db, until));
        test("3.0.1 kilitli döneme stok ve kasa kaydı girilemez", () => LockedEntries(db, until, p));
        test("3.0.1 kilitli belgenin tarihi ve satırları değiştirilemez", () => LockedDocumentDate(db, p, sale, sale.Date));
        test("3.0.1 kilitli belge ve tahsilat iptal edilemez", () => LockedCancel(db, sale, cash));
        test("3.0.1 kilit doğrudan veritabanı değişikliğini de durdurur", () => LockedRawChanges(db, p, sale, cash));
        test("3.0.1 kilitli satışa bugünkü tahsilat ve iade yapılabilir", () => ReturnAfterLock(db, p, sale, party));
        test("3.0.1 kilit açma ve kapama işlem geçmişine yazılır", () => LockAudit(db, until, cash));
        test("3.0.1 dönem kilidi yedekten geri döner", () => LockBackup(db, root, until, cash));
        test("3.0.1 personel ve izleyici kilit koyamaz, işletmeyi sıfırlayamaz", () => LockRoles(root, until));
        test("3.0.1 yanlış onay, şifre veya alınamayan yedekle sıfırlama yapılmaz", () => ResetRejected(db, root));
        test("3.0.1 sıfırlama verileri siler, lisans ve deneme dosyasını korur, yedekten döner", () => ResetComplete(db, root, p, until));
        test("3.0.1 sıfırlama biten deneme süresini yenilemez", () => ResetExpired(root));
        test("3.0.1 ödenmiş lisans sıfırlamadan sonra geçerli kalır", () => LicenseAndLivePayload(root));
        test("3.0.1 güncelleme mimariye göre seçilir, bağlantı yoksa program devam eder", () => UpdateFallback(db));
        test("3.0.1 otomatik güncelleme tercihi ve son kontrol zamanı saklanır", () => UpdatePreferences(root));
    }

    private sealed partial class StoreScope
    {
        public Database store = null!;
        public Party party = null!;
        public string root = "";
    }

    /// <summary>
    /// The request captures a new id and the product's current revision and stock at creation. A
    /// request reused after the product changes is therefore stale. The unit cost is Buy only for
    /// "add", and the date defaults to today.
    /// </summary>
    static StockChangeRequest StockRequest(Database db, string id, string mode, decimal quantity, DateTime? date)
    {
        var p = db.GetProduct(id)!;
        return new(N.Id(), id, p.Revision, p.Stock, mode, quantity, mode == "add" ? p.Buy : 0, date ?? DateTime.Today, "Doğrulama");
    }

    static void V3Checks(string root, Action<string, Action> test)
    {
        // The v3 folder and this party are shared by every check in the group through scope.
        var scope = new StoreScope { root = root, store = new Database(Path.Combine(root, "v3"), true), party = new Party { Name = "3.0 müşterisi" } };
        scope.store.Setup("3.0 İşletmesi", "admin", "Test406406!");
        scope.store.SaveParty(scope.party);
        var price = new PriceScope { scope = scope, first = product30(scope.store, "Birinci"), second = product30(scope.store, "İkinci") };
        var stock = new StockScope { scope = scope, item = product30(scope.store, "Stok kalemi", 5) };
        test("3.0 etiket sayfası A4 içinde kalır, barkod okunur", scope.CheckLabelLayout);
        test("3.0 KDV dahil satış tutarı borca yazılır, yetersiz stok reddedilir", () =>
        {
            var sale = doc30(stock.item, scope.party.Id, 2);
            scope.store.SaveDocument(sale);
            // The document total and the party balance are both expected to be 240.
            check30(scope.store.GetDocument(sale.Id)!.Total == 240 && scope.store.GetParty(scope.party.Id).Balance == 240);
            Rejects(() => scope.store.SaveDocument(doc30(stock.item, scope.party.Id, 4)));
        });
        test("3.0 toplu fiyat ve KDV güncellenir, değişmiş seçim hiçbir ürünü değiştirmez", () =>
        {
            price.ApplyBulkPrices();
            check30(scope.store.GetProduct(price.first.Id)!.Sell == 132 && scope.store.GetProduct(price.second.Id)!.Sell == 132);
            // A second apply is expected to be rejected and to leave the first result of 132 in
            // place.
            Rejects(price.ApplyBulkPrices);
            check30(scope.store.GetProduct(price.first.Id)!.Sell == 132);
        });
        test("3.0 ürün kartından stok eklenir", () =>
        {
            stock.AddStock();
            check30(scope.store.GetProduct(stock.item.Id)!.Stock == 4);
        });
        test("3.0 kapatılıp açılan arşiv bütünlük denetiminden geçer, bakiyeler aynı kalır", scope.CheckReopenedStore);
    }

    static void PaginationChecks(string root, Action<string, Action> test)
    {
        var db = new Database(Path.Combine(root, "pagination"), true);
        db.Setup("Sayfalama", "admin", "Test406406!");
        // 120 products fill pages 0 and 1 with 50 rows each and page 2 with 20.
        db.ImportProducts([.. Enumerable.Range(0, 120).Select(i => new Product { Name = $"Sayfa ürünü {i:000}", Stock = 1 })], false);
        var party = new Party { Name = "Sayfa müşterisi" };
        db.SaveParty(party);
        // 55 entries fill one full page and leave 5 rows on page 1.
        for (var i = 0; i < 55; i++) db.SaveCash(new CashEntry { PartyId = party.Id, Kind = "Alacak kaydı", Amount = 1 });
        test("Ürün listesi 50'li sayfalarda her kaydı bir kez gösterir, aşan sayfa son sayfaya döner", () =>
        {
            // Page numbers start at 0.
            var pages = Enumerable.Range(0, 3).Select(i => db.Products("", i, 50)).ToList();
            Require(pages.SelectMany(x => x.Rows).Select(x => x.Id).Distinct().Count() == 120 && pages[2].Rows.Count == 20, "Sayfalama doğrulaması başarısız");
            // Page 99 is clamped to the last page, 2, and -5 to 0. The search matches exactly one
            // product.
            Require(db.Products("", 99, 50).Number == 2 && db.Products("", -5, 50).Number == 0 && db.Products("ürünü 119", 0, 50).Rows.Single().Name == "Sayfa ürünü 119", "Sayfalama doğrulaması başarısız");
        });
        test("Kasa, hesap ve belge listelerinde son sayfa ve boş sonuç", () =>
        {
            var last = db.Cash("", 99, 50);
            Require(last.Count == 55 && last.Number == 1 && last.Rows.Count == 5, "Sayfalama doğrulaması başarısız");
            // A search with no matches reports count 0 and page 0 even when page 3 is asked for.
            Require(db.Parties("", 9, 50).Rows.Single().Id == party.Id && db.Documents("bulunmayan", 3, 50) is { Count: 0, Number: 0 }, "Sayfalama doğrulaması başarısız");
        });
    }

    static void ProductStockChecks(string root, Action<string, Action> test)
    {
        var db = new Database(Path.Combine(root, "product-stock"), true);
        db.Setup("Ürün stok", "admin", "Test406406!");
        var item = product(db, 10);
        test("Ürün kartından stok ekleme, azaltma ve sayım düzeltmesi belge olarak kaydedilir", () =>
        {
            assertStock(db.GetProduct(item.Id)!.StockText == "10 Takım");
            db.ChangeProductStock(StockRequest(db, item.Id, "add", 5, null));
            db.ChangeProductStock(StockRequest(db, item.Id, "remove", 3, null));
            var counted = db.ChangeProductStock(StockRequest(db, item.Id, "set", 20, null));
            // 10 plus 5 is 15, minus 3 is 12, and the count sets 20, so the result is Before 12
            // and After 20. Four documents in total are expected.
            assertStock(counted is { Before: 12, After: 20 } && db.GetProduct(item.Id)!.Stock == 20 && db.Documents("", 0, 50).Count == 4);
        });
        test("Aynı stok isteği ikinci kez işlenmez; eski bilgi, yetersiz stok ve değişmeyen sayım reddedilir", () =>
        {
            var request = StockRequest(db, item.Id, "add", 1, null);
            db.ChangeProductStock(request);
            // Sending the same request again must not add a second unit: stock is 21, not 22.
            db.ChangeProductStock(request);
            assertStock(db.GetProduct(item.Id)!.Stock == 21);
            // A copy with a new id still carries the old revision and stock, and it is rejected.
            Rejects(() => db.ChangeProductStock(request with { Id = N.Id() }));
            // Removing 22 from 21 fails, and setting 21 when stock is already 21 fails.
            Rejects(() => db.ChangeProductStock(StockRequest(db, item.Id, "remove", 22, null)));
            Rejects(() => db.ChangeProductStock(StockRequest(db, item.Id, "set", 21, null)));
            // Only the one accepted request added a document, for 5 in total.
            assertStock(db.GetProduct(item.Id)!.Stock == 21 && db.Documents("", 0, 50).Count == 5);
        });
    }

    static async Task PaymentChecks(string root, List<object> tests, Action fail)
    {
        // Each check is recorded as passed or failed together with its exception text, so one
        // failure does not stop the checks after it.
        async Task Check(string name, Func<Task> action)
        {
            try { await action(); tests.Add(new { Name = name, Passed = true }); }
            catch (Exception exception) { fail(); tests.Add(new { Name = name, Passed = false, Error = exception.ToString() }); }
        }
        using var rsa = RSA.Create(2048);
        // The first three checks share home, so the license file written in the third check stays
        // on disk for the paid service in the fourth.
        string key = rsa.ExportSubjectPublicKeyInfoPem(), device = new('d', 64), home = Path.Combine(root, "payment");
        var now = DateTimeOffset.UtcNow;
        // The payload names the product, this device, the time now, and an expiry one month later.
        var payload = JsonSerializer.SerializeToUtf8Bytes(new LicenseToken("stok-depo-1", device, now.ToUnixTimeSeconds(), now.AddMonths(1).ToUnixTimeSeconds()));
        // The signature covers the exact payload bytes with SHA-256 and PKCS#1 padding, so only
        // the key matching the exported public key verifies.
        LicenseReply Paid(RSA signer) => new() { ok = true, active = true, payload = Convert.ToBase64String(payload), signature = Convert.ToBase64String(signer.SignData(payload, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)) };
        // One transport is shared. Reply and Offline set in one check remain in effect for the
        // following checks.
        var transport = new LicenseTransport();
        await Check("Ödemesi bulunmayan bilgisayar lisans almaz; istek ürün ve cihazı bildirir", async () =>
        {
            var service = new LicenseService(home, false, device, key, transport);
            // Before any paid reply is set, refresh fails, no lisans.bin is written, and the
            // request names both the device and the product.
            LicenseCheck(!await service.RefreshAsync() && !File.Exists(Path.Combine(home, "lisans.bin")) && transport.Request.Contains(device) && transport.Request.Contains("stok-depo-1"));
        });
        await Check("Başka anahtarla imzalanmış ödeme yanıtı lisans açmaz", async () =>
        {
            using var forger = RSA.Create(2048);
            transport.Reply = Paid(forger);
            var service = new LicenseService(home, false, device, key, transport);
            LicenseCheck(!await service.RefreshAsync() && service.Message.StartsWith("Lisans doğrulanamadı"));
        });
        await Check("İmzalı ödeme lisansı açar; bağlantı kesilince kayıtlı lisans geçerli kalır", async () =>
        {
            transport.Reply = Paid(rsa);
            LicenseCheck(await new LicenseService(home, false, device, key, transport).RefreshAsync());
            transport.Offline = true;
            var offline = new LicenseService(home, false, device, key, transport);
            // When offline, the stored license stays active and refresh still succeeds with a
            // message, while another device id ('e' repeated) is not active.
            LicenseCheck(offline.Active && await offline.RefreshAsync() && offline.Message.Contains("ulaşılamadı") && !new LicenseService(home, false, new('e', 64), key, transport).Active);
        });
        await Check("Biten deneme ödenmiş lisansla yazmaya açılır, ödemesiz görüntüleme modunda kalır", () =>
        {
            // The trial reads this captured variable, so moving it 11 days ahead is how the check
            // ends the trial.
            var clock = now;
            Database Expired(string name, LicenseService service)
            {
                var path = Path.Combine(root, name);
                var db = new Database(path, false, new Trial(path, false, () => clock, false), service);
                db.Setup("Ödeme", "admin", "Test406406!");
                return db;
            }
            var paid = Expired("payment-paid", new LicenseService(home, false, device, key, transport, true));
            // The unpaid service uses its own empty folder, so it has no stored license.
            var unpaid = Expired("payment-unpaid", new LicenseService(Path.Combine(root, "payment-unpaid"), false, device, key, transport, true));
            clock = now.AddDays(11);
            paid.SaveProduct(new Product { Name = "Ödenmiş ürün" });
            LicenseCheck(paid.Trial.Active && !unpaid.Trial.Active && unpaid.Trial.Label == "Görüntüleme modu");
            // The unpaid store remains in viewing mode and must reject writes.
            Rejects(() => unpaid.SaveProduct(new Product { Name = "Ödemesiz ürün" }));
            return Task.CompletedTask;
        });
    }
}
