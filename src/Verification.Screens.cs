/*
 * Drives the application's real WPF windows the way a user would: it fills fields, presses Save,
 * answers or cancels prompts, then asserts on window visibility, error messages, layout and the
 * database state left behind. Most checks pass an opener and an async callback to Drive, and the
 * callback works the form it is given. Private members such as RecoverySettings, EditDocument,
 * DocumentWindow.Save and its date and allowClose fields are reached by reflection. The checks
 * share state and must run in order: UiProductChecksAsync creates the product coded UI-001, which
 * UiPriceStepChecksAsync and UiPhotoChecksAsync then find with Single().
 */
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace StokDepo;

public static partial class Verification
{
    /// <summary>
    /// Works on its own database under root, so a cancelled setup or password change cannot disturb
    /// the database the other checks share. Both halves prove that cancelling the confirmation
    /// leaves the window open and the data unchanged.
    /// </summary>
    public static async Task UiRecoveryCancelChecksAsync(MainWindow main, string root)
    {
        var local = new Database(Path.Combine(root, "cancel-recovery"), true, null, null);
        await Drive(() => new LoginWindow(local) { Owner = main }.ShowDialog().GetValueOrDefault(),
            async form =>
            {
                Field(form, "").Text = "İptal";
                // Every password box gets the same value, so the password and its confirmation
                // always match and only the cancelled prompt can stop the save.
                foreach (var box in form.Fields.Children.OfType<PasswordBox>())
                    box.Password = "OldPass406!";
                // The cancelling task starts before Save and is awaited after it, so it is already
                // running while Save raises its prompt.
                var cancel = CancelNextPromptAsync();
                await form.Save();
                await cancel;
                Assert(form.IsVisible && local.NeedsSetup, "UI doğrulama başarısız");
            });
        // The code is generated here and passed to Setup, so the test knows it and can type it
        // into the recovery window.
        string code = Database.NewRecoveryCode();
        local.Setup("Test", "owner", "OldPass406!", code);
        await Drive(() => new RecoveryWindow(local, "owner") { Owner = main }.ShowDialog().GetValueOrDefault(),
            async form =>
            {
                Field(form, "").Text = code;
                foreach (var box in form.Fields.Children.OfType<PasswordBox>())
                    box.Password = "NewPass406!";
                var cancel = CancelNextPromptAsync();
                await form.Save();
                await cancel;
                Assert(form.IsVisible, "UI doğrulama başarısız");
            });
        // Both the old password and the recovery code must still sign in as admin, which shows
        // that the cancelled recovery wrote nothing.
        Assert(local.Login("owner", "OldPass406!").Admin && local.CheckRecoveryCode("owner", code).Admin,
            "UI doğrulama başarısız");
    }

    /// <summary>
    /// Opens the recovery settings dialog through its private opener and returns true as the dialog
    /// result for Drive. A wrong password must keep the dialog open with no code stored. The right
    /// password must close it and store a code that validates for admin.
    /// </summary>
    public static async Task UiRecoverySettingsChecksAsync(MainWindow main, Database db)
    {
        await Drive(() =>
        {
            // The method is looked up by name, so renaming it breaks this check only at run time,
            // when the null-forgiven lookup fails.
            typeof(MainWindow).GetMethod("RecoverySettings", BindingFlags.Instance | BindingFlags.NonPublic)!
                .Invoke(main, null);
            return true;
        }, async form =>
        {
            // Single() requires the dialog to hold exactly one password box.
            var pass = form.Fields.Children.OfType<PasswordBox>().Single();
            pass.Password = "wrong";
            await form.Save();
            Assert(form.IsVisible && !db.HasRecoveryCode(), "UI doğrulama başarısız");
            // The assertion below passes only if this is the admin password of db.
            pass.Password = "Demo406406!";
            Capture(form, "kurtarma-ayarlari");
            // The code watcher is started before Save so it is already running when Save produces
            // the new code, and the awaited result is the code checked against the database.
            var generated = UiRecoveryCodeAsync(main);
            await form.Save();
            string code = await generated;
            Assert(!form.IsVisible && db.HasRecoveryCode() &&
                db.CheckRecoveryCode("admin", code).Admin, "UI doğrulama başarısız");
        });
    }

