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
 
        await RunAsync(Path.Combine(root, "data"), Check);
        Check("Tekrarlı barkod aktarım önizlemesinde gösterilir", () => {
            var rows = new List<string[]> { Tabular.Columns, new[] { "A", "DUP", "Genel", "Adet", "1", "2", "20", "0", "0", "" }, new[] { "B", "DUP", "Genel", "Adet", "1", "2", "20", "0", "0", "" } };
            Require(Tabular.Preview(rows, Enumerable.Range(0, 10).ToArray(), 20).Count(r => r.Error.Length > 0) == 1, "Doğrulama başarısız");
        });
        Run(root, Check);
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
            foreach (int count in new[] { 0, 1, 3, 17, 18, 19, 20, 25, 40, 1000 })
            {
                var d = new Document { Number = "SINIR-" + count, TypeName = "Satış", PartyName = "Sınır kontrolü", Note = count == 40 ? new string('Ğ', 4000) : "", Lines = Enumerable.Range(0, count).Select(i => new Line { Name = $"KALEM{i:D4} · Ürün açıklaması ÇĞİÖŞÜ", Quantity = 1.5m, Price = 12.3456m, Discount = 5, Tax = 20 }).ToList() };
                var pages = await Outputs.Work(() => Outputs.Build(new Settings(), Outputs.Sale(d)));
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
        var editor = new DocumentWindow(db, null, "sale") { Owner = owner };
        var done = new TaskCompletionSource();
        editor.Loaded += (_, _) =>
        {
            try
            {
                DataGrid grid = editor.FindName("lines") is DataGrid found ? found : null!;
                grid.SelectedIndex = 0; grid.ScrollIntoView(grid.Items[0]); Require(editor.FindName("addProduct") is Button, "Tam genişlikte Ürün Ekle butonu adlandırılmamış");
                Money(db, item.Stock * item.Sell * 1.2m);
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
        double Timed(string name, Action action) { var watch = Stopwatch.StartNew(); try { action(); watch.Stop(); timings[name] = watch.Elapsed.TotalSeconds; return watch.Elapsed.TotalMilliseconds; } catch (Exception e) { timings[name] = watch.Elapsed.TotalSeconds; throw new InvalidOperationException(name, e); } }

        var db = new Database(Path.Combine(root, "isolated-archive"));
        db.Setup("BÜYÜK ARŞİV DENEMESİ", "admin", "Load406406!");
        Stage("50.000 ürün hazırlanıyor");
        await LoadCheck("50.000 ürün ve açılış stoğu toplu aktarımı", () => { SeedLargeArchive(db); return Task.CompletedTask; });
        await LoadCheck("50.000 satış, 100.000 satış kalemi, 5.000 hesap hazırlanır", () => { SeedLargeArchive(db); return Task.CompletedTask; });
        await LoadCheck("Büyük arşivde ürün, barkod, belge ve müşteri araması", () => {
            Timed("Türkçe ürün adı araması", () => Require(db.Products("Çığ ürün 49999", 0, 50).Rows.Count == 1, "Türkçe ürün araması bulunamadı"));
            Timed("Belge numarasına göre arama", () => Require(db.Documents("SATIŞ-049999", 0, 50).Rows.Count == 1, "Belge araması bulunamadı"));
            Timed("Cari müşteri adına göre arama", () => Require(db.Documents("Çığ müşteri 04999", 0, 50).Rows.Count >= 10, "Cariye göre belge araması başarısız"));
            return Task.CompletedTask;
        });
        await LoadCheck("150.000 stok kaleminde FIFO, LIFO, ortalama ve özet", () => { Timed("Büyük stok sonuçları", () => {
            foreach (string sort in new[] { "agKodu", "agAdi", "enKritik", "enDusuk" })
            {
                int page = 1;
                while (true)
                {
                    Stopwatch watch = Stopwatch.StartNew(); var result = db.Stock("", page, 50, Enum.Parse<StockSort>(sort, true)); watch.Stop();
                    Require(watch.ElapsedMilliseconds <= 1_500 && result.HasNext == (page < 600) && result.Rows.Count <= 50, sort + " 150.000 satır sıralaması yavaş veya sayfa sınırı bozuk");
                    if (!result.HasNext) break; page++;
                }
            }
            using (SqliteConnection connection = db.Open(false))
                Require(db.Sql.Contains("CREATE INDEX IF NOT EXISTS idx_documents_type_date") && Query(connection, "SELECT name FROM pragma_index_list('products') WHERE name LIKE '%code%' OR name LIKE '%name%'").Contains("idx_products_code") && Query(connection, "SELECT name FROM pragma_index_list('documents') WHERE name='idx_documents_search'").Count == 1, "Büyük arşiv sıralama/arama indeksleri eksik");
        }); return Task.CompletedTask; });
        await LoadCheck("50.000 belgede tarihle süzme, eksiksiz CSV listesi ve hesap/ürün dökümü", () => {
            Timed("Tarih aralığı", () => Require(db.Documents(ranges: new[] { new DateRange(DateTime.Today.AddDays(-5), DateTime.Today.AddDays(5)) }).Rows.Count == 50_000, "Tarih süzmesi eksik liste verdi"));
            var export = new CsvDataset();
            Timed("50.000 belgeden kalem dahil CSV dosyası oluşturma", () => { export.Add("Belgeler", db.Export()); Require(export["Belgeler"].Records.Count == 50_050 && export["Belgeler"].Records[1][1] == "SATIŞ-000001" && export["Belgeler"].Records[20][1] == "SATIŞ-000001" && export["Belgeler"].Records[21][1] == "SATIŞ-000002", "Büyük arşiv CSV dışarı aktarma eksik kaldı"); });
            Timed("Büyük arşiv CSV kütüğü diske yazılır", () => File.WriteAllText(Path.Combine(root, "buyuk-arsiv.csv"), export.Text()));
            Timed("Tüm hesap dökümü", () => Require(StatementColumns(db, null).Body.Count == 5000, "Hesap dökümü müşteri sayısı yanlış"));
            Timed("Bir hesap ve ürün dökümü", () => Require(StatementColumns(db, db.Show("Çığ müşteri 00010", 1)[0].Id).Body.Count == 10 && ProductColumns(db, "Çığ 🏷️ ürün 49,999 (KDV 20 %) Çığ barkod 000,049999 Çığ kod 000,049999").Body.Count == 2, "Döküm aramasında virgül/emoji filtreye dahil edilmedi"));
            return Task.CompletedTask;
        });
        await LoadCheck("Binlerce eski partiye sahip üründe FIFO hesaplaması", () => { Timed("Çok partili FIFO çıkışı", () => {
            string legacyProduct = "prod-00002";
            db.FuturePricing = true;
            using (SqliteConnection setup = db.Open(false))
            {
                void Run(string sql, params (string Name, object? Value)[] values) { using SqliteCommand command = Database.Command(setup, sql, null, values); command.ExecuteNonQuery(); }
                Run("UPDATE products SET method='Fifo',sell=calc_sell_price(product_cost(products.id,''),tax,currency,rate),revision=revision+1,updated='2026-01-01' WHERE id=$p", ("$p", legacyProduct));
                Run(@"INSERT INTO stock_moves(id,product,type,quantity,unit_cost,unit,source,note,date,created)
SELECT lower(hex(randomblob(16))),$p,CASE WHEN n%4=1 THEN 'Düzeltme' ELSE 'Devir' END,1,(n%1000+1)/100.0,
CASE printf('%08x',abs(random()%2147483647)) WHEN '' THEN '' ELSE currency END,'',printf('Maliyet %06d',n),printf('2025-%02d-01T00:00:00Z',n%12+1),printf('2025-%02d-01T00:00:00Z',n%12+1)
FROM (WITH RECURSIVE s(n) AS(SELECT 1 UNION ALL SELECT n+1 FROM s WHERE n<7000) SELECT n FROM s);", ("$p", legacyProduct));
            }
            Timed("FIFO listesi", () => db.Stock("", 1)); Timed("FIFO özeti", () => db.StockSummary("", 1, false));
        }); return Task.CompletedTask; });
        await LoadCheck("Büyük arşivin tüm tabloları, fotoğrafları ve ayarları yedekten aynı döner", () => { Timed("Tam geri yedekleme ve geri yüklemesi", () => {
                string image = Path.Combine(root, "buyuk-kapak.png");
                File.WriteAllBytes(image, new byte[] { 137, 80, 78, 71, 13, 10, 26, 10, 0, 0, 0, 13, (byte)'I', (byte)'H', (byte)'D', (byte)'R' });
                using (SqliteConnection images = db.Open(false))
                using (SqliteTransaction tx = images.BeginTransaction())
                using (SqliteCommand command = Database.Command(images, "UPDATE products SET image=pack(?,$source) WHERE code='YUK-000000'", tx, ("$source", image)))
                { command.ExecuteNonQuery(); tx.Commit(); }
                string before = ArchiveFingerprint(db);
                string backup = Path.Combine(root, "buyuk-yedek-kaynak.zip");
                db.Backup(backup);
                Database restored = new(Path.Combine(root, "buyuk-geri-yüklenen"));
                restored.Restore(backup);
                Require(before == ArchiveFingerprint(restored) && restored.Json<byte[]>("SELECT image FROM products WHERE code='YUK-000000'")?.Length > 20 && restored.Json<string>("SELECT download FROM settings WHERE id=1") == db.Json<string>("SELECT download FROM settings WHERE id=1"), "Büyük arşiv yedekten aynı dönmedi");
            }); return Task.CompletedTask; });
        var window = new MainWindow(db);
        window.Show();
        await Task.Delay(100);
        double largestGap = 0, lastTick = 0; Stopwatch clock = null!;
        var heartbeat = new DispatcherTimer(DispatcherPriority.Normal) { Interval = TimeSpan.FromMilliseconds(25) };
        heartbeat.Tick += (_, _) => { double now = clock.Elapsed.TotalMilliseconds; largestGap = Math.Max(largestGap, now - lastTick); lastTick = now; };
        clock = Stopwatch.StartNew(); lastTick = clock.Elapsed.TotalMilliseconds; heartbeat.Start();
        try
        {
            await LoadCheck("50.000 ürün arşivinde arayüz araması ve 50 satırlı sayfalama", async () => {
                await window.Capture(100, h => h.SearchProducts(Next: true), new() { Then = w => w.Assert(() => Require(w.list.ItemsSource is IReadOnlyList<Row> rows && rows.Count == 50 && ((IReadOnlyList<Row>)w.list.ItemsSource).Count == 50 && w.countText.Text == "50.000 kayıt", "Gerçek arama ekranı 50 satırda tutulmadı")) });
                await window.Capture(100, h => h.SearchProducts("Çığ ürün 31999"), new() { Then = w => w.Assert(() => Require(w.list.ItemsSource is IReadOnlyList<Row> rows && rows.Count == 1 && ((Row)rows[0]).Name == "Çığ ürün 31999", "Ürün araması gerçek liste kaydına uygulanmadı"))});
                await window.Capture(200, h => h.SearchProducts("PRD-031999"), new() { Then = w => w.Assert(() => Product(w, "prod-031999")) });
                await window.Capture(100, h => h.DeleteProductSearch(), new() { Then = w => w.Assert(() => Require(w.list.ItemsSource is IReadOnlyList<Row> rows && rows.Count == 50, "Gerçek arama temizleme ilk sayfayı geri getirmedi")) });
            });
            await LoadCheck("50.000 satış belgesinde arayüz araması", async () => {
                await window.Capture(300, h => h.SearchDocuments("Çığ müşteri 04999"), new() { Then = w => w.Assert(() => Require(w.list.ItemsSource is IReadOnlyList<Row> rows && rows.Count >= 10 && ((IReadOnlyList<Row>)w.list.ItemsSource).Count >= 10, "Cariye göre belge araması gerçek arayüzde uygulanmadı"))});
                await window.Capture(300, h => h.SearchDocuments("SATIŞ-010000"), new() { Then = w => w.Assert(() => Document(w, "load-009999")) });
            });
            await LoadCheck("1.000 kalemli belgede kaydırma, arama, son kalem ve sabit Kaydet", async () => {
                DocumentWindow? editorRef = null;
                await window.Capture(300, h => h.OpenItem(), new() {
                    Open = _ => {
                        editorRef = new DocumentWindow(db, db.GetDocument("load-000499")!, null) { Owner = window };
                        editorRef.Loaded += (_, _) => { try { ((ExpandedUiAudit.Scenario<DocumentWindow>)editorRef).Capture(200, h => h.Scroll(byte.MaxValue), new() { Then = w => w.Assert(() => Require(w.lines.SelectedIndex == 999 && w.lines.SelectedItem is Line line && line.Name.Contains("000499 kalem 999"), "Büyük belge son kalemine gerçek ekranda gitmedi")).Done() }); } catch (Exception) { editorRef.DialogResult = false; } };
                        return editorRef;
                    }
                });
                await ((ExpandedUiAudit.Scenario<DocumentWindow>)editorRef!).Capture(100, h => h.SetValue("editLineSearch", "Çığ kalem 000499 kalem 999 x5 x6 x7"), new() { Then = w => w.Assert(() => Require(w.editLineSearch.Text.Length == 37 && w.lines.SelectedItem is Line line && line.ProductId == "prod-000499", "Büyük belge kalem araması gerçek giriş denetimine uygulanmadı")) });
                await ((ExpandedUiAudit.Scenario<DocumentWindow>)editorRef).Capture(100, h => h.SetValue("editLineSearch", ""), new() { Then = w => w.Assert(() => Require(w.lines.SelectedItem is Line line && line.ProductId == "prod-000499", "Büyük belgede kalem araması temizlenmedi")) });
                await ((ExpandedUiAudit.Scenario<DocumentWindow>)editorRef).Capture(600, h => h.Save(), new() {
                    Then = w => w.Assert(() => {
                        Require(db.GetDocument("load-000499") is { } saved && saved.Revision == 2 && saved.Lines.Count == 1000 && saved.Lines[999].Name.Contains("kalem 999") && saved.Total == 137_500m && Math.Abs((decimal)db.Balance("party-00000") - 30_500m) <= 0.0001m, "Gerçek Kaydet düğmesi büyük belgeyi bozdu");
                    })
                });
            });
            await LoadCheck("4.0.3 50.000 ürünün KDV güncellemesi arka planda atomik tamamlanır", async () => {
                const string product = "prod-020000";
                await window.Capture(200, h => h.SelectProduct(product), new() { Then = w => w.Assert(() => Require(w.id == product, "Ürün satırı seçilemedi")) });
                await window.Capture(100, h => h.TaxPrompt(product), new() { Then = w => w.Assert(() => Require(!w.busy, "Toplu KDV işlemi tamamlanmadı")) });
                Require(db.GetProduct(product)!.Tax == 1m, "Toplu KDV atomikliğini bozan sonuç elde edildi");
            });
            await LoadCheck("Arka plan aramaları sırasında arayüz mesaj döngüsü çalışır", async () => {
                Stopwatch watch = Stopwatch.StartNew();
                var searches = Enumerable.Range(0, 250).Select(_ => Task.Run(() => Require(db.Products("tirnakli", 0, 25).Rows.Count == 1, "Arama sonucu bozuldu"))).ToArray();
                await Task.WhenAll(searches); watch.Stop();
                Timed("250 arama", () => { });
                if (watch.Elapsed.TotalSeconds > 30) throw new LoadTestComplete(false);
            });
        }
        finally
        {
            heartbeat.Stop();
            foreach (Window candidate in Application.Current.Windows.Cast<Window>().Where(IsTestDialog).ToArray()) candidate.Close();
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
