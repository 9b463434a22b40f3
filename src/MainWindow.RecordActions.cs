/*
 * Click handlers that act on the row selected in the `table` grid. Each checks the selected item's
 * type and, on a match, awaits the matching helper; otherwise it does nothing. Add handlers pass
 * null to the shared edit helpers. Archive and cancel handlers first ask for confirmation, then
 * hand the work to Run along with a completion message.
 */
using System.Windows;

namespace StokDepo;

public partial class MainWindow
{
    /// <summary>
    /// async void is needed to match the RoutedEventHandler signature so the method can be wired as
    /// a click handler.
    /// </summary>
    private async void DeleteProduct(object sender, RoutedEventArgs e)
    {
        if (table.SelectedItem is Product p)
            await RemoveProduct(p);
    }

    /// <summary>
    /// Passing null tells EditParty to create a new party rather than edit an existing one.
    /// </summary>
    private async void AddParty(object sender, RoutedEventArgs e)
        => await EditParty(null);

    private async void EditSelectedParty(object sender, RoutedEventArgs e)
    {
        if (table.SelectedItem is Party p)
            await EditParty(p);
    }

    private async void ShowStatement(object sender, RoutedEventArgs e)
    {
        if (table.SelectedItem is Party p)
            await Statement(p);
    }

    private async void ArchiveParty(object sender, RoutedEventArgs e)
    {
        // Because of short-circuiting, the confirmation dialog only appears when the selection is
        // a Party.
        if (table.SelectedItem is not Party p || !Ui.Confirm(this, $"{p.Name} arşivlensin mi?"))
            return;

        await Run(() => Archive(p), "İşlem tamamlandı.");
    }

    private async void AddSaleDocument(object sender, RoutedEventArgs e)
        => await EditDocument(null, "sale");

    private async void OpenSelectedDocument(object sender, RoutedEventArgs e)
    {
        if (table.SelectedItem is Document d)
            await OpenDocument(d);
    }

    private async void PreviewSelectedDocument(object sender, RoutedEventArgs e)
    {
        if (table.SelectedItem is Document d)
            await Preview(d);
    }

    private async void CancelSelectedDocument(object sender, RoutedEventArgs e)
    {
        if (table.SelectedItem is not Document d
            || !Ui.Confirm(this, $"{d.Number} iptal edilsin mi? Stok ve borç/alacak etkisi, belgeyle birlikte girilen ödemesiyle geri alınacak."))
            return;

        await Run(() => Cancel(d), "İşlem tamamlandı.");
    }

    private async void AddCash(object sender, RoutedEventArgs e)
        => await EditCash(null);

    private async void EditSelectedCash(object sender, RoutedEventArgs e)
    {
        if (table.SelectedItem is CashEntry c)
            await EditCash(c);
    }

    private async void CancelSelectedCash(object sender, RoutedEventArgs e)
    {
        if (table.SelectedItem is not CashEntry c || !Ui.Confirm(this, "Bu kayıt iptal edilsin mi?"))
            return;

        await Run(() => EndCash(c), "İşlem tamamlandı.");
    }

    private async void Print(object sender, RoutedEventArgs e)
        => await PrintCurrent();
}
