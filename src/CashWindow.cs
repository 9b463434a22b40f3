/*
 * Builds the form that creates or edits a cash entry. The selected operation kind decides which of
 * the party, due-date and linked-debt fields are visible. Changing the kind, or picking a party,
 * reloads the list of open debts that can be linked. On save, the field values are copied back
 * into the entry, and the chosen debt item becomes either a document link or a debt-record id.
 * Both are then handed to the database on a worker thread.
 */
using System.Windows;
using System.Windows.Controls;
namespace StokDepo;
public sealed class CashWindow : FormWindow
{
    public CashWindow(Database db, CashEntry? entry = null) : base("Para / borç kaydı", 680, 780)
    {
        var c = entry ?? new CashEntry();
        Message.Text = "Tahsilat = para aldım; Ödeme = para verdim. İlgili belge / borç alanından hangi borcun ödendiğini seçin. Bağımsız ödeme toplam bakiyeyi etkiler fakat belirli bir belgenin vadesini kapatmaz.";
        // For an existing entry, linked holds the debt record it already pays, so the open-debt
        // list can still offer and preselect it. A new entry starts with no link.
        string partyId = c.PartyId, linked = entry == null ? "" : db.CashDebt(c.Id);
        var kind = Select("İşlem türü", ["Tahsilat", "Ödeme", "Alacak kaydı", "Borç kaydı", "Diğer gelir", "Diğer gider"], c.Kind);
        var party = new Button { Content = c.PartyName.Length > 0 ? c.PartyName : "Müşteri / tedarikçi seç" };
        Field("Müşteri / tedarikçi", party);
        var date = Date("Tarih", c.Date);
        var due = Date("Vade", c.Due);
        var amount = Input("Tutar · TL", c.Amount > 0 ? N.Qty(c.Amount) : "");
        var account = new ComboBox { ItemsSource = db.MoneyAccounts(), DisplayMemberPath = "Name", SelectedValuePath = "Id", SelectedValue = c.AccountId };
        Field("Para hesabı · nakit / banka / kart", account);
        // The account picker is hidden only when payment accounts are off in settings and the
        // entry uses the "cash" account. An entry already on another account keeps the picker
        // visible so that account stays editable.
        if (!db.ReadSettings().PaymentAccounts && c.AccountId == "cash") Show(account, false);
        var debt = new ComboBox { DisplayMemberPath = "Label" };
        Field("İlgili belge / borç", debt);
        var note = Input("Açıklama", c.Note, true);
        // Show assumes each control sits directly after its label in Fields, so the element at
        // index minus one is the label and both toggle together. A control added without a label
        // before it would make Show hide an unrelated element.
        void Show(FrameworkElement e, bool on) => e.Visibility = Fields.Children[Fields.Children.IndexOf(e) - 1].Visibility = on ? Visibility.Visible : Visibility.Collapsed;
        void Refresh()
        {
            var k = kind.SelectedItem as string;
            Show(party, k is "Tahsilat" or "Ödeme" or "Alacak kaydı" or "Borç kaydı"); Show(due, k is "Alacak kaydı" or "Borç kaydı"); Show(debt, k is "Tahsilat" or "Ödeme");
            try
            {
                // The direction passed is 1 for Tahsilat, -1 for Ödeme and 0 for other kinds. The
                // current document id and linked debt are passed too, so an existing link can
                // appear in the list.
                var list = db.OpenDebts(partyId, k == "Tahsilat" ? 1 : k == "Ödeme" ? -1 : 0, c.DocumentId, linked);
                // Selects the item that matches the current link: a debt item is compared with
                // linked, and a document item with DocumentId. If nothing matches, the first item
                // is used. An empty list makes list[0] throw, and the catch shows that error in
                // Message.
                debt.ItemsSource = list; debt.SelectedItem = list.FirstOrDefault(x => x.Id.Length > 0 && x.Id == (x.Debt ? linked : c.DocumentId)) ?? list[0];
            }
            catch (Exception ex) { Message.Text = ex.Message; }
        }
        party.Click += (_, _) => { if (CatalogForms.PickParty(this, db) is { } p) { partyId = p.Id; party.Content = p.Name; Refresh(); } };
        // Refresh also runs once right away, so visibility and the debt list match the initial
        // kind before any user change.
        kind.SelectionChanged += (_, _) => Refresh(); Refresh();
        OnSave = async () =>
        {
            var choice = debt.SelectedItem as Database.DebtChoice;
            c.Kind = kind.SelectedItem as string ?? ""; c.PartyId = partyId;
            c.Date = date.SelectedDate ?? throw new InvalidOperationException("Tarih seçin.");
            // A due date is kept only for the two record kinds. Any other kind saves null, even if
            // a date was shown earlier.
            c.Due = c.Kind is "Alacak kaydı" or "Borç kaydı" ? due.SelectedDate : null;
            c.Amount = N.Parse(amount.Text); c.AccountId = account.SelectedValue?.ToString() ?? c.AccountId; c.Note = note.Text.Trim();
            // A non-debt choice fills DocumentId and a debt choice fills debtId, so at most one of
            // the two links carries an id.
            c.DocumentId = choice is { Debt: false } ? choice.Id : "";
            string debtId = choice is { Debt: true } ? choice.Id : "";
            await Task.Run(() => db.SaveCash(c, debtId));
        };
    }
}
