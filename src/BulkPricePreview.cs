/*
 * Holds a bulk price-change preview, where each row carries a revision and its old and new price
 * and tax, and a money transfer record whose computed properties give its date, amount and status
 * as display text.
 */
namespace StokDepo;

public sealed record BulkPriceRow(string Id, long Revision, string Name, decimal OldPrice, decimal NewPrice, decimal OldTax, decimal NewTax);
public sealed record BulkPricePreview(string Scope, string Category, string[] Selected, decimal? Increase, decimal? Tax, string Fingerprint, List<BulkPriceRow> Rows);

public sealed record MoneyTransfer(string Id, DateTime Date, string Source, string Target, decimal Amount, string Note, bool Canceled = false, long Revision = 1)
{
    public string DateText => Date.ToString("dd.MM.yyyy");
    public string AmountText => N.Money(Amount, "TRY");
    public string Status => Canceled ? "İptal" : "Geçerli";
}
