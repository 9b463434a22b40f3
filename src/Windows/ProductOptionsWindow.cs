namespace StokDepo;
public sealed class ProductOptionsWindow : FormWindow
{
    public ProductOptionsWindow(Database db, Product product) : base("Birimler ve fiyat listeleri") { }
}
