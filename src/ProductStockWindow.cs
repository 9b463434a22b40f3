/*
 * Two WPF dialogs for a single product: one records a stock-only change (add, remove, or set to a
 * counted total) and the other deletes or archives the product. Each builds its fields in the
 * constructor and gives the save work to OnSave, which runs the Database call on the thread pool.
 * The removal dialog can open the stock dialog in set mode, then re-reads its state and asks for
 * confirmation again.
 */
using System.Windows;
using System.Windows.Controls;
namespace StokDepo;
public sealed class ProductStockWindow : FormWindow
{
    public StockChangeResult? Result { get; private set; }
    public ProductStockWindow(Database db, string productId, string mode = "add") : base("Ürün stok işlemi", 640,740)
    {
        // Throws before any control is built when the product is missing or archived, so callers
        // must catch around construction.
        var p = db.GetProduct(productId) ?? throw new InvalidOperationException("Ürün bulunamadı. Listeyi yenileyin.");
        if (p.Archived) throw new InvalidOperationException("Bu ürün arşivlenmiş.");
        Message.Text = "Yalnızca stok miktarı değişir; kasa veya müşteri borcu oluşmaz. Alış / satış kaydı için Alış / satış menüsünü kullanın.";
        Fields.Children.Add(Ui.Text(p.Name, 19, true));Fields.Children.Add(Ui.Text("Mevcut stok: " + p.StockText, 18, true));
        var modes = new[] { new KeyValuePair<string,string>("add","Stok ekle"), new KeyValuePair<string,string>("remove","Stok azalt"), new KeyValuePair<string,string>("set","Miktarı düzelt · sayım") };
        var operation = new ComboBox { ItemsSource = modes, DisplayMemberPath = "Value", SelectedValuePath = "Key", SelectedValue = mode };
        Field("Yapılacak işlem", operation);
        var quantity = Input("Miktar · " + p.Unit, mode == "set" ? N.Qty(p.Stock) : "");
        // Takes the element just before the quantity box as its label, which depends on Input
        // adding the label and then the box to Fields; the cost label below relies on the same
        // order.
        var quantityLabel = (TextBlock)Fields.Children[Fields.Children.IndexOf(quantity)-1];
        var hint = Ui.Note(""); Fields.Children.Add(hint);
        var date = Date("İşlem tarihi", DateTime.Today);
        var cost = Input("Stoğa eklenen ürünün birim maliyeti · TL / KDV hariç", N.Qty(p.Buy));
        var costLabel = (TextBlock)Fields.Children[Fields.Children.IndexOf(cost)-1];
        var reason = Input("İşlem nedeni · ör. ilk stok girişi, sayım farkı", "", true);
        // The preview goes into the root DockPanel just before its last child and is docked to the
        // bottom, so Content must be a DockPanel.
        var preview = Ui.Text("", 16, true);preview.Name="StockPreview";preview.Margin=new Thickness(0,8,0,10);DockPanel.SetDock(preview,Dock.Bottom);((DockPanel)Content).Children.Insert(((DockPanel)Content).Children.Count-1,preview);
        // Created once per window, so every save attempt from this dialog sends the same request
        // id.
        var requestId = N.Id();
        // Set mode starts from the current stock so the user edits a total; the other modes start
        // empty.
        void OperationChanged(object s,SelectionChangedEventArgs e) {quantity.Text=(string)operation.SelectedValue=="set"?N.Qty(p.Stock):"";UpdateForm();}
        void QuantityChanged(object s,TextChangedEventArgs e)=>UpdateForm();
        // Turns the entry into a signed change: add uses the value, remove its negative, set the
        // difference from stock; e.g. stock 15 and set 12 gives -3 and a preview of 12, while set
        // 20 gives +5. Cost is shown only for a positive change, and while the text doesn't parse
        // it stays visible only in add mode.
        void UpdateForm(){var selected=operation.SelectedValue?.ToString()??"add";quantityLabel.Text=(selected=="set"?"Elinizdeki gerçek toplam miktar":selected=="remove"?"Azaltılacak miktar":"Eklenecek miktar")+" · "+p.Unit;hint.Text=selected=="set"?"Yeni toplamı yazın. Örneğin stok 15 iken 12 yazarsanız 3 adetlik azalış kaydedilir. Sıfır yazılabilir.":"Mevcut stoğa eklenecek veya stoktan düşülecek miktarı yazın. 1,5 ve 1.5 kabul edilir.";bool show=selected=="add";try{decimal value=N.Parse(quantity.Text),delta=selected=="add"?value:selected=="remove"?-value:value-p.Stock;show=delta>0;preview.Text=value<0?"Miktar negatif olamaz.":p.Stock+delta<0?"Stok yetersiz; miktarı kontrol edin.":"İşlem sonrası stok: "+N.Qty(p.Stock+delta)+" "+p.Unit;}catch{preview.Text="Miktarı yazın; işlem sonrası stok burada görünecek.";}cost.Visibility=costLabel.Visibility=show?Visibility.Visible:Visibility.Collapsed;}
        operation.SelectionChanged += OperationChanged;quantity.TextChanged += QuantityChanged;UpdateForm();
        // Re-parses the inputs rather than using the preview; cost is sent only when stock grows
        // (add, or set above the stock read at open), otherwise 0.
        SaveButton.Content="Stok işlemini kaydet";OnSave=async()=>{var selected=operation.SelectedValue?.ToString()??"add";var value=N.Parse(quantity.Text);bool add=selected=="add"||(selected=="set"&&value>p.Stock);var request=new StockChangeRequest(requestId,p.Id,p.Revision,p.Stock,selected,value,add?N.Parse(cost.Text):0,date.SelectedDate ?? throw new InvalidOperationException("İşlem tarihi seçin."),reason.Text.Trim());Result=await Task.Run(()=>db.ChangeProductStock(request));};
    }
}
public sealed class ProductRemovalWindow : FormWindow
{
    public bool Changed { get; private set; }
    public string Outcome { get; private set; } = "";
    public ProductRemovalWindow(Database db, string productId) : base("Ürünü sil / arşivle",630,620)
    {
        Message.Text = "Stoğu bulunan ürün kaldırılamaz. Geçmiş işlemler ve kayıt tutarlılığı korunur.";
        ProductRemovalState state=db.ProductRemoval(productId);
        TextBlock name=Ui.Text("",20,true),status=Ui.Note("");Fields.Children.Add(name);Fields.Children.Add(status);
        // stock and confirm are declared first so the button handler and Refresh can refer to
        // them; after a successful stock change the state is reloaded.
        var actions=new WrapPanel();Fields.Children.Add(actions);Button stock=null!;CheckBox confirm=null!;stock=Ui.Button("Stok işlemlerini aç",(_,_)=>{try{var window=new ProductStockWindow(db,productId,"set"){Owner=this};if(window.ShowDialog()==true){Changed=true;Outcome=window.Result!.Message;Refresh();Message.Text=Outcome+" Kaldırma işlemi için ayrıca onay vermelisiniz.";}}catch(Exception ex){Message.Text=ex.Message;}});actions.Children.Add(stock);actions.Children.Add(Ui.Button("Hareket dökümünü aç",(_,_)=>new LedgerWindow(db,productId,state.Product.Name,true){Owner=this}.ShowDialog()));confirm=Check("",false);confirm.Content=new TextBlock{TextWrapping=TextWrapping.Wrap};confirm.Checked+=(_,_)=>SaveButton.IsEnabled=state.BlockReason.Length==0;confirm.Unchecked+=(_,_)=>SaveButton.IsEnabled=false;
        // Each refresh unticks the box and disables Save, so Save returns only when the box is
        // ticked again and no block reason exists; the stock button shows only while stock is
        // nonzero.
        void Refresh(){state=db.ProductRemoval(productId);name.Text=state.Product.Name+" · "+state.Product.StockText;status.Text=state.BlockReason.Length>0?state.BlockReason:state.HasHistory?"Ürünün geçmiş işlemleri var. Arşivlendiğinde aktif ürün listesinden kaldırılır; eski belgeler ve hareketler korunur.":"Ürün hiç işlem görmemiş ve stoğu sıfır. Onay verirseniz ürün kaydı silinir. Silme işlemi işlem geçmişine kaydedilir.";((TextBlock)confirm.Content).Text=state.HasHistory?"Ürünün arşivlenmesini onaylıyorum.":"Bu ürünün silinmesini onaylıyorum.";confirm.IsChecked=false;confirm.IsEnabled=state.BlockReason.Length==0;SaveButton.IsEnabled=false;SaveButton.Content=state.HasHistory?"Arşivle":"Ürünü sil";stock.Visibility=state.Product.Stock!=0m?Visibility.Visible:Visibility.Collapsed;}
        // Rechecks the last loaded state: products with history are archived, the rest deleted.
        Refresh();OnSave=async()=>{if(state.BlockReason.Length>0)throw new InvalidOperationException(state.BlockReason);if(confirm.IsChecked!=true)throw new InvalidOperationException("Devam etmek için onay kutusunu işaretleyin.");if(state.HasHistory)await Task.Run(()=>db.ArchiveProduct(state.Product));else await Task.Run(()=>db.DeleteUnusedProduct(state.Product));Changed=true;Outcome=state.HasHistory?"Ürün arşivlendi. Geçmiş işlemler korundu.":"İşlem görmemiş ürün silindi.";};
    }
}
