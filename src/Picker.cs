/*
 * Provides a modal search-and-pick dialog over paged records, an application settings model, and
 * checks for company logo images. In Picker, typing restarts a 220 ms timer. When the timer ticks,
 * it calls Load with the current search text and page. A generation counter makes each load apply
 * its result only while it is still the newest request. CompanyLogo.Normalize turns an uploaded
 * PNG or JPEG into bounded PNG bytes, and Decode turns stored bytes into a frozen bitmap.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using System.Text.Json.Serialization;

namespace StokDepo;

/// <summary>
/// Load and the Closed handler both increment generation, so a result whose captured number no
/// longer matches it is dropped. page is zero-based.
/// </summary>
public sealed class Picker<T>:Window where T:class{readonly Func<string,int,Task<Page<T>>> load;readonly DataGrid grid;int page;long generation;public T? Selected;readonly TextBox find=new();readonly TextBlock status=Ui.Note("");readonly DispatcherTimer timer=new(){Interval=TimeSpan.FromMilliseconds(220)};
/// <summary>
/// The create callback returns true when a record was added; the search is then cleared and page 0
/// reloaded. canCreate only disables the button. Previous clamps at 0, but Next increments with no
/// bound, and Load then adopts the page number the loader returns.
/// </summary>
public Picker(Window owner,string title,Func<string,int,Task<Page<T>>> loader,(string Title,string Path,double Width)[]columns,Func<Window,bool>? create=null,bool canCreate=true){Owner=owner;load=loader;Ui.Size(this,title,900,640);var root=new DockPanel{Margin=new Thickness(24)};Content=root;var top=new StackPanel();top.Children.Add(Ui.Text(title,24,true));top.Children.Add(Ui.Note("Ad veya barkod yazın, listeden seçin."));top.Children.Add(find);DockPanel.SetDock(top,Dock.Top);root.Children.Add(top);var actions=new WrapPanel{Margin=new Thickness(0,14,0,0)};if(create!=null){var createButton=Ui.Button(typeof(T)==typeof(Product)?"+ Yeni ürün":"+ Yeni hesap",async(_,_)=>{try{if(create(this)){find.Text="";page=0;await Load();status.Text="Kayıt eklendi. Adıyla arayıp seçin; açık belgeniz korunuyor.";}}catch(Exception e){Ui.Error(this,e);}});createButton.IsEnabled=canCreate;actions.Children.Add(createButton);}actions.Children.Add(Ui.Button("Seç",(_,_)=>Choose(),true));actions.Children.Add(Ui.Button("‹ Önceki",async(_,_)=>{page=Math.Max(0,page-1);await Load();}));actions.Children.Add(Ui.Button("Sonraki ›",async(_,_)=>{page++;await Load();}));actions.Children.Add(Ui.Button("Kapat",(_,_)=>Close()));actions.Children.Add(status);DockPanel.SetDock(actions,Dock.Bottom);root.Children.Add(actions);grid=Ui.Grid(columns);grid.Margin=new Thickness(0,16,0,0);root.Children.Add(grid);grid.MouseDoubleClick+=(_,_)=>Choose();grid.PreviewKeyDown+=(_,e)=>{if(e.Key==Key.Enter){e.Handled=true;Choose();}};find.TextChanged+=(_,_)=>{page=0;timer.Stop();timer.Start();};timer.Tick+=async(_,_)=>{timer.Stop();await Load();};Loaded+=async(_,_)=>{find.Focus();await Load();};Closed+=(_,_)=>{generation++;timer.Stop();};}
/// <summary>
/// Setting DialogResult to true closes the dialog, and Pick then returns Selected.
/// </summary>
void Choose(){if(grid.SelectedItem is T row){Selected=row;DialogResult=true;}else status.Text="Önce listeden bir kayda tıklayın. Liste boşsa aramayı temizleyin veya ilgili menüden kayıt ekleyin.";}
/// <summary>
/// Example: if typing "a" starts load 1 and "ab" starts load 2 before load 1 finishes, generation
/// is 2 when load 1 returns, so its rows and its errors are ignored. The status line shows the page
/// one-based, e.g. page 0 appears as "· 1".
/// </summary>
async Task Load(){long version=++generation;try{var result=await load(find.Text,page);if(version!=generation)return;page=result.Number;grid.ItemsSource=result.Rows;status.Text=result.Count==0?(find.Text.Length>0?"Sonuç bulunamadı. Barkodu / adı kontrol edin veya aramayı temizleyin.":(typeof(T)==typeof(Product)?"Henüz ürün yok. + Yeni ürün düğmesiyle buradan ürün kaydedebilirsiniz.":"Henüz hesap yok. + Yeni hesap düğmesiyle kişi veya firma ekleyebilirsiniz.")):$"{result.Count} kayıt · {page+1}";}catch(Exception e){if(version==generation)status.Text=e.Message;}}
/// <summary>
/// Returns null when the dialog closes without a choice, for example via Kapat or the window close
/// button.
/// </summary>
public T?Pick()=>ShowDialog()==true?Selected:null;}

public sealed class Settings
{
    public string Company { get; set; } = "İşletmem"; public string Phone { get; set; } = ""; public string Address { get; set; } = ""; public string TaxInfo { get; set; } = "";
    /// <summary>
    /// JsonIgnore keeps both logo fields out of System.Text.Json output, so they must be stored and
    /// restored separately.
    /// </summary>
    [JsonIgnore] public byte[]? LogoBytes { get; set; } [JsonIgnore] public string LogoKey { get; set; } = "";
    public bool Currency { get; set; } public bool Cari { get; set; } = true; public bool TaxIncluded { get; set; } public bool Warehouses { get; set; }
    public bool Tracking { get; set; } public bool Labels { get; set; } public bool ProductTaxEntry { get; set; } public bool PaymentAccounts { get; set; } public bool AdvancedProducts { get; set; }
    public bool SalesQuotes { get; set; } public bool Purchasing { get; set; } public bool Projects { get; set; } public bool Deadlines { get; set; } public bool QuickSale { get; set; }
    public bool UnitConversions { get; set; } public bool PriceLists { get; set; } public bool Reservations { get; set; }
    /// <summary>
    /// DefaultTax starts at 20, CostMethod at "Ortalama", and ExpiryWarningDays at 30.
    /// </summary>
    public decimal DefaultTax { get; set; } = 20; public string CostMethod { get; set; } = "Ortalama"; public int ExpiryWarningDays { get; set; } = 30;
    public bool AutoBackup { get; set; } = true; public string BackupFolder { get; set; } = ""; public int BackupKeep { get; set; } = 14; public string Printer { get; set; } = "";
    public string OutputNote { get; set; } = "Bu belge işletme içi işlem dökümüdür; fatura yerine geçmez."; public int LabelColumns { get; set; } = 3; public int LabelRows { get; set; } = 8;
    public string PickingMethod { get; set; } = "Elle"; public int DeliveryWarningDays { get; set; } = 7;
}
public static class CompanyLogo
{
    /// <summary>
    /// CacheOption.OnLoad reads all pixels during EndInit, so the stream can be disposed when the
    /// method returns. Freeze makes the image read-only and usable from other threads.
    /// </summary>
    public static BitmapSource Decode(byte[] bytes) { using var stream = new MemoryStream(bytes, writable:false); var image = new BitmapImage(); image.BeginInit(); image.CacheOption = BitmapCacheOption.OnLoad; image.StreamSource = stream; image.EndInit(); image.Freeze(); return image; }
    public static byte[] Normalize(byte[] source)
    {
        // Accepts from 1 byte up to 10 MiB (10,485,760 bytes).
        if (source.Length<1 || source.Length>10 * 1024 * 1024) throw new InvalidOperationException("Logo en fazla 10 MB olmalı.");
        // Any decoding or encoding exception other than InvalidOperationException is wrapped into
        // one with a generic message, so callers handle a single exception type.
        try
        {
            using var input = new MemoryStream(source, writable:false);
            var decoder = BitmapDecoder.Create(input, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.None);
            // Only single-frame PNG or JPEG input passes.
            if (decoder is not (PngBitmapDecoder or JpegBitmapDecoder) || decoder.Frames.Count!=1) throw new InvalidOperationException("Tek kareli PNG veya JPEG logo seçin.");
            // The long cast keeps width times height from overflowing int. For example, 4000×4000
            // (16,000,000) passes, but 4001×4000 fails.
            var frame = decoder.Frames[0]; if (frame.PixelWidth<1 || frame.PixelHeight<1 || (long)frame.PixelWidth*frame.PixelHeight>16_000_000) throw new InvalidOperationException("Logo en fazla 16 milyon piksel olabilir.");
            // Example: 3000×1500 gives 1024/3000 ≈ 0.341 and becomes 1024×512. 800×600 gives
            // min(1, 1.28) = 1, so it is not scaled.
            double scale = Math.Min(1, 1024.0 / Math.Max(frame.PixelWidth, frame.PixelHeight));
            BitmapSource result = scale < 1 ? new TransformedBitmap(frame, new ScaleTransform(scale, scale)) : frame;
            var encoder = new PngBitmapEncoder(); encoder.Frames.Add(BitmapFrame.Create(result)); using var output=new MemoryStream();
            // Re-encoded PNG output over 2 MiB is rejected.
            encoder.Save(output); if (output.Length>2*1024*1024) throw new InvalidOperationException("Logo küçültüldükten sonra da çok büyük. Daha sade bir PNG / JPEG kullanın.");
            return output.ToArray();
        }
        catch (Exception e) when (e is not InvalidOperationException) { throw new InvalidOperationException("Logo okunamadı. Geçerli PNG veya JPEG dosyası seçin.", e); }
    }
}
