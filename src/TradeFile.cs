/*
 * Holds saved list-view preferences and the trade documents (offers, purchase requests and orders)
 * together with their lines. Totals, remaining quantities and status labels are computed on each
 * read from the stored fields rather than stored themselves. Copy makes deep copies by a JSON
 * round trip, so it carries over only the serialized properties.
 */
namespace StokDepo;

using System.Text.Json;
using System.Text.Json.Serialization;

/// <summary>General record list preferences. Persisted inside local settings.</summary>
public sealed class ViewPreference
{
    public List<ColumnPreference> Columns { get; set; } = [];
    public string Search { get; set; }="";
    public RecordFilter Filter { get; set; } = new(null,null,"","all");
}

/// <summary>Visibility, position, and width of one list column.</summary>
public sealed record ColumnPreference(string Key,bool Visible,int Position,double Width);

/// <summary>Offer, purchase order, and sales order record.</summary>
public sealed class TradeFile
{
    public string Id { get; set; } = N.Id();
    public string Number { get; set; } = "";
    public string Kind { get; set; } = "Satış teklifi";
    public string Title { get; set; } = "";
    public string Project { get; set; } = "";
    public string PartyId { get; set; } = "";
    public string PartyName { get; set; } = "";
    public DateTime Date { get; set; } = DateTime.Today;
    public DateTime? ValidUntil { get; set; }
    public string Status { get; set; } = "Taslak";
    public string Currency { get; set; } = "TRY";
    public decimal Rate { get; set; } = 1;
    public string Terms { get; set; } = "";
    public string Note { get; set; } = "";
    public bool ReserveStock { get; set; }
    public string ConfirmationMessage { get; set; } = "";
    public string SourceId { get; set; } = "";
    public long Revision { get; set; }
    public List<TradeLine> Lines { get; set; } = [];
    /// <summary>
    /// Adds up the line totals as stored; Currency and Rate are not applied here.
    /// </summary>
    public decimal Total => Lines.Sum(x => x.Amount.Total);
    /// <summary>
    /// Because this is JsonIgnore, Copy and any other JSON round trip reset it to 0, and
    /// PriceProgress then shows the waiting text.
    /// </summary>
    [JsonIgnore] public int PricedLines { get; set; }
    [JsonIgnore] public string PriceProgress => PricedLines==0?"Fiyat bekleniyor":$"{PricedLines}/{Lines.Count} kalemde fiyat var";
    /// <summary>
    /// Purchase requests show how many lines are priced instead of a money total.
    /// </summary>
    public string TotalText => Kind=="Satın alma talebi" ? PriceProgress : N.Money(Total,Currency);
    public string DateText => Date.ToString("dd.MM.yyyy");
    /// <summary>
    /// A confirmed order with no remaining quantity reads as delivered, or as completed with the
    /// rest canceled. All is true on an empty list, so a confirmed order with no lines also reads
    /// as delivered. A sent document counts as expired only when ValidUntil is strictly before
    /// today.
    /// </summary>
    public string StateText => Status=="Onaylandı" && Kind.Contains("siparişi") && Lines.All(l=>l.Remaining==0) ?
        (Lines.Any(l=>l.Canceled>0) ? "Tamamlandı / kalan iptal" : "Teslim edildi") :
        Status=="Gönderildi" && ValidUntil.HasValue && ValidUntil.Value<DateTime.Today ? "Süresi doldu" : Status;
    /// <summary>
    /// The copy keeps the same Id and Revision.
    /// </summary>
    public TradeFile Copy() => JsonSerializer.Deserialize<TradeFile>(JsonSerializer.Serialize(this))!;
}
public sealed class TradeLine
{
    public string Id { get; set; } = N.Id();
    public Line Amount { get; set; } = new();
    public DateTime? Delivery { get; set; }
    /// <summary>
    /// Reads and writes Amount.Extra directly, so both always hold the same value.
    /// </summary>
    public decimal Extra { get => Amount.Extra; set => Amount.Extra=value; }
    public decimal Received { get; set; }
    public decimal Canceled { get; set; }
    /// <summary>
    /// Clamped at zero. For example, Quantity 10, Received 7 and Canceled 5 gives 0, not -2.
    /// </summary>
    public decimal Remaining => Math.Max(0,Amount.Quantity-Received-Canceled);
    public string SourceLine { get; set; } = "";
    public string SelectedOffer { get; set; } = "";
    public string Reason { get; set; } = "";
    public string Name => Amount.Name;
    /// <summary>
    /// An empty ProductId marks a line that is not linked to any product.
    /// </summary>
    public string ProductLinkText => Amount.ProductId.Length==0 ? "Serbest malzeme" : "Ürüne bağlı";
    public string QuantityText => N.Qty(Amount.Quantity)+" "+Amount.Unit;
    public string RemainingText => N.Qty(Remaining)+" "+Amount.Unit;
    public string TotalText => Amount.Total.ToString("N2",N.Tr);
    public string DeliveryText => Delivery?.ToString("dd.MM.yyyy")??"—";
    public TradeLine Copy() => JsonSerializer.Deserialize<TradeLine>(JsonSerializer.Serialize(this))!;
}
