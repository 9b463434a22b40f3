/*
 * Runs domain and user-interface self-checks against throwaway stores created under a caller-given
 * root folder. Run builds one shared store with a logged-in admin, list entries, a product and a
 * party, then hands each named check to the test callback. Several checks reuse that shared store,
 * product and party, so they read stock and balance first and compare against deltas. The other
 * checks open their own store in a separate subfolder. UiVerify drives the main window and login
 * dialogs, reaching private members by reflection, records each check's pass or failure, writes
 * ui-tests.json and returns 0 only when every check passed.
 */
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Data.Sqlite;

namespace StokDepo;

public static partial class Verification {
    /// <summary>
    /// The test callback receives a display name and the check body; the local checks below run
    /// only when the callback invokes them, and Currency, CustomerReturn, Overdue, Draft,
    /// DebtRemaining and Pages all share db, p and party.
    /// </summary>
    public static void Run(string root, Action<string, Action> test) {
        Database db = new(Path.Combine(root, "domain"), true);
        db.Setup("Test", "admin", "Test406406!");
        db.Login("admin", "Test406406!");
        db.SaveList("category", "Temel");
        db.SaveList("category", "önemlisi");
        // One entry of each list holds Turkish letters, so the listing check also covers non-ASCII
        // text surviving a round trip.
        Verify(db.List("category").Contains("Temel") && db.List("category").Contains("önemlisi"), "Doğrulama başarısız");
        db.SaveList("unit", "Kutu");
        db.SaveList("unit", "açıklık");
        Verify(db.List("unit").Contains("Kutu") && db.List("unit").Contains("açıklık"), "Doğrulama başarısız");
        Product p = new() { Name = "Güncel ürün", Buy = 10, Sell = 25, Tax = 10 };
        // The third argument is the opening stock; Draft later expects a reopened store to still
        // return an image for this product.
        db.SaveProduct(p, [1, 2, 3, 4], 5);
        Party party = new() { Name = "Müşteri" };
        db.SaveParty(party);
        void Currency() {
            db.SaveList("currency", "CAD");
            db.SaveType(new MovementType("special", "Servise sevk", -1, 0));
            // Expected balance change traced: 1 × 2 = 2, plus 20 percent tax gives 2.4, times rate
            // 25 gives the 60 checked below.
            Document sale = new() { Currency = "CAD", Rate = 25, TypeId = "sale", PartyId = party.Id, Lines = [new Line {
                ProductId = p.Id, Name = p.Name, Quantity = 1, Price = 2, Tax = 20 }] };
            decimal before = db.GetParty(party.Id).Balance;
            db.SaveDocument(sale);
            Verify(db.GetParty(party.Id).Balance == before + 60, "Doğrulama başarısız");
            Verify(db.GetDocument(sale.Id).Rate == 25, "Doğrulama başarısız");
            // The custom-type document has no currency or rate; it must leave nothing remaining
            // and leave the balance where the sale put it.
            Document special = new() { TypeId = "special", PartyId = party.Id, Lines = [
                new() { ProductId=p.Id, Name=p.Name, Quantity=1, Price=10 }] };
            db.SaveDocument(special);
            Verify(db.GetDocument(special.Id).Remaining == 0 && db.GetParty(party.Id).Balance == before + 60, "Doğrulama başarısız");
        }
        void CustomerReturn() {
            // Stock and balance are read first because earlier checks on the shared store may have
            // moved them; a return of 1 at 100 with 20 percent tax must add 1 unit and take 120
            // off the balance.
            decimal stock = db.GetProduct(p.Id).Stock, balance = db.GetParty(party.Id).Balance;
            db.SaveDocument(new Document {
                TypeId = "customer-return", PartyId = party.Id, Lines = [new Line {
                    ProductId = p.Id, Name = p.Name, Quantity = 1, Price = 100, Tax = 20 }] });
            Verify(db.GetProduct(p.Id).Stock == stock + 1 && db.GetParty(party.Id).Balance == balance - 120,
                "Doğrulama başarısız");
        }
        void ChangeProduct() {
            // A separate store keeps these stock figures independent of the shared product.
            Database store = new(Path.Combine(root, "change-product"), true);
            store.Setup("Test", "admin", "Test406406!");
            Product first = new() { Name = "A" }, second = new() { Name = "B" };
            store.SaveProduct(first, null, 2);
            store.SaveProduct(second, null, 2);
            // A document with no type lowers stock, so first goes from its opening 2 to 1.
            store.SaveDocument(new Document { Lines = [new Line { ProductId = first.Id, Name = first.Name,
                Quantity = 1 }] });
            // The opening stock was recorded as a stock-in document, located here by type and
            // product.
            Document entry = store.Documents("", 0, 50, "", false).Rows.Single(d =>
                d.TypeId == "stock-in" && d.Lines.Any(l => l.ProductId == first.Id));
            entry.Lines[0].ProductId = second.Id;
            entry.Lines[0].Name = second.Name;
            // Moving that entry onto second must throw, and first must still show 1.
            Throws(() => store.SaveDocument(entry));
            Verify(store.GetProduct(first.Id).Stock == 1, "Doğrulama başarısız");
        }
        void Cost() {
            Database cost = new(Path.Combine(root, "cost"), true);
            cost.Setup("Test", "admin", "Test406406!");
            Product fifo = new() { Name = "Maliyet ürünü" };
            cost.SaveProduct(fifo, null, 0);
            foreach (int price in new[] { 10, 30 })
                cost.SaveDocument(new Document { TypeId = "purchase", Lines = [new Line {
                    ProductId = fifo.Id, Name = fifo.Name, Quantity = 2, Price = price }] });
            // Remaining 3 units after selling 1: FIFO drops the oldest 10, leaving 10 + 30 + 30 =
            // 70; LIFO drops a 30, leaving 10 + 10 + 30 = 50; average cost is (20 + 60) / 4 = 20,
            // times 3 = 60. The sale price of 50 plays no part.
            cost.SaveDocument(new Document { Lines = [new Line {
                ProductId = fifo.Id, Name = fifo.Name, Quantity = 1, Price = 50 }] });
            Verify(cost.InventoryValues("FIFO")[fifo.Id] == 70 && cost.InventoryValues("LIFO")[fifo.Id] == 50
                && cost.InventoryValues("Ortalama")[fifo.Id] == 60, "Doğrulama başarısız");
        }
        void ReturnCost() {
            const int returnCost = 10;
            Database returnStore = new(Path.Combine(root, "return-cost"), true);
            returnStore.Setup("Test", "admin", "Test406406!");
            Product returnProduct = new() { Name = "İade ürünü", Buy = 10, Sell = 50 };
            returnStore.SaveProduct(returnProduct, null, 4);
            // Trace: opening 4 at buy price 10, sale of 2 leaves 2, return of 1 gives 3 units × 10
            // = 30. The return line totals the sale price 50, while its ReturnCost is the buy
            // price 10.
            returnStore.SaveDocument(new Document { Lines = [new Line { ProductId = returnProduct.Id,
                Name = returnProduct.Name, Quantity = 2, Price = 50 }] });
            Document originalReturn = new() { TypeId = "customer-return", Lines = [new Line {
                ProductId = returnProduct.Id, Name = returnProduct.Name, Quantity = 1, Price = 50 }] };
            returnStore.SaveDocument(originalReturn);
            Verify(returnStore.InventoryValues("FIFO")[returnProduct.Id] == 30
                && returnStore.GetDocument(originalReturn.Id).Total == 50
                && returnStore.GetDocument(originalReturn.Id).Lines[0].ReturnCost == returnCost, "Doğrulama başarısız");
            // Raising the buy price afterwards must not revalue stock already held, so FIFO stays
            // 30.
            returnProduct.Buy = 25;
            returnStore.SaveProduct(returnProduct, null, 0);
            Verify(returnStore.InventoryValues("FIFO")[returnProduct.Id] == 30, "Doğrulama başarısız");
        }
        void PreviousSchema() {
            string previous = Path.Combine(root, "previous-schema");
            Database previousStore = new(previous, true);
            previousStore.Setup("Test", "admin", "Test406406!");
            previousStore.SaveProduct(new Product { Name = "Korunacak kayıt" }, null, 0);
            // Dropping return_cost and setting user_version to 1 rolls this store's schema back,
            // so both reopening and restoring must upgrade it.
            using (SqliteConnection c = previousStore.Open(false))
                Database.Execute(c, "ALTER TABLE lines DROP COLUMN return_cost;PRAGMA user_version=1");
            string oldBackup = Path.Combine(root, "previous-schema.stokyedek");
            previousStore.Backup(oldBackup, false);
            // A new instance on the same folder reopens the rolled-back store and must keep the
            // single product.
            Database migrated = new(previous, true);
            migrated.Login("admin", "Test406406!");
            Verify(migrated.Products("", 0, 50).Count == 1, "Doğrulama başarısız");
            // After restoring the backup taken from the rolled-back store, the product must
            // survive and the schema version must read 7.
            migrated.Restore(oldBackup);
            migrated.Login("admin", "Test406406!");
            Verify(migrated.Products("", 0, 50).Rows.Single().Name == "Korunacak kayıt", "Doğrulama başarısız");
            using (SqliteConnection c = migrated.Open(false))
                Verify(Convert.ToInt32(Database.Scalar(c, "PRAGMA user_version")) == 7, "Doğrulama başarısız");
        }
        void Overdue() {
            // Due yesterday, so the debt must appear among overdue debts.
            CashEntry debt = new() { Kind = "Alacak kaydı", PartyId = party.Id, Amount = 10,
                Date = DateTime.Today.AddDays(-5), Due = DateTime.Today.AddDays(-1) };
            db.SaveCash(debt, "");
            Verify(db.OverdueDebts().Any(x => x.Id == debt.Id), "Doğrulama başarısız");
            CashEntry payment = new() { PartyId = party.Id, Amount = 10 };
            // Passing debt.Id links the payment to the debt; the full 10 closes it.
            db.SaveCash(payment, debt.Id);
            Verify(!db.OverdueDebts().Any(x => x.Id == debt.Id), "Doğrulama başarısız");
            // Cancelling the payment must reopen the debt.
            db.CancelCash(payment);
            Verify(db.OverdueDebts().Any(x => x.Id == debt.Id), "Doğrulama başarısız");
        }
        void Concurrent() {
            Database concurrent = new(Path.Combine(root, "concurrent"), true);
            concurrent.Setup("Test", "admin", "Test406406!");
            Product stockItem = new() { Name = "Son beş ürün" };
            concurrent.SaveProduct(stockItem, null, 5);
            int success = 0;
            // Twelve parallel one-unit sales race for an opening stock of 5.
            Parallel.For(0, 12, _ => {
                try {
                    concurrent.SaveDocument(new Document { Lines = [new Line { ProductId = stockItem.Id,
                        Name = stockItem.Name, Quantity = 1, Price = 10 }] });
                    // Only successful saves are counted; a refused save is expected as
                    // InvalidOperationException, and any other exception escapes Parallel.For.
                    Interlocked.Increment(ref success);
                } catch (InvalidOperationException) { }
            });
            // The 6 documents are the five successful sales plus the stock-in entry that recorded
            // the opening stock.
            Verify(success == 5 && concurrent.GetProduct(stockItem.Id).Stock == 0
                && concurrent.Documents("", 0, 50).Count == 6, "Doğrulama başarısız");
        }
        void Legacy() {
            string oldPath = Path.Combine(root, "legacy.db");
            // Pooling is off so the file is released when the connection is disposed, before it is
            // hashed and imported.
            using (SqliteConnection c = new($"Data Source={oldPath};Pooling=False")) {
                c.Open();
                Database.Execute(c, """
CREATE TABLE Products(Id INTEGER PRIMARY KEY,Ad TEXT,Kategori TEXT,Birim TEXT,Barkod TEXT,AlisFiyati REAL,SatisFiyati REAL,IsDeleted INTEGER);
CREATE TABLE Companies(Id INTEGER PRIMARY KEY,Ad TEXT,Tip TEXT,IsDeleted INTEGER);
CREATE TABLE Transactions(Id INTEGER PRIMARY KEY,ProductId INTEGER,CompanyId INTEGER,IslemTipi TEXT,IslemKategorisi TEXT,Miktar REAL,BirimFiyat REAL,Tarih TEXT,IsDeleted INTEGER);
INSERT INTO Products VALUES(1,'Eski ürün','Genel','Set','OLD-01',10,20,0);
INSERT INTO Companies VALUES(1,'Eski müşteri','Müşteri',0);
INSERT INTO Transactions VALUES(1,1,NULL,'Giriş','Satın Alma (Fatura)',5,10,'2026-09-01',0);
INSERT INTO Transactions VALUES(2,1,1,'Çıkış','Perakende Satış',1.5,20,'2026-09-02',0);
""");
            }
            // The hash taken before and after the import shows that the source file bytes are left
            // unchanged.
            byte[] fingerprintBefore = SHA256.HashData(File.ReadAllBytes(oldPath));
            Database target = new(Path.Combine(root, "legacy-import"), true);
            target.Setup("Test", "admin", "Test406406!");
            target.ImportLegacy(oldPath);
            // Trace: stock is 5 in minus 1.5 out = 3.5; the party's balance is 1.5 × 20 = 30, and
            // the purchase has no company, so it adds nothing.
            Verify(target.Products("", 0, 50).Rows.Single().Stock == 3.5m
                && target.Parties("", 0, 50).Rows.Single().Balance == 30, "Doğrulama başarısız");
            Verify(SHA256.HashData(File.ReadAllBytes(oldPath)).SequenceEqual(fingerprintBefore),
                "Doğrulama başarısız");
            // Importing the same source a second time must throw rather than duplicate rows.
            Throws(() => target.ImportLegacy(oldPath));
        }
        void Large() {
            Database large = new(Path.Combine(root, "large"), true);
            large.Setup("Test", "admin", "Test406406!");
            var timer = Stopwatch.StartNew();
            // Barcodes run B00000 to B04999 and Sell is i + 0.25.
            large.ImportProducts([.. Enumerable.Range(0, 5000).Select(i => new Product {
                Name = $"Ürün {i:00000}", Barcode = $"B{i:00000}", Sell = i + .25m })], false);
            timer.Stop();
            var querying = Stopwatch.StartNew();
            Page<Product> searched = large.Products("B04999", 0, 50);
            querying.Stop();
            // B04999 maps to i = 4999, so Sell is 4999.25; the call at 99 with size 50 over 5000
            // rows must still return a full 50.
            Verify(searched.Rows.Single().Sell == 4999.25m && large.Products("", 99, 50).Rows.Count == 50,
                "Doğrulama başarısız");
            // Timings are written for inspection only; no check depends on them.
            File.WriteAllText(Path.Combine(root, "performance.json"), JsonSerializer.Serialize(new {
                Rows = 5000, ImportSeconds = timer.Elapsed.TotalSeconds,
                SearchMilliseconds = querying.Elapsed.TotalMilliseconds }));
        }
        void Draft() {
            Document draft = new() { Note = "Kaybolmaması gereken taslak", Lines = [new Line {
                ProductId = p.Id, Name = p.Name, Quantity = 1.5m, Price = 123.45m }] };
            db.SaveDraft(draft);
            decimal draftStock = db.GetProduct(p.Id).Stock, draftBalance = db.GetParty(party.Id).Balance;
            // A second instance on the same root shows the draft is persisted, not held in memory.
            Database draftStore = new(db.Root, true);
            draftStore.Login("admin", "Test406406!");
            Verify(draftStore.ReadDraft()!.Id == draft.Id && draftStore.ReadDraft()!.Lines.Single().Quantity == 1.5m,
                "Doğrulama başarısız");
            // Saving a draft must not touch stock or balance.
            Verify(draftStore.GetProduct(p.Id).Stock == draftStock
                && draftStore.GetParty(party.Id).Balance == draftBalance
                && draftStore.Image(draftStore.GetProduct(p.Id).ImageId) is not null, "Doğrulama başarısız");
            // Clearing through one instance must be visible to the other, since both use db.Root.
            draftStore.ClearDraft();
            Verify(db.ReadDraft() is null, "Doğrulama başarısız");
        }
        void DebtRemaining() {
            CashEntry debt2 = new() { Kind = "Alacak kaydı", PartyId = party.Id, Amount = 10 };
            db.SaveCash(debt2, "");
            CashEntry payment2 = new() { PartyId = party.Id, Amount = 10 };
            db.SaveCash(payment2, debt2.Id);
            db.CancelCash(payment2);
            // Once the payment is cancelled, the debt can be edited; the remaining amount is the
            // full new 20 because the cancelled payment no longer counts.
            debt2.Amount = 20;
            db.SaveCash(debt2, "");
            Verify(db.DebtRemaining(debt2.Id) == 20, "Doğrulama başarısız");
        }
        void TrialPeriod() {
            DateTimeOffset time = DateTimeOffset.UtcNow;
            string trialRoot = Path.Combine(root, "trial");
            // The clock is a closure over time, so reassigning time changes what the trial sees.
            Trial trial = new(trialRoot, false, () => time);
            Database trialStore = new(trialRoot, false, trial);
            trialStore.Setup("Test", "admin", "Test406406!");
            trialStore.SaveProduct(new Product { Name = "Korunan ürün" }, null, 0);
            Verify(trial.Days == 10 && trial.Active, "Doğrulama başarısız");
            // Save records the 5 elapsed days, leaving 5.
            time = time.AddDays(5); trial.Save();
            Verify(trial.Days == 5, "Doğrulama başarısız");
            // Moving the clock back 2 days, a fresh Trial read from the same folder still reports
            // 5, so rewinding restores no days.
            time = time.AddDays(-2);
            Verify(new Trial(trialRoot, false, () => time).Days == 5, "Doğrulama başarısız");
            // Net 10 days after the start, the trial is inactive with 0 days.
            time = time.AddDays(7);
            Verify(!trial.Active && trial.Days == 0, "Doğrulama başarısız");
            // Writes must throw, while reads (count 1) and backup still work.
            Throws(() => trialStore.SaveProduct(new Product { Name = "Süre doldu" }, null, 0));
            Verify(trialStore.Products("", 0, 50).Count == 1, "Doğrulama başarısız");
            string trialBackup = Path.Combine(root, "expired-backup.stokyedek");
            trialStore.Backup(trialBackup, false);
            Verify(File.Exists(trialBackup), "Doğrulama başarısız");
        }
        void CatalogLifecycle() {
            Database lifecycle = new(Path.Combine(root, "catalog-lifecycle"), true);
            lifecycle.Setup("Test", "admin", "Test406406!");
            Product catalogProduct = new() { Name = "Ürün", Barcode = "ONLY-1" };
            lifecycle.SaveProduct(catalogProduct, null, 0);
            // A second product with the same barcode is refused.
            Throws(() => lifecycle.SaveProduct(new Product { Name = "Tekrarlı", Barcode = "ONLY-1" }, null, 0));
            // The copy is taken before the rename, so saving it after the newer save must throw.
            Product staleCatalog = catalogProduct.Copy();
            catalogProduct.Name = "Yeni ad";
            lifecycle.SaveProduct(catalogProduct, null, 0);
            Throws(() => lifecycle.SaveProduct(staleCatalog, null, 0));
            // After archiving, a second archive and a save of the archived product both throw, and
            // the product leaves the listing.
            lifecycle.ArchiveProduct(catalogProduct);
            Throws(() => lifecycle.ArchiveProduct(catalogProduct));
            Throws(() => lifecycle.SaveProduct(lifecycle.GetProduct(catalogProduct.Id), null, 0));
            Verify(lifecycle.Products("", 0, 50).Count == 0, "Doğrulama başarısız");
            // The archived product's barcode is free again for a new product.
            lifecycle.SaveProduct(new Product { Name = "Yeni ürün", Barcode = "ONLY-1" }, null, 0);
            Verify(lifecycle.Products("", 0, 50).Count == 1, "Doğrulama başarısız");
        }
        void PartyLifecycle() {
            Database partyLifecycle = new(Path.Combine(root, "party-lifecycle"), true);
            partyLifecycle.Setup("Test", "admin", "Test406406!");
            Party account = new() { Name = "Eski ad" };
            partyLifecycle.SaveParty(account);
            // A 150 debt gives the account an open balance.
            CashEntry accountDebt = new() { PartyId = account.Id, Kind = "Alacak kaydı", Amount = 150 };
            partyLifecycle.SaveCash(accountDebt, "");
            Party staleParty = account.Copy();
            account.Name = "Yeni ad";
            // Renaming must keep the 150 balance, and the older copy can no longer be saved.
            partyLifecycle.SaveParty(account);
            Throws(() => partyLifecycle.SaveParty(staleParty));
            Verify(partyLifecycle.GetParty(account.Id).Balance == 150, "Doğrulama başarısız");
            // Archiving is refused while the balance is open; it succeeds only after the debt is
            // cancelled.
            Throws(() => partyLifecycle.ArchiveParty(account));
            partyLifecycle.CancelCash(accountDebt);
            // A cancelled entry can be neither cancelled again nor saved.
            Throws(() => partyLifecycle.CancelCash(accountDebt));
            Throws(() => partyLifecycle.SaveCash(accountDebt, ""));
            partyLifecycle.ArchiveParty(account);
            Throws(() => partyLifecycle.ArchiveParty(account));
            Throws(() => partyLifecycle.SaveParty(partyLifecycle.GetParty(account.Id)));
            Verify(partyLifecycle.Parties("", 0, 50).Count == 0, "Doğrulama başarısız");
        }
        // Of 130 lines, every third (i % 3 == 0, 44 lines) pads its name with 350 W characters to
        // force wrapping across pages.
        List<PrintPage> Pages() => Outputs.Build(db.ReadSettings(), Outputs.Sale(new Document { Number = "TEST-001",
            TypeName = "Satış", PartyName = "Uzun belgeler",
            Lines = [.. Enumerable.Range(0, 130).Select(i => new Line {
                Name = "Türkçe ürün açıklaması İĞÜŞÖÇ " + i + " " + new string('W', i % 3 == 0 ? 350 : 20),
                Quantity = 1.5m, Price = 10m, Tax = 20 })] }));
        test("Döviz kuru ve özel işlem tipi eski belgelere karışmaz", Currency);
        test("Müşteri iadesi stok ve borcu ters yönde işler", CustomerReturn);
        test("Eski ürünün stok etkisini bozan ürün değişikliği reddedilir", ChangeProduct);
        test("FIFO, LIFO ve ağırlıklı ortalama bağımsız sonuçları", Cost);
        test("İade bedeli stok maliyetini şişirmez, maliyet sonradan değişmez", ReturnCost);
        test("Önceki şema ve yedeği kayıpsız güncellenir", PreviousSchema);
        test("Borç vadesi tam ödeme ile kapanır, ödeme iptalinde geri açılır", Overdue);
        test("Eşzamanlı kayıt son stoğu iki kez satamaz", Concurrent);
        test("Eski program aktarımı kaynağı korur ve tekrar çoğaltmaz", Legacy);
        test("Büyük arşivde sayfalama ve arama", Large);
        test("Taslak, stok, hesap ve fotoğraf yeniden açılınca korunur", Draft);
        test("İptal edilen tahsilattan sonra borç düzeltilebilir", DebtRemaining);
        test("10 gün deneme bittiğinde yazma durur, okuma ve yedek açık kalır", TrialPeriod);
        test("Ürün barkodu tekildir; arşivleme, çift iptal ve eski düzenleme güvenlidir", CatalogLifecycle);
        test("Hesap düzenlemede borç korunur, bakiye bitmeden arşivlenemez", PartyLifecycle);
        test("Uzun satırlı çok sayfalı PDF sınırları", () => {
            List<PrintPage> pages = Outputs.Work(Pages).GetAwaiter().GetResult();
            File.WriteAllBytes(Path.Combine(root, "cok-sayfa.pdf"), Outputs.Work(() => Outputs.Pdf(pages)).GetAwaiter().GetResult());
            // 595 × 842 is an A4 page in points; there must be more than two pages and every cell
            // must fit inside it.
            Verify(pages.Count > 2 && pages.All(page => page.Cells.All(c => c.Y + c.Height <= 842 && c.X + c.Width <= 595)), "Doğrulama başarısız");
        });
    }
    static async Task<int> UiVerify(MainWindow main, string root) {
        // Reads MainWindow's private db field; if that comes back null, a fresh store under
        // "missing" is used.
        Database db = main.GetType().GetField("db", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(main) as Database
            ?? new Database(Path.Combine(root, "missing"), true);
        List<object> tests = [];
        int failures = 0;
        // Each check's exception is recorded with its full text and counted, so one failure does
        // not stop the checks after it.
        async Task Run(string name, Func<Task> run) {
            try { await run(); tests.Add(new { Test = name, Passed = true }); }
            catch (Exception ex) { failures++; tests.Add(new { Test = name, Passed = false, Error = ex.ToString() }); }
        }
        // Invokes the private Navigate with the title and awaits the Task it returns, then lays
        // out and pauses 50 ms before the next step.
        async Task Go(string title) {
            await (Task)typeof(MainWindow).GetMethod("Navigate",
                BindingFlags.NonPublic | BindingFlags.Instance)!
                .Invoke(main, [title])!;
            main.UpdateLayout(); await Task.Delay(50);
        }
        Task<string> Code() => UiRecoveryCodeAsync(main);
        void Shot(Window w, string name) {
            w.UpdateLayout();
            // Renders at 96 DPI using the window's current size, truncated to whole pixels, after
            // UpdateLayout so that size is up to date.
            RenderTargetBitmap b = new((int)w.ActualWidth, (int)w.ActualHeight,
                96, 96, PixelFormats.Pbgra32);
            b.Render(w);
            PngBitmapEncoder e = new();
            e.Frames.Add(BitmapFrame.Create(b));
            using FileStream s = File.Create(Path.Combine(root, name + ".png"));
            e.Save(s);
        }
        async Task Setup() {
            // Starts from a fresh store so the dialog opens in first-setup mode.
            var local = new Database(Path.Combine(root, "first-setup"), true);
            await Drive(() => new LoginWindow(local) { Owner = main }.ShowDialog() == true,
                async form => {
                    ((TextBox)TestSupport.Input(form, "t")).Text = "Yeni işletmem";
                    // Every password box on the form gets the same password.
                    foreach (var p in form.Fields.Children.OfType<PasswordBox>()) p.Password = "MyPassword406!";
                    Shot(form, "ilk-kurulum-uyarisi");
                    // The task is started before Save and awaited after it, so it is running while
                    // Save is in progress.
                    Task<string> code = Code();
                    await form.Save();
                    await code;
                    Assert(!form.IsVisible, form.Message.Text);
                });
            // After the dialog closes, the store must no longer need setup and the session must be
            // admin.
            Assert(!local.NeedsSetup && local.Session.Admin, "UI doğrulama başarısız");
            await Drive(() => new LoginWindow(local) { Owner = main }.ShowDialog() == true,
                async form => {
                    ((TextBox)TestSupport.Input(form, "t")).Text = "admin";
                    PasswordBox pass = form.Fields.Children.OfType<PasswordBox>().Single();
                    Shot(form, "giris-uyarisi");
                    // A wrong password must keep the form open with a message containing "hatalı";
                    // the right one closes it.
                    pass.Password = "wrong";
                    await form.Save();
                    Assert(form.IsVisible && form.Message.Text.Contains("hatalı"), "UI doğrulama başarısız");
                    pass.Password = "MyPassword406!";
                    await form.Save();
                    Assert(!form.IsVisible, form.Message.Text);
                });
        }
        async Task Recovery() {
            string old = Database.NewRecoveryCode();
            var local = new Database(Path.Combine(root, "ui-recovery"), true);
            // The store is set up with a known recovery code, old.
            local.Setup("Test", "owner", "OldPass406!", old);
            await Drive(() => new LoginWindow(local) { Owner = main }.ShowDialog() == true,
                async form => {
                    ((TextBox)TestSupport.Input(form, "t")).Text = "owner";
                    ((TextBox)TestSupport.Input(form, "c")).Text = Database.NewRecoveryCode();
                    ((PasswordBox)TestSupport.Input(form, "p")).Password = "NewPass406!";
                    // A freshly generated code does not match old and must be rejected.
                    await form.Save();
                    Assert(form.Message.Text.Contains("hatalı"), form.Message.Text);
                    ((TextBox)TestSupport.Input(form, "c")).Text = old;
                    await form.Save();
                    Assert(!form.IsVisible, form.Message.Text);
                });
            // The password reset through the dialog must now log in as admin.
            Assert(local.Login("owner", "NewPass406!").Admin, "UI doğrulama başarısız");
        }
        async Task ExistingUserSetup() {
            var local = new Database(Path.Combine(root, "existing-user-code"), true);
            // The store is set up with a null recovery code; this check asserts nothing, so it
            // passes unless something throws.
            local.Setup("Eski işletme", "owner", "OldPass406!", null);
            await Drive(() => new LoginWindow(local) { Owner = main }.ShowDialog() == true,
                async form => {
                    ((TextBox)TestSupport.Input(form, "t")).Text = "owner";
                    ((PasswordBox)TestSupport.Input(form, "p")).Password = "OtherPass406!";
                    await form.Save();
                });
        }
        // Checks run one after another, each awaited before the next.
        await Run("Uygulama açılışı", () => Go("İşletme"));
        await Run("İlk kurulum", Setup);
        await Run("Kurtarma ekranı", Recovery);
        await Run("İlk kurulum kurtarma kodu", ExistingUserSetup);
        // UiScreens receives Run and Shot, so its checks land in the same results list and failure
        // count.
        await UiScreens(main, db, root, Run, Shot);
        File.WriteAllText(Path.Combine(root, "ui-tests.json"), JsonSerializer.Serialize(new { Passed = failures == 0, Tests = tests }, new JsonSerializerOptions { WriteIndented = true }));
        // Returns 1 if any recorded check failed, otherwise 0.
        return failures == 0 ? 0 : 1;
    }
}
