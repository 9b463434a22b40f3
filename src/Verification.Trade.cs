/*
 * Runs end-to-end checks of trade files (purchase requests, vendor offers, orders and sales
 * proposals) against fresh databases created under a root folder and driven through the Database
 * API. Steps assert stock, party balances, remaining quantities or document totals with Check or
 * Ensure, and use Rejects where a call must fail. The V4 checks each build their own database.
 * Most V401 checks share one database and one request, vendor, offer and order through fields, so
 * later steps rely on state left by earlier ones. Repeating a call with the same batch or receipt
 * key is expected to return the same result rather than post twice.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;

namespace StokDepo;

public static partial class Verification
{
    private sealed partial class V4CheckScope
    {
        /// <summary>
        /// Follows one purchase request through offer selection, conversion to an order, two
        /// receipts, cancellation of the second receipt and a backup round trip; the BaseFile line
        /// holds 6 units, as shown by 2 received leaving 4.
        /// </summary>
        internal void Purchase()
        {
            Database db = Create("purchase");
            Product product = BaseProduct(db, 0m);
            Party vendor = new() { Name = "Tedarikçi A", Kind = "Tedarikçi" };
            db.SaveParty(vendor);
            TradeFile f = BaseFile(product);
            db.SaveTrade(f);
            // A copy reset to revision 0 is saved again, and the check below expects a single
            // trade file and no stock change afterwards.
            TradeFile stale = f.Copy();
            stale.Revision = 0;
            db.SaveTrade(stale);
            Check(db.TradeFiles("", "", 0, null, null).Count == 1 &&
                  db.GetProduct(product.Id).Stock == 0m,
                "4.0 doğrulaması başarısız");

            // The offer takes its amount from the request line, so unit and name match the line;
            // only price and extra are changed afterwards.
            VendorOffer offer = new()
            {
                FileId = f.Id, LineId = f.Lines[0].Id, PartyId = vendor.Id,
                Amount = f.Lines[0].Amount.Copy(), Delivery = DateTime.Today.AddDays(2)
            };
            offer.Amount.Price = 100m;
            offer.Extra = 10m;
            db.SaveOffer(offer);
            f = db.GetTrade(f.Id);
            // The file is reloaded before and after ChooseOffer so each call passes the revision
            // the database currently holds.
            db.ChooseOffer(f.Id, f.Revision, f.Lines[0].Id, offer.Id, "Uygun fiyat");
            f = db.GetTrade(f.Id);
            string batch = N.Id();
            // The batch key makes conversion repeatable: a second call with the same key must
            // return the same order ids, and conversion alone posts nothing to stock or to the
            // vendor balance.
            var converted = db.ConvertTrade(batch, f.Id, f.Revision);
            Check(db.ConvertTrade(batch, f.Id, f.Revision).SequenceEqual(converted),
                "4.0 doğrulaması başarısız");
            Check(db.GetParty(vendor.Id).Balance == 0m &&
                  db.GetProduct(product.Id).Stock == 0m,
                "4.0 doğrulaması başarısız");
            // Single() requires that this one-line request produced exactly one order.
            TradeFile order = db.GetTrade(converted.Single());
            db.SetTradeStatus(order.Id, order.Revision, "Onaylandı");
            order = db.GetTrade(order.Id);

            TradeLine line = order.Lines.Single();
            Line amount = line.Amount.Copy();
            amount.Quantity = 2;
            // rows holds amount, and later steps change amount in place before sending rows again.
            var rows = new[] { new TradeReceipt(line.Id, amount) };
            string receive = N.Id();
            // Receiving 2 of the 6 units raises stock to 2 and leaves 4 remaining; the document
            // totals 244, i.e. 122 per unit, and the vendor balance shows -244.
            string doc = db.ReceiveTrade(receive, order.Id, order.Revision,
                DateTime.Today, rows);
            // Replaying the same receive key returns the same document id instead of receiving
            // again.
            Check(db.ReceiveTrade(receive, order.Id, order.Revision,
                DateTime.Today, rows) == doc, "4.0 doğrulaması başarısız");
            Check(db.GetProduct(product.Id).Stock == 2m &&
                  db.GetTrade(order.Id).Lines[0].Remaining == 4m,
                "4.0 doğrulaması başarısız");
            Check(db.GetDocument(doc).Total == 244m &&
                  db.GetParty(vendor.Id).Balance == -244m,
                "4.0 doğrulaması başarısız");
            // A document produced by a receipt is expected to be refused when saved directly.
            Rejects(() => db.SaveDocument(db.GetDocument(doc)));
            TradeFile current = db.GetTrade(order.Id);
            // The checks expect rows to carry this change, so the next receipt asks for 5 while
            // only 4 remain; it must fail and leave stock at 2, and current is reloaded so the
            // failure comes from quantity, not a stale revision.
            amount.Quantity = 5;
            Rejects(() => db.ReceiveTrade(N.Id(), current.Id,
                current.Revision, DateTime.Today, rows));
            Check(db.GetProduct(product.Id).Stock == 2m, "4.0 doğrulaması başarısız");
            // Receiving the last 4 closes the line: 4 × 122 = 488, and the vendor balance becomes
            // -244 - 488 = -732; with nothing outstanding no reminder falls within 7 days.
            amount.Quantity = 4;
            string second = db.ReceiveTrade(N.Id(), current.Id, current.Revision,
                DateTime.Today, rows);
            Check(db.GetTrade(order.Id).Lines[0].Remaining == 0m &&
                  db.GetDocument(second).Total == 488m &&
                  db.GetParty(vendor.Id).Balance == -732m,
                "4.0 doğrulaması başarısız");
            Check(db.TradeReminders(DateTime.Today, 7).Count == 0,
                "4.0 doğrulaması başarısız");
            // Cancelling the second receipt reverses it: stock falls back to 2, the 4 units become
            // remaining again and one reminder reappears.
            db.CancelDocumentWithPayment(db.GetDocument(second));
            Check(db.GetProduct(product.Id).Stock == 2m &&
                  db.GetTrade(order.Id).Lines[0].Remaining == 4m &&
                  db.TradeReminders(DateTime.Today, 7).Count == 1,
                "4.0 doğrulaması başarısız");

            // The backup is restored into a separate database, which needs the admin login before
            // reading; the remaining 4 and the offer price 100 must survive.
            string backup = Path.Combine(root, "v4-full.stokyedek");
            db.Backup(backup, false);
            Database restored = Create("purchase-restore");
            restored.Restore(backup);
            restored.Login("admin", "Test406406!");
            Check(restored.GetTrade(order.Id).Lines[0].Remaining == 4m &&
                  restored.Offers(f.Id, "").Single().Amount.Price == 100m,
                "4.0 doğrulaması başarısız");
        }

        /// <summary>
        /// Checks that editing a chosen offer clears the selection and that revisions guard trade
        /// saves.
        /// </summary>
        internal void Revisions()
        {
            Database db = Create("revisions");
            Product product = BaseProduct(db, 10m);
            Party vendor = new() { Name = "Firma" };
            db.SaveParty(vendor);
            TradeFile f = BaseFile(product);
            db.SaveTrade(f);
            var offer = new VendorOffer
            {
                FileId = f.Id, LineId = f.Lines[0].Id, PartyId = vendor.Id,
                Amount = f.Lines[0].Amount.Copy()
            };
            offer.Amount.Price = 50m;
            db.SaveOffer(offer);
            f = db.GetTrade(f.Id);
            db.ChooseOffer(f.Id, f.Revision, f.Lines[0].Id, offer.Id, "Termin uygun");
            // Resaving the chosen offer with a new price empties SelectedOffer and leaves two
            // history entries, so conversion is refused until an offer is chosen again.
            offer.Amount.Price = 60m;
            db.SaveOffer(offer);
            f = db.GetTrade(f.Id);
            Check(f.Lines[0].SelectedOffer == "" && db.TradeHistory(offer.Id).Count == 2,
                "4.0 doğrulaması başarısız");
            Rejects(() => db.ConvertTrade(N.Id(), f.Id, f.Revision));
            // stale keeps the revision from before the title change, so saving it after f is
            // expected to fail.
            TradeFile stale = f.Copy();
            f.Title = "Güncel";
            db.SaveTrade(f);
            Rejects(() => db.SaveTrade(stale));
            // A further save of f with quantity 3 is also expected to be refused.
            f.Lines[0].Amount.Quantity = 3m;
            Rejects(() => db.SaveTrade(f));
        }

        /// <summary>
        /// A sales proposal is sent, accepted, converted to an order with stock reservation and
        /// partly delivered; its 6-unit line reserves 6 of the 10 in stock.
        /// </summary>
        internal void Reserve()
        {
            Database db = Create("reserve");
            Product product = BaseProduct(db, 10m);
            Party client = new() { Name = "Müşteri" };
            db.SaveParty(client);
            TradeFile proposal = BaseFile(product);
            proposal.Kind = "Satış teklifi";
            proposal.PartyId = client.Id;
            proposal.Lines[0].Amount.Price = 20m;
            db.SaveTrade(proposal);
            // Each status change passes the current revision, so the file is reloaded after every
            // call.
            db.SetTradeStatus(proposal.Id, proposal.Revision, "Gönderildi");
            proposal = db.GetTrade(proposal.Id);
            db.SetTradeStatus(proposal.Id, proposal.Revision, "Kabul edildi");
            proposal = db.GetTrade(proposal.Id);
            // Acceptance alone moves neither stock nor the client balance.
            Check(db.GetProduct(product.Id).Stock == 10m &&
                  db.GetParty(client.Id).Balance == 0m,
                "4.0 doğrulaması başarısız");
            TradeFile order = db.GetTrade(db.ConvertTrade(N.Id(), proposal.Id,
                proposal.Revision).Single());
            // Reservation is switched on before approval; once approved, 6 units count as
            // reserved.
            order.ReserveStock = true;
            db.SaveTrade(order);
            db.SetTradeStatus(order.Id, order.Revision, "Onaylandı");
            order = db.GetTrade(order.Id);
            Check(db.ReservedStock(product.Id, "") == 6m, "4.0 doğrulaması başarısız");
            // With 10 in stock and 6 reserved, a plain 5-unit document is expected to be refused.
            Rejects(() => db.SaveDocument(new Document
            {
                Lines = [new Line
                {
                    ProductId = product.Id, Name = product.Name, Quantity = 5m, Price = 20m
                }]
            }));
            TradeLine line = order.Lines.Single();
            Line amount = line.Amount.Copy();
            amount.Quantity = 2m;
            // Delivering 2 lowers stock to 8 and the reservation to the 4 still open.
            db.ReceiveTrade(N.Id(), order.Id, order.Revision, DateTime.Today,
                [new TradeReceipt(line.Id, amount)]);
            Check(db.GetProduct(product.Id).Stock == 8m &&
                  db.ReservedStock(product.Id, "") == 4m,
                "4.0 doğrulaması başarısız");
            order = db.GetTrade(order.Id);
            // Cancelling the rest releases the remaining reservation and sets the line's remaining
            // quantity to 0.
            db.CancelTradeRemainder(order.Id, order.Revision, "Müşteri vazgeçti");
            Check(db.ReservedStock(product.Id, "") == 0m &&
                  db.GetTrade(order.Id).Lines[0].Remaining == 0m,
                "4.0 doğrulaması başarısız");
        }

        /// <summary>
        /// Checks lot suggestions for an as-of date by FIFO (earliest receipt first) and FEFO
        /// (earliest expiry first); lots expired or not yet received on that date are skipped,
        /// since only 5 units count when 6 are asked for.
        /// </summary>
        internal void Picking()
        {
            Database db = Create("picking");
            Product product = new() { Name = "Lotlu ürün", Tracking = "Lot", TrackExpiry = true };
            db.SaveProduct(product, null, 0m);
            // Add posts a stock-in of one lot dated date days from today and expiring expiry days
            // from today.
            void Add(string lot, int quantity, int date, int expiry) => db.SaveDocument(new Document
            {
                TypeId = "stock-in", Date = DateTime.Today.AddDays(date),
                Lines = [new Line { ProductId = product.Id, Name = product.Name,
                    Quantity = quantity, Lot = lot,
                    Expiry = DateTime.Today.AddDays(expiry) }]
            });
            // Lots: OLD has 2 units received 5 days ago and expiring in 20; NEW has 3 received 2
            // days ago and expiring in 10; EXPIRED has 10 that expired yesterday; FUTURE has 10
            // arriving in 3 days.
            Add("OLD", 2, -5, 20);
            Add("NEW", 3, -2, 10);
            Add("EXPIRED", 10, -1, -1);
            Add("FUTURE", 10, 3, 30);
            Line request = new() { ProductId = product.Id, Name = product.Name, Quantity = 4m };
            // FIFO for 4 takes all 2 of OLD and 2 more; FEFO takes all 3 of NEW, which expires
            // first, and 1 more.
            var fifo = db.SuggestStock(request, DateTime.Today, "FIFO", "");
            Check(fifo.Count == 2 && fifo[0].Lot == "OLD" && fifo[0].Quantity == 2m &&
                  fifo[1].Quantity == 2m, "4.0 doğrulaması başarısız");
            var fefo = db.SuggestStock(request, DateTime.Today, "FEFO", "");
            Check(fefo[0].Lot == "NEW" && fefo[0].Quantity == 3m && fefo[1].Quantity == 1m,
                "4.0 doğrulaması başarısız");
            // Three days ago only OLD's 2 units existed, and today OLD and NEW give 5 usable
            // units, so a request for 4 then and one for 6 now are both refused.
            Rejects(() => db.SuggestStock(request, DateTime.Today.AddDays(-3), "FIFO", ""));
            request.Quantity = 6m;
            Rejects(() => db.SuggestStock(request, DateTime.Today, "FIFO", ""));
        }

        /// <summary>
        /// Checks that a user without trade rights cannot save a trade and that a period lock at
        /// today's date blocks both status changes and new trades.
        /// </summary>
        internal void Access()
        {
            Database db = Create("access");
            Product product = BaseProduct(db, 10m);
            TradeFile file = BaseFile(product);
            db.SaveTrade(file);
            // The staff user is granted only the catalog area, so the trade save under that login
            // is expected to fail.
            db.SaveUser("staff", "personel", "Test406406!", "Personel",
                false, ["catalog"]);
            db.Login("personel", "Test406406!");
            Rejects(() => db.SaveTrade(BaseFile(product)));
            db.Login("admin", "Test406406!");
            db.SetPeriodLock(DateTime.Today, null, "Test406406!");
            Rejects(() => db.SetTradeStatus(file.Id, file.Revision, "Gönderildi"));
            Rejects(() => db.SaveTrade(BaseFile(product)));
            // The refused status change must leave the file at revision 1, as it stood after its
            // first save.
            Check(db.GetTrade(file.Id).Revision == 1, "4.0 doğrulaması başarısız");
        }
    }

    private sealed partial class V401CheckScope
    {
        /// <summary>
        /// root, db, f, vendor, offer and product are assigned outside these methods, and f and
        /// order are replaced with reloaded copies as steps go, so the steps depend on running in
        /// order.
        /// </summary>
        public string root;
        public Database db;
        public TradeFile f;
        public Party vendor;
        public VendorOffer offer;
        public TradeFile order;
        public Product product;
        public Database logoDb;

        /// <summary>
        /// Each database gets its own folder under root with a v401- prefix and is set up with the
        /// admin account that the restore check logs in with.
        /// </summary>
        internal Database Create(string name)
        {
            Database created = new(Path.Combine(root, "v401-" + name), true);
            created.Setup("Doğu Test İşletmesi", "admin", "Test406406!", null);
            return created;
        }

        /// <summary>
        /// Saves a request whose line has no product id; the checks expect no product, no document
        /// and no balance change, and a revision-0 copy still leaves one file.
        /// </summary>
        internal void SaveFreeRequest()
        {
            db.SaveTrade(f);
            Ensure(db.Products("", 0, 50, false).Count == 0 &&
                  db.Documents("", 0, 50, "", false, null).Count == 0 &&
                  db.GetParty(vendor.Id).Balance == 0m, "4.0.1 kontrolü başarısız");
            Ensure(db.GetTrade(f.Id).Lines[0].Amount.ProductId == "", "4.0.1 kontrolü başarısız");
            TradeFile stale = f.Copy();
            stale.Revision = 0;
            db.SaveTrade(stale);
            Ensure(db.TradeFiles("", "", 0, null, null).Count == 1, "4.0.1 kontrolü başarısız");
        }

        /// <summary>
        /// A backup restored into a new database keeps the free line's 1.5 quantity and creates no
        /// products.
        /// </summary>
        internal void BackupMaterials()
        {
            string materialsBackup = Path.Combine(root, "v401-materials.stokyedek");
            db.Backup(materialsBackup, false);
            Database restoredMaterials = Create("materials-restored");
            restoredMaterials.Restore(materialsBackup);
            restoredMaterials.Login("admin", "Test406406!");
            Ensure(restoredMaterials.GetTrade(f.Id).Lines[0].Amount.Quantity == 1.5m &&
                restoredMaterials.Products("", 0, 50, false).Count == 0,
                "4.0.1 kontrolü başarısız");
        }

        /// <summary>
        /// A snapshot taken before the project change is refused, and so is a line pointing at a
        /// product id that does not exist; neither failure undoes the saved project.
        /// </summary>
        internal void RejectStaleAndInvalid()
        {
            TradeFile current = db.GetTrade(f.Id);
            TradeFile oldSnapshot = current.Copy();
            current.Project = "Proje 406";
            db.SaveTrade(current);
            Rejects(() => db.SaveTrade(oldSnapshot));
            TradeFile invalidFree = current.Copy();
            invalidFree.Lines[0].Amount.ProductId = "missing";
            Rejects(() => db.SaveTrade(invalidFree));
            Ensure(db.GetTrade(f.Id).Project == "Proje 406", "4.0.1 kontrolü başarısız");
        }

        /// <summary>
        /// Saving the offer prices the only line, so PricedLines becomes 1 and the total text shows
        /// 1/1; once a line has an offer, changing its unit or name is refused.
        /// </summary>
        internal void SaveVendorOffer()
        {
            db.SaveOffer(offer);
            f = db.GetTrade(f.Id);
            Ensure(f.PricedLines == 1 && f.TotalText.Contains("1/1") &&
                  db.Offers(f.Id, "").Single().Amount.Price == 100.5m,
                "4.0.1 kontrolü başarısız");
            TradeFile wrongOffer = f.Copy();
            wrongOffer.Lines[0].Amount.Unit = "Kg";
            Rejects(() => db.SaveTrade(wrongOffer));
            wrongOffer = f.Copy();
            wrongOffer.Lines[0].Amount.Name = "Başka malzeme";
            Rejects(() => db.SaveTrade(wrongOffer));
        }

        /// <summary>
        /// Conversion of the chosen offer keeps the line free of a product; the order total 180.9
        /// is 1.2 times 1.5 × 100.5 = 150.75.
        /// </summary>
        internal void ConvertToOrder()
        {
            db.ChooseOffer(f.Id, f.Revision, f.Lines[0].Id, offer.Id, "Fiyat ve termin uygun");
            f = db.GetTrade(f.Id);
            string batch = N.Id();
            var converted = db.ConvertTrade(batch, f.Id, f.Revision);
            Ensure(db.ConvertTrade(batch, f.Id, f.Revision).SequenceEqual(converted), "4.0.1 kontrolü başarısız");
            order = db.GetTrade(converted.Single());
            Ensure(order.Lines[0].Amount.ProductId == "" &&
                  db.Products("", 0, 50, false).Count == 0 &&
                  order.Total == 180.9m, "4.0.1 kontrolü başarısız");
            // The order is approved before any receipt is tried, then reloaded for its new
            // revision.
            db.SetTradeStatus(order.Id, order.Revision, "Onaylandı");
            order = db.GetTrade(order.Id);
        }

        /// <summary>
        /// Receiving a line with no linked product is refused and leaves no documents and a zero
        /// vendor balance.
        /// </summary>
        internal void RejectUnlinkedReceipt()
        {
            TradeLine line = order.Lines.Single();
            Rejects(() => db.ReceiveTrade(N.Id(), order.Id, order.Revision, DateTime.Today,
                [new TradeReceipt(line.Id, line.Amount.Copy())]));
            Ensure(db.Documents("", 0, 50, "", false, null).Count == 0 &&
                  db.GetParty(vendor.Id).Balance == 0m,
                "4.0.1 kontrolü başarısız");
        }

        /// <summary>
        /// A product in Adet cannot link to the Set line; a successful link moves the revision, so
        /// linking again with the earlier revision fails, and the line keeps its own price,
        /// quantity and unit.
        /// </summary>
        internal void LinkProduct()
        {
            db.SaveProduct(product, null, 0m);
            Product wrongUnit = new() { Name = "Yanlış birim", Unit = "Adet" };
            db.SaveProduct(wrongUnit, null, 0m);
            Rejects(() => db.LinkTradeProduct(order.Id, order.Revision,
                order.Lines[0].Id, wrongUnit.Id));
            long previous = order.Revision;
            db.LinkTradeProduct(order.Id, order.Revision, order.Lines[0].Id, product.Id);
            Rejects(() => db.LinkTradeProduct(order.Id, previous,
                order.Lines[0].Id, product.Id));
            order = db.GetTrade(order.Id);
            Ensure(order.Lines[0].Amount.Price == 100.5m && order.Lines[0].Amount.Quantity == 1.5m &&
                  order.Lines[0].Amount.Unit == "Set", "4.0.1 kontrolü başarısız");
        }

        /// <summary>
        /// The full 1.5 is received once, the repeated key giving the same document, raising stock
        /// to 1.5 and the vendor balance to -180.9, the order total; cancelling puts 1.5 back as
        /// remaining and stock to 0.
        /// </summary>
        internal void ReceiveLinked()
        {
            TradeLine line = order.Lines[0];
            string receive = N.Id();
            string doc = db.ReceiveTrade(receive, order.Id, order.Revision, DateTime.Today,
                [new TradeReceipt(line.Id, line.Amount.Copy())]);
            Ensure(db.ReceiveTrade(receive, order.Id, order.Revision, DateTime.Today,
                [new TradeReceipt(line.Id, line.Amount.Copy())]) == doc, "4.0.1 kontrolü başarısız");
            Ensure(db.GetProduct(product.Id).Stock == 1.5m &&
                db.GetParty(vendor.Id).Balance == -180.9m, "4.0.1 kontrolü başarısız");
            db.CancelDocumentWithPayment(db.GetDocument(doc));
            order = db.GetTrade(order.Id);
            Ensure(order.Lines[0].Remaining == 1.5m && db.GetProduct(product.Id).Stock == 0m,
                "4.0.1 kontrolü başarısız");
        }

        /// <summary>
        /// The default message names the vendor, the order number and the date in dd.MM.yyyy; the
        /// saved message with its extra line is not carried over to a copy.
        /// </summary>
        internal void Confirmation()
        {
            string text = OrderConfirmation.DefaultMessage(order, db.ReadSettings().Company);
            Ensure(text.Contains(vendor.Name) && text.Contains(order.Number) &&
                  text.Contains(order.Date.ToString("dd.MM.yyyy")), "4.0.1 kontrolü başarısız");
            db.SaveOrderMessage(order.Id, order.Revision, text + "\nTeslimatta irtibata geçiniz.");
            order = db.GetTrade(order.Id);
            Ensure(db.GetTrade(order.Id).ConfirmationMessage.Contains("irtibata") &&
                  db.CopyTrade(order.Id, null).ConfirmationMessage == "",
                "4.0.1 kontrolü başarısız");
            // The report uses the saved message and shows the quantity as 1,5 Set with a decimal
            // comma; a draft order cannot produce a report.
            var report = OrderConfirmation.Report(order, order.ConfirmationMessage);
            Ensure(report.Introduction.Contains(vendor.Name) &&
                  report.Rows[0].Contains("1,5 Set"), "4.0.1 kontrolü başarısız");
            TradeFile draft = order.Copy();
            draft.Status = "Taslak";
            Rejects(() => OrderConfirmation.Report(draft, text));
        }

        /// <summary>
        /// After the remainder is cancelled the order no longer yields a confirmation report.
        /// </summary>
        internal void CancelRemainder()
        {
            db.CancelTradeRemainder(order.Id, order.Revision, "Vazgeçildi");
            order = db.GetTrade(order.Id);
            Rejects(() => OrderConfirmation.Report(order, "Onay"));
        }

        /// <summary>
        /// Column 0 maps to the name and column 1 to the quantity, with -1 leaving a column
        /// unmapped; a limit of 1000 accepts all rows with tax 0 from DefaultTax, while 999 refuses
        /// the same rows.
        /// </summary>
        internal void TemplateImportLimit()
        {
            var rows = Enumerable.Range(0, 1000).Select(i => new[] { "Malzeme " + i, "1,5" }).ToList();
            var preview = TradeImport.Preview(rows, [0, 1, -1, -1, -1, -1, -1],
                false, new Settings { DefaultTax = 0m }, false, DateTime.Today, 1000);
            Ensure(preview.Count == 1000 && preview.All(r => r.Line.Amount.Tax == 0 &&
                r.Line.Amount.ProductId == ""), "4.0.1 kontrolü başarısız");
            Rejects(() => TradeImport.Preview(rows, [0, 1, -1, -1, -1, -1, -1],
                false, new Settings(), true, DateTime.Today, 999));
            TradeFile request = new()
            {
                Title = "1000 serbest malzeme", Kind = "Satın alma talebi",
                Lines = preview.Select(r => r.Line).ToList()
            };
            // Saving the 1000 free lines must leave the product count unchanged.
            long products = db.Products("", 0, 50, false).Count;
            db.SaveTrade(request);
            Ensure(db.GetTrade(request.Id).Lines.Count == 1000 &&
                  db.Products("", 0, 50, false).Count == products,
                "4.0.1 kontrolü başarısız");
        }

        /// <summary>
        /// The name holds a semicolon and the quantity uses a decimal comma; reading the file back
        /// must still yield 2.5.
        /// </summary>
        internal void CsvImport()
        {
            string materialCsv = Path.Combine(root, "v401-malzemeler.csv");
            Tabular.Csv(materialCsv, [new[] { "Malzeme", "Miktar", "Birim" },
                new[] { "Özel; malzeme", "2,5", "Set" }]);
            var csvPreview = TradeImport.Preview(Tabular.Read(materialCsv),
                [0, 1, 2, -1, -1, -1, -1], true, new Settings(), true, DateTime.Today, 1000);
            Ensure(csvPreview.Single().Line.Amount.Quantity == 2.5m, "4.0.1 kontrolü başarısız");
        }

        /// <summary>
        /// The template's first sheet is replaced with a hand-written one whose third column holds
        /// a numeric date, mapped at position 6 of the column map.
        /// </summary>
        internal void DeliveryDateImport()
        {
            string path = Path.Combine(root, "v401-malzemeler.xlsx");
            Tabular.Template(path, 20m);
            using (var archive = ZipFile.Open(path, ZipArchiveMode.Update))
            {
                // The old entry is deleted first so the archive holds a single sheet1.xml.
                archive.GetEntry("xl/worksheets/sheet1.xml")!.Delete();
                // sheet is disposed before archive, closing the entry stream before the archive is
                // written.
                using var sheet = new StreamWriter(archive.CreateEntry(
                    "xl/worksheets/sheet1.xml").Open());
                // The quantity uses a dot, as spreadsheet numbers do, and the date is written as
                // an OLE Automation serial in invariant culture.
                sheet.Write("<worksheet xmlns=\"http://schemas.openxmlformats.org/" +
                    "spreadsheetml/2006/main\"><sheetData>" +
                    "<row r=\"1\"><c r=\"A1\" t=\"inlineStr\"><is><t>Malzeme</t></is></c>" +
                    "<c r=\"B1\" t=\"inlineStr\"><is><t>Miktar</t></is></c>" +
                    "<c r=\"C1\" t=\"inlineStr\"><is><t>Termin</t></is></c></row>" +
                    "<row r=\"2\"><c r=\"A2\" t=\"inlineStr\"><is><t>Çelik takım</t></is>" +
                    "</c><c r=\"B2\"><v>1.5</v></c><c r=\"C2\"><v>" +
                    (DateTime.Today.AddDays(2)).ToOADate().ToString(
                        CultureInfo.InvariantCulture) +
                    "</v></c></row></sheetData></worksheet>");
            }
            // The preview must read the row without error and turn the serial back into today plus
            // 2 days.
            var row = TradeImport.Preview(Tabular.Read(path), [0, 1, -1, -1, -1, -1, 2],
                true, new Settings(), true, DateTime.Today, 1000).Single();
            Ensure(row.Error == "" && row.Name == "Çelik takım" && row.Line.Amount.Quantity == 1.5m &&
                  row.Line.Delivery == DateTime.Today.AddDays(2), "");
        }

        /// <summary>
        /// Checks barcodes on product import: empty and whitespace barcodes both become empty and
        /// do not clash, while the repeated DUP gives exactly one error row.
        /// </summary>
        internal void BarcodeImportIdentity()
        {
            var target = Create("import-barcodes");
            List<string[]> rows =
            [
                new[] { "Ürün adı", "Barkod" },
                new[] { "A", "" },
                new[] { "B", " " },
                new[] { "C", "DUP" },
                new[] { "D", "DUP" }
            ];
            // Column 0 maps to the product name and column 1 to the barcode; the other eight slots
            // are unmapped.
            int[] map = [0, 1, -1, -1, -1, -1, -1, -1, -1, -1];
            var preview = Tabular.Preview(rows, map, 20m);
            Ensure(preview.Count(r => r.Error.Length > 0) == 1 &&
                preview.Take(2).All(r => r.Product.Barcode == ""),
                "4.0.1 kontrolü başarısız");
            // Importing while a duplicate is present is refused and adds no products.
            Rejects(() => target.ImportProducts(preview.Select(r => r.Product).ToList(),
                true));
            Ensure(target.Products("", 0, 50, false).Count == 0,
                "4.0.1 kontrolü başarısız");
            // Blanking D's barcode removes the duplicate, so all 4 products import and 3 of them
            // have an empty barcode.
            rows[4][1] = "";
            preview = Tabular.Preview(rows, map, 20m);
            target.ImportProducts(preview.Select(r => r.Product).ToList(), false);
            Ensure(target.Products("", 0, 50, false).Count == 4 &&
                target.Products("", 0, 50, false).Rows.Count(p => p.Barcode == "") == 3,
                "4.0.1 kontrolü başarısız");
        }
    }
}
