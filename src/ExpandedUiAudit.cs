/*
 * Runs an automated audit of the WPF stock app against a private database created under the root
 * folder. It checks that settings survive saving, reopening and backup restore, that out-of-range
 * settings are rejected without changing stored data, and that buttons, forms and the main window
 * fit at several window sizes. Every check is wrapped in the injected test callback, and a failed
 * Check throws inside it. Screenshots are saved as PNG files as the checks run. Layout
 * measurements collect in a shared list that is written to layout.json only at the end of
 * RunChecks.
 */
using System.IO;
using System.Text.Json;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace StokDepo;

internal sealed class ExpandedUiAudit
{
    private readonly string root;
    /// <summary>
    /// Receives the prefixed check name and its async body; running and reporting it is left to the
    /// caller.
    /// </summary>
    private readonly Func<string, Func<Task>, Task> test;
    private WindowCollection Windows => Application.Current.Windows;
    private Dispatcher Dispatcher => Application.Current.Dispatcher;

    public ExpandedUiAudit(string root, Func<string, Func<Task>, Task> test)
    {
        this.root = root;
        this.test = test;
        // Created up front so screenshots, backups, the database folder and layout.json all have
        // an existing parent.
        Directory.CreateDirectory(root);
    }

    private Task Test(string name, Func<Task> action) => test("Expanded: " + name, action);
    private void Check(bool condition, string message) { if (!condition) throw new Exception(message); }
    /// <summary>
    /// Depth-first pre-order walk that yields the start element before its descendants; it is lazy,
    /// so the tree is read only as the result is enumerated.
    /// </summary>
    internal static IEnumerable<DependencyObject> Walk(DependencyObject v)
    {
        yield return v;
        for (var i = 0; i < VisualTreeHelper.GetChildrenCount(v); i++)
            foreach (var item in Walk(VisualTreeHelper.GetChild(v, i))) yield return item;
    }
    private void Capture(Window w, string name)
    {
        w.UpdateLayout();
        // Size is truncated to whole pixels at a fixed 96 DPI, so an ActualWidth of 820.6 gives an
        // 820-pixel-wide image.
        var bmp = new RenderTargetBitmap((int)w.ActualWidth, (int)w.ActualHeight, 96, 96, PixelFormats.Pbgra32);
        bmp.Render(w);
        var enc = new PngBitmapEncoder();
        enc.Frames.Add(BitmapFrame.Create(bmp));
        using var file = File.Create(Path.Combine(root, name + ".png"));
        enc.Save(file);
    }
    /// <summary>
    /// Settings are compared by their JSON text, so two objects count as equal when every
    /// serialized property matches.
    /// </summary>
    private static string Snapshot(Settings s) => JsonSerializer.Serialize(s);

    /// <summary>
    /// The callback is queued before launch because a modal launch does not return until the dialog
    /// closes; Background priority lets the dialog open and render first. It then takes the newest
    /// FormWindow, and if none is open, Last throws and the exception fails the task. The finally
    /// block closes a dialog that is still visible, which lets a blocked launch return.
    /// </summary>
    private async Task Dialog(Action launch, Func<FormWindow, Task> act)
    {
        var done = new TaskCompletionSource();
        Dispatcher.BeginInvoke(async () =>
        {
            FormWindow? w = null;
            try { w = Windows.OfType<FormWindow>().Last(); await act(w); done.SetResult(); }
            catch (Exception exception) { done.SetException(exception); }
            finally { if (w?.IsVisible == true) w.Close(); }
        }, DispatcherPriority.Background);
        launch();
        await done.Task;
    }

