/*
 * Builds and runs the list page for the main window's current section. ListPage assembles a
 * scrollable control area with filters, a search box and action buttons, plus a paged grid and a
 * footer, and chooses the buttons and columns from the section string. LoadRows fetches one page
 * of rows in the background using the shared search, listFilter and page fields, and a generation
 * counter lets only the newest load update the grid. The edit, stock, removal and document methods
 * open modal windows, call Refresh afterwards and report through Notify, warning when that refresh
 * failed. The remaining methods refresh the license and handle a return from payment, sharing
 * licenseCheck and expiryPromptShown.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Data;
using System.Windows.Navigation;
using System.Diagnostics;

namespace StokDepo;

public partial class MainWindow : Window
{
    /// <summary>
    /// The saved search and filter must be restored into the fields before the search box is built,
    /// because the box takes its initial Text from search.
    /// </summary>
    void ListPage()
    {
        // The default branch covers "Kasa ve borçlar" and any other section name.
        string subtitle = section switch
        {
            "Ürünler" => "Ürünlerinizi bulun, stok seviyelerini izleyin ve fiyatlarını yönetin.",
            "Alış / satış" => "Bir belgeye birden fazla ürün ekleyin. Stok ve hesaplar birlikte güncellensin.",
            "Müşteriler ve tedarikçiler" => "Kime borcunuz var, kimden alacağınız var; hepsini burada takip edin.",
            _ => "Tahsilat, ödeme, borç ve alacaklarınızı tarihleriyle kaydedin.",
        };
        // The key "main-" + section is the same key LoadRows saves under and GridPreferences
        // attaches to, so search, filter and grid preferences are kept separately for each
        // section.
        var preference = db.ViewSettings("main-" + section);
        search = preference.Search;
        listFilter = preference.Filter;
        DockPanel shell = Page(section, subtitle);
        var controlsBody = new StackPanel();
        // MaxHeight keeps the controls from crowding out the grid. For example, ActualHeight 900
        // with the banner hidden gives 900 - 440 = 460, clamped to 340. ActualHeight 560 with the
        // banner shown gives 560 - 440 - 44 = 76, raised to 80.
        var controlsView = new ScrollViewer
        {
            Name = "ListControlsScroll",
            Content = controlsBody,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            MaxHeight = Math.Clamp(ActualHeight - 440 - (UpdateBanner.IsVisible ? 44 : 0), 80, 340)
        };
        // The cap is recomputed whenever the shell resizes, because window height and banner
        // visibility can change after the page is built.
        shell.SizeChanged += (_, _) => controlsView.MaxHeight = Math.Clamp(ActualHeight - 440 - (UpdateBanner.IsVisible ? 44 : 0), 80, 340);
        DockPanel.SetDock(controlsView, Dock.Top);
        shell.Children.Add(controlsView);
        // Only these two sections get the date and state filter bar. LoadRows passes listFilter to
        // the query only for them.
        if (section is "Alış / satış" or "Kasa ve borçlar")
        {
            // Documents offer type id and name pairs from the database. Cash entries use fixed
            // kind labels as both key and display text.
            var options = section == "Alış / satış" ? db.Types().Select(t => new KeyValuePair<string, string>(t.Id, t.Name)) : new[] { "Tahsilat", "Ödeme", "Alacak kaydı", "Borç kaydı", "Diğer gelir", "Diğer gider" }.Select(t => new KeyValuePair<string, string>(t, t));
            // The filters start expanded only when the window's Width is at least 1100.
            var filters = new Expander { Header = "Tarih ve işlem filtreleri", IsExpanded = Width >= 1100, Margin = new(0, 0, 0, 10) };
            filters.Content = new RecordFilterBar(this, FilterChanged, options, true);
            ((RecordFilterBar)filters.Content).Restore(listFilter);
            // The header shows a summary only when the restored filter differs from a freshly
            // constructed RecordFilter.
            if (listFilter != new RecordFilter()) filters.Header = "Filtreler · " + listFilter.DateLabel + " · " + listFilter.StateLabel;
            controlsBody.Children.Add(filters);

            // Moving back to page 0 ensures a changed filter starts from the first page and never
            // stays on a page beyond the new result.
            async Task FilterChanged(RecordFilter value)
            {
                listFilter = value;
                page = 0;
                filters.Header = value != new RecordFilter() ? "Filtreler · " + value.DateLabel + " · " + value.StateLabel : "Tarih ve işlem filtreleri";
                await LoadRows();
            }
        }
        // The tools panel is added first and the search panel is then inserted in front of it, so
        // search appears above the actions.
        var tools = new WrapPanel { Name = "ListActions", ItemHeight = 44 };
        controlsBody.Children.Add(tools);
        var find = new TextBox
        {
            Name = "ListSearch",
            Text = search,
            Width = 280,
            ToolTip = "Listede ara: ad, belge numarası, barkod veya açıklama",
            Margin = new(0, 0, 12, 12)
        };
        // Every keystroke starts a new load. Older loads still in flight are discarded by the
        // generation check in LoadRows.
        find.TextChanged += async (_, _) => { search = find.Text.Trim(); page = 0; await LoadRows(); };
        find.KeyDown += async (_, e) => { if (e.Key == Key.Enter) { search = find.Text.Trim(); page = 0; await LoadRows(); } };
        var searchPanel = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Left, ItemHeight = 44 };
        var label = Ui.Text("Listede ara", 12);
        label.Margin = new(0, 0, 12, 8);
        searchPanel.Children.Add(label);
        find.HorizontalAlignment = HorizontalAlignment.Left;
        find.Height = 36;
        find.MinHeight = 36;
        find.Margin = new(0, 0, 8, 8);
        searchPanel.Children.Add(find);
        controlsBody.Children.Insert(controlsBody.Children.IndexOf(tools), searchPanel);
        // Buttons that modify data are enabled only when the session can write and the trial is
        // active. Delete, archive and cancel also require an admin.
        var edit = db.Session.CanWrite && db.Trial.Active;
        if (section == "Ürünler")
        {
            // Buttons that need a selection check the selected row's type at click time and fall
            // back to ShowSelectionHint when nothing suitable is selected.
            Button("Hareket dökümü", (_, _) => { if (table?.SelectedItem is Product) Ledger(); else ShowSelectionHint(); }, true);
            Button("+ Ürün ekle", async (_, _) => await EditProduct(null), edit, true);
            Button("Düzenle", async (_, _) => { if (table?.SelectedItem is Product p) await EditProduct(p); else ShowSelectionHint(); }, edit);
            Button("Fotoğraf", (o, e) => { if (table?.SelectedItem is Product) Photo(o, e); else ShowSelectionHint(); }, true);
            Button("Excel’den aktar", async (_, _) => await ImportProducts(), edit);
            Button("Stok işlemi", async (_, _) => { if (table?.SelectedItem is Product p) await EditStock(p); else ShowSelectionHint(); }, edit);
            Button("Sil / arşivle", async (_, _) => { if (table?.SelectedItem is Product p) await RemoveProduct(p); else ShowSelectionHint(); }, db.Session.Admin && edit);
            // table is replaced on every build. The image column, the double-click handler and
            // LoadRows all work on whichever grid was assigned here.
            table = Ui.Grid(("Ürün kodu", nameof(Product.Code), 115), ("Ürün", nameof(Product.Identity), -2), ("Barkod", nameof(Product.Barcode), 130), ("Kategori", nameof(Product.Category), 120), ("Stok", nameof(Product.StockText), 120), ("Satış fiyatı · TL", nameof(Product.PriceText), 140), ("Durum", nameof(Product.Alert), 110));
        }
        else if (section == "Müşteriler ve tedarikçiler")
        {
            Button("+ Hesap ekle", async (_, _) => await EditParty(null), edit, true);
            Button("Düzenle", async (_, _) => { if (table?.SelectedItem is Party p) await EditParty(p); else ShowSelectionHint(); }, edit);
            Button("Hesap dökümü", async (_, _) => { if (table?.SelectedItem is Party p) await Statement(p); else ShowSelectionHint(); }, true);
            Button("Arşivle", ArchiveParty, db.Session.Admin && edit);
            table = Ui.Grid(("Ad / firma", nameof(Party.Name), -2), ("Tür", nameof(Party.Kind), 120), ("Telefon", nameof(Party.Phone), 150), ("İlgili kişi", nameof(Party.Contact), 150), ("Borç / alacak", nameof(Party.BalanceText), 190));
        }
        else if (section == "Alış / satış")
        {
            Button("+ Yeni işlem", async (_, _) => await EditDocument(null), edit, true);
            Button("Aç / düzenle", async (_, _) => { if (table?.SelectedItem is Document d) await OpenDocument(d); else ShowSelectionHint(); }, true);
            Button("Belgeyi yazdır", async (_, _) => { if (table?.SelectedItem is Document d) await Preview(d); else ShowSelectionHint(); }, true);
            Button("İptal et", CancelSelectedDocument, db.Session.Admin && edit);
            // Column index 3 is Tarih. Its binding is replaced with a dd.MM.yyyy format. No column
            // is inserted in this section, so the index holds.
            table = Ui.Grid(("Belge no", nameof(Document.Number), 155), ("İşlem", nameof(Document.TypeName), 140), ("Hesap", nameof(Document.PartyName), -1), ("Tarih", nameof(Document.Date), 120), ("Toplam", nameof(Document.TotalText), 140), ("Durum", nameof(Document.Status), 135));
            ((DataGridTextColumn)table.Columns[3]).Binding = new Binding(nameof(Document.Date)) { StringFormat = "dd.MM.yyyy" };
        }
        else
        {
            Button("+ Para / borç kaydı", async (_, _) => await EditCash(new() { Date = DateTime.Today }), edit, true);
            // Editing an existing entry also rechecks CanWrite at click time, separately from the
            // enabled flag.
            Button("Düzenle", async (_, _) => { if (table?.SelectedItem is CashEntry c && db.Session.CanWrite) await EditCash(c); else ShowSelectionHint(); }, edit);
            Button("İptal et", CancelSelectedCash, db.Session.Admin && edit);
            table = Ui.Grid(("Hesap", nameof(CashEntry.PartyName), -1), ("İşlem", nameof(CashEntry.Kind), 150), ("Tarih", nameof(CashEntry.Date), 130), ("Tutar", nameof(CashEntry.AmountText), 140), ("Kalan borç", nameof(CashEntry.RemainingText), 135), ("Açıklama", nameof(CashEntry.Note), -1), ("Durum", nameof(CashEntry.Status), 100));
            ((DataGridTextColumn)table.Columns[2]).Binding = new Binding(nameof(CashEntry.Date)) { StringFormat = "dd.MM.yyyy" };
        }
        if (section == "Ürünler")
        {
            // The thumbnail column is inserted at index 0 after the grid is built, which shifts
            // the other product columns one place to the right.
            var image = new FrameworkElementFactory(typeof(Image));
            image.SetBinding(Image.SourceProperty, new Binding(nameof(Product.Thumbnail)));
            image.SetValue(FrameworkElement.WidthProperty, 36d); image.SetValue(FrameworkElement.HeightProperty, 36d);
            table.Columns.Insert(0, new DataGridTemplateColumn { Header = "", Width = 58, CellTemplate = new() { VisualTree = image } });
        }
        // The last column, Borç / alacak, is hidden when the Cari setting is off.
        if (section == "Müşteriler ve tedarikçiler" && !db.ReadSettings().Cari) table.Columns.Last().Visibility = Visibility.Collapsed;
        if (section is "Alış / satış" or "Kasa ve borçlar") Button("Listeyi yazdır", async (_, _) => await PrintCurrent());
        AddV3Tools(tools, edit);
        tools.Children.Add(GridPreferences.Attach(db, "main-" + section, table, this));
        Button("Dışa aktar", async (_, _) => await ExportCurrent());
        // Only Button children of tools are styled, so this loop must run after the last Button
        // call.
        foreach (var b in tools.Children.OfType<Button>()) { b.Height = 36; b.Padding = new(12, 6, 12, 6); b.FontSize = 13; b.VerticalAlignment = VerticalAlignment.Top; b.Margin = new(0, 0, 8, 8); }
        listHint = Ui.Note("");
        listHint.Margin = new(0, 0, 0, 8);
        controlsBody.Children.Add(listHint);
        var footer = new DockPanel { Margin = new(0, 12, 0, 0) };
        DockPanel.SetDock(footer, Dock.Bottom);
        shell.Children.Add(footer);
        var pages = new WrapPanel();
        DockPanel.SetDock(pages, Dock.Right);
        footer.Children.Add(pages);
        // Previous stops at 0. Next increments without a limit, but LoadRows then overwrites page
        // with the number the query returns.
        pages.Children.Add(Ui.Button("‹ Önceki", async (_, _) => { page = Math.Max(0, page - 1); await LoadRows(); }, false));
        pages.Children.Add(Ui.Button("Sonraki ›", async (_, _) => { page++; await LoadRows(); }, false));
        count = Ui.Text("", 14);
        footer.Children.Add(count);
        var tableCard = Ui.Card(table);
        tableCard.Padding = new(12);
        shell.Children.Add(tableCard);
        // A double-click dispatches on the row's runtime type, so one handler serves all four
        // sections.
        table.MouseDoubleClick += async (_, _) => { if (table.SelectedItem is Product p) await EditProduct(p); else if (table.SelectedItem is Party party) await EditParty(party); else if (table.SelectedItem is CashEntry c) await EditCash(c); else if (table.SelectedItem is Document d) await OpenDocument(d); };

        // The local helper appends to the captured tools panel, so action buttons are added in the
        // order of the calls above.
        void Button(string text, RoutedEventHandler click, bool enabled = true, bool primary = false)
        {
            var button = Ui.Button(text, click, primary);
            button.IsEnabled = enabled;
            tools.Children.Add(button);
        }
    }

    async Task LoadRows()
    {
        // Nothing is loaded until ListPage has created a grid.
        if (table is null) return;
        loadFailed = false;
        // Each call takes a new version. After an await, a load whose version no longer matches
        // generation returns without touching the grid. For example, if typing starts load 5 and
        // then load 6, load 5 finishes, sees generation 6 and drops its rows.
        long version = ++generation;
        // These values are snapshotted so the background query uses the state at call time, even
        // if the user changes search or page meanwhile.
        var grid = table; var s = search; int p = page; var type = section;
        var filter = listFilter;
        // A failure to save view settings is recorded but does not stop the load.
        try { db.SaveViewSettings("main-" + type, v => { v.Search = s; v.Filter = filter; }); } catch (Exception e) { SupportReport.Record(e); }
        // The grid is disabled while loading. Only the newest load re-enables it in finally, so a
        // stale load cannot unlock the grid during a newer one.
        grid.IsEnabled = false;
        count!.Text = "Aranıyor…";
        try
        {
            if (type == "Ürünler")
            {
                // Thumbnails are built on the background thread as well. A failure on one product
                // leaves that thumbnail unset without failing the page.
                var page = await Task.Run(() =>
                {
                    var next = db.Products(s, p);
                    foreach (var product in next.Rows) try { product.Thumbnail = CatalogForms.Thumbnail(db.Image(product.ImageId)); } catch { }
                    return next;
                });
                if (version != generation) return;
                // The page number comes back from the query and is shown 1-based, so internal page
                // 0 displays as "Sayfa 1".
                grid.ItemsSource = page.Rows; this.page = page.Number; count.Text = $"{page.Count:N0} ürün · Sayfa {this.page + 1}";
            }
            else if (type == "Müşteriler ve tedarikçiler")
            {
                var page = await Task.Run(() => db.Parties(s, p)); if (version != generation) return;
                grid.ItemsSource = page.Rows; this.page = page.Number; count.Text = $"{page.Count:N0} hesap · Sayfa {this.page + 1}";
            }
            else if (type == "Alış / satış")
            {
                var page = await Task.Run(() => db.Documents(s, p, options: filter)); if (version != generation) return;
                grid.ItemsSource = page.Rows; this.page = page.Number; count.Text = $"{page.Count:N0} belge · Sayfa {this.page + 1}";
            }
            else
            {
                var page = await Task.Run(() => db.Cash(s, p, options: filter)); if (version != generation) return;
                grid.ItemsSource = page.Rows; this.page = page.Number; count.Text = $"{page.Count:N0} kayıt · Sayfa {this.page + 1}";
            }
            Notify(grid.Items.Count == 0 ? "Bu seçimde kayıt bulunamadı." : "Liste güncellendi.");
        }
        catch (Exception e)
        {
            // Errors from stale loads are dropped; only the current load clears the grid and
            // reports the failure.
            if (version == generation)
            {
                loadFailed = true;
                grid.ItemsSource = null;
                count.Text = "Liste yüklenemedi: " + e.Message;
                Notify("Listeyi yükleyemedik. Arama veya filtre düğmesiyle yeniden deneyin.");
            }
        }
        finally
        {
            if (version == generation)
            {
                grid.IsEnabled = true;
                if (listHint is not null)
                {
                    listHint.Foreground = Ui.Brush("#657C86");
                    // The hint shows the failure text, the empty-list guidance, or selection
                    // guidance. The last adds a filter warning when a search or non-default filter
                    // is active.
                    listHint.Text = loadFailed
                        ? "Liste yüklenemedi. Arşivi yeniden açın veya filtreyi tekrar uygulayın; verileri yeniden kaydetmeyin."
                        : grid.Items.Count == 0
                            ? EmptyListHint()
                            : "Bir kayda tıklayarak seçin; sonra düzenleyin veya çıktısını alın." + (search.Length > 0 || listFilter != new RecordFilter() ? " Filtre etkin; eski kayıtlar için aramayı / tarih filtresini temizleyin." : "");
                }
            }
        }
    }

    string EmptyListHint()
    {
        // An active search or filter takes precedence over the section-specific advice, since the
        // list may be empty only because of it.
        if (search.Length > 0 || listFilter != new RecordFilter()) return "Bu arama veya tarih aralığında kayıt yok. Aramayı temizleyin ya da filtrelerde Sıfırla düğmesine basın.";
        return section switch
        {
            "Ürünler" => "Başlamak için + Ürün ekle düğmesine basın veya Excel’den ürünlerinizi aktarın.",
            "Alış / satış" => "Henüz işlem yok. Önce Ürünler bölümünde ürünlerinizi ekleyin, ardından + Yeni işlem ile alış veya satış kaydedin.",
            "Müşteriler ve tedarikçiler" => "+ Hesap ekle ile alışveriş yaptığınız kişi veya firmayı kaydedin. Buraya kendi işletmenizi eklemeniz gerekmez.",
            _ => "+ Para / borç kaydı ile başlayın. Tahsilat, ödeme veya borç takibi için önce Müşteriler ve tedarikçiler bölümüne bir hesap ekleyin."
        };
    }

    void ShowSelectionHint()
    {
        // When table is null, the comparison with 0 is false, so the generic selection message is
        // shown.
        string message = table?.Items.Count == 0 ? EmptyListHint() : "Önce listeden işlem yapmak istediğiniz kayda bir kez tıklayarak seçin.";
        if (listHint is not null) { listHint.Text = message; listHint.Foreground = Ui.Brush("#865113"); }
        Notify(message);
    }

    /// <summary>
    /// With no grid on screen, the current section is re-navigated instead of reloaded.
    /// </summary>
    async Task Refresh() { if (table is not null) await LoadRows(); else await Navigate(section); }

    async Task EditProduct(Product p)
    {
        var message = "Ürün kaydedildi.";
        // The form may replace the default message through the callback. The loadFailed flag from
        // the refresh tells the user not to save again.
        if (CatalogForms.Product(this, db, p, text => message = text)) { await Refresh(); Notify(message + (loadFailed ? " Liste yenilenemedi. Kaydı tekrar eklemeyin; listeyi yenileyin." : "")); }
    }

    async Task EditStock(Product p)
    {
        await Run(async () =>
        {
            var window = new ProductStockWindow(db, p.Id, "add") { Owner = this };
            // Only a dialog confirmed with true triggers a refresh and shows the window's result
            // message.
            if (window.ShowDialog() == true) { await Refresh(); Notify(window.Result.Message + (loadFailed ? " Liste yenilenemedi; işlemi yeniden yapmayın." : "")); }
        });
    }

    async Task RemoveProduct(Product p)
    {
        await Run(async () =>
        {
            var window = new ProductRemovalWindow(db, p.Id) { Owner = this };
            window.ShowDialog();
            // Changed is checked regardless of how the dialog closed.
            if (window.Changed) { await Refresh(); Notify(window.Outcome + (loadFailed ? " Liste yenilenemedi; listeyi tekrar açın." : "")); }
        });
    }

    async Task EditParty(Party p)
    {
        if (CatalogForms.Party(this, db, p)) { await Refresh(); SavedNotice("Hesap"); }
    }

    async Task EditCash(CashEntry c)
    {
        if (new CashWindow(db, c) { Owner = this }.ShowDialog() == true) { await Refresh(); SavedNotice("Para / borç kaydı"); }
    }

    async Task EditDocument(Document? d, string type = "sale")
    {
        // A new document requires at least one product, found with an empty-search query. If there
        // are none, the user is sent to Ürünler instead.
        if (d is null && (await Task.Run(() => db.Products("", 0, 1))).Count == 0)
        {
            await Navigate("Ürünler");
            Notify("Önce + Ürün ekle ile ürününüzü kaydedin. Sonra Alış / satış → + Yeni işlem bölümüne geçin.");
            return;
        }
        if (new DocumentWindow(db, d, type) { Owner = this }.ShowDialog() == true) { await Refresh(); SavedNotice("İşlem"); }
    }
    async Task OpenDocument(Document d)
    {
        // Editing is offered only with write access and an active trial, and only for documents
        // that are not canceled, not transfers and not returns (empty ReturnOf). Everything else
        // opens the preview.
        if (db.Session.CanWrite && db.Trial.Active && !d.Canceled && d.TypeId != "transfer" && d.ReturnOf.Length == 0)
        {
            // The document is fetched again by Id, and that result is passed to the editor rather
            // than the grid row.
            var full = await Task.Run(() => db.GetDocument(d.Id));
            await EditDocument(full);
        }
        else await Preview(d);
    }
    async Task Preview(Document d) => await Run(() => ShowDocumentOutput(d), "İşlem tamamlandı.");
    async Task ImportProducts()
    {
        if (new ImportWindow(db) { Owner = this }.ShowDialog() == true) await Refresh();
    }
    async Task Statement(Party p) { new StatementWindow(db, p) { Owner = this }.ShowDialog(); await Refresh(); }

    void SavedNotice(string name)
    {
        // The filter note is added because a saved record may fall outside the current search or
        // date range and so not appear.
        Notify($"{name} kaydedildi." + (loadFailed ? " Liste yenilenemedi; tekrar Kaydet yapmayın, listeyi yenileyin." : "") + (search.Length > 0 || listFilter != new RecordFilter() ? " Listede görünmüyorsa arama ve tarih filtrelerini kontrol edin." : ""));
    }

    async Task ExportCurrent()
    {
        // Section, search and filter are captured before Run, so the export reflects the list as
        // it was when the button was pressed.
        var s = section; var q = search; var f = listFilter;
        await Run(async () => { if (await Exports.Save(this, db, s, q, f)) Notify("Dışa aktarma tamamlandı."); });
    }
    async Task PrintCurrent()
    {
        var s = section; var q = search; var f = listFilter;
        await Run(async () => { await ShowReportOutput(s, q, f); });
    }
    void Help_Click(object sender, RoutedEventArgs e) => new HelpWindow { Owner = this }.ShowDialog();
    void ContactLink_Click(object sender, RequestNavigateEventArgs e)
    {
        // UseShellExecute lets the OS open the link's URI with its registered handler. Handled
        // stops the hyperlink from navigating by itself.
        try { Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true }); }
        catch (Exception ex) { Ui.Error(this, ex); }
        e.Handled = true;
    }
    async Task OpenPayment()
    {
        // The flag is set first so RefreshLicense does not open a second automatic payment prompt.
        expiryPromptShown = true;
        new PaymentWindow(db) { Owner = this }.ShowDialog();
        TrialLabel.Text = db.License.Active ? db.License.Summary : db.Trial.Label;
        await Navigate(section);
    }
    Task CheckLicense()
    {
        // Concurrent callers share one in-flight refresh. A new refresh starts only when none
        // exists or the last one has completed.
        if (licenseCheck is null || licenseCheck.IsCompleted) licenseCheck = RefreshLicense();
        return licenseCheck;
    }
    async Task RefreshLicense()
    {
        bool before = db.License.Active;
        await db.License.RefreshAsync();
        // If the window was hidden while the refresh awaited, no UI is updated.
        if (!IsVisible) return;
        TrialLabel.Text = db.License.Active ? db.License.Summary : db.Trial.Label;
        // A change in activation re-navigates so permission-dependent buttons are rebuilt, but
        // only when the window is enabled and not busy.
        if (before != db.License.Active && IsEnabled && !busy) await Navigate(section);
        // The payment prompt opens automatically once, only when the trial has ended, outside
        // testing, and with no other owned window open.
        if (!db.Trial.Active && !expiryPromptShown && !db.IsTesting && IsEnabled && !busy && OwnedWindows.Count == 0)
        {
            expiryPromptShown = true;
            await OpenPayment();
        }
    }
    public async Task HandlePaymentReturn()
    {
        // A visible payment window takes precedence: it is brought forward and checks the payment
        // itself. Otherwise the shared license check runs and its outcome is shown.
        if (OwnedWindows.OfType<PaymentWindow>().LastOrDefault(w => w.IsVisible) is { } w)
        {
            PaymentActivation.BringForward(w);
            await w.Check();
        }
        else
        {
            await CheckLicense();
            if (IsVisible) Notify(db.License.Active ? "✓ " + db.License.Summary : db.License.Message);
        }
    }
}
