/*
 * Test helpers that drive and check the WPF stock application. Most members are assertion methods
 * that throw an Exception carrying a Turkish message when their condition is false. Rejection
 * helpers run an action and pass only when it throws one of the listed exception types. Builder
 * methods save sample products through Database.SaveProduct and return them. The window drivers
 * queue their work on the dispatcher before calling the code that opens a window, then await a
 * TaskCompletionSource so that UI failures reach the awaiting caller. The private
 * HttpMessageHandler classes give fixed license and update replies without using the network.
 */
using Microsoft.Data.Sqlite;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows;
using System.Windows.Threading;

namespace StokDepo;

public static partial class Verification
{
    /// <summary>
    /// Checks the condition every 25 ms and throws TimeoutException after more than 15 seconds. If
    /// done is already true, it returns without any delay. Task.Delay yields control, so a caller
    /// on the UI thread keeps the dispatcher responsive while it waits.
    /// </summary>
    internal static async Task wait(Func<bool> done)
    {
        var started = Stopwatch.StartNew();
        while (!done())
        {
            if (started.Elapsed.TotalSeconds > 15) throw new TimeoutException("Arama tamamlanmadı.");
            await Task.Delay(25);
        }
    }

    internal static void LicenseCheck(bool valid, string message = "Lisans doğrulaması başarısız")
    {
        if (!valid) throw new Exception(message);
    }

    internal static void assertStock(bool value)
    {
        if (!value) throw new Exception("Ürün stok kontrolü başarısız.");
    }

    internal static Product product(Database db, decimal opening = 0m)
    {
        var product = new Product { Name = "Özel takım", Unit = "Takım", Buy = 12.5m, Tax = 20m };
        // Passes opening as SaveProduct's third argument, so a default call saves the product with
        // 0 there.
        db.SaveProduct(product, null, opening);
        return product;
    }

    /// <summary>
    /// The callback is queued at Background priority before show() runs, so it can only execute
    /// after show has had its turn. It then takes the newest FormWindow. The finally block closes
    /// the form only if it is still visible and not Busy, so a form that already closed itself, or
    /// is mid-operation, is left alone.
    /// </summary>
    internal static async Task Drive(Func<bool> show, Func<FormWindow, Task> action)
    {
        var done = new TaskCompletionSource();
        Application.Current.Dispatcher.BeginInvoke(async () =>
        {
            FormWindow? w = null;
            try
            {
                w = Application.Current.Windows.OfType<FormWindow>().Last();
                await action(w);
                done.TrySetResult();
            }
            catch (Exception error) { done.TrySetException(error); }
            finally { if (w is { IsVisible: true, Busy: false }) w.Close(); }
        }, DispatcherPriority.Background);
        show();
        await done.Task;
    }

    /// <summary>
    /// Never returns false: it either returns true for the two expected exception types or throws.
    /// Any other exception propagates unchanged.
    /// </summary>
    internal static bool Throws(Action action)
    {
        try { action(); }
        catch (UnauthorizedAccessException) { return true; }
        catch (InvalidOperationException) { return true; }
        throw new Exception("Kurtarma işlemi reddedilmeliydi.");
    }

    internal static void True(bool value, string why = "Rapor kontrolü başarısız")
    {
        if (!value) throw new Exception(why);
    }

    internal static void Rejected(Action action)
    {
        try
        {
            action();
        }
        catch (InvalidOperationException) { return; }
        catch (UnauthorizedAccessException) { return; }
        throw new Exception("Geçersiz işlem kabul edildi.");
    }

    /// <summary>
    /// Gives a day of January in a fixed year. Any value outside 1 to 31 makes the DateTime
    /// constructor throw ArgumentOutOfRangeException.
    /// </summary>
    internal static DateTime Day(int day) => new(2024, 1, day);

    internal static void Verify(bool b, string why = "3.0.1 kontrolü başarısız")
    {
        if (!b) throw new Exception(why);
    }

