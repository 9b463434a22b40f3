/*
 * Handles the cash and debt records of the partial Database class. It lists pages of cash entries,
 * offers the documents and debt records a payment can settle, validates and saves or cancels
 * entries, and builds dashboard totals. Remaining balances are computed in SQL: the original
 * amount minus non-canceled payments, which reach a document through their document column and a
 * debt record through allocations. SaveCashCore validates first, then runs its writes inside the
 * transaction passed from Write, then runs the party and return checks and the audit entry.
 */
namespace StokDepo;

using Microsoft.Data.Sqlite;

public sealed partial class Database
{
    /// <summary>
    /// Builds a payment form's choice list. The first entry is always a standalone record, followed
    /// by matching documents and then matching debt records. Direction 1 pairs with "Alacak kaydı"
    /// records and -1 with "Borç kaydı". An empty party or any other direction returns only the
    /// standalone entry. The selected document and debt stay in the list even when fully paid, so
    /// an existing payment still shows its link.
    /// </summary>
    public List<DebtChoice> OpenDebts(string party, int direction, string selectedDocument, string selectedDebt)
    {
        using var db = Open();
        var choices = new List<DebtChoice> { new("", "Bağımsız kayıt / hesaba ödeme", false, 0) };
        if (party.Length == 0 || direction != -1 && direction != 1) return choices;
        // A document's remaining is base_total minus its live payments and minus its live returns,
        // floored at 0. For a return document it also subtracts what the original could still
        // absorb: the original's total less its payments and less returns created earlier (by
        // created, then id), clamped to between 0 and the return's total. Example: original 100
        // with 30 paid and no earlier return, return of 50: 50 - MIN(50, 70) = 0.
        var documents = Query(db, "SELECT d.id,d.number,CASE WHEN d.canceled=0 AND d.party IS NOT NULL AND t.finance<>0 THEN MAX(0,d.base_total-COALESCE((SELECT SUM(c.amount) FROM cash c WHERE c.document=d.id AND c.canceled=0),0)-COALESCE((SELECT SUM(r.base_total) FROM documents r WHERE r.return_of=d.id AND r.canceled=0),0)-(CASE WHEN d.return_of IS NULL THEN 0 ELSE MIN(d.base_total,MAX(0,COALESCE((SELECT o.base_total-COALESCE((SELECT SUM(p.amount) FROM cash p WHERE p.document=o.id AND p.canceled=0),0)-COALESCE((SELECT SUM(r.base_total) FROM documents r WHERE r.return_of=o.id AND r.canceled=0 AND (r.created<d.created OR (r.created=d.created AND r.id<d.id))),0) FROM documents o WHERE o.id=d.return_of AND o.canceled=0),0))) END)) ELSE 0 END AS remaining FROM documents d JOIN types t ON t.id=d.type WHERE d.party=$p AND d.canceled=0 AND t.finance=$f ORDER BY d.date DESC,d.created DESC,d.id",
            r => (r.GetString(0), r.GetString(1), N.M(r.GetInt64(2))), null, ("$p", party), ("$f", direction));
        choices.AddRange(documents.Where(d => d.Item3 > 0 || d.Item1 == selectedDocument).Select(d => new DebtChoice(d.Item1, $"{d.Item2} · kalan {N.Money(d.Item3)}", false, d.Item3)));
        // Unlike the document query, this remaining is not floored. Rows at or below zero are
        // dropped in the next step unless they are the selected debt.
        var debts = Query(db, "SELECT c.id,c.date,c.kind,c.amount-COALESCE((SELECT SUM(a.amount) FROM allocations a JOIN cash p ON p.id=a.payment WHERE a.debt=c.id AND p.canceled=0),0) AS remaining FROM cash c WHERE c.party=$p AND c.canceled=0 AND c.kind=$k ORDER BY c.date DESC,c.created DESC,c.id",
            r => (r.GetString(0), N.Date(r.GetString(1)), r.GetString(2), N.M(r.GetInt64(3))), null,
            ("$p", party), ("$k", direction == 1 ? "Alacak kaydı" : "Borç kaydı"));
        choices.AddRange(debts.Where(d => d.Item4 > 0 || d.Item1 == selectedDebt).Select(d => new DebtChoice(d.Item1, $"{d.Item2:dd.MM.yyyy} · {d.Item3} · kalan {N.Money(d.Item4)}", true, d.Item4)));
        return choices;
    }

