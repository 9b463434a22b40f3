using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace StokDepo;
public partial class MainWindow
{
    async void NewButton(object s,RoutedEventArgs e){await dmx.EditProduct(null);}
    async void EditButton(object s,RoutedEventArgs e){if(((Selector)dmx.table).SelectedItem is Product p)await dmx.EditProduct(p);}
    async void StockButton(object s,RoutedEventArgs e){if(((Selector)dmx.table).SelectedItem is Product p)await dmx.EditStock(p);}
    async void OpenSelected(object s,RoutedEventArgs e)
    {
        var selected=((Selector)dmx.table).SelectedItem;
        if(selected is Product p&&edit)await dmx.EditProduct(p);
        else if(selected is Party party)await dmx.Statement(party);
        else if(selected is Document d)await dmx.OpenDocument(d);
    }
    async void ImportProductsButton(object sender,RoutedEventArgs e)=>await dmx.ImportProducts();
    async void ExportCsv(object s,RoutedEventArgs e)=>await dmx.ExportCurrent();
    async void FindKeyDown(object s,KeyEventArgs e)
    {
        if(e.Key==Key.Enter)
        {
            e.Handled=true;
            find.SelectAll();
            dmx.searchDelay.Stop();
            await dmx.LoadRows();
        }
    }
    async void Prev(object sender,RoutedEventArgs e)
    {
        dmx.page=Math.Max(0,dmx.page-1);
        await dmx.LoadRows();
    }
    async void Next(object sender,RoutedEventArgs e)
    {
        dmx.page++;
        await dmx.LoadRows();
    }
    async Task Apply(Expander filters,RecordFilter f)
    {
        dmx.listFilter=f;
        dmx.page=0;
        await dmx.LoadRows();
        filters.Header="Filtreler · "+f.DateLabel+" · "+f.StateLabel;
        if(dmx.ActualWidth<1100)filters.IsExpanded=false;
    }
    RoutedEventHandler WithSelection(bool selection,RoutedEventHandler action)=>(sender,e)=>
    {
        if(selection&&((Selector)dmx.table)?.SelectedItem==null)
        {
            dmx.ShowSelectionHint();
            return;
        }
        action(sender,e);
    };
    async Task Archive(Party p){await Task.Run(()=>dmx.db.ArchiveParty(p));await dmx.LoadRows();}
    async Task Cancel(Document d){await Task.Run(()=>dmx.db.CancelDocumentWithPayment(d));await dmx.LoadRows();}
    async Task EndCash(CashEntry c){await Task.Run(()=>dmx.db.CancelCash(c));await dmx.LoadRows();}
}
