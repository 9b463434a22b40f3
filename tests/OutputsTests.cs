/*
 * Exercises the printable output path from start to finish. A sale, a report or a label sheet is
 * built into pages of positioned cells, those pages are rendered to PDF bytes, and PdfSharp
 * reopens the bytes to check page count and size. Each test owns a fresh temporary directory for
 * databases and saved files, and Dispose deletes it with its contents. Barcode output is checked
 * by painting the black cells into a pixel buffer and decoding it with ZXing. Invalid inputs are
 * expected to throw InvalidOperationException.
 */
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using ZXing;

namespace StokDepo.Tests;

public sealed class OutputsTests : IDisposable
{
    readonly string root = Directory.CreateTempSubdirectory("stokdepo-out-").FullName;
    public void Dispose() => Directory.Delete(root, true);

    /// <summary>
    /// Import mode is enough to count pages and read their size, and the stream wraps the rendered
    /// bytes without writing them to disk.
    /// </summary>
    static PdfDocument Read(byte[] pdf) => PdfReader.Open(new MemoryStream(pdf), PdfDocumentOpenMode.Import);
    /// <summary>
    /// Shared layout check: there is one PDF page per built page, every page is 595 by 842 points
    /// within 1 point, and every cell lies wholly inside that area, so nothing spills off the
    /// sheet.
    /// </summary>
    static void A4(List<PrintPage> pages, PdfDocument pdf)
    {
        Assert.Equal(pages.Count, pdf.PageCount);
        Assert.All<PdfPage>(pdf.Pages, p => { Assert.Equal(595, p.Width.Point, 1); Assert.Equal(842, p.Height.Point, 1); });
        Assert.All(pages.SelectMany(p => p.Cells), c => Assert.True(c.X >= 0 && c.Y >= 0 && c.X + c.Width <= 595 && c.Y + c.Height <= 842));
    }

    [Fact]
    public async Task LongSaleSpreadsOverA4Pages()
    {
        // A 3000-character note, and names padded with 350 W's on every third line, force both
        // wrapping and page breaks. The alternating tax rates of 20 and 10 make two tax subtotals
        // appear.
        var sale = new Document { Number = "S-1", TypeName = "Satış", PartyName = "Çığ Yapı", Note = new string('Ğ', 3000),
            Lines = [.. Enumerable.Range(0, 130).Select(i => new Line { Name = "Ürün İĞÜŞÖÇ " + i + " " + new string('W', i % 3 == 0 ? 350 : 20), Quantity = 1.5m, Price = 10, Tax = i % 2 == 0 ? 20 : 10 })] };
        var pages = await Outputs.Work(() => Outputs.Build(new Settings(), Outputs.Sale(sale)));
        A4(pages, Read(await Outputs.Work(() => Outputs.Pdf(pages))));
        var text = pages.SelectMany(p => p.Cells).Select(c => c.Text).ToList();
        Assert.Contains("GENEL TOPLAM: " + sale.TotalText, text);
        Assert.Contains(text, t => t.StartsWith("KDV %10:"));
        // The last cell built is the footer of the last page, so it must end with "Sayfa N / N",
        // where N is the final page count.
        Assert.EndsWith($"Sayfa {pages.Count} / {pages.Count}", text[^1]);
    }

    [Fact]
    public async Task ReportToPdfAndBadColumnsRefused()
    {
        var db = new Database(root, testing: true);
        db.Setup("Firma", "admin", "Test406406!");
        // With empty filter arguments, this lists the purchase/sale report from a freshly set-up
        // database.
        var report = db.ListReport("Alış / satış", "", new(), true);
        // The logo is set on the settings read back from the database, and later every page, not
        // only the first, must carry exactly one image.
        var settings = db.ReadSettings(); settings.LogoBytes = Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mNkYPhfDwAChwGA60e6kgAAAABJRU5ErkJggg==");
        // Eighty rows of seven cells replace the report's rows, which is enough to need more than
        // one page.
        var pages = await Outputs.Work(() => Outputs.Build(settings, report with { Rows = [.. Enumerable.Repeat(Enumerable.Repeat("x", 7).ToArray(), 80)] }));
        A4(pages, Read(await Outputs.Work(() => Outputs.Pdf(pages))));
        Assert.True(pages.Count > 1 && pages.All(p => p.Images.Count == 1));
        Assert.Contains(pages[0].Cells, c => c.Text == "Firma");
        // A widths list of the wrong length and a row of the wrong length are both rejected at
        // build time instead of producing pages.
        Assert.Throws<InvalidOperationException>(() => Outputs.Build(new Settings(), report with { Widths = [1] }));
        Assert.Throws<InvalidOperationException>(() => Outputs.Build(new Settings(), report with { Rows = [["tek"]] }));
    }

