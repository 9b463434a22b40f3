/*
 * Provides the WPF dialogs for editing products and customer/supplier accounts, the pickers that
 * select or create them, and the helpers that turn product photos into JPEG bytes and display
 * them. Product builds a FormWindow around a working record. Stock changes and removal run through
 * their own windows and are recorded apart from the form's save, so the form can be cancelled
 * after they have happened. Each OnSave copies the inputs into the record, asks before saving a
 * near-duplicate, and hands the record to the database on a background task. The pickers call back
 * into these forms when the user creates a new entry.
 */
using Microsoft.Win32;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace StokDepo;

public static class CatalogForms
{
public static bool Product(Window owner, Database db, Product? original, Action<string>? notify = null)
{
// New products take the default VAT rate from settings. Existing products start from
// original.Copy(), and every field read in OnSave is written onto that record.
var p = original?.Copy() ?? new Product { Tax = db.ReadSettings().DefaultTax };
var form = new FormWindow(original == null ? "Ürün ekle" : "Ürünü düzenle", 730, 790){Owner=owner};
form.Message.Text="Ürün bilgilerini bir kez girin; alış ve satışlarda otomatik gelsin.";
// These track effects that child windows commit on their own. At the end they decide the return
// value and the notification, even when the form itself is cancelled.
var stockChanged=false; bool removed=false; string outcome="";
if(original!=null){
var current=Ui.Text("",19,true);
var currentPanel=new StackPanel();
currentPanel.Children.Add(current);
var hint=Ui.Note("Miktarı aşağıdaki düğmelerle değiştirin. Stok işlemleri ayrı kaydedilir; Vazgeç düğmesi kaydedilen stok işlemini geri almaz.");
currentPanel.Children.Add(hint);
// Reloads the stored product to show the current stock and keep p.Stock in step with it. If the
// product can no longer be found, the label and p.Stock stay as they were.
void Refresh(){var fresh=db.GetProduct(p.Id);if(fresh!=null){p.Stock=fresh.Stock;current.Text="Mevcut stok: "+fresh.StockText;}}
Refresh();
var actions=new WrapPanel();
currentPanel.Children.Add(actions);
// Each mode opens ProductStockWindow. Only a dialog result of true marks stockChanged, keeps the
// window's message as the outcome and refreshes the stock line.
foreach(var (mode,label) in new[]{("add","Stok ekle"),("remove","Stok azalt"),("set","Miktarı düzelt")})
 actions.Children.Add(Ui.Button(label,(_,_)=>{try{var w=new ProductStockWindow(db,p.Id,mode){Owner=form};if(w.ShowDialog()==true){stockChanged=true;outcome=w.Result.Message;Refresh();hint.Text=outcome+" Stok işlemi kaydedildi.";}}catch(Exception ex){form.Message.Text=ex.Message;}}));
var stockState=Ui.Card(currentPanel);stockState.Padding=new Thickness(14);stockState.Margin=new Thickness(0,0,0,12);
form.Fields.Children.Add(stockState);
// After removal, the product is read again. If it is gone or archived, the edit form closes
// without running OnSave. Otherwise the removal only changed stock and is treated like a stock
// action.
var remove=Ui.Button("Sil",(_,_)=>{try{
 var w=new ProductRemovalWindow(db,p.Id){Owner=form};
 w.ShowDialog();
 if(w.Changed){
  outcome=w.Outcome;
  var fresh=db.GetProduct(p.Id);
  removed=fresh==null||fresh.Archived;
  if(removed){form.Close();}else{stockChanged=true;Refresh();hint.Text=outcome;}
 }
}catch(Exception ex){form.Message.Text=ex.Message;}},false);
// Only admin sessions can use removal. ShowOnDisabled lets the tooltip still explain the admin
// requirement while the button is disabled.
remove.IsEnabled=db.Session.Admin;
remove.ToolTip=remove.IsEnabled?"Silme / arşivleme koşullarını kontrol et. Kaydedilmemiş ürün değişiklikleri uygulanmaz.":"Ürün silme ve arşivleme için yönetici hesabı gerekir.";
ToolTipService.SetShowOnDisabled(remove,true);
form.Actions.Children.Add(remove);
}
// photo stays null until a new file is chosen; the preview starts from the stored image for
// p.ImageId.
var picture=new Image{Width=90,Height=90,Stretch=Stretch.Uniform};SetImage(picture,db.Image(p.ImageId));var photoRow=new WrapPanel();photoRow.Children.Add(picture);byte[]? photo=null;
photoRow.Children.Add(Ui.Button("Fotoğraf seç",(_,_)=>{var d=new OpenFileDialog{Filter="Fotoğraflar|*.jpg;*.jpeg;*.png;*.bmp",Title="Ürün fotoğrafı"};if(d.ShowDialog(form)==true)try{photo=NormalizePhoto(d.FileName);SetImage(picture,photo);}catch(Exception ex){Ui.Error(form,ex);}}));
// Clears both the pending photo and p.ImageId, so the save receives no image reference and no new
// photo bytes.
photoRow.Children.Add(Ui.Button("Fotoğrafı kaldır",(_,_)=>{photo=null;p.ImageId=null;picture.Source=null;}));form.Fields.Children.Add(photoRow);
var code=form.Input("Ürün kodu · boşsa otomatik oluşturulur",p.Code);var brand=form.Input("Marka · isteğe bağlı",p.Brand);var model=form.Input("Model / ayırt edici bilgi · isteğe bağlı",p.Model);
// Collapses an input and also the TextBlock directly before it in Fields. The index>0 check avoids
// reading before the first child.
var settings=db.ReadSettings();void ShowOptional(FrameworkElement input){int index=form.Fields.Children.IndexOf(input);input.Visibility=Visibility.Collapsed;if(index>0&&form.Fields.Children[index-1] is TextBlock label)label.Visibility=Visibility.Collapsed;}
var tracking=form.Select("Ürün takibi",new[]{"Yok","Lot","Seri"},p.Tracking);
var expiry=form.Check("Son kullanma tarihini takip et",p.TrackExpiry);
var shelf=form.Input("Varsayılan raf · isteğe bağlı",p.Shelf);
// Optional fields are hidden only when their feature is off and the product has no value for them,
// so existing data stays visible. Hidden inputs are still read on save.
if(!settings.AdvancedProducts&&p.Brand.Length==0&&p.Model.Length==0){ShowOptional(brand);ShowOptional(model);}
if(!settings.Tracking&&p.Tracking=="Yok"&&!p.TrackExpiry){ShowOptional(tracking);expiry.Visibility=Visibility.Collapsed;}
if(!settings.Warehouses&&p.Shelf.Length==0)ShowOptional(shelf);
var name=form.Input("Ürün / hizmet adı",p.Name);
var barcode=form.Input("Barkod / ürün kodu · isteğe bağlı",p.Barcode);
// Enter in the barcode box is consumed and moves focus to the next field.
barcode.PreviewKeyDown+=(_,e)=>{if(e.Key==Key.Enter){e.Handled=true;barcode.MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));}};
var category=form.Select("Kategori · yeni ad da yazabilirsiniz",db.List("category"),p.Category,true);var unit=form.Select("Birim · takım, set gibi yeni birim yazabilirsiniz",db.List("unit"),p.Unit,true);
var buy=form.Input("Alış birim fiyatı · TL / KDV hariç",N.Qty(p.Buy));var sell=form.Input("Satış birim fiyatı · TL / KDV hariç",N.Qty(p.Sell));var tax=form.Input("KDV oranı (%) · gerektiğinde işlemde değiştirilebilir",N.Qty(p.Tax));
var priceEntry=new ProductPriceEntry(form,buy,sell,tax,settings.ProductTaxEntry);
var critical=form.Input("Kritik stok sınırı",N.Qty(p.Critical));var lead=form.Input("Tedarik süresi (gün)",p.LeadDays.ToString());
// Opening stock exists only for new products. A null or blank entry is saved as quantity 0.
var opening=original==null?form.Input("Başlangıç stoğu · isteğe bağlı","0"):null;
// If the stored supplier id no longer resolves to a party, the button falls back to a generic
// label.
var supplier=new Button{Content="Tedarikçi seç · isteğe bağlı"};if(p.SupplierId.Length>0)supplier.Content=db.GetParty(p.SupplierId)?.Name??"Tedarikçi seç";
supplier.Click+=(_,_)=>{var party=PickParty(form,db);if(party!=null){p.SupplierId=party.Id;supplier.Content=party.Name;}};var supplierRow=new WrapPanel();supplierRow.Children.Add(supplier);supplierRow.Children.Add(Ui.Button("Seçimi temizle",(_,_)=>{p.SupplierId="";supplier.Content="Tedarikçi seç · isteğe bağlı";}));form.Field("Tedarikçi",supplierRow);
// For new products, this searches existing products by the typed name and filters them in the
// picker with N.Fold on both sides. If editing the chosen product returns true, this form closes
// without creating a second product.
if(original==null)form.Fields.Children.Add(Ui.Button("Aynı adlı mevcut ürünü aç",(_,_)=>{try{var found=db.SimilarProducts(name.Text,"");if(found.Count==0){form.Message.Text="Bu adla kayıt bulunamadı. Ürün adını girip tekrar deneyin.";return;}var choices=new Picker<Product>(form,"Mevcut ürünü seç",(q,_)=>Task.FromResult(new Page<Product>(found.Where(x=>N.Fold(x.Identity).Contains(N.Fold(q))).ToList(),found.Count,0,50)),new (string Title,string Path,double Width)[]{("Ürün / marka / model","Identity",-2),("Barkod","Barcode",150)},null,true).Pick();if(choices!=null&&Product(form,db,choices)){stockChanged=true;outcome="Mevcut ürün güncellendi; ikinci ürün oluşturulmadı.";form.Close();}}catch(Exception ex){form.Message.Text=ex.Message;}}));
var note=form.Input("Açıklama",p.Note,true);
// The duplicate check runs after the name fields are copied into p but before the barcode and the
// later fields. Declining throws, which leaves those later fields unchanged in p and skips
// SaveProduct.
form.OnSave=async()=>{p.Code=code.Text.Trim();p.Brand=brand.Text.Trim();p.Model=model.Text.Trim();p.Tracking=tracking.Text;p.TrackExpiry=expiry.IsChecked==true;p.Shelf=shelf.Text.Trim();p.Name=name.Text.Trim();var similar=await Task.Run(()=>db.SimilarProducts(p.Name,p.Id));if(similar.Count>0&&!Ui.Confirm(form,"Aynı adlı ürün var: "+string.Join("; ",similar.Take(3).Select(x=>x.Identity))+". Ayrı bir ürün oluşturmak / kaydetmek istiyor musunuz? Hayır derseniz kayıt yapılmaz; Ürün seç ile mevcut kaydı kullanabilirsiniz."))throw new InvalidOperationException("Kayıt yapılmadı. Mevcut ürünü kullanabilir veya marka/modelle ayırt edebilirsiniz.");p.Barcode=barcode.Text.Trim();p.Category=category.Text.Trim();p.Unit=unit.Text.Trim();
 p.Buy=priceEntry.ReadBuy();p.Sell=priceEntry.ReadSell();
 // Parsing failures throw before SaveProduct is called. The lead time must be a whole number of
 // days.
 p.Tax=N.Percent(tax.Text,"KDV");p.Critical=N.Parse(critical.Text);if(!int.TryParse(lead.Text,out int leadDays))throw new InvalidOperationException("Tedarik süresini tam gün olarak yazın.");p.LeadDays=leadDays;p.Note=note.Text;decimal qty=opening==null||string.IsNullOrWhiteSpace(opening.Text)?0:N.Parse(opening.Text);await Task.Run(()=>db.SaveProduct(p,photo,qty));};
