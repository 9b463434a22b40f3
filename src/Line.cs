/*
 * Models one document line: a stock quantity and unit price plus discount percent, tax percent and
 * an extra amount, from which gross, discount, net, tax and total are derived. An optional input
 * unit keeps the quantity and price as entered, converted to stock units, and pricing then uses
 * the entered figures. Return values, when set, replace the computed amounts.
 */
namespace StokDepo;

public sealed class Line
{
    public string Id { get; set; } = N.Id();
    public string ProductId { get; set; } = "";
    public string Name { get; set; } = "";
    public string Unit { get; set; } = "Adet";
    public decimal Quantity { get; set; } = 1;
    public string WarehouseId { get; set; } = "main";
    public string Shelf { get; set; } = ""; public string Lot { get; set; } = ""; public string Serial { get; set; } = ""; public string SourceLineId { get; set; } = "";
    /// <summary>
    /// Recovers the entered quantity from the stock quantity; it is 0 when no input unit is set or
    /// the factor is not positive.
    /// </summary>
    public decimal InputQuantity => InputUnit.Length > 0 && UnitFactor > 0 ? Quantity / UnitFactor : 0;
    public decimal InputPrice { get; set; }
    public decimal PricingQuantity => InputUnit.Length > 0 ? InputQuantity : Quantity;
    public decimal PricingPrice => InputUnit.Length > 0 ? InputPrice : Price;
    public string InputUnit { get; set; } = "";
    public decimal UnitFactor { get; set; } = 1;
    /// <summary>
    /// Example: factor 12, quantity 2 and price 120 give Quantity 24 and Price 10.0000, while
    /// pricing still uses 2 × 120.
    /// </summary>
    public void ConvertUnit(string unit, decimal factor, decimal quantity, decimal price)
    {
        N.Text(unit, "Birim", 60); N.Q(factor); N.Q(quantity); N.Q(price);
        if (factor <= 0 || quantity <= 0 || price < 0) throw new InvalidOperationException("Birim oranı ve miktar pozitif, fiyat sıfır veya pozitif olmalı.");
        var stockQuantity = quantity * factor; N.Q(stockQuantity);
        InputUnit = unit; InputPrice = price; UnitFactor = factor; Quantity = stockQuantity;
        Price = decimal.Round(price / factor, 4, MidpointRounding.AwayFromZero);
    }
    /// <summary>
    /// Throws when Price no longer equals InputPrice divided by UnitFactor at four decimals, which
    /// catches a stock price edited on its own; lines without an input unit pass.
    /// </summary>
    public void ValidateConversion()
    {
        if (InputUnit.Length == 0) return;
        N.Text(InputUnit, "İşlem birimi", 60); N.Q(InputPrice); N.Q(UnitFactor);
        if (InputQuantity <= 0 || InputPrice < 0 || UnitFactor <= 0 || decimal.Round(InputPrice / UnitFactor, 4, MidpointRounding.AwayFromZero) != Price) throw new InvalidOperationException("Birim dönüşümü ile stok miktarı / fiyatı uyuşmuyor. Satırı yeniden düzenleyin.");
    }
    /// <summary>
    /// Quantity and Price keep their stock-unit values.
    /// </summary>
    public void ClearConversion() { InputUnit = ""; InputPrice = 0; UnitFactor = 1; }
    public string ConversionText => InputUnit.Length > 0 ? $"{N.Qty(InputQuantity)} {InputUnit} × {N.Qty(UnitFactor)} = {N.Qty(Quantity)} {Unit}; {N.Qty(InputPrice)} / {InputUnit}" : "";
    public decimal Price { get; set; }
    public decimal Discount { get; set; }
    public decimal Tax { get; set; }
    public decimal Extra { get; set; }
    public DateTime? Expiry { get; set; }
    public bool TaxIncluded { get; set; }
    public int StockDirection { get; set; }
    private decimal InclusiveGross => decimal.Round(PricingQuantity * PricingPrice, 2, MidpointRounding.AwayFromZero);
    /// <summary>
    /// Extra is added after the discount, so it is never discounted in tax-inclusive mode.
    /// </summary>
    private decimal InclusiveTotal => InclusiveGross - decimal.Round(InclusiveGross * Discount / 100, 2, MidpointRounding.AwayFromZero) + Extra;
    public decimal? ReturnGross { get; set; }
    public decimal? ReturnNet { get; set; }
    public decimal? ReturnTax { get; set; }
    public decimal? ReturnCost { get; set; }
    /// <summary>
    /// Tax-inclusive example: 2 × 59 at 18% tax gives Gross 100.00; with a 10% discount,
    /// InclusiveTotal is 106.20, Net 90.00 and TaxAmount 16.20.
    /// </summary>
    public decimal Gross => ReturnGross ?? (TaxIncluded ? decimal.Round((InclusiveGross + Extra) / (1 + Tax / 100), 2, MidpointRounding.AwayFromZero) : decimal.Round(PricingQuantity * PricingPrice, 2, MidpointRounding.AwayFromZero) + Extra);
    /// <summary>
    /// In exclusive mode the percentage applies to Gross minus Extra: 2 × 50 with Extra 5, 10%
    /// discount and 20% tax gives Gross 105, discount 10, Net 95, tax 19 and Total 114.
    /// </summary>
    public decimal DiscountAmount => ReturnNet.HasValue ? Gross - Net : (TaxIncluded ? Gross - Net : decimal.Round((Gross - Extra) * Discount / 100, 2, MidpointRounding.AwayFromZero));
    public decimal Net => ReturnNet ?? (TaxIncluded ? decimal.Round(InclusiveTotal / (1 + Tax / 100), 2, MidpointRounding.AwayFromZero) : Gross - DiscountAmount);
    public decimal TaxAmount => ReturnTax ?? (TaxIncluded ? InclusiveTotal - Net : decimal.Round(Net * Tax / 100, 2, MidpointRounding.AwayFromZero));
    public string TaxMode => TaxIncluded ? "Dahil" : "Hariç";
    public decimal Total => Net + TaxAmount;
    public string TotalText => Total.ToString("N2", N.Tr);
    /// <summary>
    /// The copy keeps the same Id.
    /// </summary>
    public Line Copy() => (Line)MemberwiseClone();
}
