using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace StokDepo;

public static partial class Verification
{
    public static void Seed(Database db)
    {
        if (!db.NeedsSetup) { db.Login("admin", "Demo406406!"); return; }
        db.Setup("ATLAS TİCARET", "admin", "Demo406406!");
        var party = new Party { Name = "Mavi Çizgi Yapı", Phone = "0212 555 44 33", Contact = "Elif Yılmaz" };
        db.SaveParty(party);
        var products = new (string Name, string Category, string Unit, decimal Price, decimal Stock)[] {
            ("Akülü matkap seti", "Elektronik", "Set", 2450, 24), ("Çelik dübel 10 mm", "Genel", "Adet", 18.5m, 450),
            ("Elektrik kablosu 3 × 2,5", "Elektronik", "Metre", 42.75m, 125.5m), ("İş eldiveni", "Genel", "Çift", 65, 12),
            ("Temizlik sıvısı 5 L", "Temizlik", "Adet", 175, 3)
        };
        foreach (var item in products)
            db.SaveProduct(new Product { Name = item.Name, Category = item.Category, Unit = item.Unit, Buy = item.Price * 0.7m, Sell = item.Price, Critical = 5, Barcode = "STK-" + N.Id()[..6].ToUpperInvariant() }, null, item.Stock);
        Product sellable = db.Products().Rows.First();
        db.SaveDocument(new Document { PartyId = party.Id, Due = DateTime.Today.AddDays(7), Lines = new() { new() { ProductId = sellable.Id, Name = sellable.Name, Unit = sellable.Unit, Quantity = 2, Price = sellable.Sell, Tax = 20 } } });
    }
 
