namespace StokDepo;

/// <summary>CSV and XLSX tables for product import and list export.</summary>
public static class Tabular
{
    public static readonly string[] Columns = ["Ürün adı", "Barkod", "Kategori", "Birim", "Alış fiyatı", "Satış fiyatı", "KDV %", "Kritik stok", "Başlangıç stoğu", "Açıklama"];
    public static void Csv(string path, IEnumerable<string[]> rows) => throw new NotImplementedException();
    public static List<string[]> Read(string path) => throw new NotImplementedException();
    public static void Template(string path, decimal defaultTax) => throw new NotImplementedException();
    public static List<ImportRow> Preview(List<string[]> rows, int[] map, decimal defaultTax) => throw new NotImplementedException();
}
