/*
 * Reads an Excel or CSV file, lets the user match each import field to a source column, previews
 * the parsed products 300 per page, lets single rows be corrected in a sub-dialog, and hands the
 * valid products to the database. Loading, re-mapping and editing all go through Run, which uses
 * the working flag to block re-entry and disables the controls meanwhile. rows holds the raw file
 * with the header at index 0. preview is rebuilt from rows and the current mappings after every
 * change, so corrections live only in rows.
 */
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
namespace StokDepo;
public sealed class ImportWindow:FormWindow
{
 readonly Database db;
 readonly DataGrid grid;
 readonly CheckBox update,names,skip,errorsOnly;
 readonly WrapPanel mappings=new();
 readonly WrapPanel tools=new();
 /// <summary>
 /// One combo per Tabular.Columns entry, in the same order. Entry 0 means "do not import", so
 /// SelectedIndex-1 gives the source column, or -1.
 /// </summary>
 readonly List<ComboBox> combos=new();
 readonly TextBlock pageInfo=Ui.Note("");
 List<string[]> rows=new();
 List<ImportRow> preview=new();
 /// <summary>
 /// working blocks re-entry and closing while a task runs. mappingReady lets combo changes trigger
 /// a preview only once every combo exists.
 /// </summary>
 bool mappingReady,working;int page;
 public ImportWindow(Database database):base("Excel / CSV’den ürün aktar",1000,830)
 {
  db=database;
  Message.Text="Barkod zorunlu değildir; boş hücreler kabul edilir. Aynı barkod iki farklı üründe kullanılamaz. Hatalı kaydı seçip Seçili satırı düzelt ile değiştirebilirsiniz. Kaynak Excel dosyası değişmez.";
  SaveButton.Content="Ürünleri içeri aktar";SaveButton.IsEnabled=false;
  Fields.Children.Add(tools);Fields.Children.Add(mappings);
  tools.Children.Add(Ui.Button("Dosya seç",async(_,_)=>{var d=new OpenFileDialog{Filter="Excel / CSV|*.xlsx;*.csv",Title="Ürün listesi seçin"};if(d.ShowDialog(this)==true) await LoadFile(d.FileName);},true));
  tools.Children.Add(Ui.Button("Seçili satırı düzelt",async(_,_)=>await Run(EditSelected),false));
  tools.Children.Add(Ui.Button("Boş Excel şablonu",(_,_)=>{var d=new SaveFileDialog{Filter="Excel|*.xlsx|CSV|*.csv",FileName="Urun-aktarim-sablonu.xlsx"};if(d.ShowDialog(this)==true){try{Tabular.Template(d.FileName,db.ReadSettings().DefaultTax);Message.Text="Şablon kaydedildi. Doldurup Dosya seç ile açın.";}catch(Exception x){Message.Text=x.Message;}}},false));
  Fields.Children.Add(Ui.Note("Barkodları hiç almak istemiyorsanız Barkod eşleştirmesinde Bu alanı aktarma seçin. Boş KDV varsayılan oranı kullanır. Mevcut barkod güncellenirken stok korunur; başlangıç stoğu yalnızca yeni ürünlere uygulanır."));
  errorsOnly=Check("Yalnızca hatalı satırları göster",false);errorsOnly.Checked+=(_,_)=>{page=0;ShowPage();};errorsOnly.Unchecked+=(_,_)=>{page=0;ShowPage();};
  grid=Ui.Grid(("Satır","Row",65),("Ürün","Product.Name",-2),("Barkod","Product.Barcode",140),("KDV %","Product.Tax",65),("Sorun","Error",-3),("Uyarı","Warning",-2));grid.Height=270;Fields.Children.Add(grid);
  // Opens the editor only when the double-click landed inside a row, not on a header or empty
  // space.
  grid.MouseDoubleClick+=async(_,e)=>{if(ItemsControl.ContainerFromElement(grid,e.OriginalSource as DependencyObject) is DataGridRow) await Run(EditSelected);};
  var paging=new WrapPanel();paging.Children.Add(Ui.Button("‹ Önceki",(_,_)=>{page--;ShowPage();},false));paging.Children.Add(Ui.Button("Sonraki ›",(_,_)=>{page++;ShowPage();},false));paging.Children.Add(pageInfo);Fields.Children.Add(paging);
  update=Check("Aynı barkod varsa ürün bilgilerini güncelle (işaretli değilse atlanır)",false);
  names=Check("Aynı adlı ürünleri ayrı kayıt olarak oluşturmayı onaylıyorum",false);
  skip=Check("Hatalı satırları atla; yalnızca geçerli satırları aktar",false);
  // Closing is refused while a background task is still running.
  Closing+=(_,e)=>{if(working)e.Cancel=true;};
  OnSave=async()=>{
   if(working)throw new InvalidOperationException("Önizlemenin tamamlanmasını bekleyin.");
   if(preview.Count==0)throw new InvalidOperationException("Önce dosya seçin ve sütunları eşleştirin.");
   // Rows with errors block the save unless skipping is ticked; the next line then filters them
   // out.
   if(skip.IsChecked!=true&&preview.Any(r=>r.Error.Length>0))throw new InvalidOperationException("Yalnızca hatalı satırları göster'i işaretleyin; kaydı seçip Seçili satırı düzelt'e basın. İsterseniz hatalı satırları açıkça atlayabilirsiniz.");
   var valid=preview.Where(r=>r.Error.Length==0).ToList();if(valid.Count==0)throw new InvalidOperationException("Aktarılacak geçerli ürün yok.");
   // Warnings come only from Preview's duplicate-name check.
   if(valid.Any(r=>r.Warning.Length>0)&&names.IsChecked!=true)throw new InvalidOperationException("Aynı adlı ürün uyarılarını kontrol edip onay kutusunu işaretleyin veya ilgili satırı düzeltin.");
   var change=update.IsChecked==true;
   // The import runs off the UI thread; change decides whether products with an existing barcode
   // are updated or skipped.
   await Task.Run(()=>db.ImportProducts(valid.Select(r=>r.Product).ToList(),change));
  };
 }
 async Task Run(Func<Task> action)
 {
  // Also returns when the base window reports Busy.
  if(working||Busy)return;
  working=true;Fields.IsEnabled=false;mappings.IsEnabled=false;tools.IsEnabled=false;SaveButton.IsEnabled=false;
  try{await action();}
  catch(Exception x)
  {Message.Text=x.Message;}
  finally
  {working=false;Fields.IsEnabled=true;mappings.IsEnabled=true;tools.IsEnabled=true;SaveButton.IsEnabled=preview.Count>0;}
 }
 internal Task LoadFile(string path)=>Run(async()=>
 {
  // State is cleared before reading, so a failed read leaves no preview from the previous file.
  mappingReady=false;rows=new();preview=new();grid.ItemsSource=null;combos.Clear();mappings.Children.Clear();page=0;pageInfo.Text="";Message.Text="Dosya okunuyor…";
  var loaded=await Task.Run(()=>Tabular.Read(path));
  // Row 0 is the header, so at least one data row must follow it.
  if(loaded.Count<2)throw new InvalidOperationException("Başlık ve en az bir ürün satırı gerekli.");
  rows=loaded;preview=new();mappingReady=false;combos.Clear();mappings.Children.Clear();page=0;
  foreach(var name in Tabular.Columns)
  {
   var box=new StackPanel{Width=205,Margin=new(0,10,12,8)};box.Children.Add(Ui.Text(name,12,true));
   // Pre-selects the first header whose folded text equals the field name. With no match,
   // FindIndex gives -1 and +1 selects entry 0. A match in column 2 selects entry 3.
   var combo=new ComboBox{ItemsSource=new[]{"Bu alanı aktarma"}.Concat(rows[0]).ToArray(),SelectedIndex=Array.FindIndex(rows[0],x=>N.Fold(x.Trim())==N.Fold(name))+1};
   combo.SelectionChanged+=async(_,_)=>{if(mappingReady)await Run(async()=>{page=0;await Preview();});};combos.Add(combo);box.Children.Add(combo);mappings.Children.Add(box);
  }
  mappingReady=true;await Preview();
 });
 async Task Preview()
 {
  preview=new();grid.ItemsSource=null;var map=combos.Select(c=>c.SelectedIndex-1).ToArray();
  // Field 0, the product name, must be mapped. Mapped columns must be distinct: map {2,5,2} has
  // three mapped entries but only two distinct ones, so it is rejected.
  if(map[0]<0)throw new InvalidOperationException("Önce Ürün adı alanını dosyadaki ürün adı sütunuyla eşleştirin.");if(map.Where(i=>i>=0).Distinct().Count()!=map.Count(i=>i>=0))throw new InvalidOperationException("Aynı kaynak sütununu iki alana bağlamayın; eşleştirmeleri kontrol edin.");
  Message.Text="Ürünler ve barkodlar kontrol ediliyor…";
  // A row is flagged when its name key already exists in the database or appeared earlier in the
  // file. seen.Add returns false on a repeat, so the first occurrence in the file passes unless
  // the database knows it.
  var source=rows;var tax=db.ReadSettings().DefaultTax;preview=await Task.Run(()=>{var known=db.ProductNameIndex();var seen=new HashSet<string>();return Tabular.Preview(source,map,tax).Select(r=>{var key=Database.NameKey(r.Product.Name);return seen.Add(key)&&!known.ContainsKey(key)?r:r with{Warning="Aynı adlı ürün var. Barkod eşleşiyorsa barkod seçimi uygulanır."};}).ToList();});
  ShowPage();Message.Text=$"{preview.Count:N0} ürün satırı · {preview.Count(r=>r.Error.Length>0):N0} hatalı. Kaydı seçip Seçili satırı düzelt'e basın. Düzeltmeler yalnızca bu aktarım içindir; dosyanız değişmez.";
 }
 void ShowPage()
 {
  // With 650 visible rows, (650-1)/300 gives 2, so page is kept between 0 and 2; an empty list
  // keeps page 0.
  var visible=preview.Where(r=>errorsOnly.IsChecked!=true||r.Error.Length>0).ToList();page=Math.Clamp(page,0,Math.Max(0,(visible.Count-1)/300));
  grid.ItemsSource=visible.Skip(page*300).Take(300).ToList();
  // Rounds up: (650+299)/300 gives 3 pages, and at least 1 page is shown.
  pageInfo.Text=$"{visible.Count:N0} satır · Sayfa {page+1} / {Math.Max(1,(visible.Count+299)/300)}";
 }
 async Task EditSelected()
 {
  if(grid.SelectedItem is not ImportRow row)throw new InvalidOperationException("Önce önizlemeden düzeltilecek satırı seçin.");
  // Row counts the header as row 1, so row.Row-1 is the row's index in rows.
  var map=combos.Select(c=>c.SelectedIndex-1).ToArray();var source=rows[row.Row-1];
  var dialog=new FormWindow("Aktarım satırını düzelt · "+row.Row,650,750){Owner=this};
  dialog.Message.Text="Eşleştirilmiş alanları düzeltin. Barkod isteğe bağlıdır; yanlış veya tekrarlıysa boş bırakabilirsiniz. Değişiklik yalnızca önizlemede uygulanır.";
  var inputs=new Dictionary<int,TextBox>();
  // Only mapped fields get inputs. A mapped column beyond this row's length starts empty.
  for(var i=0;i<map.Length;i++)if(map[i]>=0)inputs[i]=dialog.Input(Tabular.Columns[i]+(i==1?" · isteğe bağlı":""),map[i]<source.Length?source[map[i]]:"",i==9);
  string[]? changed=null;
  dialog.OnSave=()=>
  {
   // values is widened to reach the highest mapped column and padded with empty strings. Then each
   // edited field overwrites its mapped cell.
   var values=new string[Math.Max(source.Length,map.Max()+1)];Array.Fill(values,"");source.CopyTo(values,0);foreach(var (i,box) in inputs)values[map[i]]=box.Text.Trim();
   // Validates the edited row on its own by previewing the header plus that row with the same map.
   var candidate=new List<string[]>{rows[0],values};var check=Tabular.Preview(candidate,map,db.ReadSettings().DefaultTax).Single();
   if(check.Error.Length>0)throw new InvalidOperationException(check.Error);
   // Skip(1) drops the header, so index 0 is Row 2 and index+2 excludes the edited row itself.
   // Matching compares trimmed cells in the barcode column.
   if(check.Product.Barcode.Length>0&&rows.Skip(1).Where((_,index)=>index+2!=row.Row).Any(r=>map[1]>=0&&map[1]<r.Length&&r[map[1]].Trim()==check.Product.Barcode))throw new InvalidOperationException("Bu barkod dosyada başka bir satırda da var. Doğru barkodu girin veya boş bırakın.");
   changed=values;return Task.CompletedTask;
  };
  if(dialog.ShowDialog()!=true)return;
  // changed is set only by a successful OnSave. The preview is rebuilt, then the same Row is
  // reselected if it is on the current page.
  rows[row.Row-1]=changed!;await Preview();
  grid.SelectedItem=grid.Items.Cast<ImportRow>().FirstOrDefault(r=>r.Row==row.Row);
 }
}
