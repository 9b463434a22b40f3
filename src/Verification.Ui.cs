/*
 * Drives the running WPF application through its screens and checks what each one shows and what
 * it writes to the database. UiRun builds and seeds a demo archive under the directory given after
 * --ui-test, shows a MainWindow over it and hands that window to UiVerify, closing it whatever the
 * outcome. UiScreens and V3UiChecks pass each check, with a display name, to a supplied test
 * callback. UiScreens also stores the capture callback in the static Capture so helpers without a
 * capture parameter can still take screenshots. The scope classes work on an owner window, an
 * archive, a root directory and that capture callback. Each check opens one dialog, fills its
 * fields, calls Save, and asserts both on-screen state and the stored records.
 */
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace StokDepo;

// --ui-test DIR: demo archive, main window, then every screen check of the suite.
public static partial class Verification
{
    /// <summary>
    /// Starts as a no-op, so a Capture call made before UiScreens assigns the real callback does
    /// nothing instead of throwing.
    /// </summary>
    static Action<Window, string> Capture = (_, _) => { };

    public static async Task<int> UiRun(string[] args)
    {
        // The directory must directly follow --ui-test in args; Path.GetFullPath resolves a
        // relative value against the current directory.
        string root = Path.GetFullPath(args[Array.IndexOf(args, "--ui-test") + 1]);
        // CreateDirectory does nothing when the directory already exists, so a rerun reuses the
        // same root.
        Directory.CreateDirectory(root);
        // The demo archive lives in a "demo" subfolder of root; the second constructor argument is
        // the flag DatabaseTests passes by name as testing.
        var db = new Database(Path.Combine(root, "demo"), true);
        // Seeding happens before MainWindow is constructed, so the window's first load already
        // sees the seeded records.
        Seed(db);
        var main = new MainWindow(db);
        Application.Current.MainWindow = main; main.Show();
        // Gives the freshly shown window a moment to process its first layout before any check
        // touches it.
        await Task.Delay(200);
        // The finally closes the main window even when UiVerify throws; the exit code is whatever
        // UiVerify returns.
        try { return await UiVerify(main, root); }
        finally { main.Close(); }
    }

    /// <summary>
    /// Every check here shares the same main window and archive, so each one sees the products,
    /// parties and documents that earlier checks saved; the versioned groups at the end get root
    /// instead and build their own archives.
    /// </summary>
    static async Task UiScreens(MainWindow main, Database db, string root, Func<string, Func<Task>, Task> test, Action<Window, string> capture)
    {
        // Assigned before any check runs, so MilestoneEditorLoaded and other users of the static
        // field take screenshots through this run's callback.
        Capture = capture;
        await test("Kurtarma kodu penceresinde vazgeçme kaydetmez", () => UiRecoveryCancelChecksAsync(main, root));
        await test("Kurtarma kodu ayarı şifreyle yeni kod üretir", () => UiRecoverySettingsChecksAsync(main, db));
        await test("Ana pencere büyür ve küçük ekranda kullanılır", () => UiScrollChecksAsync(main));
        await test("Ürün formu bir kez kaydeder", () => UiProductChecksAsync(main, db));
        await test("Ürün düzenleme fiyatı ve stoğu korur", () => UiPriceStepChecksAsync(main, db));
        await test("Hesap formu Türkçe aramayla bulunur", () => UiPartyChecksAsync(main, db));
        await test("Belge düzenleyici kaydetmeden toplamı değiştirmez", () => UiMilestoneChecksAsync(main, db));
        await test("Tahsilat bağlı borcu azaltır", () => UiCashArrowChecksAsync(main, db));
        await test("Ürün fotoğrafı küçültülüp saklanır", () => UiPhotoChecksAsync(main, db, root));
        await test("Pencereler çalışma alanına sığar", () => UiWindowSizeChecksAsync(main, db));
        await test("Belge küçük ekranda kaydırılır, Kaydet sabit kalır", () => UiDocumentSmallScreenChecksAsync(main, db));
        await test("Belge önizlemesi sayfa gösterir", () => UiDocumentPreviewChecksAsync(main, db));
        await test("Belge satırı ve Ürün ekle düğmesi", () => UiLineChecks(db, main));
        await test("Hatalı KDV ekranda düzeltilir", () => UiEditCorrectionChecksAsync(main, db));
        await test("Belge düzenleme liste filtrelerini korur", () => UiDocumentEditChecksAsync(main, db));
        await test("Boş arşivde ilk ürün yönlendirmesi", () => UiEmptyGuidanceChecksAsync(main, root));
        await test("2.1 tarih filtreli liste ve yazdırma", () => Filtering(main, capture));
        await test("2.1 hesap ve ürün dökümünde tarih filtresi", () => ReportFiltering(main, db, capture));
        await test("2.1 işlem geçmişinde tarih filtresi", () => HistoryFiltering(main, db, capture));
        await test("2.1 küçük pencerede filtreler ve liste", () => SmallWindow(main, capture));
        // This check gets its own "support-3.0.1" archive with its own setup, so it does not
        // change the shared db; main is passed both as the owner and as the window argument.
        await test("3.0.1 destek, dönem kilidi, sıfırlama ve güncelleme ekranları", () =>
        {
            var support = new Database(Path.Combine(root, "support-3.0.1"), true);
            support.Setup("Deneme İşletmesi", "admin", "Test406406!");
            return RunSupportScreensAsync(main, capture, support, main);
        });
        // V3UiChecks creates a separate "v3-ui" archive under root, with its own settings, and
        // runs its checks against that archive.
        await V3UiChecks(main, root, test, capture);
        await V4UiChecks(main, root, test, capture);
        await V401UiChecks(main, root, test, capture);
        await V403UiChecks(main, root, test, capture);
        await ExpandedUiChecks(main, root, test);
    }