    internal static void Denied(Action a)
    {
        try { a(); }
        catch (Exception error) when (error is InvalidOperationException or UnauthorizedAccessException or SqliteException or IOException) { return; }
        throw new Exception("İşlem reddedilmeliydi");
    }

    internal static string UpdateBody(string version = "99.1.0", string url = "https://drive.google.com/file/d/test/view")
    {
        // Each sha256 value is a single letter repeated 64 times, which matches the length of a
        // hex-encoded SHA-256 digest. Only the x64 entry takes the url parameter.
        return JsonSerializer.Serialize(new
        {
            enabled = true,
            version,
            notes = "Yenilikler",
            downloads = new
            {
                x64 = new { url, sha256 = new string('a', 64) },
                x86 = new { url = "https://downloads.example/stock-x86.zip", sha256 = new string('b', 64) }
            }
        });
    }

    internal static void RequireScreen(bool b, string why = "3.0.1 ekran kontrolü başarısız")
    {
        if (!b) throw new Exception(why);
    }

    internal static void Assert(bool value, string message = "UI doğrulama başarısız")
    {
        if (!value) throw new Exception(message);
    }

    // The next recovery-code prompt is closed without confirming it.
    internal static async Task CancelNextPromptAsync()
    {
        var done = new TaskCompletionSource();
        Application.Current.Dispatcher.BeginInvoke(async () =>
        {
            try
            {
                RecoveryCodeWindow? dialog = null;
                // Polls up to 160 times with 25 ms pauses, about 4 seconds in all. The await
                // inside the dispatcher callback lets the prompt finish opening between attempts.
                for (var i = 0; i < 160 && dialog == null; i++)
                {
                    dialog = Application.Current.Windows.OfType<RecoveryCodeWindow>().LastOrDefault();
                    if (dialog == null) await Task.Delay(25);
                }
                if (dialog == null) throw new TimeoutException("Kod penceresi açılmadı.");
                dialog.Close();
                done.TrySetResult();
            }
            catch (Exception error) { done.TrySetException(error); }
        });
        await done.Task;
    }

    internal static TextBox Field(FormWindow f, string prefix)
    {
        // Single throws if no label, or more than one label, starts with the prefix. The input is
        // expected to be the next child, so a non-TextBox there fails the cast.
        var label = f.Fields.Children.OfType<TextBlock>().Single(t => t.Text.StartsWith(prefix));
        return (TextBox)f.Fields.Children[f.Fields.Children.IndexOf(label) + 1];
    }

    internal static void assertVersion(bool condition)
    {
        if (!condition) throw new Exception("Sürüm geçişi doğrulanamadı.");
    }

    /// <summary>
    /// Decrypts with DPAPI for the current user and the given entropy. Wrong entropy or a different
    /// user makes Unprotect throw CryptographicException. The caller owns the returned JsonDocument
    /// and must dispose it.
    /// </summary>
    static JsonDocument ReadProtected(string path, byte[] entropy) => JsonDocument.Parse(ProtectedData.Unprotect(File.ReadAllBytes(path), entropy, DataProtectionScope.CurrentUser));

    internal static void check30(bool value, string why = "3.0 doğrulaması başarısız")
    {
        if (!value) throw new Exception(why);
    }

    internal static Product product30(Database db, string name = "Ürün", decimal stock = 20m)
    {
        var product = new Product { Name = name, Buy = 10m, Sell = 120m, Tax = 20m };
        db.SaveProduct(product, null, stock);
        return product;
    }

    /// <summary>
    /// The line price is fixed at 120 with tax included; it is not read from the product's Sell
    /// value.
    /// </summary>
    internal static Document doc30(Product p, string party = "", decimal quantity = 1m) => new()
    {
        PartyId = party,
        Lines = [new Line { ProductId = p.Id, Name = p.Name, Price = 120m, Quantity = quantity, Tax = 20m, TaxIncluded = true }]
    };

