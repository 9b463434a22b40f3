/*
 * Keeps a DataGrid's column visibility, order and width per screen in the database's view
 * settings. Saved preferences are applied once at attach time. Later changes are saved 300 ms
 * after the last reorder, display-index change or mouse release, and at once when the grid
 * unloads. The returned button opens a dialog for showing or hiding columns or restoring the
 * defaults. A shared applying flag stops Apply's own changes from triggering saves.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Threading;

namespace StokDepo;

public static class GridPreferences
{
    public static Button Attach(Database db, string screen, DataGrid grid, Window owner)
    {
        var columns = grid.Columns.ToArray();
        // Bound columns are keyed by their binding path, and other columns by their original
        // position, e.g. an unbound third column gets "visual-2".
        string Key(DataGridColumn c) => c is DataGridBoundColumn { Binding: Binding b } ? b.Path.Path : "visual-" + Array.IndexOf(columns, c);
        var initialWidths = columns.ToDictionary(c => c, c => c.Width);
        // Widths are encoded as a negative star factor, positive pixels, or 0 for any other kind,
        // e.g. 2* becomes -2 and 120 px becomes 120.
        var defaults = columns.Select((c, i) => new ColumnPreference(Key(c), c.Visibility == Visibility.Visible, i, c.Width.IsStar ? -c.Width.Value : c.Width.IsAbsolute ? c.Width.Value : 0)).ToList();
        bool applying = false;
        void Apply(IReadOnlyList<ColumnPreference> prefs)
        {
            applying = true;
            try
            {
                foreach (var c in columns)
                {
                    var p = prefs.FirstOrDefault(x => x.Key == Key(c));
                    if (p is null) continue;
                    c.Visibility = p.Visible ? Visibility.Visible : Visibility.Collapsed;
                    // A stored width outside 20–1600 px, −20–0 star or exactly 0 is ignored, and
                    // the column keeps its current width, while 0 restores the width it had at
                    // attach time.
                    if (p.Width is >= 20 and <= 1600) c.Width = p.Width;
                    else if (p.Width is < 0 and >= -20) c.Width = new DataGridLength(-p.Width, DataGridLengthUnitType.Star);
                    else if (p.Width == 0) c.Width = initialWidths[c];
                }
                // Positions are assigned in ascending order and clamped, so stale positions from
                // an older layout cannot exceed the column count.
                foreach (var p in prefs.OrderBy(x => x.Position))
                {
                    var c = columns.FirstOrDefault(x => Key(x) == p.Key);
                    if (c != null) c.DisplayIndex = Math.Clamp(p.Position, 0, columns.Length - 1);
                }
                // If the stored settings hide every column, the first column in original order is
                // shown again.
                if (columns.All(c => c.Visibility != Visibility.Visible)) columns[0].Visibility = Visibility.Visible;
            }
            finally { applying = false; }
        }
        Apply(db.ViewSettings(screen).Columns);
        void Save()
        {
            // Setting DisplayIndex during Apply raises ColumnDisplayIndexChanged, so saving is
            // skipped until Apply finishes.
            if (applying) return;
            // Save errors are recorded in the support report instead of being thrown into the UI
            // event that triggered them.
            try { db.SaveViewSettings(screen, p => p.Columns = columns.Select((c, i) => new ColumnPreference(Key(c), c.Visibility == Visibility.Visible, c.DisplayIndex < 0 ? i : c.DisplayIndex, c.Width.IsStar ? -c.Width.Value : c.Width.IsAbsolute ? c.Width.Value : 0)).ToList()); }
            catch (Exception ex) { SupportReport.Record(ex); }
        }
        var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(300) };
        timer.Tick += (_, _) => { timer.Stop(); Save(); };
        // Each event restarts the timer, so a drag that fires many events causes only one save
        // after 300 ms of quiet.
        void ScheduleSave() { if (applying) return; timer.Stop(); timer.Start(); }
        grid.ColumnReordered += (_, _) => ScheduleSave();
        grid.ColumnDisplayIndexChanged += (_, _) => ScheduleSave();
        // A mouse release also schedules a save, so changes made by dragging, such as column
        // widths, are stored too.
        grid.PreviewMouseLeftButtonUp += (_, _) => ScheduleSave();
        // Unloading stops any pending timer and saves at once, so the last change is not lost.
        grid.Unloaded += (_, _) => { timer.Stop(); Save(); };
        grid.CanUserReorderColumns = true;
        var button = Ui.Button("Sütunlar", (_, _) =>
        {
            var f = new FormWindow("Görünecek sütunlar", 490, 620) { Owner = owner };
            f.Message.Text = "İhtiyacınız olan sütunları seçin. Başlıkları sürükleyerek sıralayabilirsiniz. Tercihler yalnızca kendi kullanıcı hesabınızda saklanır.";
            // Checkboxes follow the current display order, and a column with an empty header gets
            // a fixed label.
            var checks = columns.OrderBy(c => c.DisplayIndex).Select(c => (c, f.Check(c.Header?.ToString() is { Length: > 0 } h ? h : "Ürün fotoğrafı", c.Visibility == Visibility.Visible))).ToList();
            // Apply clears the applying flag before returning, so the following Save does run.
            f.Actions.Children.Add(Ui.Button("Varsayılan düzen", (_, _) => { Apply(defaults); Save(); f.Close(); }));
            f.OnSave = () =>
            {
                // Clearing every box is rejected, which keeps at least one column visible.
                if (!checks.Any(x => x.Item2.IsChecked == true)) throw new InvalidOperationException("En az bir sütun açık kalmalı.");
                foreach (var (c, box) in checks) c.Visibility = box.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
                Save();
                return Task.CompletedTask;
            };
            f.ShowDialog();
        });
        button.ToolTip = "Sütunları göster / gizle, varsayılan düzene dön";
        return button;
    }
}
