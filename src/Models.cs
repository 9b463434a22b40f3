/*
 * Defines the data objects the program edits, lists and prints: products, parties, documents with
 * lines and settlement, cash entries, movement types, users, reports and print pages. Display
 * properties such as StockText, Alert and Status are recomputed from stored values on every read.
 * Copy methods give editors a separate object to change before saving.
 */
namespace StokDepo;

using System.Text.Json;
using System.Text.Json.Serialization;

public sealed class Product
{
    /// <summary>
    /// Each new instance gets a fresh 32-character hex id from a new GUID.
    /// </summary>
    public string Id { get; set; } = N.Id();
    public string Name { get; set; } = "";
    public string Barcode { get; set; } = "";
    public string Category { get; set; } = "Genel";
    public string Unit { get; set; } = "Adet";
    public decimal Buy { get; set; }
    public decimal Sell { get; set; }
    public decimal Critical { get; set; }
    public decimal Tax { get; set; }
    public int LeadDays { get; set; }
    public string SupplierId { get; set; } = "";
    public string Note { get; set; } = "";
    public string? ImageId { get; set; }
    public long Revision { get; set; }
    public bool Archived { get; set; }
    public string Code { get; set; } = "";
    public string Brand { get; set; } = "";
    public string Model { get; set; } = "";
    public string Tracking { get; set; } = "Yok";
    public bool TrackExpiry { get; set; }
    public string Shelf { get; set; } = "";
    public decimal Stock { get; set; }
    public decimal Forecast { get; set; }
    /// <summary>
    /// The thumbnail is left out of JSON serialisation.
    /// </summary>
    [JsonIgnore] public object? Thumbnail { get; set; }
    public string StockText => N.Qty(Stock) + " " + Unit;
    public string PriceText => N.Money(Sell, "TRY");
    /// <summary>
    /// With Critical 5, a stock of 5 gives "Kritik stok". A stock of 8 with LeadDays 3 and Forecast
    /// 10 gives "Sipariş zamanı". With LeadDays 0 the order warning never appears.
    /// </summary>
    public string Alert => Stock <= Critical ? "Kritik stok" : LeadDays > 0 && Stock <= Forecast ? "Sipariş zamanı" : "";
    /// <summary>
    /// Empty parts are skipped: Name "Vida", Brand "" and Model "M4" give "Vida · M4".
    /// </summary>
    public string Identity => string.Join(" · ", new[] { Name, Brand, Model }.Where(x => x.Length > 0));
    public string DisplayName => Identity;
    /// <summary>
    /// This is a shallow copy: strings and numbers are independent, but both copies share the same
    /// Thumbnail object.
    /// </summary>
    public Product Copy() => (Product)MemberwiseClone();
}

public sealed class Party
{
    public string Id { get; set; } = N.Id();
    public string Name { get; set; } = "";
    public string Kind { get; set; } = "Müşteri";
    public string Contact { get; set; } = "";
    public string Phone { get; set; } = "";
    public string Email { get; set; } = "";
    public string Address { get; set; } = "";
    public string Note { get; set; } = "";
    public long Revision { get; set; }
    public decimal Balance { get; set; }
    public string BalanceText => N.Money(Balance, "TRY");
    public override string ToString() => Name;
    /// <summary>
    /// Every member is a string or a value type, so this shallow copy is fully independent of the
    /// original.
    /// </summary>
    public Party Copy() => (Party)MemberwiseClone();
}

public sealed class Document
{
    public string Id { get; set; } = N.Id();
    public string Number { get; set; } = "";
    public string TypeId { get; set; } = "sale";
    public string TypeName { get; set; } = "";
    public string PartyId { get; set; } = "";
    public string PartyName { get; set; } = "";
    public DateTime Date { get; set; } = DateTime.Today;
    public DateTime? Due { get; set; }
    public string Currency { get; set; } = "TRY";
    public decimal Rate { get; set; } = 1;
    public string Note { get; set; } = "";
    public long Revision { get; set; }
    public bool Canceled { get; set; }
    public string ReturnOf { get; set; } = "";
    public List<Line> Lines { get; set; } = [];
    public Settlement Payment { get; set; } = new();
    public decimal? StoredBaseAmount { get; set; }
    public decimal Remaining { get; set; }
    public decimal Total => Lines.Sum(l => l.Total);
    /// <summary>
    /// A stored amount wins when present. Otherwise Total × Rate is rounded to cents half away from
    /// zero; for example, 100.005 × 1 gives 10001 cents, which is 100.01.
    /// </summary>
    public decimal BaseAmount => StoredBaseAmount ?? N.M(N.C(Total * Rate));
    public string TotalText => N.Money(Total, Currency);
    /// <summary>
    /// Cancellation is checked first, then a remaining amount of zero or less. A null Due makes the
    /// comparison false, so an unpaid document without a due date reads "Açık".
    /// </summary>
    public string Status => Canceled ? "İptal" : Remaining <= 0 ? "Kapalı / peşin" : Due < DateTime.Today ? "Vadesi geçti" : "Açık";
    /// <summary>
    /// The JSON round trip makes a deep copy, so Lines and Payment in the copy are new objects that
    /// the editor can change freely.
    /// </summary>
    public Document Copy() => JsonSerializer.Deserialize<Document>(JsonSerializer.Serialize(this))!;
}

public sealed class CashEntry
{
    public string Id { get; set; } = N.Id();
    public string PartyId { get; set; } = "";
    public string PartyName { get; set; } = "";
    public string DocumentId { get; set; } = "";
    public DateTime Date { get; set; } = DateTime.Today;
    public DateTime? Due { get; set; }
    public string Kind { get; set; } = "Tahsilat";
    public decimal Amount { get; set; }
    public string Note { get; set; } = "";
    public long Revision { get; set; }
    public bool Canceled { get; set; }
    public string AccountId { get; set; } = "cash";
    public string AutoDocument { get; set; } = "";
    public decimal Remaining { get; set; }
    /// <summary>
    /// Only the two record kinds carry an open remaining amount; collections, payments and other
    /// income or expense do not.
    /// </summary>
    bool Debt => Kind is "Alacak kaydı" or "Borç kaydı";
    public string AmountText => N.Money(Amount, "TRY");
    public string RemainingText => Debt ? N.Money(Remaining, "TRY") : "";
    /// <summary>
    /// Non-record kinds are always "Geçerli" unless cancelled. Record kinds stay "Açık" while
    /// Remaining is above zero.
    /// </summary>
    public string Status => Canceled ? "İptal" : !Debt ? "Geçerli" : Remaining > 0 ? "Açık" : "Kapalı";
}

public sealed record MovementType(string Id, string Name, int Stock, int Finance, bool Builtin = false)
{
    public override string ToString() => Name;
}

public sealed record User(string Id, string Name, string Role)
{
    public bool Admin => Role == "Yönetici";
    /// <summary>
    /// Every role except İzleyici can write, including any unrecognised role name.
    /// </summary>
    public bool CanWrite => Role != "İzleyici";
}

public sealed record Report(string Title, string Subtitle, string[] Headers, double[] Widths, List<string[]> Rows, List<string> Notes)
{
    public int SummaryCount { get; init; }
    public string Introduction { get; init; } = "";
    public string[]? CsvHeaders { get; init; }
    public List<string[]>? CsvRows { get; init; }
}

public sealed record PrintPage(List<PrintCell> Cells)
{
    /// <summary>
    /// Images starts empty and is filled after construction, because it is not a constructor
    /// parameter.
    /// </summary>
    public List<PrintImage> Images { get; } = new();
}
public sealed record PrintImage(double X, double Y, double Width, double Height, byte[] Bytes);
