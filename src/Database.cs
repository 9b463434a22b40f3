/*
 * Opens and prepares the SQLite archive, and provides the shared command helpers, permission
 * checks, write wrapper, user accounts, login and draft storage. The constructor first refuses
 * foreign or newer files and takes a pre-upgrade backup. It then creates the base schema, seeds a
 * new archive and runs the upgrade chain in one transaction. Session holds the signed-in user:
 * Setup and Login set it, Restore clears it, and Require checks it on every protected call. Writes
 * in these files take gate, directly or through Write.
 */
using System;

using System.Collections.Generic;

using System.IO;

using System.Linq;

using System.Security.Cryptography;

using System.Text.Json;

using Microsoft.Data.Sqlite;



namespace StokDepo;



public sealed partial class Database

{

    /// <summary>
    /// A monitor lock shared by Write, Restore, DailyBackup, the draft methods, Setup and Login. It
    /// serialises them only within this Database instance.
    /// </summary>
    readonly object gate = new();

    public List<StoredDraft> Drafts()

    {

        // Returns an empty list when nobody is signed in. Each draft's label is its number, or
        // "Yeni işlem" if it has none, followed by its line count and note. The stored UTC
        // round-trip time is shown in local time, newest first with id as tiebreak.
        using var db = Open(); if (Session is null) return new(); return Query(db, "SELECT id,user,body,updated FROM drafts_v3 WHERE user=$u ORDER BY updated DESC,id", r => { var d = JsonSerializer.Deserialize<Document>(r.GetString(2))!; return new StoredDraft(r.GetString(0), r.GetString(1), (d.Number.Length == 0 ? "Yeni işlem" : d.Number) + " · " + d.Lines.Count + " kalem · " + d.Note, DateTime.Parse(r.GetString(3)).ToLocalTime(), d); }, null, ("$u", Session.Id));

    }

    /// <summary>
    /// Returns silently, without throwing, when the user cannot write or the trial is inactive. A
    /// type with finance 0 needs the stock feature and any other needs documents; an unknown type
    /// yields a null Scalar, Convert.ToInt32 turns that into 0, and it is treated as stock. The
    /// upsert on (user,id) replaces that user's earlier draft with the same id.
    /// </summary>
    public void SaveDraft(Document d) { if (Session is not { CanWrite: true } || !Trial.Active) return; lock (gate) { using var db = Open(); Require(db, false); int f = Convert.ToInt32(Scalar(db, "SELECT finance FROM types WHERE id=$i", null, ("$i", d.TypeId))); RequireFeature(db, null, f == 0 ? "stock" : "documents"); Execute(db, "INSERT INTO drafts_v3 VALUES($i,$u,$b,$t) ON CONFLICT(user,id) DO UPDATE SET body=excluded.body,updated=excluded.updated", null, ("$i", d.Id), ("$u", Session.Id), ("$b", JsonSerializer.Serialize(d, Json)), ("$t", DateTime.UtcNow.ToString("O"))); } }

    /// <summary>
    /// With no id, every draft of the current user is deleted; with an id, only that draft.
    /// </summary>
    public void ClearDraft(string? id = null) { if (Session is null) return; lock (gate) { using var db = Open(); Execute(db, "DELETE FROM drafts_v3 WHERE user=$u" + (id is null ? "" : " AND id=$i"), null, ("$u", Session.Id), ("$i", id)); } }

    /// <summary>
    /// True when testing is requested or when a trial or license object is injected.
    /// </summary>
    internal bool IsTesting { get; }

    public string InventoryCostWarning { get; private set; } = "";

    public Database(string root, bool testing = false, Trial? trial = null, LicenseService? license = null)