    /// <summary>
    /// Checks that the main window can be maximized, then shrinks it and asserts that its width is
    /// still kept at 820 or more. It ends back at 1240 by 790, the size the later checks capture
    /// at.
    /// </summary>
    public static async Task UiScrollChecksAsync(MainWindow main)
    {
        main.WindowState = WindowState.Maximized;
        // The short delay lets the state change take effect before it is read back.
        await Task.Delay(80);
        Assert(main.WindowState == WindowState.Maximized, "UI doğrulama başarısız");
        main.WindowState = WindowState.Normal; // pencere boyuna çevir, sonrası bunu bekler
        main.Width = 1240; main.Height = 790;
        await ShowPage(main, "Özet");
        Capture(main, "01-ozet");
        // UpdateLayout forces a measure pass, so ActualWidth reflects the new 900 width before the
        // assertion reads it.
        main.Width = 900; main.Height = 620; main.UpdateLayout();
        Assert(main.ActualWidth >= 820, "UI doğrulama başarısız");
        Capture(main, "02-kucuk-ekran"); main.Width = 1240; main.Height = 790;
    }

    /// <summary>
    /// Creates a product through the form with mixed decimal separators. Comma values 12,5 and 1,5
    /// and the dot value 25.5 must all parse, stored as Stock 1.5 and Sell 25.5, and the unit combo
    /// box must accept free text.
    /// </summary>
    public static async Task UiProductChecksAsync(MainWindow main, Database db)
    {
        // The total count is taken first so the check can prove that exactly one row was added.
        long productCount = db.Products("", 0, 50, false).Count;
        await Drive(() => CatalogForms.Product(main, db, null, null), async form =>
        {
            Field(form, "Product.Name").Text = "UI deneme ürünü";
            Field(form, "Product.Code").Text = "UI-001";
            Field(form, "Product.Tax").Text = "12,5";
            Field(form, "Product.Sell").Text = "25.5";
            Field(form, "Product.Stock").Text = "1,5";
            form.Fields.Children.OfType<ComboBox>().Last().Text = "Özel takım";
            Capture(form, "urun-formu");
            // Two saves start before either is awaited, which simulates a double click. The count
            // check at the end fails if the second save inserts a duplicate.
            var save = form.Save();
            var duplicateSave = form.Save();
            await Task.WhenAll(save, duplicateSave);
            // The form's own message is the failure text, so a rejected save reports the form's
            // reason.
            Assert(!form.IsVisible, form.Message.Text);
        });
        var created = db.Products("UI-001", 0, 50, false).Rows.Single();
        Assert(db.Products("", 0, 50, false).Count == productCount + 1 &&
            created.Stock == 1.5m && created.Sell == 25.5m && created.Unit == "Özel takım", "UI doğrulama başarısız");
    }

    /// <summary>
    /// Edits only the name of the product created earlier. The form must show the stored 25.5 as
    /// 25,5, and saving must leave both the price and the stock unchanged.
    /// </summary>
    public static async Task UiPriceStepChecksAsync(MainWindow main, Database db)
    {
        var product = db.Products("UI-001", 0, 50, false).Rows.Single();
        await Drive(() => CatalogForms.Product(main, db, product, null), form =>
        {
            Assert(Field(form, "Product.Sell").Text == "25,5", "UI doğrulama başarısız");
            Field(form, "Product.Name").Text = "Düzeltilmiş UI ürünü";
            return form.Save();
        });
        Assert(db.GetProduct(product.Id).Sell == 25.5m && db.GetProduct(product.Id).Stock == 1.5m, "UI doğrulama başarısız");
    }

    /// <summary>
    /// The name is entered with Turkish letters and found by a lowercase ASCII search, so this
    /// check relies on party search folding case and diacritics. Single() also fails if an earlier
    /// run left a second match.
    /// </summary>
    public static async Task UiPartyChecksAsync(MainWindow main, Database db)
    {
        await Drive(() => CatalogForms.Party(main, db, null), form =>
        {
            Field(form, "Party.Name").Text = "Şule Çığ";
            Field(form, "Party.Phone").Text = "0555 000 00 00";
            return form.Save();
        });
        Assert(db.Parties("sule cig", 0, 50).Rows.Single().Phone == "0555 000 00 00", "UI doğrulama başarısız");
    }

