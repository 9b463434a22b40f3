/*
 * Runs two self-check suites against a throwaway database. RunSupportAsync builds a fixed
 * verification database, then tests the update check against bad server replies, the support
 * report's scrubbing, and a business reset that cannot write its backup. When both a main window
 * and a capture callback are given, it also resizes and opens real windows to check their layout,
 * and saves snapshots through the callback. RunAsync recreates a database under the given root and
 * runs a chain of business-rule tests on it. Those tests share one database and the `sale`
 * variable, so their order matters.
 */
#pragma warning disable CA2007, CA1806
using Microsoft.Data.Sqlite;
using System.Net;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using File = System.IO.File;
using IO = System.IO;

namespace StokDepo;

public static partial class Verification
{
    public static async Task RunSupportAsync(MainWindow? main = null, Window? owner = null, Action<Window, string>? capture = null)
    {
        // The folder is fixed and never cleared, so files from earlier runs stay in place. The
        // setup and checks below write into it again.
        string root = @"C:\StokDepoVerification\support-3.0.1";
        IO.Directory.CreateDirectory(root);
        Database db = new(root, true, null, null);
        db.Setup("Deneme İşletmesi", "admin", "Test406406!", null);
        CheckUpdates();
        CheckReport();
        {
            // A plain file is created at this path and then used as a folder in the backup path.
            // Writing reset.stokyedek under it cannot succeed, so ResetBusiness is handed to
            // Denied with a backup target that cannot be written.
            string obstacle = IO.Path.Combine(root, "reset-engel");
            File.WriteAllText(obstacle, "");
            Denied(() => db.ResetBusiness("Test406406!", "İŞLETMEMİ SIFIRLA", IO.Path.Combine(obstacle, "reset.stokyedek")));
        }
        // The window checks run only when both a main window and a capture callback are supplied;
        // owner may stay null.
        if (main is null || capture is null) return;
        await RunSupportScreensAsync(main, capture, db, owner);

        // The same fake transport is reused for every call, and only its reply changes between
        // calls. Each reply (an HTML page, a 65,000-character body, then an HTTP 302 Found status)
        // must give a result whose Checked is false.
        void CheckUpdates()
        {
            UpdateTransport transport = new();
            using UpdateService service = new(db.Root, transport);
            foreach (string body in new[] { "<html>Hata</html>", new string('x', 65_000) })
            {
                transport.Body = body;
                Require(!service.CheckAsync(true, null).GetAwaiter().GetResult().Checked, "3.0.1 kontrolü başarısız");
            }
            // The status is set after the loop, so this call still sends the 65,000-character
            // body, now with a redirect status.
            transport.Status = HttpStatusCode.Found;
            Require(!service.CheckAsync(true, null).GetAwaiter().GetResult().Checked, "3.0.1 kontrolü başarısız");
        }

        void CheckReport()
        {
            // EventRoot is shared static state. It is pointed at the test database for this block
            // and put back in the finally, so later code sees the earlier value.
            string savedRoot = SupportReport.EventRoot;
            try
            {
                SupportReport.EventRoot = db.Root;
                // The log holds a marker, an address and the word "Gizli"; the recorded exception
                // message carries the marker and the database root path. The report in the archive
                // must contain none of these, but must contain "Dosya işlemi" for the recorded
                // IOException.
                File.WriteAllText(IO.Path.Combine(db.Root, "hatalar.log"), "SIR-PASSWORD guvend@example.com Gizli firma");
                SupportReport.Record(new IO.IOException($"SIR-PASSWORD {db.Root}"));
                string text = SupportReport.Preview(db);
                string archive = IO.Path.Combine(root, "support.zip");
                SupportReport.Save(archive, text);
                using var zip = IO.Compression.ZipFile.OpenRead(archive);
                // The saved archive must hold exactly two entries, and one of them must be
                // teknik-rapor.json.
                Require(zip.Entries.Count == 2, "3.0.1 kontrolü başarısız");
                using var reader = new IO.StreamReader(zip.GetEntry("teknik-rapor.json")!.Open());
                string report = reader.ReadToEnd();
                Require(!report.Contains("Gizli") && !report.Contains("SIR-PASSWORD") && !report.Contains(db.Root) && report.Contains("Dosya işlemi"), "3.0.1 kontrolü başarısız");
            }
            finally { SupportReport.EventRoot = savedRoot; }
        }
    }