    {

        // Root is normalised and created so the archive and backup paths built from it are
        // absolute.
        IsTesting = testing || trial is not null || license is not null; Root = System.IO.Path.GetFullPath(root); Directory.CreateDirectory(Root);

        Path = System.IO.Path.Combine(Root, "stokdepo.sqlite");



        // This first connection inspects the file before any schema is written. A wrong
        // application_id is tolerated only when the file has no user tables, which is the case for
        // a brand-new archive; otherwise the file is left untouched.
        using (var check = Open()) {

            int v = Convert.ToInt32(Scalar(check, "PRAGMA user_version"));

            if (Convert.ToInt32(Scalar(check, "PRAGMA application_id")) != AppId && Convert.ToInt64(Scalar(check, "SELECT COUNT(*) FROM sqlite_master WHERE type='table' AND name NOT LIKE 'sqlite_%'")) > 0)

                throw new InvalidDataException("Bu dosya Stok Depo arşivi değil. Veri dosyası korundu.");

            if (v > SchemaVersion) throw new InvalidDataException("Bu arşiv daha yeni bir Stok Depo sürümüne ait.");

            // Takes the pre-upgrade backup while the file still has its old version.
            BackupBeforeUpgrade(check, v);

        }

        using var db = Open();

        Execute(db, "PRAGMA journal_mode=WAL; PRAGMA foreign_keys=OFF;");

        // Every statement uses IF NOT EXISTS, so running it on an existing archive changes
        // nothing. Money and quantities are INTEGER columns. The unique barcode index covers only
        // non-empty barcodes on active products. The script also stamps the application_id that
        // the constructor and ValidateBackup check.
        const string schema = """

CREATE TABLE IF NOT EXISTS settings(key TEXT PRIMARY KEY,value TEXT NOT NULL);

CREATE TABLE IF NOT EXISTS users(id TEXT PRIMARY KEY,name TEXT NOT NULL,normalized TEXT UNIQUE NOT NULL,password TEXT NOT NULL,role TEXT NOT NULL,archived INTEGER NOT NULL DEFAULT 0,failed INTEGER NOT NULL DEFAULT 0,locked INTEGER NOT NULL DEFAULT 0);

CREATE TABLE IF NOT EXISTS lists(kind TEXT NOT NULL,name TEXT NOT NULL,PRIMARY KEY(kind,name));

CREATE TABLE IF NOT EXISTS types(id TEXT PRIMARY KEY,name TEXT NOT NULL UNIQUE,stock INTEGER NOT NULL,finance INTEGER NOT NULL,builtin INTEGER NOT NULL DEFAULT 0);

CREATE TABLE IF NOT EXISTS images(id TEXT PRIMARY KEY,bytes BLOB NOT NULL);

CREATE TABLE IF NOT EXISTS products(id TEXT PRIMARY KEY,name TEXT NOT NULL,barcode TEXT NOT NULL,category TEXT NOT NULL,unit TEXT NOT NULL,buy INTEGER NOT NULL,sell INTEGER NOT NULL,critical INTEGER NOT NULL,tax INTEGER NOT NULL,lead INTEGER NOT NULL,supplier TEXT NOT NULL,note TEXT NOT NULL,image TEXT REFERENCES images(id),revision INTEGER NOT NULL,archived INTEGER NOT NULL DEFAULT 0,search TEXT NOT NULL);

CREATE UNIQUE INDEX IF NOT EXISTS ux_product_barcode ON products(barcode) WHERE barcode<>'' AND archived=0;

CREATE INDEX IF NOT EXISTS ix_product_barcode_lookup ON products(barcode,archived);

CREATE INDEX IF NOT EXISTS ix_product_name ON products(archived,name,id);

CREATE TABLE IF NOT EXISTS parties(id TEXT PRIMARY KEY,name TEXT NOT NULL,kind TEXT NOT NULL,contact TEXT NOT NULL,phone TEXT NOT NULL,email TEXT NOT NULL,address TEXT NOT NULL,note TEXT NOT NULL,revision INTEGER NOT NULL,archived INTEGER NOT NULL DEFAULT 0,search TEXT NOT NULL);

CREATE INDEX IF NOT EXISTS ix_party_name ON parties(archived,name,id);

CREATE TABLE IF NOT EXISTS documents(id TEXT PRIMARY KEY,number TEXT UNIQUE NOT NULL,type TEXT NOT NULL REFERENCES types(id),party TEXT REFERENCES parties(id),party_name TEXT NOT NULL,date TEXT NOT NULL,due TEXT,currency TEXT NOT NULL,rate INTEGER NOT NULL,note TEXT NOT NULL,total INTEGER NOT NULL,base_total INTEGER NOT NULL,revision INTEGER NOT NULL,canceled INTEGER NOT NULL DEFAULT 0,search TEXT NOT NULL,created TEXT NOT NULL,updated TEXT NOT NULL);

CREATE TABLE IF NOT EXISTS lines(document TEXT NOT NULL REFERENCES documents(id),position INTEGER NOT NULL,product TEXT NOT NULL REFERENCES products(id),name TEXT NOT NULL,unit TEXT NOT NULL,quantity INTEGER NOT NULL,price INTEGER NOT NULL,discount INTEGER NOT NULL,tax INTEGER NOT NULL,total INTEGER NOT NULL,PRIMARY KEY(document,position));

CREATE INDEX IF NOT EXISTS ix_line_product ON lines(product,document);

CREATE INDEX IF NOT EXISTS ix_document_date ON documents(date DESC,created DESC,id);

CREATE INDEX IF NOT EXISTS ix_document_party ON documents(party,canceled,due);

CREATE TABLE IF NOT EXISTS cash(id TEXT PRIMARY KEY,party TEXT REFERENCES parties(id),party_name TEXT NOT NULL,document TEXT REFERENCES documents(id),date TEXT NOT NULL,due TEXT,kind TEXT NOT NULL,amount INTEGER NOT NULL,note TEXT NOT NULL,revision INTEGER NOT NULL,canceled INTEGER NOT NULL DEFAULT 0,created TEXT NOT NULL);

CREATE INDEX IF NOT EXISTS ix_cash_party ON cash(party,canceled,date);

CREATE INDEX IF NOT EXISTS ix_cash_document ON cash(document,canceled);

CREATE TABLE IF NOT EXISTS allocations(payment TEXT NOT NULL REFERENCES cash(id),debt TEXT NOT NULL REFERENCES cash(id),amount INTEGER NOT NULL,PRIMARY KEY(payment,debt));

CREATE INDEX IF NOT EXISTS ix_allocation_debt ON allocations(debt,payment);

CREATE TABLE IF NOT EXISTS audit(id INTEGER PRIMARY KEY AUTOINCREMENT,time TEXT NOT NULL,actor TEXT NOT NULL,action TEXT NOT NULL,entity TEXT NOT NULL,before TEXT NOT NULL,after TEXT NOT NULL);

CREATE TABLE IF NOT EXISTS drafts(user TEXT PRIMARY KEY,body TEXT NOT NULL);

CREATE TABLE IF NOT EXISTS migrations(source TEXT PRIMARY KEY,completed TEXT NOT NULL);

PRAGMA application_id=1396985906;

""";

        using var tx = db.BeginTransaction();

        Execute(db, schema, tx);

        // user_version is still 0 only for an archive created just now, so seeding happens once.
        int initial = Convert.ToInt32(Scalar(db, "PRAGMA user_version", tx));

        if (initial == 0) {

            Dictionary<string, string[]> seeds = new() { { "unit", new[] { "Adet", "Kg", "Litre", "Metre", "Paket", "Koli", "Takım", "Set", "Çift", "Rulo" } }, { "category", new[] { "Genel", "Gıda", "Temizlik", "Elektronik", "Hizmet" } }, { "currency", new[] { "TRY", "USD", "EUR", "GBP", "CHF" } } };

            foreach (var g in seeds) foreach (var v in g.Value) Execute(db, "INSERT OR IGNORE INTO lists VALUES($k,$v)", tx, ("$k", g.Key), ("$v", v));

            // Each built-in movement type carries a stock sign (+1 in, -1 out) and a finance sign;
            // 0 means the type has no effect on that side. Inserts are ignored if the id already
            // exists.
            foreach (var t in new[] { new MovementType("sale", "Satış", -1, 1, true), new("purchase", "Alış", 1, -1, true), new("customer-return", "Müşteri iadesi", 1, -1, true), new("supplier-return", "Tedarikçiye iade", -1, 1, true), new("stock-in", "Stok girişi / devir", 1, 0, true), new("stock-out", "Stok çıkışı / tüketim", -1, 0, true), new("waste", "Fire / hasar", -1, 0, true) }) Execute(db, "INSERT OR IGNORE INTO types VALUES($i,$n,$s,$f,1)", tx, ("$i", t.Id), ("$n", t.Name), ("$s", t.Stock), ("$f", t.Finance));

        }

        // Upgrade and link checks run in the same transaction as the base schema, so a failure
        // leaves the file as it was.
        UpgradeSchema(db, tx);

        ValidateUpgradeLinks(db, tx);

        // Foreign keys are switched back on only after commit, on this connection.
        tx.Commit(); Execute(db, "PRAGMA foreign_keys=ON");

        Trial = trial ?? new Trial(Root, testing || trial is not null);

        License = license ?? new LicenseService(Root, testing || trial is not null);

        // Trial gets a callback into License that is evaluated whenever Trial reads it, not once
        // at construction.
        Trial.PaidActive = () => License.Active;

    }