    /// <summary>
    /// Reads the 13 leading columns in the fixed order that every cash SELECT here uses. A null
    /// party, document or auto_document becomes an empty string, and a null due stays null.
    /// </summary>
    static CashEntry CashMap(SqliteDataReader r) => new() { Id = r.GetString(0), PartyId = r.IsDBNull(1) ? "" : r.GetString(1), PartyName = r.GetString(2), DocumentId = r.IsDBNull(3) ? "" : r.GetString(3), Date = N.Date(r.GetString(4)), Due = r.IsDBNull(5) ? null : N.Date(r.GetString(5)), Kind = r.GetString(6), Amount = N.M(r.GetInt64(7)), Note = r.GetString(8), Revision = r.GetInt64(9), Canceled = r.GetBoolean(10), AccountId = r.GetString(11), AutoDocument = r.IsDBNull(12) ? "" : r.GetString(12) };
    public Page<CashEntry> Cash(string search = "", int page = 0, int size = 50, string party = "", RecordFilter? options = null)
    {
        if (size is < 1 or > 10000) throw new ArgumentOutOfRangeException(nameof(size));
        var filter = CashFilter(search, party, options);
        // The count and the page query share one transaction, so the total and the rows are read
        // together.
        using var db = Open(); using var tx = db.BeginTransaction(true);
        long total = Convert.ToInt64(Scalar(db, "SELECT COUNT(*) FROM cash c WHERE " + filter.Where, tx, filter.Parameters));
        // Clamps the page to the last page that exists. With total 120 and size 50, (120-1)/50 =
        // 2, so page 5 becomes 2. A total of 0 gives page 0.
        page = Math.Clamp(page, 0, (int)Math.Max(0, (total - 1) / size));
        // Column 13 is the unpaid part of a live debt record, floored at 0. All other kinds, and
        // canceled rows, get 0.
        var rows = Query(db, "SELECT c.id,c.party,c.party_name,c.document,c.date,c.due,c.kind,c.amount,c.note,c.revision,c.canceled,c.account,c.auto_document,CASE WHEN c.canceled=0 AND c.kind IN ('Alacak kaydı','Borç kaydı') THEN MAX(0,c.amount-COALESCE((SELECT SUM(a.amount) FROM allocations a JOIN cash pay ON pay.id=a.payment WHERE a.debt=c.id AND pay.canceled=0),0)) ELSE 0 END FROM cash c WHERE " + filter.Where +
        " ORDER BY c.date DESC,c.created DESC,c.id LIMIT $l OFFSET $o", r => { var c = CashMap(r); c.Remaining = N.M(r.GetInt64(13)); return c; }, tx,
            [.. filter.Parameters, ("$l", size), ("$o", page * size)]);
        tx.Commit();
        return new Page<CashEntry>(rows, total, page, size);
    }
    /// <summary>
    /// Returns an empty string when the payment has no allocation.
    /// </summary>
    public string CashDebt(string id) { using var db = Open(); return Scalar(db, "SELECT debt FROM allocations WHERE payment=$i", null, ("$i", id)) as string ?? ""; }
    public decimal DebtRemaining(string id) { using var db = Open(); return N.M(Convert.ToInt64(Scalar(db, "SELECT amount-COALESCE((SELECT SUM(a.amount) FROM allocations a JOIN cash p ON p.id=a.payment WHERE a.debt=c.id AND p.canceled=0),0) FROM cash c WHERE id=$i AND canceled=0", null, ("$i", id)))); }
    public List<CashEntry> OverdueDebts()
    {
        using var db = Open();
        // A null due never satisfies due<$today, so debt records without a due date are never
        // reported. Rows are ordered by due date, oldest first.
        var rows = Query(db, "SELECT id,party,party_name,document,date,due,kind,amount,note,revision,canceled,account,auto_document FROM cash WHERE canceled=0 AND kind IN ('Alacak kaydı','Borç kaydı') AND due<$today AND amount>COALESCE((SELECT SUM(a.amount) FROM allocations a JOIN cash p ON p.id=a.payment WHERE a.debt=cash.id AND p.canceled=0),0) ORDER BY due,id", CashMap, null, ("$today", N.Date(DateTime.Today)));
        // Each row opens another connection to fill Remaining.
        foreach (var row in rows) row.Remaining = DebtRemaining(row.Id);
        return rows;
    }
    /// <summary>
    /// Writes the revision returned by the save back into the entry, so the next save of the same
    /// object passes the revision check.
    /// </summary>
    public void SaveCash(CashEntry c, string debtId = "") => c.Revision = Write((db, tx) => SaveCashCore(db, tx, c, debtId), false);
    long SaveCashCore(SqliteConnection db, SqliteTransaction? tx, CashEntry c, string debtId = "")
    {
        RequireFeature(db, tx, "cash");
        if (!new[] { "Tahsilat", "Ödeme", "Alacak kaydı", "Borç kaydı", "Diğer gelir", "Diğer gider" }.Contains(c.Kind)) throw new InvalidOperationException("İşlem türü hatalı.");
        // The amount must lie in (0, 1,000,000,000] with at most two decimals. For example, 12.345
        // fails because rounding it gives 12.34.
        if (c.Amount <= 0 || c.Amount > 1000000000 || c.Amount != decimal.Round(c.Amount, 2)) throw new InvalidOperationException("Tutar pozitif olmalı ve en fazla iki ondalık basamak içermeli.");
        if (c.Date.Year < 1900 || c.Date.Year > 2100 || c.Due is DateTime due && due < c.Date) throw new InvalidOperationException("Tarih veya vade geçersiz.");
        if (c.Note.Length > 4000) throw new InvalidOperationException("Açıklama çok uzun.");
        var current = Query(db, "SELECT id,party,party_name,document,date,due,kind,amount,note,revision,canceled,account,auto_document FROM cash WHERE id=$i", CashMap, tx, ("$i", c.Id)).FirstOrDefault();
        if (current is not null)
        {
            // An existing id with revision 0 writes nothing and returns the stored revision.
            if (c.Revision == 0) return current.Revision;
            if (current.AutoDocument.Length > 0) throw new InvalidOperationException("Belgeyle birlikte kaydedilmiş ödeme. Tutarı değiştirmek için asıl belgeyi düzenleyin veya belgeyi ödemesiyle iptal edin.");
            if (current.Canceled || current.Revision != c.Revision) throw new InvalidOperationException("Kayıt değişti veya iptal edildi.");
            // A debt record that already has live payments allocated to it cannot be edited.
            if (Convert.ToInt64(Scalar(db, "SELECT COUNT(*) FROM allocations a JOIN cash p ON p.id=a.payment WHERE debt=$i AND p.canceled=0", tx, ("$i", c.Id))) > 0) throw new InvalidOperationException("Ödeme bağlanmış borç kaydı düzenlenemez.");
        }
        bool financial = c.Kind is "Tahsilat" or "Ödeme" or "Alacak kaydı" or "Borç kaydı";
        if (financial && c.PartyId.Length == 0 && c.DocumentId.Length == 0) throw new InvalidOperationException("Müşteri veya tedarikçi seçin.");
        // The "Diğer gelir" and "Diğer gider" kinds lose any party. An empty party is stored as
        // null, with the name "İşletmem".
        if (!financial) c.PartyId = "";
        c.PartyName = c.PartyId.Length == 0 ? "İşletmem" : Scalar(db, "SELECT name FROM parties WHERE id=$i AND archived=0", tx, ("$i", c.PartyId)) as string ?? throw new InvalidOperationException("Hesap bulunamadı.");
        if (c.DocumentId.Length > 0)
        {
            if (c.Kind is not ("Tahsilat" or "Ödeme") || debtId.Length > 0) throw new InvalidOperationException("Belgeye yalnızca tahsilat veya ödeme bağlanabilir.");
            var doc = Query(db, "SELECT d.party,d.base_total,t.finance,d.date FROM documents d JOIN types t ON t.id=d.type WHERE d.id=$i AND d.canceled=0",
                r => (r.IsDBNull(0) ? "" : r.GetString(0), r.GetInt64(1), r.GetInt32(2), r.GetString(3)), tx, ("$i", c.DocumentId)).SingleOrDefault();
            // "Tahsilat" needs a document with finance 1 and "Ödeme" one with -1, from the same
            // party. A missing document yields a default tuple with a null party, so this check
            // throws.
            if (doc.Item1 != c.PartyId || doc.Item3 != (c.Kind == "Tahsilat" ? 1 : -1)) throw new InvalidOperationException("Belge seçilen hesaba / ödeme yönüne uygun değil.");
            if (N.Date(doc.Item4) > c.Date) throw new InvalidOperationException("Ödeme tarihi belgeden önce olamaz.");
            if (N.C(c.Amount) > PaymentRoom(db, tx, c.DocumentId, c.Id)) throw new InvalidOperationException("Tutar belgenin kalan borcundan büyük.");
        }
        if (debtId.Length > 0)
        {
            if (c.Kind is not ("Tahsilat" or "Ödeme")) throw new InvalidOperationException("Borç kaydına yalnızca ödeme bağlanır.");
            var debt = Query(db, "SELECT party,kind,amount,date FROM cash WHERE id=$i AND canceled=0", r => (r.GetString(0), r.GetString(1), r.GetInt64(2), r.GetString(3)), tx, ("$i", debtId)).SingleOrDefault();
            if (debt.Item1 != c.PartyId || debt.Item2 != (c.Kind == "Tahsilat" ? "Alacak kaydı" : "Borç kaydı")) throw new InvalidOperationException("Seçilen borç ve ödeme yönü eşleşmiyor.");
            if (N.Date(debt.Item4) > c.Date) throw new InvalidOperationException("Ödeme tarihi borç kaydından önce olamaz.");
            // Sums the other live payments on the debt, leaving out this entry, so re-saving a
            // payment does not count its own old allocation. Debt 100 with 60 already used allows
            // at most 40.
            long used = Convert.ToInt64(Scalar(db, "SELECT COALESCE(SUM(a.amount),0) FROM allocations a JOIN cash p ON p.id=a.payment WHERE a.debt=$d AND a.payment<>$i AND p.canceled=0", tx, ("$d", debtId), ("$i", c.Id)));
            if (N.C(c.Amount) > debt.Item3 - used) throw new InvalidOperationException("Tutar kalan borçtan büyük.");
        }
        // On update, created, canceled, account and auto_document are left as they were, and
        // revision is always stored as c.Revision+1.
        Execute(db, "INSERT INTO cash(id,party,party_name,document,date,due,kind,amount,note,revision,created)VALUES($i,$p,$pn,$d,$date,$due,$k,$a,$n,$r,$now)\r\nON CONFLICT(id)DO UPDATE SET party=excluded.party,party_name=excluded.party_name,document=excluded.document,date=excluded.date,due=excluded.due,kind=excluded.kind,amount=excluded.amount,note=excluded.note,revision=excluded.revision", tx,
            ("$i", c.Id), ("$p", c.PartyId.Length == 0 ? null : c.PartyId), ("$pn", c.PartyName), ("$d", c.DocumentId.Length == 0 ? null : c.DocumentId),
            ("$date", N.Date(c.Date)), ("$due", c.Due is null ? null : N.Date(c.Due.Value)), ("$k", c.Kind), ("$a", N.C(c.Amount)), ("$n", c.Note), ("$r", c.Revision + 1), ("$now", DateTime.UtcNow.ToString("O")));
        // The account must exist and must not be archived.
        if (Scalar(db, "SELECT id FROM money_accounts WHERE id=$a AND archived=0", tx, ("$a", c.AccountId)) is null) throw new InvalidOperationException("Etkin kasa / banka hesabı seçin.");
        Execute(db, "UPDATE cash SET account=$a,auto_document=$d WHERE id=$i", tx, ("$a", c.AccountId), ("$d", c.AutoDocument.Length == 0 ? null : c.AutoDocument), ("$i", c.Id));
        // The old allocation is removed first, so a payment links to at most one debt, and saving
        // with an empty debtId unlinks it.
        Execute(db, "DELETE FROM allocations WHERE payment=$i", tx, ("$i", c.Id));
        if (debtId.Length > 0) Execute(db, "INSERT INTO allocations VALUES($p,$d,$a)", tx, ("$p", c.Id), ("$d", debtId), ("$a", N.C(c.Amount)));
        // After an edit, the old party and the old document are checked as well as the new
        // document, so moving an entry is checked on both sides.
        if (current is not null) { CheckArchivedParty(db, tx, current.PartyId); CheckReturnRefunds(db, tx, current.DocumentId); }
        CheckReturnRefunds(db, tx, c.DocumentId);
        Audit(db, tx, "Kasa / borç kaydı", c.Id, current, c);
        return c.Revision + 1;
    }
    /// <summary>
    /// Refuses while live payments are allocated to this record. The update matches both revision
    /// and non-canceled state, so a stale or already-canceled entry changes 0 rows and throws. The
    /// party and document checks then run for the canceled row, and the audit entry records the old
    /// entry with no new value.
    /// </summary>
    public void CancelCash(CashEntry c) => Write((db, tx) => { if (Convert.ToInt64(Scalar(db, "SELECT COUNT(*) FROM allocations a JOIN cash p ON p.id=a.payment WHERE debt=$i AND p.canceled=0", tx, ("$i", c.Id))) > 0) throw new InvalidOperationException("Önce bu borca bağlı ödemeleri iptal edin."); if (Execute(db, "UPDATE cash SET canceled=1,revision=revision+1 WHERE id=$i AND revision=$r AND canceled=0", tx, ("$i", c.Id), ("$r", c.Revision)) != 1) throw new InvalidOperationException("Kayıt değişti veya zaten iptal edildi."); CheckArchivedParty(db, tx, Scalar(db, "SELECT party FROM cash WHERE id=$i", tx, ("$i", c.Id)) as string ?? ""); CheckReturnRefunds(db, tx, Scalar(db, "SELECT document FROM cash WHERE id=$i", tx, ("$i", c.Id)) as string ?? ""); Audit(db, tx, "Kasa iptal", c.Id, c, null); return 0; }, true);

