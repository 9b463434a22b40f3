/*
 * Copies a legacy archive into a new, empty database, with every write going through one
 * transaction. Run first refuses a target that already holds products, parties, documents, cash or
 * trade files, and refuses an archive whose fingerprint is already in migrations. It then copies
 * companies as parties, then products, then non-deleted transactions in date order. Cash moves
 * become cash rows and the rest become single-line documents. Afterwards retired records are
 * archived, the fingerprint is stored and an audit entry is written. The small scope classes each
 * hold one value that their methods read when used as delegates.
 */
using Microsoft.Data.Sqlite;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace StokDepo;

public sealed partial class Database
{
    private sealed record LegacyProduct(long Old, bool Deleted, bool Financial, Product P);

    private sealed partial class LegacyImport
    {
        internal int Run(SqliteConnection db, SqliteTransaction tx)
        {
            // The sum of all five table counts must be zero, so the import only runs into an
            // archive with no business records.
            if (Convert.ToInt64(Scalar(db, "SELECT (SELECT COUNT(*) FROM products)+(SELECT COUNT(*) FROM parties)+(SELECT COUNT(*) FROM documents)+(SELECT COUNT(*) FROM cash)+(SELECT COUNT(*) FROM trade_files)", tx)) > 0)
                throw new InvalidOperationException("Yeni arşive ürün eklenmiş. Aktarım durduruldu.");
            // The same fingerprint is inserted at the end of this transaction, so a second run on
            // the same source is rejected here.
            if (Scalar(db, "SELECT source FROM migrations WHERE source=$s", tx, ("$s", fingerprint)) != null)
                throw new InvalidOperationException("Bu arşiv daha önce aktarılmış.");

            var companyRows = Query(old, "SELECT * FROM Companies", ReadLegacyCompany, null);
            foreach (var row in companyRows)
            {
                var party = row.P;
                // partyIds maps each legacy company id to its new party id. Transactions and
                // ReadProduct's SupplierId both look it up, so companies must be imported first.
                partyIds[row.Old] = party.Id;
                // Every party starts unarchived. Retired companies are archived only after all
                // moves have been imported.
                Execute(db, "INSERT INTO parties(id,name,kind,contact,phone,email,address,note,revision,archived,search)VALUES($i,$n,$k,$c,$p,$e,$a,$note,1,$deleted,$s)", tx,
                    ("$i", party.Id), ("$n", party.Name), ("$k", party.Kind), ("$c", party.Contact), ("$p", party.Phone), ("$e", party.Email),
                    ("$a", party.Address), ("$note", party.Note), ("$deleted", 0), ("$s", N.Fold(party.Name + " " + party.Phone)));
                Execute(db, "UPDATE parties SET name_key=$n,phone_key=$p WHERE id=$i", tx,
                    ("$n", NameKey(party.Name)), ("$p", PhoneKey(party.Phone)), ("$i", party.Id));
                companies++;
            }

            var productRows = Query(old, "SELECT * FROM Products", ReadProduct, null);
            foreach (var item in productRows)
            {
                // Products with the category "Muhasebe" are not saved and get no productIds entry.
                // Their moves are turned into cash rows below.
                if (!item.Financial)
                {
                    productIds[item.Old] = item.P.Id;
                    database.SaveProductCore(db, tx, item.P, null);
                    products++;
                }
            }

            foreach (var move in Query(old, "SELECT * FROM Transactions WHERE IsDeleted=0 ORDER BY Tarih,Id", ReadLegacyTransaction, null))
            {
                // Any type whose folded text does not contain "giris" is treated as outgoing.
                bool incoming = N.Fold(move.Type).Contains("giris");
                // A missing or unknown company gives "", which means no party below.
                string partyId = partyIds.GetValueOrDefault(move.Party, "");
                // An unparseable due value becomes null, and a parsed one keeps only its date.
                DateTime? due = DateTime.TryParse(move.Due, out var parsed) ? parsed.Date : null;
                if (move.Category.Contains("Nakit") || productRows.Any(p => p.Old == move.Product && p.Financial))
                {
                    string kind = incoming ? "Tahsilat" : "Ödeme";
                    // With a party, the kind is Tahsilat for incoming and Ödeme for outgoing.
                    // Without one, it is Diğer gelir or Diğer gider, and the party name becomes
                    // "İşletmem".
                    if (partyId.Length == 0) kind = incoming ? "Diğer gelir" : "Diğer gider";
                    // The amount is quantity times price; for example, 3 × 12.50 gives 37.50
                    // before N.C. The note is tagged with the legacy id.
                    Execute(db, "INSERT INTO cash(id,party,party_name,date,due,kind,amount,note,revision,created)VALUES($i,$p,$pn,$date,$due,$k,$a,$n,1,$now)", tx,
                        ("$i", N.Id()),
                        ("$p", partyId.Length == 0 ? null : partyId),
                        ("$pn", partyId.Length == 0 ? "İşletmem" : Scalar(db, "SELECT name FROM parties WHERE id=$i", tx, ("$i", partyId))),
                        ("$date", N.Date(move.Date)),
                        ("$due", due.HasValue ? N.Date(due.Value) : null),
                        ("$k", kind),
                        ("$a", N.C(move.Quantity * move.Price)),
                        ("$n", move.Note + " [Eski kayıt " + move.Id + "]"),
                        ("$now", DateTime.UtcNow.ToString("O")));
                    cash++;
                }
                else
                {
                    // A move whose product was never imported stops the whole import with an
                    // exception.
                    if (!productIds.TryGetValue(move.Product, out var productId))
                        throw new InvalidDataException("Eski hareketin ürünü bulunamadı: " + move.Id);
                    var product = productRows.First(p => p.Old == move.Product).P;
                    // The type id is derived from the category, the direction and whether a party
                    // is present, so moves sharing that combination reuse one type. INSERT OR
                    // IGNORE keeps the row from the first such move.
                    string typeId = "legacy-" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(move.Category + "|" + incoming + "|" + (partyId.Length > 0)))).Substring(0, 14);
                    // The finance sign is -1 for incoming and 1 for outgoing when there is a
                    // party, and 0 without one. The stock sign is 1 for incoming and -1 for
                    // outgoing.
                    int financeSign = partyId.Length > 0 ? incoming ? -1 : 1 : 0;
                    Execute(db, "INSERT OR IGNORE INTO types VALUES($i,$n,$s,$f,0)", tx,
                        ("$i", typeId),
                        ("$n", "Eski · " + move.Category + " · " + (incoming ? "giriş" : "çıkış") + (partyId.Length > 0 ? " · hesaplı" : "")),
                        ("$s", incoming ? 1 : -1),
                        ("$f", financeSign));
                    // "TL" or an empty currency is normalized to "TRY". A TRY move gets rate 1,
                    // and so does any non-positive legacy rate.
                    string currency = move.Currency is "TL" or "" ? "TRY" : move.Currency;
                    decimal rate = currency == "TRY" ? 1m : move.Rate;
                    if (rate <= 0) rate = 1m;
                    // Ensures the currency exists in the currency list before a document uses it.
                    Execute(db, "INSERT OR IGNORE INTO lists VALUES('currency',$c)", tx, ("$c", currency));
                    // The number pads the legacy id to six digits, so 42 becomes ESKI-000042. A
                    // due date earlier than the move date is dropped. For other currencies, the
                    // price is divided by the rate to four decimals; for example, 320 at rate 32
                    // gives 10.0000. Tax is always 0.
                    var document = new Document
                    {
                        Number = $"ESKI-{move.Id:000000}",
                        TypeId = typeId,
                        PartyId = partyId,
                        Date = move.Date,
                        Due = due < move.Date ? null : due,
                        Currency = currency,
                        Rate = rate,
                        Note = move.Note,
                        Lines =
                        [
                            new Line
                            {
                                ProductId = productId,
                                Name = product.Name,
                                Unit = product.Unit,
                                Quantity = move.Quantity,
                                Price = currency == "TRY" ? move.Price : decimal.Round(move.Price / rate, 4),
                                Tax = 0m
                            }
                        ]
                    };
                    database.SaveDocumentCore(db, tx, document, true);
                    documents++;
                }
            }