    /// <summary>
    /// Runs the schema steps in a fixed order: it adds return_cost only if table_info lacks it,
    /// creates the recovery tables with a single limit row, adds indexes, then runs the later
    /// upgrade steps. Its CREATE and INSERT statements use IF NOT EXISTS or OR IGNORE, so they have
    /// no effect when repeated. Both the constructor and Restore call it inside their own
    /// transaction.
    /// </summary>
    internal static void UpgradeSchema(SqliteConnection db, SqliteTransaction? tx = null)

    {

        int version = Convert.ToInt32(Scalar(db, "PRAGMA user_version", tx));

        if (version > SchemaVersion) throw new InvalidDataException("Arşiv daha yeni bir sürüme ait.");

        if (!Query(db, "PRAGMA table_info(lines)", r => r.GetString(1), tx).Contains("return_cost")) Execute(db, "ALTER TABLE lines ADD COLUMN return_cost INTEGER", tx);

        Execute(db, """

CREATE TABLE IF NOT EXISTS user_recovery(user TEXT PRIMARY KEY REFERENCES users(id),code_hash TEXT UNIQUE NOT NULL,created TEXT NOT NULL);

CREATE TABLE IF NOT EXISTS recovery_limit(id INTEGER PRIMARY KEY CHECK(id=1),failures INTEGER NOT NULL,locked_until INTEGER NOT NULL);

INSERT OR IGNORE INTO recovery_limit VALUES(1,0,0);

CREATE INDEX IF NOT EXISTS ix_cash_date ON cash(date DESC,created DESC,id);

CREATE INDEX IF NOT EXISTS ix_document_party_date ON documents(party,date,created,id);

CREATE INDEX IF NOT EXISTS ix_audit_time ON audit(time DESC,id DESC);

PRAGMA user_version=4;

""", tx);

        UpgradeV3(db, tx);

        UpgradeSafety(db, tx);

        UpgradeV4(db, tx);

        UpgradeV401(db, tx);

    }

