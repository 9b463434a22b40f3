/*
 * Runs end-to-end verification scenarios against real windows and databases and fails through the
 * Expect/Check helpers when an observed result differs. The payment-window check injects a license
 * transport whose completion the test holds open, so it can watch the pending "checking" state
 * before releasing it. EdgeChecks and OperationChecks each open a fresh database in its own folder
 * under root, log in as admin, and then drive saves, receipts, returns, transfers, backups and
 * restores, comparing stock, totals and balances with hand-computed figures. Every scenario
 * depends on root (and, for UI checks, the V4UiScope fields) being assigned before it runs.
 */
using System.IO;
using Microsoft.Data.Sqlite;
using Microsoft.Win32;
using System.Net.Http;
using System.Printing;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;

namespace StokDepo;

public static partial class Verification
{
    private sealed partial class V403UiScope
    {
        internal async Task CheckPaymentWindow()
        {
            // The checks below rely on the license call staying pending until Hold is completed,
            // which is what lets the disabled "Kontrol ediliyor…" button be seen at all.
            var transport = new SlowLicenseTransport { Hold = new TaskCompletionSource() };
            string licenseHome = Path.Combine(root, "v403-payment-ui");
            var service = new LicenseService(licenseHome, false, new string('c', 64), transport: transport);
            var database = new Database(licenseHome, license: service);
            var window = new PaymentWindow(database) { Owner = owner };
            try
            {
                window.Show();
                // A short delay lets the window render and start its first license check before
                // the visual tree is inspected.
                await Task.Delay(50);
                ExpectScreen(Descendants(window).OfType<Button>().Any(item => item.Content?.ToString() == "Kontrol ediliyor…" && !item.IsEnabled), "4.0.3 ekran kontrolü başarısız");
                // Releasing the hold lets the first check finish; the 100 ms wait gives the "no
                // active payment" text time to appear.
                transport.Hold!.SetResult();
                await Task.Delay(100);
                ExpectScreen(Descendants(window).OfType<TextBlock>().Any(item => item.Text.Contains("aktif ödeme bulunamadı")), "4.0.3 ekran kontrolü başarısız");
                // Single() throws unless exactly one ComboBox exists, so a second selector would
                // fail the check as surely as a missing one.
                var limit = Descendants(window).OfType<ComboBox>().Single();
                ExpectScreen(limit.Items.Count == 4, "4.0.3 ekran kontrolü başarısız");
                // Picking the fourth of the four limit options must display an amount containing
                // "7.000,00", written in Turkish number format with dot thousands and comma
                // decimals.
                limit.SelectedIndex = 3;
                ExpectScreen(Descendants(window).OfType<TextBlock>().Any(item => item.Text.Contains("7.000,00")), "4.0.3 ekran kontrolü başarısız");
                // The window is shrunk and laid out again before assertInside, so the positions
                // checked are the ones at 500×450 and not the earlier size.
                window.Width = 500;
                window.Height = 450;
                window.UpdateLayout();
                foreach (var button in Descendants(window).OfType<Button>().Where(item => item.IsVisible && ((item.Content?.ToString() == "Ödeme yaptım, kontrol et") || item.Content?.ToString() == "Kayıtlarıma dön" || item.Content?.ToString() == "PayTR ile güvenli ödeme ↗")))
                {
                    assertInside(window, button);
                }
                capture(window, "v403-odeme-kucuk");
                // A fresh TaskCompletionSource re-arms the transport so the manual Check() also
                // pauses; the task is not awaited yet so the pending label can be observed.
                transport.Hold = new TaskCompletionSource();
                var pending = window.Check();
                await Task.Delay(30);
                ExpectScreen(Descendants(window).OfType<Button>().Any(item => item.Content?.ToString() == "Kontrol ediliyor…"), "4.0.3 ekran kontrolü başarısız");
                transport.Hold.SetResult();
                await pending;
                ExpectScreen(window.Title.Contains("4.0.3"), "4.0.3 ekran kontrolü başarısız");
                window.Width = 760;
                window.Height = 760;
                capture(window, "v403-odeme");
            }
            finally
            {
                // TrySetResult runs even after a failed assertion so the transport is not left
                // waiting, and unlike SetResult it does not throw when the hold has already been
                // completed.
                transport.Hold?.TrySetResult();
                window.Close();
            }
        }