    [Fact]
    public void LabelSheetBarcodeReadsBack()
    {
        var settings = new Settings();
        var product = new Product { Name = "Uzun Türkçe ürün adı ığüşöç " + new string('X', 100), Code = "UR-000001", Sell = 100, Tax = 20 };
        var pages = LabelOutput.Build(settings, [product], 25, true);
        // A sell price of 100 with tax 20 must print as the tax-inclusive 120,00, using a comma
        // decimal.
        Assert.Contains(pages[0].Cells, c => c.Text == "120,00 TL · KDV dahil");
        // Paint the first label's bars at 10 px/pt and let ZXing read them.
        double width = 535d / settings.LabelColumns; int w = (int)(width * 10), h = 10; var pixels = Enumerable.Repeat((byte)255, w * h * 3).ToArray();
        // Only black cells inside the first label's box are painted. The box starts 30 points from
        // the left and top and is 782 / LabelRows points tall. Each bar's X span is converted to
        // pixel columns and blackened on every row.
        foreach (var bar in pages[0].Cells.Where(c => c.Fill == "#000000" && c.X < 30 + width && c.Y < 30 + 782d / settings.LabelRows))
            for (int x = (int)Math.Round((bar.X - 30) * 10); x < (int)Math.Round((bar.X - 30 + bar.Width) * 10); x++)
                for (int y = 0; y < h; y++) pixels[(y * w + x) * 3] = pixels[(y * w + x) * 3 + 1] = pixels[(y * w + x) * 3 + 2] = 0;
        Assert.Equal("UR-000001", new BarcodeReaderGeneric().Decode(pixels, w, h, RGBLuminanceSource.BitmapFormat.RGB24)?.Text);
        // A barcode with non-ASCII letters is refused, and so is a third argument of 1001.
        Assert.Throws<InvalidOperationException>(() => LabelOutput.Build(settings, [new Product { Name = "A", Barcode = "ŞİŞE" }], 1, false));
        Assert.Throws<InvalidOperationException>(() => LabelOutput.Build(settings, [product], 1001, false));
    }

    [Fact]
    public async Task OrderDraftSavesPdfWithoutTheInternalNote()
    {
        var order = new TradeFile { Kind = "Alış siparişi", Status = "Onaylandı", Title = "Bakım", PartyName = "Tedarikçi", Number = "SP-1", Note = "GİZLİ İÇ NOT",
            Lines = [.. Enumerable.Range(0, 45).Select(i => new TradeLine { Amount = new() { Name = "Malzeme " + i, Quantity = 1.5m, Price = 123.45m, Tax = 20 } })] };
        var report = OrderConfirmation.Report(order, OrderConfirmation.DefaultMessage(order, "Firma"));
        // The order's internal note must not reach any cell of the confirmation report.
        Assert.DoesNotContain(Outputs.Build(new Settings(), report).SelectMany(p => p.Cells), c => c.Text.Contains("GİZLİ"));
        // SavePdf writes under root and returns the file path, and 45 lines make the saved PDF run
        // past one page.
        var path = await EmailDraftService.SavePdf(root, new Settings(), report, order.Number);
        Assert.True(Read(File.ReadAllBytes(path)).PageCount > 1);

        var draft = new EmailDraft("supplier@example.com", "Sipariş onayı", "Sayın firma", path);
        // Off Windows, opening the draft must report neither that it opened nor that it is
        // pending.
        if (!OperatingSystem.IsWindows()) Assert.False((await EmailDraftService.OpenAsync(draft)) is { Opened: true } or { Pending: true });
    }
}