            // Archiving runs only after all moves are in, so retired products and companies are
            // still active while their documents are saved.
            foreach (var item in productRows.Where(RetiredLegacyProduct))
                Execute(db, "UPDATE products SET archived=1 WHERE id=$i", tx, ("$i", item.P.Id));
            foreach (var row in companyRows.Where(RetiredLegacyCompany))
                Execute(db, "UPDATE parties SET archived=1 WHERE id=$i", tx, ("$i", row.P.Id));
            Execute(db, "INSERT INTO migrations VALUES($s,$t)", tx, ("$s", fingerprint), ("$t", DateTime.UtcNow.ToString("O")));
            database.Audit(db, tx, "Eski arşiv aktarımı", fingerprint, null, new { products, companies, documents, cash });
            return 0;
        }

        /// <summary>
        /// A product is flagged as financial only when Kategori is exactly "Muhasebe". The supplier
        /// resolves through partyIds, which is why companies must be loaded earlier, and is "" when
        /// the company is unknown.
        /// </summary>
        internal LegacyProduct ReadProduct(SqliteDataReader r) => new(
            Long(r, "Id"),
            Long(r, "IsDeleted") != 0,
            Text(r, "Kategori", "") == "Muhasebe",
            new Product
            {
                Name = Text(r, "Ad", ""),
                Barcode = Text(r, "Barkod", ""),
                Category = Text(r, "Kategori", "Genel"),
                Unit = Text(r, "Birim", "Adet"),
                Buy = Number(r, "AlisFiyati", 0m),
                Sell = Number(r, "SatisFiyati", 0m),
                Critical = Number(r, "KritikSeviye", 0m),
                LeadDays = (int)Long(r, "TedarikSuresi"),
                Note = Text(r, "Aciklama", ""),
                SupplierId = partyIds.GetValueOrDefault(Long(r, "CompanyId"), "")
            });
    }

    private sealed class ProductUsageScope
    {
        public string id = "";

        /// <summary>
        /// Deserializes a stored document body and reports whether any of its lines references id.
        /// A body that deserializes to null counts as not using the product.
        /// </summary>
        internal bool UsesProduct(string body)
        {
            var document = JsonSerializer.Deserialize<Document>(body);
            if (document == null) return false;
            return document.Lines.Any(IsProduct);
        }

        internal bool IsProduct(Line l) => l.ProductId == id;
    }

    private sealed class LedgerReadScope
    {
        public bool product;

        /// <summary>
        /// The product flag selects the stored-integer conversion: N.D for quantities and N.M for
        /// money.
        /// </summary>
        internal decimal Value(long v) => product ? N.D(v) : N.M(v);

        internal LedgerRow Read(SqliteDataReader r)
        {
            // The signed amount is split into two columns. A positive value fills the increase
            // column and a negative one fills the decrease column; for example, -5 gives increase
            // 0 and decrease 5. Only non-product rows carry the original currency amount, and a
            // true value in column 9 marks the row as İptal.
            decimal amount = Value(r.GetInt64(5));
            return new LedgerRow(r.GetString(0), N.Date(r.GetString(1)), r.GetString(2), r.GetString(3), r.GetString(4),
                Math.Max(0m, amount), Math.Max(0m, -amount), Value(r.GetInt64(6)),
                product ? "" : N.Money(N.M(r.GetInt64(7)), r.GetString(8)),
                r.GetBoolean(9) ? "İptal" : "Geçerli", product);
        }
    }

    private sealed class LedgerFormatScope
    {
        public bool product;

        /// <summary>
        /// Product ledgers show quantities, and all others show TRY money.
        /// </summary>
        internal string Format(decimal value) => product ? N.Qty(value) : N.Money(value, "TRY");

        /// <summary>
        /// The date and the document number share one cell on two lines. The original amount is
        /// added on a second line only when it is non-empty.
        /// </summary>
        internal string[] Cells(LedgerRow r) =>
        [
            r.DateText + "\n" + r.Number,
            r.Kind,
            r.Name + (r.Original.Length > 0 ? "\n" + r.Original : ""),
            Format(r.Increase),
            Format(r.Decrease),
            Format(r.Balance),
            r.State
        ];
    }
}
