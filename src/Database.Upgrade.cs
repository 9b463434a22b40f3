using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace StokDepo;
public sealed partial class Database
{
    /// <summary>
    /// Returns null when the setting row is missing or its value is empty, because an empty string
    /// is how SetPeriodLock stores a cleared lock.
    /// </summary>
    public DateTime? PeriodLock()
    {
        using var db = Open();
        var v = Scalar(db, "SELECT value FROM settings WHERE key='period_lock_date'") as string;
        return string.IsNullOrEmpty(v) ? null : N.Date(v);
    }
    /// <summary>
    /// A null until clears the lock. expected must be the lock value the caller last read, and it
    /// is compared with the stored value before anything is written.
    /// </summary>
    public void SetPeriodLock(DateTime? until, DateTime? expected, string password)
    {
        // Checked before taking the gate and the password: a date after today, or a year before
        // 1900, is rejected without touching the database.
        if (until.HasValue && (until.Value.Date > DateTime.Today || until.Value.Year < 1900)) throw new InvalidOperationException("Kilit tarihi bugün veya geçmiş bir tarih olmalı.");
        // Holding gate keeps the password check, the compare and the write from overlapping with
        // the other gated operations in this class.
        lock (gate)
        {
            ConfirmAdministrator(password);
            using var db = Open(false);
            using var tx = db.BeginTransaction();
            Require(db, true, false, tx);
            var current = Scalar(db, "SELECT value FROM settings WHERE key='period_lock_date'", tx) as string ?? "";
            // Optimistic concurrency check: expected null is compared as "". If another screen
            // stored a lock after this caller read an empty value, the values differ, the method
            // throws, and the uncommitted transaction writes nothing.
            if (current != (expected.HasValue ? N.Date(expected.Value) : "")) throw new InvalidOperationException("Dönem kilidi başka bir ekrandan değişti. Pencereyi yeniden açın.");
            var value = until.HasValue ? N.Date(until.Value.Date) : "";
            // The upsert keeps one settings row; clearing stores "" instead of deleting the row,
            // which PeriodLock and the period triggers both treat as no lock.
            Execute(db, "INSERT INTO settings VALUES('period_lock_date',$v) ON CONFLICT(key) DO UPDATE SET value=excluded.value", tx, ("$v", value));
            // The audit entry carries the old and new values and shares the transaction, so it is
            // saved only if the lock change commits.
            Audit(db, tx, "Dönem kilidi", "period_lock_date", current, value);
            tx.Commit();
        }
    }
    /// <summary>
    /// Runs Require before and after Login for the current session name. A wrong password, or a
    /// session that fails the check after logging in again, stops the caller before it writes.
    /// </summary>
    private void ConfirmAdministrator(string password)
    {
        using (var check = Open()) Require(check, true, false);
        Login(Session.Name, password);
        using var verified = Open();
        Require(verified, true, false);
    }
    /// <summary>
    /// Returns the full path of the backup written before the reset. The confirmation text must
    /// match exactly after trimming, or nothing happens.
    /// </summary>
    public string ResetBusiness(string password, string confirmation, string backupFile)
    {
        if (confirmation.Trim() != "İŞLETMEMİ SIFIRLA") throw new InvalidOperationException("Onay alanına İŞLETMEMİ SIFIRLA yazın.");
        var file = System.IO.Path.GetFullPath(backupFile);
        // The backup must go to a path with the .stokyedek extension that is not already a file or
        // folder, so an existing file is never overwritten.
        if (!file.EndsWith(".stokyedek", StringComparison.OrdinalIgnoreCase) || File.Exists(file) || Directory.Exists(file)) throw new InvalidOperationException("Yedek için yeni ve kullanılmamış bir .stokyedek dosyası seçin.");
        lock (gate)
        {
            ConfirmAdministrator(password);
            // The backup runs before any data is replaced; if it throws, the reset does not
            // proceed.
            Backup(file, false);
            // The staging folder name includes a new id so that repeated resets do not share a
            // folder.
            var stage = System.IO.Path.Combine(Root, "reset-stage-" + N.Id());
            try
            {
                var fresh = new Database(stage, true, null, null);
                using (var source = fresh.Open(true))
                using (var target = Open(false))
                {
                    // The copy goes ahead only if the new database still reports NeedsSetup and
                    // its integrity check returns exactly "ok".
                    if (!fresh.NeedsSetup || (string)Scalar(source, "PRAGMA integrity_check")! != "ok") throw new InvalidDataException("Yeni çalışma alanı doğrulanamadı; sıfırlama yapılmadı.");
                    // The SQLite online backup copies the whole fresh database over the live one,
                    // replacing every table's content in one step.
                    source.BackupDatabase(target);
                    Session = null;
                    return file;
                }
            }
            finally
            {
                // Runs after the return as well as on failure. It deletes the staging database
                // together with its WAL and SHM side files, then the folder; cleanup errors are
                // swallowed so they never replace the method's result or exception.
                foreach (var name in new[] { "stokdepo.sqlite", "stokdepo.sqlite-wal", "stokdepo.sqlite-shm" })
                    try { File.Delete(System.IO.Path.Combine(stage, name)); } catch { }
                try { Directory.Delete(stage); } catch { }
            }
        }
    }
    static void UpgradeV3(SqliteConnection db, SqliteTransaction tx)
    {
        // Read before the account column is added below. True means the cash table had no account
        // column, so the cash backfill further down applies only to databases that lacked that
        // column.
        bool existed = !Query(db, "PRAGMA table_info(cash)", r => r.GetString(1), tx).Contains("account");
        void Column(string table, string name, string type) { if (!Query(db, "PRAGMA table_info(" + table + ")", r => r.GetString(1), tx).Contains(name)) Execute(db, $"ALTER TABLE {table} ADD COLUMN {name} {type}", tx); }
        Column("products", "code", "TEXT NOT NULL DEFAULT ''");
        Column("products", "brand", "TEXT NOT NULL DEFAULT ''");
        Column("products", "model", "TEXT NOT NULL DEFAULT ''");
        Column("products", "tracking", "TEXT NOT NULL DEFAULT 'Yok'");
        Column("products", "expiry_tracking", "INTEGER NOT NULL DEFAULT 0");
        Column("products", "shelf", "TEXT NOT NULL DEFAULT ''");
        Column("products", "name_key", "TEXT NOT NULL DEFAULT ''");
        Column("parties", "name_key", "TEXT NOT NULL DEFAULT ''");
        Column("parties", "phone_key", "TEXT NOT NULL DEFAULT ''");
        Column("users", "permissions", "TEXT NOT NULL DEFAULT ''");
        Column("documents", "return_of", "TEXT REFERENCES documents(id)");
        Column("lines", "id", "TEXT NOT NULL DEFAULT ''");
        Column("lines", "warehouse", "TEXT NOT NULL DEFAULT 'main'");
        Column("lines", "shelf", "TEXT NOT NULL DEFAULT ''");
        Column("lines", "lot", "TEXT NOT NULL DEFAULT ''");
        Column("lines", "serial", "TEXT NOT NULL DEFAULT ''");
        Column("lines", "expiry", "TEXT");
        Column("lines", "source_line", "TEXT");
        Column("lines", "tax_included", "INTEGER NOT NULL DEFAULT 0");
        Column("lines", "stock_direction", "INTEGER NOT NULL DEFAULT 0");
        Column("lines", "return_gross", "INTEGER");
        Column("lines", "return_net", "INTEGER");
        Column("lines", "return_tax", "INTEGER");
        Column("cash", "account", "TEXT NOT NULL DEFAULT 'cash'");
        Column("cash", "auto_document", "TEXT");
        // Blank codes and line ids are filled before their unique indexes are built; otherwise
        // existing rows sharing '' would break uniqueness. For example, rowid 42 gets code
        // UR-000042, and a line id becomes 32 lowercase hex characters. namekey and phonekey must
        // be callable on this connection.
        Execute(db, """
UPDATE products SET code='UR-'||printf('%06d',rowid) WHERE code='';
UPDATE lines SET id=lower(hex(randomblob(16))) WHERE id='';
CREATE UNIQUE INDEX IF NOT EXISTS ux_product_code ON products(code);
CREATE UNIQUE INDEX IF NOT EXISTS ux_line_id ON lines(id);
CREATE INDEX IF NOT EXISTS ix_document_return ON documents(return_of,canceled,created,id);
CREATE INDEX IF NOT EXISTS ix_line_source ON lines(source_line);
CREATE INDEX IF NOT EXISTS ix_line_location ON lines(product,warehouse,lot,serial,shelf);
CREATE INDEX IF NOT EXISTS ix_product_name_duplicate ON products(search,archived);
CREATE INDEX IF NOT EXISTS ix_product_name_key ON products(name_key,archived);
CREATE INDEX IF NOT EXISTS ix_party_name_key ON parties(name_key,archived);
CREATE INDEX IF NOT EXISTS ix_party_phone_key ON parties(phone_key,archived);
UPDATE products SET name_key=namekey(name) WHERE name_key='';
UPDATE parties SET name_key=namekey(name),phone_key=phonekey(phone) WHERE name_key='';
CREATE INDEX IF NOT EXISTS ix_cash_account ON cash(account,canceled,date);
CREATE UNIQUE INDEX IF NOT EXISTS ux_cash_auto_document ON cash(auto_document) WHERE auto_document IS NOT NULL;
CREATE TABLE IF NOT EXISTS warehouses(id TEXT PRIMARY KEY,name TEXT UNIQUE NOT NULL,archived INTEGER NOT NULL DEFAULT 0);
INSERT OR IGNORE INTO warehouses VALUES('main','Ana depo',0);
CREATE TABLE IF NOT EXISTS money_accounts(id TEXT PRIMARY KEY,name TEXT UNIQUE NOT NULL,kind TEXT NOT NULL,archived INTEGER NOT NULL DEFAULT 0);
INSERT OR IGNORE INTO money_accounts VALUES('cash','Nakit kasa','Nakit',0),('bank','Banka','Banka',0),('card','Kart tahsilatları','Kart',0);
CREATE TABLE IF NOT EXISTS drafts_v3(id TEXT NOT NULL,user TEXT NOT NULL,body TEXT NOT NULL,updated TEXT NOT NULL,PRIMARY KEY(user,id));
CREATE TABLE IF NOT EXISTS v3_operations(id TEXT PRIMARY KEY,kind TEXT NOT NULL,request TEXT NOT NULL,result TEXT NOT NULL);
INSERT OR IGNORE INTO types(id,name,stock,finance,builtin) VALUES('transfer','Depolar arası transfer',0,0,1);
""", tx);
        // INSERT OR IGNORE above skips the row on any constraint conflict. If 'transfer' is still
        // missing, a free name is found by suffixes: "· 3.0", then "· 3.0 · 1", "· 3.0 · 2", and
        // so on.
        if (Scalar(db, "SELECT id FROM types WHERE id='transfer'", tx) == null)
        {
            var name = "Depolar arası transfer · 3.0"; int serial = 1;
            while (Scalar(db, "SELECT id FROM types WHERE name=$n", tx, ("$n", name)) != null) name = "Depolar arası transfer · 3.0 · " + serial++;
            Execute(db, "INSERT INTO types VALUES('transfer',$n,0,0,1)", tx, ("$n", name));
        }
        // Adds one cash row for each non-canceled document with no party, a nonzero finance flag
        // and a positive total. Finance 1 becomes Tahsilat and any other nonzero value Ödeme,
        // always on account 'cash'. auto_document holds the document id, which
        // ux_cash_auto_document keeps unique.
        if (existed)
            Execute(db, """
INSERT INTO cash(id,party,party_name,document,date,due,kind,amount,note,revision,canceled,created,account,auto_document)
SELECT 'MIGPAY-'||d.id,NULL,'İşletmem',d.id,d.date,NULL,CASE WHEN t.finance=1 THEN 'Tahsilat' ELSE 'Ödeme' END,d.base_total,'3.0 geçişi: önceki peşin işlem',1,0,d.created,'cash',d.id
FROM documents d JOIN types t ON t.id=d.type WHERE d.party IS NULL AND d.canceled=0 AND t.finance<>0 AND d.base_total>0;
""", tx);
        // Each draft is copied under its own JSON Id and its user. Bodies that deserialize to null
        // are skipped, and a repeated (user,id) pair keeps only the first row.
        foreach (var (userId, body) in Query(db, "SELECT user,body FROM drafts", r => (r.GetString(0), r.GetString(1)), tx))
        {
            var draft = JsonSerializer.Deserialize<Document>(body);
            if (draft != null) Execute(db, "INSERT OR IGNORE INTO drafts_v3 VALUES($i,$u,$b,$t)", tx, ("$i", draft.Id), ("$u", userId), ("$b", body), ("$t", DateTime.UtcNow.ToString("O")));
        }
        // The old drafts table is emptied whether or not every row was copied.
        Execute(db, "DELETE FROM drafts; PRAGMA user_version=4;", tx);
    }
    /// <summary>
    /// Does nothing for version 0 or for a database already at SchemaVersion. The file name joins a
    /// local timestamp with six characters of a new id, so two backups in the same second still
    /// differ. An integrity check on the copy, not the source, must return "ok", or the method
    /// throws before any upgrade runs.
    /// </summary>
    void BackupBeforeUpgrade(SqliteConnection db, int version)
    {
        if (version <= 0 || version >= SchemaVersion) return;
        var folder = System.IO.Path.Combine(Root, "Yedekler");
        Directory.CreateDirectory(folder);
        var destination = System.IO.Path.Combine(folder, "4.0.1-oncesi-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + "-" + N.Id()[..6] + ".stokyedek");
        using var target = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = destination, Pooling = false }.ToString());
        target.Open();
        db.BackupDatabase(target);
        if ((string)Scalar(target, "PRAGMA integrity_check")! != "ok") throw new InvalidDataException("Geçiş öncesi yedek doğrulanamadı; arşiv değiştirilmedi.");
    }
    static void UpgradeV4(SqliteConnection db, SqliteTransaction tx)
    {
        if (!Query(db, "PRAGMA table_info(lines)", r => r.GetString(1), tx).Contains("extra")) Execute(db, "ALTER TABLE lines ADD COLUMN extra INTEGER NOT NULL DEFAULT 0", tx);
        foreach (var (name, type) in new[] { ("input_unit", "TEXT NOT NULL DEFAULT ''"), ("input_price", "INTEGER NOT NULL DEFAULT 0"), ("unit_factor", "INTEGER NOT NULL DEFAULT 10000") })
            if (!Query(db, "PRAGMA table_info(lines)", r => r.GetString(1), tx).Contains(name)) Execute(db, "ALTER TABLE lines ADD COLUMN " + name + " " + type, tx);
        // user_version becomes 6 partway through this step. The later statements share the
        // transaction, so version and changes commit or roll back together.
        Execute(db, """
CREATE TABLE IF NOT EXISTS view_preferences(user TEXT NOT NULL REFERENCES users(id),screen TEXT NOT NULL,body TEXT NOT NULL,PRIMARY KEY(user,screen));
CREATE TABLE IF NOT EXISTS trade_files(id TEXT PRIMARY KEY,number TEXT NOT NULL UNIQUE,kind TEXT NOT NULL,title TEXT NOT NULL,project TEXT NOT NULL,party TEXT REFERENCES parties(id),date TEXT NOT NULL,status TEXT NOT NULL,revision INTEGER NOT NULL,body TEXT NOT NULL,search TEXT NOT NULL,updated TEXT NOT NULL);
CREATE INDEX IF NOT EXISTS ix_trade_date ON trade_files(kind,date DESC,id);
CREATE INDEX IF NOT EXISTS ix_trade_party ON trade_files(party,status);
CREATE TABLE IF NOT EXISTS trade_lines(id TEXT PRIMARY KEY,file TEXT NOT NULL REFERENCES trade_files(id),product TEXT NOT NULL REFERENCES products(id),warehouse TEXT NOT NULL REFERENCES warehouses(id),quantity INTEGER NOT NULL,canceled INTEGER NOT NULL DEFAULT 0,reserve INTEGER NOT NULL DEFAULT 0,delivery TEXT,body TEXT NOT NULL);
CREATE INDEX IF NOT EXISTS ix_trade_lines_file ON trade_lines(file);
CREATE INDEX IF NOT EXISTS ix_trade_reserve ON trade_lines(product,warehouse,reserve);
CREATE TABLE IF NOT EXISTS vendor_offers(id TEXT PRIMARY KEY,file TEXT NOT NULL REFERENCES trade_files(id),line TEXT NOT NULL REFERENCES trade_lines(id),party TEXT NOT NULL REFERENCES parties(id),revision INTEGER NOT NULL,body TEXT NOT NULL,updated TEXT NOT NULL,UNIQUE(line,party));
CREATE TABLE IF NOT EXISTS trade_history(entity TEXT NOT NULL,revision INTEGER NOT NULL,time TEXT NOT NULL,actor TEXT NOT NULL,action TEXT NOT NULL,body TEXT NOT NULL,PRIMARY KEY(entity,revision));
CREATE TABLE IF NOT EXISTS trade_receipts(id TEXT PRIMARY KEY,order_id TEXT NOT NULL REFERENCES trade_files(id),line TEXT NOT NULL REFERENCES trade_lines(id),document TEXT NOT NULL REFERENCES documents(id) DEFERRABLE INITIALLY DEFERRED,quantity INTEGER NOT NULL CHECK(quantity>0),extra INTEGER NOT NULL DEFAULT 0);
CREATE INDEX IF NOT EXISTS ix_trade_receipt_line ON trade_receipts(line);
CREATE INDEX IF NOT EXISTS ix_trade_receipt_document ON trade_receipts(document);
CREATE TABLE IF NOT EXISTS trade_operations(id TEXT PRIMARY KEY,request TEXT NOT NULL,result TEXT NOT NULL);
CREATE TABLE IF NOT EXISTS trade_attachments(id TEXT PRIMARY KEY,entity TEXT NOT NULL,name TEXT NOT NULL,bytes BLOB NOT NULL,created TEXT NOT NULL);
CREATE INDEX IF NOT EXISTS ix_trade_attachment ON trade_attachments(entity);
CREATE TABLE IF NOT EXISTS unit_rules(product TEXT NOT NULL REFERENCES products(id),name TEXT NOT NULL,factor INTEGER NOT NULL CHECK(factor>0),PRIMARY KEY(product,name));
CREATE TABLE IF NOT EXISTS price_rules(product TEXT NOT NULL REFERENCES products(id),name TEXT NOT NULL,price INTEGER NOT NULL CHECK(price>=0),PRIMARY KEY(product,name));
CREATE TABLE IF NOT EXISTS money_transfers(id TEXT PRIMARY KEY,date TEXT NOT NULL,source TEXT NOT NULL REFERENCES money_accounts(id),target TEXT NOT NULL REFERENCES money_accounts(id),amount INTEGER NOT NULL CHECK(amount>0),note TEXT NOT NULL,canceled INTEGER NOT NULL DEFAULT 0,revision INTEGER NOT NULL DEFAULT 1,CHECK(source<>target));
PRAGMA user_version=6;
""", tx);
        if (!Query(db, "PRAGMA table_info(products)", r => r.GetString(1), tx).Contains("code_key"))
            Execute(db, "ALTER TABLE products ADD COLUMN code_key TEXT NOT NULL DEFAULT ''", tx);
        // Fills code_key only where it is still blank, so keys already set are kept.
        Execute(db, "UPDATE products SET code_key=trfold(code) WHERE code_key=''; CREATE INDEX IF NOT EXISTS ix_product_code_key ON products(code_key)", tx);
        if (!Query(db, "PRAGMA table_info(trade_receipts)", r => r.GetString(1), tx).Contains("document_line"))
            Execute(db, "ALTER TABLE trade_receipts ADD COLUMN document_line TEXT", tx);
        // Removes any period-lock triggers on trade_files, so the lock date no longer blocks trade
        // file changes.
        Execute(db, "DROP TRIGGER IF EXISTS period_trade_files_INSERT; DROP TRIGGER IF EXISTS period_trade_files_UPDATE; DROP TRIGGER IF EXISTS period_trade_files_DELETE", tx);
        // Each trigger aborts when the affected date is on or before the lock. INSERT checks the
        // new date, DELETE the old one, and UPDATE the earlier of the two, so a row can be moved
        // neither into nor out of a locked period. Dates are compared as text, and with the lock
        // value "" every non-empty date sorts after it, so nothing is blocked.
        foreach (var table in new[] { "money_transfers" })
            foreach (var op in new[] { "INSERT", "UPDATE", "DELETE" })
            {
                var date = op == "INSERT" ? "NEW.date" : "OLD.date";
                if (op == "UPDATE") date = "MIN(OLD.date,NEW.date)";
                Execute(db, $"CREATE TRIGGER IF NOT EXISTS period_{table}_{op} BEFORE {op} ON {table} WHEN {date} <= COALESCE((SELECT value FROM settings WHERE key='period_lock_date'),'') BEGIN SELECT RAISE(ABORT,'{PeriodError}'); END;", tx);
            }
    }
    /// <summary>
    /// Column 3 of table_info is the notnull flag. SQLite cannot drop NOT NULL from a column, so
    /// the table is rebuilt with a nullable product. SELECT * depends on the new table having the
    /// same column order, and both indexes are recreated because they were dropped with the old
    /// table. Single throws if the table has no product column.
    /// </summary>
    static void UpgradeV401(SqliteConnection db, SqliteTransaction tx)
    {
        if (Query(db, "PRAGMA table_info(trade_lines)", r => (r.GetString(1), r.GetInt32(3)), tx).Single(x => x.Item1 == "product").Item2 != 0)
        {
            Execute(db, """
CREATE TABLE trade_lines_v401(id TEXT PRIMARY KEY,file TEXT NOT NULL REFERENCES trade_files(id),product TEXT REFERENCES products(id),warehouse TEXT NOT NULL REFERENCES warehouses(id),quantity INTEGER NOT NULL,canceled INTEGER NOT NULL DEFAULT 0,reserve INTEGER NOT NULL DEFAULT 0,delivery TEXT,body TEXT NOT NULL);
INSERT INTO trade_lines_v401 SELECT * FROM trade_lines;
DROP TABLE trade_lines;
ALTER TABLE trade_lines_v401 RENAME TO trade_lines;
CREATE INDEX ix_trade_lines_file ON trade_lines(file);
CREATE INDEX ix_trade_reserve ON trade_lines(product,warehouse,reserve);
""", tx);
        }
        // Set even when no rebuild was needed, so an already nullable table still reaches version
        // 7.
        Execute(db, "PRAGMA user_version=7", tx);
    }
    static void ValidateUpgradeLinks(SqliteConnection db, SqliteTransaction tx)
    {
        // foreign_key_check returns one row per broken reference, so any row at all fails the
        // upgrade inside the open transaction.
        if (Query(db, "PRAGMA foreign_key_check", r => r.GetValue(0), tx).Count > 0)
            throw new InvalidOperationException("Arşivde bağlantılı kayıt hatası bulundu. Geçiş geri alındı; önceki veriler korunuyor.");
    }
    static bool IsOrder(string kind) => kind == "Satış siparişi" || kind == "Alış siparişi";
    /// <summary>
    /// The JSON body supplies the file, and line rows overlay Received and Canceled on it. Received
    /// sums the receipts whose document is not canceled; the LEFT JOIN with COALESCE also counts
    /// receipts whose document row does not exist. JSON lines that have no matching row keep their
    /// stored values.
    /// </summary>
    static TradeFile? ReadTrade(SqliteConnection db, SqliteTransaction tx, string id)
    {
        var json = Scalar(db, "SELECT body FROM trade_files WHERE id=$i", tx, ("$i", id)) as string;
        if (json == null) return null;
        var file = JsonSerializer.Deserialize<TradeFile>(json)!;
        var usage = Query(db, "SELECT l.id,l.canceled,COALESCE((SELECT SUM(r.quantity) FROM trade_receipts r LEFT JOIN documents d ON d.id=r.document WHERE r.line=l.id AND COALESCE(d.canceled,0)=0),0) FROM trade_lines l WHERE file=$i", r => (r.GetString(0), N.D(r.GetInt64(1)), N.D(r.GetInt64(2))), tx, ("$i", id)).ToDictionary(x => x.Item1);
        foreach (var line in file.Lines) if (usage.TryGetValue(line.Id, out var u)) { line.Received = u.Item3; line.Canceled = u.Item2; }
        // Only for this kind: counts the distinct lines that have at least one vendor offer,
        // however many suppliers quoted each line.
        if (file.Kind == "Satın alma talebi") file.PricedLines = Convert.ToInt32(Scalar(db, "SELECT COUNT(DISTINCT line) FROM vendor_offers WHERE file=$i", tx, ("$i", id)));
        return file;
    }
    /// <summary>
    /// The deferred transaction lets the body, receipt and offer queries in ReadTrade read one
    /// consistent snapshot.
    /// </summary>
    public TradeFile? GetTrade(string id) { using var db = Open(); using var tx = db.BeginTransaction(deferred: true); return ReadTrade(db, tx, id); }
    public Page<TradeFile> TradeFiles(string kind = "", string search = "", int page = 0, DateTime? from = null, DateTime? to = null)
    {
        using var db = Open(); using var tx = db.BeginTransaction(deferred: true);
        // An empty kind, from or to turns off that filter; the WHERE clauses test $k='' and the
        // others before comparing.
        var p = new[] { ("$k", (object)kind), ("$q", Search(search)), ("$f", from.HasValue ? N.Date(from.Value) : ""), ("$t", to.HasValue ? N.Date(to.Value) : "") };
        var count = Convert.ToInt64(Scalar(db, "SELECT COUNT(*) FROM trade_files WHERE ($k='' OR kind=$k) AND search LIKE $q ESCAPE '\\' AND ($f='' OR date>=$f) AND ($t='' OR date<=$t)", tx, p));
        // Pages hold 50 rows, and the requested page is clamped to the last one. For example, 120
        // matches give (120-1)/50 = 2, so page 5 becomes page 2; zero matches give page 0.
        page = Math.Clamp(page, 0, (int)Math.Max(0, (count - 1) / 50));
        // Ordering ends with id so rows that share a date and update time stay in the same order
        // across pages. Each id is then loaded through ReadTrade in the same transaction.
        var items = Query(db, "SELECT id FROM trade_files WHERE ($k='' OR kind=$k) AND search LIKE $q ESCAPE '\\' AND ($f='' OR date>=$f) AND ($t='' OR date<=$t) ORDER BY date DESC,updated DESC,id LIMIT 50 OFFSET $o", r => r.GetString(0), tx, [.. p, ("$o", page * 50)]).Select(id => ReadTrade(db, tx, id)!).ToList();
        return new(items, count, page, 50);
    }
    /// <summary>
    /// Trade operations are gated on the "documents" feature.
    /// </summary>
    void RequireTrade(SqliteConnection db, SqliteTransaction tx) => RequireFeature(db, tx, "documents");
}
