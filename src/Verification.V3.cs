/*
 * Runs the 3.0 and 4.0 checks against real stores and real WPF windows. StoreScope lays out
 * product labels, proves every cell fits an A4 page and that the printed barcode decodes back to
 * the product code; it also reopens the store to confirm database integrity and unchanged
 * balances. PriceScope and StockScope make single store calls on products held in their fields.
 * ScreenScope opens each window with the fields it holds, fills controls, hands the window to
 * capture, saves, then reads the database to confirm the result; some checks read state left by
 * earlier ones, as the transfer expects the stock of 8 set by the count screen. V4CheckScope
 * creates a fresh store under root for each product-code and view-preference check.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Microsoft.Data.Sqlite;
using ZXing;
using ZXing.Common;
namespace StokDepo;
public static partial class Verification
{
    private sealed partial class StoreScope
    {
        internal void CheckLabelLayout()
        {
            Settings settings = new();
            // The name is over 100 characters with Turkish letters, so label layout must cope with
            // long non-ASCII text.
            Product product = new() { Name = "Çok uzun Türkçe ürün adı ığüşöç " + new string('X', 100), Code = "UR-000001", Sell = 100, Tax = 20 };
            List<PrintPage> pages = LabelOutput.Build(settings, [product], 25, true);
            // 595 by 842 are the A4 page size in PDF points; every cell on both pages must start
            // at or after the origin and end inside that box.
            Verify(pages.Count == 2 && pages.All(page => page.Cells.All(cell => cell.X >= 0 && cell.Y >= 0 && cell.X + cell.Width <= 595 && cell.Y + cell.Height <= 842)), "3.0 doğrulaması başarısız");
            // Outputs.Work runs the PDF build and GetAwaiter().GetResult() blocks until the bytes
            // are ready, so the file is written synchronously.
            File.WriteAllBytes(Path.Combine(root, "etiket-v3.pdf"), Outputs.Work(() => Outputs.Pdf(pages)).GetAwaiter().GetResult());
            BitMatrix matrix = new MultiFormatWriter().encode(product.Code, BarcodeFormat.CODE_128, 400, 100);
            // 120000 bytes is 400 × 100 pixels × 3 channels, the size RGB24 needs for the 400 by
            // 100 matrix encoded above.
            byte[] pixels = new byte[120000];
            // Each pixel is black (0) for a set module and white (255) otherwise, in all three
            // channels; pixel x=2, y=1 starts at index (1·400+2)·3 = 1206.
            for (int y = 0; y < 100; y++)
                for (int x = 0; x < 400; x++)
                    for (int channel = 0; channel < 3; channel++)
                        pixels[(y * 400 + x) * 3 + channel] = matrix[x, y] ? (byte)0 : (byte)255;
            // The ?. turns a failed decode into null, which cannot equal the code, so an
            // unreadable barcode fails the check.
            Verify(new BarcodeReaderGeneric().Decode(pixels, 400, 100, RGBLuminanceSource.BitmapFormat.RGB24)?.Text == product.Code, "3.0 doğrulaması başarısız");
        }
        internal void CheckReopenedStore()
        {
            // A second Database over the same root reads only what the first instance persisted.
            Database reopened = new(store.Root, true, null, null);
            reopened.Login("admin", "Test406406!");
            using (SqliteConnection connection = reopened.Open(false, null))
            {
                Verify((string)Database.Scalar(connection, "PRAGMA integrity_check", null) == "ok" && Database.Query<object>(connection, "PRAGMA foreign_key_check", r => r.GetValue(0), null).Count == 0, "3.0 doğrulaması başarısız");
                // Cash and the party balance from the reopened store must match the live store
                // instance, showing that no totals were lost across reopening.
                Verify(reopened.Overview().Cash == store.Overview().Cash && reopened.GetParty(party.Id).Balance == store.GetParty(party.Id).Balance, "3.0 doğrulaması başarısız");
            }
        }
    }
    private sealed class PriceScope
    {
        public Product first = null!;
        public Product second = null!;
        public StoreScope scope = null!;
        /// <summary>
        /// The first product is reloaded from the store while the second is passed as held in
        /// memory, so both kinds of input go through the same bulk call.
        /// </summary>
        internal void ApplyBulkPrices() { int increase = 10; int decrease = 20; scope.store.BulkProductPrices([scope.store.GetProduct(first.Id), second], increase, decrease); }
    }
    private sealed class StockScope
    {
        public Product item = null!;
        public StoreScope scope = null!;
        internal void AddStock() => scope.store.ChangeProductStock(StockRequest(scope.store, item.Id, "add", 1, null));
    }
    /// <summary>
    /// Holds the owner window, the database, the capture callback and a product and customer shared
    /// by all screen checks; these fields must be set before any method runs.
    /// </summary>
    private sealed class ScreenScope
    {
        public Window owner = null!;
        public Database db = null!;
        public Action<Window, string> capture = null!;
        public Product product = null!;
        public Party customer = null!;
        internal async Task ExerciseSerializedProductScreenAsync()
        {
            Func<bool> open = () => CatalogForms.Product(owner, db, null, null);
            // The series option is found by looking for the combo box whose items include "Seri".
            // A successful save closes the form; if it stays visible, the form's own message is
            // what gets reported.
            Func<FormWindow, Task> initialize = async form => { Field(form, "").Text = "Serili ekran ürünü"; Field(form, "Brand").Text = "Atlas"; Field(form, "Model").Text = "X3"; Field(form, "Shelf").Text = "A2"; form.Fields.Children.OfType<ComboBox>().Single(box => box.Items.Cast<object>().Any(item => item.ToString() == "Seri")).SelectedItem = "Seri"; capture(form, "v3-urun-gelismis"); await form.Save(); VerifyScreen(!form.IsVisible, form.Message.Text); };
            await Drive(open, initialize);
            // Single() requires exactly one match for "Atlas X3", and an empty Code would mean no
            // code was generated on save.
            Product saved = db.Products("Atlas X3", 0, 50, false).Rows.Single(); VerifyScreen(saved.Code.Length > 0 && saved.Tracking == "Seri" && saved.Shelf == "A2", "3.0 ekran doğrulaması başarısız");
        }
        internal async Task ExerciseVisibleStockCountScreenAsync()
        {
            StockBin bin = db.StockBins(product.Id, "", "", 5000).Single();
            Func<bool> open = () => new StockCountWindow(db, [bin]) { Owner = owner }.ShowDialog().GetValueOrDefault();
            // The continue button opens a nested counting dialog that blocks the click handler. So
            // the work that fills in 8 and saves it is queued through BeginInvoke before the
            // click, and it runs once the nested dialog pumps messages. It takes the last
            // FormWindow as the counting dialog, and the TaskCompletionSource carries success or
            // the exception back before the outer form is saved.
            Func<FormWindow, Task> initialize = async form => { Field(form, "").Text = "Ekran sayımı"; form.Fields.Children.OfType<DataGrid>().Single().SelectedIndex = 0; Button continueButton = form.Fields.Children.OfType<Button>().Single(); TaskCompletionSource done = new(); Application.Current.Dispatcher.BeginInvoke(async () => { try { FormWindow counting = Application.Current.Windows.OfType<FormWindow>().Last(); counting.Fields.Children.OfType<TextBox>().Single().Text = "8"; await counting.Save(); done.TrySetResult(); } catch (Exception ex) { done.TrySetException(ex); } }); continueButton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent)); await done.Task; capture(form, "v3-sayim"); await form.Save(); VerifyScreen(!form.IsVisible, form.Message.Text); };
            await Drive(open, initialize);
            VerifyScreen(db.GetProduct(product.Id).Stock == 8, "3.0 ekran doğrulaması başarısız");
        }
        internal async Task ExerciseVisibleTransferScreenAsync()
        {
            Func<bool> open = () => new TransferWindow(db, [db.StockBins(product.Id, "", "", 5000).Single()]) { Owner = owner }.ShowDialog().GetValueOrDefault();
            Func<FormWindow, Task> initialize = async form => { form.Fields.Children.OfType<ComboBox>().Single().SelectedValue = "other"; Field(form, "Shelf").Text = "B1"; Field(form, "Note").Text = "Şube sevki"; capture(form, "v3-transfer"); await form.Save(); VerifyScreen(!form.IsVisible, form.Message.Text); };
            await Drive(open, initialize);
            // The single bin must now sit in warehouse "other" while total stock stays at the 8
            // set by the count screen.
            VerifyScreen(db.StockBins(product.Id, "", "", 5000).Single().WarehouseId == "other" && db.GetProduct(product.Id).Stock == 8, "3.0 ekran doğrulaması başarısız");
        }
        internal async Task ExerciseVisibleStockLocationScreenAsync()
        {
            // Show rather than ShowDialog keeps this method running so it can inspect the window,
            // and the finally block always closes it.
            StockWorkspaceWindow form = new(db) { Owner = owner, Width = 800, Height = 590 }; form.Show();
            try
            {
                await Task.Delay(180); capture(form, "v3-stok-konumlari"); DataGrid grid = Descendants(form).OfType<DataGrid>().Single(); VerifyScreen(grid.Items.Count == 1, "3.0 ekran doğrulaması başarısız");
                // Text that matches nothing must empty the grid; the longer delay leaves time for
                // the filter to apply.
                Descendants(form).OfType<TextBox>().First().Text = "bulunamayan"; await Task.Delay(380); VerifyScreen(grid.Items.Count == 0, "3.0 ekran doğrulaması başarısız");
            }
            finally { form.Close(); }
        }
        internal async Task ExerciseVisibleDraftsScreenAsync()
        {
            // Two drafts for the same customer make the grid hold exactly two rows.
            Document first = new() { PartyId = customer.Id, Note = "Birinci taslak" }; db.SaveDraft(first); db.SaveDraft(new Document { PartyId = customer.Id, Note = "İkinci taslak" });
            DraftsWindow form = new(db) { Owner = owner }; form.Show(); await Task.Delay(60); capture(form, "v3-taslaklar");
            DataGrid grid = Descendants(form).OfType<DataGrid>().Single(); VerifyScreen(grid.Items.Count == 2, "3.0 ekran doğrulaması başarısız"); grid.SelectedIndex = 1;
            Descendants(form).OfType<Button>().Single(b => b.Content?.ToString() == "Devam et").RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            // Continuing from a draft must set Selected without removing any stored draft, so both
            // drafts still exist afterwards.
            VerifyScreen(form.Selected != null && db.Drafts().Count == 2, "3.0 ekran doğrulaması başarısız"); db.ClearDraft();
        }
        internal async Task ExerciseSharedProductPickerScreenAsync()
        {
            // The loader serves the query and page from Products in pages of 50, and the factory
            // lets the picker open the product form for a new item.
            Picker<Product> picker = new(owner, "Ürün seç", (query, page) => Task.FromResult(db.Products(query, page, 50, false)), new (string, string, double)[] { ("Kod", "Code", 120), ("Ürün", "Identity", -2) }, window => CatalogForms.Product(window, db, null, null), true);
            picker.Show();
            try
            {
                await Task.Delay(80); capture(picker, "v3-urun-secici");
                VerifyScreen(Descendants(picker).OfType<Button>().Any(button => button.Content?.ToString() == "+ Yeni ürün") && Descendants(picker).OfType<DataGrid>().Single().Items.Count == 2, "3.0 ekran doğrulaması başarısız");
            }
            finally { picker.Close(); }
        }
        internal async Task ExerciseArchiveScreenAsync()
        {
            // The product is saved first so that it exists to be archived, which should put
            // exactly one row in the archive grid.
            Product archived = new() { Name = "Arşivden alınacak" }; db.SaveProduct(archived, null, 0); db.ArchiveProduct(archived);
            ArchiveWindow archive = new(db, true) { Owner = owner }; archive.Show();
            try
            {
                await Task.Delay(150); capture(archive, "v3-arsiv");
                VerifyScreen(Descendants(archive).OfType<DataGrid>().Single().Items.Count == 1 && Descendants(archive).OfType<Button>().Single(b => b.Content?.ToString() == "Yeniden etkinleştir").IsEnabled, "3.0 ekran doğrulaması başarısız");
            }
            finally { archive.Close(); }
        }
        internal async Task ExerciseBulkPriceScreenAsync()
        {
            Func<bool> open = () => { new BulkPriceWindow(db, [db.GetProduct(product.Id)]) { Owner = owner }.ShowDialog(); return true; };
            // The first Save with new values must keep the form open with a message containing
            // "Önizle". Clicking the form's only button and saving again must then close it.
            Func<FormWindow, Task> initialize = async form => { Field(form, "Increase").Text = "10"; Field(form, "Decrease").Text = "0"; await form.Save(); VerifyScreen(form.IsVisible && form.Message.Text.Contains("Önizle"), "3.0 ekran doğrulaması başarısız"); form.Fields.Children.OfType<Button>().Single().RaiseEvent(new RoutedEventArgs(Button.ClickEvent)); capture(form, "v3-toplu-fiyat"); await form.Save(); VerifyScreen(!form.IsVisible, form.Message.Text); };
            await Drive(open, initialize);
            // Sell must end at 110 and Tax at 0 after the two-step save.
            VerifyScreen(db.GetProduct(product.Id).Sell == 110 && db.GetProduct(product.Id).Tax == 0, "3.0 ekran doğrulaması başarısız");
        }
        internal async Task ExerciseVisibleDocumentPaymentAsync()
        {
            int amount = 60;
            // The line is one item at a tax-included 120, taken from warehouse "other" shelf B1,
            // with 60 paid into the "bank" account.
            Document document = new() { PartyId = customer.Id, PartyName = customer.Name, Payment = new Settlement { Enabled = true, AccountId = "bank", Amount = amount }, Lines = [new Line { ProductId = product.Id, Name = product.Name, WarehouseId = "other", Shelf = "B1", Quantity = 1, Price = 120, Tax = 20, TaxIncluded = true }] };
            var editor = new DocumentWindow(db, document, "sale") { Owner = owner };
            // Save is non-public, so it is called by reflection once the window has loaded.
            // Because ShowDialog blocks until the window closes, success shows as the editor
            // closing itself. On failure, allowClose is set by reflection so Close can end the
            // dialog, and the exception reaches the caller through done.
            TaskCompletionSource done = new(); editor.Loaded += async (_, _) => { try { capture(editor, "v3-belge-odeme"); await (Task)typeof(DocumentWindow).GetMethod("Save", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(editor, null)!; VerifyScreen(!editor.IsVisible, "3.0 ekran doğrulaması başarısız"); done.TrySetResult(); } catch (Exception ex) { done.TrySetException(ex); typeof(DocumentWindow).GetField("allowClose", BindingFlags.Instance | BindingFlags.NonPublic)!.SetValue(editor, true); editor.Close(); } };
            // Remaining is 120 − 60 = 60 and the bank balance rises by the 60 paid.
            editor.ShowDialog(); await done.Task; VerifyScreen(db.GetDocument(document.Id).Remaining == 60 && db.MoneyAccounts().Single(a => a.Id == "bank").Balance == 60, "3.0 ekran doğrulaması başarısız");
        }
        internal async Task ExerciseVisibleLabelOutputAsync()
        {
            var settings = db.ReadSettings();
            var report = new Report("Etiket", "", ["Ürün"], [511], [], []);
            var output = new OutputWindow(settings, report, "Etiket", () => LabelOutput.Build(settings, [db.GetProduct(product.Id)], 25, true)) { Owner = owner };
            output.Show();
            try
            {
                await Task.Delay(350); capture(output, "v3-etiket");
                // The preview must paginate to the same two pages that CheckLabelLayout expects
                // from LabelOutput.Build.
                VerifyScreen(Descendants(output).OfType<DocumentPageView>().Single().DocumentPaginator?.PageCount == 2, "3.0 ekran doğrulaması başarısız");
            }
            finally { output.Close(); }
        }
        internal async Task ExerciseVisibleWorkingSettingsAsync()
        {
            // WorkOptions is an instance method of MainWindow, so a real main window is shown and
            // closed in finally.
            MainWindow main = new(db); main.Show(); await Task.Delay(70);
            try
            {
                Func<bool> open = () => { typeof(MainWindow).GetMethod("WorkOptions", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(main, null); return true; };
                // At 600 by 540 the save button's bottom edge must stay inside the window height,
                // so the button remains reachable at that size.
                Func<FormWindow, Task> initialize = async form => { form.Width = 600; form.Height = 540; form.UpdateLayout(); Point corner = form.SaveButton.TranslatePoint(default, form); VerifyScreen(corner.Y + form.SaveButton.ActualHeight <= form.ActualHeight, "3.0 ekran doğrulaması başarısız"); Field(form, "").Text = "7"; Field(form, "").Text = "2"; Field(form, "").Text = "15"; capture(form, "v3-calisma-ayarlari"); await form.Save(); VerifyScreen(!form.IsVisible, form.Message.Text); };
                await Drive(open, initialize);
                // The three values typed into the form must come back as BackupKeep 7,
                // LabelColumns 2 and ExpiryWarningDays 15.
                VerifyScreen(db.ReadSettings().BackupKeep == 7 && db.ReadSettings().LabelColumns == 2 && db.ReadSettings().ExpiryWarningDays == 15, "3.0 ekran doğrulaması başarısız");
            }
            finally { main.Close(); }
        }
    }
    private sealed partial class V4CheckScope
    {
        public string root = "";
        /// <summary>
        /// Each name gets its own "v4-" folder under root, set up with the admin account, so checks
        /// never share data.
        /// </summary>
        internal Database Create(string name)
        {
            Database database = new(Path.Combine(root, "v4-" + name), true, null, null);
            database.Setup("4.0 Test", "admin", "Test406406!", null);
            return database;
        }
        internal void CheckProductCodes()
        {
            Database database = Create("codes");
            Product coded = new() { Name = "Ürün", Code = "UR-000002" }; database.SaveProduct(coded, null, 0);
            Product generated = new() { Name = "Ürün" }; database.SaveProduct(generated, null, 0);
            // The explicit code is kept, the generated one must differ from it, and Identity must
            // not contain the code.
            Check(coded.Code != generated.Code && !coded.Identity.Contains(coded.Code), "4.0 doğrulaması başarısız");
            Product duplicate = new() { Name = "Başka", Code = coded.Code.ToLowerInvariant() };
            // The lower-case copy of an existing code must be refused, so code uniqueness ignores
            // case.
            Rejects(() => database.SaveProduct(duplicate, null, 0));
            coded.Code = "CVT-001"; database.SaveProduct(coded, null, 0);
            // A code in a different format is accepted on update, and a lower-case search still
            // finds exactly one product.
            Check(database.GetProduct(coded.Id).Code == "CVT-001" && database.Products("cvt-001", 0, 50, false).Count == 1, "4.0 doğrulaması başarısız");
        }
        internal void CheckViewPreferences()
        {
            Database database = Create("preferences");
            database.SaveViewSettings("products", preference => preference.Columns = [new ColumnPreference("Code", false, 1, 110)]);
            database.SaveUser("other", "diğer", "Test406406!", "İzleyici", false, null);
            database.Login("diğer", "Test406406!");
            // The new user sees none of the admin's saved columns, so view settings are stored per
            // user.
            Check(database.ViewSettings("products").Columns.Count == 0, "4.0 doğrulaması başarısız");
            database.SaveViewSettings("products", preference => preference.Columns = [new ColumnPreference("Code", true, 0, 150)]);
            database.Login("admin", "Test406406!");
            // The other user's visible column must not overwrite the admin's hidden one.
            Check(!database.ViewSettings("products").Columns.Single().Visible, "4.0 doğrulaması başarısız");
            Database reopened = new(database.Root, true, null, null);
            reopened.Login("admin", "Test406406!");
            // The admin's hidden column survives reopening, so preferences are persisted rather
            // than cached.
            Check(!reopened.ViewSettings("products").Columns.Single().Visible, "4.0 doğrulaması başarısız");
        }
    }
}