    public static async Task UiMilestoneChecksAsync(MainWindow main, Database db)
    {
        // Single() throws unless exactly one sale document exists at this point.
        var document = db.Documents("", 0, 50, "", false, null).Rows.Single(d => d.TypeId == "sale");
        var old = db.GetDocument(document.Id)!;
        var editor = new DocumentWindow(db, old, "sale") { Owner = main };
        var task = new TaskCompletionSource();
        // The handler is attached before ShowDialog because Loaded fires while the dialog is
        // opening. The awaited task completes only when MilestoneEditorLoaded sets it.
        editor.Loaded += (_, _) => MilestoneEditorLoaded(main, db, editor, old, task);
        editor.ShowDialog();
        await task.Task;
        Assert(db.GetDocument(document.Id)!.Total == old.Total, "UI doğrulama başarısız");
    }

    /// <summary>
    /// Links a 100 payment to a 100 debt, then reopens the payment and lowers it to 60. The link
    /// must survive the edit, and the remaining debt must be 100 − 60 = 40.
    /// </summary>
    public static async Task UiCashArrowChecksAsync(MainWindow main, Database db)
    {
        var first = db.Parties("", 0, 50).Rows.First();
        var debt = new CashEntry { Kind = "Alacak kaydı", PartyId = first.Id, Amount = 100m };
        db.SaveCash(debt, "");
        var payment = new CashEntry { PartyId = first.Id, Amount = 100m };
        // debt.Id is read after SaveCash, so the link relies on the saved debt having its id by
        // then.
        db.SaveCash(payment, debt.Id);
        await Drive(() => new CashWindow(db, payment) { Owner = main }.ShowDialog().GetValueOrDefault(),
            async form =>
            {
                // The delay gives the window time to finish loading the entry before its amount is
                // overwritten.
                await Task.Delay(250);
                Field(form, "").Text = "60";
                await form.Save();
                Assert(!form.IsVisible, form.Message.Text);
            });
        Assert(db.CashDebt(payment.Id) == debt.Id &&
            db.DebtRemaining(debt.Id) == 40m, "UI doğrulama başarısız");
    }

