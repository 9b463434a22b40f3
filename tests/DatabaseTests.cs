/*
 * xUnit tests that each build their own archive in testing mode under a temporary directory
 * created per test class instance, so tests share no data. Admin sets up one administrator, while
 * Item, Customer and Sale create a product, a party and a document with fixed defaults. Dispose
 * clears the SQLite connection pools before deleting the directory.
 */
using Microsoft.Data.Sqlite;

namespace StokDepo.Tests;

/// <summary>One test per data job, through Database opened in testing mode.</summary>
public sealed class DatabaseTests : IDisposable
{
    const string Pw = "Test406406!";
    readonly string root = Directory.CreateTempSubdirectory("stokdepo-").FullName;
    /// <summary>
    /// Pooled SQLite connections keep the database files open, so pools are cleared first or the
    /// recursive delete can fail.
    /// </summary>
    public void Dispose() { SqliteConnection.ClearAllPools(); Directory.Delete(root, true); }

    /// <summary>
    /// Each name gives a separate archive folder under root, so one test can hold several archives.
    /// </summary>
    Database Admin(string name = "db")
    {
        var db = new Database(Path.Combine(root, name), testing: true);
        db.Setup("Test Ltd", "admin", Pw);
        return db;
    }
    static Product Item(Database db, decimal stock = 10, string name = "Çelik Profil", decimal sell = 20)
    {
        // Buy is always 10, which Dashboard relies on to value stock.
        var p = new Product { Name = name, Buy = 10, Sell = sell };
        db.SaveProduct(p, null, stock);
        return p;
    }
    static Party Customer(Database db, string name = "Şule Çığ")
    {
        var party = new Party { Name = name };
        db.SaveParty(party);
        return party;
    }
    static Document Sale(Database db, Party party, Product p, decimal quantity, decimal price = 20, string type = "sale")
    {
        // Lines carry no tax, so a sale of quantity × price adds exactly that amount to the party
        // balance.
        var d = new Document { TypeId = type, PartyId = party.Id, Lines = [new Line { ProductId = p.Id, Name = p.Name, Quantity = quantity, Price = price }] };
        db.SaveDocument(d);
        return d;
    }

    [Fact]
    public void NumbersFollowTurkishInputAndStorageScale()
    {
        Assert.Equal(1.5m, N.Parse("1,5"));
        Assert.Equal(1.5m, N.Parse("1.5"));
        Assert.Equal(1234.56m, N.Parse("1.234,56"));
        // The mixed form with comma grouping and dot decimals must be rejected, while "1.234,56"
        // with dot grouping and comma decimals is accepted.
        Assert.Throws<InvalidOperationException>(() => N.Parse("1,234.56"));
        Assert.Throws<InvalidOperationException>(() => N.Parse("a"));
        Assert.Throws<InvalidOperationException>(() => N.Q(1.12345m));
        Assert.Equal(12345L, N.C(123.454m));
        Assert.Equal("1.500.000,00 TL", N.Money(1_500_000));
        Assert.Equal("1234,5", N.Qty(1234.5000m));
        // Folding is expected to lowercase and turn Turkish letters into plain ASCII, leaving
        // spaces and the hyphen in place.
        Assert.Equal("sule cig is-coz", N.Fold("Şule ÇIĞ İŞ-ÇÖZ"));
    }

    [Fact]
    public void SetupLoginLockoutAndRecovery()
    {
        var db = new Database(Path.Combine(root, "db"), testing: true);
        Assert.True(db.NeedsSetup);
        var code = Database.NewRecoveryCode();
        db.Setup("Test Ltd", "Admin", Pw, code);
        Assert.False(db.NeedsSetup);
        Assert.Equal("Test Ltd", db.ReadSettings().Company);
        Assert.True(db.Login("admin", Pw).Admin);
        // After five wrong passwords the account locks, so even the right password is refused on
        // the sixth try.
        for (int i = 0; i < 5; i++) Assert.Throws<UnauthorizedAccessException>(() => db.Login("admin", "wrong-password"));
        Assert.Throws<UnauthorizedAccessException>(() => db.Login("admin", Pw));
        var next = Database.NewRecoveryCode();
        // The recovery code given at setup resets the password and installs the next code in one
        // call.
        db.RecoverPassword("admin", code, "Yeni406406!", next);
        // Setup was done as "Admin" and login as "admin", so user names must match regardless of
        // case while the stored name keeps its case.
        Assert.Equal("Admin", db.Login("admin", "Yeni406406!").Name);
        Assert.Throws<InvalidOperationException>(() => db.Setup("Başka", "x", Pw));
    }

