/*
 * Tests the product import path. CSV and XLSX files are read into rows of strings, Preview maps
 * those rows through a column map into products with per-row errors, and the database imports the
 * products. Reading must never change the source file, which the read tests compare byte for byte.
 * The column map gives, for each field in Tabular.Columns order, its source column index or -1
 * when the field is absent. The last Preview argument is the tax rate applied when a tax cell is
 * blank.
 */
using System.IO.Compression;

namespace StokDepo.Tests;

public sealed class TabularTests : IDisposable
{
    readonly string root = Directory.CreateTempSubdirectory("stokdepo-tab-").FullName;
    public void Dispose() => Directory.Delete(root, true);
    /// <summary>
    /// Identity map: field i is read from column i.
    /// </summary>
    static readonly int[] All = [.. Enumerable.Range(0, 10)];
    /// <summary>
    /// Puts the standard header first, since Preview treats the first row as the header.
    /// </summary>
    static List<string[]> Rows(params string[][] data) => [Tabular.Columns, .. data];
    /// <summary>
    /// One valid data row in Columns order, in which only tax, purchase price and barcode vary.
    /// </summary>
    static string[] Row(string tax = "20", string buy = "1", string barcode = "X") => ["Ürün", barcode, "Genel", "Adet", buy, "2", tax, "0", "0", ""];

    [Fact]
    public void CsvRoundTripsQuotesSeparatorsAndNewlinesWithoutTouchingTheFile()
    {
        var path = Path.Combine(root, "data.csv");
        // One value holds a separator and a newline and another holds quotes, and both must
        // survive CSV quoting.
        Tabular.Csv(path, [Tabular.Columns, ["A;B\nC", "CODE", "Genel", "Set", "1,5", "2.5", "20", "0", "3", "\"tırnak\""]]);
        var before = File.ReadAllBytes(path);
        var rows = Tabular.Read(path);
        // Written files start with the UTF-8 byte order mark.
        Assert.Equal([0xEF, 0xBB, 0xBF], before.Take(3));
        Assert.Equal(before, File.ReadAllBytes(path));
        // Quotes inside a value come back literally.
        Assert.Equal("\"tırnak\"", rows[1][9]);
    }

    [Fact]
    public void XlsxReadsSharedInlineAndNumericCellsAndSkipsGapsAndEmptyRows()
    {
        var path = Path.Combine(root, "excel.xlsx");
        // Template gives a valid workbook, and only its first sheet and shared strings are
        // replaced.
        Tabular.Template(path, 20m);
        using (var zip = ZipFile.Open(path, ZipArchiveMode.Update))
        {
            const string ns = "xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\"";
            zip.GetEntry("xl/worksheets/sheet1.xml")!.Delete();
            // Row 1 mixes a shared-string index with an inline string. Row 2 has only an empty
            // cell and must be dropped. Row 3 leaves out column B, stores 0.30000000000000004 and
            // refers to a shared string made of two runs.
            using (var w = new StreamWriter(zip.CreateEntry("xl/worksheets/sheet1.xml").Open()))
                w.Write($"<worksheet {ns}><sheetData><row r=\"1\"><c r=\"A1\" t=\"s\"><v>1</v></c><c r=\"B1\" t=\"inlineStr\"><is><t>Satır</t></is></c></row>" +
                        "<row r=\"2\"><c r=\"A2\"/></row><row r=\"3\"><c r=\"A3\"><v>1.5</v></c><c r=\"C3\"><v>0.30000000000000004</v></c><c r=\"D3\" t=\"s\"><v>0</v></c></row></sheetData></worksheet>");
            using (var w = new StreamWriter(zip.CreateEntry("xl/sharedStrings.xml").Open()))
                w.Write($"<sst {ns}><si><r><t>Zengin </t></r><r><t>metin</t></r></si><si><t>Ürün adı</t></si></sst>");
        }
        var before = File.ReadAllBytes(path);
        var rows = Tabular.Read(path);
        Assert.Equal(before, File.ReadAllBytes(path));
        Assert.Equal(2, rows.Count);
        Assert.Equal(["Ürün adı", "Satır"], rows[0]);
        // The missing B3 becomes an empty string, C3 comes back as 0.3, and the two runs of shared
        // string 0 are joined.
        Assert.Equal(["1.5", "", "0.3", "Zengin metin"], rows[1]);
    }

