/*
 * Exercises the stock application end to end: audit-history paging and date bounds, role- and
 * trial-limited reports, WPF list and report filters driven through the live visual tree,
 * period-lock enforcement, business reset, license caching and update checks. Most methods receive
 * a shared Database plus fixtures (party, product, sale, cash entry, lock date) from the caller
 * and leave state for the next one. The lock methods need a lock already set by PeriodLockRules,
 * and LockAudit and LockBackup clear and reset it. Steps that must not touch the shared data build
 * their own databases under root instead.
 */
#pragma warning disable

using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace StokDepo
{
    public static partial class Verification
    {
        /// <summary>
        /// Uses its own database so exact row counts are not disturbed by shared fixtures, and
        /// inserts all audit rows in one transaction.
        /// </summary>
        public static void History(string root)
        {
            var history = new Database(Path.Combine(root, "history-21"));
            history.Setup("Test", "admin", "Test406406!");
            var day = new DateTime(2024, 1, 15);
            using (var connection = history.Open())
            using (var transaction = connection.BeginTransaction())
            {
                // Row times: i=0 is one tick before the day, i=1..504 are (i-1) seconds into the
                // day, i=505 is the day's last tick and i=506 is the next midnight. Only i=1..505
                // lie inside the day, which gives the 505 expected matches. Times are converted to
                // UTC and stored as round-trip "O" strings.
                for (var i = 0; i < 507; i++)
                    Database.Execute(connection,
                        "INSERT INTO audit(time,actor,action,entity,before,after)" +
                        "VALUES($time,'Şule Çığ','Ürün düzenleme',$id,'{}','{}')",
                        transaction,
                            ("$time", (i == 0 ? day.AddTicks(-1) :
                            i == 505 ? day.AddDays(1).AddTicks(-1) :
                            i == 506 ? day.AddDays(1) : day.AddSeconds(i - 1))
                            .ToUniversalTime().ToString("O")),
                            ("$id", "HIST-" + i));
                transaction.Commit();
            }
            // Same start and end date, so the range is the whole of that one day, boundary ticks
            // included.
            var filter = new RecordFilter(day, day);
            var results = history.History(filter, "sule cig", 0, 50);
            // Count is the total number of matches while Rows holds only the requested page of 50.
            Check(results.Count == 505 && results.Rows.Count == 50 &&
                  results.Rows[0].Time.Date == day, "");
            // 505 rows at 50 per page make 11 pages, numbered 0 to 10. Asking for page 99 must
            // return page 10, which holds the remaining 5 rows.
            var last = history.History(filter, "sule cig", 99, 50);
            Check(last.Number == 10 && last.Rows.Count == 5, "Rapor kontrolü başarısız");
            // int.MaxValue as page size returns every match in one page, so the distinct-Id check
            // shows no row is repeated.
            var all = history.History(filter, "sule cig", 0, int.MaxValue);
            Check(all.Rows.Count == 505 &&
                  all.Rows.Select(r => r.Id).Distinct().Count() == 505,
                "Rapor kontrolü başarısız");
            // HIST-0 and HIST-506 sit one tick outside each end and must be excluded. HIST-505, at
            // the day's last tick, must still be found when searched by its entity text.
            Check(!all.Rows.Any(r => r.Entity is "HIST-0" or "HIST-506") &&
                  history.History(filter, "HIST-505", 0, 50).Count == 1,
                "Rapor kontrolü başarısız");
            // A start date after the end date is handed to Rejected.
            Rejected(() => history.History(
                new RecordFilter(day.AddDays(1), day), "", 0, 50));
        }

        public static void FilteredReport(Database db, Party party, RecordFilter range,
            string root)
        {
            // Creates a user with the "İzleyici" role and logs in as that user, so the following
            // reads and the refused save run under that role.
            db.SaveUser("report-viewer", "viewer", "Viewer406!", "İzleyici");
            db.Login("viewer", "Viewer406!");
            // The viewer may still read: the unbounded purchase/sale report must have 5 rows and
            // the party ledger must close at 280.
            Check(db.ListReport("Alış / satış", "", new RecordFilter(null, null), true)
                    .Rows.Count == 5 &&
                  db.Ledger(party.Id, false, range, 0, 50).Closing == 280,
                "Rapor kontrolü başarısız");
            Rejected(() => db.SaveProduct(new Product { Name = "İzinsiz" }));
            // Logs back in as admin so the shared database keeps an admin session for later steps.
            db.Login("admin", "Test406406!");
            var now = DateTimeOffset.UtcNow;
            var expiredPath = Path.Combine(root, "report-expired");
            // The trial reads time through this lambda, which captures the local now, so
            // reassigning now later moves the trial's clock.
            var trial = new Trial(expiredPath, false, () => now, false);
            var expired = new Database(expiredPath, false, trial);
            expired.Setup("Test", "admin", "Test406406!");
            // Eleven days after setup the check expects the trial to be inactive and the report to
            // return no rows.
            now = now.AddDays(11);
            Check(!trial.Active && expired.ListReport("Alış / satış", "",
                new RecordFilter(null, null), true).Rows.Count == 0,
                "Rapor kontrolü başarısız");
        }

        /// <summary>
        /// Navigate is private, so it is found by reflection and its Task is awaited. The
        /// null-forgiving operators make a renamed or removed method fail here with an exception.
        /// </summary>
        private static async Task ShowPage(MainWindow main, string title)
        {
            await (Task)typeof(MainWindow)
                .GetMethod("Navigate", BindingFlags.Instance | BindingFlags.NonPublic)!
                .Invoke(main, [title])!;
            // Forces layout so the newly shown page is in the visual tree before Descendants
            // searches it.
            main.UpdateLayout();
        }

        public static async Task Filtering(MainWindow main, Action<Window, string> capture)
        {
            await ShowPage(main, "Alış / satış");
            var filter = Descendants(main).OfType<RecordFilterBar>().Single();
            // A start date of tomorrow leaves no matching rows.
            filter.From.SelectedDate = DateTime.Today.AddDays(1);
            await filter.Apply();
            var grid = Descendants(main).OfType<DataGrid>().Single();
            Check(grid.Items.Count == 0);
            // Clicks "Belgeyi yazdır" while the grid is empty; the check then expects the
            // empty-result message text on screen.
            Descendants(main).OfType<Button>().Single(b => b.Content?.ToString() == "Belgeyi yazdır")
                .RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
            Check(Descendants(main).OfType<TextBlock>()
                .Any(t => t.Text.Contains("Bu arama veya tarih aralığında kayıt yok")));
            // Both the selected date and the picker's text are cleared, so neither leaves a lower
            // bound in place.
            filter.From.SelectedDate = null;
            filter.From.Text = "";
            await filter.Apply();
            Check(grid.Items.Count > 0);
            // Selecting the first row must enable the print-document button.
            grid.SelectedIndex = 0;
            Check(Descendants(main).OfType<Button>()
                .Single(b => b.Content?.ToString() == "Belgeyi yazdır").IsEnabled);
            capture(main, "tarih-filtreli-liste");
        }

        public static async Task ReportFiltering(MainWindow main, Database db,
            Action<Window, string> capture)
        {
            var party = db.Parties("", 0, 50).Rows.First();
            var product = db.Products("", 0, 50, false).Rows.First();
            // StatementWindow fits in a LedgerWindow array, so it derives from LedgerWindow and
            // both windows run the same loop.
            foreach (var report in new LedgerWindow[]
            {
                new StatementWindow(db, party) { Owner = main },
                new LedgerWindow(db, product.Id, product.Name, true) { Owner = main }
            })
            {
                report.Show();
                // Waits for the window to load its data before the filter bar is looked up.
                await Task.Delay(300);
                var reportFilter = Descendants(report).OfType<RecordFilterBar>().Single();
                // Filters to today only, so the check requires that the party and product have
                // movements dated today.
                reportFilter.From.SelectedDate = DateTime.Today;
                reportFilter.To.SelectedDate = DateTime.Today;
                await reportFilter.Apply();
                Check(Descendants(report).OfType<DataGrid>().Single().Items.Count > 0);
                capture(report, report is StatementWindow ? "hesap-dokumu-21" : "urun-hareketleri-21");
                report.Close();
            }
        }

        public static async Task HistoryFiltering(MainWindow main, Database db,
            Action<Window, string> capture)
        {
            var history = new HistoryWindow(db) { Owner = main };
            history.Show();
            // Shorter wait than the report windows; the grid must already hold rows when it is
            // read.
            await Task.Delay(150);
            var historyGrid = Descendants(history).OfType<DataGrid>().Single();
            Check(historyGrid.Items.Count > 0);
            var historyFilter = Descendants(history).OfType<RecordFilterBar>().Single();
            // The same tomorrow-then-cleared sequence as Filtering, applied to the history window.
            historyFilter.From.SelectedDate = DateTime.Today.AddDays(1);
            await historyFilter.Apply();
            Check(historyGrid.Items.Count == 0);
            historyFilter.From.SelectedDate = null;
            historyFilter.From.Text = "";
            await historyFilter.Apply();
            Check(historyGrid.Items.Count > 0);
            capture(history, "islem-gecmisi-21");
            history.Close();
        }

        /// <summary>
        /// Shrinks the main window to check that the list page still fits when the filter expander
        /// is open.
        /// </summary>
        public static async Task SmallWindow(MainWindow main, Action<Window, string> capture)
        {
            main.Width = 900;
            main.Height = 680;
            await ShowPage(main, "Alış / satış");
            var expander = Descendants(main).OfType<Expander>().Single();
            // The expander must start collapsed.
            Check(!expander.IsExpanded);
            expander.IsExpanded = true;
            main.UpdateLayout();
            // Scrolls the control area named ListControlsScroll to its end so the print-list
            // button is in view.
            Descendants(main).OfType<ScrollViewer>()
                .Single(s => s.Name == "ListControlsScroll").ScrollToBottom();
            main.UpdateLayout();
            // Even with the filters expanded, the grid must keep at least 75 pixels of height.
            Check(Descendants(main).OfType<DataGrid>().Single().ActualHeight >= 75);
            var print = Descendants(main).OfType<Button>()
                .Single(b => b.Content?.ToString() == "Listeyi yazdır");
            var point = print.TranslatePoint(new Point(), main);
            // The button's top must be inside the window and its bottom above the window's bottom
            // edge.
            Check(point.Y >= 0 && point.Y + print.ActualHeight < main.ActualHeight);
            capture(main, "filtreler-kucuk-pencere");
            expander.IsExpanded = false;
            // Restores the larger size so later captures use the normal layout.
            main.Width = 1240;
            main.Height = 790;
        }

        /// <summary>
        /// Creates a separate, already set-up database per name, so role tests cannot alter the
        /// shared data.
        /// </summary>
        private static Database SafeSeed(string root, string name)
        {
            var path = Path.Combine(root, "safety-" + name);
            var created = new Database(path);
            created.Setup("Gizli firma", "admin", "Test406406!");
            return created;
        }

        /// <summary>
        /// Order matters: a wrong password and a future date are handed to Denied while no lock
        /// exists, then a valid lock is set, then clearing it with a null second argument is tried.
        /// </summary>
        public static void PeriodLockRules(Database db, DateTime until)
        {
            Denied(() => db.SetPeriodLock(until, null, "yanlış"));
            Verify(db.PeriodLock() == null, "3.0.1 kontrolü başarısız");
            Denied(() => db.SetPeriodLock(DateTime.Today.AddDays(1), null,
                "Test406406!"));
            // Sets the lock that all later lock methods rely on.
            db.SetPeriodLock(until, null, "Test406406!");
            // Clearing with both arguments null is refused, while LockAudit and LockBackup clear
            // the lock by passing the current lock date as the second argument.
            Denied(() => db.SetPeriodLock(null, null, "Test406406!"));
            Verify(db.PeriodLock() == until, "3.0.1 kontrolü başarısız");
        }

        /// <summary>
        /// A stock-out document and a cash entry, both dated on the lock date, are handed to
        /// Denied.
        /// </summary>
        public static void LockedEntries(Database db, DateTime until, Product p)
        {
            var document = new Document
            {
                Date = until,
                TypeId = "stock-out",
                Lines =
                [
                    new Line
                    {
                        ProductId = p.Id,
                        Name = p.Name,
                        Quantity = 1
                    }
                ]
            };
            Denied(() => db.SaveDocument(document));
            Denied(() => db.SaveCash(new CashEntry { Kind = "Diğer gelir", Date = until, Amount = 1 }));
            // The stock of 18 and the two cash entries are the values the checks expect to survive
            // both refused saves.
            Verify(db.GetProduct(p.Id).Stock == 18 && db.Cash("", 0, 50, "", null).Count == 2,
                "3.0.1 kontrolü başarısız");
        }

        public static void LockedDocumentDate(Database db, Product p, Document sale,
            DateTime before)
        {
            // Loads the existing locked sale and tries to move it to today with a new quantity of
            // 3.
            var document = db.GetDocument(sale.Id);
            document.Date = DateTime.Today;
            document.Lines[0].Quantity = 3;
            Denied(() => db.SaveDocument(document));
            // Stock, the original date and the remaining balance of 35 must stay as before the
            // refused save.
            Verify(db.GetProduct(p.Id).Stock == 18 &&
                   db.GetDocument(sale.Id).Date == before &&
                   db.GetDocument(sale.Id).Remaining == 35, "3.0.1 kontrolü başarısız");
        }

        public static void LockedCancel(Database db, Document sale, CashEntry cash)
        {
            // Cancelling the locked sale together with its payment, and cancelling the locked cash
            // entry, are both handed to Denied.
            Denied(() => db.CancelDocumentWithPayment(db.GetDocument(sale.Id)));
            Denied(() => db.CancelCash(cash));
            // The sale must stay uncancelled, every cash row must keep a non-empty Id, and the
            // cash total must remain 15.
            Verify(!db.GetDocument(sale.Id).Canceled &&
                   db.Cash("", 0, 50, "", null).Rows.All(c => c.Id != "") &&
                   db.Overview().Cash == 15, "");
        }

        /// <summary>
        /// Runs raw SQL through Database.Execute on an open connection instead of the document
        /// methods, so the lock is tested outside the normal save path.
        /// </summary>
        public static void LockedRawChanges(Database db, Product p, Document sale,
            CashEntry cash)
        {
            using (var connection = db.Open())
            {
                Denied(() => Database.Execute(connection, "DELETE FROM documents WHERE id=$i", null,
                    ("$i", cash.Id == "" ? "" : sale.Id)));
                Denied(() => Database.Execute(connection, "UPDATE lines SET quantity=1 WHERE document=$i", null,
                    ("$i", sale.Id)));
                Verify(db.GetProduct(p.Id).Stock == 18, "3.0.1 kontrolü başarısız");
            }
        }

        /// <summary>
        /// After the lock, new entries dated today are accepted even when they refer to a locked
        /// sale.
        /// </summary>
        public static void ReturnAfterLock(Database db, Product p, Document sale, Party party)
        {
            // A 5-unit payment dated today against the locked sale.
            db.SaveCash(new CashEntry
            {
                PartyId = party.Id,
                DocumentId = sale.Id,
                Kind = "Tahsilat",
                Date = DateTime.Today,
                Amount = 5
            });
            // A return of one unit from the locked sale, dated today.
            var returned = db.CreateReturn(sale.Id);
            returned.Date = DateTime.Today;
            returned.Lines[0].Quantity = 1;
            db.SaveDocument(returned);
            // The returned unit takes stock from 18 to 19, and the sale's balance drops from 35 to
            // 10 through the payment and the return together.
            Verify(db.GetProduct(p.Id).Stock == 19 &&
                   db.GetDocument(sale.Id).Remaining == 10,
                "3.0.1 kontrolü başarısız");
        }

        public static void LockAudit(Database db, DateTime until, CashEntry cash)
        {
            // Clears the lock by passing the current lock date as the second argument, after which
            // editing the earlier cash entry's note is accepted.
            db.SetPeriodLock(null, until, "Test406406!");
            cash.Note = "Düzeltildi";
            db.SaveCash(cash);
            using var logConnection = db.Open();
            // Exactly two audit rows with the action "Dönem kilidi" are expected at this point;
            // the query runs on a new connection.
            Verify(Convert.ToInt64(Database.Scalar(logConnection,
                    "SELECT COUNT(*) FROM audit WHERE action='Dönem kilidi'", null)) == 2,
                "3.0.1 kontrolü başarısız");
        }

        /// <summary>
        /// Checks that a backup taken under a lock restores with that lock in force.
        /// </summary>
        public static void LockBackup(Database db, string root, DateTime until, CashEntry cash)
        {
            db.SetPeriodLock(until, null, "Test406406!");
            var hardenedPath = Path.Combine(root, "locked.stokyedek");
            db.Backup(hardenedPath, false);
            // Clears the lock before restoring, so a lock found afterwards can only come from the
            // backup.
            db.SetPeriodLock(null, until, "Test406406!");
            db.Restore(hardenedPath);
            // A new Database on the same root reads the restored data, and its admin login must
            // still work.
            var restoredAdmin = new Database(db.Root);
            restoredAdmin.Login("admin", "Test406406!");
            Verify(restoredAdmin.PeriodLock() == until,
                "3.0.1 kontrolü başarısız");
            Denied(() => restoredAdmin.CancelCash(cash));
            // Logs the shared instance in again for the steps that follow the restore.
            db.Login("admin", "Test406406!");
        }

        /// <summary>
        /// Roles "Personel" and "İzleyici" each get their own seeded database.
        /// </summary>
        public static void LockRoles(string root, DateTime until)
        {
            foreach (var role in new[] { "Personel", "İzleyici" })
            {
                var limited = SafeSeed(root, role);
                limited.SaveUser("u", "user", "User406406!", role);
                limited.Login("user", "User406406!");
                // A non-admin user tries to set the lock and reset the business with their own
                // password; both calls are handed to Denied.
                Denied(() => limited.SetPeriodLock(until, null, "User406406!"));
                Denied(() => limited.ResetBusiness("User406406!", "İŞLETMEMİ SIFIRLA",
                    Path.Combine(root, role + ".stokyedek")));
                // NeedsSetup stays false, so the refused reset left the database in place.
                Verify(!limited.NeedsSetup, "3.0.1 kontrolü başarısız");
            }
        }

        public static void ResetRejected(Database db, string root)
        {
            // A wrong confirmation phrase and then a wrong password are each handed to Denied.
            Denied(() => db.ResetBusiness("Test406406!", "EVET",
                Path.Combine(root, "reset-no.stokyedek")));
            Denied(() => db.ResetBusiness("yanlış", "İŞLETMEMİ SIFIRLA",
                Path.Combine(root, "reset-no.stokyedek")));
            // Doğru şifrede de yedek alınamayınca iş verisi silinmez.
            var obstacle = Path.Combine(root, "backup-obstacle");
            // backup-obstacle is created as a file, so a backup path inside it as if it were a
            // folder cannot be written.
            File.WriteAllText(obstacle, "keep");
            Denied(() => db.ResetBusiness("Test406406!", "İŞLETMEMİ SIFIRLA",
                Path.Combine(obstacle, "a.stokyedek")));
            // Products and cash entries are still present after all three refused resets.
            Verify(db.Products("", 0, 50, false).Count == 1 && db.Cash("", 0, 50, "", null).Count >= 2,
                "3.0.1 kontrolü başarısız");
        }

        public static void ResetComplete(Database db, string root, Product p, DateTime until)
        {
            // Marker files under the license and trial file names let the later check prove that
            // reset leaves them untouched.
            File.WriteAllText(Path.Combine(db.Root, "lisans.bin"), "license-canary");
            File.WriteAllText(Path.Combine(db.Root, "deneme.bin"), "trial-canary");
            var restorePath = Path.Combine(root, "reset-complete.stokyedek");
            var restoreCount = db.Products("", 0, 50, false).Count;
            var restoreStock = db.GetProduct(p.Id).Stock;
            // A successful reset writes its backup to restorePath, which is used to restore later.
            db.ResetBusiness("Test406406!", "İŞLETMEMİ SIFIRLA", restorePath);
            // After reset the database needs setup, has no session, has no products and has no
            // lock.
            Verify(db.NeedsSetup && db.Session == null && db.Products("", 0, 50, false).Count == 0 &&
                   db.PeriodLock() == null, "");
            Verify(File.ReadAllText(Path.Combine(db.Root, "lisans.bin")) == "license-canary" &&
                   File.ReadAllText(Path.Combine(db.Root, "deneme.bin")) == "trial-canary",
                "3.0.1 kontrolü başarısız");
            // The new setup uses a different admin account. After restoring the reset backup, the
            // original admin login works again, and product count, stock and lock date match the
            // values recorded before reset.
            db.Setup("Yeni firma", "newadmin", "New406406!");
            db.Restore(restorePath);
            db.Login("admin", "Test406406!");
            Verify(db.Products("", 0, 50, false).Count == restoreCount &&
                   db.GetProduct(p.Id).Stock == restoreStock &&
                   db.PeriodLock() == until, "");
        }

        public static void ResetExpired(string root)
        {
            var path = Path.Combine(root, "reset-expired");
            // The trial clock starts twelve days in the past for setup and is then moved to the
            // present, which the check expects to leave the trial inactive.
            var now = DateTimeOffset.UtcNow.AddDays(-12);
            var trial = new Trial(path, false, () => now, false);
            var db = new Database(path, false, trial,
                new LicenseService(path, true, null, null, null, true, null));
            db.Setup("İlk", "admin", "Test406406!");
            now = DateTimeOffset.UtcNow;
            Verify(!db.Trial.Active, "3.0.1 kontrolü başarısız");
            // The trial file's bytes are kept so the check after reset and new setup can require
            // them unchanged while the trial stays inactive.
            var old = File.ReadAllBytes(Path.Combine(path, "deneme.bin"));
            db.ResetBusiness("Test406406!", "İŞLETMEMİ SIFIRLA",
                Path.Combine(root, "expired-reset.stokyedek"));
            db.Setup("İkinci", "admin", "Test406406!");
            Verify(!db.Trial.Active &&
                   old.AsSpan().SequenceEqual(File.ReadAllBytes(Path.Combine(path, "deneme.bin"))),
                "3.0.1 kontrolü başarısız");
            // With the trial over, a product save after the fresh setup is handed to Denied.
            Denied(() => db.SaveProduct(new Product { Name = "Deneme uzatılamaz" }));
        }

        public static void LicenseAndLivePayload(string root)
        {
            var licensePath = Path.Combine(root, "reset-paid");
            // A fresh 2048-bit key pair: the public key is given to the service and the private
            // key signs the reply.
            using var rsa = RSA.Create(2048);
            var publicKey = rsa.ExportSubjectPublicKeyInfoPem();
            var id = new string('e', 64);
            var now = DateTimeOffset.UtcNow;
            // The token payload is serialized to JSON, carries the same 64-character id given to
            // the service, and expires one month from now.
            var payload = JsonSerializer.SerializeToUtf8Bytes(new LicenseToken("stok-depo-1", id,
                now.ToUnixTimeSeconds(), now.AddMonths(1).ToUnixTimeSeconds(), false, 0, "", ""));
            var transport = new LicenseTransport
            {
                Reply = new LicenseReply
                {
                    ok = true,
                    active = true,
                    payload = Convert.ToBase64String(payload),
                    signature = Convert.ToBase64String(rsa.SignData(payload,
                        HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
                }
            };
            var service = new LicenseService(licensePath, false, id, publicKey, transport, false, null);
            // RefreshAsync must succeed against the fake transport before the database is built
            // with this service.
            Verify(service.RefreshAsync().GetAwaiter().GetResult(),
                "3.0.1 kontrolü başarısız");
            var db = new Database(licensePath, false, null, service);
            db.Setup("İlk", "admin", "Test406406!");
            var cachePath = Path.Combine(licensePath, "lisans.bin");
            // The cached license file is read before reset so the check can require reset to leave
            // it byte-for-byte the same.
            var beforeReset = File.ReadAllBytes(cachePath);
            var resetBackup = Path.Combine(root, "paid-reset.stokyedek");
            db.ResetBusiness("Test406406!", "İŞLETMEMİ SIFIRLA", resetBackup);
            Verify(service.Active && beforeReset.AsSpan().SequenceEqual(File.ReadAllBytes(cachePath)),
                "3.0.1 kontrolü başarısız");
            // A second service on the same path, with the same id, key and transport, must report
            // the same active state and expiry.
            var afterReset = new LicenseService(licensePath, false, id, publicKey, transport, false, null);
            Verify(afterReset.Active && afterReset.Expires == service.Expires,
                "3.0.1 kontrolü başarısız");
        }

        public static void UpdateFallback(Database db)
        {
            var transport = new UpdateTransport
            {
                Body = UpdateBody("99.1.0", "https://drive.google.com/file/d/test/view")
            };
            using var service = new UpdateService(db.Root, transport);
            // A check with true as first argument and "x86" must report Checked and pick the x86
            // release.
            var result = service.CheckAsync(true, "x86").GetAwaiter().GetResult();
            Verify(result.Checked && result.Release.Architecture == "x86",
                "3.0.1 kontrolü başarısız");
            // With the transport offline, the check must report not Checked, and its message must
            // contain "devam".
            transport.Offline = true;
            var offline = service.CheckAsync(true, null).GetAwaiter().GetResult();
            Verify(!offline.Checked && offline.Message.Contains("devam"),
                "3.0.1 kontrolü başarısız");
        }

        public static void UpdatePreferences(string root)
        {
            var preferencesRoot = Path.Combine(root, "update-pref");
            Directory.CreateDirectory(preferencesRoot);
            var transport = new UpdateTransport();
            using (var secondOperation = new UpdateService(preferencesRoot, transport))
            {
                // With automatic checks off, a check with false as first argument must not run and
                // must send no request.
                secondOperation.SetAutomatic(false);
                Verify(!secondOperation.CheckAsync(false, null).GetAwaiter().GetResult().Checked &&
                       transport.Requests == 0, "3.0.1 kontrolü başarısız");
                secondOperation.SetAutomatic(true);
                Verify(secondOperation.CheckAsync(false, null).GetAwaiter().GetResult().Checked,
                    "3.0.1 kontrolü başarısız");
                // A second automatic check right after a successful one must be skipped, leaving
                // the request count at one.
                Verify(!secondOperation.CheckAsync(false, null).GetAwaiter().GetResult().Checked &&
                       transport.Requests == 1, "3.0.1 kontrolü başarısız");
            }

            // A new service on the same folder must read back Automatic as on and a recorded last
            // check time.
            using var fresh = new UpdateService(preferencesRoot, transport);
            Verify(fresh.Preferences.Automatic && fresh.Preferences.LastCheckUtc != null,
                "3.0.1 kontrolü başarısız");
        }
    }
}

#pragma warning restore
