/*
 * Immutable records for warehouses, money accounts, import rows, saved drafts, paged results and
 * dashboard totals; Warehouse and MoneyAccount return only their Name from ToString.
 */
namespace StokDepo;

public sealed record Warehouse(string Id, string Name, bool Archived = false)
{
    public override string ToString() => Name;
}
public sealed record MoneyAccount(string Id, string Name, string Kind, bool Archived = false, decimal Balance = 0)
{
    /// <summary>
    /// The currency code is fixed at TRY, whatever the account's Kind.
    /// </summary>
    public string BalanceText => N.Money(Balance, "TRY");
    public override string ToString() => Name;
}
public sealed record ImportRow(int Row, Product? Product, string Error = "", string Warning = "");
public sealed record StoredDraft(string Id, string User, string Title, DateTime Updated, Document Document);
/// <summary>
/// Size is 50 unless given.
/// </summary>
public sealed record Page<T>(List<T> Rows, long Count, int Number, int Size = 50);
public sealed record Dashboard(long Products, decimal Inventory, decimal Receivable, decimal Payable, decimal Cash, long Critical, long Overdue, List<Document> Recent);