        internal async Task CheckMainWindow()
        {
            var daily = new MainWindow(db) { Owner = owner };
            try
            {
                daily.Show();
                await Task.Delay(80);
                // The pattern matches texts such as "5 gün kaldı" or "deneme … 5 gün", so the main
                // window passes only if it shows no day countdown in either word order.
                ExpectScreen(!Descendants(daily).OfType<TextBlock>().Any(item => Regex.IsMatch(item.Text, "\\d+ gün.*(kaldı|deneme)|deneme.*\\d+ gün", RegexOptions.IgnoreCase)), "4.0.3 ekran kontrolü başarısız");
                capture(daily, "v403-ana-ekran");
            }
            finally
            {
                daily.Close();
            }
        }
    }

    private sealed class EdgeChecks
    {
        /// <summary>
        /// Open combines this with a scenario name, so it must be set first; left empty, the
        /// databases land relative to the current directory.
        /// </summary>
        public string root = "";

        internal Database Open(string n)
        {
            // Each scenario passes a distinct name, giving it an isolated database folder; reusing
            // a name would share state between scenarios.
            var db = new Database(Path.Combine(root, "v4edge-" + n), true);
            db.Setup("Test", "admin", "Test406406!");
            return db;
        }

        internal void PeriodDelivery()
        {
            var db = Open("period-delivery");
            var product = new Product { Name = "Ürün" };
            db.SaveProduct(product, null);
            var party = new Party { Name = "Firma" };
            db.SaveParty(party);
            // Three units at 0.01 with an Extra of 0.01, dated ten days back but due for delivery
            // today, so the order sits before the period lock set below.
            var order = new TradeFile
            {
                Kind = "Alış siparişi",
                Title = "Önceki dönem siparişi",
                PartyId = party.Id,
                Date = DateTime.Today.AddDays(-10),
                Lines =
                [
                    new TradeLine
                    {
                        Amount = new Line
                        {
                            ProductId = product.Id,
                            Name = product.Name,
                            Quantity = 3,
                            Price = .01m,
                            Extra = .01m,
                            Tax = 20
                        },
                        Delivery = DateTime.Today
                    }
                ]
            };
            db.SaveTrade(order);
            db.SetTradeStatus(order.Id, order.Revision, "Onaylandı");
            // Locking through yesterday puts the order date in a closed period while the receipts,
            // dated today, stay open.
            db.SetPeriodLock(DateTime.Today.AddDays(-1), null, "Test406406!");
            var ids = new List<string>();
            for (int i = 0; i < 3; i++)
            {
                // The order is reloaded each pass so the revision sent with ReceiveTrade matches
                // the stored one after the previous receipt.
                order = db.GetTrade(order.Id);
                var amount = order.Lines[0].Amount.Copy();
                amount.Quantity = 1;
                ids.Add(db.ReceiveTrade(N.Id(), order.Id, order.Revision, DateTime.Today, [new TradeReceipt(order.Lines[0].Id, amount)]));
            }
            // The single 0.01 Extra spread over three one-unit receipts must sum back to exactly
            // 0.01, stock must reach 3, and the fully received order must raise no reminder.
            EdgeCheck(ids.Sum(id => db.GetDocument(id).Lines[0].Extra) == .01m && db.GetProduct(product.Id).Stock == 3 && db.TradeReminders(DateTime.Today).Count == 0);
            // Cancelling the middle receipt must take one unit off stock (3 → 2) and reopen one
            // unit as remaining on the order line.
            db.CancelDocumentWithPayment(db.GetDocument(ids[1]));
            EdgeCheck(db.GetProduct(product.Id).Stock == 2 && db.GetTrade(order.Id).Lines[0].Remaining == 1);
            EdgeCheck(db.TradeProgressReport(order.Id).Rows.Count > 0);
        }

        internal void UnitHistory()
        {
            var db = Open("unit-history");
            var product = new Product { Name = "Koli ürün" };
            db.SaveProduct(product, null);
            // Once a "Koli" rule of 12 exists, changing the base unit is refused and the stored
            // unit stays "Adet".
            db.SaveProductOptions(product.Id, product.Revision, [new UnitRule(product.Id, "Koli", 12)], []);
            product = db.GetProduct(product.Id);
            product.Unit = "Kg";
            EdgeRejected(() => db.SaveProduct(product, null));
            EdgeCheck(db.GetProduct(product.Id).Unit == "Adet");
        }

        internal void TurkishCode()
        {
            var db = Open("turkish-code");
            db.SaveProduct(new Product { Name = "Birinci", Code = "İŞ-ÇÖZ-01" }, null);
            // The second code differs only in Turkish letter case (İ/i, Ş/ş, Ç/ç, Ö/ö), so it must
            // count as a duplicate and leave one product.
            EdgeRejected(() => db.SaveProduct(new Product { Name = "İkinci", Code = "iş-çöz-01" }, null));
            EdgeCheck(db.Products("", 0, 50).Count == 1);
        }

