/*
 * Saves, cancels and lists stock and finance documents in SQLite. SaveDocumentCore runs inside a
 * caller's transaction: it validates the header, type, party and lines, upserts the header,
 * replaces every line row, and then replays stock history. CancelDocument sets the canceled flag
 * and runs the same stock replay through ValidateStock. Both run their stock and archive checks
 * after writing, so those queries see the new rows in the same transaction. DocumentFilter and
 * CashFilter build AND-joined WHERE clauses, and the shared helpers AddPeriod and AddState append
 * each clause together with its parameters.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Data.Sqlite;

namespace StokDepo;

public sealed partial class Database
{
    /// <summary>
    /// Returns the stored revision. A stored row with the same id and an incoming Revision of 0 is
    /// treated as a repeated create: nothing is written and the existing revision comes back. Any
    /// other existing row is an edit and needs a matching revision. allowHistoricalNegative skips
    /// only the date-by-date stock replay at the end.
    /// </summary>
    private long SaveDocumentCore(SqliteConnection db, SqliteTransaction tx,
        Document d, bool allowHistoricalNegative = false)
    {
        CheckTradeLinkedDocument(db, tx, d);
        if (d.Lines.Count is < 1 or > 1000) throw new InvalidOperationException("Belgede 1–1000 ürün satırı olmalı.");
        // Due may be null; when it is set it may not fall before the document date.
        if (d.Date.Year is < 1900 or > 2100 || (d.Due is { } due && due < d.Date)) throw new InvalidOperationException("İşlem tarihi veya vade geçersiz.");
        if (d.Note.Length > 4000) throw new InvalidOperationException("Açıklama 4000 karakteri aşamaz.");
        // The rate must be above 0 and at most 1,000,000, and TRY documents must use exactly 1.
        if (d.Rate <= 0 || d.Rate > 1_000_000 || (d.Currency == "TRY" && d.Rate != 1m)) throw new InvalidOperationException("Döviz kurunu kontrol edin; TL kuru 1 olmalı.");
        if (Scalar(db, "SELECT name FROM lists WHERE kind='currency' AND name=$n", tx, ("$n", d.Currency)) is null) throw new InvalidOperationException("Para birimini ayarlardan ekleyin.");
        var type = Query(db, "SELECT id,name,stock,finance FROM types WHERE id=$i", r => new MovementType(r.GetString(0), r.GetString(1), r.GetInt32(2), r.GetInt32(3), false), tx, ("$i", d.TypeId)).SingleOrDefault() ?? throw new InvalidOperationException("İşlem türü bulunamadı.");
        d.TypeName = type.Name;
        // A type with Finance 0 needs the "stock" feature; any other value needs "documents".
        RequireFeature(db, tx, type.Finance == 0 ? "stock" : "documents");
        var old = Query(db, "SELECT " + DocCols + " FROM documents d JOIN types t ON t.id=d.type WHERE d.id=$i", DocMap, tx, ("$i", d.Id)).FirstOrDefault();
        if (old is not null)
        {
            // The stored content is compared with the incoming request. When they match, the
            // stored number and base amount are copied onto d so the caller sees the first save's
            // values.
            if (d.Revision == 0)
            {
                if (old.Canceled) throw new InvalidOperationException("Bu işlem daha önce kaydedilip iptal edilmiş. Yeni işlem için yeni belge açın.");
                old.Lines = Lines(db, d.Id, tx);
                if (DocumentRequest(old) != DocumentRequest(d)) throw new InvalidOperationException("Bu işlem kimliğiyle farklı içerik kaydedilmiş. Listeyi yenileyin; ikinci kayıt oluşturulmadı.");
                d.Number = old.Number;
                d.StoredBaseAmount = old.StoredBaseAmount;
                return old.Revision;
            }
            else
            {
                if (old.Canceled) throw new InvalidOperationException("İptal edilmiş belge düzenlenemez.");
                // Optimistic concurrency: the caller must have edited the revision that is
                // currently stored.
                if (old.Revision != d.Revision) throw new InvalidOperationException("Belge değişti. Listeyi yenileyip yeniden açın.");
                if (old.ReturnOf.Length > 0) throw new InvalidOperationException("Bağlı iadeyi değiştirmek için iptal edip yeniden oluşturun. Kuruş ve miktar payları korunur.");
                // The old lines are kept so the stock check at the end also replays products that
                // this edit removed.
                old.Lines = Lines(db, d.Id, tx);
                if (Paid(db, d.Id, tx) > 0) throw new InvalidOperationException("Ödemesi bağlı belgeyi değiştirmeden önce bağlı ödemeleri iptal edin.");
                d.Number = old.Number;
            }
        }
        CheckLinkedReturns(db, tx, d.Id);
        ValidateDocumentV3(db, tx, d);
        if (d.PartyId.Length > 0) d.PartyName = Scalar(db, "SELECT name FROM parties WHERE id=$i AND archived=0", tx, ("$i", d.PartyId)) as string ?? throw new InvalidOperationException("Müşteri / tedarikçi bulunamadı.");
        else d.PartyName = "Hesap seçilmedi";
        foreach (var l in d.Lines)
        {
            l.ValidateConversion();
            // Extra must be non-negative and must come back unchanged after N.C followed by N.M.
            if (l.Quantity <= 0 || l.Extra < 0 || N.M(N.C(l.Extra)) != l.Extra
                || l.Price < 0 || l.Discount is < 0 or > 100 || l.Tax is < 0 or > 100) throw new InvalidOperationException("Miktar pozitif; fiyat sıfır veya pozitif; oranlar 0–100 olmalı.");
            N.Q(l.Quantity); N.Q(l.Price); N.Q(l.Tax); N.Q(l.Discount);
            // With a value tuple, a missing or archived product gives the default tuple, so a null
            // name marks the miss.
            var p = Query(db, "SELECT name,unit,buy FROM products WHERE id=$i AND archived=0", r => (name: r.GetString(0), unit: r.GetString(1), buy: r.GetInt64(2)), tx, ("$i", l.ProductId)).SingleOrDefault();
            if (p.name is null) throw new InvalidOperationException("Ürün bulunamadı / arşivlenmiş.");
            N.Text(l.Name, "Satır açıklaması", 500);
            l.Unit = p.unit;
            // Only customer returns keep a return cost, taken from the product's buy value when
            // the line has none. Every other type clears it so no cost is stored.
            if (d.TypeId == "customer-return")
            {
                l.ReturnCost ??= N.D(p.buy);
                if (l.ReturnCost is < 0) throw new InvalidOperationException("Stok maliyeti negatif olamaz.");
                N.Q(l.ReturnCost!.Value);
            }
            else l.ReturnCost = null;
        }
        // Only blank numbers get a new number, so edits keep their own. The next number is the
        // highest suffix from character 9 among numbers of the same year, plus 1. For example,
        // SD-YYYY-000041 gives 42 and so SD-YYYY-000042.
        if (d.Number.Length == 0)
        {
            var seq = Convert.ToInt64(Scalar(db, "SELECT COALESCE(MAX(CAST(substr(number,9) AS INTEGER)),0)+1 FROM documents WHERE number LIKE $y", tx,
                ("$y", $"SD-{d.Date.Year}-%")));
            d.Number = $"SD-{d.Date.Year}-{seq:000000}";
        }
        d.StoredBaseAmount = N.M(DocumentBaseAmount(db, tx, d));
        // A new document arrives with Revision 0 and is stored as revision 1.
        var revision = d.Revision + 1;
        var now = DateTime.UtcNow.ToString("O");
        // On conflict, number and created are left out of the update, so both keep their first
        // values. return_of and canceled are not touched here.
        Execute(db, """
INSERT INTO documents(id,number,type,party,party_name,date,due,currency,rate,note,total,base_total,revision,search,created,updated)
VALUES($i,$n,$t,$p,$pn,$date,$due,$c,$rate,$note,$total,$base,$r,$search,$now,$now)
ON CONFLICT(id)DO UPDATE SET type=excluded.type,party=excluded.party,party_name=excluded.party_name,date=excluded.date,due=excluded.due,currency=excluded.currency,rate=excluded.rate,note=excluded.note,total=excluded.total,base_total=excluded.base_total,revision=excluded.revision,search=excluded.search,updated=excluded.updated
""", tx, ("$i", d.Id), ("$n", d.Number), ("$t", d.TypeId), ("$p", d.PartyId.Length == 0 ? null : d.PartyId), ("$pn", d.PartyName), ("$date", N.Date(d.Date)), ("$due", d.Due is null ? null : N.Date(d.Due.Value)), ("$c", d.Currency), ("$rate", N.Q(d.Rate)),
            ("$note", d.Note), ("$total", N.C(d.Total)), ("$base", N.C(d.BaseAmount)), ("$r", revision),
            ("$search", N.Fold($"{d.Number} {d.PartyName} {type.Name} {d.Note} {string.Join(' ', d.Lines.Select(l => l.Name))}")), ("$now", now));
        // Lines are replaced wholesale, and positions are renumbered from 0 in list order.
        Execute(db, "DELETE FROM lines WHERE document=$i", tx, ("$i", d.Id));
        int position = 0;
        foreach (var l in d.Lines) Execute(db, "INSERT INTO lines(document,position,product,name,unit,quantity,price,discount,tax,total,return_cost,id,warehouse,shelf,lot,serial,expiry,source_line,tax_included,stock_direction,return_gross,return_net,return_tax,extra,input_unit,input_price,unit_factor) VALUES($d,$i,$p,$n,$u,$q,$price,$dis,$tax,$total,$cost,$lid,$w,$sh,$lot,$serial,$expiry,$source,$included,$direction,$rg,$rn,$rt,$extra,$iu,$ip,$uf)", tx,
            ("$d", d.Id), ("$i", position++), ("$p", l.ProductId), ("$n", l.Name), ("$u", l.Unit), ("$q", N.Q(l.Quantity)), ("$price", N.Q(l.Price)), ("$dis", N.Q(l.Discount)), ("$tax", N.Q(l.Tax)), ("$total", N.C(l.Total)), ("$cost", l.ReturnCost is { } c ? N.Q(c) : null), ("$lid", l.Id), ("$w", l.WarehouseId),
            ("$sh", l.Shelf), ("$lot", l.Lot), ("$serial", l.Serial), ("$expiry", l.Expiry is { } ex ? N.Date(ex) : null), ("$source", l.SourceLineId.Length == 0 ? null : l.SourceLineId), ("$included", l.TaxIncluded ? 1 : 0), ("$direction", l.StockDirection), ("$rg", l.ReturnGross is { } rg ? N.C(rg) : null), ("$rn", l.ReturnNet is { } rn ? N.C(rn) : null), ("$rt", l.ReturnTax is { } rt ? N.C(rt) : null), ("$extra", N.C(l.Extra)), ("$iu", l.InputUnit), ("$ip", N.Q(l.InputPrice)), ("$uf", N.Q(l.UnitFactor)));
        // return_of is written separately from the upsert, so an empty value clears any earlier
        // link to NULL.
        Execute(db, "UPDATE documents SET return_of=$r WHERE id=$i", tx, ("$r", d.ReturnOf.Length == 0 ? null : d.ReturnOf), ("$i", d.Id));
        // Checks products from both the new and the old lines, so moving stock off a product still
        // replays that product's history.
        if (!allowHistoricalNegative) ValidateStock(db, tx, d.Lines.Select(l => l.ProductId).Concat(old?.Lines.Select(l => l.ProductId) ?? []));
        // Runs the archive check on the previous party, which covers an edit that moves the
        // document to another party.
        if (old is not null) CheckArchivedParty(db, tx, old.PartyId);
        Audit(db, tx, old is null ? "Belge oluşturma" : "Belge düzeltme", d.Id, old, d);
        return revision;
    }

    /// <summary>
    /// For each distinct product this sums signed quantities per date over non-canceled documents
    /// and walks the running balance forward. Days of +10, -4 and -7 give balances of 10, 6 and -1,
    /// so the third date throws.
    /// </summary>
    static void ValidateStock(SqliteConnection db, SqliteTransaction tx, IEnumerable<string> ids)
    {
        // The ids are materialized once because they are enumerated twice, by ValidateReservations
        // and by the loop.
        ids = [.. ids.Distinct()];
        ValidateReservations(db, tx, ids);
        foreach (var id in ids)
        {
            ValidateLocationStock(db, tx, id);
            // Transfer lines carry their own direction, and all other types use the type's stock
            // sign.
            var days = Query(db, """
SELECT d.date,SUM(l.quantity*(CASE WHEN d.type='transfer' THEN l.stock_direction ELSE t.stock END)) FROM lines l JOIN documents d ON d.id=l.document JOIN types t ON t.id=d.type
WHERE d.canceled=0 AND l.product=$i GROUP BY d.date ORDER BY d.date
""", r => (date: r.GetString(0), change: r.GetInt64(1)), tx, ("$i", id)).ToList();
            long balance = 0;
            foreach (var (date, change) in days)
            {
                // checked makes an overflowing sum throw instead of wrapping.
                balance = checked(balance + change);
                if (balance < 0)
                {
                    var name = Scalar(db, "SELECT name FROM products WHERE id=$i", tx, ("$i", id));
                    throw new InvalidOperationException($"{name}: {N.Date(date):dd.MM.yyyy} tarihinde stok yetersiz. Önce giriş kaydedin veya miktarı düzeltin.");
                }
            }
            // A nonzero final balance is rejected when the product is archived.
            if (balance != 0 && Scalar(db, "SELECT name FROM products WHERE id=$i AND archived=1", tx, ("$i", id)) is string archived)
                throw new InvalidOperationException($"{archived} arşivlenmiş. Bu değişiklik arşivdeki ürünün stoğunu değiştirir; işlem uygulanmadı.");
        }
    }

    /// <summary>
    /// The checks for linked returns and payments run before the flag changes.
    /// </summary>
    public void CancelDocument(Document d) => Write((db, tx) =>
    {
        CheckLinkedReturns(db, tx, d.Id);
        if (Paid(db, d.Id, tx) > 0) throw new InvalidOperationException("Önce bu belgeye bağlı ödemeleri iptal edin.");
        // The update matches only a non-canceled row at the caller's revision. Any other
        // affected-row count, including a second cancel, throws.
        if (Execute(db, "UPDATE documents SET canceled=1,revision=revision+1,updated=$now WHERE id=$i AND revision=$r AND canceled=0", tx, ("$now", DateTime.UtcNow.ToString("O")), ("$i", d.Id), ("$r", d.Revision)) != 1) throw new InvalidOperationException("Belge zaten iptal edilmiş veya değişmiş.");
        // The replay now excludes this document, so cancelling an entry whose stock was later used
        // up fails.
        ValidateStock(db, tx, Lines(db, d.Id, tx).Select(l => l.ProductId));
        CheckArchivedParty(db, tx, d.PartyId);
        CheckReturnRefunds(db, tx, d.Id);
        ReopenTradeDelivery(db, tx, d.Id);
        Audit(db, tx, "Belge iptal", d.Id, d, null);
        return 0;
    }, true);

    /// <summary>
    /// Returns the first draft's document, or null when there are no drafts.
    /// </summary>
    public Document? ReadDraft() => Drafts().FirstOrDefault()?.Document;

    /// <summary>
    /// Both bounds are inclusive and reduced to their date part. A null bound adds no clause.
    /// </summary>
    private static void AddPeriod(RecordFilter f, string column, List<string> clauses,
        List<(string, object)> parameters)
    {
        f.Validate();
        if (f is { From: not null })
        {
            clauses.Add(column + ">=$from");
            parameters.Add(("$from", N.Date(f.From.Value.Date)));
        }

        if (f is { To: not null })
        {
            clauses.Add(column + "<=$to");
            parameters.Add(("$to", N.Date(f.To.Value.Date)));
        }
    }

    /// <summary>
    /// A null filter means no dates, no kind and state "all". The search clause is always present.
    /// </summary>
    private static (string Where, (string, object)[] Parameters) DocumentFilter(
        string search, string party, RecordFilter? options, bool overdue = false)
    {
        var filter = options ?? new(null, null, "", "all");
        var clauses = new List<string> { "d.search LIKE $q ESCAPE '\\'" };
        var parameters = new List<(string, object)> { ("$q", Search(search)) };
        AddPeriod(filter, "d.date", clauses, parameters);
        if (party.Length > 0) { clauses.Add("d.party=$party"); parameters.Add(("$party", party)); }
        if (filter.Kind.Length > 0) { clauses.Add("d.type=$kind"); parameters.Add(("$kind", filter.Kind)); }
        AddState(filter, overdue, "d", DocRemaining, clauses, parameters);
        return (string.Join(" AND ", clauses), parameters.ToArray());
    }

    /// <summary>
    /// Matches on the folded party name, kind and note, joined at query time, rather than on a
    /// stored search column. The overdue state is never forced here.
    /// </summary>
    private static (string Where, (string, object)[] Parameters) CashFilter(
        string search, string party, RecordFilter? options)
    {
        var filter = options ?? new(null, null, "", "all");
        var clauses = new List<string>
        {
            "trfold(c.party_name||' '||c.kind||' '||c.note) LIKE $q ESCAPE '\\'"
        };
        var parameters = new List<(string, object)> { ("$q", Search(search)) };
        AddPeriod(filter, "c.date", clauses, parameters);
        if (party.Length > 0) { clauses.Add("c.party=$party"); parameters.Add(("$party", party)); }
        if (filter.Kind.Length > 0) { clauses.Add("c.kind=$kind"); parameters.Add(("$kind", filter.Kind)); }
        AddState(filter, false, "c", CashRemaining, clauses, parameters);
        return (string.Join(" AND ", clauses), parameters.ToArray());
    }

    /// <summary>
    /// "canceled" keeps only canceled rows, "all" keeps both, and any other state keeps only live
    /// rows. "open" and "overdue" require a positive remainder, and "closed" requires a zero one.
    /// </summary>
    private static void AddState(RecordFilter f, bool overdue, string alias, string remaining,
        List<string> clauses, List<(string, object)> p)
    {
        if (f.State == "canceled") clauses.Add(alias + ".canceled=1");
        else if (f.State != "all") clauses.Add(alias + ".canceled=0");
        if (f.State is "open" or "overdue" || overdue) clauses.Add("(" + remaining + ")>0");
        if (f.State == "closed") clauses.Add("(" + remaining + ")=0");
        // The overdue flag adds the same remainder and due-date clauses whatever the state is.
        // Under SQL comparison rules, rows with a NULL due never match.
        if (f.State == "overdue" || overdue)
        {
            clauses.Add(alias + ".due<$today");
            p.Add(("$today", N.Date(DateTime.Today)));
        }
    }
}