    internal SqliteConnection Open(bool readOnly = false, string? path = null)

    {

        // Without pooling, disposing a connection releases the file, which lets Restore delete its
        // staged copy afterwards. ReadOnly mode fails on a missing file, while ReadWriteCreate
        // creates it.
        var b = new SqliteConnectionStringBuilder { DataSource = path ?? Path, Mode = readOnly ? SqliteOpenMode.ReadOnly : SqliteOpenMode.ReadWriteCreate, Pooling = false, DefaultTimeout = 8 };

        var db = new SqliteConnection(b.ToString()); db.Open();

        // Registers trfold, namekey and phonekey as deterministic SQL functions on this
        // connection.
        db.CreateFunction("trfold", (string s) => N.Fold(s), true); db.CreateFunction("namekey", (string? s) => NameKey(s), true); db.CreateFunction("phonekey", (string? s) => PhoneKey(s), true);

        Execute(db, "PRAGMA foreign_keys=ON; PRAGMA synchronous=FULL; PRAGMA trusted_schema=OFF;");

        return db;

    }



    public Trial Trial { get; }

    public LicenseService License { get; }

    public string Root { get; }

    public string Path { get; }

    public User? Session { get; private set; }

    internal static SqliteCommand Command(SqliteConnection db, string sql, SqliteTransaction? tx = null, params (string, object?)[] parameters)

