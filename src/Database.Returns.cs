/*
 * Checks documents before saving and computes return amounts. Replays a product's stock history by
 * location and by serial, writes the automatic cash entry for a document, cancels documents
 * together with those entries, drafts returns, and reads warehouses, money accounts and stock bins
 * from SQLite. Quantities and money are read from the database as integers and converted with N.D,
 * N.M and N.Q. CreateReturn builds a draft return without amounts, and ValidateDocumentV3 later
 * fills each return line's share inside the caller's transaction. Writes go through Write, which
 * hands each lambda a connection and a transaction.
 */
using Microsoft.Data.Sqlite;

namespace StokDepo;

public sealed partial class Database
{
    /// <summary>
    /// Mutates lines in place: for return documents it sets ReturnGross, ReturnNet and ReturnTax on
    /// every line, and for other documents it leaves them null, so the caller saves whatever this
    /// leaves behind.
    /// </summary>
    private static void ValidateDocumentV3(SqliteConnection db, SqliteTransaction tx, Document d)
    {
        if (d.Lines.Select(l => l.Id).Distinct().Count() != d.Lines.Count) throw new InvalidOperationException("Belgede yinelenen satır kimliği var. Satırı yeniden ekleyin.");
        foreach(var line in d.Lines)
        {
            // Cleared first so amounts from an earlier validation cannot survive once a document
            // stops being a return; only the return branch below sets them again.
            line.ReturnGross = line.ReturnNet = line.ReturnTax = null;
            if(Scalar(db,"SELECT id FROM warehouses WHERE id=$i AND archived=0",tx,("$i",line.WarehouseId)) is null) throw new InvalidOperationException("Etkin depo seçin.");
            if(line.Shelf.Length>80||line.Lot.Length>100||line.Serial.Length>100) throw new InvalidOperationException("Raf, lot veya seri bilgisi çok uzun.");
            // A missing or archived product yields the default tuple (null, false), so none of the
            // tracking rules below fire for it.
            var info=Query(db,"SELECT tracking,expiry_tracking FROM products WHERE id=$i AND archived=0",r=>(r.GetString(0),r.GetBoolean(1)),tx,("$i",line.ProductId)).SingleOrDefault();
            if(info.Item1=="Lot"&&string.IsNullOrWhiteSpace(line.Lot)) throw new InvalidOperationException(line.Name+": lot numarası girin.");
            // One unit per serial line matches the per-serial limit of one unit in stock that
            // ValidateLocationStock enforces.
            if(info.Item1=="Seri"&&(string.IsNullOrWhiteSpace(line.Serial)||line.Quantity!=1)) throw new InvalidOperationException(line.Name+": her seri numarası ayrı satırda ve miktarı 1 olmalı.");
            if(info.Item2&&line.Expiry is null) throw new InvalidOperationException(line.Name+": son kullanma tarihi girin.");
            if(line.Expiry is {} expiry && (expiry.Year<1900||expiry.Year>2200)) throw new InvalidOperationException("Son kullanma tarihi geçersiz.");
            if(d.TypeId!="transfer"&&line.StockDirection!=0) throw new InvalidOperationException("Stok yönü yalnızca transferde belirlenir.");
        }
        if(d.TypeId=="transfer"){
            // A transfer line moves stock out (-1) or in (1) at zero price and carries no party,
            // payment or return link.
            if(d.PartyId.Length>0||d.Payment.Enabled||d.ReturnOf.Length>0||d.Lines.Any(l=>l.StockDirection is not (-1 or 1)||l.Price!=0)) throw new InvalidOperationException("Transfer yalnızca stokları değiştirir.");
            // Warehouse and shelf are left out of the key, so only location may change: for
            // example, -5 out of one warehouse and +5 into another sums to zero and passes.
            foreach(var g in d.Lines.GroupBy(l=>(l.ProductId,l.Lot,l.Serial,l.Expiry))) if(g.Sum(l=>l.Quantity*l.StockDirection)!=0) throw new InvalidOperationException("Transfer giriş ve çıkış miktarları eşit olmalı.");
        }
        if(d.ReturnOf.Length==0){
            // Source line links are only meaningful on a return, so they are rejected when
            // ReturnOf is empty.
            if(d.Lines.Any(l=>l.SourceLineId.Length>0)) throw new InvalidOperationException("İade için asıl belge seçin.");
            return;
        }
        var org=Query(db,"SELECT "+DocCols+" FROM documents d JOIN types t ON t.id=d.type WHERE d.id=$i AND d.canceled=0",DocMap,tx,("$i",d.ReturnOf)).SingleOrDefault()??throw new InvalidOperationException("İadenin asıl belgesi bulunamadı veya iptal edilmiş.");
        if(!(org.TypeId=="sale"&&d.TypeId=="customer-return")&&!(org.TypeId=="purchase"&&d.TypeId=="supplier-return")) throw new InvalidOperationException("İade yönü asıl belgeyle eşleşmiyor.");
        if(org.PartyId!=d.PartyId||org.Currency!=d.Currency||org.Rate!=d.Rate||d.Date<org.Date) throw new InvalidOperationException("İade hesabı, dövizi ve kuru asıl belgeyle aynı; tarihi asıl belgeden sonra olmalı.");
        var old=Lines(db,org.Id,tx);
        foreach(var group in d.Lines.GroupBy(l=>l.SourceLineId)){
            var o=old.SingleOrDefault(l=>l.Id==group.Key)??throw new InvalidOperationException("İade satırı asıl belgede bulunamadı.");
            // Quantity already returned against this original line by other live documents;
            // excluding d.Id means re-saving an existing return does not count its own stored
            // lines.
            var done=N.D(Convert.ToInt64(Scalar(db,"SELECT COALESCE(SUM(l.quantity),0) FROM lines l JOIN documents d ON d.id=l.document WHERE l.source_line=$s AND d.canceled=0 AND d.id<>$i",tx,("$s",o.Id),("$i",d.Id))));
            if(group.Sum(l=>l.Quantity)>o.Quantity-done) throw new InvalidOperationException(o.Name+": iade miktarı kalan miktarı aşıyor.");
            if(group.Any(l=>l.ProductId!=o.ProductId||Math.Abs(l.Price-o.Price)>.0000001m||Math.Abs(l.Discount-o.Discount)>.0000001m||l.Tax!=o.Tax||l.TaxIncluded!=o.TaxIncluded||l.Unit!=o.Unit||l.Shelf!=o.Shelf||l.Lot!=o.Lot||l.Serial!=o.Serial||l.Expiry!=o.Expiry)) throw new InvalidOperationException("İadenin ürün, fiyat, vergi ve takip bilgisi asıl satırla aynı olmalı.");
            // Lines of other live documents returning this same original line that already carry
            // computed return amounts.
            var previous=Query(db,"SELECT DISTINCT d.id FROM documents d JOIN lines l ON l.document=d.id WHERE l.source_line=$s AND d.canceled=0 AND d.id<>$i",r=>r.GetString(0),tx,("$s",o.Id),("$i",d.Id)).SelectMany(id=>Lines(db,id,tx)).Where(l=>l.SourceLineId==o.Id&&l.ReturnGross is not null).ToList();
            // Remaining quantity, plus the original line's gross, net and tax minus the Gross, Net
            // and TaxAmount of those earlier return lines.
            decimal leftQty=o.Quantity-done,left=o.Gross-previous.Sum(l=>l.Gross),net=o.Net-previous.Sum(l=>l.Net),tax=o.TaxAmount-previous.Sum(l=>l.TaxAmount);
            foreach(var l in group){
                if(l.Quantity<=0||leftQty<=0) throw new InvalidOperationException("İade miktarı pozitif olmalı ve kalan miktarı aşmamalı.");
                // Extra is prorated against the original quantity, for example Extra 10 on 4 units
                // with 1 unit returned gives 2.50.
                l.Extra=decimal.Round(o.Extra*l.Quantity/o.Quantity,2,MidpointRounding.AwayFromZero);l.ClearConversion();
                // A line that takes all the remaining quantity gets the whole remainder, so
                // rounding residue lands on the last return. For example, gross 100 over 3 units:
                // returning 1 gives 33.33, and the next line of 2 takes the remaining 66.67 whole,
                // for a total of exactly 100.
                decimal Share(decimal initial)=> leftQty<=l.Quantity?initial:decimal.Round(initial*l.Quantity/leftQty,2,MidpointRounding.AwayFromZero);
                l.ReturnGross=Share(left);l.ReturnNet=Share(net);l.ReturnTax=Share(tax);
                leftQty-=l.Quantity;
                left-=l.ReturnGross.Value;net-=l.ReturnNet.Value;tax-=l.ReturnTax.Value;
            }
        }
    }
    /// <summary>
    /// Fails if, at any date, a product's running stock in one bin goes negative, a live bin sits
    /// in an archived warehouse, or one serial has more than one unit in stock.
    /// </summary>
    private static void ValidateLocationStock(SqliteConnection db,SqliteTransaction tx,string product)
    {
        // The key joins warehouse, shelf, lot, serial and expiry (empty when null) with tabs. Rows
        // are summed per date, so ins and outs on the same day net out before the check. Transfers
        // take their sign from the line's direction; every other type takes it from the type's
        // stock column.
        var bins=Query(db,"SELECT l.warehouse,l.shelf,l.lot,l.serial,COALESCE(l.expiry,''),d.date,SUM(l.quantity*(CASE WHEN d.type='transfer' THEN l.stock_direction ELSE t.stock END)) FROM lines l JOIN documents d ON d.id=l.document JOIN types t ON t.id=d.type WHERE d.canceled=0 AND l.product=$i GROUP BY l.warehouse,l.shelf,l.lot,l.serial,l.expiry,d.date ORDER BY d.date",r=>(string.Join('\t',Enumerable.Range(0,5).Select(r.GetString)),r.GetString(3),r.GetString(5),r.GetInt64(6)),tx,("$i",product));
        // The balance is checked after every date, not only at the end, so a sale dated before its
        // purchase fails. checked turns an Int64 overflow into an exception.
        var balances=new Dictionary<string,long>();foreach(var (key,serial,date,q) in bins){balances.TryGetValue(key,out var old);var next=checked(old+q);if(next<0) throw new InvalidOperationException($"{N.Date(date):dd.MM.yyyy}: seçilen depo / raf / lotta stok yetersiz. Ürünün başka depodaki stoğu kullanılamaz.");balances[key]=next;}
        var serials=Query(db,"SELECT l.serial,d.date,SUM(l.quantity*(CASE WHEN d.type='transfer' THEN l.stock_direction ELSE t.stock END)) FROM lines l JOIN documents d ON d.id=l.document JOIN types t ON t.id=d.type WHERE d.canceled=0 AND l.product=$i AND l.serial<>'' GROUP BY l.serial,d.date ORDER BY d.date",r=>(r.GetString(0),r.GetInt64(2)),tx,("$i",product));
        // Uses the final balances. The trailing tab stops one warehouse id from matching another
        // id that merely starts with it.
        foreach(var inactive in Query(db,"SELECT id FROM warehouses WHERE archived=1",r=>r.GetString(0),tx)){if(balances.Any(b=>b.Key.StartsWith(inactive+"\t",StringComparison.Ordinal)&&b.Value!=0))throw new InvalidOperationException("Bu işlem kapalı depoda görünmeyen stok oluşturur. Önce depoyu etkinleştirin.");}
        // Summed per serial across every bin, the running total must stay between 0 and N.Q(1),
        // that is, at most one unit in stock at any date.
        balances=[];foreach(var (serial,q) in serials){balances.TryGetValue(serial,out var old);var next=old+q;if(next<0||next>N.Q(1))throw new InvalidOperationException("Aynı seri numarasından stokta birden fazla bulunamaz: "+serial);balances[serial]=next;}
    }
    /// <summary>
    /// Reads the document's stored base_total, so the document row must already be written in this
    /// transaction. A finance value of 1 yields a Tahsilat entry and any other nonzero value an
    /// Ödeme entry.
    /// </summary>
    private void SaveDocumentPayment(SqliteConnection db,SqliteTransaction tx,Document d)
    {
        int finance=Convert.ToInt32(Scalar(db,"SELECT finance FROM types WHERE id=$i",tx,("$i",d.TypeId)));
        if(finance==0){if(d.Payment.Enabled)throw new InvalidOperationException("Yalnızca stok hareketinde para kaydı oluşturulmaz. Tahsilat / ödeme seçimini kapatın.");return;}
        if(d.Total==0){if(d.Payment.Enabled&&d.Payment.Amount>0)throw new InvalidOperationException("Belge toplamı sıfır; pozitif ödeme kaydedilemez. Fiyatı veya ödeme seçimini kontrol edin.");return;}
        // When a party is set and no payment is selected, no cash entry is written.
        if(!d.Payment.Enabled&&d.PartyId.Length>0) return;
        decimal baseTotal=N.M(Convert.ToInt64(Scalar(db,"SELECT base_total FROM documents WHERE id=$i",tx,("$i",d.Id))));
        // An enabled payment with no Amount means the full base total.
        decimal amount=d.Payment.Enabled?d.Payment.Amount??baseTotal:baseTotal;
        // Without a party only full payment is allowed, so any amount other than base_total is
        // rejected.
        if(d.PartyId.Length==0&&amount!=baseTotal) throw new InvalidOperationException("Kısmi ödeme için müşteri / tedarikçi seçin.");
        Execute(db,"UPDATE cash SET auto_document=NULL WHERE auto_document=$i AND canceled=1",tx,("$i",d.Id));
        SaveCashCore(db,tx,new CashEntry{Id="PAY-"+N.Id(),PartyId=d.PartyId,DocumentId=d.Id,Date=d.Date,Kind=finance==1?"Tahsilat":"Ödeme",Amount=amount,AccountId=d.Payment.AccountId,AutoDocument=d.Id,Note=d.Number+" ile birlikte kaydedildi"},"");
    }
    public void CancelDocumentWithPayment(Document d)=>Write((db,tx)=>{
        CheckLinkedReturns(db,tx,d.Id);
        // A live payment on this document that was not created automatically for it blocks
        // cancellation.
        if(Scalar(db,"SELECT id FROM cash WHERE document=$i AND canceled=0 AND (auto_document IS NULL OR auto_document<>$i) LIMIT 1",tx,("$i",d.Id))is not null) throw new InvalidOperationException("Belgede ayrıca eklenmiş ödeme var. Önce Kasa bölümünden bu ödemeyi iptal edin.");
        Execute(db,"UPDATE cash SET canceled=1,revision=revision+1 WHERE auto_document=$i AND canceled=0",tx,("$i",d.Id));
        // Optimistic concurrency: the update succeeds only if the revision still matches what the
        // caller loaded and the document is not already canceled.
        if(Execute(db,"UPDATE documents SET canceled=1,revision=revision+1,updated=$n WHERE id=$i AND revision=$r AND canceled=0",tx,("$n",DateTime.UtcNow.ToString("O")),("$i",d.Id),("$r",d.Revision))!=1) throw new InvalidOperationException("Belge değişti veya iptal edildi.");
        // These run after the document is marked canceled, so stock validation sees stock without
        // its lines. For example, canceling a purchase whose goods were sold later fails here.
        ValidateStock(db,tx,Lines(db,d.Id,tx).Select(l=>l.ProductId));CheckArchivedParty(db,tx,d.PartyId);CheckReturnRefunds(db,tx,d.Id);ReopenTradeDelivery(db,tx,d.Id);
        Audit(db,tx,"Belge ve bağlı ödeme iptal",d.Id,d,null);return 0;
    },true);
    /// <summary>
    /// Builds an unsaved return draft; the transaction only gives consistent reads and writes
    /// nothing.
    /// </summary>
    public Document CreateReturn(string id)
    {
        using var db=Open();
        using var tx=db.BeginTransaction(true);
        var org=Query(db,"SELECT "+DocCols+" FROM documents d JOIN types t ON t.id=d.type WHERE d.id=$i AND d.canceled=0 AND d.type IN ('sale','purchase')",DocMap,tx,("$i",id)).SingleOrDefault()??throw new InvalidOperationException("Geçerli alış veya satış belgesi seçin.");
        // The date is never earlier than the original's, matching the rule in ValidateDocumentV3.
        var d=new Document{ReturnOf=id,TypeId=org.TypeId=="sale"?"customer-return":"supplier-return",PartyId=org.PartyId,PartyName=org.PartyName,Currency=org.Currency,Rate=org.Rate,Date=DateTime.Today<org.Date?org.Date:DateTime.Today,Note=org.Number+" iadesi"};
        // Each line is cut to the quantity not yet returned (10 sold and 4 returned gives a draft
        // of 6). Fully returned lines are skipped. Each kept line gets a new id and points back to
        // the original line through SourceLineId.
        foreach(var l in Lines(db,id,tx)){decimal r=N.D(Convert.ToInt64(Scalar(db,"SELECT COALESCE(SUM(l.quantity),0) FROM lines l JOIN documents d ON d.id=l.document WHERE l.source_line=$i AND d.canceled=0",tx,("$i",l.Id))));if(l.Quantity<=r)continue;l.Quantity-=r;l.ClearConversion();l.SourceLineId=l.Id;l.Id=N.Id();d.Lines.Add(l);}
        if(d.Lines.Count==0) throw new InvalidOperationException("Bu belgenin tüm miktarı iade edilmiş.");tx.Commit();return d;
    }
    public List<Warehouse> Warehouses(bool archived=false)
    {
        using var db=Open();return Query(db,"SELECT id,name,archived FROM warehouses WHERE archived=$a ORDER BY name",r=>new Warehouse(r.GetString(0),r.GetString(1),r.GetBoolean(2)),null,("$a",archived?1:0));
    }
    public void SaveWarehouse(Warehouse w)=>Write((db,tx)=>{
        N.Text(w.Name,"Depo adı",80);
        if(w.Archived){
            if(w.Id=="main") throw new InvalidOperationException("Ana depo kapatılamaz.");
            // Archiving requires a net stock of zero across all live movements in the warehouse;
            // "main" can never be archived.
            if(Convert.ToInt64(Scalar(db,"SELECT COALESCE(SUM(l.quantity*(CASE WHEN d.type='transfer' THEN l.stock_direction ELSE t.stock END)),0) FROM lines l JOIN documents d ON d.id=l.document JOIN types t ON t.id=d.type WHERE l.warehouse=$i AND d.canceled=0",tx,("$i",w.Id)))!=0) throw new InvalidOperationException("Depoda stok var; önce transfer edin.");
        }
        Execute(db,"INSERT INTO warehouses VALUES($i,$n,$a) ON CONFLICT(id) DO UPDATE SET name=excluded.name,archived=excluded.archived",tx,("$i",w.Id),("$n",w.Name.Trim()),("$a",w.Archived?1:0));Audit(db,tx,"Depo tanımı",w.Id,null,w);return 0;
    },true);
    /// <summary>
    /// Balance is Tahsilat and Diğer gelir minus Ödeme and Diğer gider across live cash entries,
    /// plus live transfers into the account minus those out of it. Only non-archived accounts are
    /// listed.
    /// </summary>
    public List<MoneyAccount> MoneyAccounts(){using var db=Open();return Query(db,"SELECT a.id,a.name,a.kind,a.archived,COALESCE((SELECT SUM(CASE WHEN c.kind IN ('Tahsilat','Diğer gelir') THEN c.amount WHEN c.kind IN ('Ödeme','Diğer gider') THEN -c.amount ELSE 0 END) FROM cash c WHERE c.account=a.id AND c.canceled=0),0) +COALESCE((SELECT SUM(CASE WHEN m.target=a.id THEN m.amount ELSE -m.amount END) FROM money_transfers m WHERE (m.source=a.id OR m.target=a.id) AND m.canceled=0),0) FROM money_accounts a WHERE a.archived=0 ORDER BY a.name",r=>new MoneyAccount(r.GetString(0),r.GetString(1),r.GetString(2),r.GetBoolean(3),N.M(r.GetInt64(4))),null);}
    /// <summary>
    /// Archiving is always refused; an insert stores archived as 0 and an update leaves it
    /// untouched.
    /// </summary>
    public void SaveMoneyAccount(MoneyAccount a)=>Write((db,tx)=>{N.Text(a.Name,"Hesap adı",80);if(a.Kind is not ("Nakit" or "Banka" or "Kart"))throw new InvalidOperationException("Hesap türü seçin.");if(a.Archived)throw new InvalidOperationException("Hareket geçmişini korumak için para hesapları kapatılamaz.");Execute(db,"INSERT INTO money_accounts VALUES($i,$n,$k,0) ON CONFLICT(id) DO UPDATE SET name=excluded.name,kind=excluded.kind",tx,("$i",a.Id),("$n",a.Name.Trim()),("$k",a.Kind));Audit(db,tx,"Para hesabı",a.Id,null,a);return 0;},true);
    /// <summary>
    /// An empty product or warehouse disables that filter through 1=1. The search text matches
    /// product search text, serial or lot, with backslash as the LIKE escape. Bins that net to zero
    /// are omitted.
    /// </summary>
    private static List<StockBin> ReadBins(SqliteConnection db,SqliteTransaction? tx,string product,string warehouse,string search,int limit=5000)
        =>Query(db,$@"SELECT p.id,p.name,p.code,p.unit,l.warehouse,w.name,l.shelf,l.lot,l.serial,l.expiry,SUM(l.quantity*({StockSign}))
FROM lines l JOIN products p ON p.id=l.product JOIN warehouses w ON w.id=l.warehouse JOIN documents d ON d.id=l.document JOIN types t ON t.id=d.type
WHERE d.canceled=0 AND {(product.Length==0?"1=1":"p.id=$p")} AND {(warehouse.Length==0?"1=1":"w.id=$w")} AND (p.search LIKE $q ESCAPE '\' OR l.serial LIKE $q ESCAPE '\' OR l.lot LIKE $q ESCAPE '\')
GROUP BY p.id,l.warehouse,l.shelf,l.lot,l.serial,l.expiry HAVING SUM(l.quantity*({StockSign}))<>0
ORDER BY p.name,p.code,w.name,l.shelf,l.lot,l.serial LIMIT $limit",r=>new StockBin(r.GetString(0),r.GetString(1),r.GetString(2),r.GetString(3),r.GetString(4),r.GetString(5),r.GetString(6),r.GetString(7),r.GetString(8),r.IsDBNull(9)?null:N.Date(r.GetString(9)),N.D(r.GetInt64(10))),tx,("$p",product),("$w",warehouse),("$q",Search(search)),("$limit",limit));
    public List<StockBin> StockBins(string product="",string warehouse="",string search="",int limit=5000)
    {
        using var db=Open();
        // The limit is clamped to 1..50001 before it reaches the query.
        return ReadBins(db,null,product,warehouse,search,Math.Clamp(limit,1,50001));
    }
}
