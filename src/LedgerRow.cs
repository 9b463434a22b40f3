using System;

namespace StokDepo;

/// <summary>
/// Cari ya da ürün defterinde görünen tek satır.
/// <c>IsQuantity=true</c> ise tutarlar para birimi değil, miktar olarak biçimlenir.
/// </summary>
public sealed record LedgerRow(
    string Id, DateTime Date, string Number, string Kind, string Name,
    decimal Increase, decimal Decrease, decimal Balance,
    string Original, string State, bool IsQuantity = false)
{
    /// <summary>
    /// The dots in this pattern are literal, so the date reads as day.month.year, e.g. 05.03.2024.
    /// </summary>
    public string DateText => Date.ToString("dd.MM.yyyy");
    /// <summary>
    /// Monetary rows are always shown in TRY; quantity rows get no currency.
    /// </summary>
    public string IncreaseText => IsQuantity ? N.Qty(Increase) : N.Money(Increase, "TRY");
    public string DecreaseText => IsQuantity ? N.Qty(Decrease) : N.Money(Decrease, "TRY");
    public string BalanceText => IsQuantity ? N.Qty(Balance) : N.Money(Balance, "TRY");
}
