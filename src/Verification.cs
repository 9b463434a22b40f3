/*
 * Registers version-specific verification cases by passing a name and a body to a caller-supplied
 * test delegate: synchronous groups take an Action, while UI groups take an async Func<Task>
 * together with an owner Window and a screenshot capture callback. Each group builds one scope
 * object holding the root folder, and sometimes a database, that its method-based cases share;
 * other cases are inline lambdas that check Line arithmetic, import parsing, external PDF content,
 * price conversion and license tokens. In V401Checks, scope fields are assigned between
 * registrations, so later cases build on records created earlier, such as the vendor, the free
 * request and the offer. The helpers at the end throw on a false condition or search a window's
 * visual tree.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Printing;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Data.Sqlite;

namespace StokDepo;

public static partial class Verification
{
    /// <summary>
    /// One V4CheckScope instance is shared by every method-based 4.0 case below, so they all see
    /// the same root folder.
    /// </summary>
    private static void V4Checks(string root,Action<string,Action> test)
    {
        var s=new V4CheckScope{root=root};
        test("4.0 özel ürün kodu tekildir, boş kod otomatik ve isim sütunu sadedir",s.CheckProductCodes);
        test("4.0 sütun tercihleri kullanıcıya özeldir ve yeniden açılışta korunur",s.CheckViewPreferences);
        test("4.0 ek gider KDV dahil/hariç doğru, iskontodan bağımsızdır",()=>
        {
            // The asserts below expect 2 × 100 = 200 plus the extra 30 as Gross 230, with the 10%
            // discount taken from 200 only (20), giving Net 210, 20% tax 42 and Total 252.
            var l=new Line{Quantity=2,Price=100,Discount=10,Tax=20,Extra=30};
            Assert(l.Gross==230&&l.Net==210&&l.TaxAmount==42&&l.Total==252&&l.DiscountAmount==20,"4.0 doğrulaması başarısız");
            // With tax included, the discounted 210 becomes the total, and the tax is taken out of
            // it: 210 / 1.2 = 175 net and 35 tax.
            l.TaxIncluded=true;Assert(l.Total==210&&l.Net==175&&l.TaxAmount==35,"4.0 doğrulaması başarısız");
            // A 100% discount wipes out the 200 of goods but leaves the 30 extra, which splits
            // into 25 net and 5 tax, so the extra cost is never discounted.
            l.Discount=100;Assert(l.Total==30&&l.Net==25&&l.TaxAmount==5,"4.0 doğrulaması başarısız");
        });
        test("4.0 talep-fiyat-seçim-sipariş-kısmi teslimat tek işlem ve tekrar güvenliği",s.Purchase);
        test("4.0 firma fiyat revizyonu eski fiyatı saklar ve seçimi geçersiz kılar",s.Revisions);
        test("4.0 satış teklifi kabulü stok değiştirmez, ayırma ve sevk ayrı çalışır",s.Reserve);
        test("4.0 FIFO / FEFO bölerek önerir, geçmiş/future/expired kuralları korunur",s.Picking);
        test("4.0 dış PDF iç not, seçim nedeni ve başka firma fiyatı içermez",()=>
        {
            // The note and the selection reason carry a marker word, and the price 98541 is
            // distinctive, so any leak of them into the external output can be found by a plain
            // substring search.
            var f=new TradeFile{Kind="Satın alma talebi",Title="Talep",Note="GİZLİ İÇ NOT",Lines=new(){new TradeLine{Amount=new Line{Name="Ürün",Quantity=3,Price=98541},Reason="GİZLİ SEÇİM"}}};
            // Every cell of every row, plus the notes, is joined into one string so that a single
            // search covers the whole external document.
            var r=TradeOutputs.External(f,"");var text=string.Join(' ',r.Rows.SelectMany(x=>x).Concat(r.Notes));
            Assert(!text.Contains("GİZLİ")&&!text.Contains("98541"),"4.0 doğrulaması başarısız");
        });
        test("4.0 yetki ve dönem kilidi yeni teklif işlemlerinde de uygulanır",s.Access);
    }
    /// <summary>
    /// Builds an in-memory PNG of the given size in which every pixel has the same four Bgra32
    /// bytes, with alpha 255 making it opaque; the default of 180×70 is not square, so the logo
    /// cases can check that the aspect ratio is kept.
    /// </summary>
    private static byte[] LogoFixture(int width=180,int height=70)
    {
        var pixels=new byte[width*height*4];
        for(var i=0;i<pixels.Length;i+=4){pixels[i]=90;pixels[i+1]=125;pixels[i+2]=12;pixels[i+3]=255;}
        var image=BitmapSource.Create(width,height,96,96,PixelFormats.Bgra32,null,pixels,width*4);
        // The stream is disposed only when the method returns, after ToArray has copied out the
        // encoded bytes.
        var encoder=new PngBitmapEncoder();encoder.Frames.Add(BitmapFrame.Create(image));using var stream=new MemoryStream();encoder.Save(stream);return stream.ToArray();
    }
    /// <summary>
    /// Scope state is filled in between test registrations: the database, vendor and request exist
    /// before the first free-material case, the offer before SaveVendorOffer, the product before
    /// LinkProduct and the logo database before the logo cases.
    /// </summary>
    private static void V401Checks(string root,Action<string,Action> test)
    {
        // 4.0.1 serbest malzeme talebi
        var s=new V401CheckScope{root=root};
        // The vendor is saved right away so that its Id exists when the offer is built from it.
        s.db=s.Create("materials"); s.vendor=new Party{Name="Örnek Tedarik A.Ş.",Email="supplier@example.com"};s.db.SaveParty(s.vendor);
        // The single line has a name, unit, fractional quantity and tax but no ProductId, which
        // makes it the free (unlinked) material that the following cases save, order and later
        // link.
        s.f=new TradeFile{Title="Teknik malzeme araştırması",Kind="Satın alma talebi",Lines=new(){new TradeLine{Amount=new Line{Name="Özel ölçü civata",Unit="Set",Quantity=1.5M,Tax=20}}}};
        test("4.0.1 hiç ürün yokken serbest malzeme kaydolur; stok ve borç oluşmaz",s.SaveFreeRequest);
        test("4.0.1 serbest kalem kapanıp açılınca ve tam yedekten dönünce korunur",s.BackupMaterials);
        test("4.0.1 serbest malzeme düzenlenir; eski revizyon ve silinmiş kayıt korunur",s.RejectStaleAndInvalid);
        // The offer points at the request's first line by Id and gets a copy of that line's
        // Amount, so setting Price to 100.50 changes only the offer.
        s.offer=new VendorOffer{FileId=s.f.Id,LineId=s.f.Lines[0].Id,PartyId=s.vendor.Id,Amount=s.f.Lines[0].Amount.Copy(),Delivery=DateTime.Today.AddDays(5)};s.offer.Amount.Price=100.50M;
        test("4.0.1 serbest malzeme firma fiyatı toplar; fiyat ilerlemesi güncellenir",s.SaveVendorOffer);
        test("4.0.1 serbest talep siparişe dönüşür; ürün kartı kendiliğinden açılmaz",s.ConvertToOrder);
        test("4.0.1 serbest sipariş ürüne bağlanmadan teslim edilemez; yarım kayıt yok",s.RejectUnlinkedReceipt);
        s.product=new Product{Name="Stokta izlenecek civata",Unit="Set"};
        test("4.0.1 ürün eşleştirme birim ve revizyonu doğrular; seçili fiyat korunur",s.LinkProduct);
        test("4.0.1 eşleştirilmiş malzeme teslimatında stok ve borç tek kez işler",s.ReceiveLinked);
        test("4.0.1 onay yazısı firma numara tarih içerir; kayıt ve kopyalama tutarlıdır",s.Confirmation);
        test("4.0.1 iptal edilen miktara eski onay yazısı üretilemez",s.CancelRemainder);
        test("4.0.1 Excel panosunda ondalık miktar, Türkçe, tırnak ve çok satır korunur",()=>
        {
            // In the map, the position stands for the target field (name, quantity, unit and so
            // on) and the value is the source column, with -1 meaning unmapped. Since three text
            // lines give two rows, the header line is not counted when the third argument is true.
            // The quoted cell keeps its embedded newline, and both "1,5" and "2.5" must parse as
            // decimals.
            var rows=TradeImport.Preview(TradeImport.ClipboardRows("Malzeme\tMiktar\tBirim\n\"Çelik\nözel set\"\t1,5\tSet\nCıvata\t2.5\tAdet\n"),new[]{0,1,2,-1,-1,-1,-1},true,new Settings(),true,DateTime.Today,1000);
            Ensure(rows.Count==2&&rows.All(x=>x.Error=="")&&rows[0].Line.Amount.Quantity==1.5M&&rows[1].Line.Amount.Quantity==2.5M&&rows[0].Name.Contains('\n'),"");
        });
        test("4.0.1 Excel sütun eşleştirme fiyat KDV ve termin hesabı",()=>
        {
            var rows=new List<string[]>{new[]{"Miktar","Malzeme","Birim","Fiyat","KDV","İskonto","Termin"},new[]{"1,5","Paket","Set","100,50","20","10",DateTime.Today.AddDays(1).ToString("dd.MM.yyyy")}};
            // The map sends the name field to column 1 and quantity to column 0, which matches
            // this header order. 1.5 × 100.50 = 150.75, less 10% gives 135.675, and 20% tax brings
            // it to 162.81 before rounding, so the asserted 162.80 depends on how Line rounds its
            // intermediate amounts.
            var r=TradeImport.Preview(rows,new[]{1,0,2,3,4,5,6},true,new Settings(),false,DateTime.Today,1000).Single();
            Ensure(r.Error==""&&r.Line.Amount.Total==162.80M&&r.Line.Delivery==DateTime.Today.AddDays(1),"");
        });
        test("4.0.1 Excel hatalı negatif miktar ve belirsiz sayı sessizce atlanmaz",()=>
        {
            var rows=new List<string[]>{new[]{"A","1"},new[]{"B","-1"},new[]{"C","1,234.56"}};
            // The negative quantity and the "1,234.56" value, which mixes both separators, must
            // each come back as a row carrying an error: three rows in total with two errors,
            // rather than being dropped.
            var parsed=TradeImport.Preview(rows,new[]{0,1,-1,-1,-1,-1,-1},false,new Settings(),true,DateTime.Today,1000);Ensure(parsed.Count==3&&parsed.Count(x=>x.Error.Length>0)==2,"4.0.1 kontrolü başarısız");
            // Mapping one source column to two fields must throw, and so must clipboard text with
            // an unterminated quote.
            Rejects(()=>TradeImport.Preview(rows,new[]{0,0,-1,-1,-1,-1,-1},false,new Settings(),true,DateTime.Today,1000));Rejects(()=>TradeImport.ClipboardRows("\"a\tb"));
        });
        test("4.0.1 Excel 1000 satır sınırı ve 0 varsayılan KDV korunur",s.TemplateImportLimit);
        test("4.0.1 CSV dosyasından serbest malzeme okuma",s.CsvImport);
        test("4.0.1 gerçek XLSX sayfasında serbest malzeme, sayısal miktar ve Excel tarihi",s.DeliveryDateImport);
        test("4.0.1 barkodsuz ürün aktarımı çoklu boşları kabul eder, tekrarlı dolu barkod atomik reddedilir",s.BarcodeImportIdentity);
        test("4.0.1 serbest satış teklifi siparişe ve ürün bağlantısı sonrası sevkiyata dönüşür",s.FreeSalesQuote);
        test("4.0.1 hızlı satış fiyatı yalnızca satışı değiştirir; KDV dahil doğru",s.QuickSalePrice);
        test("4.0.1 hızlı satış geçersiz fiyat satırı değiştirmez",()=>
        {
            var basket=new Document();QuickBasket.Add(basket,new Product{Name="A",Sell=100},null);var line=basket.Lines[0];
            // The rejected changes are a negative price, a price with five decimal places and a
            // line that is not in the basket.
            Rejects(()=>QuickBasket.ChangePrice(basket,line,-1,false));Rejects(()=>QuickBasket.ChangePrice(basket,line,1.12345M,false));Rejects(()=>QuickBasket.ChangePrice(basket,new Line(),1,false));
            // After the rejected calls the price must still be 100; a price of zero is allowed and
            // makes the line total zero.
            Ensure(line.Price==100M,"4.0.1 kontrolü başarısız");QuickBasket.ChangePrice(basket,line,0,false);Ensure(line.Total==0M,"4.0.1 kontrolü başarısız");
        });
        // 4.0.1 firma logosu
        s.logoDb=s.Create("logo");
        test("4.0.1 logo oranı korunur küçültülür; bozuk dosya mevcut logoyu bozmaz",s.LogoScaling);
        test("4.0.1 logo değişimi normal ayar kaydından bağımsız ve tam yedekte",s.LogoBackup);
        test("4.0.1 logolu uzun onay PDF'sinde sınırlar ve iç bilgi ayrımı",s.LogoConfirmationPdf);
        test("4.0.1 rol ve süresi bitmiş denemede serbest kayıt da sınırlıdır",s.FreeRecordLimits);
        // 4.0.1 Outlook taslağı ve güncelleme sürümü
        test("4.0.1 Outlook taslağı alıcı konu metin ve PDF ile hazırlanır; gönderme yok",s.OutlookDraft);
        test("4.0.1 Outlook beklerken ikinci taslak başlatılmaz; başarısızlık ödeme veya kayıt değiştirmez",s.OutlookPending);
        test("4.0.1 güncelleme sürümü assembly ile aynıdır ve aynı sürüm yeniden önerilmez",()=>
        {
            // Only the first three version parts are compared, so a difference in the fourth part
            // does not fail the check.
            Ensure(UpdateService.Current.ToString(3)==typeof(Verification).Assembly.GetName().Version!.ToString(3),"4.0.1 kontrolü başarısız");
            // A feed reporting the same version as the running one must give null, meaning no
            // update is offered.
            Ensure(UpdateService.Parse(JsonSerializer.Serialize(new{ok=true,version=UpdateService.Current.ToString(3)}),UpdateService.Current,"x64")==null,"4.0.1 kontrolü başarısız");
        });
    }
    /// <summary>
    /// Builds its own database with purchasing, sales quotes and quick sale turned on before any
    /// screen opens. The cases are awaited in order and share one scope, so the reopen case works
    /// with the request that the first case saved.
    /// </summary>
    private static async Task V401UiChecks(Window owner,string root,Func<string,Func<Task>,Task> test,Action<Window,string> capture)
    {
        var db=new Database(Path.Combine(root,"v401-ui"),true);db.Setup("Çığ Teknik Satın Alma A.Ş.","admin","Test406406!");
        var uiSettings=db.ReadSettings();uiSettings.Purchasing=true;uiSettings.SalesQuotes=true;uiSettings.QuickSale=true;db.SaveSettings(uiSettings);
        var f=new TradeFile{Title="Serbest malzeme projesi",Kind="Satın alma talebi"};
        var s=new V401UiScope{db=db,f=f,owner=owner,capture=capture,root=root};
        await test("4.0.1 ürün olmadan serbest talep ekleme ve düzenleme ekranı kaydeder",s.FreeRequestScreen);
        await test("4.0.1 kaydedilmiş talep gerçek listeden Aç düğmesiyle tekrar açılır",s.ReopenRequestScreen);
        await test("4.0.1 Excel panosu önizleme hatalı satırda kaydetmez, doğru miktarı ekler",s.ClipboardImportScreen);
        await test("4.0.1 hızlı satışta fiyat düğmesi, KDV dahil toplam ve tahsilat",s.QuickSalePriceScreen);
        await test("4.0.1 Excel ürün aktarımında tekrarlı barkod ekranda düzeltilir; boş barkod kabul edilir",s.ProductImportScreen);
        await test("4.0.1 aktarımda 300 sonrasındaki hata seçilir; vazgeçme ve geçersiz düzeltme kaydetmez",s.ImportErrorScreen);
        await test("4.0.1 logo ve sipariş onay metni küçük pencerede erişilebilir",s.LogoSmallWindowScreen);
    }
    private static void V403Checks(string root,Action<string,Action> test)
    {
        var s=new V403CheckScope{root=root};
        // 4.0.3 toplu ürün fiyat güncellemesi
        test("4.0.3 tüm ürünler kapsamı ikinci sayfayı kapsar, arşiv ve belgeler korunur",s.BulkAllProducts);
        test("4.0.3 kategori ve seçim yalnız doğru ürünleri değiştirir",s.BulkCategorySelection);
        test("4.0.3 önizleme sonrası yeni ürün/düzeltme kapsamı değiştirirse tamamı reddedilir",s.BulkScopeChanged);
        test("4.0.3 geçersiz oran, boş seçim ve personel toplu değişikliği reddedilir",s.BulkRejected);
        // 4.0.3 dahil/hariç fiyat yardımcısı
        test("4.0.3 ürün fiyat yardımında dahil/hariç dönüşüm ve sıfır KDV",()=>
        {
            // 120 gross at 20% is 120 / 1.2 = 100 net, and 100 net gives back 120 gross.
            Expect(ProductPriceEntry.NetPrice(120M,20)==100M&&ProductPriceEntry.GrossPrice(100M,20)==120M);
            Expect(ProductPriceEntry.NetPrice(123.4567M,0)==123.4567M);
            // This checks all 25 combinations of rate and gross amount.
            foreach(var rate in new[]{0M,1M,10M,20M,100M})foreach(var gross in new[]{0M,0.01M,99.99M,120M,1234.5678M})
            {
                // The net price must be non-negative and have at most four decimals; for example,
                // 1234.5678 at 10% gives 1122.3344.
                var net=ProductPriceEntry.NetPrice(gross,rate);Expect(net>=0&&decimal.Round(net,4)==net);
                // Converting the net price back must come within 0.0001 of the gross; 1122.3344 ×
                // 1.1 = 1234.56784, which is inside that tolerance.
                Expect(Math.Abs(ProductPriceEntry.GrossPrice(net,rate)-gross)<=.0001M);
            }
            // A negative price and a rate above 100 must both throw.
            Fail(()=>ProductPriceEntry.NetPrice(-1,20));Fail(()=>ProductPriceEntry.NetPrice(1,101));
        });
        test("4.0.3 KDV yardımcı ayarı kapanıp açılınca ve tam yedekte korunur",s.TaxHelperSetting);
        test("4.0.3 süresiz imza sahibi, cihazı, sürümü ve çevrimdışı sınırını doğrular",()=>
        {
            // A new 2048-bit key is made on every run, and its public half is exported as PEM for
            // the verifier.
            using var rsa=RSA.Create(2048);var key=rsa.ExportSubjectPublicKeyInfoPem();
            var now=DateTimeOffset.UtcNow.ToUnixTimeSeconds();var device=new string('a',64);
            // The token expires 30 × 24 × 60 × 60 = 2,592,000 seconds after now; the variants
            // below each change one field with a `with` expression.
            var token=new LicenseToken("stok-depo-1",device,now,now+30*24*60*60,true,4,"Örnek Kurum",new string('b',32));
            Expect(VerifyToken(token,rsa,key,device)!=null);
            // A token bound to another device id must be refused.
            Expect(VerifyToken(token with{device=new string('c',64)},rsa,key,device)==null);
            Expect(VerifyToken(token with{owner=""},rsa,key,device)==null);
            Expect(VerifyToken(token with{major=3},rsa,key,device)==null);
            // Pushing the expiry from 30 to 31 days after now must be refused, so 30 days is the
            // longest validity the verifier accepts.
            Expect(VerifyToken(token with{expires=now+31*24*60*60},rsa,key,device)==null);
            // Major 0 is accepted while major 3 is refused, so a zero major does not tie the token
            // to a version.
            Expect(VerifyToken(token with{major=0},rsa,key,device)!=null);
        });
    }
    private static async Task V403UiChecks(Window owner,string root,Func<string,Func<Task>,Task> test,Action<Window,string> capture)
    {
        // The 4.0.3 screens get a separate database folder, so they do not share records with the
        // other UI groups.
        var db=new Database(Path.Combine(root,"v403-ui"),true);db.Setup("4.0.3 Ekran","admin","Demo406406!");
        var s=new V403UiScope{root=root,owner=owner,db=db,capture=capture};
        await test("4.0.3 ürün yardımında dahil fiyat net kaydedilir; oran ve özet anında değişir",s.PriceHelperScreen);
        await test("4.0.3 toplu kapsam 50 satırdan fazlasını önizler; onay ve küçük pencere",s.BulkPreviewScreen);
        await test("4.0.3 toplu kapsam değişince eski önizleme ve onay sıfırlanır",s.BulkResetScreen);
        await test("4.0.3 ödeme kontrolü beklemeyi ve sonuçsuz ödemeyi açıkça gösterir",s.CheckPaymentWindow);
        await test("4.0.3 ana ekranda geri sayım yok; süresi dolan arşiv korunur",s.CheckMainWindow);
    }
    private static void V4Arithmetic(string root,Action<string,Action> test)
    {
        test("4.0 ek gider ve birim dönüşümü için bağımsız hesap örnekleri",()=>
        {
            // The fixed seed makes every run produce the same 5000 cases, each written as one JSON
            // object per line so that it can be recomputed independently.
            using var writer=new StreamWriter(Path.Combine(root,"arithmetic-v4.jsonl"));var random=new Random(4002026);
            for(var i=0;i<5000;i++)
            {
                // Quantities range from 0.01 to 199.99, costs from 0 to 999.9999 with four
                // decimals, and discounts from 0 to 100.00, because the upper bound of Next is
                // exclusive. The tax rate cycles through seven values with i % 7, and even indexes
                // are tax-included.
                var source=random.Next(1,20000)/100M;var cost=random.Next(0,10000000)/10000M;var line=new Line{Quantity=source,Price=cost,Extra=random.Next(0,100000)/100M,
                    Tax=new[]{0M,1,10,20,8,18,100}[i%7],Discount=random.Next(0,10001)/100M,TaxIncluded=i%2==0};
                // Two cases out of every three are converted to "Koli" with a factor picked by i %
                // 4, including the fractional 0.5.
                if(i%3!=0)line.ConvertUnit("Koli",new[]{3,12,24,.5M}[i%4],source,cost);
                // A failed validation throws and ends the loop, so the file then holds only the
                // cases before the one that failed.
                line.ValidateConversion();
                // The recorded source and cost are the values from before conversion, next to the
                // values computed afterwards.
                writer.WriteLine(JsonSerializer.Serialize(new{source,cost,extra=line.Extra,discount=line.Discount,tax=line.Tax,included=line.TaxIncluded,gross=line.Gross,discounted=line.DiscountAmount,net=line.Net,taxAmount=line.TaxAmount,total=line.Total}));
            }
        });
    }
    private static void V4EdgeChecks(string root,Action<string,Action> test)
    {
        // The edge cases share one EdgeChecks instance that holds only the root folder.
        var s=new EdgeChecks{root=root};
        test("4.0 eski tarihli siparişin yeni dönemde teslimatı ve iptali",s.PeriodDelivery);
        test("4.0 ürünün ana birimi geçmiş ve dönüşüm varken değişmez",s.UnitHistory);
        test("4.0 Türkçe ürün kodları büyük/küçük harfte çoğalmaz",s.TurkishCode);
        test("4.0 eski negatif stok özeti kilitlemez, kesin kâr uydurmaz",s.LegacyNegative);
        test("4.0 teklif süresi ve fiyat bekleyen talep uyarıları kapanan kayıtta kalkar",s.Reminders);
    }
    private static void V4OperationChecks(string root,Action<string,Action> test)
    {
        // The operation cases likewise share one OperationChecks instance.
        var s=new OperationChecks{root=root};
        test("4.0 koli dönüşümü hassas fiyatı, stok miktarını, iade ve yedeği korur",s.Units);
        test("4.0 hesaplar arası aktarım atomik, tekrara dayanıklı ve tahsilattan ayrıdır",s.Money);
        test("4.0 barkod sepeti aynı ürünü artırır, ikinci kayıt stok çoğaltmaz",s.Basket);
        test("4.0 bağlı iade kârlılıkta asıl satış maliyetini kullanır",s.Profit);
        test("4.0 teklif eki ve kullanıcı sütunları tam yedeğe dahil",s.Attachments);
    }
    /// <summary>
    /// Seeds one product with a barcode, one party and a wide set of enabled features, including
    /// FEFO picking, then saves a request and an approved purchase order made from it, so the
    /// screens have records to open.
    /// </summary>
    private static async Task V4UiChecks(Window owner,string root,Func<string,Func<Task>,Task> test,Action<Window,string> capture)
    {
        var db=new Database(Path.Combine(root,"v4-ui"),true);db.Setup("4.0 İstanbul İşletmesi","admin","Test406406!");
        var p=new Product{Name="Paslanmaz çelik civata",Barcode="869401",Sell=100,Tax=20};db.SaveProduct(p,null,20);
        var party=new Party{Name="Tedarikçi Firma"};db.SaveParty(party);
        var settings=db.ReadSettings();settings.SalesQuotes=true;settings.Purchasing=true;settings.Projects=true;settings.Deadlines=true;settings.QuickSale=true;settings.UnitConversions=true;settings.PriceLists=true;settings.Reservations=true;settings.PickingMethod="FEFO";settings.Warehouses=true;settings.Tracking=true;settings.PaymentAccounts=true;db.SaveSettings(settings);
        var request=new TradeFile{Title="Bakım malzemeleri",Kind="Satın alma talebi",Lines=new(){new TradeLine{Amount=new Line{ProductId=p.Id,Name=p.Name,Quantity=3,Price=100,Tax=20},Delivery=DateTime.Today.AddDays(2)}}};
        db.SaveTrade(request);
        // The copy gets a new Id, a blank number and revision 0, so it is saved as a separate
        // record rather than overwriting the request.
        var order=request.Copy();order.Id=N.Id();order.Number="";order.Revision=0;order.Kind="Alış siparişi";order.PartyId=party.Id;
        // Line Ids are regenerated too, so the order's lines do not share Ids with the request's
        // lines.
        order.Lines.ForEach(l=>l.Id=N.Id());
        // The status change is passed the revision just saved, and the order is then read back, so
        // the scope holds the stored status and revision.
        db.SaveTrade(order);db.SetTradeStatus(order.Id,order.Revision,"Onaylandı");order=db.GetTrade(order.Id)!;
        var s=new V4UiScope{db=db,owner=owner,capture=capture,request=request,order=order,p=p,root=root};
        await test("4.0 sütunlar güncellemede açık; kullanıcı seçince gizlenir, yeniden açılır",s.ColumnScreen);
        await test("4.0 yeni teklif ekranı kaydeder, ikinci Kaydet ikinci teklif oluşturmaz",s.NewQuoteScreen);
        await test("4.0 tüm yeni pencereler küçük ekranda açılır; kaydetme erişilebilir",s.SmallWindowScreens);
        await test("4.0 hızlı satış boş sepeti kaydetmez ve barkodları sırayla işler",s.QuickSaleScreen);
        await test("4.0 eksik teslim satırı kayıt oluşturmaz",s.MissingDeliveryScreen);
        await test("4.0 uzun teklif ve karşılaştırma PDF sayfaları oluşur",s.LongPdfScreen);
    }
    /// <summary>
    /// Throws a plain Exception carrying the message whenever the condition is false.
    /// </summary>
    internal static void Require(bool b,string message="Doğrulama başarısız"){if(!b)throw new Exception(message);}
    internal static IEnumerable<DependencyObject> Descendants(DependencyObject root)=>ExpandedUiAudit.Walk(root);
    /// <summary>
    /// Single throws unless exactly one button's content text equals the given text, so a missing
    /// or duplicated button fails the calling check.
    /// </summary>
    internal static Button FindButton(Window w,string text)=>Descendants(w).OfType<Button>().Single(b=>b.Content?.ToString()==text);

    /// <summary>
    /// Works like Require, with a default message of its own for load checks.
    /// </summary>
    internal static void LoadCheck(bool value,string text="Yük testi doğrulaması başarısız"){if(!value)throw new Exception(text);}
}
