/*
 * Runs the application's self-test and load-test modes and writes their results as JSON files
 * under a folder given on the command line. Run executes checks one after another through a local
 * Check closure that shares a result list and a failure counter, so one failing check never stops
 * the rest, and turns the counter into a process exit code. LoadRun builds a separate archive with
 * tens of thousands of rows, times bulk work, then drives the main window while a heartbeat timer
 * runs. Seed prepares or opens a demo database, SeedLargeArchive bulk-inserts rows through raw
 * SQL, and ArchiveFingerprint hashes a database's full contents.
 */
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
    /// <summary>
    /// On a database that is already set up this only logs in as the demo admin. Otherwise it
    /// creates the company and admin, then adds one party, five products and one sale document that
    /// uses the first product row.
    /// </summary>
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
        // Buy price is 70% of the sell price, so 2450 gives 1715. The critical level is always 5,
        // and the tuple's stock goes in as the third argument of SaveProduct.
        foreach (var item in products)
            db.SaveProduct(new Product { Name = item.Name, Category = item.Category, Unit = item.Unit, Buy = item.Price * 0.7m, Sell = item.Price, Critical = 5, Barcode = "STK-" + N.Id()[..6].ToUpperInvariant() }, null, item.Stock);
        Product sellable = db.Products().Rows.First();
        // The sale uses 2 units at the product's sell price with 20% tax and falls due seven days
        // from today.
        db.SaveDocument(new Document { PartyId = party.Id, Due = DateTime.Today.AddDays(7), Lines = new() { new() { ProductId = sellable.Id, Name = sellable.Name, Unit = sellable.Unit, Quantity = 2, Price = sellable.Sell, Tax = 20 } } });
    }
 
    public static async Task<int> Run(string[] args)
    {
        // Reads the argument right after --self-test. When the flag is absent, IndexOf gives -1
        // and args[0] is read.
        string root = Path.GetFullPath(args[Array.IndexOf(args, "--self-test") + 1]);
        Directory.CreateDirectory(root);
        var tests = new List<object>();
        int failed = 0;

        // Catches every exception, so each check adds exactly one entry to tests, and a failed one
        // also raises failed and stores the full exception text.
        void Check(string name, Action action)
        {
            try { action(); tests.Add(new { Name = name, Passed = true }); }
            catch (Exception exception) { failed++; tests.Add(new { Name = name, Passed = false, Error = exception.ToString() }); }
        }
 
        Check("Ondalıklı Türkçe ve noktalı miktar", () => {
            // Both comma and dot must work as the decimal mark, and "1.234,56" must read as
            // Turkish grouping (1234.56). The English-style "1,234.56" and non-numeric text must
            // throw.
            Require(N.Parse("1,5") == 1.5m && N.Parse("1.5") == 1.5m && N.Parse("1.234,56") == 1234.56m, "Doğrulama başarısız");
            Throws(() => N.Parse("1,234.56")); Throws(() => N.Parse("a"));
        });
        Check("Satır iskonto / KDV ve kuruş hesabı", () => {
            var size = new Line { Quantity = 2.5m, Price = 123.45m, Discount = 10, Tax = 20 };
            // Worked example: 2.5 × 123.45 = 308.625, expected as 308.63. 10% of 308.63 = 30.863,
            // expected as 30.86. The remainder 277.77 taxed at 20% is 55.554, expected as 55.55.
            // 277.77 + 55.55 = 333.32.
            Require(size.Gross == 308.63m && size.DiscountAmount == 30.86m && size.TaxAmount == 55.55m && size.Total == 333.32m, "Doğrulama başarısız");
        });
 
        await RunAsync(Path.Combine(root, "data"), Check);
        Check("Tekrarlı barkod aktarım önizlemesinde gösterilir", () => {
            // A header row followed by two rows that share the barcode DUP. The preview gets the
            // identity column map 0–9, and exactly one of the two rows must come back with an
            // error.
            var rows = new List<string[]> { Tabular.Columns, new[] { "A", "DUP", "Genel", "Adet", "1", "2", "20", "0", "0", "" }, new[] { "B", "DUP", "Genel", "Adet", "1", "2", "20", "0", "0", "" } };
            Require(Tabular.Preview(rows, Enumerable.Range(0, 10).ToArray(), 20).Count(r => r.Error.Length > 0) == 1, "Doğrulama başarısız");
        });
        // Each group below gets the same root folder and the same Check, so its results join the
        // one list. PaymentChecks instead gets the list and a callback that raises the failure
        // count.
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
        // The fixed seed makes the 5000 lines of arithmetic.jsonl identical on every run. Quantity
        // ranges over 0.0001–99.9999, price over 0–9999.9999 and discount over 0–100.00, and tax
        // cycles through six rates by i % 6.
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
            // The counts cover an empty document, a single line, counts around 17–20 and 25, and
            // 1000 lines. At 40 lines the document also gets a 4000-character note.
            foreach (int count in new[] { 0, 1, 3, 17, 18, 19, 20, 25, 40, 1000 })
            {
                var d = new Document { Number = "SINIR-" + count, TypeName = "Satış", PartyName = "Sınır kontrolü", Note = count == 40 ? new string('Ğ', 4000) : "", Lines = Enumerable.Range(0, count).Select(i => new Line { Name = $"KALEM{i:D4} · Ürün açıklaması ÇĞİÖŞÜ", Quantity = 1.5m, Price = 12.3456m, Discount = 5, Tax = 20 }).ToList() };
                var pages = await Outputs.Work(() => Outputs.Build(new Settings(), Outputs.Sale(d)));
                // 595 × 842 points is an A4 page, so every cell of every page must end inside the
                // page.
                Require(pages.All(p => p.Cells.All(c => c.Y + c.Height <= 842 && c.X + c.Width <= 595)), "Doğrulama başarısız");
                string file = Path.Combine(root, $"sinir-{count}.pdf");
                byte[] pdf = await Outputs.Work(() => Outputs.Pdf(pages));
                File.WriteAllBytes(file, pdf);
            }
            // All counts share one try, so the first failure skips the remaining counts and
            // records a single failing entry under a different name.
            tests.Add(new { Name = "0–1000 kalem ve sayfa sınırlarında PDF", Passed = true });
        }
        catch (Exception exception) { failed++; tests.Add(new { Name = "PDF sayfa sınırları", Passed = false, Error = exception.ToString() }); }
        // Passed is true only when no check failed. The same condition gives exit code 0, and 1
        // otherwise.
        File.WriteAllText(Path.Combine(root, "tests.json"), JsonSerializer.Serialize(new { Passed = failed == 0, Tests = tests }, new JsonSerializerOptions { WriteIndented = true }));
        return failed == 0 ? 0 : 1;
    }

    /// <summary>
    /// Returns the password column of every user row, joined with spaces.
    /// </summary>
    private static string QueryPasswords(SqliteConnection db) => string.Join(' ', Database.Query(db, "SELECT password FROM users", r => r.GetString(0)));

    private static async Task ExpandedUiChecks(Window owner, string root, Func<string, Func<Task>, Task> test) =>
        await new ExpandedUiAudit(Path.Combine(root, "expanded"), test).RunChecks();

    /// <summary>
    /// Opens a sale editor whose single line uses the whole stock of the first product with more
    /// than 10 in stock. The checks run in the Loaded handler.
    /// </summary>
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
                // The expected total assumes no discount and 20% tax: quantity × price × 1.2.
                Require(((Line)grid.Items[0]).Total == item.Stock * item.Sell * 1.2m, "Satır toplamı hatalı");
                editor.Close();
                done.TrySetResult();
            }
            catch (Exception exception)
            {
                // The exception is stored before the window closes. ShowDialog returns only after
                // the close, so awaiting done rethrows it to the caller.
                done.TrySetException(exception);
                editor.Close();
            }
        };
        // ShowDialog blocks in a nested message loop until one of the handler's Close calls, so
        // done is already settled when the await below runs.
        editor.ShowDialog();
        await done.Task;
    }

    public static async Task<int> LoadRun(string[] args)
    {
        string root = Path.GetFullPath(args[Array.IndexOf(args, "--load-test") + 1]);
        Directory.CreateDirectory(root);
        // With explicit shutdown, closing the test windows later in this method does not end the
        // application.
        Application.Current.ShutdownMode = ShutdownMode.OnExplicitShutdown;
        var tests = new List<object>();
        var timings = new Dictionary<string, double>();
        int failures = 0;

        void Stage(string name) => Debug.WriteLine(name);
        async Task LoadCheck(string name, Func<Task> action) { try { await action(); tests.Add(new { Name = name, Passed = true }); } catch (Exception e) { failures++; tests.Add(new { Name = name, Passed = false, Error = e.ToString() }); } }

        // The archive lives in its own folder under root, so it is separate from the self-test
        // data.
        var db = new Database(Path.Combine(root, "isolated-archive"), true);
        db.Setup("BÜYÜK ARŞİV DENEMESİ", "admin", "Load406406!");
        var scope = new LoadScope { db = db, root = root, timings = timings };
        Stage("50.000 ürün hazırlanıyor");
        await LoadCheck("50.000 ürün ve açılış stoğu toplu aktarımı", async () => {
            // Product ids run prod-00000 to prod-49999. SeedLargeArchive later refers to them by
            // those exact ids, so it depends on this import.
            await scope.Timed("import_50000_products_ms", () => { db.ImportProducts(Enumerable.Range(0, 50_000).Select(i => new Product { Id = $"prod-{i:00000}", Name = $"Çığ ürün {i:00000}", Barcode = $"YUK-{i:00000}", Buy = 10m, Sell = 12.5m, Tax = 20m, Stock = 10m }).ToList(), false); return true; });
            // A 50-row request must still report a Count of 50,000, and the last product must keep
            // its opening stock of 10.
            Require(db.Products("", 0, 50, false).Count == 50_000 && db.GetProduct("prod-49999")!.Stock == 10m, "Toplu ürün aktarımı eksik kaldı");
        });
        // Every LoadCheck catches its own exception, so the data checks after this one still run
        // if seeding fails.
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
        // Clock and lastTick are set before Start, so they already hold values when the first tick
        // arrives.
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
            // ToArray takes a snapshot first, because closing a window changes
            // Application.Current.Windows while it is being enumerated.
            foreach (Window candidate in Application.Current.Windows.Cast<Window>().Where(scope.IsNotMain).ToArray()) candidate.Close();
            window.Close();
        }
        // The counts written here are literals, not values counted from the database.
        File.WriteAllText(Path.Combine(root, "load-tests.json"), JsonSerializer.Serialize(new { Passed = failures == 0, Products = 50_000, Documents = 50_050, Lines = 150_000, Parties = 5_000, Money = 5_000, Timings = timings, Tests = tests }, new JsonSerializerOptions { WriteIndented = true }));
        return failures == 0 ? 0 : 1;
    }

    static void SeedLargeArchive(Database db)
    {
        // All inserts share one connection and one transaction. If anything throws before Commit,
        // disposing the uncommitted transaction rolls back every row.
        using (SqliteConnection connection = db.Open(false)) {
            using SqliteTransaction tx = connection.BeginTransaction();
            string now = DateTime.UtcNow.ToString("O"), today = N.Date(DateTime.Today);
            // One parameterised command is reused for each row, and only the parameter values
            // change in the loop.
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
                    // Document i belongs to party i % 5000, so each of the 5000 parties gets 10
                    // documents. For example, document 5001 belongs to party-00001.
                    string id = $"load-{i:000000}", number = $"YUK-{i:000000}", partyName = $"Çığ müşteri {i % 5000:00000}";
                    document.Parameters["$i"].Value = id;
                    document.Parameters["$n"].Value = number;
                    document.Parameters["$p"].Value = $"party-{i % 5000:00000}";
                    document.Parameters["$pn"].Value = partyName;
                    document.Parameters["$s"].Value = N.Fold(number + " " + partyName + " Çığ ürün " + i.ToString("00000"));
                    document.ExecuteNonQuery();
                    for (int j = 0; j < 2; j++)
                    {
                        // Document i gets products i and i + 1, wrapping at 50,000, so document
                        // 49999 refers to prod-49999 and prod-00000.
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
                // Adds one receipt of 100 per party, using the same ids as the party loop.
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
        // The hash covers every table except the sqlite_ internal ones, in name order. Each table
        // contributes its name and then each row's values as a JSON array in rowid order.
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        using SqliteConnection connection = db.Open(false);
        foreach (string table in Database.Query(connection, "SELECT name FROM sqlite_master WHERE type='table' AND name NOT LIKE 'sqlite_%' ORDER BY name", r => r.GetString(0)))
        {
            hash.AppendData(Encoding.UTF8.GetBytes(table));
            using SqliteCommand command = Database.Command(connection, "SELECT * FROM \"" + table + "\" ORDER BY rowid");
            using SqliteDataReader reader = command.ExecuteReader();
            // A change in any value, any row order or any table name gives a different digest.
            while (reader.Read()) { object?[] values = new object[reader.FieldCount]; reader.GetValues(values); hash.AppendData(JsonSerializer.SerializeToUtf8Bytes(values)); }
        }
        // Returns the SHA-256 digest as uppercase hex.
        return Convert.ToHexString(hash.GetHashAndReset());
    }
}