// The method returns true if the form saved, stock changed or the product was removed. For
// example, a stock change followed by Vazgeç gives ok=false and stockChanged=true, so notify
// receives the stock outcome and the method returns true.
var ok=form.ShowDialog()==true;if((ok||stockChanged||removed)&&notify!=null)notify(removed?outcome:(ok?"Ürün bilgileri kaydedildi.":outcome));return ok||stockChanged||removed;
}
public static bool Party(Window owner, Database db, Party? original)
{
var p=original?.Copy()??new Party();var form=new FormWindow(original==null?"Müşteri / tedarikçi ekle":"Hesabı düzenle",720,740){Owner=owner};
form.Message.Text="Bu alan kendi işletmeniz için değil, alışveriş yaptığınız kişi ve firmalar içindir.";
var name=form.Input("Ad soyad / firma adı",p.Name);var kind=form.Select("Hesap türü",new[]{"Müşteri","Tedarikçi","Müşteri ve tedarikçi"},p.Kind);
var contact=form.Input("İlgili kişi",p.Contact);var phone=form.Input("Telefon",p.Phone);var email=form.Input("E-posta",p.Email);
var address=form.Input("Adres",p.Address,true);var note=form.Input("Notlar",p.Note,true);
// Reads p's current fields, so it has to be called only after OnSave has copied the inputs.
List<Party> Similar() => db.SimilarParties(p.Name,p.Phone,p.Id);
// Only the name is trimmed. The other contact fields are stored exactly as typed.
form.OnSave=async()=>{p.Name=name.Text.Trim();p.Kind=kind.Text;p.Contact=contact.Text;p.Phone=phone.Text;p.Email=email.Text;p.Address=address.Text;p.Note=note.Text;var similar=await Task.Run(Similar);if(similar.Count>0&&!Ui.Confirm(form,"Benzer ad veya telefonla kayıt var: "+string.Join("; ",similar.Take(3).Select(x=>x.Name+" "+x.Phone))+". Ayrı bir hesap olarak kaydedilsin mi?"))throw new InvalidOperationException("Hesap kaydedilmedi. Mevcut hesabı seçebilirsiniz.");await Task.Run(()=>db.SaveParty(p));};return form.ShowDialog()==true;
}
/// <summary>
/// Loads pages of 50 products on a background task. Creating a product from the picker is allowed
/// only when the session can write and the trial is active.
/// </summary>
public static Product? PickProduct(Window owner, Database db) =>
 new Picker<Product>(owner,"Ürün seç",async(q,p)=>await Task.Run(()=>db.Products(q,p,50,false)),
 new (string Title,string Path,double Width)[]{("Ürün kodu","Code",115),("Ürün / marka / model","Identity",-2),("Barkod","Barcode",140),("Stok","StockText",110),("Fiyat","PriceText",130)},w=>Product(w,db,null),canCreate:db.Session.CanWrite&&db.Trial.Active).Pick();