    /// <summary>
    /// The five dialog and window checks run one after another. Then the list-action buttons are
    /// checked for every pair of the five widths and two pages, which makes ten layout passes.
    /// </summary>
    static async Task RunSupportScreensAsync(MainWindow main, Action<Window, string> capture, Database db, Window? owner)
    {
        await CheckMainWindow();
        await CheckPeriodLock();
        await CheckReset();
        await CheckSupport();
        await CheckUpdate();
        foreach (double width in new[] { 820d, 960d, 1120d, 1280d, 1360d })
        foreach (string page in new[] { "Müşteriler ve tedarikçiler", "Ürünler" })
        {
            await CheckActions();

            async Task CheckActions()
            {
                (main.Width, main.Height) = (width, 640);
                // Navigate is a non-public instance method that returns a Task, so it is found and
                // called through reflection. If it is renamed, the null-forgiving operators make
                // this line throw.
                await (Task)typeof(MainWindow).GetMethod("Navigate", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(main, [page])!;
                // UpdateLayout and the short delay let the new page measure and arrange before
                // ActualWidth and ActualHeight are read.
                main.UpdateLayout(); await Task.Delay(30);
                WrapPanel actions = Descendants(main).OfType<WrapPanel>().Single(w => w.Name == "ListActions");
                Button[] buttons = [.. actions.Children.OfType<Button>()];
                RequireScreen(buttons.Length > 2, "3.0.1 ekran kontrolü başarısız");
                foreach (Button b in buttons)
                {
                    // Positions are taken relative to the ListActions panel. Each button must be
                    // 36 high and stay inside the panel's width, with 1 pixel of slack. Its top
                    // must also sit on a 44-unit row grid within 0.01 of a row, so tops of 0 and
                    // 44 pass and 22 fails.
                    Point p = b.TranslatePoint(new Point(), actions);
                    RequireScreen(Math.Abs(b.ActualHeight - 36) < .1, $"{b.Content}: yükseklik");
                    RequireScreen(p.X >= 0 && p.X + b.ActualWidth <= actions.ActualWidth + 1, $"{b.Content}: taşma");
                    RequireScreen(Math.Abs(p.Y / 44 - Math.Round(p.Y / 44)) < .01, $"{b.Content}: hizalama");
                }
                // Every pair of buttons is compared once (i < j), and no two button rectangles may
                // overlap. With 4 buttons that is 6 comparisons.
                for (int i = 0; i < buttons.Length; i++) for (int j = i + 1; j < buttons.Length; j++)
                {
                    Rect a = new(buttons[i].TranslatePoint(new Point(), actions), buttons[i].RenderSize), c = new(buttons[j].TranslatePoint(new Point(), actions), buttons[j].RenderSize);
                    RequireScreen(!a.IntersectsWith(c), "Düğmeler üst üste bindi");
                }
                // Both pages in the loop match this pattern, so a snapshot is taken on every pass.
                // It is named by page and width, for example 301-urun-960.
                if (page is "Müşteriler ve tedarikçiler" or "Ürünler") capture(main, $"301-{(page == "Ürünler" ? "urun" : "musteri")}-{width}");
            }
        }

        // Uses the smallest window size of 820×560 with the update banner shown. On each of the
        // four sections, the single DataGrid must still be at least 60 high. The banner is
        // collapsed afterwards so that the later checks run without it.
        async Task CheckMainWindow()
        {
            main.Width = 820; main.Height = 560;
            var banner = (Button)main.FindName("UpdateBanner")!;
            banner.Content = "Yeni sürüm 3.2.0 · Ayrıntılar"; banner.Visibility = Visibility.Visible;
            foreach (string section in new[] { "Ürünler", "Müşteriler ve tedarikçiler", "Alış / satış", "Kasa ve borçlar" })
            {
                await (Task)typeof(MainWindow).GetMethod("Navigate", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(main, [section])!;
                main.UpdateLayout(); await Task.Delay(40);
                // Single() throws unless the page holds exactly one DataGrid.
                DataGrid grid = Descendants(main).OfType<DataGrid>().Single();
                RequireScreen(grid.ActualHeight >= 60, $"{section}: liste yüksekliği {grid.ActualHeight}");
            }
            capture(main, "301-en-kucuk-bildirim"); banner.Visibility = Visibility.Collapsed;
        }

        async Task CheckPeriodLock()
        {
            // The date picker must start disabled and become enabled once the only checkbox is
            // ticked. The Save button must end above the window's bottom edge. After Save, the
            // window must still be open with a message containing "şifre".
            PeriodLockWindow w = new(db) { Owner = owner, Width = 520, Height = 530 };
            w.Show();
            try
            {
                await Task.Delay(40); w.UpdateLayout();
                RequireScreen(!w.Fields.Children.OfType<DatePicker>().Single().IsEnabled, "3.0.1 ekran kontrolü başarısız");
                w.Fields.Children.OfType<CheckBox>().Single().IsChecked = true;
                RequireScreen(w.Fields.Children.OfType<DatePicker>().Single().IsEnabled, "3.0.1 ekran kontrolü başarısız");
                Point pos = w.SaveButton.TranslatePoint(new Point(), w);
                RequireScreen(pos.Y + w.SaveButton.ActualHeight < w.ActualHeight, "3.0.1 ekran kontrolü başarısız");
                await w.Save();
                RequireScreen(w.IsVisible && w.Message.Text.Contains("şifre"), "3.0.1 ekran kontrolü başarısız");
                capture(w, "301-donem-kilidi");
            }
            finally { w.Close(); }
        }

        async Task CheckReset()
        {
            // Save must not be the default button, so pressing Enter does not fire it. After Save,
            // the window must stay open with a message containing "yedek", and the database must
            // still not need setup.
            ResetBusinessWindow w = new(db) { Owner = owner, Width = 520, Height = 540 };
            w.Show();
            try
            {
                await Task.Delay(30);
                RequireScreen(!w.SaveButton.IsDefault, "3.0.1 ekran kontrolü başarısız");
                await w.Save();
                RequireScreen(w.IsVisible && w.Message.Text.Contains("yedek") && !db.NeedsSetup, "3.0.1 ekran kontrolü başarısız");
                capture(w, "301-sifirlama");
            }
            finally { w.Close(); }
        }

        async Task CheckSupport()
        {
            SupportReportWindow w = new(SupportReport.Preview(db)) { Owner = owner, Width = 580, Height = 540 };
            w.Show();
            try
            {
                // The preview shown in the support window must be in a read-only TextBox.
                await Task.Delay(40); RequireScreen(w.Fields.Children.OfType<TextBox>().Single().IsReadOnly, "3.0.1 ekran kontrolü başarısız"); capture(w, "301-destek");
            }
            finally { w.Close(); }
        }

        async Task CheckUpdate()
        {
            UpdateWindow w = new(new UpdateRelease("3.2.0", "https://drive.google.com/file/d/test/view", new string('a', 64), string.Join("\n", Enumerable.Repeat("Yeni özellikler ve kullanım açıklaması", 120)), "x64")) { Owner = owner, Width = 520, Height = 480 };
            w.Show();
            try
            {
                await Task.Delay(30); w.UpdateLayout();
                foreach (Button b in Descendants(w).OfType<Button>().Where(b => b.Content is string))
                {
                    Point p = b.TranslatePoint(new Point(), w);
                    RequireScreen(p.Y + b.ActualHeight < w.ActualHeight && p.X + b.ActualWidth < w.ActualWidth, "3.0.1 ekran kontrolü başarısız");
                }
                capture(w, "301-guncelleme");
            }
            finally { w.Close(); }
        }
    }

    /// <summary>
    /// Deletes the whole root folder first, recursively and without asking, then sets up a fresh
    /// database with a category, a unit, one party and two products. Each test is handed to the
    /// caller's test callback and run in order on that shared database.
    /// </summary>
    public static async Task RunAsync(string root, Action<string, Action> test)
    {
        if (IO.Directory.Exists(root)) IO.Directory.Delete(root, true);
        IO.Directory.CreateDirectory(root);
        Database db = new(root, true, null, null);
        db.Setup("Deneme İşletmesi", "admin", "Test406406!", null);
        db.SaveList("category", "Genel", null, false);
        db.SaveList("unit", "Adet", null, false);
        Party party = new() { Name = "Çığ Test Cari '\"<>", Kind = "Müşteri", Phone = "5551112233" };
        db.SaveParty(party);
        // p opens with a stock of 18 and freight with 10. The later stock numbers are all counted
        // from these values.
        Product p = new() { Code = "API-1", Barcode = "8690000000001", Name = "API Çelik Profil", Category = "Genel", Unit = "Adet", Buy = 100, Sell = 150, Critical = 3, Stock = 18 }, freight = new() { Name = "Nakliye", Category = "Genel", Stock = 10 };
        db.ImportProducts([p, freight], false);

        // The expected total is traced as follows. 1.5 × 100 = 150, plus 20% tax, gives 180. 1 ×
        // 82.5 = 82.5, plus 20% tax, gives 99. Together that is 279, and it becomes the party's
        // balance; p's stock drops from 18 to 16.5.
        Document sale = new() { TypeId = "sale", PartyId = party.Id, Lines = [
            new Line { ProductId = p.Id, Name = p.Name, Quantity = 1.5m, Price = 100, Tax = 20 },
            new Line { ProductId = freight.Id, Name = "Nakliye", Quantity = 1, Price = 82.5m, Tax = 20 } ] };

        test("Çok ürünlü satış stok ve borcu birlikte kaydeder", () =>
        {
            db.SaveDocument(sale);
            Check(db.GetProduct(p.Id).Stock == 16.5m, "Doğrulama başarısız");
            Check(db.GetParty(party.Id).Balance == 279, "Doğrulama başarısız");
            Check(db.GetDocument(sale.Id).Lines.Count == 2, "Doğrulama başarısız");
        });
        test("Yeni belge aynı kimlikle tekrar gönderilince çoğalmaz", () =>
        {
            // The copy keeps the sale's Id but has Revision 0. After saving it there must still be
            // only two documents (the import's stock-in and the sale), and stock must stay at
            // 16.5.
            Document copy = sale.Copy();
            copy.Revision = 0;
            db.SaveDocument(copy);
            Check(db.Documents("", 0, 50, "", false, null).Count == 2 && db.GetProduct(p.Id).Stock == 16.5m, "Doğrulama başarısız");
        });
        test("Düzenleme eski stok etkisini geri alır, fiyatı korur", () =>
        {
            Document changed = db.GetDocument(sale.Id);
            Check(changed.Lines[0].Price == 100, "Doğrulama başarısız");
            // Raising the quantity to 2 gives 2 × 100 × 1.2 = 240, plus 99, for a balance of 339.
            // Stock becomes 18 − 2 = 16, so the earlier 1.5 was reversed rather than deducted
            // again.
            changed.Lines[0].Quantity = 2;
            db.SaveDocument(changed);
            Check(db.GetProduct(p.Id).Stock == 16 && db.GetParty(party.Id).Balance == 339, "Doğrulama başarısız");
            // Later tests read `sale`, so it is moved on to the saved version here and again
            // below.
            sale = changed;
        });
        test("Eski revizyonla kayıt reddedilir", () =>
        {
            Document current = db.GetDocument(sale.Id);
            // The stale copy is taken before `current` is saved. Saving the stale copy afterwards
            // is passed to Denied.
            Document stale = current.Copy();
            current.Note = "güncel";
            db.SaveDocument(current);
            Denied(() => db.SaveDocument(stale));
            sale = current;
        });
        test("Yetersiz stokta tüm işlem geri alınır", () =>
        {
            long before = db.Documents("", 0, 50, "", false, null).Count;
            // Quantity 999 is far above p's stock. The save is passed to Denied, and afterwards
            // both the document count and the balance of 339 must be unchanged.
            Document excess = new() { PartyId = party.Id, Lines = [new Line { ProductId = p.Id, Name = p.Name, Quantity = 999, Price = 50 }] };
            Denied(() => db.SaveDocument(excess));
            Check(db.Documents("", 0, 50, "", false, null).Count == before && db.GetParty(party.Id).Balance == 339, "Doğrulama başarısız");
        });
        test("Fiyatsız stok çıkışı borç oluşturmaz", () =>
        {
            // A stock-out with price 0 takes p from 16 to 15 and must leave the balance at 339.
            db.SaveDocument(new Document { TypeId = "stock-out", PartyId = party.Id, Lines = [new Line { ProductId = p.Id, Name = p.Name, Quantity = 1, Price = 0 }] });
            Check(db.GetParty(party.Id).Balance == 339 && db.GetProduct(p.Id).Stock == 15, "Doğrulama başarısız");
        });
        test("Tahsilat ve kısmi ödeme belge kalanını azaltır", () =>
        {
            // A collection of 100 against the sale leaves 339 − 100 = 239, both as the document's
            // remainder and as the party's balance.
            db.SaveCash(new CashEntry { PartyId = party.Id, DocumentId = sale.Id, Amount = 100 }, "");
            Check(db.GetDocument(sale.Id).Remaining == 239 && db.GetParty(party.Id).Balance == 239, "Doğrulama başarısız");
        });
        test("Fazla ödeme ve bağlı belgenin değişmesi reddedilir", () =>
        {
            // 240 is one more than the 239 still open, so that payment is passed to Denied.
            // Re-saving the sale once a payment is linked to it is passed to Denied as well.
            Denied(() => db.SaveCash(new CashEntry { PartyId = party.Id, DocumentId = sale.Id, Amount = 240 }, ""));
            Denied(() => db.SaveDocument(db.GetDocument(sale.Id)));
        });
        test("Tam tahsilat vade ve bakiyeyi kapatır", () =>
        {
            db.SaveCash(new CashEntry { PartyId = party.Id, DocumentId = sale.Id, Amount = 239 }, "");
            Check(db.GetDocument(sale.Id).Remaining == 0 && db.GetParty(party.Id).Balance == 0, "Doğrulama başarısız");
        });
        test("Bağımsız borç kaydı ve kısmi ödeme", () =>
        {
            // A standalone debt of 500 minus a payment of 125, linked through SaveCash's second
            // argument, leaves 375. The balance is expected as −375, with the opposite sign to a
            // sale. Cancelling a debt that has a payment against it is passed to Denied.
            CashEntry debt = new() { Kind = "Borç kaydı", Amount = 500, PartyId = party.Id, Due = DateTime.Today };
            db.SaveCash(debt, "");
            db.SaveCash(new CashEntry { Kind = "Ödeme", Amount = 125, PartyId = party.Id }, debt.Id);
            Check(db.DebtRemaining(debt.Id) == 375 && db.GetParty(party.Id).Balance == -375, "Doğrulama başarısız");
            Denied(() => db.CancelCash(debt));
        });
        test("Geçmiş stok girişini iptal edip negatif stok oluşturulamaz", () =>
        {
            // Single() requires exactly one stock-in among the listed documents. Cancelling it
            // would take p's 18 opening units out of its current 15.
            Document opening = db.Documents("", 0, 50, "", false, null).Rows.Single(d => d.TypeId == "stock-in");
            Denied(() => db.CancelDocument(opening));
        });
        test("Kategori adı ve arama güncellenir, silinen tanım açılışta geri gelmez", () =>
        {
            // Renaming "Genel" must also rename the product's category, and a lowercase search for
            // the new name must find the product. The unit call passes true as its last argument.
            // A freshly opened Database must then list neither "Rulo" nor "Genel".
            db.SaveList("category", "Yeni kategori", "Genel", false);
            Check(db.GetProduct(p.Id).Category == "Yeni kategori" && db.Products("yeni kategori", 0, 50, false).Rows.Any(x => x.Id == p.Id), "Doğrulama başarısız");
            db.SaveList("unit", "Rulo", null, true);
            Database reopened = new(db.Root, true, null, null);
            Check(!reopened.List("unit").Contains("Rulo") && !reopened.List("category").Contains("Genel"), "Doğrulama başarısız");
        });
        test("Fotoğraf ve ayarlar tam yedeğe dahildir", () =>
        {
            Product current = db.GetProduct(p.Id);
            db.SaveProduct(current, new byte[] { 1, 2, 3, 4 }, 0);
            string backup = IO.Path.Combine(root, "tam.stokyedek");
            db.Backup(backup, false);
            // Restores into a separate database set up with another company name. After logging
            // in, the stock, the image bytes and the source company name must all come from the
            // backup.
            Database restored = new(IO.Path.Combine(root, "restore"), true, null, null);
            restored.Setup("Diğer", "admin", "Test406406!", null);
            restored.Restore(backup);
            restored.Login("admin", "Test406406!");
            Check(restored.GetProduct(p.Id).Stock == 15, "Doğrulama başarısız");
            Check(restored.Image(current.ImageId).SequenceEqual(new byte[] { 1, 2, 3, 4 }), "Doğrulama başarısız");
            Check(restored.ReadSettings().Company == "Deneme İşletmesi", "Doğrulama başarısız");
        });
        test("Geçersiz yedek canlı arşivi değiştirmez", () =>
        {
            string invalid = IO.Path.Combine(root, "invalid.stokyedek");
            IO.File.WriteAllText(invalid, "invalid");
            long before = db.Products("", 0, 50, false).Count;
            try
            {
                // Only SqliteException counts as a rejection. The "Yedek reddedilmedi" exception
                // is not caught, so it leaves the test if the restore succeeds, and any other
                // exception type leaves too.
                db.Restore(invalid);
                throw new Exception("Yedek reddedilmedi");
            }
            catch (SqliteException) { }
            Check(db.Products("", 0, 50, false).Count == before, "Doğrulama başarısız");
        });
        test("Excel şablonu ve CSV tırnak / satır sonu okunur", () =>
        {
            string template = IO.Path.Combine(root, "template.xlsx");
            Tabular.Template(template, 20m);
            Check(Tabular.Read(template)[0].SequenceEqual(Tabular.Columns), "Doğrulama başarısız");
            string csv = IO.Path.Combine(root, "data.csv");
            // The first data cell holds both a semicolon and a newline. It must read back
            // unchanged as one row after the header, and previewing columns 0–9 must give a single
            // row with an empty Error.
            Tabular.Csv(csv, [Tabular.Columns, ["A;B\nC", "CODE", "Genel", "Set", "1,5", "2.5", "20", "0", "3", ""]]);
            List<string[]> rows = Tabular.Read(csv);
            Check(rows.Count == 2 && rows[1][0] == "A;B\nC", "Doğrulama başarısız");
            Check(Tabular.Preview(rows, [.. Enumerable.Range(0, 10)], 20m).Single().Error == "", "Doğrulama başarısız");
        });
        test("Personel iptal ve yönetim işlemleri yapamaz", () =>
        {
            db.SaveUser("staff", "personel", "Test406406!", "Personel", false, null);
            // Each role test logs back in as admin at the end, because the tests that follow
            // depend on admin rights on the shared database.
            db.Login("personel", "Test406406!");
            Denied(() => db.SaveSettings(new Settings()));
            Denied(() => db.CancelDocument(db.Documents("", 0, 50, "", false, null).Rows[0]));
            db.Login("admin", "Test406406!");
        });
        test("İzleyici veri değiştiremez", () =>
        {
            db.SaveUser("viewer", "izleyici", "Test406406!", "İzleyici", false, null);
            db.Login("izleyici", "Test406406!");
            Denied(() => db.SaveProduct(new Product { Name = "Yasak" }, null, 0));
            Denied(() => db.SaveCash(new CashEntry { Kind = "Diğer gelir", Amount = 1 }, ""));
            Check(db.Products("", 0, 50, false).Count > 0, "Doğrulama başarısız");
            db.Login("admin", "Test406406!");
        });
        test("Şifreler açık metin olarak saklanmaz", () =>
        {
            using SqliteConnection con = db.Open(false, null);
            Check(!QueryPasswords(con).Contains("Test406406!"), "Doğrulama başarısız");
        });
        test("Türkçe arama ve sabit sayfalama", () =>
        {
            // Plain-letter searches must find "Çelik" and "Çığ". The document list is read twice,
            // and both reads must give the same date-type-number keys in the same order.
            Check(db.Products("celik", 0, 50, false).Rows.Any(x => x.Id == p.Id), "Doğrulama başarısız");
            Check(db.Parties("cig", 0, 50).Rows.Count == 1, "Doğrulama başarısız");
            Check(db.Documents("", 0, 50, "", false, null).Rows.Select(x => $"{x.Date:yyyyMMdd}-{x.TypeId}-{x.Number}")
                .SequenceEqual(db.Documents("", 0, 50, "", false, null).Rows.Select(x => $"{x.Date:yyyyMMdd}-{x.TypeId}-{x.Number}")), "Doğrulama başarısız");
        });
        test("Toplu aktarım stok oluşturur, tekrar güncelleme stok çoğaltmaz", () =>
        {
            db.ImportProducts([new Product { Name = "Aktarılan ürün", Barcode = "IMP-1", Buy = 10, Sell = 20, Stock = 3.5m }], false);
            Product imported = db.Products("IMP-1", 0, 50, false).Rows.Single();
            Check(imported.Stock == 3.5m, "Doğrulama başarısız");
            // Re-importing the same barcode with the update flag must change the sale price to 25
            // but keep the stock at 3.5, ignoring the 99 supplied.
            db.ImportProducts([new Product { Name = "Güncel ürün", Barcode = "IMP-1", Buy = 12, Sell = 25, Stock = 99 }], true);
            imported = db.Products("IMP-1", 0, 50, false).Rows.Single();
            Check(imported.Stock == 3.5m && imported.Sell == 25, "Doğrulama başarısız");
        });
        test("Toplu aktarım ortasında hata tüm yeni ürünleri geri alır", () =>
        {
            long before = db.Products("", 0, 50, false).Count;
            // The second product has an empty name and makes the import fail. Afterwards neither
            // the count nor a search for ROLL-1 may show the first product.
            Denied(() => db.ImportProducts([new Product { Name = "Geçici", Barcode = "ROLL-1" }, new Product { Name = "", Barcode = "ROLL-2" }], false));
            Check(db.Products("", 0, 50, false).Count == before && db.Products("ROLL-1", 0, 50, false).Count == 0, "Doğrulama başarısız");
        });
    }
}
#pragma warning restore CA2007, CA1806