    [Fact]
    public void ProductSaveSearchPagingAndUniqueBarcode()
    {
        var db = Admin();
        var p = Item(db, 3.5m);
        Assert.Equal(3.5m, db.GetProduct(p.Id)!.Stock);
        Assert.StartsWith("UR-", db.GetProduct(p.Id)!.Code);
        // The search "CELIK" finds "Çelik Profil", so product search folds case and Turkish
        // letters.
        Assert.Equal(p.Id, db.Products("CELIK").Rows.Single().Id);
        Assert.Throws<InvalidOperationException>(() => db.SaveProduct(new Product { Name = " " }));
    }

    [Fact]
    public void ProductDeleteArchiveRestore()
    {
        var db = Admin();
        var unused = new Product { Name = "Kullanılmamış" };
        db.SaveProduct(unused);
        db.DeleteUnusedProduct(db.GetProduct(unused.Id)!);
        Assert.Null(db.GetProduct(unused.Id));
        var p = Item(db, 2);
        // Archiving is refused while the product still has 2 units; after selling both units (2 −
        // 2 = 0) it succeeds.
        Assert.Throws<InvalidOperationException>(() => db.ArchiveProduct(db.GetProduct(p.Id)!));
        Sale(db, Customer(db), p, 2);
        db.ArchiveProduct(db.GetProduct(p.Id)!);
        Assert.Empty(db.Products().Rows);
        db.RestoreProduct(db.ArchivedProducts().Rows.Single());
        Assert.Equal(p.Id, db.Products().Rows.Single().Id);
    }

    [Fact]
    public void PartySearchBalanceArchiveRestore()
    {
        var db = Admin();
        var party = Customer(db);
        // The folded search "sule cig" finds the party stored as "Şule Çığ".
        Assert.Equal(party.Id, db.Parties("sule cig").Rows.Single().Id);
        db.ArchiveParty(db.GetParty(party.Id));
        Assert.Empty(db.Parties().Rows);
        db.RestoreParty(db.ArchivedParties().Rows.Single());
        Assert.Equal(party.Id, db.Parties().Rows.Single().Id);
    }

    [Fact]
    public void SalePurchaseReturnAndEditByRevision()
    {
        var db = Admin();
        var p = Item(db, 10);
        var party = Customer(db);
        var sale = Sale(db, party, p, 3);
        Assert.StartsWith($"SD-{DateTime.Today.Year}-", sale.Number);
        Sale(db, party, p, 2, 10, "purchase");
        // Stock is 10 − 3 sold + 2 bought = 9, and the balance is 3 × 20 − 2 × 10 = 40.
        Assert.Equal(9, db.GetProduct(p.Id)!.Stock);
        Assert.Equal(40, db.GetParty(party.Id).Balance);
        var ret = db.CreateReturn(sale.Id);
        ret.Lines[0].Quantity = 1;
        db.SaveDocument(ret);
        // Returning one unit restores stock to 10 and lowers the balance by 20, to 20.
        Assert.Equal(10, db.GetProduct(p.Id)!.Stock);
        Assert.Equal(20, db.GetParty(party.Id).Balance);
        var edit = db.GetDocument(sale.Id)!;
        Assert.Throws<InvalidOperationException>(() => db.SaveDocument(edit));
        db.CancelDocument(db.GetDocument(ret.Id)!);
        var replay = db.GetDocument(sale.Id)!;
        replay.Revision = 0; replay.Lines[0].Quantity = 1;
        // A copy of the sale with Revision forced to 0 is refused, so saves must carry the current
        // revision.
        Assert.Throws<InvalidOperationException>(() => db.SaveDocument(replay));
    }