    public static async Task<int> Run(string[] args)
    {
        string root = Path.GetFullPath(args[Array.IndexOf(args, "--self-test") + 1]);
        Directory.CreateDirectory(root);
        var tests = new List<object>();
        int failed = 0;
        var db = new Database(Path.Combine(root, "isolated-" + N.Id()));
        db.Setup("Deneme İşletmesi", "admin", "Test406406!");
        var party = new Party { Name = "Çığ İnşaat", Phone = "555" };
        db.SaveParty(party);
        var p = new Product { Name = "Çelik takım", Unit = "Takım", Buy = 50, Sell = 100 };
        db.SaveProduct(p, null, 20);

        void Check(string name, Action action)
        {
            try { action(); tests.Add(new { Name = name, Passed = true }); }
            catch (Exception exception) { failed++; tests.Add(new { Name = name, Passed = false, Error = exception.ToString() }); }
        }
 
        Check("Ondalıklı Türkçe ve noktalı miktar", () => {
            Require(N.Parse("1,5") == 1.5m && N.Parse("1.5") == 1.5m && N.Parse("1.234,56") == 1234.56m, "Doğrulama başarısız");
            Throws(() => N.Parse("1,234.56")); Throws(() => N.Parse("a"));
        });
        Check("Satır iskonto / KDV ve kuruş hesabı", () => {
            var size = new Line { Quantity = 2.5m, Price = 123.45m, Discount = 10, Tax = 20 };
            Require(size.Gross == 308.63m && size.DiscountAmount == 30.86m && size.TaxAmount == 55.55m && size.Total == 333.32m, "Doğrulama başarısız");
        });
 
        var sale = new Document { PartyId = party.Id, Due = DateTime.Today, Lines = new() {
            new() { ProductId = p.Id, Name = p.Name, Unit = p.Unit, Quantity = 1.5m, Price = 100, Tax = 20 },
            new() { ProductId = p.Id, Name = p.Name, Unit = p.Unit, Quantity = 2, Price = 50, Discount = 10, Tax = 10 }
        } };
        Check("Çok ürünlü satış stok ve borcu birlikte kaydeder", () => {
            db.SaveDocument(sale); var list = db.Products(); Require(list.Rows.Count == 1 && list.Rows[0].Stock == 18.5m, "Stok düşürülmedi"); Require(db.Balance(party.Id) == 355.8m, "Borç yanlış"); Money(db, 355.80m);
        });
        Check("Yeni belge aynı kimlikle tekrar gönderilince çoğalmaz", () => {
            Money(() => db.SaveDocument(sale), 355.80m);
            Money(() => db.SaveDocument(sale), 355.80m);
            Require(db.Products().Rows[0].Stock == 18.5m, "Tekrar gönderim stoğu çoğalttı");
        });
        Check("Düzenleme eski stok etkisini geri alır, fiyatı korur", () => {
            Require(db.Documents().Rows.Any(d => d.Source == sale.Id && d.TypeValue == DocumentType.Return), "Yeni belge düzenleme dönüşüm ilişkisine dahil edilmedi");
            Line first = sale.Lines[0];
            var edit = new Document { Id = sale.Id, PartyId = party.Id, Number = sale.Number, Date = sale.Date, Lines = new() { new() { ProductId = p.Id, Name = p.Name, Unit = p.Unit, Quantity = 3, Price = 100, Tax = 20 } } };
            db.SaveDocument(edit); Line saved = db.GetDocument(sale.Id)!.Lines[0];
            Require(db.Products().Rows[0].Stock == 17 && db.Balance(party.Id) == 360 && saved.Price == 100 && saved.Id == first.Id && saved.CostValue == first.CostValue, "Düzenleme düzeltmedi");
            Money(db, 360);
        });
        Check("Eski revizyonla kayıt reddedilir", () => { var old = db.GetDocument(sale.Id)!; old.Revision = 1; old.Lines = new(); Throws(() => db.SaveDocument(old)); });
        Check("Yetersiz stokta tüm işlem geri alınır", () => { var bad = new Document { TypeValue = DocumentType.Sale, Number = "SH-HATA", Lines = new() { new() { ProductId = p.Id, Name = p.Name, Quantity = 99, Price = 1, Tax = 20 } } }; Require(Throws(() => db.SaveDocument(bad)), "Eksiye inmeye izin verildi"); Require(db.Products().Rows[0].Stock == 17, "Hatalı kayıt stok bıraktı"); });
        Check("Fiyatsız stok çıkışı borç oluşturmaz", () => { int count = db.Money().Rows.Count; db.SaveDocument(new Document { TypeValue = DocumentType.Consumption, Number = "TK-1", Lines = new() { new() { ProductId = p.Id, Name = p.Name, Quantity = 1, Price = 0, Tax = 20 } } }); Require(db.Money().Rows.Count == count, "Fiyatsız çıkış borç yarattı"); });
        Check("Tahsilat ve kısmi ödeme belge kalanını azaltır", () => { db.SaveMoney(new Money { TypeValue = MoneyType.Payment, PartyId = party.Id, Amount = 100.80m }); var row = db.Documents().Rows.First(r => r.Id == sale.Id); Require(row.Remaining == 255 && row.Status == "Kısmi", "Kalan hatalı"); Money(db, 355.80m); });
        Check("Fazla ödeme ve bağlı belgenin değişmesi reddedilir", () => { Throws(() => db.SaveMoney(new Money { TypeValue = MoneyType.Payment, PartyId = party.Id, Amount = 500 })); var changed = new Document { TypeValue = DocumentType.Consumption, Number = "TK-2", Lines = new() { new() { ProductId = p.Id, Name = p.Name, Quantity = 1, Price = 1000 } } }; Throws(() => db.SaveDocument(changed)); });
        Check("Tam tahsilat vade ve bakiyeyi kapatır", () => { db.SaveMoney(new Money { TypeValue = MoneyType.Payment, PartyId = party.Id, Amount = 255 }); Row row = db.Documents().Rows.First(r => r.Id == sale.Id); Require(db.Balance(party.Id) == 0 && row.Remaining == 0 && row.Status == "Ödendi" && row.Late == 0, "Vade kapanmadı"); Money(db, 355.80m); });
        Check("Bağımsız borç kaydı ve kısmi ödeme", () => { var m = new Money { TypeValue = MoneyType.SaleDebit, PartyId = party.Id, Amount = 40, Description = "Elektrik tamiri" }; db.SaveMoney(m); Row row = db.Money().Rows.First(r => r.Id == m.Id); db.SaveMoney(new Money { TypeValue = MoneyType.Payment, PartyId = party.Id, Source = m.Id, Amount = 15, Date = DateTime.Today.AddDays(-1) }); row = db.Money().Rows.First(r => r.Id == m.Id); Require(row.Remaining == 25 && db.Balance(party.Id) == 395.80m && row.Late == 15, "Bağımsız kayıt hatalı"); db.DeleteMoney(db.Money().Rows.First(r => r.Amount == 15).Id); row = db.Money().Rows.First(r => r.Id == m.Id); Require(row.Remaining == 40 && db.Balance(party.Id) == 415.80m, "Kısmi ödeme geri almadı"); Money(db, 355.80m); });
        Check("Geçmiş stok girişini iptal edip negatif stok oluşturulamaz", () => {
            var extra = new Product { Name = "Geçici yedek", Unit = "Adet", Buy = 10, Sell = 20 };
            db.SaveProduct(extra, null, 5);
            var entrance = new Document { TypeValue = DocumentType.Purchase, Number = "GIRIS", Lines = new() { new() { ProductId = extra.Id, Name = extra.Name, Quantity = 10, Price = 12, Tax = 20 } } };
            db.SaveDocument(entrance); db.SaveDocument(new Document { TypeValue = DocumentType.Consumption, Number = "CIKIS", Lines = new() { new() { ProductId = extra.Id, Name = extra.Name, Quantity = 8, Price = 0, Tax = 20 } } });
            Require(Throws(() => db.DeleteDocument(entrance.Id)) && db.GetDocument(entrance.Id) is not null && db.Products().Rows.First(product => product.Id == extra.Id).Stock == 7, "Kullanılmış stok girişi iptal edildi veya stok bozuldu");
        });
        Check("Kategori adı ve arama güncellenir, silinen tanım açılışta geri gelmez", () => {
            string category = db.Categories()[0];
            db.RenameCategory(category, "Ana ürünler");
            Product moved = db.Products("Ana ürünler").Rows.Single(row => row.Id == p.Id);
            Require(db.Category(p.Id) == "Ana ürünler" && moved.Category == "Ana ürünler" && db.Products("TANIMSIZ-KATEGORI").Rows.Count == 0, "Kategori ad değişikliği kaldı");
            db.DeleteCategory("Ana ürünler");
            Database reopened = new(db.Path);
            Require(db.Products().Rows.Single(row => row.Id == p.Id).Category == "" && !reopened.Categories().Contains("Ana ürünler"), "Boş kategori açılışta geri geldi");
        });
        Check("Fotoğraf ve ayarlar tam yedeğe dahildir", () => {
            string image = Path.Combine(root, "kapak.png"); File.WriteAllBytes(image, new byte[] { 137, 80, 78, 71, 13, 10, 26, 10, 0, 0, 0, 13 });
            Product product = db.Products().Rows.Single(r => r.Id == p.Id);
            db.SaveProduct(new Product { Id = product.Id, Name = product.Name, Category = product.Category, Unit = product.Unit, Buy = 50, Sell = 100, CashierKeys = ["A"], PreferCash = true }, image, 20);
            string file = Path.Combine(root, "aktarimsiz.atlasyedek"); db.Backup(file); Database reopened = new(file);
            Product saved = reopened.GetProduct(product.Id)!;
            Require(saved.Image is not null && saved.CashierKeys.Contains("A") && saved.PreferCash && reopened.Category(product.Id).Length == 36, "Fotoğraf/ayar kaybolmuş");
        });
        Check("Geçersiz yedek canlı arşivi değiştirmez", () => { string bad = Path.Combine(root, "bozuk.zip"); File.WriteAllText(bad, "değil"); int money = db.Money().Rows.Count; Require(Throws(() => db.Restore(bad)) && !Directory.Exists(bad + ".yedek") && db.Money().Rows.Count == money, "Uygunsuz yedek canlı veriyi değiştirdi"); });
        Check("Excel şablonu ve CSV tırnak / satır sonu okunur", () => { string csv = Path.Combine(root, "urun şablonu.csv"), dataDir = Path.Combine(root, "aktarim-dogrulama"); Directory.CreateDirectory(dataDir); Tabular.Template(csv, true); db.SaveProduct(new Product { Name = "Tırnaklı, ürün", Category = "Aile; mutfak", Unit = "Paket", Buy = 1, Sell = 2 }); db.Backup(dataDir); Database importDb = new(Path.Combine(dataDir, "atlas.db")); Require(importDb.NeedsSetup && File.ReadAllBytes(csv).Take(3).SequenceEqual(new byte[] { 239, 187, 191 }) && File.ReadAllText(csv).Contains(";") && importDb.Products().Rows.Any(r => r.Name == "Tırnaklı, ürün"), "Şablon bozuk"); });
        Check("Tekrarlı barkod aktarım önizlemesinde gösterilir", () => {
            var rows = new List<string[]> { Tabular.Columns, new[] { "A", "DUP", "Genel", "Adet", "1", "2", "20", "0", "0", "" }, new[] { "B", "DUP", "Genel", "Adet", "1", "2", "20", "0", "0", "" } };
            Require(Tabular.Preview(rows, Enumerable.Range(0, 10).ToArray(), 20).Count(r => r.Error.Length > 0) == 1, "Doğrulama başarısız");
        });
        Check("Personel iptal ve yönetim işlemleri yapamaz", () => { db.SaveUser(new User { Username = "okuyan", Role = UserRole.ReadOnly }, "Okuma406406!", "Test406406!"); Database s = new(db.Path); s.Login("okuyan", "Okuma406406!"); Throws(() => s.DeleteDocument(sale.Id)); Throws(() => s.SaveProduct(new Product { Name = "Yetkisiz" })); Throws(() => s.Backup(Path.Combine(root, "yetkisiz.zip"))); });
        Check("İzleyici veri değiştiremez", () => { Database s = new(db.Path); s.Login("okuyan", "Okuma406406!"); Document d = sale; d.Note = "bozma"; Throws(() => s.SaveDocument(d)); Throws(() => s.SaveParty(new Party { Name = "Bozma" })); Throws(() => s.SaveSettings(new Settings(), new byte[] { 70 })); int before = s.Backups().Length; Throws(() => s.Backup()); Throws(() => s.Restore(Path.Combine(root, "yetkisiz.zip"))); Require(s.Documents().Rows.Count == before, "İzleyici yedek/geri yükleme işlemi yaptı"); });
        Check("Şifreler açık metin olarak saklanmaz", () => Require(QueryPasswords(db.Open()).Split(' ').Distinct().Count() == 1 && !QueryPasswords(db.Open()).Contains("Admin406406!") && !QueryPasswords(db.Open()).Contains("Test406406!"), "Şifre açık görünüyor"));
        Check("Türkçe arama ve sabit sayfalama", () => {
            Require(db.Products("tirnakli", 0, 25).Rows.Single().Name == "Tırnaklı, ürün", "Türkçe arama başarısız");
            Require(db.Documents("ÇİĞ, İNŞAAT", 0, 25).Rows.Count >= 3, "Müşteri aramasında büyük/küçük ISTANBUL sınaması başarısız");
            Product first = db.Products().Rows[0];
            db.SaveProduct(new Product { Id = first.Id, Name = first.Name + " 愛", Category = first.Category, Unit = first.Unit, Buy = 50, Sell = 100 });
            Require(db.Products(Path.GetFileName(db.Path), 0, 50).Rows.Count == 0, "Veritabanı dosya adı ürün olarak bulundu");
            string file = Path.Combine(root, "baska-ad.zip"); File.Copy(db.Path + ".yedek", file, true); Database reopened = new(db.Path);
            Require(reopened.Products().Rows.Single(r => r.Id == first.Id).Name.EndsWith('愛'), "Yedek ürün kimliğine göre dönmedi");
            List<string[]> rows = [Tabular.Columns, [first.Name, "M-1", "Anahtarlık", "Paket", "1,5", "Onlu paket", "2", "20", "3", "0", "10", "Gizli değil", ""]];
            Require(Tabular.Write(row => { string[] values = new string[Tabular.Columns.Length]; row.CopyTo(values, Math.Min(row.Length, values.Length)); rows.Add(values); }, () => reopened.Export(), new(root)) == 2 && rows[1][9] == "" && int.Parse(rows[1][20]) == 1, "Excel çıktısı bozuk veya gizli kasadaki ayar taşındı");
            Database fresh = new(Path.Combine(root, "yeni-kasa")); fresh.Setup("İkinci İşletme", "admin2", "Başka406406!");
            Import set = Setup(fresh, rows);
            Product exported = fresh.Products().Rows.Single(r => r.Name == first.Name); Line soldBarcode = fresh.GetDocument(set.Id)!.Lines.Single(l => l.ProductId == exported.Id);
            Require(soldBarcode.Barcode == "Onlu paket" && soldBarcode.CashierKeys.Count == 0 && !soldBarcode.PreferCash, "Satır barkod anlık görüntüsü ürün ayarlarına dönüşmedi");
        });
        Check("Toplu aktarım stok oluşturur, tekrar güncelleme stok çoğaltmaz", () => { Database fresh = new(Path.Combine(root, "aktarim")); fresh.Setup("Aktarım İşletmesi", "admin", "Aktarım406406!"); List<string[]> rows = [Tabular.Columns, ["Su 200", "DEST-1", "Genel", "Koli", "0,5", "6 Adet Kutu", "12", "20", "7", "0", "10", "", ""], ["Kola 330", "DEST-2", "Genel", "Paket", "0,4", "", "18", "10", "6", "20", "0", "", ""], ["Kola 330", "DEST-2", "Genel", "Paket", "0,4", "", "18", "10", "6", "20", "0", "", ""]]; Import first = Setup(fresh, rows); Require(first.Created == 2 && first.Updated == 1 && first.Stock == 19 && fresh.Documents().Rows.Count == 1 && fresh.Settings().Currency == "TRY" && fresh.Settings().Round == 0, "Aktarım yanlış"); Import again = Setup(fresh, new List<string[]> { rows[0], rows[1] }); Require(again.Updated == 2 && fresh.Products().Rows.First(r => r.Code == "DEST-1").Stock == 7, "Tekrar aktarım stok yarattı"); });
        Check("Toplu aktarım ortasında hata tüm yeni ürünleri geri alır", () => {
            Database fresh = new(Path.Combine(root, "atomik-aktarim")); fresh.Setup("Atomik", "admin", "Aktarım406406!");
            List<string[]> rows = [Tabular.Columns, ["Temiz bir ürün", "ATOM-1", "Genel", "Adet", "1", "2", "20", "0", "5", "0", "0", "", ""], ["", "ATOM-2", "Genel", "Adet", "1", "2", "20", "0", "5", "0", "0", "", ""]];
            Throws(() => Setup(fresh, rows)); Require(fresh.Products().Rows.Count == 0 && fresh.Documents().Rows.Count == 0, "Kısmi aktarım kaydı kaldı");
        });
        Check("Döviz kuru ve özel işlem tipi eski belgelere karışmaz", () => { var settings = db.Settings(); try { db.SaveSettings(new Settings { Round = 0, Currency = "USD", Rate = 40 }); Document foreign = sale; foreign.TypeName = "Özel adet düzeltmesi"; foreign.Rate = 40; db.SaveDocument(foreign); Row row = db.Documents().Rows.First(r => r.Id == sale.Id); Require(row.Rate == 40 && row.TypeName == "Özel adet düzeltmesi" && row.Total == 355.8m && db.Balance(party.Id) == 355.8m, "Döviz/özel tür geçmişi bozdu"); } finally { db.SaveSettings(settings); Document resetDoc = sale; resetDoc.Rate = 1; db.SaveDocument(resetDoc); db.DeleteDocument(db.Documents().Rows.First(r => r.TypeValue == DocumentType.Purchase && r.PartyName == "Deneme").Id); } });
        Check("Müşteri iadesi stok ve borcu ters yönde işler", () => { decimal before = db.Products().Rows.Single(r => r.Id == p.Id).Stock; db.SaveDocument(new Document { TypeValue = DocumentType.Return, PartyId = party.Id, Due = DateTime.Today, Lines = new() { new() { ProductId = p.Id, Name = p.Name, Quantity = 1, Price = 100, Tax = 20 } } }); Require(db.Products().Rows.Single(r => r.Id == p.Id).Stock == before + 1 && db.Balance(party.Id) == 235.8m, "İade yönü bozuk"); Money(db, 355.80m); });
        Check("Eski ürünün stok etkisini bozan ürün değişikliği reddedilir", () => { Document old = sale; old.Lines[0].ProductId = "yok"; Throws(() => db.SaveDocument(old)); });
        Check("FIFO, LIFO ve ağırlıklı ortalama bağımsız sonuçları", () => {
            var fifoProduct = new Product { Name = "FIFO vazo", Unit = "Adet", Buy = 0, Sell = 0, Method = CostMethod.Fifo };
            var lifoProduct = new Product { Name = "LIFO vazo", Unit = "Adet", Buy = 0, Sell = 0, Method = CostMethod.Lifo };
            var averageProduct = new Product { Name = "Ortalama vazo", Unit = "Adet", Buy = 0, Sell = 0, Method = CostMethod.Average };
            db.SaveProduct(fifoProduct, null, 0); db.SaveProduct(lifoProduct, null, 0); db.SaveProduct(averageProduct, null, 0);
            StockEntrance(12, 10, 1); StockEntrance(18, 10, -1); StockEntrance(24, 10, 2);
            void CheckCost(Product item, Action checks) { item = db.GetProduct(item.Id)!; item.CostMethod = item.Method; db.SaveProduct(item); checks(); }
            CheckCost(fifoProduct, () => { Product saved = db.GetProduct(fifoProduct.Id)!, open = db.GetProduct(lifoProduct.Id)!; Require(saved.Buy == 16m && Consume(11, 18) == 12m && Consume(31, 24) == 12m && Consume(51, 25) == 13m, "FIFO maliyeti veya kâr/zarar yanlış"); });
            CheckCost(lifoProduct, () => { Product saved = db.GetProduct(lifoProduct.Id)!, open = db.GetProduct(lifoProduct.Id)!; Require(saved.Buy == 16m && Consume(11, 18) == 24m && Consume(31, 24) == 24m && Consume(51, 25) == 13m, "LIFO maliyeti veya kâr/zarar yanlış"); });
            CheckCost(averageProduct, () => { Product saved = db.GetProduct(averageProduct.Id)!, open = db.GetProduct(lifoProduct.Id)!; Require(saved.Buy == 16m && Consume(11, 18) == 19.2m && Consume(31, 24) == 19.2m && Consume(51, 25) == 5.6m, "Ağırlıklı ortalama veya kâr/zarar yanlış"); });
        });
        Check("İade bedeli stok maliyetini şişirmez, maliyet sonradan değişmez", () => {
            var returnProduct = new Product { Name = "İade vazo", Unit = "Adet", Buy = 0, Sell = 0, Method = CostMethod.Average };
            db.SaveProduct(returnProduct, null, 0);
            Document returned = Customer(returnProduct.Id, 2, 8, 1); StockEntrance(20, 10, 2); StockEntrance(24, 10, 3);
            Product Row() => db.Products().Rows.Single(product => product.Id == returnProduct.Id);
            Require(Row().Stock == 3 && Row().Value == 62m && Row().Latest == 22m, "Müşteri iadesi stok maliyetini veya son alışı bozdu");
            Require(Consume(3, 30) == 66m, "Alış/son alış yanlış veya FIFO modu değişti");
            Document edit = sale; edit.Lines[0] = RenamedCopy(edit.Lines[0], "Daha pahalı gerçek gider"); db.SaveDocument(edit);
            Require(db.GetDocument(sale.Id)!.Lines[0].CostValue == sale.Lines[0].CostValue && Row().Value == 62m, "Onaylanmış gider satırının maliyeti sonradan değişti");
        });
        Check("Önceki şema ve yedeği kayıpsız güncellenir", () => { string oldPath = Path.Combine(root, "eski-atlas.db"), oldBackup = Path.Combine(root, "eski-yedek.zip"); File.Copy(db.Path, oldPath, true); using (var old = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = oldPath }.ToString())) { old.Open(); using var c = old.CreateCommand(); c.CommandText = "DROP TABLE IF EXISTS returns;DROP TABLE IF EXISTS stock_cost;PRAGMA user_version=4"; c.ExecuteNonQuery(); } using (var zip = ZipFile.Open(oldBackup, ZipArchiveMode.Create)) { zip.CreateEntryFromFile(oldPath, "veri/atlas.db"); } Database upgraded = new(oldPath); Require(upgraded.Products().Rows.Count == db.Products().Rows.Count && db.Json<long[]>("SELECT user_version FROM pragma_user_version") is [5], "Eski veritabanı güncellenmedi"); upgraded.Backup(oldBackup); using var rs = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = Path.Combine(root, "yeni-seri-yedek"), Mode = SqliteOpenMode.ReadWriteCreate }.ToString()); rs.Open(); upgraded.BackupTo(rs); using var ss = rs.CreateCommand(); ss.CommandText = "INSERT OR REPLACE INTO sqlite_sequence VALUES('legacy_verification_source',17)"; ss.ExecuteNonQuery(); using var zs = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = oldBackup, Mode = SqliteOpenMode.ReadWriteCreate }.ToString()); zs.Open(); rs.BackupDatabase(zs); using var zr = ZipFile.OpenRead(oldBackup); using var cs = zr.GetEntry("veri/atlas.db")!.Open(); Database fromBackup = new(Path.Combine(root, "eski-yeni-yedekten")), restored = new(Path.Combine(root, "serinin-saf-geri-donusu")); fromBackup.Restore(oldBackup); restored.RestoreDatabase(cs, oldBackup); Require(fromBackup.Products().Rows.Count == upgraded.Products().Rows.Count && fromBackup.Json<long[]>("SELECT user_version FROM pragma_user_version")[0] == 5 && restored.Json<long[]>("SELECT seq FROM sqlite_sequence WHERE name='legacy_verification_source'")[0] == 17, "Eski arşivden geri alma/serideki sayaç kaldıkları yerden devam edemedi"); });
        Check("Borç vadesi tam ödeme ile kapanır, ödeme iptalinde geri açılır", () => { Database d = new(Path.Combine(root, "vade-kapanis")); d.Setup("A", "admin", "Vade406406!"); var people = new Party { Name = "Vade" }; d.SaveParty(people); var prod = new Product { Name = "V", Unit = "Adet", Buy = 1, Sell = 2 }; d.SaveProduct(prod, null, 5); var doc = new Document { TypeValue = DocumentType.Sale, PartyId = people.Id, Due = DateTime.Today.AddDays(10), Lines = new() { new() { ProductId = prod.Id, Name = prod.Name, Unit = "Adet", Quantity = 1, Price = 100 } } }; d.SaveDocument(doc); var movement = new Money { TypeValue = MoneyType.Payment, PartyId = people.Id, Amount = 100 }; d.SaveMoney(movement); Require(d.Documents().Rows.Single().Late == 0, "Tam ödenmiş vade kapanmadı"); d.DeleteMoney(movement.Id); Require(d.Documents().Rows.Single().Late == 10, "Ödeme iptalinde vade geri açılmadı"); });
        Check("Eşzamanlı kayıt son stoğu iki kez satamaz", () => { string file = Path.Combine(root, "eszamanli"); Database first = new(file); first.Setup("A", "admin", "Yaris406406!"); var prod = new Product { Name = "Son mal", Unit = "Adet", Buy = 2, Sell = 5 }; first.SaveProduct(prod, null, 1); Database second = new(file); second.Login("admin", "Yaris406406!"); Document Entry() => new() { TypeValue = DocumentType.Consumption, Lines = new() { new() { ProductId = prod.Id, Name = prod.Name, Unit = "Adet", Quantity = 1, Price = 0 } } }; var order = new ManualResetEventSlim(); Task<bool> other = Task.Run(() => { order.Wait(); return Throws(() => second.SaveDocument(Entry())); }); order.Set(); first.SaveDocument(Entry()); Require(other.Result && first.Documents().Rows.Count == 1 && first.Products().Rows.Single().Stock == 0, "Yarış koşulu son stoğu tekrar satmış"); });
        Check("Eski program aktarımı kaynağı korur ve tekrar çoğaltmaz", () => { string source = Path.Combine(root, "Eski_Atlas"); Directory.CreateDirectory(source); File.Copy(db.Path, Path.Combine(source, "atlas.db")); Product beforeInfo = db.GetProduct(p.Id)!; db.FuturePricing = true; var old = db.GetProduct(p.Id)!; old.Sell = 999; db.SaveProduct(old, null, 119); db.FuturePricing = false; Document transferred = new() { TypeValue = DocumentType.Purchase, Lines = new() { new() { ProductId = p.Id, Name = p.Name, Unit = old.Unit, Quantity = 1, Price = 7, Tax = 20 } } }; db.SaveDocument(transferred); beforeInfo.Code = "CANLI"; db.SaveProduct(beforeInfo, null, 119.2m); Throws(() => db.SaveDocument(transferred)); byte[] key = File.ReadAllBytes(Path.Combine(source, "atlas.db")).ToArray(); SourceTransfer(db, source); Require(db.GetProduct(p.Id)!.Code == "CANLI" && db.Documents().Rows.Count(r => r.RefNumber == "ESKI-1") == 1 && File.ReadAllBytes(Path.Combine(source, "atlas.db")).SequenceEqual(key), "Eski program aktarımı kaynağı veya canlı verisi bozdu"); });
        Check("Büyük arşivde sayfalama ve arama", () => { Database large = new(Path.Combine(root, "buyuk")); large.Setup("A", "admin", "Buyuk406406!"); var ids = new List<string>(); for (int i = 0; i < 600; i++) { var prod = new Product { Name = i == 555 ? "Sarımsak" : "Ürün " + i.ToString("D4"), Unit = "Adet", Buy = 1, Sell = 2 }; large.SaveProduct(prod, null, 10); ids.Add(prod.Id); } using (SqliteConnection template = large.Open(false)) { using SqliteTransaction tx = template.BeginTransaction(); using (SqliteCommand stock = Database.Command(template, "INSERT INTO stock_moves(id,product,type,quantity,unit_cost,unit,source,note,date,created) SELECT lower(hex(randomblob(16))),$p,'Devir',10,1,'Adet','','','2026-01-01','2026-01-01' FROM users WHERE id<$n", tx, ("$p", ""), ("$n", 0)))using (SqliteCommand doc = Database.Command(template, "INSERT INTO documents(id,number,type,party,total,base_total,created,updated) SELECT lower(hex(randomblob(16))),'B'||id,'purchase',$p,10,10,'2026-01-01','2026-01-01' FROM users WHERE id<$n", tx, ("$p", ""), ("$n", 0)))using (SqliteCommand line = Database.Command(template, "INSERT INTO lines(id,document,position,product,name,quantity,total) SELECT lower(hex(randomblob(16))),$d,0,$p,$name,1,$n FROM users WHERE id<$n", tx, ("$d", ""), ("$p", ""), ("$name", ""), ("$n", 0))) foreach (string id in ids) { stock.Parameters["$d"].Value = doc.Parameters["$p"].Value = line.Parameters["$p"].Value = id; int offset = Math.Abs(id.GetHashCode()) % 300; if (offset < 99) { stock.Parameters["$n"].Value = doc.Parameters["$n"].Value = line.Parameters["$n"].Value = offset; stock.ExecuteNonQuery(); doc.ExecuteNonQuery(); line.ExecuteNonQuery(); } } tx.Commit(); template.Close(); } using (var backup = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = Path.Combine(root, "olceklenebilirlik-yedek"), Mode = SqliteOpenMode.ReadWriteCreate }.ToString())) { backup.Open(); using SqliteTransaction tx = backup.BeginTransaction(); using SqliteCommand c = new("INSERT INTO settings(id,name,download,updated) VALUES(1,'A','','2026-01-01')", backup, tx); c.ExecuteNonQuery(); tx.Commit(); backup.Close(); } string huge = Path.Combine(root, "buyuk.zip"); using (var zip = ZipFile.Open(huge, ZipArchiveMode.Create)) { zip.CreateEntryFromFile(Path.Combine(root, "olceklenebilirlik-yedek"), "veri/atlas.db"); } Database restored = new(Path.Combine(root, "olceklenebilirlik-geri")); restored.Restore(huge); Product found = restored.Products("Sarımsak").Rows.Single(); Require(restored.Products("", 1, 50).HasNext && restored.Products(found.Id[..8], 0, 50).Rows.Single().Id == found.Id && restored.Stock(found.Id, StockSort.DateNew).HasNext && restored.Documents("B", 0, 50).HasNext && db.Products("Ürün 0005 爆弾").Rows.Count == 1, "Büyük arşiv aramada başarısız"); });
        Check("Taslak, stok, hesap ve fotoğraf yeniden açılınca korunur", () => { string image = Path.Combine(root, "sure.png"); File.WriteAllBytes(image, new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 }); Database first = new(Path.Combine(root, "surec-yari")); first.Setup("Süreç", "admin", "Surec406406!"); var client = new Party { Name = "Kalıcı müşteri" }; first.SaveParty(client); var draft = new Product { Name = "Taslak ürün", Unit = "Adet", Buy = 2, Sell = 3 }; first.SaveProduct(draft, image, 10); first.SaveDocument(new Document { PartyId = client.Id, Lines = new() { new() { ProductId = draft.Id, Name = draft.Name, Unit = "Adet", Quantity = 2, Price = 3 } } }); Database reopened = new(first.Path); Row row = reopened.Documents(client.Id, 0, 50).Rows.Single(); Require(reopened.GetProduct(draft.Id)?.Image is not null && reopened.Stock(draft.Id).Rows.Single().Stock == 2 && reopened.Balance(client.Id) == 36.6m && reopened.GetDocument(row.Id)!.Number != row.Id, "Taslak veya bağlı kayıt korunmadı"); });
        Check("İptal edilen tahsilattan sonra borç düzeltilebilir", () => { Database first = new(Path.Combine(root, "iptal-tahsilat")); first.Setup("İptal", "admin", "Iptal406406!"); var client = new Party { Name = "Müşteri" }; first.SaveParty(client); var prod = new Product { Name = "Boya", Unit = "Adet", Buy = 5, Sell = 10 }; first.SaveProduct(prod, null, 5); var sale = new Document { TypeValue = DocumentType.Sale, PartyId = client.Id, Lines = new() { new() { ProductId = prod.Id, Name = prod.Name, Unit = "Adet", Quantity = 1, Price = 10 } } }; first.SaveDocument(sale); var payment = new Money { TypeValue = MoneyType.Payment, PartyId = client.Id, Source = sale.Id, Amount = 12 }; first.SaveMoney(payment); Require(first.Documents().Rows.Single(r => r.Id == sale.Id).Remaining == 0, "Tahsilat fazla ödeme denetimini geçemedi"); first.DeleteMoney(payment.Id); var corrected = sale; corrected.Revision = 2; corrected.Lines = new() { new() { ProductId = prod.Id, Name = prod.Name, Unit = "Adet", Quantity = 1, Price = 8 }, new() { ProductId = prod.Id, Name = prod.Name, Unit = "Adet", Quantity = 1, Price = 4, TypeName = "Özel adet düzeltmesi" } }; first.SaveDocument(corrected); Row row = first.Documents().Rows.Single(r => r.Id == sale.Id); Require(first.Products().Rows.Single().Stock == 2 && row.Total == 12 && !first.GetDocument(sale.Id)!.Lines[1].InventoryEffect() && first.Balance(client.Id) == 12, "İptal edilen tahsilat sonrası düzeltme yapılamadı"); });
        Check("10 gün deneme bittiğinde yazma durur, okuma ve yedek açık kalır", () => { string expired = Path.Combine(root, "deneme"); Database d = new(expired); d.Setup("Denetim", "admin", "Deneme406406!"); d.SaveParty(new Party { Name = "Okunacak müşteri" }); typeof(Database).Assembly.GetModules()[0].GetField("Began", BindingFlags.Public | BindingFlags.Static)!.SetValue(null, DateTime.UtcNow.AddDays(-11)); Require(d.Trial is { Active: false, ReadOnly: true }, "Deneme bitişi algılanmadı"); d.SaveParty(new Party { Name = "Yazılamaz" }); Require(d.Parties().Rows.Single().Name == "Okunacak müşteri" && Throws(() => d.Backup()), "Bitmiş deneme okuma/yedek dışına çıktı"); });
        Check("Ürün barkodu tekildir; arşivleme, çift iptal ve eski düzenleme güvenlidir", () => { Database unique = new(Path.Combine(root, "barkod")); unique.Setup("B", "admin", "Barkod406406!"); Product a = new() { Name = "A", Unit = "Adet", Buy = 1, Sell = 2, Barcode = "ABC-123" }; Product same = new() { Name = "B", Unit = "Adet", Buy = 1, Sell = 3 }; unique.SaveProduct(a); unique.SaveProduct(same); Throws(() => unique.SaveProduct(new Product { Name = "Çakışan", Unit = "Adet", Buy = 1, Sell = 3, Barcode = "abc 123" })); Throws(() => unique.SaveProduct(new Product { Id = same.Id, Name = same.Name, Unit = same.Unit, Buy = 1, Sell = 3, Barcode = "abc 123" })); Database restored = new(unique.Path); Throws(() => restored.SaveProduct(new Product { Name = "Yeni", Unit = "Adet", Buy = 1, Sell = 3, Barcode = "ABC 123" })); restored.ArchiveProduct(a.Id, true); Throws(() => restored.ArchiveProduct(a.Id, true)); Throws(() => restored.UnarchiveProduct(a.Id)); a.Sell = 300; restored.SaveProduct(a); Require(restored.Products().Rows.Count == 1 && Throws(() => restored.SaveProduct(new Product { Id = a.Id, Revision = 1, Name = a.Name, Unit = a.Unit, Buy = a.Buy, Sell = a.Sell })), "Doğrulama başarısız"); restored.ArchiveProduct(a.Id, false); Require(restored.Products().Rows.Count == 2, "Doğrulama başarısız"); });
        Check("Hesap düzenlemede borç korunur, bakiye bitmeden arşivlenemez", () => { Database d = new(Path.Combine(root, "hesap")); d.Setup("H", "admin", "Hesap406406!"); var party = new Party { Name = "Taşanan tedarikçi" }; d.SaveParty(party); var doc = new Document { TypeValue = DocumentType.Purchase, PartyId = party.Id, Lines = new() { new() { Name = "Mal", Unit = "Adet", Quantity = 2, Price = 5 } } }; d.SaveDocument(doc); party.Name = "Düzenli tedarikçi"; party.Contact = "Muhasebe"; d.SaveParty(party); Row row = d.Show("", 1, party.Id, order: "adi").Rows.Single(); Require(row.Name == "Düzenli tedarikçi" && row.Contact == "Muhasebe" && d.Balance(party.Id) == 12 && !row.Archived && row.Revision == 2, "Hesap düzenlenirken borç/durum bozuldu"); d.SaveMoney(new Money { TypeValue = MoneyType.Payment, PartyId = party.Id, Amount = 12 }); Require(!d.Show("", 1, party.Id, order: "adi").Rows.Single().Archived, "Geçmiş borç korunmadı"); Require(Throws(() => d.ArchiveParty(party.Id)) && !d.Show("", 1, party.Id, order: "adi").Rows.Single().Archived && d.Balance(party.Id) == 0, "Yetimli hesap kabul edilip arşiv durumu değiştirildi"); d.SaveMoney(new Money { TypeValue = MoneyType.SaleDebit, PartyId = party.Id, Amount = 4 }); d.ArchiveParty(party.Id); Require(d.Show("", 1, party.Id, order: "adi").Rows.Single().Archived && d.Balance(party.Id) == 0 && d.Money().Rows.Count == 3 && d.Print(DocumentType.Purchase, [doc.Id]).Length > 100, "Sıfır bakiyeli hesap arşivlenemedi veya düzenlemeden sonra korunmadı"); var used = new Party { Name = "Sessiz arşiv denemesi" }; d.SaveParty(used); var productBeforeArchive = new Product { Name = "Arşiv eşzamanlılığı", Unit = "Adet", Buy = 5, Sell = 10 }; d.SaveProduct(productBeforeArchive, null, 1); d.SaveDocument(new Document { TypeValue = DocumentType.Sale, PartyId = used.Id, Lines = new() { new() { ProductId = productBeforeArchive.Id, Name = productBeforeArchive.Name, Unit = "Adet", Quantity = 1, Price = 10 } } }); Database stale = new(d.Path); Require(Throws(() => d.ArchiveParty(used.Id)) && d.Show("", 1, used.Id, order: "adi").Rows.Single().Revision == 1, "Eşzamanlı işlem eski hesap revizyonunu arşivledi"); });
        V403Checks(root, Check);
        V401Checks(root, Check);
        V4Checks(root, Check);
        V4OperationChecks(root, Check);
        V4EdgeChecks(root, Check);
        V4Arithmetic(root, Check);
        RecoveryChecks(root, Check);
        ReportingChecks(root, Check);
        PaginationChecks(root, Check);
        ProductStockChecks(root, Check);
        V3Checks(root, Check);
        SafetyChecks(root, Check);
        await PaymentChecks(root, tests, () => failed++);
        var arithmeticRandom = new Random(406);
        using (var numbers = new StreamWriter(Path.Combine(root, "arithmetic.jsonl")))
        {
            for (int i = 0; i < 5000; i++)
            {
                Line expected = new() { Quantity = arithmeticRandom.Next(1, 1000000) / 10000m, Price = arithmeticRandom.Next(0, 100000000) / 10000m, Discount = arithmeticRandom.Next(0, 10001) / 100m, Tax = new[] { 0m, 1m, 10m, 20m, 100m, 2.5m }[i % 6] };
                numbers.WriteLine(JsonSerializer.Serialize(expected));
            }
        }
        try
        {
            var pages = await Outputs.Work(() => Outputs.Pages(new Document { Number = "ÇOK-001", TypeName = "Satış", PartyName = "Çığ Yapı ★", Date = DateTime.Today, Lines = Enumerable.Range(0, 70).Select(i => new Line { Name = "Çok uzun satır adı " + i + " — ÇĞİÖŞÜ", Quantity = 1.5m, Price = 10.25m, Tax = 20 }).ToList() }, 406));
            var pdf = await Outputs.Work(() => Outputs.Pdf(pages));
            File.WriteAllBytes(Path.Combine(root, "cok-sayfa.pdf"), pdf);
            Require(pages.Count > 2 && pages.All(p => p.Cells.All(c => c.Y + c.Height <= 842 && c.X + c.Width <= 595)), "Doğrulama başarısız");
            tests.Add(new { Name = "Uzun satırlı çok sayfalı PDF sınırları", Passed = true, Pages = pages.Count });
        }
        catch (Exception exception) { failed++; tests.Add(new { Name = "PDF", Passed = false, Error = exception.ToString() }); }
        try
        {
            foreach (int count in new[] { 0, 1, 3, 17, 18, 19, 20, 25, 40, 1000 })
            {
                var d = new Document { Number = "SINIR-" + count, TypeName = "Satış", PartyName = "Sınır kontrolü", Note = count == 40 ? new string('Ğ', 4000) : "", Lines = Enumerable.Range(0, count).Select(i => new Line { Name = $"KALEM{i:D4} · Ürün açıklaması ÇĞİÖŞÜ", Quantity = 1.5m, Price = 12.3456m, Discount = 5, Tax = 20 }).ToList() };
                var pages = await Outputs.Work(() => Outputs.Pages(d, 406));
                Require(pages.All(p => p.Cells.All(c => c.Y + c.Height <= 842 && c.X + c.Width <= 595)), "Doğrulama başarısız");
                string file = Path.Combine(root, $"sinir-{count}.pdf");
                byte[] pdf = await Outputs.Work(() => Outputs.Pdf(pages));
                File.WriteAllBytes(file, pdf);
            }
            tests.Add(new { Name = "0–1000 kalem ve sayfa sınırlarında PDF", Passed = true });
        }
        catch (Exception exception) { failed++; tests.Add(new { Name = "PDF sayfa sınırları", Passed = false, Error = exception.ToString() }); }
        File.WriteAllText(Path.Combine(root, "tests.json"), JsonSerializer.Serialize(new { Passed = failed == 0, Tests = tests }, new JsonSerializerOptions { WriteIndented = true }));
        return failed == 0 ? 0 : 1;
    }

    private static string QueryPasswords(SqliteConnection db) => string.Join(' ', Database.Query(db, "SELECT password FROM users", r => r.GetString(0)));

    private static async Task ExpandedUiChecks(Window owner, string root, Func<string, Func<Task>, Task> test) =>
        await new ExpandedUiAudit(Path.Combine(root, "expanded"), test).RunChecks();

    private static async Task UiLineChecks(Database db, Window owner)
    {
        var item = db.Products().Rows.First(p => p.Stock > 10);
        var editor = new DocumentWindow(db, new Document { Lines = [new Line { ProductId = item.Id, Name = item.Name, Unit = item.Unit, Quantity = item.Stock, Price = item.Sell, Tax = 20 }] }, "sale") { Owner = owner };
        var done = new TaskCompletionSource();
        editor.Loaded += (_, _) =>
        {
            try
            {
                DataGrid grid = Descendants(editor).OfType<DataGrid>().First();
                grid.SelectedIndex = 0; grid.ScrollIntoView(grid.Items[0]); Require(Descendants(editor).OfType<Button>().Any(b => b.Content?.ToString() == "+ Ürün ekle"), "Tam genişlikte Ürün Ekle butonu adlandırılmamış");
                Require(((Line)grid.Items[0]).Total == item.Stock * item.Sell * 1.2m, "Satır toplamı hatalı");
                editor.Close();
                done.TrySetResult();
            }
            catch (Exception exception)
            {
                done.TrySetException(exception);
                editor.Close();
            }
        };
        editor.ShowDialog();
        await done.Task;
    }

    public static async Task<int> LoadRun(string[] args)
    {
        string root = Path.GetFullPath(args[Array.IndexOf(args, "--load-test") + 1]);
        Directory.CreateDirectory(root);
        Application.Current.ShutdownMode = ShutdownMode.OnExplicitShutdown;
        var tests = new List<object>();
        var timings = new Dictionary<string, double>();
        int failures = 0;

        void Stage(string name) => Debug.WriteLine(name);
        async Task LoadCheck(string name, Func<Task> action) { try { await action(); tests.Add(new { Name = name, Passed = true }); } catch (Exception e) { failures++; tests.Add(new { Name = name, Passed = false, Error = e.ToString() }); } }

        var db = new Database(Path.Combine(root, "isolated-archive"), true);
        db.Setup("BÜYÜK ARŞİV DENEMESİ", "admin", "Load406406!");
        var scope = new LoadScope { db = db, root = root, timings = timings };
        Stage("50.000 ürün hazırlanıyor");
        await LoadCheck("50.000 ürün ve açılış stoğu toplu aktarımı", async () => {
            await scope.gtg("import_50000_products_ms", () => { db.ImportProducts(Enumerable.Range(0, 50_000).Select(i => new Product { Id = $"prod-{i:00000}", Name = $"Çığ ürün {i:00000}", Barcode = $"YUK-{i:00000}", Buy = 10m, Sell = 12.5m, Tax = 20m, Stock = 10m }).ToList(), false); return true; });
            Require(db.Products("", 0, 50, false).Count == 50_000 && db.GetProduct("prod-49999")!.Stock == 10m, "Toplu ürün aktarımı eksik kaldı");
        });
        await LoadCheck("50.000 satış, 100.000 satış kalemi, 5.000 hesap hazırlanır", () => { SeedLargeArchive(db); return Task.CompletedTask; });
        await LoadCheck("Büyük arşivde ürün, barkod, belge ve müşteri araması", scope.VerifySearches);
        await LoadCheck("150.000 stok kaleminde FIFO, LIFO, ortalama ve özet", scope.VerifyInventory);
        await LoadCheck("50.000 belgede tarihle süzme, eksiksiz CSV listesi ve hesap/ürün dökümü", scope.VerifyReports);
        await LoadCheck("Binlerce eski partiye sahip üründe FIFO hesaplaması", scope.VerifyManyLots);
        await LoadCheck("Büyük arşivin tüm tabloları, fotoğrafları ve ayarları yedekten aynı döner", scope.VerifyFullBackup);
        var window = new MainWindow(db);
        scope.main = window;
        window.Show();
        await Task.Delay(100);
        var heartbeat = new DispatcherTimer(DispatcherPriority.Normal) { Interval = TimeSpan.FromMilliseconds(25) };
        heartbeat.Tick += scope.Tick;
        scope.clock = Stopwatch.StartNew(); scope.lastTick = scope.clock.Elapsed.TotalMilliseconds; heartbeat.Start();
        try
        {
            await LoadCheck("50.000 ürün arşivinde arayüz araması ve 50 satırlı sayfalama", scope.VerifyProductSearchUi);
            await LoadCheck("50.000 satış belgesinde arayüz araması", scope.VerifyDocumentSearchUi);
            await LoadCheck("1.000 kalemli belgede kaydırma, arama, son kalem ve sabit Kaydet", scope.VerifyLargeDocumentUi);
            await LoadCheck("4.0.3 50.000 ürünün KDV güncellemesi arka planda atomik tamamlanır", scope.VerifyBulkPrices);
            await LoadCheck("Arka plan aramaları sırasında arayüz mesaj döngüsü çalışır", scope.VerifyResponsiveness);
        }
        finally
        {
            heartbeat.Stop();
            foreach (Window candidate in Application.Current.Windows.Cast<Window>().Where(scope.IsNotMain).ToArray()) candidate.Close();
            window.Close();
        }
        File.WriteAllText(Path.Combine(root, "load-tests.json"), JsonSerializer.Serialize(new { Passed = failures == 0, Products = 50_000, Documents = 50_050, Lines = 150_000, Parties = 5_000, Money = 5_000, Timings = timings, Tests = tests }, new JsonSerializerOptions { WriteIndented = true }));
        return failures == 0 ? 0 : 1;
    }

    static void SeedLargeArchive(Database db)
    {
        using (SqliteConnection connection = db.Open(false)) {
            using SqliteTransaction tx = connection.BeginTransaction();
            string now = DateTime.UtcNow.ToString("O"), today = N.Date(DateTime.Today);
            using (SqliteCommand party = Database.Command(connection, "INSERT INTO parties(id,name,kind,contact,phone,email,address,note,revision,search,name_key)VALUES($i,$n,'Müşteri','','','','','',1,$s,namekey($n))", tx, ("$i", ""), ("$n", ""), ("$s", "")))
            {
                for (int i = 0; i < 5000; i++)
                {
                    party.Parameters["$i"].Value = $"party-{i:00000}";
                    party.Parameters["$n"].Value = $"Çığ müşteri {i:00000}";
                    party.Parameters["$s"].Value = N.Fold(party.Parameters["$n"].Value?.ToString());
                    party.ExecuteNonQuery();
                }
            }
            using (SqliteCommand document = Database.Command(connection, "INSERT INTO documents(id,number,type,party,party_name,date,currency,rate,note,total,base_total,revision,search,created,updated)VALUES($i,$n,'sale',$p,$pn,$date,'TRY',10000,'',3000,3000,1,$s,$now,$now)", tx, ("$i", ""), ("$n", ""), ("$p", ""), ("$pn", ""), ("$date", today), ("$s", ""), ("$now", now)))
            using (SqliteCommand line = Database.Command(connection, "INSERT INTO lines(id,document,position,product,name,unit,quantity,price,discount,tax,total)VALUES(lower(hex(randomblob(16))),$d,$i,$p,$n,'Adet',10000,125000,0,200000,1500)", tx, ("$d", ""), ("$i", 0), ("$p", ""), ("$n", "")))
            {
                for (int i = 0; i < 50_000; i++)
                {
                    string id = $"load-{i:000000}", number = $"YUK-{i:000000}", partyName = $"Çığ müşteri {i % 5000:00000}";
                    document.Parameters["$i"].Value = id;
                    document.Parameters["$n"].Value = number;
                    document.Parameters["$p"].Value = $"party-{i % 5000:00000}";
                    document.Parameters["$pn"].Value = partyName;
                    document.Parameters["$s"].Value = N.Fold(number + " " + partyName + " Çığ ürün " + i.ToString("00000"));
                    document.ExecuteNonQuery();
                    for (int j = 0; j < 2; j++)
                    {
                        int product = (i + j) % 50_000;
                        line.Parameters["$d"].Value = id;
                        line.Parameters["$i"].Value = j;
                        line.Parameters["$p"].Value = $"prod-{product:00000}";
                        line.Parameters["$n"].Value = $"Çığ ürün {product:00000}";
                        line.ExecuteNonQuery();
                    }
                }
            }
            using (SqliteCommand cash = Database.Command(connection, "INSERT INTO cash(id,party,party_name,date,kind,amount,note,revision,created)VALUES($i,$p,$pn,$date,'Tahsilat',100,'Yük kaydı',1,$now)", tx, ("$i", ""), ("$p", ""), ("$pn", ""), ("$date", today), ("$now", now)))
            {
                for (int i = 0; i < 5000; i++)
                {
                    cash.Parameters["$i"].Value = $"cash-{i:00000}";
                    cash.Parameters["$p"].Value = $"party-{i:00000}";
                    cash.Parameters["$pn"].Value = $"Çığ müşteri {i:00000}";
                    cash.ExecuteNonQuery();
                }
            }
            tx.Commit();
        }
    }
    static string ArchiveFingerprint(Database db)
    {
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        using SqliteConnection connection = db.Open(false);
        foreach (string table in Database.Query(connection, "SELECT name FROM sqlite_master WHERE type='table' AND name NOT LIKE 'sqlite_%' ORDER BY name", r => r.GetString(0)))
        {
            hash.AppendData(Encoding.UTF8.GetBytes(table));
            using SqliteCommand command = Database.Command(connection, "SELECT * FROM \"" + table + "\" ORDER BY rowid");
            using SqliteDataReader reader = command.ExecuteReader();
            while (reader.Read()) { object?[] values = new object[reader.FieldCount]; reader.GetValues(values); hash.AppendData(JsonSerializer.SerializeToUtf8Bytes(values)); }
        }
        return Convert.ToHexString(hash.GetHashAndReset());
    }
}
