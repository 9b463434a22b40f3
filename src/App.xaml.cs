/*
 * Starts the WPF application and keeps one running copy per user. Culture is set to Turkish first,
 * and test flags hand control to a Verification runner whose result becomes the exit code.
 * Otherwise a named mutex detects a running copy, which receives any payment-return signal through
 * PaymentActivation. A splash window stays up while the Database opens off the UI thread, then
 * login, the main window and a background daily backup follow in that order.
 */
using System.IO;
using System.Windows;
using System.Globalization;
using System.Windows.Markup;
namespace StokDepo;

public partial class App : Application
{
    /// <summary>
    /// Per-user local data folder, shared by the Database, SupportReport events and the error log.
    /// </summary>
    public static string DataRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "VelteRel", "StokDepo");
    private Mutex? mutex;
    private PaymentActivation? activation;
    private bool paymentRequested;
    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // New threads and WPF bindings format numbers and dates as tr-TR rather than the WPF
        // default of en-US.
        CultureInfo.DefaultThreadCurrentCulture = N.Tr;
        CultureInfo.DefaultThreadCurrentUICulture = N.Tr;
        FrameworkElement.LanguageProperty.OverrideMetadata(typeof(FrameworkElement), new FrameworkPropertyMetadata(XmlLanguage.GetLanguage("tr-TR")));
        // Closing the splash or login window must not end the process; this switches to
        // OnMainWindowClose once the main window exists.
        ShutdownMode = ShutdownMode.OnExplicitShutdown;
        // Test runs return before the mutex is taken, so they can run beside a normal open copy.
        if (e.Args.Contains("--self-test")) { Shutdown(await Verification.Run(e.Args)); return; }
        if (e.Args.Contains("--ui-test")) { Shutdown(await Verification.UiRun(e.Args)); return; }
        if (e.Args.Contains("--load-test")) { Shutdown(await Verification.LoadRun(e.Args)); return; }
        if (e.Args.Contains("--upgrade-test")) { Shutdown(await Verification.UpgradeRun(e.Args)); return; }
        paymentRequested = PaymentActivation.IsReturn(e.Args);
        string mutexName = @"Local\VelteRel.StokDepo." + Environment.UserName;
        mutex = new Mutex(true, mutexName, out bool firstInstance);
        // A second copy forwards the payment flag and exits; the message appears only when
        // forwarding fails.
        if (!firstInstance) { if (!await PaymentActivation.Forward(paymentRequested)) MessageBox.Show("Stok Depo zaten açık. Görev çubuğundan pencereye dönebilirsiniz.", "Stok Depo"); Shutdown(); return; }
        // Signals are marshalled to the UI thread. Before MainWindow is set, a return is only
        // remembered through |= and is handled after login; meanwhile the last visible window is
        // raised.
        activation = new PaymentActivation(returned => _ = Dispatcher.BeginInvoke(async () => { paymentRequested |= returned; if (MainWindow is MainWindow current) { PaymentActivation.BringForward(current); if (returned) await current.HandlePaymentReturn(); } else foreach (var window in Windows.Cast<Window>().LastOrDefault(w => w.IsVisible) is { } visible ? new[] { visible } : Array.Empty<Window>()) PaymentActivation.BringForward(window); }));
        DispatcherUnhandledException += (_, a) =>
        {
            SupportReport.Record(a.Exception);
            // Log write failures are swallowed so the handler itself cannot throw; Handled keeps
            // the app alive.
            try { Directory.CreateDirectory(DataRoot); File.AppendAllText(Path.Combine(DataRoot, "hatalar.log"), $"{DateTime.Now} {a.Exception}{Environment.NewLine}"); } catch { }
            MessageBox.Show("İşlem tamamlanamadı.\n" + a.Exception.Message, "Stok Depo", MessageBoxButton.OK, MessageBoxImage.Warning); a.Handled = true;
        };
        SupportReport.EventRoot = DataRoot;
        var opening = new Window { Title = "Stok Depo 4.0.3", Width = 420, Height = 160, ResizeMode = ResizeMode.NoResize, WindowStartupLocation = WindowStartupLocation.CenterScreen, Content = Ui.Text("Çalışma alanınız hazırlanıyor…", 19), Padding = new Thickness(26) };
        opening.Show();
        bool openingCanceled = false;
        opening.Closed += (_, _) => openingCanceled = true;
        Database db;
        // Opening on the thread pool keeps the splash responsive; failure exits with code 1.
        try { db = await Task.Run(() => new Database(DataRoot)); }
        catch (Exception ex) { opening.Close(); MessageBox.Show("Arşiv açılamadı. Verileriniz silinmedi.\n" + ex.Message, "Stok Depo"); Shutdown(1); return; }
        // The user closed the splash while the archive was loading, so exit quietly.
        if (openingCanceled) { Shutdown(); return; }
        opening.Close();
        if (new LoginWindow(db).ShowDialog() != true) { Shutdown(); return; }
        var main = new MainWindow(db); MainWindow = main; ShutdownMode = ShutdownMode.OnMainWindowClose; main.Show();
        if (paymentRequested) await main.HandlePaymentReturn();
        // Fire-and-forget backup; failures reach the user through Notify on the UI thread.
        _ = Task.Run(() => { try { db.DailyBackup(); } catch (Exception ex) { _ = Dispatcher.BeginInvoke(() => main.Notify("Otomatik yedek alınamadı: " + ex.Message)); } });
    }
    protected override void OnExit(ExitEventArgs e) { activation?.Dispose(); mutex?.Dispose(); base.OnExit(e); }
}