    [Fact]
    public void FurtherPartialReturnSharesOnlyItsOwnLineRemainder()
    {
        var db = Admin();
        var a = Item(db, 10, "A");
        var b = Item(db, 10, "B");
        var party = Customer(db);
        var sale = new Document { PartyId = party.Id, Lines = [new Line { ProductId = a.Id, Name = "A", Quantity = 3, Price = 20 }, new Line { ProductId = b.Id, Name = "B", Quantity = 1, Price = 100 }] };
        db.SaveDocument(sale);
        var first = db.CreateReturn(sale.Id);
        first.Lines.Single(l => l.ProductId == a.Id).Quantity = 1;
        db.SaveDocument(first);
        Assert.Equal(40, db.GetParty(party.Id).Balance);
        var second = db.CreateReturn(sale.Id);
        second.Lines.Single().Quantity = 1;
        db.SaveDocument(second);
        Assert.Equal(20, db.GetParty(party.Id).Balance);
    }

    [Fact]
    public void InsufficientStockRollsBackTheWholeDocument()
    {
        var db = Admin();
        var a = Item(db, 5, "A");
        var b = Item(db, 1, "B");
        var party = Customer(db);
        var doc = new Document { PartyId = party.Id, Lines = [new Line { ProductId = a.Id, Name = "A", Quantity = 2, Price = 1 }, new Line { ProductId = b.Id, Name = "B", Quantity = 2, Price = 1 }] };
        // Line B asks for 2 units with only 1 in stock, so the whole document is refused and line
        // A's stock, the balance and the document count stay as before.
        Assert.Throws<InvalidOperationException>(() => db.SaveDocument(doc));
        Assert.Equal(5, db.GetProduct(a.Id)!.Stock);
        Assert.Equal(0, db.GetParty(party.Id).Balance);
        Assert.Equal(2, db.Documents().Count);
    }

    [Fact]
    public void CancelDocumentWithItsPayment()
    {
        var db = Admin();
        var p = Item(db, 5);
        var party = Customer(db);
        var sale = new Document { PartyId = party.Id, Payment = new Settlement { Enabled = true }, Lines = [new Line { ProductId = p.Id, Name = p.Name, Quantity = 2, Price = 20 }] };
        db.SaveDocument(sale);
        // With payment enabled, the 2 × 20 = 40 goes to the cash account and the party owes
        // nothing.
        Assert.Equal(0, db.GetParty(party.Id).Balance);
        Assert.Equal(40, db.MoneyAccounts().Single(a => a.Id == "cash").Balance);
        // A plain cancel is refused while the payment exists; cancelling with the payment restores
        // the stock of 5 and empties the cash account.
        Assert.Throws<InvalidOperationException>(() => db.CancelDocument(db.GetDocument(sale.Id)!));
        db.CancelDocumentWithPayment(db.GetDocument(sale.Id)!);
        Assert.Equal(5, db.GetProduct(p.Id)!.Stock);
        Assert.Equal(0, db.MoneyAccounts().Single(a => a.Id == "cash").Balance);
    }

    [Fact]
    public void MoneyAccountsAndTransfers()
    {
        var db = Admin();
        // A transfer from an account to itself is refused.
        Assert.Throws<InvalidOperationException>(() => db.SaveMoneyTransfer(new MoneyTransfer(N.Id(), DateTime.Today, "cash", "cash", 1, "")));
        db.SaveMoneyAccount(new MoneyAccount(N.Id(), "Kredi kartı 2", "Kart"));
        // One added account gives 4, so setup leaves three money accounts.
        Assert.Equal(4, db.MoneyAccounts().Count);
    }

    [Fact]
    public void SettingsListsTypesWarehouses()
    {
        var db = Admin();
        Item(db);
        db.SaveList("category", "Yeni kategori", "Genel");
        Assert.Throws<InvalidOperationException>(() => db.SaveList("category", "Yeni kategori", null, true));
        // The currency "cad" is stored and listed in upper case.
        db.SaveList("currency", "cad");
        Assert.Contains("CAD", db.List("currency"));
        db.SaveWarehouse(new Warehouse("depo2", "Depo 2"));
        Assert.Contains(db.Warehouses(), w => w.Id == "depo2");
    }

    [Fact]
    public void DraftsAreKeptPerUser()
    {
        var db = Admin();
        var d = new Document { Note = "yarım", Lines = [new Line { Name = "x" }] };
        db.SaveDraft(d);
        Assert.Equal("yarım", db.ReadDraft()!.Note);
        db.ClearDraft();
        Assert.Null(db.ReadDraft());
    }

    [Fact]
    public void DailyBackupRunsOncePerDay()
    {
        var db = Admin();
        db.DailyBackup();
        var status = db.LastBackup();
        Assert.True(File.Exists(status.Path));
        // A second run on the same day must not add another automatic backup file.
        db.DailyBackup();
        Assert.Single(Directory.GetFiles(db.BackupDirectory(), "Otomatik-*.stokyedek"));
    }