        internal void LegacyNegative()
        {
            var db = Open("legacy-negative");
            var product = new Product { Name = "Eski ürün", Buy = 10 };
            db.SaveProduct(product, null, opening: 5);
            var sale = new Document
            {
                Date = DateTime.Today,
                Lines = [new Line { ProductId = product.Id, Name = product.Name, Quantity = 3, Price = 20 }]
            };
            db.SaveDocument(sale);
            // The raw UPDATE moves the sale three days back, writing the date directly to the
            // documents table; the lambda's 0 is only the value Write returns.
            db.Write((connection, transaction) =>
            {
                Database.Execute(connection, "UPDATE documents SET date=$day WHERE id=$id", transaction,
                    ("$day", N.Date(DateTime.Today.AddDays(-3))), ("$id", sale.Id));
                return 0;
            });
            // With 5 opened and 3 sold, stock must read 2, a cost warning must be present, and a
            // profit report covering the moved date must be refused.
            EdgeCheck(db.Overview().Products == 1 && db.InventoryCostWarning.Length > 0
                && db.GetProduct(product.Id).Stock == 2);
            EdgeRejected(() => db.ProfitReport(DateTime.Today.AddDays(-4), DateTime.Today));
        }

        internal void Reminders()
        {
            var db = Open("reminders");
            var product = new Product { Name = "Malzeme" };
            db.SaveProduct(product, null);
            var request = new TradeFile
            {
                Kind = "Satın alma talebi",
                Title = "Fiyat bekleyen",
                ValidUntil = DateTime.Today.AddDays(1),
                Lines = [new TradeLine { Amount = new Line { ProductId = product.Id, Name = product.Name } }]
            };
            db.SaveTrade(request);
            db.SetTradeStatus(request.Id, request.Revision, "Gönderildi");
            // A sent request valid until tomorrow with an unpriced line must yield exactly two
            // reminders today, and cancelling it must clear both.
            EdgeCheck(db.TradeReminders(DateTime.Today).Count == 2);
            request = db.GetTrade(request.Id);
            db.SetTradeStatus(request.Id, request.Revision, "İptal");
            EdgeCheck(db.TradeReminders(DateTime.Today).Count == 0);
        }
    }

    private sealed class OperationChecks
    {
        public string root = "";

        internal Database Open(string name)
        {
            var db = new Database(Path.Combine(root, "v4ops-" + name), true);
            db.Setup("4.0 İşlem Testi", "admin", "Test406406!");
            return db;
        }

        internal void Units()
        {
            var db = Open("units");
            var product = new Product { Name = "Civata", Tax = 20 };
            db.SaveProduct(product, null);
            db.SaveProductOptions(product.Id, product.Revision, [new UnitRule(product.Id, "Koli", 12)],
                [new PriceRule(product.Id, "Toptan", 9.5m)]);
            var line = new Line { ProductId = product.Id, Name = product.Name, Tax = 20 };
            // Two boxes of 12 at 100 each become 24 pieces; net 200 plus 20% tax gives the 240
            // total checked next.
            line.ConvertUnit("Koli", 12, 2, 100);
            var purchase = new Document { TypeId = "purchase", Lines = [line] };
            db.SaveDocument(purchase);
            OperationCheck(db.GetProduct(product.Id).Stock == 24 && purchase.Total == 240, "4.0 işlem doğrulaması başarısız");
            var saved = db.GetDocument(purchase.Id).Lines[0];
            OperationCheck(saved.InputUnit == "Koli" && saved.UnitFactor == 12 && saved.InputPrice == 100 && saved.Quantity == 24 && saved.Total == 240, "4.0 işlem doğrulaması başarısız");

            var current = db.GetProduct(product.Id);
            // Changing the box factor to 10 and the price to 15 must not rewrite the saved
            // purchase, which keeps factor 12 and total 240.
            db.SaveProductOptions(product.Id, current.Revision, [new UnitRule(product.Id, "Koli", 10)],
                [new PriceRule(product.Id, "Toptan", 15)]);
            OperationCheck(db.GetDocument(purchase.Id).Total == 240 && db.GetDocument(purchase.Id).Lines[0].UnitFactor == 12, "4.0 işlem doğrulaması başarısız");

            var replace = new Line { ProductId = product.Id, Name = product.Name, Tax = 20 };
            // One box of 12 at 200 is sold: 12 pieces, 200 net + 40 tax = 240, and stock falls
            // from 24 to 12.
            replace.ConvertUnit("Koli", 12, 1, 200);
            var replacement = new Document { Lines = [replace] };
            db.SaveDocument(replacement);
            OperationCheck(db.GetProduct(product.Id).Stock == 12 && replacement.Total == 240, "4.0 işlem doğrulaması başarısız");
            var full = db.CreateReturn(replacement.Id);
            // Returning 3 of 12 pieces: 3 × 200/12 = 50 net + 10 tax = 60, and stock rises to 15.
            full.Lines[0].Quantity = 3;
            db.SaveDocument(full);
            OperationCheck(full.Total == 60 && db.GetProduct(product.Id).Stock == 15, "4.0 işlem doğrulaması başarısız");
            // A second return created without edits covers the remaining 9 pieces: 150 + 30 = 180,
            // bringing stock back to 24.
            var rest = db.CreateReturn(replacement.Id);
            db.SaveDocument(rest);
            OperationCheck(rest.Total == 180 && db.GetProduct(product.Id).Stock == 24, "4.0 işlem doğrulaması başarısız");

            string file = Path.Combine(root, "v4-unit-backup.stokyedek");
            db.Backup(file);
            // A restore needs a fresh Login before reads; the rules must come back as they were at
            // backup time (factor 10, price 15) and the purchase total unchanged.
            db.Restore(file);
            db.Login("admin", "Test406406!");
            OperationCheck(db.UnitRules(product.Id).Single().Factor == 10
                && db.PriceRules(product.Id).Single().Price == 15
                && db.GetDocument(purchase.Id).Total == 240, "4.0 işlem doğrulaması başarısız");
        }

