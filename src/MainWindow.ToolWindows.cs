/*
 * Opens the main window's tool dialogs and builds button handlers for them. Each tool dialog is
 * shown modally with this window as owner, and the main list is refreshed with Refresh once it
 * closes. DefinitionEditor fills a grid with either money accounts or warehouses and runs a
 * FormWindow to create or change one, reloading the grid after a successful save.
 */
using System.Collections; using System.Windows; using System.Windows.Controls;
namespace StokDepo;
public partial class MainWindow : Window {
    ScrollViewer listControlsScroll; TextBox listSearch;
    /// <summary>
    /// Example: ActualHeight 900 with the banner visible gives 900-440-44=416, clamped down to 340;
    /// a height of 500 gives 60, raised to 80.
    /// </summary>
    void ControlsSizeChanged(object sender, SizeChangedEventArgs e) { listControlsScroll.MaxHeight = Math.Clamp(ActualHeight - 440 - (UpdateBanner.IsVisible ? 44 : 0), 80, 340); }
    /// <summary>
    /// Stop then Start restarts the searchDelay countdown on every keystroke, and paging goes back
    /// to the first page for the new text.
    /// </summary>
    void Search(object sender, TextChangedEventArgs e) { search = listSearch.Text; page = 0; searchDelay.Stop(); searchDelay.Start(); }
    void Ledger(object? sender = null, RoutedEventArgs? e = null) { if (table.SelectedItem is Product p) new LedgerWindow(db, p.Id, p.Name, true) { Owner = this }.ShowDialog(); }
    void Photo(object sender, RoutedEventArgs e) { if (table.SelectedItem is Product p) CatalogForms.ShowImage(this, db.Image(p.ImageId)); }
    async Task OpenStockWorkspace() { new StockWorkspaceWindow(db) { Owner = this }.ShowDialog(); await Refresh(); }
    async Task OpenArchiveWindow(bool products) { new ArchiveWindow(db, products) { Owner = this }.ShowDialog(); await Refresh(); }
    /// <summary>
    /// The selection is copied into a list before the dialog opens, so later grid changes do not
    /// alter what the dialog gets.
    /// </summary>
    async Task OpenBulkPrice() { var list = table.SelectedItems.Cast<Product>().ToList(); new BulkPriceWindow(db, list) { Owner = this }.ShowDialog(); await Refresh(); }
    async Task OpenProductOptions() { if (table.SelectedItem is not Product p) { ShowSelectionHint(); return; } new ProductOptionsWindow(db, p) { Owner = this }.ShowDialog(); await Refresh(); }
    async Task OpenMoneyTransfers() { new MoneyTransfersWindow(db) { Owner = this }.ShowDialog(); await Refresh(); }
    /// <summary>
    /// CreateReturn runs off the UI thread, and the document it returns is opened in the editor as
    /// a sale.
    /// </summary>
    async Task ReturnSelectedDocument() { if (table.SelectedItem is not Document d) { ShowSelectionHint(); return; } var doc = await Task.Run(() => db.CreateReturn(d.Id)); await EditDocument(doc, "sale"); }
    /// <summary>
    /// Wraps an async action as a click handler that goes through Run with an empty second
    /// argument.
    /// </summary>
    RoutedEventHandler ActionHandler(Func<Task> action) => async (_, _) => await Run(action, "");
    /// <summary>
    /// This one name opens the payment dialog instead of navigating.
    /// </summary>
    RoutedEventHandler NavigationHandler(string name) => async (_, _) => { if (name == "Paketler ve ödeme") await OpenPayment(); else await Navigate(name); };
    sealed class DefinitionEditor {
        /// <summary>
        /// editing blocks a second Edit while the form is open, such as a double click on New.
        /// </summary>
        readonly MainWindow owner; readonly Window w; readonly DataGrid grid; readonly bool money; bool editing;
        public DefinitionEditor(MainWindow owner, Window w, DataGrid grid, bool money) { this.owner = owner; this.w = w; this.grid = grid; this.money = money; }
        public void Load() { grid.ItemsSource = money ? (IEnumerable)owner.db.MoneyAccounts() : owner.db.Warehouses(false).Concat(owner.db.Warehouses(true)).ToList(); }
        public void Edit(bool create) {
            if (editing) return;
            editing = true;
            try {
                object? chosen = create ? null : grid.SelectedItem;
                // Returning here still runs the finally block, so editing is cleared.
                if (!create && chosen == null) { MessageBox.Show(w, "Önce kayıt seçin."); return; }
                var form = new FormWindow(money ? "Para hesabı" : "Depo tanımı", 560, 420) { Owner = w };
                var name = form.Input("Ad", chosen switch { Warehouse x => x.Name, MoneyAccount x => x.Name, _ => "" }, false);
                // Only one of kind and closed exists per mode; the other stays null, and OnSave
                // then falls back to "" or false.
                var kind = money ? form.Select("Tür", ["Nakit", "Banka", "Kart"], (chosen as MoneyAccount)?.Kind ?? "Nakit", false) : null;
                var closed = money ? null : form.Check("Depoyu kapat · stok sıfır olmalı", (chosen as Warehouse)?.Archived ?? false);
                form.OnSave = async () => {
                    var n = name.Text.Trim(); var k = kind?.Text ?? ""; var close = closed?.IsChecked ?? false;
                    await Task.Run(() => {
                        // A changed record keeps its Id, while a new one, where chosen is null,
                        // gets N.Id().
                        if (money) { owner.db.SaveMoneyAccount(new MoneyAccount((chosen as MoneyAccount)?.Id ?? N.Id(), n, k, false, 0m)); return; }
                        owner.db.SaveWarehouse(new Warehouse((chosen as Warehouse)?.Id ?? N.Id(), n, close));
                    });
                };
                // The grid is reloaded only when the form closes with a true result.
                if (form.ShowDialog() == true) Load();
            } finally { editing = false; }
        }
        public void New(object sender, RoutedEventArgs e) => Edit(true);
        public void Change(object sender, RoutedEventArgs e) => Edit(false);
        public void Close(object sender, RoutedEventArgs e) => w.Close();
    }
}
