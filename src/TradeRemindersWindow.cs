/*
 * Shows a read-only list of reminders for trade records, computed off the UI thread from today's
 * date and the configured delivery warning days. Double-clicking a row opens that record's review
 * dialog and reloads the list when it closes.
 */
namespace StokDepo;
using System.Windows; using System.Windows.Controls;

public sealed class TradeRemindersWindow : Window {
    public TradeRemindersWindow(Database db) {
        Ui.Size(this, "Termin hatırlatmaları", 1000, 680);
        var root = new DockPanel { Margin = new Thickness(22) }; Content = root;
        var note = Ui.Note("Teslimatlar, gönderilmiş tekliflerin geçerlilik sonu ve fiyat girilmemiş talep kalemleri gösterilir. Tamamlanan / iptal edilen kayıtlar teslimat uyarısı oluşturmaz. Program kapalıyken e-posta gönderilmez."); DockPanel.SetDock(note, Dock.Top); root.Children.Add(note);
        var grid = Ui.Grid(("Kayıt", "Number", 130), ("Firma", "Party", 150), ("Malzeme", "Line", -2), ("Tarih", "DateText", 100), ("Kalan", "QuantityText", 90), ("Durum", "Status", 100)); root.Children.Add(grid);
        // The query runs on a thread-pool thread. Any failure replaces the explanatory note's text
        // with the exception message.
        async Task Load(){ try { grid.ItemsSource = await Task.Run(() => db.TradeReminders(DateTime.Today, db.ReadSettings().DeliveryWarningDays)); } catch (Exception ex) { note.Text = ex.Message; } }
        // If the record can no longer be fetched, nothing opens and the list is not reloaded.
        grid.MouseDoubleClick += async (_,_) => { if (grid.SelectedItem is TradeReminder r) { var f = db.GetTrade(r.FileId); if (f != null) { new TradeReviewWindow(db, f) { Owner = this }.ShowDialog(); await Load(); } } };
        Loaded += async (_,_) => await Load();
    }
}