    private void FormBounds(FormWindow w, string name)
    {
        w.UpdateLayout();
        var saveLocation = w.SaveButton.TranslatePoint(new(), w);
        // The save button must lie fully inside the window; the bottom edge uses a strict
        // comparison while the right edge allows touching.
        Check(saveLocation.X >= 0 && saveLocation.Y >= 0 && saveLocation.X + w.SaveButton.ActualWidth <= w.ActualWidth && saveLocation.Y + w.SaveButton.ActualHeight < w.ActualHeight, name + ": save out of window");
        var fields = Walk(w.Fields).OfType<CheckBox>().Select(c =>
        {
            var label = Walk(c).OfType<TextBlock>().FirstOrDefault();
            // Records each checkbox width next to its label's actual and desired widths, so the
            // file shows where a label got less room than it asked for.
            return new { text = c.Content?.ToString(), fieldWidth = c.ActualWidth, labelWidth = label?.ActualWidth, preferred = label?.DesiredSize.Width };
        }).ToArray();
        layout.Add(new { name, width = w.ActualWidth, height = w.ActualHeight, fieldsWidth = w.Fields.ActualWidth, fields });
    }

    /// <summary>
    /// Holds anonymous records of different shapes in run order; all of them are serialized
    /// together at the end.
    /// </summary>
    private readonly List<object> layout = [];