        internal void Money()
        {
            var db = Open("money");
            db.SaveCash(new CashEntry { Kind = "Diğer gelir", Amount = 1000, Note = "Devir" }, "");
            decimal before = db.Overview().Cash;
            var transfer = new MoneyTransfer(N.Id(), DateTime.Today, "cash", "bank", 250, "Bankaya yatırıldı", false, 1);
            db.SaveMoneyTransfer(transfer);
            // Saving the same transfer twice must be idempotent: one transfer, cash 1000 − 250 =
            // 750, bank 250, and Overview().Cash and the Cash() entry count unchanged.
            db.SaveMoneyTransfer(transfer);
            OperationCheck(db.MoneyTransfers().Count == 1
                && db.MoneyAccounts().Single(a => a.Id == "cash").Balance == 750
                && db.MoneyAccounts().Single(a => a.Id == "bank").Balance == 250
                && db.Overview().Cash == before
                && db.Cash().Count == 1);
            // Reusing an existing Id with a different amount must be refused rather than treated
            // as an update.
            Rejects(() => db.SaveMoneyTransfer(transfer with { Amount = 300 }));
            db.CancelMoneyTransfer(transfer);
            OperationCheck(db.MoneyAccounts().Single(a => a.Id == "cash").Balance == 1000
                && db.MoneyAccounts().Single(a => a.Id == "bank").Balance == 0, "4.0 işlem doğrulaması başarısız");
            // A cancelled transfer cannot be saved again, and after locking through today a new
            // transfer dated today is refused too.
            Rejects(() => db.SaveMoneyTransfer(transfer));
            db.SetPeriodLock(DateTime.Today, null, "Test406406!");
            Rejects(() => db.SaveMoneyTransfer(transfer with { Id = N.Id() }));
        }

        internal void Basket()
        {
            var db = Open("basket");
            var product = new Product { Name = "Barkodlu", Barcode = "869000123", Sell = 100, Tax = 20 };
            db.SaveProduct(product, null, opening: 10);
            var sale = new Document();
            // Adding the same product three times, once found by barcode, must merge into one line
            // of quantity 3: 3 × 100 + 20% tax = 360.
            QuickBasket.Add(sale, db.ProductByBarcode("869000123")!);
            QuickBasket.Add(sale, product);
            QuickBasket.Add(sale, product);
            OperationCheck(sale.Lines.Count == 1 && sale.Lines[0].Quantity == 3 && sale.Total == 360, "4.0 işlem doğrulaması başarısız");
            // A draft must not move stock, which stays at the opening 10.
            db.SaveDraft(sale);
            OperationCheck(db.GetProduct(product.Id).Stock == 10, "4.0 işlem doğrulaması başarısız");
            sale.Payment = new Settlement { Enabled = true, AccountId = "card" };
            db.SaveDocument(sale);
            // Saving a copy with revision 0 under the same Id must not post the sale twice: stock
            // 7, one cash row for the document, card balance 360, and no drafts left.
            var saved = sale.Copy();
            saved.Revision = 0;
            db.SaveDocument(saved);
            OperationCheck(db.GetProduct(product.Id).Stock == 7
                && db.Cash().Rows.Count(cash => cash.DocumentId == sale.Id) == 1
                && db.MoneyAccounts().Single(a => a.Id == "card").Balance == 360
                && db.Drafts().Count == 0);
        }