    /// <summary>
    /// Switches on warehouses, tracking, advanced products, payment accounts and labels in a fresh
    /// archive, adds a second warehouse, a product with stock 10 and a customer, then runs eleven
    /// ScreenScope checks in order over that state.
    /// </summary>
    static async Task V3UiChecks(Window owner, string root, Func<string, Func<Task>, Task> test, Action<Window, string> capture)
    {
        var db = new Database(Path.Combine(root, "v3-ui"), true); db.Setup("3.0 Ekran", "admin", "Test406406!");
        // The settings object is read, changed and saved back whole, so options not touched here
        // keep their stored values.
        var settings = db.ReadSettings(); settings.Warehouses = true; settings.Tracking = true; settings.AdvancedProducts = true; settings.PaymentAccounts = true; settings.Labels = true; db.SaveSettings(settings);
        db.SaveWarehouse(new Warehouse("other", "Şube deposu"));
        // The scope carries the owner, archive, capture callback and the product and customer that
        // every ScreenScope check builds on.
        var s = new ScreenScope { owner = owner, db = db, capture = capture, product = new Product { Name = "Ekran ürünü", Sell = 100, Tax = 20 }, customer = new Party { Name = "Ekran müşterisi" } };
        // The third SaveProduct argument is the opening stock, as in DatabaseTests.Item, so the
        // count, transfer and sale screens start from 10 units.
        db.SaveProduct(s.product, null, 10); db.SaveParty(s.customer);
        await test("3.0 seri takipli ürün gelişmiş alanlarla ekrandan kaydedilir", s.ExerciseSerializedProductScreenAsync);
        await test("3.0 stok sayımı ekranı sayılan miktarı kaydeder", s.ExerciseVisibleStockCountScreenAsync);
        await test("3.0 depolar arası transfer ekranı stoğu korur", s.ExerciseVisibleTransferScreenAsync);
        await test("3.0 stok konumları ekranı arar ve süzer", s.ExerciseVisibleStockLocationScreenAsync);
        await test("3.0 taslaklar ekranı seçilen taslağa devam eder", s.ExerciseVisibleDraftsScreenAsync);
        await test("3.0 ortak ürün seçici yeni ürün düğmesini gösterir", s.ExerciseSharedProductPickerScreenAsync);
        await test("3.0 arşiv ekranı ürünü yeniden etkinleştirir", s.ExerciseArchiveScreenAsync);
        await test("3.0 toplu fiyat ekranı önizlemeden sonra uygular", s.ExerciseBulkPriceScreenAsync);
        await test("3.0 belgede ödeme hesabı ve kalan borç işlenir", s.ExerciseVisibleDocumentPaymentAsync);
        await test("3.0 etiket çıktısı ekranda sayfalanır", s.ExerciseVisibleLabelOutputAsync);
        await test("3.0 çalışma ayarları küçük pencerede kaydedilir", s.ExerciseVisibleWorkingSettingsAsync);
    }

