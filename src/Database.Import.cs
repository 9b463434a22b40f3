/*
 * Previews and imports an older archive into an empty current archive, and also holds paged reads,
 * money transfers between accounts and document-saving helpers. PreviewLegacy checks that the
 * destination is empty and that the source has the expected tables, then reports row counts.
 * ImportLegacy repeats the emptiness check and copies the source into a timestamped snapshot under
 * Root. It then verifies and hashes that snapshot, backs up the current archive, and runs
 * LegacyImport inside a single Write call. The Text, Long and Number readers fetch legacy columns
 * by name, falling back to a default value.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace StokDepo;

public sealed partial class Database
{
    public string ImportLegacy(string source)
    {
        using(var db=Open(false,null))
        {
            Require(db,true,true,null);
            // The four counts are summed, so a single existing product, party, document or cash
            // row stops the import before any file is created.
            if(Convert.ToInt64(Scalar(db,"SELECT (SELECT COUNT(*) FROM products)+(SELECT COUNT(*) FROM parties)+(SELECT COUNT(*) FROM documents)+(SELECT COUNT(*) FROM cash)",null))>0)
                throw new InvalidOperationException("Eski arşiv yalnızca boş yeni arşive aktarılır. Mevcut kayıtlarınız korunmuştur.");
        }
        var src=System.IO.Path.GetFullPath(source);
        if(src.Equals(Path,StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("Etkin arşiv seçilemez.");
        // The timestamp only has one-second resolution, so the first six characters of N.Id() are
        // appended to keep two imports in the same second from sharing a snapshot name.
        var snapshot=System.IO.Path.Combine(Root,"Eski-program-kaynagi-"+DateTime.Now.ToString("yyyyMMdd-HHmmss")+"-"+N.Id()[..6]+".db");
        using(var o=Open(true,src))
        using(var s=Open(false,snapshot))
        {
            // The source is copied with SQLite's backup API, and every later read uses the
            // snapshot instead of the source file.
            o.BackupDatabase(s);
            if((string)Scalar(s,"PRAGMA integrity_check",null)!="ok") throw new InvalidDataException("Eski veritabanında bütünlük hatası var.");
            // Counting each table is a presence check: a missing table makes the query throw
            // before the current archive is backed up or written.
            foreach(var table in new[]{"Products","Companies","Transactions"}) Scalar(s,"SELECT COUNT(*) FROM "+table,null);
        }
        // The fingerprint is the SHA-256 of the snapshot bytes, rendered by Convert.ToHexString as
        // uppercase hex, and it is handed to LegacyImport.
        string fingerprint=Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(snapshot)));
        using var old=Open(true,snapshot);
        // The current archive is backed up before the Write below, so a failure leaves both that
        // backup and the snapshot on disk.
        Backup(System.IO.Path.Combine(Root,"Yedekler","Eski-aktarim-oncesi-"+N.Id()+".stokyedek"),true);
        Dictionary<long,string> productIds=new(),partyIds=new();
        int products=0,companies=0,documents=0,cash=0;
        // All legacy rows go in within one Write call; the counters are filled through ref and are
        // only read after Write returns.
        Write((db,tx)=>ImportLegacyRows(db,tx,old,fingerprint,productIds,partyIds,ref products,ref companies,ref documents,ref cash),true);
        return $"{products} ürün, {companies} hesap, {documents} stok belgesi ve {cash} para kaydı aktarıldı.\nEski kaynak değiştirilmedi; anlık kopyası: {snapshot}\nEski şifreler taşınmadı. Vade/ödeme eşleştirmelerini ve eski negatif stokları kontrol edin.";
    }
    /// <summary>
    /// Builds a LegacyImport from the shared maps and fingerprint, runs it, and copies its four
    /// counters back to the caller's ref parameters.
    /// </summary>
    int ImportLegacyRows(SqliteConnection db,SqliteTransaction tx,SqliteConnection old,string fingerprint,Dictionary<long,string> productIds,Dictionary<long,string> partyIds,ref int products,ref int companies,ref int documents,ref int cash)
    {
        var import=new LegacyImport{database=this,old=old,fingerprint=fingerprint,productIds=productIds,partyIds=partyIds};
        var result=import.Run(db,tx);
        products=import.products;companies=import.companies;documents=import.documents;cash=import.cash;
        return result;
    }
    private sealed record LegacyCompany(long Old,bool Deleted,Party P);
    private sealed record LegacyTransaction(long Id,string Type,long Party,string Due,string Category,long Product,DateTime Date,decimal Quantity,decimal Price,string Note,string Currency,decimal Rate);
    private sealed partial class LegacyImport
    {
        internal Database database=null!;
        internal SqliteConnection old=null!;
        internal string fingerprint="";
        internal Dictionary<long,string> productIds=new(),partyIds=new();
        internal int products,companies,documents,cash;
        /// <summary>
        /// Tip defaults to the customer kind, and any value other than the two exact kinds becomes
        /// the combined kind; for example, "Tedarikçi" is kept, while "Diğer" or an empty string
        /// becomes combined. A nonzero IsDeleted marks the company as deleted.
        /// </summary>
        static LegacyCompany ReadLegacyCompany(SqliteDataReader r)
        {
            var kind=Text(r,"Tip","Müşteri");
            return new(Long(r,"Id"),Long(r,"IsDeleted")!=0,new Party{Name=Text(r,"Ad"),Kind=kind is "Müşteri" or "Tedarikçi" ? kind : "Müşteri ve tedarikçi",Contact=Text(r,"Yetkili"),Phone=Text(r,"Telefon"),Email=Text(r,"Eposta"),Address=Text(r,"Adres"),Note=Text(r,"Aciklama")});
        }
        /// <summary>
        /// Tarih is parsed with the invariant culture and the time of day is dropped; unparseable
        /// text throws inside the import transaction. Currency falls back to TRY and the rate falls
        /// back to 1.
        /// </summary>
        static LegacyTransaction ReadLegacyTransaction(SqliteDataReader r) => new(Long(r,"Id"),Text(r,"IslemTipi"),Long(r,"CompanyId"),Text(r,"VadeTarihi"),Text(r,"IslemKategorisi"),Long(r,"ProductId"),
            DateTime.Parse(Text(r,"Tarih"),CultureInfo.InvariantCulture).Date,Number(r,"Miktar"),Number(r,"BirimFiyat"),Text(r,"Aciklama"),Text(r,"ParaBirimi","TRY"),Number(r,"Kur",1));
        /// <summary>
        /// A legacy product or company counts as retired exactly when its deleted flag is set.
        /// </summary>
        static bool RetiredLegacyProduct(LegacyProduct p) => p.Deleted;
        static bool RetiredLegacyCompany(LegacyCompany c) => c.Deleted;
    }
    /// <summary>
    /// Matches column names case-insensitively and takes the first match; both a NULL value and a
    /// missing column yield the fallback.
    /// </summary>
    static string Text(SqliteDataReader r,string key,string fallback="")
    {
        for(int i=0;i<r.FieldCount;i++) if(r.GetName(i).Equals(key,StringComparison.OrdinalIgnoreCase)) return r.IsDBNull(i)?fallback:Convert.ToString(r.GetValue(i),CultureInfo.InvariantCulture)??fallback;
        return fallback;
    }
    /// <summary>
    /// A missing or non-integer value yields 0; for example, "abc" gives 0.
    /// </summary>
    static long Long(SqliteDataReader r,string key) => long.TryParse(Text(r,key),out var value)?value:0;
    /// <summary>
    /// Parses with the invariant culture and Float style, so thousands separators are rejected:
    /// "1,5" falls back, while "1.23455" is rounded away from zero to 1.2346.
    /// </summary>
    static decimal Number(SqliteDataReader r,string key,decimal fallback=0) => decimal.TryParse(Text(r,key),NumberStyles.Float,CultureInfo.InvariantCulture,out var value)?decimal.Round(value,4,MidpointRounding.AwayFromZero):fallback;

    public string PreviewLegacy(string source)
    {
        using var dest=Open(true,null);
        Require(dest,true,true,null);
        // Unlike the import check, this one also counts trade_files.
        if(Convert.ToInt64(Scalar(dest,"SELECT (SELECT COUNT(*) FROM products)+(SELECT COUNT(*) FROM parties)+(SELECT COUNT(*) FROM documents)+(SELECT COUNT(*) FROM cash)+(SELECT COUNT(*) FROM trade_files)",null))>0)
            throw new InvalidOperationException("Eski Doğu Stok aktarımı yalnızca boş arşive yapılır. 2.x / 3.x güncellemesinde aktarım gerekmez; yeni EXE mevcut arşivi açar. Tam yedeği geri yüklemek ise mevcut arşivin yerini alır.");
        var src=System.IO.Path.GetFullPath(source);
        if(src.Equals(Path,StringComparison.OrdinalIgnoreCase))throw new InvalidOperationException("Etkin arşiv seçilemez.");
        using var old=Open(true,src);
        // quick_check is used here, while the actual import runs the fuller integrity_check on its
        // snapshot.
        if((string)Scalar(old,"PRAGMA quick_check",null)!="ok")throw new InvalidDataException("Kaynak arşivin bütünlüğü doğrulanamadı. Eski programdan sağlam bir yedek alın.");
        // The name lookup uses NOCASE, so a table named "products" also passes.
        foreach(var table in new[]{"Products","Companies","Transactions"})if(Scalar(old,"SELECT name FROM sqlite_master WHERE type='table' AND name=$n COLLATE NOCASE",null,("$n",table))==null)
                throw new InvalidDataException("Bu dosya desteklenen eski Doğu Stok arşivi değil. Başka yazılımların veritabanları doğrudan aktarılamaz. Yeni Stok Depo yedeği için Tam yedeği geri yükle düğmesini kullanın.");
        // Products and companies are counted in full, but transactions only where IsDeleted=0.
        return $"Kaynak: {System.IO.Path.GetFileName(src)}\nÜrün: {Scalar(old,"SELECT COUNT(*) FROM Products",null)}\nMüşteri / tedarikçi: {Scalar(old,"SELECT COUNT(*) FROM Companies",null)}\nEtkin hareket: {Scalar(old,"SELECT COUNT(*) FROM Transactions WHERE IsDeleted=0",null)}\n\nBu sayılar kaynak önizlemesidir; eski muhasebe kartları ürün yerine para hareketi olarak işlenebilir. Eski şifreler taşınmaz. Eski programı kapatın. Kaynak dosya değiştirilmez; aktarım öncesinde mevcut arşiv yedeklenir. Aktarım başlasın mı?";
    }
    // Yerel SQLite toplu dışa aktarma; etkileşimli sayfa/arama için sayfalama kullanın.
    public static List<T> ReadAll<T>(Func<int,Page<T>> fetch)
    {
        List<T> result=[];
        for(int page=0;;page++)
        {
            var item=fetch(page);
            result.AddRange(item.Rows);
            if(item.Rows.Count==0||(long)(page+1)*item.Size>=item.Count)break;
        }
        return result;
    }

    public void SaveMoneyTransfer(MoneyTransfer item)
        => Write((db,tx) =>
        {
            RequireFeature(db,tx,"cash"); N.Text(item.Note,"Aktarım açıklaması",1000);
            // Aktarım kimliği aynı işlemi güvenle idempotent yapar; tam aynı kayıt no-op, farklı kullanım çakışmadır.
            if(item.Source==item.Target||item.Amount<=0||N.M(N.C(item.Amount))!=item.Amount||item.Date.Year is<1900 or>2100)throw new InvalidOperationException("Farklı iki hesap ve iki ondalık basamaklı pozitif TL tutarı girin.");
            var existing=Query(db,"SELECT source,target,amount,date,note,canceled FROM money_transfers WHERE id=$i",r=>new{Source=r.GetString(0),Target=r.GetString(1),Amount=N.M(r.GetInt64(2)),Date=N.Date(r.GetString(3)),Note=r.GetString(4),Canceled=r.GetBoolean(5)},tx,("$i",item.Id)).SingleOrDefault();
            // A replay with identical fields returns without writing; a canceled transfer or any
            // differing field under the same id throws.
            if(existing!=null){if(existing.Canceled||existing.Source!=item.Source||existing.Target!=item.Target||existing.Amount!=item.Amount||existing.Date!=item.Date.Date||existing.Note!=item.Note)throw new InvalidOperationException("Bu aktarım kimliği daha önce kullanıldı; yeni işlem açın.");return 0;}
            // Both accounts must exist and be unarchived.
            foreach(var account in new[]{item.Source,item.Target})if(Scalar(db,"SELECT id FROM money_accounts WHERE id=$i AND archived=0",tx,("$i",account))==null)throw new InvalidOperationException("Etkin para hesabı seçin.");
            // The positional insert depends on the table's column order, and it stores canceled 0
            // and revision 1.
            Execute(db,"INSERT INTO money_transfers VALUES($i,$d,$s,$t,$a,$n,0,1)",tx,("$i",item.Id),("$d",N.Date(item.Date)),("$s",item.Source),("$t",item.Target),("$a",N.C(item.Amount)),("$n",item.Note));
            Audit(db,tx,"Kasa / banka aktarımı",item.Id,null,item);return 0;}, false);

    public void CancelMoneyTransfer(MoneyTransfer item)
        => Write((db,tx) =>
        {
            // The update succeeds only when the caller's revision still matches and the transfer
            // is not yet canceled. Any affected-row count other than 1 throws, and the revision is
            // bumped so stale copies fail later.
            if(Execute(db,"UPDATE money_transfers SET canceled=1,revision=revision+1 WHERE id=$i AND revision=$r AND canceled=0",tx,("$i",item.Id),("$r",item.Revision))!=1)throw new InvalidOperationException("Aktarım değişmiş veya iptal edilmiş.");
            Audit(db,tx,"Para aktarımı iptal",item.Id,item,null);return 0;}, true);

    public Page<MoneyTransfer> MoneyTransfers(int page=0,DateTime? from=null,DateTime? to=null)
    {
        // The count and the page are read in one deferred transaction, so both see the same data.
        using var db=Open(true,null);using var tx=db.BeginTransaction(deferred:true);
        // An empty string stands for an open bound in both queries.
        var p=new (string,object)[]{("$f",from!=null?N.Date(from.Value):""),("$t",to!=null?N.Date(to.Value):"")};
        long count=Convert.ToInt64(Scalar(db,"SELECT COUNT(*) FROM money_transfers WHERE ($f='' OR date>=$f) AND ($t='' OR date<=$t)",tx,p));
        // Out-of-range pages are clamped: with count 120, the last page is (119)/50=2, so page 9
        // becomes 2; with count 0, the page is 0.
        page=Math.Clamp(page,0,(int)Math.Max(0,(count-1)/50));
        // Ordering by id after date keeps the order stable across pages that share a date.
        return new(Query(db,"SELECT id,date,source,target,amount,note,canceled,revision FROM money_transfers WHERE ($f='' OR date>=$f) AND ($t='' OR date<=$t) ORDER BY date DESC,id LIMIT 50 OFFSET $o",r=>new MoneyTransfer(r.GetString(0),N.Date(r.GetString(1)),r.GetString(2),r.GetString(3),N.M(r.GetInt64(4)),r.GetString(5),r.GetBoolean(6),r.GetInt64(7)),tx,[.. p,("$o",page*50)]),count,page,50);
    }

    /// <summary>
    /// Serializes the document and its lines to JSON, passing dates through N.Date and numeric
    /// fields through N.Q; a null due or expiry date stays null.
    /// </summary>
    static string DocumentRequest(Document d)=>JsonSerializer.Serialize(new{type=d.TypeId,party=d.PartyId,date=N.Date(d.Date),due=d.Due==null?null:N.Date(d.Due.Value),currency=d.Currency,rate=N.Q(d.Rate),note=d.Note,returns=d.ReturnOf,lines=d.Lines.Select(l=>new{id=l.Id,product=l.ProductId,name=l.Name,quantity=N.Q(l.Quantity),price=N.Q(l.Price),discount=N.Q(l.Discount),tax=N.Q(l.Tax),taxIncluded=l.TaxIncluded,warehouse=l.WarehouseId,shelf=l.Shelf,lot=l.Lot,serial=l.Serial,expiry=l.Expiry==null?null:N.Date(l.Expiry.Value),source=l.SourceLineId,direction=l.StockDirection,extra=l.Extra,unit=l.InputUnit,inputPrice=l.InputPrice,factor=l.UnitFactor})});

    long SaveDocumentEnvelope(SqliteConnection db,SqliteTransaction tx,Document d)
    {
        var existing=Scalar(db,"SELECT revision FROM documents WHERE id=$i",tx,("$i",d.Id));
        // An existing document with revision 0 goes straight to SaveDocumentCore, skipping the
        // revision check, payment, refund check and draft removal.
        if(existing!=null&&d.Revision==0)return SaveDocumentCore(db,tx,d,false);
        if(existing!=null)
        {
            // Optimistic concurrency: the stored revision must equal the caller's revision.
            if(Convert.ToInt64(existing)!=d.Revision)throw new InvalidOperationException("Belge değişti. Yeniden açın.");
            // Active automatic payments from the previous save are canceled and unlinked before
            // the document is saved again, then audited one by one.
            foreach(var old in Query(db,"SELECT id,amount FROM cash WHERE auto_document=$i AND canceled=0",r=>new{Id=r.GetString(0),Amount=r.GetInt64(1)},tx,("$i",d.Id)))
            {Execute(db,"UPDATE cash SET canceled=1,auto_document=NULL,revision=revision+1 WHERE id=$i",tx,("$i",old.Id));Audit(db,tx,"Belge düzenlemesiyle eski ödeme iptal",old.Id,old,null);}
        }
        // Order matters here: the core save comes first, then the payment, then the return refund
        // check, and finally this user's draft of the document is deleted.
        var id=SaveDocumentCore(db,tx,d,false);SaveDocumentPayment(db,tx,d);CheckReturnRefunds(db,tx,d.Id);Execute(db,"DELETE FROM drafts_v3 WHERE user=$u AND id=$i",tx,("$u",Session.Id),("$i",d.Id));
        return id;
    }

    static void ReadDocumentPayment(SqliteConnection db,Document d)
    {
        // SingleOrDefault throws if more than one active automatic payment is linked to the
        // document.
        var paid=Query(db,"SELECT account,amount FROM cash WHERE auto_document=$i AND canceled=0",r=>new{Account=r.GetString(0),Amount=N.M(r.GetInt64(1))},null,("$i",d.Id)).SingleOrDefault();
        // The amount is left null when it equals BaseAmount, and set only when it differs.
        if(paid!=null)d.Payment=new Settlement{Enabled=true,AccountId=paid.Account,Amount=paid.Amount==d.BaseAmount?null:paid.Amount};
    }

    /// <summary>
    /// Throws if any uncanceled document points to this one through return_of.
    /// </summary>
    static void CheckLinkedReturns(SqliteConnection db,SqliteTransaction tx,string id)
    {if(Scalar(db,"SELECT id FROM documents WHERE return_of=$i AND canceled=0 LIMIT 1",tx,("$i",id))!=null)throw new InvalidOperationException("Bu belgeye bağlı iade var. Önce iadeyi iptal edin; asıl işlem değiştirilmedi.");}
}
