/*
 * Reads and writes application settings, the editable unit, category and currency lists and
 * movement types, and loads documents with their lines, paid amounts and remaining balances. Reads
 * open their own connection. Writes pass a lambda to Write, which supplies the connection and
 * transaction, and each write logs an Audit entry inside that same transaction. Stored integer
 * columns are turned back into values through the N helpers, and column positions must match the
 * SELECT lists exactly.
 */
using Microsoft.Data.Sqlite;
using System.Text.Json;

namespace StokDepo;

public sealed partial class Database
{
    public Settings ReadSettings()
    {
        using var db = Open(true);
        // The three reads run inside one transaction so they see a consistent snapshot of settings
        // and images.
        using var tx = db.BeginTransaction(true);
        // If there is no 'main' row, "{}" is deserialized, which gives a Settings object with its
        // default values.
        var settings = JsonSerializer.Deserialize<Settings>(Scalar(db, "SELECT value FROM settings WHERE key='main'", tx) as string ?? "{}")!;
        // The logo key lives in its own row, not in the JSON. A missing row becomes "", which
        // skips the image lookup.
        settings.LogoKey = Scalar(db, "SELECT value FROM settings WHERE key='company_logo'", tx) as string ?? "";
        if (settings.LogoKey.Length > 0)
        {
            // LogoBytes stays null if no image row has this key.
            settings.LogoBytes = Scalar(db, "SELECT bytes FROM images WHERE id=$i", tx, ("$i", settings.LogoKey)) as byte[];
        }
        return settings;
    }
    public void SaveSettings(Settings s)
    {
        N.Text(s.Company, "Firma adı", 200);
        // Limits are 80 characters for phone, 160 for tax info and 1000 for address.
        if (s.Phone.Length > 80 || s.TaxInfo.Length > 160 || s.Address.Length > 1000)
        {
            throw new InvalidOperationException("Telefon, vergi bilgisi veya adres çok uzun.");
        }
        // The comparison is exact and case-sensitive, so "fifo" is rejected.
        if (!new[] { "Ortalama", "FIFO", "LIFO" }.Contains(s.CostMethod))
        {
            throw new InvalidOperationException("Maliyet yöntemi geçersiz.");
        }
        if (s.DefaultTax < 0 || s.DefaultTax > 100)
        {
            throw new InvalidOperationException("KDV 0–100 arasında olmalı.");
        }
        N.Q(s.DefaultTax);
        ValidateSettingsV3(s);
        // Both bounds are inclusive: 0 and 365 pass, 366 fails.
        if (s.PickingMethod is not ("Elle" or "FIFO" or "FEFO") || s.DeliveryWarningDays is < 0 or > 365)
        {
            throw new InvalidOperationException("Lot önerisi veya termin uyarı süresi geçersiz.");
        }
        Write((db, tx) =>
        {
            // The whole JSON blob is replaced, so every settings field is overwritten on each
            // save.
            Execute(db, "INSERT OR REPLACE INTO settings VALUES('main',$j)", tx, ("$j", JsonSerializer.Serialize(s, Json)));
            Audit(db, tx, "Ayarlar", "main", null, s);
            return 0;
        }, true);
    }
    public List<string> List(string kind)
    {
        using var db = Open();
        return Query(db, "SELECT name FROM lists WHERE kind=$k ORDER BY name", r => r.GetString(0), null, ("$k", kind));
    }
    public void SaveList(string kind, string name, string? old = null, bool delete = false)
    {
        // This whitelist also matters below, where the column name is built into SQL text. That
        // column can only be "unit" or "category".
        if (!new[] { "unit", "category", "currency" }.Contains(kind))
        {
            throw new InvalidOperationException("Geçersiz liste.");
        }
        N.Text(name, "Ad", 60);
        if (kind == "currency")
        {
            // Currency codes are upper-cased before checking, so "usd" is stored as "USD", while
            // "US1" or "EURO" are rejected.
            name = name.ToUpperInvariant();
            if (name.Length != 3 || !name.All(char.IsAsciiLetterUpper))
            {
                throw new InvalidOperationException("Para birimi üç harften oluşmalı: USD gibi.");
            }
        }
        Write((db, tx) =>
        {
            if (delete)
            {
                // These base values cannot be deleted, whatever kind is given.
                if (name is "TRY" or "Adet" or "Genel")
                {
                    throw new InvalidOperationException("Temel kayıt silinemez.");
                }
                var col = kind == "unit" ? "unit" : "category";
                // Currency use counts every document, canceled ones included. Unit and category
                // use counts only non-archived products, so archived products may keep a value
                // that has been deleted.
                var used = kind == "currency"
                    ? Convert.ToInt64(Scalar(db, "SELECT COUNT(*) FROM documents WHERE currency=$n", tx, ("$n", name)))
                    : Convert.ToInt64(Scalar(db, $"SELECT COUNT(*) FROM products WHERE {col}=$n AND archived=0", tx, ("$n", name)));
                if (used > 0)
                {
                    throw new InvalidOperationException("Bu değer kayıtlarda kullanılıyor; silinemez.");
                }
                Execute(db, "DELETE FROM lists WHERE kind=$k AND name=$n", tx, ("$k", kind), ("$n", name));
            }
            else
            {
                // INSERT OR IGNORE makes re-adding an existing name a no-op. On a rename, the new
                // name is inserted before the old one is removed.
                Execute(db, "INSERT OR IGNORE INTO lists VALUES($k,$n)", tx, ("$k", kind), ("$n", name));
                if (old != null && old != name)
                {
                    if (kind == "currency")
                    {
                        throw new InvalidOperationException("Döviz kodunu değiştirmek yerine yeni kod ekleyin.");
                    }
                    var col = kind == "unit" ? "unit" : "category";
                    // Every product holding the old value, archived or not, gets the new value and
                    // a revision bump.
                    Execute(db, $"UPDATE products SET {col}=$n,revision=revision+1 WHERE {col}=$o", tx, ("$n", name), ("$o", old));
                    if (kind == "category")
                    {
                        // The search column includes the category, so it must be rebuilt after a
                        // category rename. Units are not part of search, so a unit rename needs no
                        // rebuild.
                        Execute(db, "UPDATE products SET search=trfold(name||' '||barcode||' '||category||' '||note||' '||code||' '||brand||' '||model) WHERE category=$n", tx, ("$n", name));
                    }
                    // The old entry is removed only after the products have been moved to the new
                    // name.
                    Execute(db, "DELETE FROM lists WHERE kind=$k AND name=$n", tx, ("$k", kind), ("$n", old));
                }
            }
            Audit(db, tx, "Tanım", kind, old, name);
            return 0;
        }, true);
    }
    public List<MovementType> Types()
    {
        using var db = Open();
        // Built-in types come first, then the rest by name.
        return Query(db, "SELECT id,name,stock,finance,builtin FROM types ORDER BY builtin DESC,name", r => new MovementType(r.GetString(0), r.GetString(1), r.GetInt32(2), r.GetInt32(3), r.GetBoolean(4)));
    }
    /// <summary>
    /// Validation runs inside Write, so it happens within the transaction.
    /// </summary>
    public void SaveType(MovementType t) => Write((db, tx) =>
    {
        N.Text(t.Name, "İşlem türü", 80);
        // Stock must be -1 or 1, while Finance may also be 0.
        if (t.Stock is not (-1 or 1) || t.Finance is not (-1 or 0 or 1))
        {
            throw new InvalidOperationException("İşlem yönü hatalı.");
        }
        // Types are insert-only: an existing id is rejected, never updated, and new rows are
        // stored with builtin=0.
        if (Scalar(db, "SELECT name FROM types WHERE id=$i", tx, ("$i", t.Id)) != null)
        {
            throw new InvalidOperationException("Kullanılan işlem türü değiştirilmez; yeni tür ekleyin.");
        }
        Execute(db, "INSERT INTO types VALUES($i,$n,$s,$f,0)", tx, ("$i", t.Id), ("$n", t.Name), ("$s", t.Stock), ("$f", t.Finance));
        Audit(db, tx, "İşlem türü", t.Id, null, t);
        return 0;
    }, true);
    /// <summary>
    /// Backslash is escaped first so that the escapes added for % and _ are not doubled. If folding
    /// leaves "a_b" as it is, the result is "%a\_b%".
    /// </summary>
    internal static string Search(string text) => "%" + N.Fold(text).Replace("\\", "\\\\").Replace("%", "\\%").Replace("_", "\\_") + "%";
    /// <summary>
    /// Transfer documents take the per-line stock_direction, and all others take the type's sign.
    /// Canceled documents are ignored, and the result is 0 when there are no lines. Example: a
    /// receipt of 10 with stock 1 and a sale of 3 with stock -1 give 7.
    /// </summary>
    internal static long Stock(SqliteConnection db, string id, SqliteTransaction? tx = null) => Convert.ToInt64(Scalar(db, "SELECT COALESCE(SUM(l.quantity*(CASE WHEN d.type='transfer' THEN l.stock_direction ELSE t.stock END)),0) FROM lines l JOIN documents d ON d.id=l.document JOIN types t ON t.id=d.type WHERE d.canceled=0 AND l.product=$i", tx, ("$i", id)));
    /// <summary>
    /// A null id returns null without opening a connection.
    /// </summary>
    public byte[]? Image(string id)
    {
        if (id == null)
        {
            return null;
        }
        using var db = Open();
        return Scalar(db, "SELECT bytes FROM images WHERE id=$i", null, ("$i", id)) as byte[];
    }
    /// <summary>
    /// Indexes follow the DocCols column order. Index 14 is not read here, and nullable party and
    /// return-of values become "".
    /// </summary>
    static Document DocMap(SqliteDataReader r) => new()
    {
        Id = r.GetString(0),
        Number = r.GetString(1),
        TypeId = r.GetString(2),
        PartyId = r.IsDBNull(3) ? "" : r.GetString(3),
        PartyName = r.GetString(4),
        Date = N.Date(r.GetString(5)),
        Due = r.IsDBNull(6) ? null : N.Date(r.GetString(6)),
        Currency = r.GetString(7),
        Rate = N.D(r.GetInt64(8)),
        Note = r.GetString(9),
        Revision = r.GetInt64(10),
        Canceled = r.GetBoolean(11),
        TypeName = r.GetString(12),
        StoredBaseAmount = N.M(r.GetInt64(13)),
        ReturnOf = r.IsDBNull(15) ? "" : r.GetString(15)
    };
    /// <summary>
    /// The reader indexes must match this column list. Lines come back in their stored position
    /// order.
    /// </summary>
    static List<Line> Lines(SqliteConnection db, string id, SqliteTransaction? tx = null) => Query(db,
        "SELECT product,name,unit,quantity,price,discount,tax,return_cost,id,warehouse,shelf,lot,serial,expiry,source_line,tax_included,stock_direction,return_gross,return_net,return_tax,extra,input_unit,input_price,unit_factor FROM lines WHERE document=$i ORDER BY position",
        r => new Line
        {
            ProductId = r.GetString(0),
            Name = r.GetString(1),
            Unit = r.GetString(2),
            Quantity = N.D(r.GetInt64(3)),
            Price = N.D(r.GetInt64(4)),
            Discount = N.D(r.GetInt64(5)),
            Tax = N.D(r.GetInt64(6)),
            ReturnCost = r.IsDBNull(7) ? null : N.D(r.GetInt64(7)),
            Id = r.GetString(8),
            WarehouseId = r.GetString(9),
            Shelf = r.GetString(10),
            Lot = r.GetString(11),
            Serial = r.GetString(12),
            Expiry = r.IsDBNull(13) ? null : N.Date(r.GetString(13)),
            SourceLineId = r.IsDBNull(14) ? "" : r.GetString(14),
            TaxIncluded = r.GetBoolean(15),
            StockDirection = r.GetInt32(16),
            ReturnGross = r.IsDBNull(17) ? null : N.M(r.GetInt64(17)),
            ReturnNet = r.IsDBNull(18) ? null : N.M(r.GetInt64(18)),
            ReturnTax = r.IsDBNull(19) ? null : N.M(r.GetInt64(19)),
            Extra = N.M(r.GetInt64(20)),
            InputUnit = r.GetString(21),
            InputPrice = N.D(r.GetInt64(22)),
            UnitFactor = N.D(r.GetInt64(23))
        },
        tx,
        ("$i", id));
    /// <summary>
    /// The result is the raw integer sum of non-canceled cash rows for the document, or 0 if there
    /// are none.
    /// </summary>
    static long Paid(SqliteConnection db, string doc, SqliteTransaction? tx = null)
        => Convert.ToInt64(Scalar(db, "SELECT COALESCE(SUM(amount),0) FROM cash WHERE document=$i AND canceled=0", tx, ("$i", doc)));
    public Document? GetDocument(string id)
    {
        using var db = Open();
        // Returns null when no document has this id, and lines and payment are then not loaded.
        var document = Query(db, $"SELECT {DocCols} FROM documents d JOIN types t ON t.id=d.type WHERE d.id=$i", DocMap, null, ("$i", id)).FirstOrDefault();
        if (document != null)
        {
            document.Lines = Lines(db, id);
            ReadDocumentPayment(db, document);
            // The remaining balance comes from a separate query that evaluates the DocRemaining
            // expression for this single row.
            document.Remaining = N.M(Convert.ToInt64(Scalar(db, $"SELECT {DocRemaining} FROM documents d JOIN types t ON t.id=d.type WHERE d.id=$i", null, ("$i", id))));
        }
        return document;
    }
    public Page<Document> Documents(string search = "", int page = 0, int size = 50, string party = "", bool overdue = false, RecordFilter? options = null)
    {
        if (size is < 1 or > 10000)
        {
            throw new ArgumentOutOfRangeException(nameof(size));
        }
        var filter = DocumentFilter(search, party, options, overdue);
        using var db = Open();
        // One transaction keeps the count, the page clamp and the page rows consistent with each
        // other.
        using var tx = db.BeginTransaction();
        var count = Convert.ToInt64(Scalar(db, $"SELECT COUNT(*) FROM documents d JOIN types t ON t.id=d.type WHERE {filter.Where}", tx, filter.Parameters));
        // The page is clamped to the last page. Example: count 120 with size 50 gives a last page
        // of 119/50 = 2, so a request for page 5 returns page 2. A count of 0 gives page 0.
        page = Math.Clamp(page, 0, (int)Math.Max(0, (count - 1) / size));
        // The d.id tie-break keeps paging stable. The remaining balance is read from column 16,
        // right after the DocCols columns.
        var list = Query(db, $"SELECT {DocCols},{DocRemaining} FROM documents d JOIN types t ON t.id=d.type WHERE {filter.Where} ORDER BY d.date DESC,d.created DESC,d.id LIMIT $l OFFSET $o", r => { var item = DocMap(r); item.Remaining = N.M(r.GetInt64(16)); return item; }, tx, [.. filter.Parameters, ("$l", size), ("$o", page * size)]);
        foreach (var doc in list)
        {
            // Lines are loaded with one query per document, inside the same transaction.
            doc.Lines = Lines(db, doc.Id, tx);
        }
        tx.Commit();
        return new Page<Document>(list, count, page, size);
    }
    public void SaveDocument(Document document)
    {
        // The save runs on a copy so a failed write leaves the caller's object untouched. The
        // fields filled in during the save are copied back only after it succeeds.
        var copy = document.Copy();
        var revision = Write((db, tx) => SaveDocumentEnvelope(db, tx, copy), false);
        document.Number = copy.Number;
        document.Revision = revision;
        document.PartyName = copy.PartyName;
        document.TypeName = copy.TypeName;
        document.Lines = copy.Lines;
        document.Payment = copy.Payment;
        document.StoredBaseAmount = copy.StoredBaseAmount;
    }
}
