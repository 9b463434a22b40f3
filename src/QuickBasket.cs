/*
 * Edits a sale basket: changes a line's price, or adds a product by merging into a matching plain
 * line or appending a new one.
 */
namespace StokDepo;
public static class QuickBasket
{
    public static void ChangePrice(Document basket,Line line,decimal price,bool taxIncluded){
        if(!basket.Lines.Contains(line))throw new InvalidOperationException("Önce sepetteki ürünü seçin.");
        if(price<0)throw new InvalidOperationException("Birim fiyat negatif olamaz.");
        // Checks run on a copy first, so if one throws the real line keeps its old price.
        N.Q(price);var candidate=line.Copy();candidate.Price=price;candidate.TaxIncluded=taxIncluded;N.C(candidate.Total);
        line.Price=price;line.TaxIncluded=taxIncluded;
    }
    public static void Add(Document d,Product p,StockBin? bin=null){
        if((p.Tracking!="Yok" || p.TrackExpiry) && bin==null)throw new InvalidOperationException("Bu ürün için lot / seri / son kullanma konumu seçin.");
        var line=new Line{ProductId=p.Id,Name=p.DisplayName,Unit=p.Unit,Quantity=1,Price=p.Sell,Tax=p.Tax,Shelf=bin?.Shelf??p.Shelf,WarehouseId=bin?.WarehouseId??"main",Lot=bin?.Lot??"",Serial=bin?.Serial??"",Expiry=bin?.Expiry};
        // A match needs the same product, price, tax and location with no discount, extra,
        // tax-included price or input unit; e.g. adding one untracked item twice gives one line of
        // quantity 2.
        var duplicate=d.Lines.FirstOrDefault(l=>l.ProductId==line.ProductId && l.Price==line.Price && l.Tax==line.Tax && !l.TaxIncluded && l.Discount==0 && l.Extra==0 && l.InputUnit.Length==0 && l.WarehouseId==line.WarehouseId && l.Shelf==line.Shelf && l.Lot==line.Lot && l.Serial==line.Serial && l.Expiry==line.Expiry);
        if(duplicate!=null){ if(line.Serial.Length>0)throw new InvalidOperationException("Bu seri numarası zaten sepette."); duplicate.Quantity++;N.Q(duplicate.Quantity);return;}
        // The limit applies only to new lines, not merges.
        if(d.Lines.Count>=1000)throw new InvalidOperationException("Sepet en fazla 1000 satır olabilir.");d.Lines.Add(line);
    }
}
