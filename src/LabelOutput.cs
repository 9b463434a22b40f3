/*
 * Turns a product list into printable label pages, placing every copy of every product in a fixed
 * grid of cells. For each copy, Build encodes the barcode, or the product code when there is no
 * barcode, as CODE-128 with ZXing. It then emits text cells for the name, the encoded value and an
 * optional tax-inclusive price, plus one filled rectangle cell per dark barcode module. A
 * throwaway PDFsharp page is used only to measure name widths. An invalid value or a barcode too
 * wide for its cell aborts the whole build with an exception.
 */
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using ZXing;
using ZXing.Common;

namespace StokDepo;

public static class LabelOutput
{
public static List<PrintPage> Build(Settings settings, IReadOnlyList<Product> products, int copies, bool price)
{
    // Allows at most 1000 labels in total, 1 to 5 columns and 1 to 12 rows, checked before any
    // work is done.
    if (copies < 1 || products.Count * copies > 1000 || settings.LabelColumns is < 1 or > 5 || settings.LabelRows is < 1 or > 12)
        throw new InvalidOperationException("Etiket sayısı veya sayfa düzeni geçersiz.");
    var result = new List<PrintPage>();
    const double left = 30;
    // With 3 columns and 10 rows, each cell is about 178.3 by 78.2 points.
    double boxWidth = 535d / settings.LabelColumns, boxHeight = 782d / settings.LabelRows;
    var index = 0;
    // Ölçü icin YALNIZCA bir boş sayfa açılır, denenen barkod hiçbir zaman kaydedilmez.
    using PdfDocument measureDocument = new();
    using XGraphics measureGraphics = XGraphics.FromPdfPage(measureDocument.AddPage());
    var nameFont = new XFont("Segoe UI", 8, XFontStyleEx.Bold);
    var perPage = settings.LabelColumns * settings.LabelRows;
    foreach (var product in products)
    {
        for (var copy = 0; copy < copies; copy++)
        {
            // A new page starts whenever index reaches a multiple of perPage, so with 30 cells per
            // page, index 30 opens page two.
            if (index % perPage == 0) result.Add(new PrintPage(new List<PrintCell>()));
            var value = product.Barcode.Length > 0 ? product.Barcode : product.Code;
            // CODE-128 is strict; never show a misleading CODE-128 drawing for an unreadable value.
            if (value.Length == 0 || value.Any(c => c < 32 || c > 126))
                throw new InvalidOperationException($"{product.Name}: Code 128 etiketi için barkod / ürün kodu standart harf ve rakamlardan oluşmalı.");
            var matrix = new MultiFormatWriter().encode(value, BarcodeFormat.CODE_128, 1, 1, new Dictionary<EncodeHintType, object> { [EncodeHintType.MARGIN] = 10 });
            var x = left + index % settings.LabelColumns * boxWidth;
            // With 3 columns, index 7 lands in column 1, row 2 of its page.
            var y = 30 + index % perPage / settings.LabelColumns * boxHeight;
            // Keep both edges of the actual ZXing matrix. Never drop the final vertical
            // black module: some scanners require the full CODE-128 stop/right-quiet edge.
            var module = (boxWidth - 16) / matrix.Width;
            // A 150-module matrix in a 178.3-point cell gives about 1.08 points per module, which
            // passes this check.
            if (module < 0.6) throw new InvalidOperationException("Bu uzunluktaki barkod seçili etikete sığmıyor. Etiket sütun sayısını azaltın veya daha kısa barkod kullanın.");
            var name = product.Name.Replace('\r', ' ').Replace('\n', ' ');
            while (name.Length > 1 && measureGraphics.MeasureString(name, nameFont).Width > boxWidth - 16) name = name[..^2] + "…";
            result[^1].Cells.Add(new PrintCell(x + 8, y + 4, boxWidth - 16, 12, name, 8, true, "#243C48"));
            var barTop = y + 19;
            var barHeight = Math.Max(8, boxHeight - 53);
            for (var i = 0; i < matrix.Width; i++)
                if (matrix[i, 0]) result[^1].Cells.Add(new PrintCell(x + 8 + i * module, barTop, module, barHeight, "", 9, false, "#243C48", "#000000"));
            result[^1].Cells.Add(new PrintCell(x + 8, y + boxHeight - 31, boxWidth - 16, 12, value, 7, false, "#243C48"));
            // A sell price of 100 with a tax of 20 prints as 120.00.
            if (price) result[^1].Cells.Add(new PrintCell(x + 8, y + boxHeight - 18, boxWidth - 16, 12,
                N.Money(decimal.Round(product.Sell * (1 + product.Tax / 100), 2, MidpointRounding.AwayFromZero)) + " · KDV dahil",
                8, true, "#243C48"));
            index++;
        }
    }
    return result;
}
}
