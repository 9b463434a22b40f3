/*
 * Connects the main window's list toolbar, search box, paging and filter panel to product, party,
 * document and cash actions. Paging, filtering, searching and the archive and cancel helpers all
 * end by calling LoadRows, which reads the shared page and listFilter fields. Database changes run
 * on a worker thread before the list reloads on the UI thread.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace StokDepo;
public partial class MainWindow
{
    async void NewButton(object s,RoutedEventArgs e){await EditProduct(null);}
    async void EditButton(object s,RoutedEventArgs e){if(table.SelectedItem is Product p)await EditProduct(p);}
    async void StockButton(object s,RoutedEventArgs e){if(table.SelectedItem is Product p)await EditStock(p);}
    async void OpenSelected(object s,RoutedEventArgs e)
    {
        var selected=table.SelectedItem;
        // A product opens for editing only if the session can write and the trial is active;
        // otherwise opening a product does nothing. A party opens its statement, and a document
        // opens its viewer.
        if(selected is Product p&&db.Session!.CanWrite&&db.Trial.Active)await EditProduct(p);
        else if(selected is Party party)await Statement(party);
        else if(selected is Document d)await OpenDocument(d);
    }
    async void ImportProductsButton(object sender,RoutedEventArgs e)=>await ImportProducts();
    async void ExportCsv(object s,RoutedEventArgs e)=>await ExportCurrent();
    async void FindKeyDown(object s,KeyEventArgs e)
    {
        if(e.Key==Key.Enter)
        {
            e.Handled=true;
            listSearch.SelectAll();
            // Stopping the pending search timer keeps the delayed search from running a second
            // load after this one.
            searchDelay.Stop();
            await LoadRows();
        }
    }
    async void Prev(object sender,RoutedEventArgs e)
    {
        // Page never goes below 0. Next has no upper bound here, so any limit depends on what
        // LoadRows does with a page past the end.
        page=Math.Max(0,page-1);
        await LoadRows();
    }
    async void Next(object sender,RoutedEventArgs e)
    {
        page++;
        await LoadRows();
    }
    async Task Apply(Expander filters,RecordFilter f)
    {
        listFilter=f;
        // A new filter always starts from the first page. The header is updated only after rows
        // load, so a failed load leaves the old label.
        page=0;
        await LoadRows();
        filters.Header="Filtreler · "+f.DateLabel+" · "+f.StateLabel;
        // Below 1100 pixels of width the filter panel collapses after applying, to give the list
        // its space back.
        if(ActualWidth<1100)filters.IsExpanded=false;
    }
    RoutedEventHandler WithSelection(bool selection,RoutedEventHandler action)=>(sender,e)=>
    {
        // When a selection is required and nothing is selected, a hint is shown and the wrapped
        // action is not called.
        if(selection&&table?.SelectedItem==null)
        {
            ShowSelectionHint();
            return;
        }
        action(sender,e);
    };
    /// <summary>
    /// Archiving, cancelling a document with its payment, and cancelling a cash entry each run on a
    /// worker thread, then reload the list.
    /// </summary>
    async Task Archive(Party p){await Task.Run(()=>db.ArchiveParty(p));await LoadRows();}
    async Task Cancel(Document d){await Task.Run(()=>db.CancelDocumentWithPayment(d));await LoadRows();}
    async Task EndCash(CashEntry c){await Task.Run(()=>db.CancelCash(c));await LoadRows();}
}
