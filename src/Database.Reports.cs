/*
 * Builds bulk reports and paged ledgers from the SQLite store, and holds the helpers for payment
 * room, return refund checks, return base amounts and period-lock triggers. Each public entry
 * opens its own connection and a deferred transaction, so the count check and the row query read
 * the same data. ListReport chooses a document query or a cash query by the section text. Ledger
 * and LedgerReport both go through ReadLedger. LedgerReport calls it once with size 1 to learn the
 * row count, then again with a page large enough to hold every row.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Data.Sqlite;

namespace StokDepo;
    public sealed partial class Database {
        /// <summary>Seçilen dönemin toplu liste raporunu hazırlar.</summary>
        public Report ListReport(string section, string search, RecordFilter options, bool pdf = true) {
            // Validation runs before the connection opens, so a bad filter throws without touching
            // the database.
            options.Validate();
            using SqliteConnection db = Open();
            using SqliteTransaction tx = db.BeginTransaction(true);
            List<string> notes = new();
            // With search "abc" the label ends in " · Arama: abc". An empty search leaves only the
            // date and state labels.
            string filters = $"{options.DateLabel} · {options.StateLabel}{(search.Length > 0 ? " · Arama: " + search : "")}";
            // The section is matched as exact text. Any other value falls through to the cash
            // branch or to the exception below.
            if (section == "Alış / satış") {
                var document = DocumentFilter(search, "", options, false);
                // The count uses the same WHERE clause and parameters as the row query, so the
                // size check covers exactly the rows that will be read.
                CheckReportCount(Convert.ToInt64(Scalar(db, "SELECT COUNT(*) FROM documents d JOIN types t ON t.id=d.type WHERE " + document.Where, tx, document.Parameters)), pdf);
                // Registers a SQL function on this connection so each line's tax comes from
                // Line.TaxAmount in C#. It has to exist before the query below runs. Quantity is
                // divided by the factor f, which the query passes as unit_factor for input-unit
                // lines and 10000 otherwise.
                db.CreateFunction<long, long, long, long, long, long, long, long>("line_tax_cents", (q, p, d, t, i, e, f) => N.C(new Line { Quantity = N.D(q) / N.D(f), Price = N.D(p), Discount = N.D(d), Tax = N.D(t), TaxIncluded = i != 0, Extra = N.M(e) }.TaxAmount));
                // Column 8 is the remaining amount and column 9 the summed tax. A stored
                // return_tax takes precedence over the computed tax. Lines with an input unit are
                // priced from input_price.
                var rows = Query(db, $@"SELECT d.number,d.date,t.name,d.party_name,d.currency,d.total,d.canceled,d.due,{DocRemaining},
COALESCE((SELECT SUM(COALESCE(l.return_tax,line_tax_cents(l.quantity,CASE WHEN l.input_unit<>'' THEN l.input_price ELSE l.price END,l.discount,l.tax,l.tax_included,l.extra,CASE WHEN l.input_unit<>'' THEN l.unit_factor ELSE 10000 END))) FROM lines l WHERE l.document=d.id),0)
FROM documents d JOIN types t ON t.id=d.type WHERE {document.Where} ORDER BY d.date DESC,d.created DESC,d.id", r => (number: r.GetString(0), date: N.Date(r.GetString(1)), type: r.GetString(2), party: r.GetString(3), currency: r.GetString(4), total: N.M(r.GetInt64(5)), canceled: r.GetBoolean(6), due: r.IsDBNull(7) ? null : (DateTime?)N.Date(r.GetString(7)), remaining: N.M(r.GetInt64(8)), tax: N.M(r.GetInt64(9))), tx, document.Parameters);
                // Canceled documents are left out, and totals are grouped by type and currency, so
                // different currencies are never added together. The net amount is total minus
                // tax.
                foreach (var group in rows.Where(x => !x.canceled).GroupBy(x => (x.type, x.currency)))
                    notes.Add($"{group.Key.type} · {group.Key.currency}: KDV hariç {N.Money(group.Sum(x => x.total - x.tax), group.Key.currency)} · KDV {N.Money(group.Sum(x => x.tax), group.Key.currency)} · Toplam {N.Money(group.Sum(x => x.total), group.Key.currency)}");
                // The record count includes canceled rows, even though the totals above exclude
                // them.
                notes.Add($"{rows.Count:N0} kayıt. İptaller toplam dışıdır. İşlem türleri ve dövizler ayrı toplanır. KDV hariç tutar iskonto sonrasıdır.");
                tx.Commit();
                // Status is checked in order: canceled, then remaining ≤ 0, then overdue. A null
                // due date makes the comparison false, so such a document shows as open.
                return new Report("Alış / satış listesi", filters, ["Belge / tarih", "İşlem", "Hesap", "KDV hariç", "KDV", "Toplam", "Durum"], [100, 68, 110, 70, 65, 80, 68], rows.Select(x => new[] { x.number + "\n" + x.date.ToString("dd.MM.yyyy"), x.type, x.party, N.Money(x.total - x.tax, x.currency), N.Money(x.tax, x.currency), N.Money(x.total, x.currency), x.canceled ? "İptal" : x.remaining <= 0 ? "Kapalı / peşin" : x.due < DateTime.Today ? "Vadesi geçti" : "Açık" }).ToList(), notes) {
                    // The CSV splits number and date into separate columns, adds currency and
                    // remaining, and writes plain numbers through N.Qty instead of formatted
                    // money.
                    CsvHeaders = ["Belge no", "Tarih", "İşlem", "Hesap", "Döviz", "KDV hariç", "KDV tutarı", "Toplam", "Kalan TL", "Durum"],
                    CsvRows = rows.Select(x => new[] { x.number, x.date.ToString("dd.MM.yyyy"), x.type, x.party, x.currency, N.Qty(x.total - x.tax), N.Qty(x.tax), N.Qty(x.total), N.Qty(x.remaining), x.canceled ? "İptal" : x.remaining <= 0 ? "Kapalı / peşin" : x.due < DateTime.Today ? "Vadesi geçti" : "Açık" }).ToList()
                };
            }
            // Only the two known sections produce a report. Anything else throws.
            if (section != "Kasa ve borçlar") throw new InvalidOperationException("Bu ekranın toplu raporu bulunamadı.");
            var cash = CashFilter(search, "", options);
            CheckReportCount(Convert.ToInt64(Scalar(db, "SELECT COUNT(*) FROM cash c WHERE " + cash.Where, tx, cash.Parameters)), pdf);
            // For receivable and debt kinds, remaining is the amount minus allocations from
            // non-canceled payments, floored at 0. Example: 1000 with active allocations of 300
            // and 200 leaves 500, and an allocation from a canceled payment is ignored. Every
            // other kind gets 0.
            var entries = Query(db, "SELECT c.id,c.party,c.party_name,c.document,c.date,c.due,c.kind,c.amount,c.note,c.revision,c.canceled,c.account,c.auto_document," +
                "CASE WHEN c.canceled=0 AND c.kind IN ('Alacak kaydı','Borç kaydı') THEN MAX(0,c.amount-COALESCE((SELECT SUM(a.amount) FROM allocations a JOIN cash pay ON pay.id=a.payment WHERE a.debt=c.id AND pay.canceled=0),0)) ELSE 0 END FROM cash c WHERE " + cash.Where + " ORDER BY c.date DESC,c.created DESC,c.id", r => {
                // CashMap reads the first 13 columns. Remaining is taken from the extra column 13.
                var c = CashMap(r); c.Remaining = N.M(r.GetInt64(13)); return c; }, tx, cash.Parameters);
            // Groups by kind only, and every amount is shown in TRY.
            foreach (var group in entries.Where(x => !x.Canceled).GroupBy(x => x.Kind))
                notes.Add($"{group.Key}: {N.Money(group.Sum(x => x.Amount), "TRY")}");
            notes.Add($"{entries.Count:N0} kayıt. İptaller toplam dışıdır. Borç kayıtları tahsilat veya ödeme sayılmaz. Peşin belgelerin tahsilat / ödemeleri de bu listededir. Borç ve alacak kayıtları nakit hareketi sayılmaz.");
            tx.Commit();
            return new Report("Kasa ve borç kayıtları", filters, ["Tarih", "Hesap", "İşlem", "Tutar TL", "Kalan TL", "Durum", "Açıklama"], [70, 105, 80, 70, 65, 65, 106], entries.Select(c => new[] { c.Date.ToString("dd.MM.yyyy"), c.PartyName, c.Kind, N.Money(c.Amount, "TRY"), c.RemainingText, c.Status, c.Note }).ToList(), notes) {
                // The CSV remaining column is blank for kinds other than the two debt kinds, while
                // the PDF column uses RemainingText.
                CsvHeaders = ["Tarih", "Hesap", "İşlem", "Tutar TL", "Kalan borç TL", "Durum", "Açıklama"],
                CsvRows = entries.Select(c => new[] { c.Date.ToString("dd.MM.yyyy"), c.PartyName, c.Kind, N.Qty(c.Amount), c.Kind is "Alacak kaydı" or "Borç kaydı" ? N.Qty(c.Remaining) : "", c.Status, c.Note }).ToList()
            };
        }

        /// <summary>Hesap/ürünün hareket dökümünü sayfalar halinde okur.</summary>
        public LedgerResult Ledger(string id, bool product, RecordFilter options, int page = 0, int size = 50) {
            // Size must be at least 1 because ReadLedger divides by it when clamping the page.
            if (size < 1) throw new ArgumentOutOfRangeException(nameof(size));
            options.Validate();
            using SqliteConnection db = Open();
            using SqliteTransaction tx = db.BeginTransaction(true);
            return ReadLedger(db, tx, id, product, options, page, size);
        }

        /// <summary>
        /// The product or account SQL prefix defines the movements and ledger sources that every
        /// query here reads. $id is always bound for it.
        /// </summary>
        private static LedgerResult ReadLedger(SqliteConnection db, SqliteTransaction tx, string id, bool product, RecordFilter options, int page, int size) {
            var where = new List<string>(); var values = new List<(string, object)> { ("$id", id) };
            AddPeriod(options, "date", where, values);
            // "1=1" keeps the WHERE clause valid when AddPeriod adds no condition.
            string filter = where.Count > 0 ? string.Join(" AND ", where) : "1=1";
            string sql = product ? ProductLedgerSql : AccountLedgerSql;
            // Returns the count, the sum of positive deltas and the negated sum of negative
            // deltas. Deltas +5, -3 and +2 give (3, 7, 3).
            var totals = Query(db, $"{sql} SELECT COUNT(*),COALESCE(SUM(CASE WHEN delta>0 THEN delta ELSE 0 END),0),COALESCE(SUM(CASE WHEN delta<0 THEN -delta ELSE 0 END),0) FROM movements WHERE " + filter, r => (r.GetInt64(0), r.GetInt64(1), r.GetInt64(2)), tx, values.ToArray()).Single();
            // The opening balance sums every delta dated before From, and is 0 when no start date
            // is set.
            long opening = options.From is null ? 0 : Convert.ToInt64(Scalar(db, $"{sql} SELECT COALESCE(SUM(delta),0) FROM movements WHERE date<$before", tx, ("$id", id), ("$before", N.Date(options.From.Value))));
            // Clamps the page to the last one. With 120 rows and size 50, (119)/50 = 2 gives pages
            // 0–2. With 0 rows the page is 0.
            page = Math.Clamp(page, 0, (int)Math.Max(0, (totals.Item1 - 1) / size));
            var scope = new LedgerReadScope { product = product };
            // The full ordering key keeps paging stable between calls. The offset is computed as
            // long so page × size cannot overflow int.
            var rows = Query(db, $"{sql} SELECT id,date,number,kind,name,delta,balance,original,currency,canceled FROM ledger WHERE {filter} ORDER BY date,priority,created,source,id,position LIMIT $limit OFFSET $offset", scope.Read, tx, values.Concat([("$limit", size), ("$offset", (long)page * size)]).ToArray());
            // Closing is opening + increase − decrease, so 10 + 7 − 3 = 14. Checked arithmetic
            // throws on overflow instead of wrapping.
            return new LedgerResult(new Page<LedgerRow>(rows, totals.Item1, page, size), scope.Value(opening), scope.Value(totals.Item2), scope.Value(totals.Item3), scope.Value(checked(opening + totals.Item2 - totals.Item3)));
        }

        /// <summary>Hareket dökümünü seçilen dönemin tamamı için hazırlar.</summary>
        public Report LedgerReport(string id, string name, bool product, RecordFilter options, bool pdf = true) {
            using SqliteConnection db = Open();
            using SqliteTransaction tx = db.BeginTransaction(true);
            // A one-row read, used only for its count.
            var count = ReadLedger(db, tx, id, product, options, 0, 1);
            CheckReportCount(count.Page.Count, pdf);
            // Math.Max keeps the size at least 1 for an empty period, and page 0 then holds every
            // row.
            var result = ReadLedger(db, tx, id, product, options, 0, (int)Math.Max(1, count.Page.Count));
            var format = new LedgerFormatScope { product = product };
            return new Report(product ? "Ürün hareket dökümü" : "Hesap dökümü", $"{name} · {options.DateLabel}", ["Tarih / belge", "İşlem", "Açıklama", product ? "Giriş" : "Artış TL", product ? "Çıkış" : "Azalış TL", product ? "Kalan" : "Bakiye TL", "Durum"],
                [100, 80, 120, 65, 65, 75, 56], result.Page.Rows.Select(format.Cells).ToList(),
                [$"Dönem başı devir: {format.Format(result.Opening)}", $"Dönem içi artış: {format.Format(result.Increase)} · Azalış: {format.Format(result.Decrease)}", $"Dönem sonu bakiye: {format.Format(result.Closing)}",
                 product ? "Miktarlar ürünün birimindedir. İptal edilen belgeler stok hareketine katılmaz." : "Pozitif bakiye alacağımız, negatif bakiye borcumuzdur. Bakiye işlemde kaydedilen kurla TL üzerinden hesaplanır; iptaller bakiyeyi etkilemez."]) {
                CsvHeaders = ["Tarih", "Belge no", "İşlem", "Açıklama", product ? "Giriş miktarı" : "Artış TL", product ? "Çıkış miktarı" : "Azalış TL", product ? "Kalan miktar" : "Bakiye TL", "İşlem tutarı", "Durum"],
                CsvRows = result.Page.Rows.Select(r => new[] { r.DateText, r.Number, r.Kind, r.Name, N.Qty(r.Increase), N.Qty(r.Decrease), N.Qty(r.Balance), r.Original, r.State }).ToList()
            };
        }
        /// <summary>
        /// Room is base_total minus active payments, minus active returns' base totals, and for a
        /// return document minus the part that only offsets its origin's unpaid balance, floored at
        /// 0. The edited payment's own amount is then added back. Example: base 1000 with payments
        /// of 400, of which 150 is the edited one, gives 600 + 150 = 750.
        /// </summary>
        static long PaymentRoom(SqliteConnection db, SqliteTransaction tx, string document, string payment)
            => Convert.ToInt64(Scalar(db, @"SELECT MAX(0,d.base_total-COALESCE((SELECT SUM(c.amount) FROM cash c WHERE c.document=d.id AND c.canceled=0),0)-COALESCE((SELECT SUM(r.base_total) FROM documents r WHERE r.return_of=d.id AND r.canceled=0),0)-(CASE WHEN d.return_of IS NULL THEN 0 ELSE MIN(d.base_total,MAX(0,COALESCE((SELECT o.base_total-COALESCE((SELECT SUM(p.amount) FROM cash p WHERE p.document=o.id AND p.canceled=0),0)-COALESCE((SELECT SUM(r.base_total) FROM documents r WHERE r.return_of=o.id AND r.canceled=0 AND (r.created<d.created OR (r.created=d.created AND r.id<d.id))),0) FROM documents o WHERE o.id=d.return_of AND o.canceled=0),0))) END)) FROM documents d WHERE d.id=$i AND d.canceled=0", tx, ("$i", document))) + Convert.ToInt64(Scalar(db, "SELECT amount FROM cash WHERE id=$i AND document=$d AND canceled=0", tx, ("$i", payment), ("$d", document)) ?? 0);
        // Belge değişikliği kendi iadesindeki ödemeyi doğrudan silemez; bağlı iadeye fazla geri ödeme bırakan hali kaydetmez.
        static void CheckReturnRefunds(SqliteConnection db, SqliteTransaction tx, string document) {
            // An empty id means no document, so there is nothing to check.
            if (document.Length == 0) return;
            // Resolves to the origin document when this one is a return. An unknown id falls back
            // to itself.
            string origin = Scalar(db, "SELECT COALESCE(return_of,id) FROM documents WHERE id=$i", tx, ("$i", document)) as string ?? document;
            // Flags any active return of the origin whose active payments exceed its base_total
            // less the part that offsets the origin's unpaid balance, the same rule PaymentRoom
            // uses.
            if (Scalar(db, "SELECT d.id FROM documents d WHERE d.return_of=$i AND d.canceled=0 AND COALESCE((SELECT SUM(c.amount) FROM cash c WHERE c.document=d.id AND c.canceled=0),0)>d.base_total-(CASE WHEN d.return_of IS NULL THEN 0 ELSE MIN(d.base_total,MAX(0,COALESCE((SELECT o.base_total-COALESCE((SELECT SUM(p.amount) FROM cash p WHERE p.document=o.id AND p.canceled=0),0)-COALESCE((SELECT SUM(r.base_total) FROM documents r WHERE r.return_of=o.id AND r.canceled=0 AND (r.created<d.created OR (r.created=d.created AND r.id<d.id))),0) FROM documents o WHERE o.id=d.return_of AND o.canceled=0),0))) END) LIMIT 1", tx, ("$i", origin)) is not null)
                throw new InvalidOperationException("Bu değişiklik bağlı iadeye fazla geri ödeme bırakır. Önce ilgili iadenin ödeme kaydını iptal edin; işlem uygulanmadı.");
        }

        static long DocumentBaseAmount(SqliteConnection db, SqliteTransaction tx, Document d) {
            // A document that is not a return converts Total at its own Rate.
            if (d.ReturnOf.Length == 0) return N.C(d.Total * d.Rate);
            var origin = Query(db, "SELECT total,base_total FROM documents WHERE id=$i", r => (r.GetInt64(0), r.GetInt64(1)), tx, ("$i", d.ReturnOf)).Single();
            // Sums the origin's other active returns, excluding this document so an edit does not
            // count itself.
            var prior = Query(db, "SELECT COALESCE(SUM(total),0),COALESCE(SUM(base_total),0) FROM documents WHERE return_of=$i AND canceled=0 AND id<>$d", r => (r.GetInt64(0), r.GetInt64(1)), tx, ("$i", d.ReturnOf), ("$d", d.Id)).Single();
            // When nothing is left unreturned, the base share is 0, which also avoids division by
            // zero.
            long oldTotal = origin.Item1 - prior.Item1; if (oldTotal == 0) return 0;
            // The return takes a proportional share of the remaining base. With 800 total and
            // 24000 base remaining, a return of 400 gets 12000. A return of the whole remaining
            // total gets exactly the remaining base, so rounding leaves nothing behind.
            return (long)decimal.Round((decimal)checked(origin.Item2 - prior.Item2) * N.C(d.Total) / oldTotal, 0, MidpointRounding.AwayFromZero);
        }

        /// <summary>
        /// Installs triggers that abort writes touching rows dated on or before the
        /// period_lock_date setting. If that setting is missing, the comparison is NULL and the
        /// triggers do not fire. IF NOT EXISTS makes running this again harmless.
        /// </summary>
        static void UpgradeSafety(SqliteConnection db, SqliteTransaction tx) {
            foreach (string table in new[] { "documents", "cash" })
                foreach (string action in new[] { "INSERT", "UPDATE", "DELETE" }) {
                    // UPDATE checks both the old and the new date, so a row can be neither edited
                    // inside the locked period nor moved into or out of it.
                    string[] dates = action == "INSERT" ? ["NEW.date"] : action == "DELETE" ? ["OLD.date"] : ["OLD.date", "NEW.date"];
                    string when = string.Join(" OR ", dates.Select(d => $"{d}<=(SELECT value FROM settings WHERE key='period_lock_date')"));
                    Execute(db, $"CREATE TRIGGER IF NOT EXISTS lock_{table}_{action.ToLowerInvariant()} BEFORE {action} ON {table} WHEN {when} BEGIN SELECT RAISE(ABORT,'{PeriodError}'); END;", tx);
                }
            foreach (string action in new[] { "INSERT", "UPDATE", "DELETE" }) {
                string[] ids = action == "INSERT" ? ["NEW.document"] : action == "DELETE" ? ["OLD.document"] : ["OLD.document", "NEW.document"];
                // Lines have no date of their own, so they are locked through their document's
                // date.
                string when = string.Join(" OR ", ids.Select(d => $"EXISTS(SELECT 1 FROM documents WHERE id={d} AND date<=(SELECT value FROM settings WHERE key='period_lock_date'))"));
                Execute(db, $"CREATE TRIGGER IF NOT EXISTS lock_lines_{action.ToLowerInvariant()} BEFORE {action} ON lines WHEN {when} BEGIN SELECT RAISE(ABORT,'{PeriodError}'); END;", tx);
            }
            // Sets the schema version in the same transaction as the triggers.
            Execute(db, "PRAGMA user_version=5;", tx);
        }
}
