namespace StokDepo;


/// <summary>Physical stock line. Quantities are decimal primary units.</summary>
public sealed record StockBin(
    string ProductId,string ProductName,string ProductCode,string Unit,string WarehouseId,string WarehouseName,
    string Shelf,string Lot,string Serial,DateTime? Expiry,decimal Quantity)
{
    public string QuantityText=>N.Qty(Quantity)+" "+Unit;
    public string ExpiryText=>Expiry?.ToString("dd.MM.yyyy")??"—";
    /// <summary>
    /// Lot and Serial are written back to back with no separator.
    /// </summary>
    public string Label=>$"{WarehouseName} · {Shelf} · {Lot}{Serial} · {QuantityText}";
}

/// <summary>Editable optional financial side effect.</summary>
public sealed class Settlement
{
    public bool Enabled { get; set; }
    /// <summary>
    /// The default account id "cash" matches the account QuickSaleWindow selects first.
    /// </summary>
    public string AccountId { get; set; } = "cash";
    public decimal? Amount { get; set; }
}

/// <summary>Counted quantity for one stock line.</summary>
public sealed record StockCountRow(StockBin Bin,decimal Counted);

/// <summary>Transfer of a stock line to a target warehouse and shelf.</summary>
public sealed record TransferRow(StockBin Bin,decimal Quantity,string TargetWarehouse,string TargetShelf);

/// <summary>Backup state.</summary>
public sealed record BackupStatus(string Path,DateTime? Date,string Message);