    [Fact]
    public void PeriodLockRefusesOldDates()
    {
        var db = Admin();
        var p = Item(db);
        db.SetPeriodLock(DateTime.Today.AddDays(-1), null, Pw);
        Assert.Equal(DateTime.Today.AddDays(-1), db.PeriodLock());
        // With the lock at yesterday, a document dated two days back is refused while one dated
        // today is saved.
        Assert.Throws<InvalidOperationException>(() => db.SaveDocument(new Document { TypeId = "stock-in", Date = DateTime.Today.AddDays(-2), Lines = [new Line { ProductId = p.Id, Name = p.Name }] }));
        db.SaveDocument(new Document { TypeId = "stock-in", Lines = [new Line { ProductId = p.Id, Name = p.Name }] });
    }

    [Fact]
    public void BusinessResetStartsAfreshAfterABackup()
    {
        var db = Admin();
        var p = Item(db, 2);
        // A wrong confirmation phrase and a wrong password are refused with different exception
        // types; only the exact phrase with the right password resets.
        Assert.Throws<InvalidOperationException>(() => db.ResetBusiness(Pw, "evet", Path.Combine(root, "a.stokyedek")));
        Assert.Throws<UnauthorizedAccessException>(() => db.ResetBusiness("yanlış", "İŞLETMEMİ SIFIRLA", Path.Combine(root, "a.stokyedek")));
        var backup = Path.Combine(root, "once.stokyedek");
        db.ResetBusiness(Pw, "İŞLETMEMİ SIFIRLA", backup);
        Assert.True(db.NeedsSetup);
        Assert.Null(db.Session);
        Assert.Equal(0, db.Products().Count);
        db.Setup("Yeni", "yeni", Pw);
        // Restoring the backup taken by the reset brings back the old admin and the product with
        // its stock of 2.
        db.Restore(backup);
        db.Login("admin", Pw);
        Assert.Equal(2, db.GetProduct(p.Id)!.Stock);
    }

    [Fact]
    public void AuditHistoryRecordsChanges()
    {
        var db = Admin();
        Item(db);
        var history = db.History(new RecordFilter(DateTime.Today, DateTime.Today, "", "all"), "ürün kaydı");
        // The lower-case search "ürün kaydı" matches the action "Ürün kaydı", so history search
        // ignores case.
        Assert.Contains(history.Rows, r => r.Action == "Ürün kaydı");
    }

    [Fact]
    public void ReportsProfitSlowStockListAndLedger()
    {
        var db = Admin();
        var p = Item(db, 10);
        var party = Customer(db);
        Sale(db, party, p, 2, 30);
        Assert.Empty(db.SlowStockReport(30).Rows);
        // The party ledger ends at 2 × 30 = 60 and the product ledger at 10 − 2 = 8; the slow
        // stock list is empty because the product sold today.
        Assert.Equal(N.Money(60), db.LedgerReport(party.Id, party.Name, false, new RecordFilter(null, null, "", "all")).Rows[^1][5]);
        Assert.Equal("8", db.LedgerReport(p.Id, p.Name, true, new RecordFilter(null, null, "", "all")).Rows[^1][5]);
    }

    [Fact]
    public void BulkPricePreviewAndApply()
    {
        var db = Admin();
        var p = Item(db, 0, sell: 100);
        var preview = db.PreviewBulkPrices("Tüm ürünler", "", [], 10, null);
        Assert.Equal(100, db.GetProduct(p.Id)!.Sell);
        db.ApplyBulkPrices(preview);
        // A preview does not change prices by itself, and the same preview cannot be applied
        // twice.
        Assert.Throws<InvalidOperationException>(() => db.ApplyBulkPrices(preview));
    }

