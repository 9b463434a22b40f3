/*
 * Builds one shared dataset of a product, two parties, five documents (one canceled, one in EUR)
 * and one cash entry, then registers checks against it. The checks cover date, search, kind and
 * state filters, list reports and CSV export, party and stock ledgers, VAT rate handling in
 * settings and import, and PDF page layout. The test callbacks run after all setup here, and they
 * share db. KdvRejections expects the DefaultTax of 10 that KdvValues saves, so their order
 * matters.
 */
using System;
using System.IO;
using System.Linq;

namespace StokDepo;

public static partial class Verification
{
	static void ReportingChecks(string root, Action<string, Action> test)
	{
		// These are assigned below before any check runs, and the local functions capture them.
		Product p = null!;
		Database db = null!;
		RecordFilter range = null!;
		Document second = null!, canceled = null!;
		Party party = null!, other = null!;
		Document sale = null!;
		// Saves a single-line document of the given kind and day for product p and returns it as
		// reloaded from the database. A null account becomes an empty party id.
		Document D(string kind, int day, decimal quantity, decimal price, decimal tax = 0, string account = null, string currency = "TRY", decimal rate = 1)
		{
			var document = new Document { TypeId = kind, Date = Day(day), PartyId = account ?? "", Currency = currency, Rate = rate, Lines = [new()
			{
				ProductId = p.Id, Name = p.Name, Quantity = quantity, Price = price, Tax = tax
			}] };
			db.SaveDocument(document);
			return db.GetDocument(document.Id);
		}
		db = new Database(Path.Combine(root, "reports-21"), true);
		db.Setup("Rapor", "admin", "Test406406!");
		p = new Product { Name = "Çelik boru", Buy = 10, Sell = 100 };
		db.SaveProduct(p);
		party = new Party { Name = "Rapor müşterisi" };
		other = new Party { Name = "Döviz müşterisi" };
		db.SaveParty(party);
		db.SaveParty(other);
		D("stock-in", 1, 100, 10);
		// This sale is 2 × 100 with 20% tax, a total of 240, and it is the party's opening balance
		// for range.
		sale = D("sale", 3, 2, 100, 20, party.Id);
		canceled = D("sale", 12, 1, 50, 0, party.Id);
		db.CancelDocument(canceled);
		D("sale", 15, 1, 100, 0, party.Id);
		// 11 EUR at a rate of 30 counts as 330 in the other party's ledger.
		second = D("sale", 20, 1, 11, 0, other.Id, "EUR", 30);
		db.SaveCash(new CashEntry { PartyId = party.Id, Date = Day(10), Amount = 60 });
		// range covers days 10 to 20 inclusive: the canceled sale (day 12), the day-15 sale, the
		// EUR sale (day 20) and the cash entry (day 10).
		range = new(Day(10), Day(20));
		void Snapshot()
		{
			var all = db.Documents("", 0, 50, "", false, range);
			True(all.Count == 3 && all.Rows.Any(d => d.Id == second.Id), "Rapor kontrolü başarısız");
			var exact = db.Documents("", 0, 50, "", false, new(Day(20), Day(20)));
			True(exact.Count == 1 && exact.Rows[0].Id == second.Id, "Rapor kontrolü başarısız");
			// The uppercase "ÇELİK" must match "Çelik boru", so the search ignores case under
			// Turkish casing.
			True(db.Documents("ÇELİK", 0, 50, "", false, range).Count == 3, "Rapor kontrolü başarısız");
			True(db.Documents("not-found", 0, 50, "", false, range).Count == 0, "Rapor kontrolü başarısız");
			// With 3 rows and a page size of 1, asking for page 99 returns Number 2, the last
			// zero-based page.
			True(db.Documents("", 99, 1, "", false, range).Number == 2, "Rapor kontrolü başarısız");
			// Open-ended ranges work: up to day 5 gives the stock-in and the day-3 sale, and from
			// day 20 gives only the EUR sale.
			True(db.Documents("", 0, 50, "", false, new(null, Day(5))).Count == 2, "Rapor kontrolü başarısız");
			True(db.Documents("", 0, 50, "", false, new(Day(20), null)).Count == 1, "Rapor kontrolü başarısız");
			Rejects(() => db.Documents("", 0, 50, "", false, new(Day(20), Day(10))));
			True(db.Cash("", 0, 50, "", new(Day(10), Day(10))).Count == 1 && db.Cash("", 0, 50, "", new(Day(11), Day(20))).Count == 0, "Rapor kontrolü başarısız");
		}
		void Match()
		{
			True(db.Documents("", 0, 50, "", false, new(Kind: "stock-in")).Count == 1, "Rapor kontrolü başarısız");
			True(db.Documents("", 0, 50, "", false, new(State: "canceled")).Rows.Single().Id == canceled.Id, "Rapor kontrolü başarısız");
			// The four documents that are not canceled split into 3 open and 1 closed.
			True(db.Documents("", 0, 50, "", false, new(State: "active")).Count == 4, "Rapor kontrolü başarısız");
			True(db.Documents("", 0, 50, "", false, new(State: "open")).Count == 3, "Rapor kontrolü başarısız");
			True(db.Documents("", 0, 50, "", false, new(State: "closed")).Count == 1, "Rapor kontrolü başarısız");
			True(db.Cash("", 0, 50, "", new(Kind: "Ödeme")).Count == 0, "Rapor kontrolü başarısız");
		}
		void Reports()
		{
			var sales = db.ListReport("Alış / satış", "", new(), true);
			True(sales.Rows.Count == 5, "Rapor kontrolü başarısız");
			// TRY sales total 240 + 100 = 340: the canceled 50 is left out, and the EUR sale is
			// totalled on its own line at 11.
			True(sales.Notes.Any(n => n.StartsWith("Satış · TRY:") && n.Contains("340,00")), "Rapor kontrolü başarısız");
			True(sales.Notes.Any(n => n.StartsWith("Satış · EUR:") && n.Contains("11,00")), "Rapor kontrolü başarısız");
			var filteredSales = db.ListReport("Alış / satış", "", range, true);
			True(filteredSales.Rows.Count == 3 && filteredSales.Subtitle.Contains("10.01.2024"), "Rapor kontrolü başarısız");
			True(db.ListReport("Kasa ve borçlar", "", new(), true).Rows.Count == 1, "Rapor kontrolü başarısız");
			var csv = Path.Combine(root, "filtreli-liste.csv");
			// CsvHeaders and CsvRows are used when present, otherwise the display headers and
			// rows. Three filtered rows plus a header read back as 4 lines.
			Tabular.Csv(csv, new[] { filteredSales.CsvHeaders ?? filteredSales.Headers }.Concat(filteredSales.CsvRows ?? filteredSales.Rows));
			True(Tabular.Read(csv).Count == 4, "Rapor kontrolü başarısız");
		}
		void Ledger()
		{
			var account = db.Ledger(party.Id, false, range, 0, 50);
			// Opening 240 is the day-3 sale. Within range the day-15 sale adds 100 and the
			// canceled sale adds 0, while the cash entry takes off 60, so the closing is 240 + 100
			// − 60 = 280.
			True(account.Opening == 240 && account.Increase == 100 && account.Decrease == 60 && account.Closing == 280, "Rapor kontrolü başarısız");
			True(account.Page.Rows.Last().Balance == 280 && account.Page.Rows.Single(r => r.State == "İptal").Increase == 0, "Rapor kontrolü başarısız");
			True(db.Ledger(party.Id, false, new(), 0, 50).Closing == db.GetParty(party.Id).Balance, "Rapor kontrolü başarısız");
			var second = db.Ledger(party.Id, false, range, 1, 1);
			// On page 1 with size 1, opening and closing still cover the whole period, and Count
			// still reports all 3 rows.
			True(second.Opening == 240 && second.Closing == 280 && second.Page.Count == 3, "Rapor kontrolü başarısız");
			True(db.Ledger(other.Id, false, new(), 0, 50).Closing == 330, "Rapor kontrolü başarısız");
		}
		void Stock()
		{
			var stock = db.Ledger(p.Id, true, range, 0, 50);
			// Opening 98 is 100 received minus 2 sold on day 3. In range the two active sales take
			// off 1 each, so the closing is 96. The three documents give only two rows, so the
			// canceled sale adds no stock movement.
			True(stock.Opening == 98 && stock.Increase == 0 && stock.Decrease == 2 && stock.Closing == 96, "Rapor kontrolü başarısız");
			True(db.Ledger(p.Id, true, new(), 0, 50).Closing == db.GetProduct(p.Id).Stock, "Rapor kontrolü başarısız");
			True(stock.Page.Count == 2 && stock.Page.Rows.Last().Balance == 96, "Rapor kontrolü başarısız");
		}
		void KdvValues()
		{
			var settings = db.ReadSettings();
			settings.DefaultTax = 0;
			db.SaveSettings(settings);
			// Column 6 holds the VAT rate. An empty cell takes DefaultTax (0 here), while "20" and
			// the comma decimal "2,5" are read as written.
			var legacy = Tabular.Preview(new() { Tabular.Columns,
				new[] { "Sıfır", "A", "Genel", "Adet", "10", "20", "", "0", "0", "" },
				new[] { "Yirmi", "B", "Genel", "Adet", "10", "20", "20", "0", "0", "" },
				new[] { "Ondalık", "C", "Genel", "Adet", "10", "20", "2,5", "0", "0", "" }
			}, Enumerable.Range(0, 10).ToArray(), db.ReadSettings().DefaultTax);
			True(legacy.All(r => r.Error == "") && legacy[0].Product.Tax == 0 && legacy[1].Product.Tax == 20 && legacy[2].Product.Tax == 2.5m, "Rapor kontrolü başarısız");
			db.ImportProducts(legacy.Select(r => r.Product).ToList(), false);
			True(db.Products("A").Rows.Any(x => x.Barcode == "A" && x.Tax == 0), "Rapor kontrolü başarısız");
			settings.DefaultTax = 10;
			db.SaveSettings(settings);
			// With DefaultTax at 10, the same empty cell now becomes 10.
			True(Tabular.Preview(new() { Tabular.Columns,
				new[] { "Sıfır", "A", "Genel", "Adet", "10", "20", "", "0", "0", "" },
				new[] { "Yirmi", "B", "Genel", "Adet", "10", "20", "20", "0", "0", "" },
				new[] { "Ondalık", "C", "Genel", "Adet", "10", "20", "2,5", "0", "0", "" }
			}, Enumerable.Range(0, 10).ToArray(), db.ReadSettings().DefaultTax)[0].Product.Tax == 10, "Rapor kontrolü başarısız");
			var zeroRate = new[] { "Sıfır", "A", "Genel", "Adet", "10", "20", "0", "0", "0", "" };
			// An explicit "0" stays 0 even when the default is 10.
			var defaults = Tabular.Preview(new() { Tabular.Columns, zeroRate }, Enumerable.Range(0, 10).ToArray(), 10);
			True(defaults.Single().Product.Tax == 0, "Rapor kontrolü başarısız");
			var saved = db.GetDocument(sale.Id);
			// Changing the default VAT leaves the already-saved sale at 240 with its 20% line tax.
			True(saved.Total == 240 && saved.Lines.Single().Tax == 20, "Rapor kontrolü başarısız");
			var edit = Path.Combine(root, "kdv-sifir-sablon.csv");
			Tabular.Template(edit, 0);
			True(Tabular.Read(edit)[1][6] == "0", "Rapor kontrolü başarısız");
		}
		void KdvRejections()
		{
			// Negative rates, rates over 100 and rates with five decimals must each be rejected,
			// leaving the saved 10 in place.
			foreach (var value in new[] { -1m, 101m, 1.12345m })
			{
				var settings = db.ReadSettings();
				settings.DefaultTax = value;
				Rejects(() => db.SaveSettings(settings));
			}
			True(db.ReadSettings().DefaultTax == 10, "Rapor kontrolü başarısız");
			// Each of these rate cells must produce a non-empty Error in the preview.
			foreach (var value in new[] { "-1", "101", "1.12345", "hata" })
				True(Tabular.Preview(new() { Tabular.Columns, new[] { "X", "X", "Genel", "Adet", "1", "2", value, "0", "0", "" } }, Enumerable.Range(0, 10).ToArray(), 0).Single().Error.Length > 0, "Rapor kontrolü başarısız");
		}
		void EveryOutput()
		{
			// The last entry is a sale output with lines at VAT rates of 0, 1, 10 and 20, each for
			// one unit at 100.
			var reports = new Report[] {
				db.ListReport("Alış / satış", "", new(), true),
				db.ListReport("Kasa ve borçlar", "", new(), true),
				db.LedgerReport(party.Id, party.Name, false, range, true),
				db.LedgerReport(p.Id, p.Name, true, range, true),
				Outputs.Sale(new Document { Number = "KDV-KARMA", Lines = new[] { 0m, 1, 10, 20 }.Select(t => new Line { Name = "KDV oranı " + N.Qty(t), Quantity = 1, Price = 100, Tax = t }).ToList() })
			};
			for (var index = 0; index < reports.Length; index++)
			{
				var source = reports[index];
				var report = source;
				// Repeating the five sales rows 75 times gives 375 rows, enough to require more
				// than two pages.
				if (index == 0) report = report with { Rows = [.. Enumerable.Range(0, 75).SelectMany(_ => source.Rows)] };
				var pages = Outputs.Work(() => Outputs.Build(db.ReadSettings(), report)).GetAwaiter().GetResult();
				// Every cell must lie within 595 × 842, the size of an A4 page in points.
				True(pages.All(p => p.Cells.All(c => c.X >= 0 && c.Y >= 0 && c.X + c.Width <= 595 && c.Y + c.Height <= 842)), "Rapor kontrolü başarısız");
				File.WriteAllBytes(Path.Combine(root, $"rapor-21-{index}.pdf"), Outputs.Work(() => Outputs.Pdf(pages)).GetAwaiter().GetResult());
				if (index == 0) True(pages.Count > 2, "Rapor kontrolü başarısız");
			}
		}
		test("Tarih aralığı, arama ve sayfa sınırı belge ve kasa listelerini süzer", Snapshot);
		test("İşlem türü ve durum süzgeçleri doğru kayıtları bulur", Match);
		test("Süzülmüş liste raporu, para birimi toplamları ve CSV dökümü", Reports);
		test("Hesap dökümü dönem açılışı, hareketleri ve kapanışı tutar", Ledger);
		test("Ürün stok dökümü dönem açılışı ve kapanışı tutar", Stock);
		test("Varsayılan KDV boş hücreye uygulanır, sıfır KDV korunur", KdvValues);
		test("Geçersiz KDV oranı ayarda ve aktarımda reddedilir", KdvRejections);
		test("Tüm rapor çıktıları A4 sayfa sınırında PDF olur", EveryOutput);
		// Passes the shared db, party and range to FilteredReport.
		test("İzleyici süzülmüş raporu görür, süresi biten deneme boş rapor verir", () => FilteredReport(db, party, range, root));
		test("İşlem geçmişi tarih, Türkçe arama ve sayfa sınırıyla süzülür", () => History(root));
	}
}
