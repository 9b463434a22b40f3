/*
 * Self-checks for bulk price and tax updates and for the ProductTaxEntry setting. Each check
 * builds its own database under root through Create and adds products through Add. The checks
 * cover all-products updates across pages with archived products left out, and category and
 * selected-product scopes. They also check that a preview is rejected once products change, that
 * invalid or unauthorized requests fail, and that the setting survives reopening and backup
 * restore.
 */
using System.IO;
using System.Linq;

namespace StokDepo;

public static partial class Verification
{
    // V403Checks state: bulk price/tax update and tax helper setting
    private sealed class V403CheckScope
    {
        public string root = "";
        /// <summary>
        /// Each database gets its own folder prefixed v403-, and later Login calls reuse this admin
        /// password.
        /// </summary>
        Database Create(string name){var db=new Database(Path.Combine(root,"v403-"+name),true);db.Setup("4.0.3 Test","admin","Test406406!");return db;}
        /// <summary>
        /// Every product starts at Sell 100 and Tax 20, the baseline all expectations compare
        /// against.
        /// </summary>
        static Product Add(Database db,string name,string category="Genel",decimal stock=0){var p=new Product{Name=name,Category=category,Sell=100,Tax=20};db.SaveProduct(p,null,stock);return p;}

        internal void BulkAllProducts()
        {
            // 55 products exceed one 50-row page, and only the first one has stock, 5.
            var db=Create("bulk-all");var items=Enumerable.Range(0,55).Select(i=>Add(db,"Ürün "+i.ToString("00"),"Genel",i==0?5:0)).ToList();
            var archived=Add(db,"Arşiv ürünü");db.ArchiveProduct(db.GetProduct(archived.Id)!);
            // The sale of one unit at 100 with 20% tax gives total 120 and leaves stock 4. These
            // values are rechecked after the update to show that documents and stock are not
            // touched.
            var sale=new Document{Lines=[new Line{ProductId=items[0].Id,Name=items[0].Name,Quantity=1,Price=100,Tax=20}]};db.SaveDocument(sale);
            var preview=db.PreviewBulkPrices("Tüm ürünler","",[],10,null);
            // 55 rows, not 56, shows the archived product is not included.
            Expect(preview.Rows.Count==55&&db.ApplyBulkPrices(preview)==55);
            // Page 1 holds the remaining 5 rows (55-50), and 10% on 100 gives 110 on both pages.
            Expect(db.Products("",1,50).Rows.Count==5&&db.Products("",1,50).Rows.All(p=>p.Sell==110)&&db.Products("",0,50).Rows.All(p=>p.Sell==110));
            // The archived product keeps 100, and the sale line keeps its price of 100.
            Expect(db.GetProduct(archived.Id)!.Sell==100&&db.GetProduct(items[0].Id)!.Stock==4&&db.GetDocument(sale.Id)!.Total==120&&db.GetDocument(sale.Id)!.Lines[0].Price==100);
        }

        internal void BulkCategorySelection()
        {
            var db=Create("bulk-category");var a=Add(db,"Civata","Bağlantı");var b=Add(db,"Somun","Bağlantı");var c=Add(db,"Boya","Kimya");
            // Only the Bağlantı products move to Tax 10; Kimya stays at 20.
            db.ApplyBulkPrices(db.PreviewBulkPrices("Kategori","Bağlantı",[],null,10));
            Expect(db.GetProduct(a.Id)!.Tax==10&&db.GetProduct(b.Id)!.Tax==10&&db.GetProduct(c.Id)!.Tax==20);
            // -50 on 100 gives 50 for the selected product only.
            db.ApplyBulkPrices(db.PreviewBulkPrices("Seçili ürünler","",[c.Id],-50,null));
            Expect(db.GetProduct(c.Id)!.Sell==50&&db.GetProduct(a.Id)!.Sell==100&&db.GetProduct(b.Id)!.Sell==100);
        }

        internal void BulkScopeChanged()
        {
            var db=Create("bulk-scope");var a=Add(db,"Civata","Bağlantı");
            var preview=db.PreviewBulkPrices("Kategori","Bağlantı",[],10,null);
            // A product added to the category after the preview makes the apply fail.
            Add(db,"Yeni civata","Bağlantı");Fail(()=>db.ApplyBulkPrices(preview));
            preview=db.PreviewBulkPrices("Tüm ürünler","",[],10,null);
            // An edit to a product after an all-products preview also makes the apply fail.
            var edited=db.GetProduct(a.Id)!;edited.Sell=200;db.SaveProduct(edited);Fail(()=>db.ApplyBulkPrices(preview));
            // Neither failed apply changed anything; only the manual edit to 200 remains.
            Expect(db.Products("",0,50).Rows.All(p=>p.Sell==(p.Id==a.Id?200:100)));
        }

        internal void BulkRejected()
        {
            var db=Create("bulk-rejected");var a=Add(db,"Civata");
            // A 1001 price change, a tax of 101, a request with neither change, and a selected
            // scope with no ids are all expected to fail.
            Fail(()=>db.PreviewBulkPrices("Tüm ürünler","",[],1001,null));Fail(()=>db.PreviewBulkPrices("Tüm ürünler","",[],null,101));
            Fail(()=>db.PreviewBulkPrices("Tüm ürünler","",[],null,null));Fail(()=>db.PreviewBulkPrices("Seçili ürünler","",[],10,null));
            var preview=db.PreviewBulkPrices("Tüm ürünler","",[],10,null);
            // A staff user with only the catalog permission can neither preview nor apply, even
            // with a preview the admin made.
            db.SaveUser("staff","personel","Test406406!","Personel",false,["catalog"]);db.Login("personel","Test406406!");
            Fail(()=>db.PreviewBulkPrices("Tüm ürünler","",[],10,null));Fail(()=>db.ApplyBulkPrices(preview));
            db.Login("admin","Test406406!");Expect(db.GetProduct(a.Id)!.Sell==100);
        }

        internal void TaxHelperSetting()
        {
            var db=Create("tax-helper");var settings=db.ReadSettings();settings.ProductTaxEntry=true;db.SaveSettings(settings);
            // Reopening the same folder must show the saved setting.
            var reopened=new Database(db.Root,true);reopened.Login("admin","Test406406!");Expect(reopened.ReadSettings().ProductTaxEntry);
            string backup=Path.Combine(root,"v403-tax-helper.stokyedek");db.Backup(backup);
            settings=db.ReadSettings();settings.ProductTaxEntry=false;db.SaveSettings(settings);Expect(!db.ReadSettings().ProductTaxEntry);
            // Restore brings back the value stored at backup time, true, after it had been
            // switched off.
            db.Restore(backup);db.Login("admin","Test406406!");Expect(db.ReadSettings().ProductTaxEntry);
        }
    }
}