    {

        var c = db.CreateCommand(); c.CommandText = sql; c.Transaction = tx;

        // A null value is bound as DBNull, so SQL receives NULL.
        foreach (var (n, v) in parameters) c.Parameters.AddWithValue(n, v ?? DBNull.Value);

        return c;

    }

    /// <summary>
    /// Returns the affected row count; ArchiveProduct relies on it to detect a concurrent change.
    /// </summary>
    internal static int Execute(SqliteConnection db, string sql, SqliteTransaction? tx = null, params (string, object?)[] p) { using var c = Command(db, sql, tx, p); return c.ExecuteNonQuery(); }

    /// <summary>
    /// Returns null when the query yields no row.
    /// </summary>
    internal static object? Scalar(SqliteConnection db, string sql, SqliteTransaction? tx = null, params (string, object?)[] p) { using var c = Command(db, sql, tx, p); return c.ExecuteScalar(); }

    /// <summary>
    /// All rows are read into a list before the reader and command are disposed.
    /// </summary>
    internal static List<T> Query<T>(SqliteConnection db, string sql, Func<SqliteDataReader, T> map, SqliteTransaction? tx = null, params (string, object?)[] p) { using var c = Command(db, sql, tx, p); using var r = c.ExecuteReader(); var rows = new List<T>(); while (r.Read()) rows.Add(map(r)); return rows; }

    /// <summary>
    /// The role is re-read from the database on every call, so archiving or demoting a user takes
    /// effect immediately. İzleyici is always refused, admin calls need Yönetici, and trial=false
    /// skips the trial-expiry check.
    /// </summary>
    internal void Require(SqliteConnection db, bool admin = false, bool trial = true, SqliteTransaction? tx = null)

    {

        if (Session is null) throw new UnauthorizedAccessException("Önce giriş yapın."); string? role = Scalar(db, "SELECT role FROM users WHERE id=$i AND archived=0", tx, ("$i", Session.Id)) as string;

        if (role is null || role == "İzleyici" || admin && role != "Yönetici") throw new UnauthorizedAccessException("Bu işlem için yetkiniz yok.");

        if (trial && !Trial.Active) throw new InvalidOperationException("Kullanım süreniz tamamlandı. Kayıtlarınızı görüntüleyebilir, dışarı aktarabilir ve yedekleyebilirsiniz. Yeni kayıtlar için Paketler ve ödeme bölümünü açın.");

    }

    /// <summary>
    /// Stores UTC round-trip time and the session name, or "Kurulum" when no one is signed in. A
    /// null before or after serialises to "null", which satisfies the NOT NULL columns.
    /// </summary>
    internal void Audit(SqliteConnection db, SqliteTransaction tx, string action, string entity, object? before, object? after) => Execute(db, "INSERT INTO audit(time,actor,action,entity,before,after)VALUES($t,$u,$a,$e,$b,$n)", tx, ("$t", DateTime.UtcNow.ToString("O")), ("$u", Session?.Name ?? "Kurulum"), ("$a", action), ("$e", entity), ("$b", JsonSerializer.Serialize(before, Json)), ("$n", JsonSerializer.Serialize(after, Json)));

    /// <summary>
    /// Runs action in one transaction under gate, after a permission check made inside that
    /// transaction. The transaction commits only if action returns; any exception disposes it
    /// uncommitted and rolls it back.
    /// </summary>
    internal T Write<T>(Func<SqliteConnection, SqliteTransaction, T> action, bool admin = false)