    [Theory]
    [InlineData("20", "1,234.56")]
    [InlineData("20", "-2")]
    public void PreviewMarksBadTaxAndNumbersAsRowErrors(string tax, string buy)
    {
        // A thousands-separated price and a negative price must each give a row error while still
        // yielding a product.
        var row = Tabular.Preview(Rows(Row(tax, buy)), All, 0).Single();
        Assert.NotEqual("", row.Error);
        Assert.NotNull(row.Product);
    }

    [Fact]
    public void RepeatedBarcodeFailsOnceAndBlankBarcodesAreAllowed()
    {
        List<string[]> rows = [["Ürün adı", "Barkod"], ["A", ""], ["B", " "], ["C", "DUP"], ["D", "DUP"], ["", "E"]];
        // Only name and barcode are mapped, so every other field falls back to its default.
        var preview = Tabular.Preview(rows, [0, 1, -1, -1, -1, -1, -1, -1, -1, -1], 20m);
        // Blank and space-only barcodes do not count as repeats. The first DUP passes and only the
        // second fails, and the row with no name fails as well.
        Assert.Equal([false, false, false, true, true], preview.Select(r => r.Error.Length > 0));
        // Row numbers are one-based and count the header as row 1.
        Assert.Equal([2, 3, 4, 5, 6], preview.Select(r => r.Row));
        Assert.All(preview.Take(2), r => Assert.Equal("", r.Product!.Barcode));
    }

    [Fact]
    public void ImportedFileCreatesProductsWithOpeningStock()
    {
        var db = new Database(Path.Combine(root, "db"), testing: true);
        db.Setup("Firma", "admin", "Test406406!");
        var path = Path.Combine(root, "urunler.csv");
        Tabular.Csv(path, [["Başlangıç stoğu", "Ürün adı", "Barkod", "KDV %"], ["1,5", "Çay; siyah", "869001", ""], ["0", "Şeker", "", "1"]]);
        // Opening stock comes from column 0, name from 1, barcode from 2 and tax from 3. The blank
        // tax takes 18, and "1,5" reads as 1.5.
        var preview = Tabular.Preview(Tabular.Read(path), [1, 2, -1, -1, -1, -1, 3, -1, 0, -1], 18m);
        db.ImportProducts(preview.Select(r => r.Product!).ToList(), false);
        var products = db.Products("", 0, 50, false).Rows.OrderBy(p => p.Name).ToList();
        Assert.Equal(["Çay; siyah", "Şeker"], products.Select(p => p.Name));
        Assert.Equal(("869001", 1.5m, 18m), (products[0].Barcode, products[0].Stock, products[0].Tax));
        // The unmapped category and unit fall back to Genel and Adet.
        Assert.Equal(("Genel", "Adet", 0m, 1m), (products[1].Category, products[1].Unit, products[1].Stock, products[1].Tax));
        var vendor = new Party { Name = "Tedarikçi", Kind = "Tedarikçi" };
        db.SaveParty(vendor);
        products[0].SupplierId = vendor.Id; products[0].LeadDays = 7;
        db.SaveProduct(products[0]);
        // Turkish Excel's "CSV (virgülle ayrılmış)" writes Windows-1254
        File.WriteAllBytes(path, System.Text.CodePagesEncodingProvider.Instance.GetEncoding(1254)!.GetBytes("Ürün adı;Barkod;Satış fiyatı\r\nÇay ığdır;869001;9,5\r\n"));
        // With true, the product with the matching barcode is updated: its name and sell price
        // change, and the supplier and lead days set earlier are kept.
        db.ImportProducts(Tabular.Preview(Tabular.Read(path), [0, 1, -1, -1, -1, 2, -1, -1, -1, -1], 18m).Select(r => r.Product!).ToList(), true);
        // The barcode search finds exactly one product, so the second import inserted no
        // duplicate.
        var updated = db.Products("869001", 0, 50, false).Rows.Single();
        Assert.Equal(("Çay ığdır", 9.5m, vendor.Id, 7), (updated.Name, updated.Sell, updated.SupplierId, updated.LeadDays));
    }
}
