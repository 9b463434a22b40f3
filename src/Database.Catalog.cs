/*
 * Implements the catalog side of the database: customer/supplier accounts ("parties") and
 * products. It covers paged listing, saving, duplicate lookup, archiving, restoring, bulk import
 * and bulk price changes. Every change runs inside a Write callback that receives the connection
 * and transaction. Saves compare the stored revision with the caller's copy before writing
 * revision+1, which rejects stale edits. Party archiving also runs SQL checks for open orders,
 * nonzero balances and unsettled documents. Product import and price updates reuse
 * SaveProductCore, and import batches opening stock into stock-in documents through
 * SaveDocumentCore.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Microsoft.Data.Sqlite;
namespace StokDepo;

public sealed partial class Database
{
    /// <summary>
    /// Reads columns 0–8 by position, so every SELECT passed here must start with PartyColumns in
    /// this order; queries that append BalanceSql read it separately as column 9.
    /// </summary>
    static Party PartyMap(SqliteDataReader r)=>new Party{Id=r.GetString(0),Name=r.GetString(1),Kind=r.GetString(2),Contact=r.GetString(3),Phone=r.GetString(4),Email=r.GetString(5),Address=r.GetString(6),Note=r.GetString(7),Revision=r.GetInt64(8)};
    /// <summary>
    /// The page is clamped to the last existing page: with 120 matches and size 50, (120-1)/50 = 2,
    /// so pages 0..2; with no matches (0-1)/50 truncates to 0 and page 0 is used.
    /// </summary>
    public Page<Party> Parties(string search="",int page=0,int size=50)
    {using var db=Open();long c=Convert.ToInt64(Scalar(db,"SELECT COUNT(*) FROM parties p WHERE archived=0 AND search LIKE $q ESCAPE '\\'",null,("$q",Search(search))));page=Math.Clamp(page,0,(int)Math.Max(0,(c-1)/size));
 return new Page<Party>(Query(db,"SELECT "+PartyColumns+","+BalanceSql+" FROM parties p WHERE archived=0 AND search LIKE $q ESCAPE '\\' ORDER BY name,id LIMIT $l OFFSET $o",r=>{var p=PartyMap(r);p.Balance=N.M(r.GetInt64(9));return p;},null,("$q",Search(search)),("$l",size),("$o",page*size)),c,page,size);}
    /// <summary>
    /// Returns null when the id is unknown; archived parties are still returned here, unlike the
    /// paged list.
    /// </summary>
    public Party GetParty(string id){using var db=Open();return Query(db,"SELECT "+PartyColumns+","+BalanceSql+" FROM parties p WHERE id=$i",r=>{var p=PartyMap(r);p.Balance=N.M(r.GetInt64(9));return p;},null,("$i",id)).FirstOrDefault();}
    public void SaveParty(Party p)
    {N.Text(p.Name,"Müşteri / tedarikçi adı",200);
        if(p.Note.Length>4000||p.Address.Length>1000)throw new InvalidOperationException("Açıklama veya adres çok uzun.");
     // An archived row reports -1, which differs from any non-negative stored revision. A missing
     // row with a nonzero revision means the account was removed after the caller loaded it. Only
     // a missing row with revision 0 counts as a new record.
     Write((db,tx)=>{RequireFeature(db,tx,"catalog");var cur=Scalar(db,"SELECT CASE WHEN archived=1 THEN -1 ELSE revision END FROM parties WHERE id=$i",tx,("$i",p.Id));if(cur==null&&p.Revision!=0)throw new InvalidOperationException("Hesap silinmiş; yeniden açın.");if(cur!=null&&Convert.ToInt64(cur)!=p.Revision)throw new InvalidOperationException("Kayıt değişti. Yeniden açın.");
         // name_key and phone_key are set in a second statement after the upsert, so both the
         // insert and the update path get them. The caller's Revision is bumped only after Write
         // returns, which keeps it in step with the stored revision+1.
         Execute(db,"INSERT INTO parties(id,name,kind,contact,phone,email,address,note,revision,search)VALUES($i,$n,$k,$c,$p,$e,$a,$note,$r,$s)\r\nON CONFLICT(id)DO UPDATE SET name=excluded.name,kind=excluded.kind,contact=excluded.contact,phone=excluded.phone,email=excluded.email,address=excluded.address,note=excluded.note,revision=excluded.revision,search=excluded.search",tx,("$i",p.Id),("$n",p.Name.Trim()),("$k",p.Kind),("$c",p.Contact),("$p",p.Phone),("$e",p.Email),("$a",p.Address),("$note",p.Note),("$r",p.Revision+1),("$s",N.Fold(p.Name+" "+p.Phone+" "+p.Contact+" "+p.Email)));Execute(db,"UPDATE parties SET name_key=$n,phone_key=$p WHERE id=$i",tx,("$n",NameKey(p.Name)),("$p",PhoneKey(p.Phone)),("$i",p.Id));Audit(db,tx,"Müşteri / tedarikçi kaydı",p.Id,null,p);return 0;},false);p.Revision++;}
    public void ArchiveParty(Party p)=>Write((db,tx)=>{
     // An open file is one not cancelled, rejected or converted that is either not an order, or an
     // order with a line still outstanding. For example, quantity 10, cancelled 2 and 8 received
     // on non-cancelled documents leaves 0, which does not block.
     if(Scalar(db,"SELECT f.id FROM trade_files f WHERE f.party=$i AND f.status NOT IN ('İptal','Reddedildi','Siparişe dönüştü') AND (f.kind NOT IN ('Satış siparişi','Alış siparişi') OR EXISTS(SELECT 1 FROM trade_lines l WHERE l.file=f.id AND MAX(0,l.quantity-l.canceled-COALESCE((SELECT SUM(r.quantity) FROM trade_receipts r LEFT JOIN documents d ON d.id=r.document WHERE r.line=l.id AND COALESCE(d.canceled,0)=0),0))>0)) LIMIT 1",tx,("$i",p.Id))!=null)throw new InvalidOperationException("Bu hesabın açık teklif / siparişi var. Önce ilgili kayıtları tamamlayın veya iptal edin.");
        // The aggregate balance must be exactly zero; the next two checks catch cases where
        // offsetting open items net to zero.
        if(Convert.ToInt64(Scalar(db,"SELECT "+BalanceSql+" FROM parties p WHERE id=$i",tx,("$i",p.Id)))!=0)throw new InvalidOperationException("Borç/alacak bakiyesi olan hesap arşivlenemez.");
     // The open amount of a finance document is its base total minus its non-cancelled payments
     // and returns. A return document also subtracts what its original still owed before it,
     // capped at its own total. For example, original 100 with 30 paid and a return of 50
     // subtracts min(50, 70) = 50, so the return is closed. With 80 paid it subtracts min(50, 20)
     // = 20, leaving 30 open.
     const string openDebt="(CASE WHEN d.canceled=0 AND d.party IS NOT NULL AND t.finance<>0 THEN MAX(0,d.base_total-COALESCE((SELECT SUM(c.amount) FROM cash c WHERE c.document=d.id AND c.canceled=0),0)-COALESCE((SELECT SUM(r.base_total) FROM documents r WHERE r.return_of=d.id AND r.canceled=0),0)-(CASE WHEN d.return_of IS NULL THEN 0 ELSE MIN(d.base_total,MAX(0,COALESCE((SELECT o.base_total-COALESCE((SELECT SUM(p.amount) FROM cash p WHERE p.document=o.id AND p.canceled=0),0)-COALESCE((SELECT SUM(r.base_total) FROM documents r WHERE r.return_of=o.id AND r.canceled=0 AND (r.created<d.created OR (r.created=d.created AND r.id<d.id))),0) FROM documents o WHERE o.id=d.return_of AND o.canceled=0),0))) END)) ELSE 0 END)>0";
     // A manual receivable or debt entry stays open while its amount exceeds the allocations made
     // from non-cancelled payments.
     const string openReceivable="(CASE WHEN c.canceled=0 AND c.kind IN ('Alacak kaydı','Borç kaydı') THEN MAX(0,c.amount-COALESCE((SELECT SUM(a.amount) FROM allocations a JOIN cash pay ON pay.id=a.payment WHERE a.debt=c.id AND pay.canceled=0),0)) ELSE 0 END)>0";
     if(Scalar(db,"SELECT d.id FROM documents d JOIN types t ON t.id=d.type WHERE d.party=$i AND d.canceled=0 AND "+openDebt+" LIMIT 1",tx,("$i",p.Id))!=null||Scalar(db,"SELECT c.id FROM cash c WHERE c.party=$i AND c.canceled=0 AND "+openReceivable+" LIMIT 1",tx,("$i",p.Id))!=null)throw new InvalidOperationException("Net bakiye sıfır olsa da kapanmamış belge / borç var. Önce ilgili ödeme bağlantılarını tamamlayın.");
     // Matching both the revision and archived=0 makes a stale copy or an already archived account
     // affect zero rows and fail.
     if(Execute(db,"UPDATE parties SET archived=1,revision=revision+1 WHERE id=$i AND revision=$r AND archived=0",tx,("$i",p.Id),("$r",p.Revision))!=1)throw new InvalidOperationException("Kayıt değişti.");
     Audit(db,tx,"Hesap arşivleme",p.Id,p,null);return 0;},true);

    public void ImportProducts(List<Product> products,bool update)
    {if(products.Count>50000)throw new InvalidOperationException("Bir seferde en fazla 50.000 ürün aktarılabilir.");
        // Barcodes are compared trimmed and case-sensitively within the input only; blank barcodes
        // never conflict.
        if(products.Where(p=>!string.IsNullOrWhiteSpace(p.Barcode)).GroupBy(p=>p.Barcode.Trim(),StringComparer.Ordinal).Any(g=>g.Count()>1))throw new InvalidOperationException("Aktarımda tekrarlanan barkod var. Her ürüne farklı barkod girin veya barkodu boş bırakın.");
        Write((db,tx)=>{var doc=new Document{TypeId="stock-in",Note="Toplu aktarım başlangıç stoğu"};
            // Items are copied so the caller's list is not changed when fields are overwritten
            // from the existing product.
            foreach(var item in products){var p=item.Copy();var old=p.Barcode.Length==0?null:Query(db,"SELECT "+ProductColumns+" FROM products p WHERE barcode=$b AND archived=0",ProductMap,tx,("$b",p.Barcode)).FirstOrDefault();
                // Without update, a product whose barcode already exists is skipped. With update,
                // identity, revision and the fields the import does not carry are kept from the
                // existing product.
                if(old!=null){if(!update)continue;p.Id=old.Id;p.Revision=old.Revision;p.ImageId=old.ImageId;p.Brand=old.Brand;p.Model=old.Model;p.Tracking=old.Tracking;p.TrackExpiry=old.TrackExpiry;p.Shelf=old.Shelf;p.SupplierId=old.SupplierId;p.LeadDays=old.LeadDays;}
                SaveProductCore(db,tx,p,null);
                // Opening stock is recorded only for newly created products with positive stock.
                // Lines are flushed every 1000, so 2500 such products produce documents of 1000,
                // 1000 and 500 lines.
                if(old==null&&p.Stock>0){doc.Lines.Add(new Line{ProductId=p.Id,Name=p.Name,Unit=p.Unit,Quantity=p.Stock,Price=p.Buy,Shelf=p.Shelf});if(doc.Lines.Count==1000){SaveDocumentCore(db,tx,doc,false);doc=new Document{TypeId="stock-in",Note="Toplu aktarım başlangıç stoğu"};}}}
            if(doc.Lines.Count>0)SaveDocumentCore(db,tx,doc,false);
            // The audited count is the input size, including items skipped because they already
            // existed.
            Audit(db,tx,"Toplu ürün aktarımı","products",null,new{imported=products.Count,update});return 0;},false);
    }
    /// <summary>
    /// Splitting with a null separator splits on any whitespace, and removing empties collapses
    /// runs, so "  A   B " yields "A B" after folding.
    /// </summary>
    public static string NameKey(string text)=>string.Join(' ',N.Fold(text).Split((char[])null,StringSplitOptions.RemoveEmptyEntries));
    /// <summary>
    /// Keeps only the last ten digits, so "+1 234 567 8901" gives the digits 12345678901 and the
    /// key 2345678901; shorter inputs are kept whole, including empty.
    /// </summary>
    public static string PhoneKey(string text){var d=new string(text.Where(char.IsDigit).ToArray());return d.Length<=10?d:d[^10..];}
    static void SaveProductV3(SqliteConnection db,SqliteTransaction tx,Product p,Product old)
    {if(p.Tracking is not("Yok"or"Lot"or"Seri"))throw new InvalidOperationException("Ürün takip türü geçersiz.");if(p.Brand.Length>100||p.Model.Length>100||p.Shelf.Length>80)throw new InvalidOperationException("Marka, model veya raf bilgisi çok uzun.");
        // Unit, tracking and expiry settings are frozen while stock is nonzero.
        if(old!=null&&Stock(db,p.Id,tx)!=0&&(p.Unit!=old.Unit||p.Tracking!=old.Tracking||p.TrackExpiry!=old.TrackExpiry))throw new InvalidOperationException("Stok varken birim veya takip türü değiştirilemez. Önce stok ve geçmiş işlemleri kontrol edin.");
        if(old!=null&&p.Unit!=old.Unit)
        {
            // Even at zero stock, the base unit cannot change once any document line, trade line
            // or unit rule refers to the product, because stored quantities are in the old unit.
            if(Scalar(db,"SELECT id FROM lines WHERE product=$i LIMIT 1",tx,("$i",p.Id))!=null||Scalar(db,"SELECT id FROM trade_lines WHERE product=$i LIMIT 1",tx,("$i",p.Id))!=null||Scalar(db,"SELECT name FROM unit_rules WHERE product=$i LIMIT 1",tx,("$i",p.Id))!=null)
                throw new InvalidOperationException("Geçmişi veya dönüşüm tanımı olan ürünün ana birimi değiştirilemez. Eski miktarları korumak için farklı ana birimle yeni ürün oluşturun.");
        }
        p.Code=p.Code.Trim();if(p.Code.Length>60||p.Code.Any(char.IsControl))throw new InvalidOperationException("Ürün kodu en fazla 60 karakter olmalı; satır sonu içeremez.");
        // On an edit, a blank code keeps the old code instead of generating a new one.
        if(p.Code.Length==0&&old!=null)p.Code=old.Code;
        if(p.Code.Length==0)
        {
            var sequence=Scalar(db,"SELECT value FROM settings WHERE key='product_code_sequence'",tx);
            // Without a stored sequence, numbering starts from the highest number after the first
            // three characters of any existing code; codes whose tail is not numeric cast to 0.
            long numeric=sequence==null?Convert.ToInt64(Scalar(db,"SELECT COALESCE(MAX(CAST(substr(code,4) AS INTEGER)),0) FROM products",tx)):Convert.ToInt64(sequence);
            // Candidates are tried in order until one is free. A sequence of 41 tries UR-000042,
            // then UR-000043 if that is taken.
            do{numeric++;p.Code="UR-"+numeric.ToString("D6");}while(Scalar(db,"SELECT id FROM products WHERE code_key=trfold($c) AND id<>$i",tx,("$c",p.Code),("$i",p.Id))!=null);
            // The last issued number is stored, so the next product continues from it rather than
            // rescanning codes.
            Execute(db,"INSERT INTO settings VALUES('product_code_sequence',$n) ON CONFLICT(key) DO UPDATE SET value=excluded.value",tx,("$n",numeric.ToString()));
        }
        // Runs for entered and generated codes alike, comparing through the folded code_key and
        // ignoring this product.
        if(Scalar(db,"SELECT id FROM products WHERE code_key=trfold($c) AND id<>$i",tx,("$c",p.Code),("$i",p.Id))!=null)throw new InvalidOperationException("Bu ürün kodu zaten kullanılıyor. Farklı kod girin veya otomatik kod için boş bırakın.");
        // The search text here also includes code, brand and model, the fields this method
        // manages.
        Execute(db,"UPDATE products SET code=$c,code_key=trfold($c),brand=$b,model=$m,tracking=$t,expiry_tracking=$e,shelf=$s,name_key=$k,search=$q WHERE id=$i",tx,("$c",p.Code),("$b",p.Brand.Trim()),("$m",p.Model.Trim()),("$t",p.Tracking),("$e",p.TrackExpiry?1:0),("$s",p.Shelf.Trim()),("$k",NameKey(p.Name)),("$q",N.Fold(p.Name+" "+p.Barcode+" "+p.Category+" "+p.Note+" "+p.Code+" "+p.Brand+" "+p.Model)),("$i",p.Id));
    }
    public Dictionary<string,int> ProductNameIndex(){using var db=Open();return Query(db,"SELECT name_key,COUNT(*) FROM products WHERE archived=0 GROUP BY name_key",r=>(r.GetString(0),r.GetInt32(1))).ToDictionary(r=>r.Item1,r=>r.Item2);}
    public List<Product> SimilarProducts(string name,string except=""){using var db=Open();return Query(db,"SELECT "+ProductColumns+" FROM products p WHERE archived=0 AND name_key=$k AND id<>$i ORDER BY code LIMIT 50",ProductMap,null,("$k",NameKey(name)),("$i",except));}
    /// <summary>
    /// The phone_key&lt;&gt;'' test stops parties with no phone from all matching each other.
    /// </summary>
    public List<Party> SimilarParties(string name,string phone,string except=""){using var db=Open();return Query(db,"SELECT "+PartyColumns+","+BalanceSql+" FROM parties p WHERE archived=0 AND id<>$i AND (name_key=$n OR (phone_key<>'' AND phone_key=$p)) ORDER BY name LIMIT 50",r=>{var p=PartyMap(r);p.Balance=N.M(r.GetInt64(9));return p;},null,("$i",except),("$n",NameKey(name)),("$p",PhoneKey(phone)));}
    /// <summary>
    /// Archived lists use a fixed page size of 50 with the same clamping as Parties.
    /// </summary>
    public Page<Product> ArchivedProducts(string search="",int page=0){using var db=Open();var q=Search(search);long c=Convert.ToInt64(Scalar(db,"SELECT COUNT(*) FROM products WHERE archived=1 AND search LIKE $q ESCAPE '\\'",null,("$q",q)));page=Math.Clamp(page,0,(int)Math.Max(0,(c-1)/50));
        return new Page<Product>(Query(db,"SELECT "+ProductColumns+" FROM products p WHERE archived=1 AND search LIKE $q ESCAPE '\\' ORDER BY name,id LIMIT 50 OFFSET $o",ProductMap,null,("$q",q),("$o",page*50)),c,page,50);}
    /// <summary>
    /// Archived parties are read without BalanceSql, so PartyMap is used directly.
    /// </summary>
    public Page<Party> ArchivedParties(string search="",int page=0){using var db=Open();var q=Search(search);long c=Convert.ToInt64(Scalar(db,"SELECT COUNT(*) FROM parties WHERE archived=1 AND search LIKE $q ESCAPE '\\'",null,("$q",q)));page=Math.Clamp(page,0,(int)Math.Max(0,(c-1)/50));return new Page<Party>(Query(db,"SELECT "+PartyColumns+" FROM parties p WHERE archived=1 AND search LIKE $q ESCAPE '\\' ORDER BY name,id LIMIT 50 OFFSET $o",PartyMap,null,("$q",q),("$o",page*50)),c,page,50);}
    /// <summary>
    /// A restored product must not share its barcode with an active product. The revision match
    /// rejects stale copies and products already active.
    /// </summary>
    public void RestoreProduct(Product p)=>Write((db,tx)=>{if(p.Barcode.Length>0&&Scalar(db,"SELECT id FROM products WHERE barcode=$b AND archived=0 AND id<>$i",tx,("$b",p.Barcode),("$i",p.Id))!=null)throw new InvalidOperationException("Aynı barkod aktif bir üründe kullanılıyor. Önce aktif üründeki barkod çakışmasını çözün.");if(Execute(db,"UPDATE products SET archived=0,revision=revision+1 WHERE id=$i AND revision=$r AND archived=1",tx,("$i",p.Id),("$r",p.Revision))!=1)throw new InvalidOperationException("Kayıt değişti; arşivi yenileyin.");Audit(db,tx,"Ürün yeniden etkinleştirildi",p.Id,p,null);return 0;},true);
    /// <summary>
    /// Parties are restored without any duplicate check.
    /// </summary>
    public void RestoreParty(Party p)=>Write((db,tx)=>{if(Execute(db,"UPDATE parties SET archived=0,revision=revision+1 WHERE id=$i AND revision=$r AND archived=1",tx,("$i",p.Id),("$r",p.Revision))!=1)throw new InvalidOperationException("Kayıt değişti; arşivi yenileyin.");Audit(db,tx,"Hesap yeniden etkinleştirildi",p.Id,p,null);return 0;},true);

    public void BulkProductPrices(IReadOnlyList<Product> expected,decimal? increase,decimal? tax)=>Write((db,tx)=>{
        // Duplicate ids are rejected before the size check, which also rejects an empty selection.
        if(expected.Select(x=>x.Id).Distinct().Count()!=expected.Count)throw new InvalidOperationException("Aynı ürün iki kez seçilemez.");
        if(expected.Count<1||expected.Count>50000)throw new InvalidOperationException("En az bir, en fazla 50.000 ürün seçin.");
        if((increase.HasValue&&(increase<-100||increase>1000))||(tax.HasValue&&(tax<0||tax>100)))throw new InvalidOperationException("Fiyat değişimi -100 ile 1000; KDV 0–100 arasında olmalı.");
        foreach(var item in expected)
        {var p=Query(db,"SELECT "+ProductColumns+" FROM products p WHERE id=$i AND archived=0",ProductMap,tx,("$i",item.Id)).SingleOrDefault();
            // Each product is reloaded and compared with the revision shown in the preview; any
            // difference aborts the operation with an exception.
            if(p==null||p.Revision!=item.Revision)throw new InvalidOperationException("Seçili ürünlerden biri değişti. Hiçbiri güncellenmedi; önizlemeyi yenileyin.");
            // The percentage is applied to the stored price and rounded to 4 decimals. For
            // example, 7.3333 with +12.5 gives 8.2499625, which becomes 8.2500; -100 sets the
            // price to 0.
            if(increase.HasValue)p.Sell=Math.Round(p.Sell*(1+increase.Value/100m),4,MidpointRounding.AwayFromZero);
            if(tax.HasValue)p.Tax=tax.Value;SaveProductCore(db,tx,p,null);}
        // One audit entry covers the whole batch, recording the product count and both inputs.
        Audit(db,tx,"Toplu fiyat / KDV",N.Id(),null,new{expected.Count,increase,tax});return 0;},true);
}