    public Dictionary<string, decimal> InventoryValues(string method)
    {
        // InventoryCostWarning is set as a side effect when any state has IncompleteCost, and
        // cleared otherwise.
        var states = AnalyzeCosts(method, strict: false); InventoryCostWarning = states.Values.Any(s => s.IncompleteCost) ? "Eski kayıtlarda negatif stok geçmişi var. Stok değeri yalnızca maliyeti bilinen kalan girişlerden hesaplandı; eksik alışları ve tarihlerini düzeltmeden kesin maliyet olarak kullanmayın." : "";
        // Each key's value is the sum of Item1 × Item2 over its lots, rounded to two decimals away
        // from zero, so 2.345 gives 2.35.
        return states.ToDictionary(x => x.Key, x => decimal.Round(x.Value.Lots.Sum(l => l.Item1 * l.Item2), 2, MidpointRounding.AwayFromZero));
    }

    public Dashboard Overview()
    {
        using var db = Open();
        // Positive balances add up to the first total. Negative balances add up to the second as a
        // positive number, so 50, -20 and -5 give 50 and 25.
        var balances = Query(db, "SELECT " + BalanceSql + " FROM parties p WHERE archived=0", r => N.M(r.GetInt64(0)), null);
        // "Tahsilat" and "Diğer gelir" add to the total, "Ödeme" and "Diğer gider" subtract from
        // it, and debt record kinds count 0.
        var cash = Convert.ToInt64(Scalar(db, "SELECT COALESCE(SUM(CASE WHEN kind IN ('Tahsilat','Diğer gelir') THEN amount WHEN kind IN ('Ödeme','Diğer gider') THEN -amount ELSE 0 END),0) FROM cash WHERE canceled=0"));
        // The last count adds overdue debt records to the count of the filtered documents.
        // Settings, inventory, product and document queries each run outside this connection.
        return new(Convert.ToInt64(Scalar(db, "SELECT COUNT(*) FROM products WHERE archived=0")), InventoryValues(ReadSettings().CostMethod).Values.Sum(),
            balances.Where(v => v > 0).Sum(), -balances.Where(v => v < 0).Sum(), N.M(cash), Products("", 0, 50, true).Count, Documents("", 0, 50, "", true).Count + OverdueDebts().Count, Documents("", 0, 8).Rows);
    }
}
