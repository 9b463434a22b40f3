using System;

namespace StokDepo;

/// <summary>
/// Stok artırma/azaltma işleminin sonucu — eski vs. yeni miktar.
/// </summary>
public sealed record StockChangeResult(
    string DocumentId,
    decimal Before,
    decimal After,
    decimal Difference,
    string Unit)
{
    /// <summary>
    /// The quantity is shown unsigned and the verb carries the sign, so -5 reads as "5 …
    /// azaltıldı".
    /// </summary>
    public string Message => $"{N.Qty(Math.Abs(Difference))} {Unit} {(Difference > 0 ? "eklendi" : "azaltıldı")}. Yeni stok: {N.Qty(After)} {Unit}.";
}

/// <summary>
/// Sonuç + isteği birlikte saklayan iç kayıt.
/// </summary>
internal sealed record StockChangeReceipt(StockChangeRequest Request, StockChangeResult Result);
