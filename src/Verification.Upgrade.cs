/*
 * Builds an archive with the current code, winds its schema back to user_version 4, then reopens
 * it and checks the upgrade path. The reopened archive must reach user_version 7 with the same
 * schema as a fresh archive, keep its records, leave one pre-upgrade backup in the old schema and,
 * on Windows, keep its trial and license files readable. Each Check records a pass or a failure
 * with its error, results go to upgrade-tests.json, and the exit code is 0 only when nothing
 * failed.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace StokDepo;

public static partial class Verification
{
    // --upgrade-test DIR: a 3.0 archive (schema 4) opened by this version keeps its records, backup and DPAPI files
    public static async Task<int> UpgradeRun(string[] args)
    {
        string root = Path.GetFullPath(args[Array.IndexOf(args, "--upgrade-test") + 1]);
        Directory.CreateDirectory(root);
        var tests = new List<object>();
        int failures = 0;
        // Any exception in a check is caught and recorded, so one failure does not stop the checks
        // after it.
        void Check(string name, Action action) { try { action(); tests.Add(new { Name = name, Passed = true }); } catch (Exception e) { failures++; tests.Add(new { Name = name, Passed = false, Error = e.ToString() }); } }
        // Joins the row counts of six tables in a fixed order, so two snapshots compare by plain
        // string equality.
        string Rows(Database db) { using var c = db.Open(true); return string.Join(",", new[] { "users", "products", "parties", "documents", "lines", "cash" }.Select(t => Database.Scalar(c, "SELECT COUNT(*) FROM " + t))); }
        // Lists every schema object ordered by text; for tables the join adds one entry per column
        // with its type, not-null flag and default, so two archives with the same tables, columns
        // and indexes produce identical strings.
        string Shape(Database db) { using var c = db.Open(true); return string.Join(";", Database.Query(c, "SELECT m.type||' '||m.name||' '||COALESCE(p.name||' '||p.type||' '||p.\"notnull\"||' '||COALESCE(p.dflt_value,''),'') FROM sqlite_master m LEFT JOIN pragma_table_info(m.name) p ON m.type='table' WHERE m.name NOT LIKE 'sqlite%' ORDER BY 1", r => r.GetString(0))); }

        string path = Directory.CreateDirectory(Path.Combine(root, "previous-version")).FullName, trialFile = Path.Combine(path, "deneme.bin"), licenseFile = Path.Combine(path, "lisans.bin");
        byte[] trialEntropy = Encoding.UTF8.GetBytes("VelteRel.StokDepo.Trial.v1");
        // DPAPI exists only on Windows; elsewhere no trial or license service is created and the
        // DPAPI check is skipped.
        bool dpapi = OperatingSystem.IsWindows();
        using var rsa = RSA.Create(2048);
        // A fresh 2048-bit key is generated on each run; its public PEM is the key the license
        // service verifies against, and the device id is 64 'a' characters.
        string key = rsa.ExportSubjectPublicKeyInfoPem(), device = new('a', 64);
        LicenseService? license = null;
        if (dpapi)
        {
            // The token is valid from now until one month ahead and is signed with SHA-256 and
            // PKCS#1 v1.5 padding, so the service accepts the reply that the transport returns.
            var payload = JsonSerializer.SerializeToUtf8Bytes(new LicenseToken("stok-depo-1", device, DateTimeOffset.UtcNow.ToUnixTimeSeconds(), DateTimeOffset.UtcNow.AddMonths(1).ToUnixTimeSeconds(), false, 0, "", ""));
            var transport = new LicenseTransport { Reply = new LicenseReply { ok = true, active = true, payload = Convert.ToBase64String(payload), signature = Convert.ToBase64String(rsa.SignData(payload, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)) } };
            license = new LicenseService(path, false, device, key, transport, false, null);
            // The refresh must succeed, so a license file exists before the archive is built.
            assertVersion(await license.RefreshAsync());
        }
        var old = new Database(path, true, dpapi ? new Trial(path, false, null, false) : null, license);
        old.Setup("Önceki sürüm", "admin", "Upgrade406406!");
        var product = new Product { Name = "Geçişte korunan ürün", Buy = 10, Sell = 15 };
        old.SaveProduct(product, null, 5);
        var party = new Party { Name = "Geçiş müşterisi" };
        old.SaveParty(party);
        // Selling 2 of the 5 units at 15 with 20% tax gives 2 × 15 × 1.20 = 36, the balance and
        // the stock of 3 expected after the upgrade.
        old.SaveDocument(new Document { TypeId = "sale", PartyId = party.Id, Lines = [new Line { ProductId = product.Id, Name = product.Name, Quantity = 2, Price = 15, Tax = 20 }] });
        string rows = Rows(old);
        // The trial start time and the raw license bytes are saved now, to prove later that the
        // upgrade neither rewrote nor lost them.
        long started = dpapi ? ReadProtected(trialFile, trialEntropy).RootElement.GetProperty("Started").GetInt64() : 0;
        byte[] licenseBytes = dpapi ? File.ReadAllBytes(licenseFile) : [];
        // back to the 3.0 schema: drop what UpgradeSafety, UpgradeV4 and UpgradeV401 create again
        using (var c = old.Open())
            Database.Execute(c, string.Concat(from t in new[] { "documents", "cash", "lines" } from a in new[] { "insert", "update", "delete" } select $"DROP TRIGGER lock_{t}_{a};") + """
ALTER TABLE lines DROP COLUMN extra;ALTER TABLE lines DROP COLUMN input_unit;ALTER TABLE lines DROP COLUMN input_price;ALTER TABLE lines DROP COLUMN unit_factor;
DROP INDEX ix_product_code_key;ALTER TABLE products DROP COLUMN code_key;
DROP TABLE trade_receipts;DROP TABLE vendor_offers;DROP TABLE trade_lines;DROP TABLE trade_files;DROP TABLE trade_history;DROP TABLE trade_operations;DROP TABLE trade_attachments;
DROP TABLE view_preferences;DROP TABLE unit_rules;DROP TABLE price_rules;DROP TABLE money_transfers;
PRAGMA user_version=4;
""");

        // The block above drops triggers, columns, an index and tables and sets user_version back
        // to 4, so opening this new Database on the same path is the open that runs the upgrade.
        // Its license service gets no transport and so has to rely on the saved license file.
        var current = new Database(path, true, dpapi ? new Trial(path, false, null, false) : null, dpapi ? new LicenseService(path, false, device, key, null, true, null) : null);
        Check("3.0 arşivi açılınca şema güncel sürüme yükseltilir", () => {
            using var c = current.Open(true);
            // The upgraded schema must equal the one of a new archive created in "current-schema",
            // compared through Shape.
            assertVersion(Convert.ToInt32(Database.Scalar(c, "PRAGMA user_version")) == 7 && Shape(current) == Shape(new Database(Path.Combine(root, "current-schema"), true)));
        });
        Check("Sürüm geçişinde kullanıcı, ürün, hesap, belge ve stok kayıtları korunur", () => {
            current.Login("admin", "Upgrade406406!");
            assertVersion(Rows(current) == rows && current.GetProduct(product.Id)!.Stock == 3 && current.GetParty(party.Id).Balance == 36 && current.Products("", 0, 50).Rows.Single().Name == product.Name);
        });
        Check("Geçiş öncesi yedek eski şemayla yazılır ve ikinci açılış yeni yedek almaz", () => {
            // A further open of the same path must not add a backup, otherwise Single fails on two
            // "4.0.1-oncesi-*" files.
            _ = new Database(path, true);
            string backup = Directory.GetFiles(Path.Combine(path, "Yedekler"), "4.0.1-oncesi-*.stokyedek").Single();
            // The backup is opened directly and must still be schema 4 with its one product, so it
            // was written before the upgrade changed anything.
            using var c = current.Open(true, backup);
            assertVersion(Convert.ToInt32(Database.Scalar(c, "PRAGMA user_version")) == 4 && Convert.ToInt32(Database.Scalar(c, "SELECT COUNT(*) FROM products")) == 1);
        });
        if (dpapi) Check("Deneme ve lisans dosyaları geçişten sonra okunur", () =>
            assertVersion(ReadProtected(trialFile, trialEntropy).RootElement.GetProperty("Started").GetInt64() == started && File.ReadAllBytes(licenseFile).AsSpan().SequenceEqual(licenseBytes) && current.License.Active && current.Trial.Active));
        File.WriteAllText(Path.Combine(root, "upgrade-tests.json"), JsonSerializer.Serialize(new { Passed = failures == 0, Tests = tests }, new JsonSerializerOptions { WriteIndented = true }));
        // A nonzero exit code signals that at least one check failed.
        return failures == 0 ? 0 : 1;
    }
}
