/*
 * Runs a quick point-of-sale basket. Barcode scans and product picks fill a sale Document, and a
 * copy is saved as a draft after every change. Completing the sale saves it with a settlement to
 * the chosen money account. Every UI action is chained onto the single pending task, so scans and
 * edits run one after another, and saving, holding and closing await that chain first. The sold,
 * allowClose and closing flags decide whether a close goes through, is deferred while a draft is
 * stored, or is ignored.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
namespace StokDepo; public sealed class QuickSaleWindow:FormWindow { private readonly Database db; private Document sale=new(){Note="Hızlı satış"}; private readonly DataGrid grid; private readonly TextBlock total=Ui.Text("",27,true); private readonly TextBox scan=new(){FontSize=20,MinHeight=45}; private readonly TextBox tender;private readonly ComboBox account;private readonly Button party; private Task pending=Task.CompletedTask; private bool sold; private bool allowClose; private bool closing; public Document? Saved {get;private set;} public QuickSaleWindow(Database database):base("Hızlı satış",1030,800){db=database;Message.Text="Barkodu okutun veya ürün seçin. Aynı ürün tekrar okutulunca miktarı artar. Stok ve tahsilat Satışı tamamla düğmesinde birlikte kaydedilir.";Field("Barkod okut · Enter ile ekle",scan);WrapPanel tools=new();Fields.Children.Add(tools);tools.Children.Add(Ui.Button("Ürün seç",(_,_)=>Queue(async()=>{Product? p=CatalogForms.PickProduct(this,db);if(p!=null)await Add(p);})));party=Ui.Button("Peşin · müşteri seçilmedi",(_,_)=>Queue(async()=>{Party? p=CatalogForms.PickParty(this,db);if(p!=null){sale.PartyId=p.Id;sale.PartyName=p.Name;party.Content=p.Name;await Changed();}}));tools.Children.Add(party); grid=Ui.Grid(("Ürün","Name",-2),("Miktar","Quantity",95),("Birim","Unit",80),("Birim fiyat","Price",120),("Fiyat KDV","TaxMode",105),("KDV %","Tax",80),("Tutar","TotalText",130));grid.Height=280;Fields.Children.Add(grid);tools.Children.Add(Ui.Button("Miktar değiştir",(_,_)=>Queue(async()=>{Line item=grid.SelectedItem as Line??throw new InvalidOperationException("Önce sepetteki ürünü seçin.");string? answer=Ui.Ask(this,"Satış miktarı","Miktar · "+item.Unit,N.Qty(item.Quantity));if(answer!=null){decimal quantity=N.Parse(answer);N.Q(quantity);if(quantity<=0||(item.Serial.Length>0&&quantity!=1))throw new InvalidOperationException("Pozitif miktar girin. Seri takipli üründe miktar 1 olmalı.");item.Quantity=quantity;await Changed();}})));
tools.Children.Add(Ui.Button("Fiyat değiştir",(_,_)=>Queue(EditPrice)));
// Double-clicking a basket line queues the same price editor as the button.
grid.MouseDoubleClick+=(_,_)=>{if(grid.SelectedItem is Line)Queue(EditPrice);};
tools.Children.Add(Ui.Button("Sepetten kaldır",(_,_)=>Queue(async()=>{if(grid.SelectedItem is Line item){sale.Lines.Remove(item);await Changed();}else Message.Text="Önce sepetteki ürünü seçin.";})));tools.Children.Add(GridPreferences.Attach(db,"quick-sale",grid,this));Fields.Children.Add(total);account=new(){ItemsSource=db.MoneyAccounts(),DisplayMemberPath="Name",SelectedValuePath="Id",SelectedValue="cash"};Field("Tahsilat hesabı · nakit / banka / kart",account);tender=Input("Alınan nakit · para üstü hesabı için; boşsa tam tutar");tender.TextChanged+=(_,_)=>Refresh();account.SelectionChanged+=(_,_)=>Refresh();SaveButton.Content="Satışı tamamla";Actions.Children.Add(Ui.Button("Satışı beklet",async(_,_)=>
{if(Busy||closing)return;
// Setting closing and disabling both panels stops Queue and the scan handler from chaining new
// work while the draft is written.
closing=true;Fields.IsEnabled=false;Actions.IsEnabled=false;
// Awaiting pending first puts lines from scans still in flight into the held draft, and allowClose
// lets the Closing handler pass.
try{await pending;await Task.Run(()=>db.SaveDraft(sale.Copy()));allowClose=true;Close();}
catch(Exception ex){Message.Text=ex.Message;}
finally{closing=false;Fields.IsEnabled=true;Actions.IsEnabled=true;}
},false));
// Awaiting pending counts lines from scans that are still being added before the empty-basket
// check.
OnSave=async()=>{await pending;if(sale.Lines.Count==0)throw new InvalidOperationException("Önce barkod okutun veya ürün ekleyin.");
MoneyAccount account=this.account.SelectedItem as MoneyAccount??throw new InvalidOperationException("Tahsilat hesabı seçin.");
// The tender check applies only to the "Nakit" account kind. A blank field means the exact amount,
// so with a total of 150, a tender of 100 throws and 200 passes.
if(account.Kind=="Nakit"&&!string.IsNullOrWhiteSpace(tender.Text)&&N.Parse(tender.Text)<sale.Total)throw new InvalidOperationException("Alınan nakit toplamdan az. Kısmi tahsilat için Alış / satış ekranını kullanın.");
sale.Payment=new Settlement{Enabled=true,AccountId=account.Id};sale.Date=DateTime.Today;
// The window's sale becomes the saved copy, and sold lets Closing return without storing a draft.
Document copy=sale.Copy();await Task.Run(()=>db.SaveDocument(copy));sale=copy;Saved=copy;sold=true;
};
// The box is cleared at once so the next code can be typed while this lookup waits its turn in the
// chain.
scan.KeyDown+=(_,e)=>{if(e.Key!=Key.Enter)return;e.Handled=true;if(Busy||closing)return;string code=scan.Text.Trim();scan.Clear();Task previous=pending;pending=ScanAfter(previous,code);};
Closing+=async(_,e)=>{
if(sold||allowClose)return;
// The close is always cancelled before any await, because the event arguments are read when the
// handler yields.
e.Cancel=true;
if(Busy||closing)return;
closing=true;Fields.IsEnabled=false;Actions.IsEnabled=false;
// An empty basket stores no draft. Close is posted through the dispatcher, and allowClose lets
// that second close pass.
try{await pending;if(sale.Lines.Count>0)await Task.Run(()=>db.SaveDraft(sale.Copy()));allowClose=true;_=Dispatcher.BeginInvoke(Close);}
catch(Exception ex){Message.Text="Sepet saklanamadı: "+ex.Message;closing=false;Fields.IsEnabled=true;Actions.IsEnabled=true;}
};
// Without write permission or an active trial, input and saving stay disabled for the window's
// life.
Loaded+=(_,_)=>{Refresh();if(db.Session?.CanWrite!=true||!db.Trial.Active){Fields.IsEnabled=false;SaveButton.IsEnabled=false;Message.Text="Yeni satış için işlem yetkisi ve etkin kullanım süresi gerekir. Mevcut kayıtlarınıza Alış / satış bölümünden ulaşabilirsiniz.";}else scan.Focus();};
}
/// <summary>
/// Clicks made while busy or closing are dropped rather than queued.
/// </summary>
private void Queue(Func<Task> action){if(Busy||closing)return;Task previous=pending;pending=After(previous,action);}
/// <summary>
/// A missing selection throws inside the chain, where After shows the text. The basket is saved
/// only when the dialog returns true.
/// </summary>
private async Task EditPrice() {Line line=grid.SelectedItem as Line??throw new InvalidOperationException("Önce sepetteki ürünü seçin, sonra Fiyat değiştir düğmesine basın.");var window=new FormWindow("Satış fiyatını değiştir",540,440){Owner=this};window.Message.Text=line.Name+" · Yalnızca bu satış değişir; ürün kartındaki fiyat korunur.";TextBox price=window.Input("Birim fiyat · TL",N.Qty(line.Price));CheckBox included=window.Check("Bu fiyat KDV dahil",line.TaxIncluded);window.Fields.Children.Add(Ui.Note("KDV oranı: %"+N.Qty(line.Tax)+". Aynı ürün tekrar okutulursa ürün kartındaki güncel fiyatla ayrı satır açılabilir."));window.OnSave=()=>{QuickBasket.ChangePrice(sale,line,N.Parse(price.Text),included.IsChecked==true);return Task.CompletedTask;};if(window.ShowDialog()==true)await Changed();}
/// <summary>
/// Yielding first makes the caller store this task in pending before the action runs. Errors are
/// shown, not rethrown, so one failure does not block later actions.
/// </summary>
private async Task After(Task previous,Func<Task> action){await Task.Yield();try{await previous;await action();}catch(Exception ex){Message.Text=ex.Message;}}
private async Task ScanAfter(Task previous,string code){await Task.Yield();try{await previous;if(code.Length==0)return;Product? product=await Task.Run(()=>db.ProductByBarcode(code));if(product==null)throw new InvalidOperationException("Bu barkod kayıtlı değil. Ürünler bölümünde ürüne barkod ekleyin veya Ürün seç düğmesini kullanın.");await Add(product);}catch(Exception ex){Message.Text=ex.Message;}}
private async Task Add(Product p) {
// A stock location is required for tracked, expiry-tracked or warehouse setups, and cancelling the
// picker adds nothing. Up to 5000 bins load once and are paged 50 at a time, so page 2 shows rows
// 100–149.
StockBin? bin=null;if(p.Tracking!="Yok"||p.TrackExpiry||db.ReadSettings().Warehouses)bin=new Picker<StockBin>(this,"Satılacak stok konumu",async(q,page)=>{var rows=await Task.Run(()=>db.StockBins(p.Id,"",q,5000));return new Page<StockBin>(rows.Skip(page*50).Take(50).ToList(),rows.Count,page,50);},new (string,string,double)[]{("Konum","Label",-1),("SKT","ExpiryText",110)},null,true).Pick();if((p.Tracking!="Yok"||p.TrackExpiry||db.ReadSettings().Warehouses)&&bin==null)return;QuickBasket.Add(sale,p,bin);await Changed();scan.Focus();}
private async Task Changed(){Refresh();Document copy=sale.Copy();await Task.Run(()=>db.SaveDraft(copy));Message.Text="Sepet taslak olarak saklandı. Satışı tamamlayana kadar stok değişmez.";}
/// <summary>
/// A fresh list makes the grid redraw. Change is max(0, tender − total), so 200 against 150.80
/// gives 49.20, and an unparsable tender only sets a message.
/// </summary>
private void Refresh(){grid.ItemsSource=sale.Lines.ToList();total.Text="TOPLAM  "+N.Money(sale.Total,"TRY");if(tender==null)return;try{if(account.SelectedItem is MoneyAccount selected&&selected.Kind=="Nakit"&&!string.IsNullOrWhiteSpace(tender.Text))total.Text+="   ·   Para üstü: "+N.Money(Math.Max(0,N.Parse(tender.Text)-sale.Total),"TRY");}catch{Message.Text="Alınan nakit alanına geçerli bir tutar yazın.";}}
}