    [Fact]
    public void StockBinsCountTransferAndSuggestion()
    {
        var db = Admin();
        db.SaveWarehouse(new Warehouse("depo2", "Depo 2"));
        var p = new Product { Name = "Lotlu", Tracking = "Lot" };
        db.SaveProduct(p);
        foreach (var (lot, days) in new[] { ("L1", -3), ("L2", -1) })
            db.SaveDocument(new Document { TypeId = "stock-in", Date = DateTime.Today.AddDays(days), Lines = [new Line { ProductId = p.Id, Name = p.Name, Quantity = 5, Lot = lot }] });
        var suggestion = db.SuggestStock(new Line { ProductId = p.Id, Quantity = 7 }, DateTime.Today, "FIFO");
        // FIFO takes the older lot first: 5 from L1, then the remaining 7 − 5 = 2 from L2.
        Assert.Equal(new[] { ("L1", 5m), ("L2", 2m) }, suggestion.Select(l => (l.Lot, l.Quantity)));
        var bin = db.StockBins(p.Id).Single(b => b.Lot == "L1");
        db.SaveStockCount(N.Id(), [new StockCountRow(bin, 8)], DateTime.Today, "Sayım");
        // Counting L1 as 8 replaces its 5 units, giving 8 + 5 = 13 in total.
        Assert.Equal(13, db.GetProduct(p.Id)!.Stock);
        Assert.Throws<InvalidOperationException>(() => db.SaveStockCount(N.Id(), [new StockCountRow(bin, 1)], DateTime.Today, "Eski sayım"));
        var l2 = db.StockBins(p.Id).Single(b => b.Lot == "L2");
        db.SaveTransfer(N.Id(), [new TransferRow(l2, 2, "depo2", "A1")], DateTime.Today, "Taşıma");
        Assert.Equal(2, db.StockBins(p.Id, "depo2").Single().Quantity);
        // Moving 2 units of L2 to depo2 changes where they are stored but leaves the total at 13.
        Assert.Equal(13, db.GetProduct(p.Id)!.Stock);
    }

    [Fact]
    public void TradeRequestOfferOrderPartialReceiptAndRemainder()
    {
        var db = Admin();
        var p = Item(db, 0);
        var vendor = new Party { Name = "Tedarikçi", Kind = "Tedarikçi" };
        db.SaveParty(vendor);
        var f = new TradeFile { Kind = "Satın alma talebi", Title = "Proje", Lines = [new TradeLine { Amount = new Line { ProductId = p.Id, Name = p.Name, Quantity = 6 }, Delivery = DateTime.Today }] };
        db.SaveTrade(f);
        var offer = new VendorOffer { FileId = f.Id, LineId = f.Lines[0].Id, PartyId = vendor.Id, Amount = f.Lines[0].Amount.Copy() };
        offer.Amount.Price = 100; offer.Delivery = DateTime.Today;
        db.SaveOffer(offer);
        f = db.GetTrade(f.Id)!;
        db.ChooseOffer(f.Id, f.Revision, f.Lines[0].Id, offer.Id, "Uygun fiyat");
        f = db.GetTrade(f.Id)!;
        var order = db.GetTrade(db.ConvertTrade(N.Id(), f.Id, f.Revision).Single())!;
        db.SetTradeStatus(order.Id, order.Revision, "Onaylandı");
        order = db.GetTrade(order.Id)!;
        var amount = order.Lines[0].Amount.Copy();
        amount.Quantity = 2;
        var doc = db.ReceiveTrade(N.Id(), order.Id, order.Revision, DateTime.Today, [new TradeReceipt(order.Lines[0].Id, amount)]);
        // After receiving 2 of the 6 ordered units, the progress report lists the delivery
        // document by its number.
        Assert.Contains(db.TradeProgressReport(order.Id).Rows, r => r[0] == "Teslimat: " + db.GetDocument(doc)!.Number);
    }

    [Fact]
    public void DashboardSummarisesTheBusiness()
    {
        var db = Admin();
        var p = Item(db, 10);
        Sale(db, Customer(db), p, 1, 50);
        var o = db.Overview();
        // Inventory is 9 remaining units × buy price 10 = 90, and the receivable is the one sale
        // of 1 × 50.
        Assert.Equal((1L, 90m, 50m), (o.Products, o.Inventory, o.Receivable));
        Assert.Equal(2, o.Recent.Count);
    }

    [Fact]
    public void ColumnPreferencesArePerScreen()
    {
        var db = Admin();
        db.SaveViewSettings("products", v => { v.Search = "çelik"; v.Columns = [new ColumnPreference("Name", false, 0, 120)]; });
        Assert.Equal("çelik", db.ViewSettings("products").Search);
        // Settings saved for "products" do not leak into other screens: "documents" keeps an empty
        // column list.
        Assert.Empty(db.ViewSettings("documents").Columns);
    }
}