        internal void Profit()
        {
            var db = Open("profit");
            var product = new Product { Name = "Maliyet", Buy = 99 };
            db.SaveProduct(product, null);
            // Ten units at 10 with an Extra of 10 give a unit cost of 11; the product's Buy value
            // of 99 plays no part in the checks below.
            db.SaveDocument(new Document
            {
                TypeId = "purchase",
                Lines = [new Line { ProductId = product.Id, Name = product.Name, Quantity = 10, Price = 10, Tax = 20, Extra = 10 }]
            });
            var sale = new Document
            {
                Lines = [new Line { ProductId = product.Id, Name = product.Name, Quantity = 4, Price = 20, Tax = 20 }]
            };
            db.SaveDocument(sale);
            var returned = db.CreateReturn(sale.Id);
            returned.Lines[0].Quantity = 1;
            db.SaveDocument(returned);
            // Four sold and one returned leaves 7 on hand: 7 × 11 = 77.
            OperationCheck(db.InventoryValues(db.ReadSettings().CostMethod)[product.Id] == 77, "4.0 işlem doğrulaması başarısız");
            var profit = db.ProfitReport(DateTime.Today, DateTime.Today).Rows.Single();
            // Net sales are 3 units: revenue 3 × 20 = 60, cost 3 × 11 = 33, profit 27, read from
            // columns 2–4 of the single report row.
            OperationCheck(profit[2] == N.Money(60) && profit[3] == N.Money(33) && profit[4] == N.Money(27), "4.0 işlem doğrulaması başarısız");
            product = db.GetProduct(product.Id);
            product.Buy = 999;
            db.SaveProduct(product, null);
            // Raising Buy to 999 after the fact must leave the reported cost at 33.
            OperationCheck(db.ProfitReport(DateTime.Today, DateTime.Today).Rows.Single()[3] == N.Money(33), "4.0 işlem doğrulaması başarısız");
        }

        internal void Attachments()
        {
            var db = Open("attachments");
            var product = new Product { Name = "Malzeme" };
            db.SaveProduct(product, null);
            var request = new TradeFile
            {
                Title = "Talep", Kind = "Satın alma talebi",
                Lines = [new TradeLine { Amount = new Line { ProductId = product.Id, Name = product.Name } }]
            };
            db.SaveTrade(request);
            string attachment = N.Id();
            // A six-byte attachment is stored; the backup below is taken before it is removed, so
            // restoring must bring it back.
            db.AddTradeAttachment(attachment, request.Id, "Firma teklifi.pdf", [37, 80, 68, 70, 45, 49]);
            db.SaveViewSettings("main-Ürünler", v => v.Columns = [new ColumnPreference("Code", false, 0, 100)]);
            string file = Path.Combine(root, "v4-attachment-backup.stokyedek");
            db.Backup(file);
            db.RemoveTradeAttachment(attachment);
            db.Restore(file);
            db.Login("admin", "Test406406!");
            // After restore the attachment, its six bytes and the hidden "Code" column setting
            // must all be present.
            OperationCheck(db.Attachments(request.Id).Count == 1
                && db.TradeAttachmentBytes(attachment).Length == 6
                && !db.ViewSettings("main-Ürünler").Columns.Single().Visible, "4.0 işlem doğrulaması başarısız");
            // An attachment named with an .exe extension is refused, and a product referenced by
            // the request cannot be deleted as unused.
            Rejects(() => db.AddTradeAttachment(N.Id(), request.Id, "run.exe", [1, 2, 3]));
            Rejects(() => db.DeleteUnusedProduct(db.GetProduct(product.Id)));
        }
    }

    private sealed partial class V4UiScope
    {
        /// <summary>
        /// Fields shared by the UI scenarios; the null! defaults mean each must be assigned before
        /// any check runs, and capture is called with a window and a screenshot name.
        /// </summary>
        public Database db = null!;
        public Window owner = null!;
        public Action<Window, string> capture = null!;
        public TradeFile request = null!;
        public TradeFile order = null!;
        public Product p = null!;
        public string root = "";
    }
}
