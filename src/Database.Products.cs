/*
 * Restores the archive from a backup file, writes daily automatic backups, applies bulk price and
 * tax changes, and reads and saves products. Restore stages the source in a separate file,
 * validates and upgrades it there, backs up the live archive, and only then copies the staged data
 * over the live file. Bulk pricing runs in two steps: the preview computes the new prices and a
 * fingerprint of product ids and revisions, and the apply step recomputes both inside its write
 * transaction and stops if anything moved. Product writes go through SaveProductCore, which
 * rejects stale edits by comparing revisions and writes an audit entry for each save.
 */
using System.Data;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;
namespace StokDepo;
public sealed partial class Database
{
    /// <summary>
    /// Rejects a database unless its application_id equals AppId, its user_version is from 1 to
    /// SchemaVersion, its integrity check passes, it has no foreign key violations and at least one
    /// active administrator exists. It then counts each table expected at that version, so a
    /// missing table fails the restore with a SqliteException.
    /// </summary>
    internal static void ValidateBackup(SqliteConnection db)
    {
        // A user_version of 0 means the file was never initialised, and a version above
        // SchemaVersion comes from a newer build, so both are refused.
        if(Convert.ToInt32(Scalar(db,"PRAGMA application_id"))!=AppId||Convert.ToInt32(Scalar(db,"PRAGMA user_version"))is<1 or>SchemaVersion)throw new InvalidDataException("Bu dosya desteklenen bir Stok Depo yedeği değil veya daha yeni bir sürüme ait.");
        // integrity_check returns the single row "ok" only when it finds no problems; any other
        // first row is an error description.
        if((string)Scalar(db,"PRAGMA integrity_check")!="ok")throw new InvalidDataException("Yedek dosyasının bütünlüğü bozulmuş.");
        // foreign_key_check returns one row per violating reference, so a single row is enough to
        // refuse the file.
        if(Query<object>(db,"PRAGMA foreign_key_check",r=>r.GetValue(0)).Count>0)throw new InvalidDataException("Yedekte eksik bağlantılı kayıtlar var.");
        if(Convert.ToInt64(Scalar(db,"SELECT COUNT(*) FROM users WHERE archived=0 AND role='Yönetici'"))<1)throw new InvalidDataException("Yedekte etkin yönetici bulunamadı.");
        // The COUNT results are discarded; each query exists only to throw when its table is
        // absent.
        foreach(var t in new[]{"products","parties","documents","lines","cash","allocations","images","settings","types","lists","audit","drafts","migrations"})Scalar(db,"SELECT COUNT(*) FROM "+t);
        // The expected tables grow with the schema: version 3 adds the recovery tables, 4 adds
        // warehouses and accounts, and 6 adds the trade and rule tables.
        if(Convert.ToInt32(Scalar(db,"PRAGMA user_version"))>=3)foreach(var t in new[]{"user_recovery","recovery_limit"})Scalar(db,"SELECT COUNT(*) FROM "+t);
        if(Convert.ToInt32(Scalar(db,"PRAGMA user_version"))>=4)foreach(var t in new[]{"warehouses","money_accounts","drafts_v3","v3_operations"})Scalar(db,"SELECT COUNT(*) FROM "+t);
        if(Convert.ToInt32(Scalar(db,"PRAGMA user_version"))>=6)foreach(var t in new[]{"view_preferences","trade_files","trade_lines","vendor_offers","trade_history","trade_receipts","trade_operations","trade_attachments","unit_rules","price_rules","money_transfers"})Scalar(db,"SELECT COUNT(*) FROM "+t);
    }
    /// <summary>
    /// Requires an administrator session and holds gate throughout, so no other write on this
    /// instance can interleave with the overwrite. Returns the path of the safety backup taken just
    /// before the live archive was replaced. The staged file is deleted in the finally block
    /// whether the restore succeeds or fails.
    /// </summary>
    public string Restore(string source)
    {
        lock(gate){
            // This connection is used only for the permission and trial check and is closed
            // immediately.
            using(var held=Open(false)) Require(held,true);
            // GetFullPath normalises relative input so it can be compared with Path; the
            // comparison ignores case.
            var src=System.IO.Path.GetFullPath(source);if(src.Equals(Path,StringComparison.OrdinalIgnoreCase))throw new InvalidOperationException("Etkin arşiv geri yükleme kaynağı olamaz.");
            var staged=System.IO.Path.Combine(Root,"restore-"+N.Id()+".sqlite");
            try{
                using(var input=Open(true,src))using(var work=Open(false,staged)){input.BackupDatabase(work);ValidateBackup(work);Execute(work,"PRAGMA foreign_keys=OFF");
                    using(var tx=work.BeginTransaction()){UpgradeSchema(work,tx);ValidateUpgradeLinks(work,tx);tx.Commit();Execute(work,"PRAGMA foreign_keys=ON");}}
                // The name combines a timestamp to the second with six characters of a fresh id,
                // so two restores in the same second do not overwrite each other's safety copy.
                var backup=System.IO.Path.Combine(Root,"Yedekler","Geri-yukleme-oncesi-"+DateTime.Now.ToString("yyyyMMdd-HHmmss")+"-"+N.Id()[..6]+".stokyedek");
                // The live archive is backed up before it is overwritten, so the previous data
                // survives a bad restore. The staged data is then copied onto the live file and
                // validated a second time.
                Backup(backup,true);using(var input=Open(true,staged))using(var work=Open(false)){input.BackupDatabase(work);ValidateBackup(work);}
                // The session is cleared because the users table has just been replaced and the
                // current user may not exist in the restored data.
                Session=null;return backup;
            }finally{if(File.Exists(staged))File.Delete(staged);}
        }
    }
    /// <summary>
    /// Uses the configured folder, normalised, when one is set; otherwise uses a Yedekler folder
    /// under Root.
    /// </summary>
    public string BackupDirectory(){var s=ReadSettings();return !string.IsNullOrWhiteSpace(s.BackupFolder)?System.IO.Path.GetFullPath(s.BackupFolder):System.IO.Path.Combine(Root,"Yedekler");}
    /// <summary>
    /// When the settings row is missing, Scalar returns null, the literal "null" deserialises to
    /// null, and a placeholder status with an empty path is returned.
    /// </summary>
    public BackupStatus LastBackup(){using var db=Open();return JsonSerializer.Deserialize<BackupStatus>(Scalar(db,"SELECT value FROM settings WHERE key='last_backup'")as string??"null")??new BackupStatus("",null,"Henüz otomatik yedek yok.");}
    /// <summary>
    /// Writes at most one automatic backup per day, named with the date, then prunes older
    /// automatic backups beyond the configured count. It returns early before setup has been
    /// completed or when automatic backups are turned off.
    /// </summary>
    public void DailyBackup()
    {
        if(NeedsSetup)return;var settings=ReadSettings();if(!settings.AutoBackup)return;
        lock(gate){
        var directory=BackupDirectory();Directory.CreateDirectory(directory);var path=System.IO.Path.Combine(directory,"Otomatik-"+DateTime.Today.ToString("yyyyMMdd")+".stokyedek");
        // All three checks must match to skip the backup. A changed backup folder gives a new
        // path, and a deleted file fails File.Exists; either one causes a fresh backup.
        var last=LastBackup();if(last.Date?.Date==DateTime.Today&&last.Path==path&&File.Exists(path))return;
        // Only after Backup returns is the status recorded in settings, as JSON under the key
        // last_backup.
        Backup(path,true);using var status=Open();Execute(status,"INSERT INTO settings VALUES('last_backup',$j) ON CONFLICT(key) DO UPDATE SET value=excluded.value",null,("$j",JsonSerializer.Serialize(new BackupStatus(path,DateTime.Now,"Tam yedek doğrulandı."))));
        // The wildcard ? matches any character, so the regex narrows the list to exactly eight
        // digits. Backups with other names are never pruned. Because yyyyMMdd sorts by date,
        // keeping BackupKeep=7 of 9 files deletes the two oldest.
        foreach(var old in new DirectoryInfo(directory).GetFiles("Otomatik-????????.stokyedek").Where(f=>Regex.IsMatch(f.Name,@"^Otomatik-\d{8}\.stokyedek$")).OrderByDescending(f=>f.Name).Skip(settings.BackupKeep))old.Delete();
        }
    }
    /// <summary>
    /// Range checks for settings. An empty BackupFolder means the default folder; any other value
    /// must be a fully qualified path. The GetFullPath result is discarded and is called only for
    /// any exception it raises.
    /// </summary>
    static void ValidateSettingsV3(Settings s){
        if(s.BackupKeep is<2 or>365||s.ExpiryWarningDays is<0 or>3650||s.LabelColumns is<1 or>5||s.LabelRows is<1 or>12)throw new InvalidOperationException("Yedek sayısı 2–365, uyarı süresi 0–3650 gün, etiket sütunu 1–5 ve satırı 1–12 olmalı.");
        if(s.OutputNote.Length>2000)throw new InvalidOperationException("Belge dipnotu en fazla 2000 karakter olmalı.");
        if(s.BackupFolder.Length>0){if(!System.IO.Path.IsPathFullyQualified(s.BackupFolder))throw new InvalidOperationException("Yedek için tam klasör yolu seçin.");_ = System.IO.Path.GetFullPath(s.BackupFolder);}
    }
    /// <summary>
    /// Loads the active products for one of three scopes, ordered by id so the fingerprint is
    /// stable. Throws when the scope label is unknown, when a selected product is no longer active,
    /// or when the result is empty or larger than 50,000.
    /// </summary>
    List<Product> BulkScope(SqliteConnection db,SqliteTransaction tx,string scope,string category,IReadOnlyList<string> selected){
        if(scope is not("Seçili ürünler" or "Kategori" or "Tüm ürünler"))throw new InvalidOperationException("Güncelleme kapsamını seçin.");
        var rows=Query(db,"SELECT "+ProductColumns+" FROM products p WHERE archived=0"+(scope=="Kategori"?" AND category=$category":"")+" ORDER BY id",ProductMap,tx,("$category",category));
        // Duplicate ids collapse in the set before the counts are compared, so repeats in selected
        // are not an error. A selected id that is archived or missing leaves rows shorter than
        // ids, and the call throws.
        if(scope=="Seçili ürünler"){var ids=selected.ToHashSet(StringComparer.Ordinal);rows=rows.Where(p=>ids.Contains(p.Id)).ToList();if(ids.Count!=rows.Count)throw new InvalidOperationException("Seçili ürün değişti veya arşivlendi. Listeyi yenileyin.");}
        if(rows.Count is<1 or>50_000)throw new InvalidOperationException("En az bir, en fazla 50.000 aktif ürün seçin.");
        return rows;
    }
    /// <summary>
    /// Hashes "id:revision" lines in id order with SHA-256. For example, products a at revision 3
    /// and b at revision 1 hash "a:3\nb:1". Any save raises a revision, and any product entering or
    /// leaving the scope changes the list, so any of these changes the hash.
    /// </summary>
    static string BulkFingerprint(IEnumerable<Product> rows)=>Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(string.Join("\n",rows.Select(p=>p.Id+":"+p.Revision)))));
    static void ValidateBulk(decimal? increase,decimal? tax){
        // The increase is a percentage from -100 to 1000, and tax is from 0 to 100. At least one
        // of the two must be given.
        if((increase is<-100 or>1000)||(tax is<0 or>100)||(increase is null&&tax is null))throw new InvalidOperationException("Fiyat değişimi -100–1000; KDV 0–100 arasında olmalı. En az bir değer girin.");
        if(increase is not null)N.Q(increase.Value);if(tax is not null)N.Q(tax.Value);
    }
    /// <summary>
    /// Computes the proposed prices without writing anything. It opens a read-only connection and
    /// runs the scope query and permission check inside one transaction, so they see a single
    /// consistent snapshot.
    /// </summary>
    public BulkPricePreview PreviewBulkPrices(string scope,string category,IReadOnlyList<string> selected,decimal? increase,decimal? tax){
        ValidateBulk(increase,tax);using var db=Open(true);using var tx=db.BeginTransaction();Require(db,true,true,tx);
        var rows=BulkScope(db,tx,scope,category,selected);var list=rows.Select(p=>{
            // The new price is rounded to four decimals, away from zero. For example, 12.345 with
            // a 5% increase is 12.96225, which becomes 12.9623. With no increase the factor is 1
            // and the price is unchanged.
            var sell=decimal.Round(p.Sell*(1+(increase??0)/100m),4,MidpointRounding.AwayFromZero);N.Q(sell);
            return new BulkPriceRow(p.Id,p.Revision,p.Name,p.Sell,sell,p.Tax,tax??p.Tax);
        }).ToList();
        // Selected ids are stored de-duplicated. The fingerprint is taken from the same rows that
        // produced the preview lines.
        var result=new BulkPricePreview(scope,category,selected.Distinct().ToArray(),increase,tax,BulkFingerprint(rows),list);tx.Commit();return result;
    }
    /// <summary>
    /// Administrator-only. The preview's values are validated again because the preview object
    /// comes from the caller. Everything runs in one transaction, so either every product is
    /// updated or none is. Returns the number of products changed.
    /// </summary>
    public int ApplyBulkPrices(BulkPricePreview preview)=>Write((db,tx)=>{
        ValidateBulk(preview.Increase,preview.Tax);var rows=BulkScope(db,tx,preview.Scope,preview.Category,preview.Selected);
        // The scope is recomputed inside the write transaction. A different count or fingerprint
        // means a product was edited, archived or added since the preview, and nothing is written.
        if(rows.Count!=preview.Rows.Count||BulkFingerprint(rows)!=preview.Fingerprint)throw new InvalidOperationException("Önizlemeden sonra ürünler değişti. Hiçbir ürün güncellenmedi; yeniden önizleyin.");
        var changes=new List<object>();
        foreach(var p in rows){var old=p.Sell;var oldTax=p.Tax;
            if(preview.Increase!=null)p.Sell=decimal.Round(p.Sell*(1+preview.Increase.Value/100m),4,MidpointRounding.AwayFromZero);
            // SaveProductCore checks each product's revision, raises it by one and writes a
            // per-product audit entry. The revisions were just read in this transaction, so the
            // check passes.
            if(preview.Tax!=null)p.Tax=preview.Tax.Value;N.Q(p.Sell);SaveProductCore(db,tx,p);changes.Add(new{id=p.Id,oldSell=old,oldTax,newSell=p.Sell,newTax=p.Tax});}
        // A single batch audit entry records the parameters and every product's old and new price
        // and tax.
        Audit(db,tx,"Toplu fiyat / KDV",N.Id(),new{preview.Scope,preview.Category,preview.Increase,preview.Tax},changes);return rows.Count;
    },true);
    /// <summary>
    /// The column ordinals 0–20 must follow the order of ProductColumns. Products reads stock and
    /// usage at ordinals 21 and 22 after these columns. A NULL image becomes null.
    /// </summary>
    static Product ProductMap(SqliteDataReader r)=>new(){Id=r.GetString(0),Name=r.GetString(1),Barcode=r.GetString(2),Category=r.GetString(3),Unit=r.GetString(4),Buy=N.D(r.GetInt64(5)),Sell=N.D(r.GetInt64(6)),Critical=N.D(r.GetInt64(7)),Tax=N.D(r.GetInt64(8)),LeadDays=r.GetInt32(9),SupplierId=r.GetString(10),Note=r.GetString(11),ImageId=r.IsDBNull(12)?null:r.GetString(12),Revision=r.GetInt64(13),Archived=r.GetBoolean(14),Code=r.GetString(15),Brand=r.GetString(16),Model=r.GetString(17),Tracking=r.GetString(18),TrackExpiry=r.GetBoolean(19),Shelf=r.GetString(20)};
    /// <summary>
    /// No archived filter is applied, so archived products are returned too. Stock is computed
    /// separately through Stock.
    /// </summary>
    public Product? GetProduct(string id){using var db=Open();var p=Query(db,"SELECT "+ProductColumns+" FROM products p WHERE p.id=$i",ProductMap,null,("$i",id)).FirstOrDefault();if(p is not null)p.Stock=N.D(Stock(db,id));return p;}
    /// <summary>
    /// Stock sums each line's quantity times a sign from uncanceled documents: transfers use the
    /// line's own stock_direction, and every other type uses its type's stock sign (+1, -1 or 0).
    /// </summary>
    public Page<Product> Products(string search="",int page=0,int size=50,bool critical=false){using var db=Open();var where="p.archived=0 AND p.search LIKE $q ESCAPE '\\'";var stockExpr="COALESCE((SELECT SUM(l.quantity*(CASE WHEN d.type='transfer' THEN l.stock_direction ELSE t.stock END)) FROM lines l JOIN documents d ON d.id=l.document JOIN types t ON t.id=d.type WHERE d.canceled=0 AND l.product=p.id),0)";
        // Usage is outgoing quantity over the 30 days from today-29 through today, excluding
        // supplier returns.
        var usageExpr="COALESCE((SELECT SUM(l.quantity) FROM lines l JOIN documents d ON d.id=l.document JOIN types t ON t.id=d.type WHERE d.canceled=0 AND l.product=p.id AND t.stock=-1 AND d.type<>'supplier-return' AND d.date>=$since AND d.date<=$today),0)";
        // A product counts as critical when its stock is at or below its critical level, or when
        // it has a lead time and its stock is at or below expected usage over that lead time. For
        // example, usage 60 with lead 15 gives 60*15/30 = 30, so a stock of 25 is flagged.
        if(critical)where+=$" AND ({stockExpr}<=p.critical OR (p.lead>0 AND {stockExpr}<={usageExpr}*p.lead/30))";
        var total=Convert.ToInt64(Scalar(db,"SELECT COUNT(*) FROM products p WHERE "+where,null,("$q",Search(search)),("$since",N.Date(DateTime.Today.AddDays(-29))),("$today",N.Date(DateTime.Today))));
        // The page is clamped to the last existing page. With 120 rows and size 50, the last page
        // is (120-1)/50 = 2, so a request for page 5 returns page 2. With no rows, page 0 is
        // returned.
        page=Math.Clamp(page,0,(int)Math.Max(0,(total-1)/size));
        // Forecast spreads the 30-day usage per day and multiplies it by the lead time. For
        // example, 60 used with a 15-day lead gives 30.
        var items=Query(db,"SELECT "+ProductColumns+$",{stockExpr},{usageExpr} FROM products p WHERE {where} ORDER BY p.name,p.id LIMIT $l OFFSET $o",r=>{var p=ProductMap(r);p.Stock=N.D(r.GetInt64(21));p.Forecast=N.D(r.GetInt64(22))/30m*p.LeadDays;return p;},null,("$q",Search(search)),("$l",size),("$o",page*size),("$since",N.Date(DateTime.Today.AddDays(-29))),("$today",N.Date(DateTime.Today)));return new(items,total,page,size);}
    /// <summary>
    /// Validates, checks revisions and upserts one product row inside the caller's transaction. The
    /// row is written with revision+1, but p.Revision itself is not changed here. It also records
    /// unit and category in lists, stores a new image if one is supplied, passes the old row to
    /// SaveProductV3 and writes an audit entry with the old and new values.
    /// </summary>
    void SaveProductCore(SqliteConnection db,SqliteTransaction tx,Product p,byte[]? image=null){
        RequireFeature(db,tx,"catalog");
        N.Text(p.Name,"Ürün adı",200);N.Text(p.Unit,"Birim",60);N.Text(p.Category,"Kategori",60);if(p.Barcode.Length>120||p.Note.Length>4000)throw new InvalidOperationException("Barkod veya açıklama çok uzun.");
        if(p.Buy<0||p.Sell<0||p.Critical<0||p.Tax<0||p.Tax>100||p.LeadDays<0||p.LeadDays>3650)throw new InvalidOperationException("Fiyat, stok sınırı ve oranları kontrol edin.");
        var old=Query<Product>(db,"SELECT "+ProductColumns+" FROM products p WHERE id=$i",ProductMap,tx,("$i",p.Id)).FirstOrDefault();
        // Optimistic concurrency: a product with no row must arrive with revision 0, and an
        // existing row must be active with the same revision. Otherwise the edit was made against
        // stale data and is refused.
        if(old is null&&p.Revision!=0)throw new InvalidOperationException("Bu ürün silinmiş. Listeyi yenileyin; eski düzenleme kaydedilmedi.");if(old is not null&&(old.Archived||old.Revision!=p.Revision))throw new InvalidOperationException("Ürün başka bir ekranda değişti. Yeniden açın.");
        // Only active products with a non-empty trimmed barcode are compared, which matches the
        // partial unique index. Checking first gives a readable message instead of a constraint
        // error.
        if(p.Barcode.Trim().Length>0&&Convert.ToInt64(Scalar(db,"SELECT COUNT(*) FROM products WHERE barcode=$b AND archived=0 AND id<>$i",tx,("$b",p.Barcode.Trim()),("$i",p.Id)))>0)throw new InvalidOperationException("Bu barkod başka bir üründe kullanılıyor.");
        // The limit is 3 MiB. Images are keyed by their SHA-256 hex, and INSERT OR IGNORE makes
        // identical images share one row.
        if(image!=null){if(image.Length>3145728)throw new InvalidOperationException("İşlenmiş ürün resmi çok büyük.");p.ImageId=Convert.ToHexString(SHA256.HashData(image));Execute(db,"INSERT OR IGNORE INTO images VALUES($i,$b)",tx,("$i",p.ImageId),("$b",image));}
        foreach(var(k,n)in new[]{("unit",p.Unit),("category",p.Category)})Execute(db,"INSERT OR IGNORE INTO lists VALUES($k,$n)",tx,("$k",k),("$n",n));
        // The search column stores name, barcode, category and note folded into one string;
        // Products matches it with LIKE.
        Execute(db,"INSERT INTO products(id,name,barcode,category,unit,buy,sell,critical,tax,lead,supplier,note,image,revision,search)\nVALUES($i,$n,$b,$c,$u,$buy,$sell,$critical,$tax,$lead,$supplier,$note,$image,$revision,$search)\nON CONFLICT(id)DO UPDATE SET name=excluded.name,barcode=excluded.barcode,category=excluded.category,unit=excluded.unit,buy=excluded.buy,sell=excluded.sell,critical=excluded.critical,tax=excluded.tax,lead=excluded.lead,supplier=excluded.supplier,note=excluded.note,image=excluded.image,revision=excluded.revision,search=excluded.search",tx,("$i",p.Id),("$n",p.Name.Trim()),("$b",p.Barcode.Trim()),("$c",p.Category),("$u",p.Unit),("$buy",N.Q(p.Buy)),("$sell",N.Q(p.Sell)),("$critical",N.Q(p.Critical)),("$tax",N.Q(p.Tax)),("$lead",p.LeadDays),("$supplier",p.SupplierId),("$note",p.Note),("$image",p.ImageId),("$revision",p.Revision+1),("$search",N.Fold(p.Name+" "+p.Barcode+" "+p.Category+" "+p.Note)));
        SaveProductV3(db,tx,p,old);
        Audit(db,tx,"Ürün kaydı",p.Id,old,p);
    }
    /// <summary>
    /// Saves a product and, for a new product with a positive opening quantity, also creates a
    /// stock-in document at the buy price. Both are in the same transaction, so they commit or fail
    /// together.
    /// </summary>
    public void SaveProduct(Product p,byte[]? image=null,decimal opening=0)
    {
        // The revision is captured before Write because SaveProductCore checks against it and the
        // opening-stock decision depends on whether it was 0.
        var revision=p.Revision;
        Write((db,tx)=>{
            if(opening<0)throw new InvalidOperationException("Başlangıç stoku negatif olamaz.");
            SaveProductCore(db,tx,p,image);
            if(revision==0&&opening>0)SaveDocumentCore(db,tx,new Document{TypeId="stock-in",Note="Ürün açılış stoğu",Lines=[new Line{ProductId=p.Id,Name=p.Name,Unit=p.Unit,Quantity=opening,Price=p.Buy,Shelf=p.Shelf}]},false);return 0;
        },false);
        // The caller's object is updated only after commit, so a failed save leaves it with its
        // original revision and it can be retried.
        p.Revision=revision+1;
    }
    /// <summary>
    /// Administrator-only. ReadProductRemoval supplies a block reason, and a non-empty reason stops
    /// the archive.
    /// </summary>
    public void ArchiveProduct(Product p)=>Write((db,tx)=>{var state=ReadProductRemoval(db,tx,p.Id);if(state.BlockReason.Length>0)throw new InvalidOperationException(state.BlockReason);
        // The update matches only the expected revision of an active row. Zero affected rows means
        // someone else changed it, and the throw rolls back the transaction.
        if(Execute(db,"UPDATE products SET archived=1,revision=revision+1 WHERE id=$i AND revision=$r AND archived=0",tx,("$i",p.Id),("$r",p.Revision))!=1)throw new InvalidOperationException("Kayıt değişti. Listeyi yenileyin.");Audit(db,tx,"Ürün arşivleme",p.Id,state.Product,null);return 0;},true);
}