    internal static void VerifyScreen(bool value, string why = "3.0 ekran doğrulaması başarısız")
    {
        if (!value) throw new Exception(why);
    }

    internal static void Check(bool v, string message = "4.0 doğrulaması başarısız") { if (!v) throw new Exception(message); }
    internal static Product BaseProduct(Database d, decimal stock = 10) { var p = new Product { Name = "Çelik civata", Buy = 10, Sell = 20, Tax = 20 }; d.SaveProduct(p, null, stock); return p; }
    /// <summary>
    /// Builds a file with one line of quantity 6. No price is set on that line.
    /// </summary>
    internal static TradeFile BaseFile(Product p) => new() { Kind = "Satın alma talebi", Title = "Bakım projesi", Project = "Proje A", Lines = [new TradeLine { Amount = new Line { ProductId = p.Id, Name = p.Name, Unit = p.Unit, Quantity = 6, Tax = 20 } }] };

    internal static void Ensure(bool value, string message = "4.0.1 kontrolü başarısız") { if (!value) throw new Exception(message); }
    internal static void Rejects(Action action) { try { action(); } catch (InvalidOperationException) { return; } catch (UnauthorizedAccessException) { return; } throw new Exception("İşlem reddedilmeliydi."); }
    internal static void EnsureScreen(bool b, string message = "4.0.1 ekran kontrolü başarısız") { if (!b) throw new Exception(message); }

    internal static async Task captureWindow<T>(Action launch, Func<T, Task> run)
    {
        // Windows open before launch are recorded, so only a window of type T that launch creates
        // is handed to run.
        var before = Application.Current.Windows.Cast<Window>().ToHashSet();
        var done = new TaskCompletionSource();
        Application.Current.Dispatcher.BeginInvoke(async () =>
        {
            try { var window = Application.Current.Windows.Cast<Window>().Where(w => w is T && !before.Contains(w)).DefaultIfEmpty<Window>().Last(); await run((T)(object)window!); done.TrySetResult(); }
            catch (Exception error) { done.TrySetException(error); }
            finally { if (Application.Current.Windows.Cast<Window>().LastOrDefault(w => w is T && !before.Contains(w)) is { IsVisible: true } last) last.Close(); }
        }, DispatcherPriority.Background);
        launch();
        await done.Task;
    }

