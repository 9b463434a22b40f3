/*
 * Runs version 4.0.1 acceptance checks against the application's database, reports, e-mail drafts
 * and WPF windows, each test throwing away nothing but leaving files under root for later tests.
 * V401CheckScope drives the non-visual checks, building records through Database calls and
 * comparing stored totals, stock and settings with hand-computed values. TrialScope supplies a
 * movable clock and a saved trade so trial expiry can be triggered on demand. V401UiScope opens
 * real windows, fills fields and clicks buttons, then captures screenshots and checks what was
 * saved. Order matters: LogoConfirmationPdf writes the PDF that both Outlook checks attach.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;

namespace StokDepo;

public static partial class Verification
{
    private sealed partial class V401CheckScope
    {
        /// <summary>
        /// A free-text sales quote goes through sent, accepted, converted, confirmed and delivered,
        /// and only then gets a product. The trade is re-read after every status change so each
        /// call passes the stored Revision. Totals: 1.5 × 100 = 150 net plus 20% tax = 180,
        /// expected as both the customer balance and the document total.
        /// </summary>
        internal void FreeSalesQuote()
        {
            Database database = Create("free-sale");
            Party customer = new() { Name = "Müşteri" };
            database.SaveParty(customer);
            TradeFile quote = new() { Title = "Serbest satış", Kind = "Satış teklifi", PartyId = customer.Id, Lines = [new() { Amount = new() { Name = "Özel ürün", Unit = "Set", Quantity = 1.5m, Price = 100, Tax = 20 } }] };
            database.SaveTrade(quote);
            database.SetTradeStatus(quote.Id, quote.Revision, "Gönderildi");
            quote = database.GetTrade(quote.Id);
            database.SetTradeStatus(quote.Id, quote.Revision, "Kabul edildi");
            quote = database.GetTrade(quote.Id);
            string orderId = database.ConvertTrade(N.Id(), quote.Id, quote.Revision).Single();
            TradeFile order = database.GetTrade(orderId);
            database.SetTradeStatus(order.Id, order.Revision, "Onaylandı");
            order = database.GetTrade(orderId);
            // Confirming an order whose line has no product must not create any product by itself.
            Ensure(database.Products("", 0, 50, false).Count == 0, "4.0.1 kontrolü başarısız");
            Product product = new() { Name = "Teslim ürünü", Unit = "Set", Buy = 10 };
            // With a starting figure of 3, delivering the linked 1.5 units must leave stock at
            // 1.5, which the final condition requires.
            database.SaveProduct(product, null, 3);
            database.LinkTradeProduct(orderId, order.Revision, order.Lines[0].Id, product.Id);
            order = database.GetTrade(orderId);
            string documentId = database.ReceiveTrade(N.Id(), orderId, order.Revision, DateTime.Today, [new TradeReceipt(order.Lines[0].Id, order.Lines[0].Amount.Copy())], null);
            Ensure(database.GetProduct(product.Id).Stock == 1.5m && database.GetParty(customer.Id).Balance == 180 && database.GetDocument(documentId).Total == 180, "4.0.1 kontrolü başarısız");
        }

        /// <summary>
        /// Changes a quick-sale line to a tax-included price and checks the split, the draft round
        /// trip and the saved effects.
        /// </summary>
        internal void QuickSalePrice()
        {
            Database database = Create("quick-price");
            Product product = new() { Name = "Fiyat ürünü", Sell = 100, Tax = 20 };
            database.SaveProduct(product, null, 5);
            Document sale = new() { Payment = new() { Enabled = true, AccountId = "cash" } };
            QuickBasket.Add(sale, product, null);
            QuickBasket.ChangePrice(sale, sale.Lines[0], 90, true);
            // A gross 90 at 20% tax splits as 90 / 1.2 = 75 net and 15 tax.
            Ensure(sale.Total == 90 && sale.Lines[0].Net == 75 && sale.Lines[0].TaxAmount == 15, "4.0.1 kontrolü başarısız");
            // Adding the same product again must give a second line rather than merging. It takes
            // the catalogue price, 100 + 20% = 120, so the total is 90 + 120 = 210.
            QuickBasket.Add(sale, product, null);
            Ensure(sale.Lines.Count == 2 && sale.Total == 210, "4.0.1 kontrolü başarısız");
            database.SaveDraft(sale);
            // A separate Database on the same Root, logged in afresh, proves the draft was
            // persisted with the edited price and its tax-included flag.
            Database reopened = new(database.Root, true, null, null);
            reopened.Login("admin", "Test406406!");
            Ensure(reopened.ReadDraft().Lines[0].Price == 90 && reopened.ReadDraft().Lines[0].TaxIncluded, "4.0.1 kontrolü başarısız");
            database.SaveDocument(sale);
            // Saving the sale must leave the catalogue price at 100, lower stock from 5 to 3 for
            // the two units, and book the full 210 as cash through the enabled payment.
            Ensure(database.GetProduct(product.Id).Sell == 100 && database.GetProduct(product.Id).Stock == 3 && database.GetDocument(sale.Id).Total == 210 && database.Overview().Cash == 210, "4.0.1 kontrolü başarısız");
        }

        /// <summary>
        /// A 1600×400 logo must come back as 1024×256, keeping the 4:1 ratio. Invalid image bytes
        /// passed with the current key must leave the stored LogoKey unchanged.
        /// </summary>
        internal void LogoScaling()
        {
            byte[] logo = LogoFixture(1600, 400);
            logoDb.SetCompanyLogo(logo, "");
            Settings settings = logoDb.ReadSettings();
            BitmapSource image = CompanyLogo.Decode(settings.LogoBytes)!;
            Ensure(image.PixelWidth == 1024 && image.PixelHeight == 256, "4.0.1 kontrolü başarısız");
            Rejects(() => logoDb.SetCompanyLogo([1, 2, 3], settings.LogoKey));
            Ensure(logoDb.ReadSettings().LogoKey == settings.LogoKey, "4.0.1 kontrolü başarısız");
        }

        /// <summary>
        /// Saving a settings object read before the logo changed must keep the new logo's key while
        /// still storing the edited phone. Passing the outdated key to SetCompanyLogo is expected
        /// to fail. The backup taken before clearing the logo must bring the exact logo bytes back
        /// after Restore and a fresh login.
        /// </summary>
        internal void LogoBackup()
        {
            Settings old = logoDb.ReadSettings();
            logoDb.SetCompanyLogo(LogoFixture(100, 100), old.LogoKey);
            old.Phone = "555";
            logoDb.SaveSettings(old);
            Settings current = logoDb.ReadSettings();
            Ensure(current.LogoKey != old.LogoKey && current.Phone == "555", "4.0.1 kontrolü başarısız");
            Rejects(() => logoDb.SetCompanyLogo(null, old.LogoKey));
            string backup = Path.Combine(root, "v401-logo.stokyedek");
            logoDb.Backup(backup, false);
            logoDb.SetCompanyLogo(null, current.LogoKey);
            Ensure(logoDb.ReadSettings().LogoBytes == null, "4.0.1 kontrolü başarısız");
            logoDb.Restore(backup);
            logoDb.Login("admin", "Test406406!");
            Ensure(logoDb.ReadSettings().LogoBytes!.SequenceEqual(current.LogoBytes!), "4.0.1 kontrolü başarısız");
        }

        internal void LogoConfirmationPdf()
        {
            // Forty-five lines with 120-character names force the report onto several pages and
            // stress wrapping. The Note holds text that must never reach the output.
            TradeFile order = new() { Kind = "Alış siparişi", Status = "Onaylandı", Title = "Bakım", PartyName = vendor.Name, Number = "SP-TEST", Note = "GİZLİ İÇ NOT", Lines = [.. Enumerable.Range(0, 45).Select(i => new TradeLine { Amount = new() { Name = "Malzeme " + i + " " + new string('İ', 120), Quantity = 1.5m, Price = 123.45m, Tax = 20 }, Delivery = DateTime.Today.AddDays(7) })] };
            Report report = OrderConfirmation.Report(order, OrderConfirmation.DefaultMessage(order, logoDb.ReadSettings().Company));
            var pages = Outputs.Work(() => Outputs.Build(logoDb.ReadSettings(), report)).GetAwaiter().GetResult();
            // 595×842 is the A4 page size in points. Every cell must fit inside it, every page
            // must carry exactly one image, and no cell text may contain the internal note's word.
            Ensure(pages.Count > 1 && pages.All(p => p.Images.Count == 1 && p.Cells.All(c => c.Y + c.Height <= 842 && c.X + c.Width <= 595)) && !string.Join(' ', pages.SelectMany(p => p.Cells).Select(c => c.Text)).Contains("GİZLİ"));
            // This file becomes the attachment used by OutlookDraft and OutlookPending, so this
            // check must run before them.
            File.WriteAllBytes(Path.Combine(root, "v401-logo-onay.pdf"), Outputs.Work(() => Outputs.Pdf(pages)).GetAwaiter().GetResult());
        }

        /// <summary>
        /// First checks that a viewer account cannot save a trade or change the logo but can still
        /// read trade f. Then it builds a trial database whose clock comes from scope.Current, so
        /// the check can move time by changing scope.now.
        /// </summary>
        internal void FreeRecordLimits()
        {
            TrialScope scope = new();
            db.SaveUser("viewer401", "izleyici401", "Test406406!", "İzleyici", false, null);
            db.Login("izleyici401", "Test406406!");
            Rejects(SaveUnauthorizedTrade);
            Rejects(ChangeLogo);
            Ensure(db.GetTrade(f.Id) != null, "4.0.1 kontrolü başarısız");
            // Logs back in as admin so later checks run with full rights.
            db.Login("admin", "Test406406!");

            scope.now = DateTimeOffset.UtcNow;
            string directory = Path.Combine(root, "v401-expired");
            Trial trial = new(directory, false, scope.Current, false);
            scope.database = new Database(directory, false, trial, new LicenseService(directory, true, null, null, null, true, null));
            scope.database.Setup("Deneme", "admin", "Test406406!", null);
            scope.trade = new() { Title = "Deneme talebi", Kind = "Satın alma talebi", Lines = [new() { Amount = new() { Name = "Özel", Quantity = 1 } }] };
            scope.database.SaveTrade(scope.trade);
            Ensure(scope.database.Trial.Active, "4.0.1 kontrolü başarısız");
            // Eleven days later the trial is expected to block saving the same trade. The trade
            // must still be readable, and no product may have been created on the way.
            scope.now = scope.now.AddDays(11);
            Rejects(scope.SaveTrade);
            Ensure(scope.database.GetTrade(scope.trade.Id) != null && scope.database.Products("", 0, 50, false).Count == 0, "4.0.1 kontrolü başarısız");
        }

        /// <summary>
        /// SaveUnauthorizedTrade and ChangeLogo are members rather than inline lambdas so
        /// FreeRecordLimits can hand them to Rejects while logged in as the viewer.
        /// </summary>
        internal void SaveUnauthorizedTrade() { db.SaveTrade(new() { Title = "Yetkisiz", Lines = [new() { Amount = new() { Name = "A", Quantity = 1 } }] }); }
        internal void ChangeLogo() => db.SetCompanyLogo(LogoFixture(180, 70), "");

        /// <summary>
        /// The transport delegate records what OpenAsync passes it, and the check requires that to
        /// be the same draft instance. The recipient's @ must appear percent-encoded as %40 in the
        /// mailto text. A malformed address must fail Validate.
        /// </summary>
        internal void OutlookDraft()
        {
            string path = Path.Combine(root, "v401-logo-onay.pdf");
            EmailDraft draft = new("supplier@example.com", "Sipariş onayı", "Sayın firma", path);
            EmailDraft captured = null!;
            Ensure(EmailDraftService.OpenAsync(draft, candidate => { captured = candidate; return Task.FromResult(new DraftResult(true, false, "Taslak")); }).GetAwaiter().GetResult().Opened && captured == draft && draft.Mailto().Contains("supplier%40example.com"), "4.0.1 kontrolü başarısız");
            Rejects(() => new EmailDraft("bad-address", "Konu", "Metin", path).Validate());
        }

        internal void OutlookPending()
        {
            EmailDraft draft = new("supplier@example.com", "Sipariş", "Onay", Path.Combine(root, "v401-logo-onay.pdf"));
            // RunContinuationsAsynchronously keeps SetResult from running the awaiting code inline
            // on this thread while the check is still going.
            var ready = new TaskCompletionSource<DraftResult>(TaskCreationOptions.RunContinuationsAsynchronously);
            Task<DraftResult> first = EmailDraftService.OpenAsync(draft, _ => ready.Task);
            // While the first open is unfinished, a second call must report Pending without
            // invoking its transport, which throws if reached.
            Ensure(EmailDraftService.OpenAsync(draft, _ => throw new Exception("İkinci taşıma çalışmamalı")).GetAwaiter().GetResult().Pending, "4.0.1 kontrolü başarısız");
            ready.SetResult(new(false, false, "Deneme hatası"));
            Ensure(!first.GetAwaiter().GetResult().Opened, "4.0.1 kontrolü başarısız");
            // A transport that returns a faulted task must give a not-opened result instead of
            // throwing out of OpenAsync.
            Ensure(!EmailDraftService.OpenAsync(draft, _ => Task.FromException<DraftResult>(new Exception())).GetAwaiter().GetResult().Opened, "4.0.1 kontrolü başarısız");
        }
    }

    /// <summary>
    /// Mutable holder shared by FreeRecordLimits and Trial: now is the time Current returns, and
    /// SaveTrade re-saves trade as a parameterless delegate for Rejects.
    /// </summary>
    private sealed class TrialScope
    {
        public DateTimeOffset now;
        public Database database;
        public TradeFile trade;

        internal DateTimeOffset Current() => now;

        internal void SaveTrade() => database.SaveTrade(trade);
    }

    private sealed partial class V401UiScope
    {
        /// <summary>
        /// db and f are the database and trade under test. The delegate fields are filled with
        /// defaults through ??= on first use, so a value already assigned replaces the default
        /// opener or handler.
        /// </summary>
        public Database db;
        public TradeFile f;
        public Window owner;
        public Action<Window, string> capture;
        public string root;
        public Action openEditor;
        public Func<TradeEditor, Task> editRequest;
        public Func<TradeReviewWindow, Task> checkDetails;
        public Func<VendorComparisonWindow, Task> checkComparison;
        public Action openImport;
        public Func<TradeImportWindow, Task> pasteRows;
        public Action openQuickSale;
        public Func<FormWindow, Task> fixRow;

        /// <summary>
        /// Adds one free-text line through the editor's form and expects no product to be created.
        /// The quantity is typed with a comma decimal, so the stored value must be 1.5.
        /// </summary>
        internal async Task FreeRequestScreen()
        {
            await captureWindow<TradeEditor>(openEditor ??= () => { new TradeEditor(db, f) { Owner = owner }.ShowDialog(); }, editRequest ??= async editor =>
            {
                await captureWindow<FormWindow>(() => FindButton(editor, "󰏗  Serbest ürün aç").RaiseEvent(new RoutedEventArgs(Button.ClickEvent)), async form =>
                {
                    Field(form, "Ürün / teknik").Text = "Özel üretim malzeme";
                    Field(form, "Miktar").Text = "1,5";
                    await form.Save();
                    EnsureScreen(!form.IsVisible, form.Message.Text);
                });
                EnsureScreen(editor.File.Lines.Count == 1 && db.Products("", 0, 50, false).Count == 0, "4.0.1 ekran kontrolü başarısız");
                capture(editor, "v401-serbest-talep"); await editor.Save();
                EnsureScreen(!editor.IsVisible, editor.Message.Text);
            });
            EnsureScreen(db.GetTrade(f.Id).Lines[0].Amount.Quantity == 1.5m, "4.0.1 ekran kontrolü başarısız");
        }

        internal async Task ReopenRequestScreen()
        {
            // Hosts the trade list in a temporary window. The 180 ms delay gives it time to load
            // before the grid is read.
            Window w = new() { Owner = owner };
            Ui.Size(w, "Teklif listesi testi", 1080, 720);
            w.Content = new TradeWorkspace(db, w);
            w.Show();
            await Task.Delay(180);
            try
            {
                DataGrid grid = Descendants(w).OfType<DataGrid>().Single();
                EnsureScreen(grid.Items.Count == 1, "4.0.1 ekran kontrolü başarısız");
                grid.SelectedIndex = 0;
                await captureWindow<TradeReviewWindow>(() => FindButton(w, " Ayrıntılar").RaiseEvent(new RoutedEventArgs(Button.ClickEvent)), checkDetails ??= async details =>
                {
                    EnsureScreen(Descendants(details).OfType<DataGrid>().Single().Items.Count == 1, "4.0.1 ekran kontrolü başarısız");
                    capture(details, "v401-kayit-yeniden-acildi");
                    await Task.CompletedTask;
                });
                // Closing the details window re-enables the row actions later. The loop polls at
                // most 200 × 15 ms, about 3 s, before the check gives up.
                for (int attempt = 0; attempt < 200 && !FindButton(w, "Satır işlemleri").IsEnabled; attempt++)
                    await Task.Delay(15);
                EnsureScreen(FindButton(w, "Satır işlemleri").IsEnabled, "Ayrıntılar kapatıldıktan sonra liste işlemi tamamlanmadı.");
                // The first row is selected again before opening the comparison window.
                grid.SelectedIndex = 0;
                await captureWindow<VendorComparisonWindow>(() => FindButton(w, "󰀩  Teklif karşılaştır").RaiseEvent(new RoutedEventArgs(Button.ClickEvent)), checkComparison ??= async comparison =>
                {
                    // The comparison window is given 120 ms to fill its grid before the single row
                    // is counted.
                    await Task.Delay(120);
                    EnsureScreen(Descendants(comparison).OfType<DataGrid>().Single().Items.Count == 1, "4.0.1 ekran kontrolü başarısız");
                    capture(comparison, "v401-denemede-karsilastirma");
                });
            }
            finally { w.Close(); }
        }

        internal async Task ClipboardImportScreen()
        {
            // The user's clipboard is saved and restored in finally, because the check overwrites
            // it with test rows. SetDataObject with true keeps the data after the application
            // exits.
            IDataObject old = Clipboard.GetDataObject();
            try
            {
                await captureWindow<TradeImportWindow>(openImport ??= () => { new TradeImportWindow(db.ReadSettings(), true, 1000, DateTime.Today) { Owner = owner }.ShowDialog(); }, pasteRows ??= async form =>
                {
                    // Tab-separated rows with a header, like a spreadsheet copy. A quantity of -1
                    // must keep the form open with a message about positive values.
                    Clipboard.SetText("Malzeme\tMiktar\tBirim\nCıvata\t-1\tAdet");
                    FindButton(form, "").RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
                    await form.Save();
                    EnsureScreen(form.IsVisible && form.Message.Text.Contains("pozitif"), "4.0.1 ekran kontrolü başarısız");
                    // Both "1,5" and "2.5" must be read as decimals, giving two lines with the
                    // first at 1.5.
                    Clipboard.SetText("Malzeme\tMiktar\tBirim\nCıvata\t1,5\tAdet\nÖzel set\t2.5\tSet");
                    FindButton(form, "").RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
                    capture(form, "v401-excel-onizleme");
                    await form.Save();
                    EnsureScreen(!form.IsVisible && form.Lines.Count == 2 && form.Lines[0].Amount.Quantity == 1.5m, "4.0.1 ekran kontrolü başarısız");
                });
            }
            finally
            {
                if (old != null) Clipboard.SetDataObject(old, true);
                else Clipboard.Clear();
            }
        }

        internal async Task QuickSalePriceScreen()
        {
            Product product = new() { Name = "Test ürünü", Sell = 100, Tax = 20 };
            db.SaveProduct(product, null, 5);
            await captureWindow<QuickSaleWindow>(openQuickSale ??= () => { new QuickSaleWindow(db) { Owner = owner }.ShowDialog(); }, async quick =>
            {
                // The private Add is called through reflection, and its Task is awaited so the
                // line exists before the grid is read.
                await (Task)typeof(QuickSaleWindow).GetMethod("Add", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(quick, [product])!;
                DataGrid grid = Descendants(quick).OfType<DataGrid>().Single();
                grid.SelectedIndex = 0;
                await captureWindow<FormWindow>(() => FindButton(quick, "Fiyat ve KDV").RaiseEvent(new RoutedEventArgs(Button.ClickEvent)), async price =>
                {
                    // The price form is expected to hold exactly one checkbox, which is ticked to
                    // mark the 90 as tax-included.
                    Field(price, "Birim fiyat").Text = "90"; price.Fields.Children.OfType<CheckBox>().Single().IsChecked = true;
                    await price.Save();
                });
                // Awaiting the private pending task lets the price change finish before line
                // values are read.
                await (Task)typeof(QuickSaleWindow).GetField("pending", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(quick)!;
                Line line = (Line)grid.Items[0];
                EnsureScreen(line.Total == 90 && line.TaxIncluded, "4.0.1 ekran kontrolü başarısız");
                capture(quick, "v401-hizli-fiyat");
                await quick.Save();
                EnsureScreen(!quick.IsVisible && quick.Saved.Total == 90, "4.0.1 ekran kontrolü başarısız");
            });
            // The database must hold exactly one product, and its catalogue price must still be
            // 100 after the sale.
            EnsureScreen(db.Products("", 0, 50, false).Rows.Single().Sell == 100, "4.0.1 ekran kontrolü başarısız");
        }

        internal async Task ProductImportScreen()
        {
            Database imported = new(Path.Combine(root, "v401-ui-import"), true, null, null);
            imported.Setup("Aktarım", "admin", "Test406406!", null);
            string path = Path.Combine(root, "v401-ui-products.csv");
            // Two rows share the same barcode and one has none. Stocks 1.5 + 2 + 3 give the
            // expected 6.5.
            Tabular.Csv(path, [["Ürün adı", "Barkod", "Başlangıç stoğu"], ["Birinci ürün", "DUP", "1,5"], ["İkinci ürün", "DUP", "2"], ["Üçüncü ürün", "", "3"]]);
            byte[] before = File.ReadAllBytes(path);
            await captureWindow<ImportWindow>(() => { new ImportWindow(imported) { Owner = owner }.ShowDialog(); }, async window =>
            {
                await window.LoadFile(path);
                DataGrid grid = Descendants(window).OfType<DataGrid>().Single();
                // Only one row is flagged, and saving with that error must import nothing and keep
                // the window open.
                EnsureScreen(grid.Items.Cast<ImportRow>().Count(r => r.Error.Length > 0) == 1, "4.0.1 ekran kontrolü başarısız");
                await window.Save();
                EnsureScreen(window.IsVisible && imported.Products("", 0, 50, false).Count == 0, "4.0.1 ekran kontrolü başarısız");
                grid.SelectedIndex = 1;
                await captureWindow<FormWindow>(() => FindButton(window, "Satır işlemleri").RaiseEvent(new RoutedEventArgs(Button.ClickEvent)), fixRow ??= async edit =>
                {
                    await edit.Save();
                    // The edit form's first save must be refused because the barcode duplicates
                    // another row. Clearing it lets the save go through.
                    EnsureScreen(edit.IsVisible && edit.Message.Text.Contains("başka bir satır"), "4.0.1 ekran kontrolü başarısız");
                    Field(edit, "Barkod").Text = "";
                    capture(edit, "v401-aktarim-satiri-duzelt"); await edit.Save();
                    EnsureScreen(!edit.IsVisible, edit.Message.Text);
                });
                for (int attempt = 0; attempt < 200 && !window.SaveButton.IsEnabled; attempt++) await Task.Delay(15);
                EnsureScreen(grid.Items.Cast<ImportRow>().All(r => r.Error.Length == 0), "4.0.1 ekran kontrolü başarısız");
                capture(window, "v401-urun-aktarim-duzeltildi");
                // Two overlapping saves must still import exactly three products, not six.
                Task[] submissions = [window.Save(), window.Save()];
                await Task.WhenAll(submissions);
                EnsureScreen(!window.IsVisible, window.Message.Text);
            });
            bool valid = imported.Products("", 0, 50, false).Count == 3
                         && imported.Products("", 0, 50, false).Rows.Count(p => p.Barcode == "") == 2
                         && imported.Products("", 0, 50, false).Rows.Sum(p => p.Stock) == 6.5m;
            // Two empty barcodes are required: the cleared one and the row that had none. The
            // source CSV must be byte-for-byte unchanged by the import.
            EnsureScreen(valid && File.ReadAllBytes(path).SequenceEqual(before), "Ürün Excel aktarımı ekranı başarısız");
        }
    }
}