    public async Task RunChecks()
    {
        var db = new Database(Path.Combine(root, "data"));
        db.Setup("Çığ İmalat ve Teknik Satın Alma A.Ş.", "owner", "Isolated406406!");
        // Found by reflection, so every public bool setting is covered without listing it by name.
        var bools = typeof(Settings).GetProperties().Where(p => p.PropertyType == typeof(bool)).ToArray();
        await Test("All settings preserve both states after new Database and backup restore", () =>
        {
            foreach (var state in new[] { true, false })
            {
                var s = db.ReadSettings();
                foreach (var p in bools) p.SetValue(s, state);
                s.Company = "Çığ İmalat — Iğdır / İstanbul";
                s.Phone = "0542 000 00 00"; s.Address = "İstanbul\nİkinci satır"; s.TaxInfo = "Türkçe vergi bilgisi";
                s.CostMethod = state ? "FIFO" : "LIFO"; s.PickingMethod = state ? "FEFO" : "FIFO";
                // True uses the low end of each valid range (tax 0, keep 2, columns 1, rows 1,
                // warnings 0); false uses the high end (keep 365, columns 5, rows 12, expiry 3650,
                // delivery 365), except that tax is 20 rather than 100.
                s.DefaultTax = state ? 0 : 20; s.BackupKeep = state ? 2 : 365; s.LabelColumns = state ? 1 : 5;
                s.LabelRows = state ? 1 : 12; s.ExpiryWarningDays = state ? 0 : 3650; s.DeliveryWarningDays = state ? 0 : 365;
                s.OutputNote = "Özel dipnot: ÇĞİÖŞÜ çğıöşü\nİkinci satır"; s.Printer = "Isolated printer";
                s.BackupFolder = Path.Combine(root, "Özel yedekler");
                db.SaveSettings(s);
                // The expected value comes from a fresh read, not from s, so any normalising done
                // on save does not cause a false mismatch.
                var expected = Snapshot(db.ReadSettings());
                // A separate instance on the same folder shows that the settings persisted beyond
                // the in-memory object.
                var reopened = new Database(db.Root);
                reopened.Login("owner", "Isolated406406!");
                Check(Snapshot(reopened.ReadSettings()) == expected, "reopen lost settings");
                var backup = Path.Combine(root, "settings-" + state + ".stokyedek");
                db.Backup(backup, false);
                // Changing the company after the backup means the restore has to revert a real
                // difference.
                var changed = db.ReadSettings(); changed.Company = "Temporary"; db.SaveSettings(changed);
                // Restore returns a path that must exist afterwards; the code logs in again before
                // reading the restored settings.
                var pre = db.Restore(backup);
                db.Login("owner", "Isolated406406!");
                Check(File.Exists(pre) && Snapshot(db.ReadSettings()) == expected, "restore lost settings");
            }
            return Task.CompletedTask;
        });
        (string name, Action<Settings> change)[] invalid =
        [
            ("tax negative", c => c.DefaultTax = -1), ("tax over 100", c => c.DefaultTax = 101), ("backup keep low", c => c.BackupKeep = 1), ("backup keep high", c => c.BackupKeep = 366),
            ("label columns low", c => c.LabelColumns = 0), ("label columns high", c => c.LabelColumns = 6), ("label rows low", c => c.LabelRows = 0), ("label rows high", c => c.LabelRows = 13),
            ("expiry low", c => c.ExpiryWarningDays = -1), ("expiry high", c => c.ExpiryWarningDays = 3651), ("delivery low", c => c.DeliveryWarningDays = -1), ("delivery high", c => c.DeliveryWarningDays = 366),
            ("invalid cost", c => c.CostMethod = "bad"), ("invalid picking", c => c.PickingMethod = "bad"), ("relative backup path", c => c.BackupFolder = "relative-folder"), ("long footer", c => c.OutputNote = new('a', 2001))
        ];
        // Each case sets one value just outside its valid range. Only InvalidOperationException
        // counts as a rejection; any other exception escapes and fails the check.
        foreach (var (name, change) in invalid)
            await Test("Invalid settings remain atomic: " + name, () =>
            {
                var before = Snapshot(db.ReadSettings()); var draft = db.ReadSettings(); change(draft); var rejected = false;
                try { db.SaveSettings(draft); } catch (InvalidOperationException) { rejected = true; }
                Check(rejected && Snapshot(db.ReadSettings()) == before, "invalid value changed persisted settings"); return Task.CompletedTask;
            });

        // Every switch is turned on except AutoBackup before the main window opens, so all
        // feature-dependent UI is present.
        var s2 = db.ReadSettings(); foreach (var p in bools) p.SetValue(s2, true);
        s2.AutoBackup = false; s2.Company = "Çığ Teknik";
        db.SaveSettings(s2);
        var main = new MainWindow(db);
        main.Show();
        // The short delay lets the window render before DPI and layout are read.
        await Task.Delay(150);
        var dpi = VisualTreeHelper.GetDpi(main);
        layout.Add(new { session = "Windows session DPI", dpiX = dpi.PixelsPerInchX, dpiY = dpi.PixelsPerInchY });
        // Navigate is non-public and returns a Task that completes when the page has loaded.
        var nav = typeof(MainWindow).GetMethod("Navigate", BindingFlags.Instance | BindingFlags.NonPublic)!;
        var pages = new[] { "Özet", "Ürünler", "Müşteriler ve tedarikçiler", "Alış / satış", "Kasa ve borçlar", "Teklifler ve siparişler", "Raporlar", "İşletmem ve ayarlar" };
        // Three sizes times eight pages gives 24 layout checks against the same window.
        foreach (var size in new[] { (820d, 560d), (1024d, 640d), (1380d, 860d) })
            foreach (var page in pages) await Test($"All features layout {page} {size}", async () =>
            {
                main.Width = size.Item1; main.Height = size.Item2;
                await (Task)nav.Invoke(main, [page])!;
                await Task.Delay(35); main.UpdateLayout();
                foreach (var panel in Walk(main).OfType<WrapPanel>())
                {
                    var buttons = panel.Children.OfType<Button>().Where(b => b.IsVisible).ToArray();
                    foreach (var b in buttons)
                    {
                        var p = b.TranslatePoint(new(), panel);
                        // Each visible button must fit within its WrapPanel's width, with one
                        // pixel of tolerance for rounding.
                        Check(p.X >= -1 && p.X + b.ActualWidth <= panel.ActualWidth + 1, $"button out of row: {b.Content}");
                    }
                    // Every pair of visible buttons is compared once, so a panel of n buttons
                    // makes n(n-1)/2 rectangle tests.
                    for (var i = 0; i < buttons.Length; i++)
                        for (var j = i + 1; j < buttons.Length; j++)
                        {
                            var a = new Rect(buttons[i].TranslatePoint(new(), panel), buttons[i].RenderSize);
                            var c = new Rect(buttons[j].TranslatePoint(new(), panel), buttons[j].RenderSize);
                            Check(!a.IntersectsWith(c), "overlapping buttons");
                        }
                }
                // Screenshots are taken only at the smallest size and named by page index, e.g.
                // all-on-0 for the first page.
                if (size.Item1 == 820) Capture(main, "all-on-" + Array.IndexOf(pages, page));
            });
        await Test("Working options small window all switches save and reopen", async () =>
        {
            var method = typeof(MainWindow).GetMethod("WorkOptions", BindingFlags.Instance | BindingFlags.NonPublic)!;
            foreach (var state in new[] { false, true })
            {
                await Dialog(() => method.Invoke(main, null), async f =>
                {
                    // The dialog is shrunk to 460×400 before measuring so that crowding shows up
                    // at its smallest practical size.
                    f.Width = 460; f.Height = 400; await Task.Delay(35); FormBounds(f, "options-" + state);
                    Capture(f, "options-" + state);
                    foreach (var b in f.Fields.Children.OfType<CheckBox>()) b.IsChecked = state;
                    await f.Save();
                    // If saving leaves the form open, its message text becomes the failure
                    // message.
                    Check(!f.IsVisible, f.Message.Text);
                });
                var saved = db.ReadSettings();
                // Cari and Currency are exempt, so those two bools may keep values other than the
                // ones set through the checkboxes.
                foreach (var p in bools.Where(p => p.Name is not ("Cari" or "Currency"))) Check((bool)p.GetValue(saved)! == state, "option not saved " + p.Name);
            }
        });
        await Test("Long company name minimal main window", async () =>
        {
            var label = (TextBlock)main.FindName("CompanyLabel");
            // Eight repeats give a label long enough to wrap over several lines at 820 pixels.
            label.Text = string.Join(" ", Enumerable.Repeat("Çığ Teknik Satın Alma", 8));
            main.Width = 820; main.Height = 560;
            await (Task)nav.Invoke(main, ["Ürünler"])!;
            await Task.Delay(40); main.UpdateLayout();
            // Single also fails the check if the page shows no grid or more than one.
            var list = Walk(main).OfType<DataGrid>().Single();
            Capture(main, "long-company");
            layout.Add(new { check = "long-company", labelHeight = label.ActualHeight, listHeight = list.ActualHeight });
            // At least 60 pixels of list must remain after the long header takes its space.
            Check(list.ActualHeight >= 60, "long company consumes list: " + list.ActualHeight);
        });
        var factories = new Func<Window>[] { () => new CompanyLogoWindow(db), () => new ImportWindow(db), () => new CashWindow(db), () => new PeriodLockWindow(db), () => new QuickSaleWindow(db), () => new TradeEditor(db, new() { Kind = "Satın alma talebi", Title = "Test" }), () => new TradeImportWindow(db.ReadSettings(), true, 1000, DateTime.Today) };
        foreach (var factory in factories) await Test("Minimum form accessibility " + factory.Method.Name, async () =>
        {
            var w = factory(); w.Owner = main; w.Width = 460; w.Height = 400; w.Show();
            try
            {
                await Task.Delay(100);
                // Only FormWindow types have SaveButton and Fields; other windows are only
                // captured.
                if (w is FormWindow f) FormBounds(f, w.GetType().Name);
                Capture(w, "minimum-" + w.GetType().Name);
            }
            finally { w.Close(); }
        });
        main.Close();
        // Runs after every check has been awaited, so the file contains all recorded measurements.
        File.WriteAllText(Path.Combine(root, "layout.json"), JsonSerializer.Serialize(layout, new JsonSerializerOptions { WriteIndented = true }));
    }
}