    {

        lock (gate) {

            using var db = Open(false, null); using var tx = db.BeginTransaction(); Require(db, admin, true, tx);

            try { var result = action(db, tx); tx.Commit(); return result; }

            catch (SqliteException ex) when (ex.SqliteErrorCode == 19) { throw new InvalidOperationException(ex.SqliteExtendedErrorCode == 1811 && ex.Message.Contains(PeriodError) ? PeriodError : "Aynı barkod, ad veya numara zaten kayıtlı. Bilgileri kontrol edin.", ex); }

        }

    }

    /// <summary>
    /// Archived users still count, so setup is needed only while the users table is completely
    /// empty.
    /// </summary>
    public bool NeedsSetup { get { using var db = Open(); return Convert.ToInt64(Scalar(db, "SELECT COUNT(*) FROM users")) == 0; } }

    /// <summary>
    /// PBKDF2-SHA256 with 210,000 iterations, a 16-byte random salt and a 32-byte key, stored as
    /// "salt:hash" in Base64.
    /// </summary>
    static string HashPassword(string password) { ValidatePassword(password); byte[] salt = RandomNumberGenerator.GetBytes(16); return Convert.ToBase64String(salt) + ":" + Convert.ToBase64String(Rfc2898DeriveBytes.Pbkdf2(password, salt, 210_000, HashAlgorithmName.SHA256, 32)); }

    public static void ValidatePassword(string password) { if (password.Length < 8 || password.Length > 200) throw new InvalidOperationException("Şifre 8–200 karakter olmalı."); }

    /// <summary>
    /// The comparison runs in constant time. A malformed stored value throws inside the try and
    /// counts as a mismatch.
    /// </summary>
    static bool PasswordMatches(string password, string stored) { try { var parts = stored.Split(':'); return CryptographicOperations.FixedTimeEquals(Convert.FromBase64String(parts[1]), Rfc2898DeriveBytes.Pbkdf2(password, Convert.FromBase64String(parts[0]), 210_000, HashAlgorithmName.SHA256, 32)); } catch { return false; } }

    public void Setup(string company, string name, string password, string? recoveryCode = null)

    {

        N.Text(company, "Firma adı", 200); N.Text(name, "Kullanıcı adı", 60); string hash = HashPassword(password);

        // The count is checked inside the transaction, so only the first setup can create the
        // initial Yönetici. Session is still null here, so the audit actor is "Kurulum". Session
        // is set only after commit.
        lock (gate) { using var db = Open(); using var tx = db.BeginTransaction(); if (Convert.ToInt64(Scalar(db, "SELECT COUNT(*) FROM users", tx)) != 0) throw new InvalidOperationException("Kurulum daha önce tamamlandı."); string id = N.Id(); Execute(db, "INSERT INTO users(id,name,normalized,password,role)VALUES($i,$n,$f,$p,'Yönetici')", tx, ("$i", id), ("$n", name.Trim()), ("$f", N.Fold(name.Trim())), ("$p", hash)); if (recoveryCode is not null) StoreRecovery(db, tx, id, recoveryCode); Execute(db, "INSERT OR REPLACE INTO settings VALUES('main',$j)", tx, ("$j", JsonSerializer.Serialize(new Settings { Company = company }, Json))); Audit(db, tx, "Kurulum", id, null, new { company, name }); tx.Commit(); Session = new User(id, name, "Yönetici"); }

    }

    public User Login(string name, string password)

