/*
 * Shows the audit history in pages of 50 rows, with a filter bar, a search box, paging buttons and
 * CSV export. Each reload copies the current filter, search and page and queries the database on a
 * background thread. A generation counter marks each request so that late results are dropped.
 * Export fetches every matching row into one file, and the window cannot close while it runs.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using Microsoft.Win32;

namespace StokDepo
{
 /// <summary>
 /// TimeText feeds both the grid column and the CSV, so both show the same day.month.year 24-hour
 /// text.
 /// </summary>
 public sealed record HistoryRow(long Id,DateTime Time,string Actor,string Action,string Entity){public string TimeText=>Time.ToString("dd.MM.yyyy HH:mm:ss");}
 public sealed class HistoryWindow:Window
 {
  readonly Database db;readonly DataGrid grid=Ui.Grid(("Zaman","TimeText",175),("Kullanıcı","Actor",150),("İşlem","Action",190),("Kayıt numarası","Entity",-1));
  readonly TextBlock count=Ui.Note("Yükleniyor…");RecordFilter filter=new RecordFilter(null,null,"","all");string search="";int page;long generation;bool exporting;
  public HistoryWindow(Database database)
  {
   db=database;Ui.Size(this,"İşlem geçmişi",1020,740);var root=new DockPanel{Margin=new Thickness(22)};Content=root;
   var header=new StackPanel{}; DockPanel.SetDock(header,Dock.Top);root.Children.Add(header);
   header.Children.Add(Ui.Text("İşlem geçmişi",24,true));
   header.Children.Add(Ui.Note("Kimin hangi kaydı eklediğini, düzenlediğini veya iptal ettiğini bulun. Tarihler bilgisayarınızın yerel saatine göredir."));
   // Any filter change or new search goes back to the first page.
   header.Children.Add(new RecordFilterBar(this,async value=>{filter=value;page=0;await Reload();}));
   var find=new WrapPanel();var box=new TextBox{Width=290,Margin=new Thickness(0,0,10,8),ToolTip="Kullanıcı, işlem veya kayıt numarası"};
   find.Children.Add(Ui.Text("Geçmişte ara: ",14));find.Children.Add(box);find.Children.Add(Ui.Button("Ara",async(_,_)=>{search=box.Text;page=0;await Reload();}));
   box.KeyDown+=async(_,e)=>{if(e.Key==Key.Enter){e.Handled=true;search=box.Text;page=0;await Reload();}};
   header.Children.Add(find);
   var buttons=new WrapPanel();DockPanel.SetDock(buttons,Dock.Bottom);root.Children.Add(buttons);
   // Previous stops at page 0. Next has no upper bound here, but Reload replaces page with the
   // result's Number.
   buttons.Children.Add(Ui.Button("CSV dışa aktar",async(_,_)=>await Export()));buttons.Children.Add(Ui.Button("‹ Önceki",async(_,_)=>{page=Math.Max(0,page-1);await Reload();}));
   buttons.Children.Add(Ui.Button("Sonraki ›",async(_,_)=>{page++;await Reload();}));buttons.Children.Add(Ui.Button("Kapat",(_,_)=>Close()));buttons.Children.Add(count);
   // Closed bumps generation so that a query still running cannot update the closed window.
   root.Children.Add(Ui.Card(grid));Loaded+=async(_,_)=>await Reload();Closing+=(_,e)=>{if(exporting)e.Cancel=true;};Closed+=(_,_)=>generation++;
  }
  /// <summary>
  /// If two reloads overlap as versions 1 and 2, version 1 finishes while generation is 2 and
  /// returns. Only version 2 fills the grid and re-enables it.
  /// </summary>
  async Task Reload(){long version=++generation;var f=filter;var q=search;int p=page;grid.IsEnabled=false;
   try{var r=await Task.Run(()=>db.History(f,q,p,50));if(version!=generation)return;grid.ItemsSource=r.Rows;page=r.Number;count.Text=r.Count==0?"Bu seçimde kayıt yok; filtreleri kontrol edin.":$"{r.Count:N0} kayıt · Sayfa {page+1}";}
   catch(Exception e){if(version==generation){grid.ItemsSource=null;count.Text="Yüklenemedi: "+e.Message;}} finally{if(version==generation)grid.IsEnabled=true;}
  }
  async Task Export(){if(exporting)return;var dialog=new SaveFileDialog{Filter="Excel uyumlu CSV|*.csv",FileName="Islem-gecmisi.csv"};if(dialog.ShowDialog(this)!=true)return;
   var f=filter;var q=search;exporting=true;IsEnabled=false;
   // Asking for page 0 with int.MaxValue rows returns all matches. The header row goes first.
   try{await Task.Run(()=>{var rows=db.History(f,q,0,int.MaxValue).Rows;Tabular.Csv(dialog.FileName,new[]{new[]{"Zaman","Kullanıcı","İşlem","Kayıt numarası"}}.Concat(rows.Select(r=>new[]{r.TimeText,r.Actor,r.Action,r.Entity})));});count.Text="CSV dosyası kaydedildi.";}
   catch(Exception e){Ui.Error(this,e);} finally{exporting=false;IsEnabled=true;}
  }
 }
}
