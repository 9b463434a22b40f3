using System;

namespace StokDepo;

/// <summary>
/// Malzeme kartındaki doğrudan stok değişikliği isteği.
/// </summary>
public sealed record StockChangeRequest(
    string Id,
    string ProductId,
    long Revision,
    decimal ExpectedStock,
    string Mode,
    decimal Quantity,
    decimal UnitCost,
    DateTime Date,
    string Reason);
