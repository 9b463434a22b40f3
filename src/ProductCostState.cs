/*
 * Per-product cost accumulator: ordered quantity and unit-cost lots, running totals, deficit,
 * incomplete-cost flag.
 */
namespace StokDepo;

internal sealed class ProductCostState
{
    public LinkedList<(decimal Qty, decimal UnitCost)> Lots { get; } = [];
    public decimal Revenue;
    public decimal Cost;
    public decimal Quantity;
    public decimal Deficit;
    public bool IncompleteCost;
}