    /// <summary>
    /// Serializes the token to UTF-8 JSON and signs those exact bytes with SHA-256 and PKCS#1 v1.5
    /// padding. It then passes the base64 payload and signature to LicenseService.Verify, with
    /// device before key.
    /// </summary>
    static LicenseToken VerifyToken(LicenseToken t, RSA rsa, string key, string device) { var b = JsonSerializer.SerializeToUtf8Bytes(t); return LicenseService.Verify(Convert.ToBase64String(b), Convert.ToBase64String(rsa.SignData(b, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)), device, key); }
    internal static void ExpectScreen(bool b, string message = "4.0.3 ekran kontrolü başarısız") { if (!b) throw new Exception(message); }
    /// <summary>
    /// Same flow as Drive, but the callback is queued at the default dispatcher priority.
    /// </summary>
    internal static async Task DriveForm(Func<bool> show, Func<FormWindow, Task> action) { var done = new TaskCompletionSource(); Application.Current.Dispatcher.BeginInvoke(async () => { FormWindow? f = null; try { f = Application.Current.Windows.OfType<FormWindow>().Last(); await action(f); done.SetResult(); } catch (Exception error) { done.SetException(error); } finally { if (f is { IsVisible: true, Busy: false }) f.Close(); } }); show(); await done.Task; }
    /// <summary>
    /// Exactly one descendant Button must have a content string equal to label. Raising ClickEvent
    /// directly runs the Click handlers without any mouse input.
    /// </summary>
    internal static void clickButton(Window w, string label) { Descendants(w).OfType<Button>().Single(b => b.Content?.ToString() == label).RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent)); }
    /// <summary>
    /// Converts the element's origin into window coordinates and allows 1 pixel for rounding. In an
    /// 800-wide window, a button at X 700 passes with width 101 (801 ≤ 801) but fails with width
    /// 102.
    /// </summary>
    internal static void assertInside(Window w, FrameworkElement e) { var p = e.TranslatePoint(new Point(), w); var inside = p.X >= 0 && p.Y >= 0 && p.X + e.ActualWidth <= w.ActualWidth + 1 && p.Y + e.ActualHeight <= w.ActualHeight + 1; ExpectScreen(inside, "Düğme pencere dışında: " + (e as Button)?.Content); }
    internal static void EdgeCheck(bool b) { if (!b) throw new Exception("4.0 sınır durumu doğrulanamadı."); }
    /// <summary>
    /// Unlike Fail and Rejects, only InvalidOperationException counts as a rejection here.
    /// </summary>
    internal static void EdgeRejected(Action a) { try { a(); } catch (InvalidOperationException) { return; } throw new Exception("İşlem reddedilmeliydi."); }
    internal static void Expect(bool b) { if (!b) throw new Exception("4.0.3 kontrolü başarısız."); }
    internal static void Fail(Action action) { try { action(); } catch (InvalidOperationException) { return; } catch (UnauthorizedAccessException) { return; } throw new Exception("İşlem reddedilmedi."); }
    internal static void OperationCheck(bool b, string message = "4.0 işlem doğrulaması başarısız") { if (!b) throw new Exception(message); }
    internal static void CheckScreen(bool b, string message = "4.0 ekran doğrulaması başarısız") { if (!b) throw new Exception(message); }
    private sealed class LicenseTransport : HttpMessageHandler
    {
        public LicenseReply Reply = new() { ok = true, price = 79m };
        public string Request = "";
        public bool Offline;
        /// <summary>
        /// The request body is recorded before the Offline check, so tests can inspect what was
        /// sent even when the connection is simulated as down.
        /// </summary>
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token) { Request = await request.Content!.ReadAsStringAsync(token); if (Offline) throw new HttpRequestException("İzole bağlantı kesintisi"); return new HttpResponseMessage(HttpStatusCode.OK) { Content = JsonContent.Create(Reply) }; }
    }

    private sealed class SlowLicenseTransport : HttpMessageHandler
    {
        public TaskCompletionSource? Hold;
        public LicenseReply Reply = new() { ok = true, price = 79m, plans = new() { new LicensePlan { price = 79m }, new LicensePlan { id = "six_months", name = "6 aylık kullanım", price = 399m, months = 6 }, new LicensePlan { id = "annual", name = "Yıllık kullanım", price = 749m, months = 12 }, new LicensePlan { id = "lifetime", name = "Süresiz kullanım", price = 7000m, lifetime = true, terms = "Tek kişi/kurum ve bir bilgisayar. 4.x dahil. 30 günde bir doğrulama." } } };
        /// <summary>
        /// While Hold is set and not completed, the response waits until the test completes it or
        /// the request is cancelled.
        /// </summary>
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken) { if (Hold != null) await Hold.Task.WaitAsync(cancellationToken); return new HttpResponseMessage(HttpStatusCode.OK) { Content = JsonContent.Create(Reply) }; }
    }
    private sealed class UpdateTransport : HttpMessageHandler
    {
        public string Body = "{\"enabled\":false}";
        public HttpStatusCode Status = HttpStatusCode.OK;
        public int Requests;
        public bool Offline;
        /// <summary>
        /// Requests counts every call, including calls that fail while Offline. Body is returned
        /// with whatever Status is set, so error statuses still carry content.
        /// </summary>
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token) { Requests++; if (Offline) throw new HttpRequestException(); return Task.FromResult(new HttpResponseMessage(Status) { Content = new StringContent(Body) }); }
    }
}