public static Party? PickParty(Window owner, Database db) =>
 new Picker<Party>(owner,"Müşteri / tedarikçi seç",async(q,p)=>await Task.Run(()=>db.Parties(q,p,50)),
 new (string Title,string Path,double Width)[]{("Ad / firma","Name",-2),("Telefon","Phone",140),("Borç / alacak","BalanceText",190)},w=>Party(w,db,null),canCreate:db.Session.CanWrite&&db.Trial.Active).Pick();
/// <summary>
/// Rejects files over 20 MB and reads the frame size first. The longer side is then limited to 1000
/// pixels while the aspect ratio is kept; for example, 4000×3000 decodes at 1000×750. The image is
/// drawn over white, so transparent areas become white in the JPEG.
/// </summary>
public static byte[] NormalizePhoto(string path)
{
if(new FileInfo(path).Length>20*1024*1024)throw new InvalidOperationException("Fotoğraf en fazla 20 MB olabilir.");
var decoded=new BitmapImage();
using(var input=File.OpenRead(path)){
 var metadataDecoder=BitmapDecoder.Create(input,BitmapCreateOptions.DelayCreation,BitmapCacheOption.None);
 var metadataFrame=metadataDecoder.Frames[0];
 int width=metadataFrame.PixelWidth,height=metadataFrame.PixelHeight;
 // The metadata decoder has already read from the stream, so it is rewound before the full decode.
 input.Position=0;
 decoded.BeginInit();
 // OnLoad loads the pixels during EndInit, before the using block disposes the file stream.
 decoded.CacheOption=BitmapCacheOption.OnLoad;
 if(Math.Max(width,height)>1000){if(width>=height)decoded.DecodePixelWidth=1000;else decoded.DecodePixelHeight=1000;}
 decoded.StreamSource=input;decoded.EndInit();
}
// Freezing makes the bitmap read-only and lets it be shared across threads.
decoded.Freeze();
var visual=new DrawingVisual();
using(var dc=visual.RenderOpen()){dc.DrawRectangle(Brushes.White,null,new Rect(0,0,decoded.PixelWidth,decoded.PixelHeight));dc.DrawImage(decoded,new Rect(0,0,decoded.PixelWidth,decoded.PixelHeight));}
// At 96 DPI the pixel size equals the drawing size, so the rectangles above cover the whole
// target.
var bitmap=new RenderTargetBitmap(decoded.PixelWidth,decoded.PixelHeight,96,96,PixelFormats.Pbgra32);
bitmap.Render(visual);
var encoder=new JpegBitmapEncoder{QualityLevel=85};encoder.Frames.Add(BitmapFrame.Create(bitmap));using var output=new MemoryStream();encoder.Save(output);return output.ToArray();
}
public static void SetImage(Image image, byte[]? data)
{
if(data==null){image.Source=null;return;}
// OnLoad lets the MemoryStream be disposed right after EndInit. A null array clears the image
// instead.
using var stream=new MemoryStream(data);var bitmap=new BitmapImage();bitmap.BeginInit();bitmap.CacheOption=BitmapCacheOption.OnLoad;bitmap.StreamSource=stream;bitmap.EndInit();bitmap.Freeze();image.Source=bitmap;
}
public static ImageSource? Thumbnail(byte[]? data)
{
if(data==null)return null;
// Decodes at a width of 64 pixels, which keeps memory use low for list thumbnails.
using var stream=new MemoryStream(data);var bitmap=new BitmapImage();bitmap.BeginInit();bitmap.CacheOption=BitmapCacheOption.OnLoad;bitmap.DecodePixelWidth=64;bitmap.StreamSource=stream;bitmap.EndInit();bitmap.Freeze();return bitmap;
}
public static void ShowImage(Window owner, byte[]? data)
{
// A product without a photo gets a message box instead of an empty window.
if(data==null){MessageBox.Show(owner,"Bu ürüne henüz fotoğraf eklenmemiş.","Ürün fotoğrafı");return;}
var w=new Window{Owner=owner};Ui.Size(w,"Ürün fotoğrafı",700,650);var image=new Image{Margin=new Thickness(20),Stretch=Stretch.Uniform};SetImage(image,data);w.Content=image;w.ShowDialog();
}
}