    {

        lock (gate) {

            using var db = Open(); using var tx = db.BeginTransaction();

            // Names are compared after folding, and exactly one active match is required. An
            // unknown user and a wrong password get the same message.
            var all = Query(db, "SELECT id,name,password,role,failed,locked FROM users WHERE normalized=$n AND archived=0", r => (id: r.GetString(0), name: r.GetString(1), hash: r.GetString(2), role: r.GetString(3), failed: r.GetInt32(4), locked: r.GetInt64(5)), tx, ("$n", N.Fold(name.Trim()))); if (all.Count != 1) throw new UnauthorizedAccessException("Kullanıcı adı veya şifre hatalı.");

            // locked holds Unix seconds, and while it lies in the future even the correct password
            // is refused. A wrong password increments failed, and the lock starts when the counter
            // already stood at 4, meaning from the fifth consecutive failure: failed=4 becomes 5
            // with a two-minute lock. The commit comes before the throw so the counter persists.
            var found = all[0]; if (found.locked > DateTimeOffset.UtcNow.ToUnixTimeSeconds()) throw new UnauthorizedAccessException("Çok sayıda hatalı giriş. Birkaç dakika sonra tekrar deneyin."); if (!PasswordMatches(password, found.hash)) { Execute(db, "UPDATE users SET failed=failed+1,locked=$l WHERE id=$i", tx, ("$l", found.failed < 4 ? 0 : DateTimeOffset.UtcNow.AddMinutes(2).ToUnixTimeSeconds()), ("$i", found.id)); tx.Commit(); throw new UnauthorizedAccessException("Kullanıcı adı veya şifre hatalı."); }

            // A successful login resets both counters.
            Execute(db, "UPDATE users SET failed=0,locked=0 WHERE id=$i", tx, ("$i", found.id)); tx.Commit(); return Session = new User(found.id, found.name, found.role);

        }

    }

    /// <summary>
    /// Administrator-only, but with no trial check, so users can still be listed after the trial
    /// ends.
    /// </summary>
    public List<User> Users() { using var db = Open(); Require(db, true, false); return Query(db, "SELECT id,name,role FROM users WHERE archived=0 ORDER BY normalized", r => new User(r.GetString(0), r.GetString(1), r.GetString(2))); }

    /// <summary>
    /// Validation and hashing happen before Write takes the lock. Session is non-null inside Write
    /// because Require has already run. An empty password keeps the stored hash, but a new user
    /// must have one, and administrators cannot remove or demote themselves. Removal only sets
    /// archived. Saving clears the failure lock, and setting a new password or removing the user
    /// deletes its recovery code.
    /// </summary>
    public void SaveUser(string id, string name, string password, string role, bool remove = false, string[]? permissions = null) { if (permissions is not null && permissions.Any(k => !PermissionKeys.Contains(k))) throw new InvalidOperationException("Geçersiz yetki."); N.Text(name, "Kullanıcı adı", 60); if (!new[] { "Yönetici", "Personel", "İzleyici" }.Contains(role)) throw new InvalidOperationException("Geçersiz rol."); string? hash = password.Length == 0 ? null : HashPassword(password); Write((db, tx) => { if (id == Session!.Id && (remove || role != "Yönetici")) throw new InvalidOperationException("Kendi yönetici hesabınızı kapatamazsınız."); string? old = Scalar(db, "SELECT password FROM users WHERE id=$i", tx, ("$i", id)) as string; if (old is null && hash is null) throw new InvalidOperationException("Yeni kullanıcı için şifre girin."); if (remove) Execute(db, "UPDATE users SET archived=1 WHERE id=$i", tx, ("$i", id)); else Execute(db, "INSERT INTO users(id,name,normalized,password,role)VALUES($i,$n,$f,$p,$r) ON CONFLICT(id)DO UPDATE SET name=excluded.name,normalized=excluded.normalized,password=excluded.password,role=excluded.role,failed=0,locked=0", tx, ("$i", id), ("$n", name.Trim()), ("$f", N.Fold(name.Trim())), ("$p", hash ?? old), ("$r", role)); if (permissions is not null) Execute(db, "UPDATE users SET permissions=$p WHERE id=$i", tx, ("$p", JsonSerializer.Serialize(permissions)), ("$i", id)); if (hash is not null || remove) Execute(db, "DELETE FROM user_recovery WHERE user=$u", tx, ("$u", id)); Audit(db, tx, remove ? "Kullanıcı kapatma" : "Kullanıcı kaydı", id, null, new { name, role }); return 0; }, true); }
}