    // Confirms the next recovery-code window and returns its code.
    static async Task<string> UiRecoveryCodeAsync(Window owner)
    {
        RecoveryCodeWindow? dialog = null;
        // Polls up to 160 times with 25 ms pauses (about four seconds), because other code opens
        // the dialog; the last matching entry in Application.Current.Windows is taken.
        for (var i = 0; i < 160 && dialog == null; i++)
        {
            dialog = Application.Current.Windows.OfType<RecoveryCodeWindow>().LastOrDefault();
            if (dialog == null) await Task.Delay(25);
        }
        // If no dialog appeared after the full wait, the check fails with a timeout instead of a
        // null reference.
        if (dialog == null) throw new TimeoutException("Kod penceresi açılmadı.");
        // Single throws if the dialog's fields hold no check box or several, so a layout change
        // fails here and does not pass silently.
        dialog.Fields.Children.OfType<CheckBox>().Single().IsChecked = true;
        await dialog.Save();
        // Code is read after Save returns, so the caller gets the value of the dialog it just
        // confirmed.
        return dialog.Code;
    }

    /// <summary>
    /// Runs once the editor has loaded. It checks that the grid shows one row per line of the
    /// stored document, raises the first row's quantity by one without saving, captures the screen
    /// and completes task. TrySetResult and TrySetException never throw if the task is already
    /// completed, and the catch hands assertion failures to whoever awaits the task.
    /// </summary>
    static void MilestoneEditorLoaded(MainWindow main, Database db, DocumentWindow editor, Document old, TaskCompletionSource task)
    {
        try
        {
            // The first DataGrid among the editor's descendants is taken as the line grid.
            var grid = Descendants(editor).OfType<DataGrid>().First();
            Assert(grid.Items.Count == old.Lines.Count, "UI doğrulama başarısız");
            ((Line)grid.Items[0]).Quantity += 1;
            // The quantity change is made on the bound Line object itself and is never saved
            // before the editor closes.
            Capture(editor, "belge-kaydedilmeyen-degisiklik");
            task.TrySetResult();
        }
        catch (Exception error) { task.TrySetException(error); }
        finally { typeof(DocumentWindow).GetField("allowClose", BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(editor, true); editor.Close(); }
    }

    /// <summary>
    /// Input falls back to the first text box for any key other than "p" and "c"; First throws if
    /// the form has no such control.
    /// </summary>
    private static class TestSupport
    {
        // t: first text box, c: recovery code box, p: first password box
        internal static FrameworkElement Input(FormWindow form, string key) => key switch
        {
            "p" => form.Fields.Children.OfType<PasswordBox>().First(),
            "c" => Field(form, "Kurtarma kodu"),
            _ => form.Fields.Children.OfType<TextBox>().First()
        };
    }

    private sealed partial class V401UiScope
    {
        /// <summary>
        /// Imports a CSV with a header and 320 product rows into a fresh archive, where only data
        /// row 305 has stock -1. The check follows that row through filtering, a cancelled fix and
        /// a fix that is refused. It ends by checking that saving the import writes no product at
        /// all while one row is still in error.
        /// </summary>
        internal async Task ImportErrorScreen()
        {
            Database imported = new(Path.Combine(root, "v401-ui-errors"), true); imported.Setup("Aktarım", "admin", "Test406406!");
            string path = Path.Combine(root, "v401-ui-errors.csv");
            // With the header as row 1, data row i sits on file row i + 1, so the bad row i = 305
            // is reported as row 306 below.
            Tabular.Csv(path, new[] { new[] { "Ürün adı", "Başlangıç stoğu" } }.Concat(Enumerable.Range(1, 320).Select(i => new[] { "Ürün " + i, i == 305 ? "-1" : "1" })));
            await captureWindow<ImportWindow>(() => { new ImportWindow(imported) { Owner = owner }.ShowDialog(); }, async window =>
            {
                await window.LoadFile(path);
                DataGrid grid = Descendants(window).OfType<DataGrid>().Single();
                // Before filtering, the grid holds 300 rows and none of them carries an error,
                // although the file has 320 data rows.
                EnsureScreen(grid.Items.Count == 300 && grid.Items.Cast<ImportRow>().All(r => r.Error.Length == 0));
                // The check box is found by its exact caption, so renaming it breaks Single here.
                window.Fields.Children.OfType<CheckBox>().Single(c => c.Content?.ToString() == "Yalnızca hatalı satırları göster").IsChecked = true;
                // With only faulty rows shown, exactly one row remains and it is file row 306.
                EnsureScreen(grid.Items.Count == 1 && ((ImportRow)grid.Items[0]).Row == 306);
                grid.SelectedIndex = 0;
                // Raising Click on the button runs the same handler a mouse click would;
                // captureWindow then catches the FormWindow that the handler opens.
                Action edit = () => FindButton(window, "Seçili satırı düzelt").RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
                // The first edit form is closed untouched, and the next step waits until the
                // import window's Save button is enabled again before reopening.
                await captureWindow<FormWindow>(edit, form => { form.Close(); return Task.CompletedTask; });
                await wait(() => window.SaveButton.IsEnabled);
                await captureWindow<FormWindow>(edit, async form =>
                {
                    // Replacing -1 with another negative value must be refused: the form stays
                    // visible and its message mentions "negatif".
                    Field(form, "Başlangıç stoğu").Text = "-2";
                    await form.Save();
                    EnsureScreen(form.IsVisible && form.Message.Text.Contains("negatif"), form.Message.Text);
                    capture(form, "v401-aktarim-300-sonrasi-hata");
                });
                await wait(() => window.SaveButton.IsEnabled);
                await window.Save();
                // Saving with the error still present leaves the window open and the row's error
                // in place, and the archive holds no products, so none of the 319 valid rows is
                // written either.
                EnsureScreen(window.IsVisible && ((ImportRow)grid.Items[0]).Error.Length > 0 && imported.Products("", 0, 50, false).Count == 0);
            });
        }

        /// <summary>
        /// Creates a supplier and an approved purchase order. It then opens the company logo window
        /// and the order confirmation window at 460×400 and checks that every action button stays
        /// inside the window and that the confirmation text names the supplier.
        /// </summary>
        internal async Task LogoSmallWindowScreen()
        {
            Party vendor = new() { Name = "Küçük Pencere Tedarik" }; db.SaveParty(vendor);
            TradeFile order = new() { Kind = "Alış siparişi", Title = "Onay yazısı", PartyId = vendor.Id, Lines = [new TradeLine { Amount = new Line { Name = "Özel üretim malzeme", Unit = "Adet", Quantity = 1, Price = 10, Tax = 20 } }] };
            db.SaveTrade(order); db.SetTradeStatus(order.Id, order.Revision, "Onaylandı");
            // Both windows are built up front; each is shown, checked, captured and closed in
            // turn, and the finally closes it even when an assertion fails.
            foreach (FormWindow w in new FormWindow[] { new CompanyLogoWindow(db), new OrderConfirmationWindow(db, db.GetTrade(order.Id)!) })
            {
                w.Owner = owner; w.Width = 460; w.Height = 400; w.Show();
                try
                {
                    // The short delay plus UpdateLayout makes button positions reflect the reduced
                    // size before assertInside measures them.
                    await Task.Delay(80); w.UpdateLayout();
                    foreach (Button b in Descendants(w.Actions).OfType<Button>()) assertInside(w, b);
                    // For the logo window the condition is true by its first clause, so only the
                    // confirmation window's text is checked.
                    EnsureScreen(w is not OrderConfirmationWindow || Field(w, "Sipariş onay metni").Text.Contains(vendor.Name));
                    capture(w, "v401-kucuk-" + w.GetType().Name);
                }
                finally { w.Close(); }
            }
        }
    }

    private sealed partial class V403UiScope
    {
        /// <summary>
        /// These fields are set by whoever creates the scope; the null! initialisers mean every
        /// method assumes they were assigned first.
        /// </summary>
        public string root = "";
        public Window owner = null!;
        public Database db = null!;
        public Action<Window, string> capture = null!;

        /// <summary>
        /// Turns on tax-inclusive price entry and fills the product form. It checks that the
        /// summary line reacts to the tax rate, then saves 240 at 20% tax and checks the stored
        /// selling price.
        /// </summary>
        internal async Task PriceHelperScreen()
        {
            var settings = db.ReadSettings(); settings.ProductTaxEntry = true; db.SaveSettings(settings);
            await DriveForm(() => CatalogForms.Product(owner, db, null, null), async form =>
            {
                Field(form, "Ürün / hizmet adı").Text = "Dahil fiyatlı ürün";
                Field(form, "Satış birim fiyatı").Text = "100";
                form.Fields.Children.OfType<CheckBox>().Single(c => c.Content?.ToString() == "Ürün fiyatlarını KDV dahil gir").IsChecked = true;
                var summary = form.Fields.Children.OfType<TextBlock>().Single(t => t.Text.Contains("Satış: KDV hariç"));
                string before = summary.Text;
                // With the tax-inclusive box just ticked and 100 entered, the summary must still
                // read 100 excluding tax, and the price label must switch to its "KDV dahil" form.
                ExpectScreen(before.Contains("Satış: KDV hariç " + N.Money(100m, "TRY")) && form.Fields.Children.OfType<TextBlock>().Any(t => t.Text.StartsWith("Satış birim fiyatı · TL / KDV dahil")));
                Field(form, "KDV oranı").Text = "10";
                // Changing the rate to 10 must change the summary text, which shows that the
                // helper recalculates on rate edits.
                ExpectScreen(summary.Text != before);
                Field(form, "KDV oranı").Text = "20";
                Field(form, "Satış birim fiyatı").Text = "240";
                capture(form, "v403-dahil-fiyat");
                await form.Save();
                ExpectScreen(!form.IsVisible, form.Message.Text);
            });
            // A price of 240 entered including 20% tax is stored as Sell 200, since 240 / 1.20 =
            // 200, so the stored price excludes tax.
            ExpectScreen(db.Products("Dahil fiyatlı ürün", 0, 50, false).Rows.Single().Sell == 200m);
        }

        // Opens the bulk window for all products and waits for its preview.
        async Task<DataGrid> Preview(FormWindow form, string increase)
        {
            form.Fields.Children.OfType<ComboBox>().First().SelectedItem = "Tüm ürünler";
            Field(form, "Satış fiyatı değişimi").Text = increase;
            await Task.Delay(50);
            clickButton(form, "Önizle");
            var grid = Descendants(form).OfType<DataGrid>().Single();
            // The preview fills in later, so the wait ends only when the fields are enabled again
            // and the grid has at least one row.
            await wait(() => form.Fields.IsEnabled && grid.Items.Count > 0);
            return grid;
        }

        /// <summary>
        /// Adds 60 products priced 10 and previews a 10% rise. It checks the two-page preview of 50
        /// rows per page, then tries Save before and after ticking the confirmation box and
        /// verifies the applied price.
        /// </summary>
        internal async Task BulkPreviewScreen()
        {
            for (var i = 0; i < 60; i++) db.SaveProduct(new Product { Name = "Toplu ürün " + i, Sell = 10, Tax = 20 }, null, 0);
            // Count is the total number of matching products, not the rows on one page, so count -
            // 50 is the size of the second preview page; the "1 / 2" text needs the total to be
            // between 51 and 100.
            long count = db.Products("", 0, 50, false).Count;
            await DriveForm(() => new BulkPriceWindow(db, []) { Owner = owner }.ShowDialog() == true, async form =>
            {
                var grid = await Preview(form, "10");
                ExpectScreen(grid.Items.Count == 50 && form.Fields.Children.OfType<TextBlock>().Any(t => t.Text.Contains("ürün etkilenecek · Önizleme sayfası 1 / 2")));
                clickButton(form, "Sonraki ›");
                ExpectScreen(grid.Items.Count == count - 50);
                await form.Save();
                // Save before the confirmation box is ticked leaves the form open and the Save
                // button disabled.
                ExpectScreen(form.IsVisible && !form.SaveButton.IsEnabled);
                form.Fields.Children.OfType<CheckBox>().Single().IsChecked = true;
                // Shrinking the form to 520×560 before the final save checks that the Save button
                // stays reachable on a small window.
                form.Width = 520; form.Height = 560; form.UpdateLayout();
                assertInside(form, form.SaveButton);
                capture(form, "v403-toplu-onizleme");
                await form.Save();
                ExpectScreen(!form.IsVisible, form.Message.Text);
            });
            // A 10% rise on 10 gives 10 × 1.10 = 11.
            ExpectScreen(db.Products("Toplu ürün 0", 0, 50, false).Rows.Single().Sell == 11m);
        }

        /// <summary>
        /// After a preview and a ticked confirmation, editing the percentage must untick the
        /// confirmation, disable Save and clear the preview grid; a Save then stays open and its
        /// message mentions "önizleme".
        /// </summary>
        internal async Task BulkResetScreen()
        {
            await DriveForm(() => new BulkPriceWindow(db, []) { Owner = owner }.ShowDialog() == true, async form =>
            {
                var grid = await Preview(form, "10");
                var confirm = form.Fields.Children.OfType<CheckBox>().Single();
                confirm.IsChecked = true;
                ExpectScreen(form.SaveButton.IsEnabled);
                Field(form, "Satış fiyatı değişimi").Text = "20";
                ExpectScreen(confirm.IsChecked == false && !form.SaveButton.IsEnabled && grid.Items.Count == 0);
                capture(form, "v403-toplu-sifirlandi");
                await form.Save();
                ExpectScreen(form.IsVisible && form.Message.Text.Contains("önizleme"), form.Message.Text);
            });
            // The price is still 11 from BulkPreviewScreen, so this check must run after that one;
            // an applied 20% would have given 11 × 1.20 = 13.2.
            ExpectScreen(db.Products("Toplu ürün 0", 0, 50, false).Rows.Single().Sell == 11m);
        }
    }

    private sealed partial class V4UiScope
    {
        /// <summary>
        /// Opens a second MainWindow over db and hides, then restores, the Barcode column of the
        /// products page through the columns dialog. It also checks that the hidden state survives
        /// leaving the page and is stored under the "main-Ürünler" view settings.
        /// </summary>
        internal async Task ColumnScreen()
        {
            MainWindow main = new(db) { Owner = owner }; main.Show();
            try
            {
                await Task.Delay(150);
                // Barcode navigates to the products page on each call and looks the column up by
                // header, so every call returns the column as currently built; Single requires one
                // grid in the window.
                async Task<DataGridColumn> Barcode() { await ShowPage(main, "Ürünler"); return Descendants(main).OfType<DataGrid>().Single().Columns.Single(c => c.Header?.ToString() == "Barkod"); }
                // Choose opens the columns dialog through the "Sütunlar" button, sets the Barcode
                // box and saves.
                Task Choose(bool visible) => Drive(() => { clickButton(main, "Sütunlar"); return true; }, async form =>
                {
                    form.Fields.Children.OfType<CheckBox>().Single(c => c.Content?.ToString() == "Barkod").IsChecked = visible;
                    capture(form, "v4-sutunlar");
                    await form.Save();
                });
                var column = await Barcode();
                CheckScreen(column.Visibility == Visibility.Visible);
                await Choose(false);
                CheckScreen(column.Visibility == Visibility.Collapsed);
                // Showing another page and coming back re-reads the column, so a Collapsed result
                // here proves the choice was kept and not just left on the old column object.
                await ShowPage(main, "Özet");
                column = await Barcode();
                CheckScreen(column.Visibility == Visibility.Collapsed && !db.ViewSettings("main-Ürünler").Columns.Single(c => c.Key == "Barcode").Visible);
                await Choose(true);
                CheckScreen(column.Visibility == Visibility.Visible);
            }
            finally { main.Close(); }
        }

        /// <summary>
        /// Starts two saves of a new quote at the same time and then requires exactly one more
        /// quote in the archive, with the edited title, so concurrent Save calls must not insert
        /// twice.
        /// </summary>
        internal async Task NewQuoteScreen()
        {
            long before = db.TradeFiles("Satış teklifi").Count;
            TradeFile quote = new() { Kind = "Satış teklifi", Lines = [new TradeLine { Amount = new Line { ProductId = p.Id, Name = p.Name, Unit = p.Unit, Quantity = 2, Price = 100, Tax = 20 } }] };
            await captureWindow<TradeEditor>(() => { new TradeEditor(db, quote) { Owner = owner }.ShowDialog(); }, async editor =>
            {
                Field(editor, "Belge başlığı").Text = "Yeni teklif";
                capture(editor, "v4-yeni-teklif");
                await Task.WhenAll(editor.Save(), editor.Save());
                CheckScreen(!editor.IsVisible, editor.Message.Text);
            });
            CheckScreen(db.TradeFiles("Satış teklifi").Count == before + 1 && db.GetTrade(quote.Id)!.Title == "Yeni teklif");
        }

        /// <summary>
        /// Opens five forms at 640×520 one after another and checks that each one's Save button
        /// stays inside the window; the finally closes each form even on failure.
        /// </summary>
        internal async Task SmallWindowScreens()
        {
            foreach (FormWindow w in new FormWindow[] { new TradeEditor(db, request.Copy()), new TradeDeliveryWindow(db, order), new QuickSaleWindow(db), new BulkPriceWindow(db, [p]), new OrderConfirmationWindow(db, order) })
            {
                w.Owner = owner; w.Width = 640; w.Height = 520; w.Show();
                try { await Task.Delay(80); w.UpdateLayout(); assertInside(w, w.SaveButton); capture(w, "v4-kucuk-" + w.GetType().Name); }
                finally { w.Close(); }
            }
        }

        /// <summary>
        /// Switches warehouses off for this check and restores them in the finally even when it
        /// fails. The check adds a second barcoded product, checks that an empty sale is refused,
        /// scans three codes and saves. The stock of p must then drop by the two units scanned.
        /// </summary>
        internal async Task QuickSaleScreen()
        {
            var settings = db.ReadSettings(); settings.Warehouses = false; db.SaveSettings(settings);
            try
            {
                Product second = new() { Name = "Çelik somun", Barcode = "869402", Sell = 10, Tax = 20 }; db.SaveProduct(second, null, 20);
                decimal stock = db.GetProduct(p.Id)!.Stock;
                await captureWindow<QuickSaleWindow>(() => { new QuickSaleWindow(db) { Owner = owner }.ShowDialog(); }, async quick =>
                {
                    await quick.Save();
                    CheckScreen(quick.IsVisible && quick.Saved == null && quick.Message.Text.Contains("barkod"), quick.Message.Text);
                    TextBox scan = Field(quick, "Barkod okut");
                    // Scanning 869401 twice must add to one line: the result is two lines, with p
                    // at quantity 2 and the second product after it.
                    foreach (var code in new[] { "869401", "869402", "869401" })
                    {
                        scan.Text = code;
                        // The Enter key event is built against the text box's presentation source
                        // and routed as KeyDown, which is how the window receives a scanner's
                        // Enter.
                        scan.RaiseEvent(new KeyEventArgs(Keyboard.PrimaryDevice, PresentationSource.FromVisual(scan), 0, Key.Enter) { RoutedEvent = Keyboard.KeyDownEvent });
                    }
                    // The window's non-public pending task is read through reflection and awaited,
                    // so all scan lookups have finished before the grid is read.
                    await (Task)typeof(QuickSaleWindow).GetField("pending", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(quick)!;
                    var lines = Descendants(quick).OfType<DataGrid>().Single().Items.Cast<Line>().ToList();
                    CheckScreen(lines.Count == 2 && lines[0].ProductId == p.Id && lines[0].Quantity == 2 && lines[1].ProductId == second.Id);
                    capture(quick, "v4-hizli-satis");
                    await quick.Save();
                    CheckScreen(!quick.IsVisible && quick.Saved!.Lines.Count == 2, quick.Message.Text);
                });
                // Two units of p were sold, so the stored stock is the earlier value minus 2.
                CheckScreen(db.GetProduct(p.Id)!.Stock == stock - 2);
            }
            finally { settings.Warehouses = true; db.SaveSettings(settings); }
        }

        /// <summary>
        /// Tries to save a delivery with nothing received, then enters 0 for the selected line.
        /// Each attempt must be refused with its own message, and afterwards the archive must hold
        /// the same number of documents with nothing received on the order's first line.
        /// </summary>
        internal async Task MissingDeliveryScreen()
        {
            long documents = db.Documents("", 0, 50, "", false, null).Count;
            await captureWindow<TradeDeliveryWindow>(() => { new TradeDeliveryWindow(db, order) { Owner = owner }.ShowDialog(); }, async delivery =>
            {
                await delivery.Save();
                CheckScreen(delivery.IsVisible && delivery.Message.Text.Contains("en az bir kalem"), delivery.Message.Text);
                // Selecting the first row is what the "Seçili kalemi teslim al" button acts on.
                delivery.Fields.Children.OfType<DataGrid>().First().SelectedIndex = 0;
                await Drive(() => { clickButton(delivery, "Seçili kalemi teslim al"); return true; }, async entry =>
                {
                    Field(entry, "Miktar").Text = "0";
                    await entry.Save();
                    CheckScreen(entry.IsVisible && entry.Message.Text.Contains("pozitif"), entry.Message.Text);
                });
                capture(delivery, "v4-eksik-teslim");
                await delivery.Save();
                CheckScreen(delivery.IsVisible, delivery.Message.Text);
            });
            CheckScreen(db.Documents("", 0, 50, "", false, null).Count == documents && db.GetTrade(order.Id)!.Lines[0].Received == 0);
        }

        /// <summary>
        /// Builds a quote with 1500-character terms and 120 lines, where every fifth line has a
        /// 300-character name, and renders it both as the external quote and as the comparison
        /// report. Each must run over several pages, with every cell inside a 595×842 page (A4 in
        /// PostScript points). Each is also saved as a PDF under root and shown in an output
        /// window.
        /// </summary>
        internal async Task LongPdfScreen()
        {
            var settings = db.ReadSettings();
            // i % 5 == 0 holds for i = 0, 5, … 115, so 24 of the 120 line names carry the
            // 300-character run.
            TradeFile quote = new() { Kind = "Satış teklifi", Number = "TEK-UZUN", Title = "Uzun teklif", PartyName = "Çığ Yapı ★", Terms = new string('Ş', 1500),
                Lines = [.. Enumerable.Range(0, 120).Select(i => new TradeLine { Amount = new Line { Name = "Uzun kalem ÇĞİÖŞÜ " + i + " " + new string('W', i % 5 == 0 ? 300 : 12), Quantity = 1.5m, Price = 10, Tax = 20 } })] };
            foreach (var (report, name) in new[] { (TradeOutputs.External(quote), "v4-uzun-teklif"), (TradeOutputs.Comparison(quote, []), "v4-uzun-karsilastirma") })
            {
                var pages = await Outputs.Work(() => Outputs.Build(settings, report));
                CheckScreen(pages.Count > 1 && pages.All(page => page.Cells.All(c => c.X + c.Width <= 595 && c.Y + c.Height <= 842)), name);
                File.WriteAllBytes(Path.Combine(root, name + ".pdf"), await Outputs.Work(() => Outputs.Pdf(pages)));
                var output = new OutputWindow(settings, report, name) { Owner = owner }; output.Show();
                // The output window is captured only once its page view has a paginator, meaning
                // pages are ready to draw.
                try { await wait(() => Descendants(output).OfType<DocumentPageView>().Single().DocumentPaginator != null); capture(output, name); }
                finally { output.Close(); }
            }
        }
    }
}
