/*
 * Runs ten password-recovery scenarios, each on its own database folder under root, and registers
 * them through the test callback under Turkish descriptions. Every scenario starts from Create,
 * which sets up an owner with the password OldPass406! and a known recovery code. The scenarios
 * then check how recovery codes, sessions, lockouts, trial expiry, transactions, concurrent use,
 * schema migration and backups interact. Several of them reopen the same Root with a new Database
 * so the checks read stored state and not what one instance holds in memory.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;

namespace StokDepo;

public static partial class Verification
{
	static void RecoveryChecks(string root, Action<string, Action> test)
	{
		// Each scenario passes a distinct name, so every one gets its own "recovery-" folder and
		// none sees another's users, codes or lock counters. The scenarios below rely on the
		// password set here.
		Database Create(string name, string code)
		{
			var db = new Database(Path.Combine(root, "recovery-" + name), true);
			db.Setup("Korunan işletme", "owner", "OldPass406!", code);
			return db;
		}
		// Recovery must end the current session, retire the old password and the used code, and
		// enable the replacement code. Products, document count, company name and trial days must
		// stay as they were.
		void Owner()
		{
			var code = Database.NewRecoveryCode();
			var next = Database.NewRecoveryCode();
			var db = Create("reset", code);
			var p = new Product { Name = "Korunan ürün" };
			db.SaveProduct(p, null, 7.5m);
			var before = db.Documents().Count;
			var days = db.Trial.Days;
			db.RecoverPassword("owner", code, "NewPass406!", next);
			True(db.Session == null);
			Throws(() => db.Login("owner", "OldPass406!"));
			True(db.Login("owner", "NewPass406!").Admin);
			Throws(() => db.CheckRecoveryCode("owner", code));
			True(db.CheckRecoveryCode("owner", next).Admin && db.GetProduct(p.Id).Stock == 7.5m && db.Documents().Count == before && db.ReadSettings().Company == "Korunan işletme" && db.Trial.Days == days);
			// Reopening from Root shows that the new password and the replacement code were
			// written to storage.
			db = new Database(db.Root);
			True(db.CheckRecoveryCode("owner", next).Admin && db.Login("owner", "NewPass406!").Admin);
		}
		// A viewer's own code must not reset the owner's password, and resetting the viewer's
		// password must leave it without admin rights or write access.
		void Roles()
		{
			var next = Database.NewRecoveryCode();
			var db = Create("roles", next);
			db.SaveUser("viewer", "viewer", "Viewer406!", "İzleyici", false, null);
			db.Login("viewer", "Viewer406!");
			var code = Database.NewRecoveryCode();
			// SetRecoveryCode takes the current password of the logged-in user, here the viewer,
			// and replaces that user's code.
			db.SetRecoveryCode("Viewer406!", code);
			Throws(() => db.RecoverPassword("owner", code, "BadPass406!", Database.NewRecoveryCode()));
			db.RecoverPassword("viewer", code, "NewView406!", Database.NewRecoveryCode());
			True(!db.Login("viewer", "NewView406!").Admin);
			Throws(() => db.SaveProduct(new Product { Name = "Yasak" }, null, 0));
			db.Login("owner", "OldPass406!");
			// After this SaveUser call, with true as the fifth argument, the viewer must have no
			// rows left in user_recovery.
			db.SaveUser("viewer", "viewer", "", "İzleyici", true, null);
			using var connection = db.Open();
			True(Convert.ToInt32(Database.Scalar(connection, "SELECT COUNT(*) FROM user_recovery WHERE user='viewer'")) == 0);
		}
		// Renewal needs the session user's correct password, and the old code stops working once a
		// new one is set.
		void Renew()
		{
			var code = Database.NewRecoveryCode();
			var db = Create("renew", code);
			var next = Database.NewRecoveryCode();
			Throws(() => db.SetRecoveryCode("WrongPass!", next));
			True(db.CheckRecoveryCode("owner", code).Admin);
			db.SetRecoveryCode("OldPass406!", next);
			Throws(() => db.CheckRecoveryCode("owner", code));
			True(db.HasRecoveryCode());
			var actor = db.Session.Id;
			// Changing the owner's password through SaveUser also clears the stored recovery code,
			// so the code set just before is rejected.
			db.SaveUser(actor, "owner", "AdminChanged406!", "Yönetici", false, null);
			True(!db.HasRecoveryCode());
			Throws(() => db.CheckRecoveryCode("owner", next));
			True(db.Login("owner", "AdminChanged406!").Admin);
		}
		// Five bad codes lock recovery. The lock must hold for a freshly opened instance even
		// against the right code, while password login still works.
		void Lock()
		{
			var code = Database.NewRecoveryCode();
			var db = Create("lock", code);
			for (var i = 0; i < 5; i++)
				Throws(() => db.CheckRecoveryCode("owner", "SD-invalid"));
			var reopened = new Database(db.Root);
			Throws(() => reopened.CheckRecoveryCode("owner", code));
			True(reopened.Login("owner", "OldPass406!").Admin);
			// Moving locked_until one second into the past stands in for the lock running out. A
			// correct code must then work again and reset failures to 0.
			using (var release = db.Open())
				Database.Execute(release, "UPDATE recovery_limit SET locked_until=$t", null, ("$t", DateTimeOffset.UtcNow.AddSeconds(-1).ToUnixTimeSeconds()));
			True(reopened.CheckRecoveryCode("owner", code).Admin);
			using var counter = db.Open();
			True(Convert.ToInt32(Database.Scalar(counter, "SELECT failures FROM recovery_limit")) == 0);
		}
		// Five wrong passwords lock login even for the correct password, and recovery with the
		// code both resets the password and lifts that lock.
		void LoginLock()
		{
			var code = Database.NewRecoveryCode();
			var db = Create("login-lock", code);
			for (var i = 0; i < 5; i++)
				Throws(() => db.Login("owner", "wrong"));
			Throws(() => db.Login("owner", "OldPass406!"));
			db.RecoverPassword("owner", code, "Recovered406!", Database.NewRecoveryCode());
			True(db.Login("owner", "Recovered406!").Admin);
		}
		// The Trial reads time through a delegate that captures now, so adding 11 days makes it
		// inactive without waiting.
		void LockedTrialRecovery()
		{
			var now = DateTimeOffset.UtcNow;
			var directory = Path.Combine(root, "recovery-expired");
			var trial = new Trial(directory, false, () => now, false);
			var db = new Database(directory, false, trial);
			var code = Database.NewRecoveryCode();
			db.Setup("Deneme", "owner", "OldPass406!", code);
			db.SaveProduct(new Product { Name = "Korunan" });
			now = now.AddDays(11);
			// With the trial and licence inactive, recovery, login and code renewal must still
			// work. Products stay readable, writes are refused and a backup can still be taken.
			True(!trial.Active);
			var next = Database.NewRecoveryCode();
			db.RecoverPassword("owner", code, "Recovered406!", next);
			db.Login("owner", "Recovered406!");
			db.SetRecoveryCode("Recovered406!", Database.NewRecoveryCode());
			True(!trial.Active && !db.License.Active && db.Products().Count == 1);
			Throws(() => db.SaveProduct(new Product { Name = "Yasak" }));
			db.Backup(Path.Combine(root, "recovery-expired.stokyedek"));
		}
		// The viewer already holds next, so the owner's recovery, which tries to store next again,
		// must fail with SqliteException. The old password and code must survive and the new
		// password must not be applied.
		void Rollback()
		{
			var code = Database.NewRecoveryCode();
			var db = Create("rollback", code);
			db.SaveUser("viewer", "viewer", "Viewer406!", "İzleyici", false, null);
			db.Login("viewer", "Viewer406!");
			var next = Database.NewRecoveryCode();
			db.SetRecoveryCode("Viewer406!", next);
			var failed = false;
			try { db.RecoverPassword("owner", code, "NewPass406!", next); }
			catch (SqliteException) { failed = true; }
			True(failed);
			True(db.Login("owner", "OldPass406!").Admin && db.CheckRecoveryCode("owner", code).Admin);
			Throws(() => db.Login("owner", "NewPass406!"));
		}
		// Two Database instances on the same Root use one code in parallel. Exactly one must
		// succeed and the other must get UnauthorizedAccessException. Interlocked keeps the
		// counters correct across threads.
		void Concurrent()
		{
			var code = Database.NewRecoveryCode();
			var db = Create("concurrent", code);
			var other = new Database(db.Root);
			var success = 0;
			var rejected = 0;
			Parallel.For(0, 2, i =>
			{
				try { (i == 0 ? db : other).RecoverPassword("owner", code, "Recovered406!", Database.NewRecoveryCode()); Interlocked.Increment(ref success); }
				catch (UnauthorizedAccessException) { Interlocked.Increment(ref rejected); }
			});
			True(success == 1 && rejected == 1 && db.Login("owner", "Recovered406!").Admin);
		}
		// Dropping both recovery tables and setting user_version to 2 imitates an older schema.
		// The backup taken in that state is later restored to check that migration also runs on
		// restore.
		void MissingSchema()
		{
			var db = Create("migration", Database.NewRecoveryCode());
			db.SaveProduct(new Product { Name = "Eski kayıt" });
			using (var c = db.Open()) Database.Execute(c, "DROP TABLE user_recovery;DROP TABLE recovery_limit;PRAGMA user_version=2");
			var path = Path.Combine(root, "recovery-schema2.stokyedek");
			db.Backup(path);
			db = new Database(db.Root);
			db.Login("owner", "OldPass406!");
			// Reopening migrates the folder, keeps the old product and leaves no recovery code.
			True(!db.HasRecoveryCode() && db.Products().Count == 1);
			db.SetRecoveryCode("OldPass406!", Database.NewRecoveryCode());
			db.Restore(path);
			db.Login("owner", "OldPass406!");
			True(!db.HasRecoveryCode() && db.Products().Count == 1);
			using var check = db.Open();
			// After the old backup is restored, the schema must be at version 7.
			True(Convert.ToInt32(Database.Scalar(check, "PRAGMA user_version")) == 7);
		}
		// The backup is taken before recovery, so restoring it must bring back the old password
		// and code and reject the code issued afterwards.
		void Portable()
		{
			var code = Database.NewRecoveryCode();
			var db = Create("backup", code);
			var path = Path.Combine(root, "recovery-full.stokyedek");
			db.Backup(path);
			var next = Database.NewRecoveryCode();
			db.RecoverPassword("owner", code, "NewPass406!", next);
			db.Login("owner", "NewPass406!");
			True(File.Exists(db.Restore(path)));
			True(db.Login("owner", "OldPass406!").Admin && db.CheckRecoveryCode("owner", code).Admin);
			Throws(() => db.CheckRecoveryCode("owner", next));
		}
		// Each call pairs a description with one scenario.
		test("Kurtarma kodu yönetici şifresini yeniler, veri ve deneme süresi korunur", Owner);
		test("Kullanıcı kurtarma kodu yetki yükseltmez, silinen kullanıcının kodu kalkar", Roles);
		test("Kurtarma kodu yalnız şifreyle yenilenir, şifre değişince eski kod geçersizdir", Renew);
		test("Hatalı kurtarma kodu denemeleri kilitlenir, süre dolunca açılır", Lock);
		test("Kilitlenen giriş kurtarma koduyla açılır", LoginLock);
		test("Deneme süresi bitmişken şifre kurtarılır, yazma kapalı kalır", LockedTrialRecovery);
		test("Kurtarma yarıda kalırsa eski şifre ve kod geçerli kalır", Rollback);
		test("Aynı kurtarma kodu eşzamanlı iki kez kullanılamaz", Concurrent);
		test("Kurtarma tablosu olmayan eski arşiv ve yedeği güncellenir", MissingSchema);
		test("Tam yedek şifreleri ve kurtarma kodunu geri getirir", Portable);
	}
}
