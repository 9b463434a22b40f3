/*
 * Bundles one page of ledger rows with opening, increase, decrease and closing amounts.
 */
namespace StokDepo;

public sealed record LedgerResult(Page<LedgerRow> Page, decimal Opening, decimal Increase, decimal Decrease, decimal Closing);