    public static async Task UiPhotoChecksAsync(MainWindow main, Database db, string root)
    {
        // A blank 1600×1200 image in 24-bit BGR: the stride is 1600 × 3 = 4800 bytes per row, and
        // the buffer is 4800 × 1200 = 5,760,000 bytes.
        var source = BitmapSource.Create(1600, 1200, 96, 96, PixelFormats.Bgr24, null, new byte[5760000], 4800);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(source));
        string path = Path.Combine(root, "photo.png");
        using (var file = File.Create(path))
        {
            encoder.Save(file);
        }
        byte[] normalized = CatalogForms.NormalizePhoto(path);
        var product = db.Products("UI-001", 0, 50, false).Rows.Single();
        db.SaveProduct(product, normalized, 0m);
        byte[] stored = db.Image(db.GetProduct(product.Id).ImageId);
        // The stored image must match the normalized bytes exactly, and when decoded it must fit
        // within 1000 pixels on each side.
        Assert(stored.AsSpan().SequenceEqual(normalized), "UI doğrulama başarısız");
        using var imageStream = new MemoryStream(stored);
        // OnLoad decodes the whole frame while the memory stream is still open.
        var frame = BitmapDecoder.Create(imageStream, BitmapCreateOptions.None, BitmapCacheOption.OnLoad).Frames[0];
        Assert(frame.PixelWidth <= 1000 && frame.PixelHeight <= 1000, "UI doğrulama başarısız");
        await ShowPage(main, "Ürünler");
    }

    public static async Task UiWindowSizeChecksAsync(MainWindow main, Database db)
    {
        // Each window is shown, laid out, checked against the screen's work area, captured under
        // its type name and closed. Afterwards the main window must be enabled again.
        foreach (Window window in new Window[] { new CashWindow(db, null), new ImportWindow(db), new HelpWindow() })
        {
            window.Owner = main;
            window.Show();
            await Task.Delay(80);
            window.UpdateLayout();
            Assert(window.ActualHeight <= SystemParameters.WorkArea.Height, "UI doğrulama başarısız");
            Capture(window, window.GetType().Name);
            window.Close();
        }
        Assert(main.IsEnabled, "UI doğrulama başarısız");
    }

    public static async Task UiDocumentSmallScreenChecksAsync(MainWindow main, Database db)
    {
        // At 660 by 510 the content must scroll both ways, yet the save button must stay fully
        // inside the window.
        var window = new DocumentWindow(db, null, "sale") { Owner = main, Width = 660, Height = 510 };
        window.Show();
        await Task.Delay(100);
        window.UpdateLayout();
        var scroll = Descendants(window).OfType<ScrollViewer>().Single(s => s.Name == "DocumentContentScroll");
        Assert(scroll.ScrollableHeight > 0 && scroll.ScrollableWidth > 0, "UI doğrulama başarısız");
        var saveButton = Descendants(window).OfType<Button>().Single(b => b.Content?.ToString() == "Kaydet");
        // Translating the default point gives the button's top-left corner in window coordinates.
        Point position = saveButton.TranslatePoint(default, window);
        Assert(position.X >= 0 && position.Y >= 0 &&
            position.X + saveButton.ActualWidth <= window.ActualWidth &&
            position.Y + saveButton.ActualHeight <= window.ActualHeight, "UI doğrulama başarısız");
        scroll.ScrollToBottom();
        scroll.ScrollToRightEnd();
        window.UpdateLayout();
        // An unchanged position after scrolling to the bottom-right shows that the button sits
        // outside the scrolled content.
        Assert(saveButton.TranslatePoint(default, window) == position, "UI doğrulama başarısız");
        Capture(window, "belge-kucuk-ekran");
        window.Close();
    }

    public static async Task UiDocumentPreviewChecksAsync(MainWindow main, Database db)
    {
        var document = db.Documents("", 0, 50, "", false, null).Rows.First(d => d.TypeId == "sale");
        var window = new OutputWindow(db.ReadSettings(), db.GetDocument(document.Id)!) { Owner = main };
        window.Show();
        // The longer delay gives the preview time to paginate, after which exactly one page view
        // with a paginator must exist.
        await Task.Delay(500);
        var pages = Descendants(window).OfType<DocumentPageView>().ToList();
        Assert(pages.Count == 1 && pages[0].DocumentPaginator != null, "UI doğrulama başarısız");
        Capture(window, "belge-onizleme");
        window.Close();
    }

    /// <summary>
    /// A default tax of 101 must be rejected with a KDV message, and 0 must be accepted. A new
    /// product must then show 0 as its tax. Pressing Enter in the code field must be consumed
    /// without saving, and an invalid tax must be rejected. Existing sale totals must not change.
    /// </summary>
    public static async Task UiEditCorrectionChecksAsync(MainWindow main, Database db)
    {
        var document = db.Documents("", 0, 50, "", false, null).Rows.First(d => d.TypeId == "sale");
        decimal oldTotal = document.Total;
        await ShowPage(main, "İşletmem ve ayarlar");
        var settingsButton = Descendants(main).OfType<Button>().Single(b => b.Content?.ToString() ==
            "Firma bilgilerini ve tercihleri düzenle");
        await Drive(() => { settingsButton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent)); return true; },
            async form =>
            {
                Field(form, "Settings.DefaultTax").Text = "101";
                await form.Save();
                Assert(form.IsVisible && form.Message.Text.Contains("KDV"), "UI doğrulama başarısız");
                Field(form, "Settings.DefaultTax").Text = "0";
                await form.Save();
            });
        Assert(db.ReadSettings().DefaultTax == 0m, "UI doğrulama başarısız");
        await Drive(() => CatalogForms.Product(main, db, null, null), async form =>
        {
            Assert(Field(form, "Product.Tax").Text == "0", "UI doğrulama başarısız");
            Field(form, "Product.Name").Text = "KDV sıfır UI";
            var code = Field(form, "Product.Code");
            code.Text = "UI-KDV-0";
            // The key event needs the form's presentation source, and RoutedEvent must be set
            // before RaiseEvent can route it as a preview key-down.
            var enter = new KeyEventArgs(Keyboard.PrimaryDevice, PresentationSource.FromVisual(form), Environment.TickCount, Key.Enter)
            { RoutedEvent = Keyboard.PreviewKeyDownEvent };
            code.RaiseEvent(enter);
            // Handled but still visible and not busy means Enter was consumed without starting a
            // save.
            Assert(enter.Handled && form.IsVisible && !form.Busy, "UI doğrulama başarısız");
            Field(form, "Product.Tax").Text = "hata";
            await form.Save();
            Assert(form.IsVisible && form.Message.Text.Contains("KDV"), "UI doğrulama başarısız");
            Field(form, "Product.Tax").Text = "0";
            await form.Save();
        });
        Assert(db.Products("UI-KDV-0", 0, 50, false).Rows.Single().Tax == 0m &&
            db.GetDocument(document.Id)!.Total == oldTotal, "UI doğrulama başarısız");
    }

    /// <summary>
    /// Narrows the sales list to one document by date and number, then moves that document to the
    /// next day through the editor, saving twice at once. The edit must not add a document, and the
    /// filters must stay as they were. The emptied grid and the saved message show that the moved
    /// document now falls outside the kept date range.
    /// </summary>
    public static async Task UiDocumentEditChecksAsync(MainWindow main, Database db)
    {
        await ShowPage(main, "Alış / satış");
        var original = db.Documents("", 0, 50, "", false, null).Rows.First(d => d.TypeId == "sale");
        long initialCount = db.Documents("", 0, 50, "", false, null).Count;
        var filter = Descendants(main).OfType<RecordFilterBar>().Single();
        filter.From.SelectedDate = original.Date; filter.To.SelectedDate = original.Date;
        var searchBox = Descendants(main).OfType<TextBox>().Single(t => t.Name == "ListSearch");
        searchBox.Text = original.Number;
        // The pause lets the search box's pending input settle before the filter is applied.
        await Task.Delay(300);
        await filter.Apply();
        var done = new TaskCompletionSource();
        // The editor opens inside EditDocument, so this routine is queued on the dispatcher first
        // and runs while that call is still awaited.
        Application.Current.Dispatcher.BeginInvoke(async () =>
        {
            DocumentWindow? editor = null;
            try
            {
                // Polls up to 100 times at 20 ms, about two seconds, for the editor to appear.
                for (int attempt = 0; attempt < 100 && editor is null; attempt++)
                {
                    editor = Application.Current.Windows.OfType<DocumentWindow>().LastOrDefault();
                    if (editor is null) await Task.Delay(20);
                }
                Assert(editor is not null, "UI doğrulama başarısız");
                ((DatePicker)typeof(DocumentWindow).GetField("date", BindingFlags.NonPublic | BindingFlags.Instance)!
                    .GetValue(editor)!).SelectedDate = original.Date.AddDays(1);
                var closeMethod = typeof(DocumentWindow).GetMethod("Save", BindingFlags.NonPublic | BindingFlags.Instance)!;
                // Two concurrent saves test that a double save neither duplicates the document nor
                // leaves the editor open.
                await Task.WhenAll((Task)closeMethod.Invoke(editor, null)!,
                    (Task)closeMethod.Invoke(editor, null)!);
                Assert(!editor!.IsVisible, "UI doğrulama başarısız");
                done.TrySetResult();
            } catch (Exception ex)
            { done.TrySetException(ex); if (editor is not null) { typeof(DocumentWindow).GetField("allowClose",
                BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(editor, true); editor.Close(); } }
        });
        await (Task)typeof(MainWindow).GetMethod("EditDocument",
            BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(main, [db.GetDocument(original.Id), "sale"])!;
        await done.Task;
        Assert(filter.From.SelectedDate == original.Date && filter.To.SelectedDate == original.Date &&
            searchBox.Text == original.Number, "UI doğrulama başarısız");
        Assert(db.Documents("", 0, 50, "", false, null).Count == initialCount &&
            db.GetDocument(original.Id)!.Date == original.Date.AddDays(1),
            "UI doğrulama başarısız");
        Assert(Descendants(main).OfType<DataGrid>().Single().Items.Count == 0 &&
            Descendants(main).OfType<TextBlock>().Any(t => t.Text.Contains("İşlem kaydedildi.") &&
            t.Text.Contains("filtrelerini")), "UI doğrulama başarısız");
        Capture(main, "duzenleme-filtre-korunur");
    }

    /// <summary>
    /// Uses a freshly set up database that has no products. Starting a new sale there must show the
    /// add-product button and a hint to add a product first.
    /// </summary>
    public static async Task UiEmptyGuidanceChecksAsync(MainWindow main, string root)
    {
        var empty = new Database(Path.Combine(root, "empty-guidance"), true, null, null);
        empty.Setup("Yeni işletme", "admin", "Demo406406!", null);
        var window = new MainWindow(empty);
        window.Show();
        await Task.Delay(100);
        await (Task)typeof(MainWindow).GetMethod("EditDocument",
            BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(window, [null, "sale"])!;
        Assert(Descendants(window).OfType<Button>().Any(b => b.Content?.ToString() == "+ Ürün ekle"),
            "UI doğrulama başarısız");
        Assert(Descendants(window).OfType<TextBlock>().Any(t => t.Text.Contains("Önce + Ürün ekle")),
            "UI doğrulama başarısız");
        Capture(window, "ilk-urun-yonlendirme");
        window.Close();
    }
}
