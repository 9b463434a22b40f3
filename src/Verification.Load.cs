/*
 * Runs a load-verification pass over a large database and the WPF UI. Each Verify method runs
 * queries or UI actions, checks the results against fixed expected counts and totals with
 * LoadCheck, and records elapsed milliseconds in the shared timings dictionary. Database work goes
 * through Timed or Task.Run so it leaves the calling thread. Tick records the largest gap between
 * its calls, and VerifyResponsiveness reports that gap. Private MainWindow and DocumentWindow
 * members are reached by reflection, so renaming them breaks these checks at run time.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
namespace StokDepo;
public static partial class Verification{
 private sealed partial class LoadScope{
  /// <summary>
  /// Fields shared by every check: db and root are the data under test and the output folder, and
  /// main is the window being driven. clock, lastTick and largestGap are used only by Tick and are
  /// read by VerifyResponsiveness.
  /// </summary>
  internal Database db=null!;internal string root="";internal MainWindow main=null!;internal Dictionary<string,double> timings=new();internal Stopwatch clock=null!;internal double largestGap,lastTick;
  // runs work on the thread pool and records its duration in ms
  internal async Task<T> Timed<T>(string key,Func<T> work){var sw=Stopwatch.StartNew();var result=await Task.Run(work);timings[key]=sw.Elapsed.TotalMilliseconds;return result;}
  internal async Task VerifySearches(){
   var barcode=await Timed("barcode_search_ms",()=>db.Products("YUK-49999",0,50,false));
   LoadCheck(barcode.Rows.Single().Stock==8m,"Yük testi doğrulaması başarısız");
   LoadCheck((await Timed("turkish_product_search_ms",()=>db.Products("cig urun 49999",0,50,false))).Rows.Single().Id==barcode.Rows[0].Id,"Yük testi doğrulaması başarısız");
   var first=await Timed("product_first_page_ms",()=>db.Products("",0,50,false));
   // Page index 999 with size 50 starts at row 49,950, so it is the last full page of 50,000 rows.
   // The check also requires the returned page number to equal 999.
   var last=await Timed("product_last_page_ms",()=>db.Products("",999,50,false));
   LoadCheck(first.Rows.Count==50&&last.Rows.Count==50&&last.Number==999,"Yük testi doğrulaması başarısız");
   var documents=await Timed("document_search_ms",()=>db.Documents("YUK-049999",0,50,"",false,null));
   LoadCheck(documents.Rows.Single().Lines.Count==2&&documents.Rows[0].Total==30m,"Yük testi doğrulaması başarısız");
   LoadCheck((await Timed("party_search_ms",()=>db.Parties("cig musteri 04999",0,50))).Rows.Single().Balance==299m,"Yük testi doğrulaması başarısız");
   LoadCheck((await Timed("cash_search_ms",()=>db.Cash("cig musteri 04999",0,50,"",null))).Rows.Single().Amount==1m,"Yük testi doğrulaması başarısız");
  }
  internal async Task VerifyInventory(){
   // The three costing methods must all give the same item count and the same total value.
   foreach(var method in new[]{"Ortalama","FIFO","LIFO"}){
    var values=await Timed("inventory_"+method+"_ms",()=>db.InventoryValues(method));
    LoadCheck(values.Count==50_000&&values.Values.Sum()==4_000_000m,"Yük testi doğrulaması başarısız");
   }
   var overview=await Timed("overview_ms",()=>db.Overview());
   LoadCheck(overview.Products==50_000L&&overview.Receivable==1_495_000m&&overview.Cash==5000m&&overview.Inventory==4_000_000m,"Yük testi doğrulaması başarısız");
  }
  internal async Task VerifyReports(){
   var filtered=await Timed("date_filtered_documents_ms",()=>db.Documents("",0,50,"",false,new RecordFilter(DateTime.Today,DateTime.Today,"sale","all")));
   LoadCheck(filtered.Count==50_000&&filtered.Rows.Count==50,"Yük testi doğrulaması başarısız");
   var report=await Timed("report_50000_sales_ms",()=>db.ListReport("Alış / satış","",new RecordFilter(DateTime.Today,DateTime.Today,"sale","all"),false));
   LoadCheck(report.Rows.Count==50_000&&report.Notes.Any(n=>n.Contains("1.500.000,00")),"Yük testi doğrulaması başarısız");
   // The header falls back to Headers when CsvHeaders is null, and the rows fall back the same
   // way. Reading the file back must give 50,001 rows: one header plus 50,000 data rows.
   var csv=Path.Combine(root,"50000-satis.csv");await Task.Run(()=>Tabular.Csv(csv,new[]{report.CsvHeaders??report.Headers}.Concat(report.CsvRows??report.Rows)));
   LoadCheck(Tabular.Read(csv).Count==50_001,"Yük testi doğrulaması başarısız");
   // Only an InvalidOperationException whose message mentions CSV counts as refused; any other
   // exception type propagates out of this method.
   var refused=false;try{await Task.Run(()=>db.ListReport("Alış / satış","",new RecordFilter(null,null,"","all"),true));}catch(InvalidOperationException error){refused=error.Message.Contains("CSV");}
   LoadCheck(refused,"");
   var ledger=await Timed("account_ledger_ms",()=>db.Ledger("party-04999",false,new RecordFilter(null,null,"","all"),0,50));
   LoadCheck(ledger.Page.Count==11&&ledger.Closing==299m,"Yük testi doğrulaması başarısız");
   var stock=await Timed("product_ledger_ms",()=>db.Ledger("prod-49999",true,new RecordFilter(null,null,"","all"),0,50));
   LoadCheck(stock.Closing==8m&&stock.Page.Count==3,"Yük testi doğrulaması başarısız");
  }
  internal async Task VerifyManyLots(){
   // Uses a separate database in its own subfolder, so the 30,000 raw lots never reach db.
   var lots=new Database(Path.Combine(root,"many-lots"),true,null,null);
   lots.Setup("Test","admin","Load406406!",null);
   var item=new Product{Name="Çok partili ürün",Buy=10m};lots.SaveProduct(item,null,0m);
   // All inserts share one transaction, which avoids a commit for each of the 30,000 rows.
   await Task.Run(()=>{using var c=lots.Open(false,null);using var transaction=c.BeginTransaction();
     for(var doc=0;doc<2;doc++)Database.Execute(c,"INSERT INTO documents(id,number,type,party_name,date,currency,rate,note,total,base_total,revision,search,created,updated)VALUES($i,$i,$t,'',$date,'TRY',10000,'',0,0,1,'',$now,$now)",transaction,("$i","lots-"+doc),("$t",doc==0?"stock-in":"stock-out"),("$date",N.Date(DateTime.Today)),("$now",DateTime.UtcNow.ToString("O")));
     // The command is prepared once, and only the position parameter changes on each run.
     // randomblob gives every line a new id.
     using var x=Database.Command(c,"INSERT INTO lines(id,document,position,product,name,unit,quantity,price,discount,tax,total)VALUES(lower(hex(randomblob(16))),$d,$n,$p,'Parti','Adet',10000,100000,0,0,1000)",transaction,("$d","lots-0"),("$n",0),("$p",item.Id));
     for(var i=0;i<30_000;i++){x.Parameters["$n"].Value=i;x.ExecuteNonQuery();}
     // 30,000 lots of quantity 10000 add up to 300,000,000. This outflow of 299,990,000 leaves
     // 10,000, exactly one lot, so FIFO must consume every lot but one before it values the rest.
     Database.Execute(c,"INSERT INTO lines(id,document,position,product,name,unit,quantity,price,discount,tax,total)VALUES(lower(hex(randomblob(16))),'lots-1',0,$p,'Çıkış','Adet',299990000,0,0,0,0)",transaction,("$p",item.Id));
     transaction.Commit();
   });
   var fifo=await Timed("fifo_30000_lots_ms",()=>lots.InventoryValues("FIFO"));
   LoadCheck(fifo[item.Id]==10m,"Yük testi doğrulaması başarısız");
  }
  internal async Task VerifyFullBackup(){
   var item=db.GetProduct("prod-00000");
   // An image and a draft are added before the fingerprint, so the backup must carry image bytes
   // and drafts as well.
   db.SaveProduct(item,[9,8,7,6],0m);
   db.SaveDraft(new Document{Note="Büyük arşiv taslağı"});
   var before=await Task.Run(()=>ArchiveFingerprint(db));
   var backup=Path.Combine(root,"buyuk-arsiv.stokyedek");
   // Returns true only because Timed needs a Func with a result.
   await Timed("full_backup_ms",()=>{db.Backup(backup,false);return true;});
   var restored=new Database(Path.Combine(root,"full-restore"),true,null,null);
   restored.Setup("Geçici işletme","admin","Load406406!",null);
   // This product exists only in the target before the restore, and it is the one the safety file
   // is later expected to hold.
   restored.SaveProduct(new Product{Name="Güvenlik yedeğinde kalacak"},null,0m);
   var safety=await Timed("full_restore_ms",()=>restored.Restore(backup));
   LoadCheck(File.Exists(safety),"Yük testi doğrulaması başarısız");
   var after=await Task.Run(()=>ArchiveFingerprint(restored));
   LoadCheck(before==after,"Yedekte kayıt içeriği değişti");
   // The admin login is done before the image is read back.
   restored.Login("admin","Load406406!");
   LoadCheck(restored.Image(item.ImageId).SequenceEqual(new byte[]{9,8,7,6}),"Yük testi doğrulaması başarısız");
   using var current=restored.Open(true,safety);
   LoadCheck(Convert.ToInt32(Database.Scalar(current,"SELECT COUNT(*) FROM products",null))==1,"Yük testi doğrulaması başarısız");
  }
  /// <summary>
  /// The signature matches EventHandler so it can be attached to a timer event. The gap grows when
  /// calls are delayed, and it is never reset here, so it covers the whole run.
  /// </summary>
  internal void Tick(object? sender,EventArgs e){
   var now=clock.Elapsed.TotalMilliseconds;
   largestGap=Math.Max(largestGap,now-lastTick);lastTick=now;
  }
  /// <summary>
  /// The private Navigate must return a Task; if the method is missing, the null-forgiving call
  /// throws.
  /// </summary>
  internal async Task Navigate(string title){await (Task)typeof(MainWindow).GetMethod("Navigate",BindingFlags.Instance|BindingFlags.NonPublic)!.Invoke(main,[title])!;}
  internal DataGrid Table()=>(DataGrid)typeof(MainWindow).GetField("table",BindingFlags.Instance|BindingFlags.NonPublic)!.GetValue(main)!;
  /// <summary>
  /// Renders at 96 DPI, so pixel size equals the window's truncated layout size. File.Create
  /// overwrites an earlier image with the same name.
  /// </summary>
  internal void Capture(Window w,string name){w.UpdateLayout();var target=new RenderTargetBitmap((int)w.ActualWidth,(int)w.ActualHeight,96,96,PixelFormats.Pbgra32);target.Render(w);var encoder=new PngBitmapEncoder();encoder.Frames.Add(BitmapFrame.Create(target));using var stream=File.Create(Path.Combine(root,name+".png"));encoder.Save(stream);}
  internal async Task VerifyProductSearchUi(){
   await Navigate("Ürünler");
   LoadCheck(Table().Items.Count==50,"Yük testi doğrulaması başarısız");
   var box=Descendants(main).OfType<TextBox>().Single(t=>t.Name=="ListSearch");
   var sw=Stopwatch.StartNew();
   box.Text="YUK-49999";
   // The measured time includes any delay between the text change and the table showing its single
   // match while enabled.
   await wait(()=>Table().IsEnabled&&Table().Items.Count==1);
   timings["ui_product_search_with_debounce_ms"]=sw.Elapsed.TotalMilliseconds;
   LoadCheck(((Product)Table().Items[0]).Id=="prod-49999","Yük testi doğrulaması başarısız");
   Capture(main,"urun-50000-arama");
  }
  internal async Task VerifyDocumentSearchUi(){
   await Navigate("Alış / satış");
   LoadCheck(Table().Items.Count==50,"Yük testi doğrulaması başarısız");
   Descendants(main).OfType<TextBox>().Single(t=>t.Name=="ListSearch").Text="YUK-049999";
   await wait(()=>Table().IsEnabled&&Table().Items.Count==1);
   LoadCheck(((Document)Table().Items[0]).Number=="YUK-049999","Yük testi doğrulaması başarısız");
   Capture(main,"satis-50000-arama");
  }
  internal async Task VerifyLargeDocumentUi(){
   // Long names padded with 100 'W' characters and Turkish letters stress column width and text
   // rendering. Ids prod-00000 to prod-00999 refer to seeded products.
   var document=new Document{Number="1000 KALEMLİ BELGE",Lines=Enumerable.Range(0,1000).Select(i=>new Line{ProductId=$"prod-{i:00000}",Name=$"Belge kalemi {i:0000} · Türkçe açıklama İĞÜŞÖÇ {new string('W',100)}",Unit="Adet",Quantity=1.5m,Price=12.5m,Tax=20}).ToList()};
   var window=new DocumentWindow(db,document,"sale"){Owner=main,Width=1140,Height=810};
   try{
    var timer=Stopwatch.StartNew();
    // The measured open time includes the fixed 100 ms delay.
    window.Show();await Task.Delay(100);window.UpdateLayout();
    timings["ui_document_1000_open_ms"]=timer.Elapsed.TotalMilliseconds;
    var grid=Descendants(window).OfType<DataGrid>().Single();
    // Fewer than 100 realized rows for 1000 items shows the rows are virtualized.
    LoadCheck(grid.Items.Count==1000&&Descendants(grid).OfType<DataGridRow>().Count()<100,"Görünmeyen tüm satırlar çiziliyor");
    grid.ScrollIntoView(grid.Items[999]);window.UpdateLayout();
    LoadCheck(grid.ItemContainerGenerator.ContainerFromItem(grid.Items[999])!=null,"Yük testi doğrulaması başarısız");
    Capture(window,"belge-1000-son-satir");
    ((TextBox)typeof(DocumentWindow).GetField("lineSearch",BindingFlags.Instance|BindingFlags.NonPublic)!.GetValue(window)!).Text="kalemi 0999";window.UpdateLayout();
    LoadCheck(grid.Items.Count==1&&((Line)grid.Items[0]).ProductId=="prod-00999","Yük testi doğrulaması başarısız");
    // 22500 matches 1000 lines × 1.5 × 12.5 = 18,750, plus 20 percent tax.
    var read=(Document)typeof(DocumentWindow).GetMethod("Read",BindingFlags.Instance|BindingFlags.NonPublic)!.Invoke(window,null)!;LoadCheck(read.Lines.Count==1000&&read.Total==22500,"Yük testi doğrulaması başarısız");
    Capture(window,"belge-1000-arama");
    // After shrinking the window, the Save button must lie fully inside it; Single throws unless
    // exactly one button reads Kaydet.
    window.Width=660;window.Height=510;await Task.Delay(80);window.UpdateLayout();
    var save=Descendants(window).OfType<Button>().Single(b=>b.Content?.ToString()=="Kaydet");
    var bounds=save.TranslatePoint(new Point(),window);
    LoadCheck(bounds.X>=0&&bounds.Y>=0&&bounds.X+save.ActualWidth<window.ActualWidth&&bounds.Y+save.ActualHeight<window.ActualHeight,"Yük testi doğrulaması başarısız");
    Capture(window,"belge-1000-kucuk-pencere");
   }finally{window.Close();}
  }
  internal async Task VerifyBulkPrices(){
   var timer=Stopwatch.StartNew();
   // Preview and apply are timed separately with one restarted stopwatch; the preview time is
   // stored after its count check passes.
   var preview=await Task.Run(()=>db.PreviewBulkPrices("Tüm ürünler","",[],null,10));
   LoadCheck(preview.Rows.Count==50_000,"Yük testi doğrulaması başarısız");
   timings["bulk_50000_preview_ms"]=timer.Elapsed.TotalMilliseconds;
   timer.Restart();
   var changed=await Task.Run(()=>db.ApplyBulkPrices(preview));
   timings["bulk_50000_apply_ms"]=timer.Elapsed.TotalMilliseconds;
   LoadCheck(changed==50_000,"Yük testi doğrulaması başarısız");
   using var c=db.Open(false,null);
   LoadCheck(Convert.ToInt64(Database.Scalar(c,"SELECT COUNT(*) FROM products WHERE archived=0 AND tax=100000",null))==50_000,"Yük testi doğrulaması başarısız");
  }
  internal async Task VerifyResponsiveness(){
   await Navigate("Özet");
   // The short delay gives Tick time to run after navigation before the gap is read.
   await Task.Delay(80);
   timings["ui_largest_tick_gap_ms"]=largestGap;
   LoadCheck(largestGap<1500,$"Arayüzde {largestGap:N0} ms duraklama");
  }
  /// <summary>
  /// Predicate that keeps every window except the main one.
  /// </summary>
  internal bool IsNotMain(Window w)=>w!=main;
 }
}
