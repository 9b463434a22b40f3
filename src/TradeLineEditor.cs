/*
 * Shows a modal form for one trade line and, on save, writes the inputs back into `line.Amount`
 * and `line.Delivery` in place. It returns true only when the dialog was saved. Callers should
 * therefore pass a copy if cancelling must leave the original untouched. In request mode the
 * price, discount, tax, tax-included and extra-cost inputs are not created.
 */
using System.Windows;
using System.Windows.Controls;

namespace StokDepo;

public static class TradeLineEditor
{
    public static bool Edit(Window owner, Database db, TradeLine line, string currency, bool request = false)
    {
        var values = line.Amount;
        var d = new FormWindow("Malzeme / ürün satırı", 660, 780) { Owner = owner };
        d.Message.Text = request ? "İhtiyaç miktarını ana stok birimiyle yazın. Firma fiyatları karşılaştırma ekranında ayrı kaydedilir." : "Ek gider satırın KDV seçimine göre vergilendirilir, iskontoya dahil edilmez.";
        var name = d.Input("Ürün / teknik açıklama", values.Name, false);
        // Units can be chosen only for free lines, meaning an empty `ProductId`. Product lines
        // keep their existing unit.
        var unit = values.ProductId.Length == 0 ? d.Select("Birim · serbest malzeme", db.List("unit"), values.Unit, true) : null;
        var quantity = d.Input("Miktar · " + values.Unit, N.Qty(values.Quantity), false);
        TextBox? price = null, discount = null, tax = null, extra = null;
        CheckBox? included = null;
        if (!request)
        {
            price = d.Input("Birim fiyat · " + currency, N.Qty(values.Price), false);
            discount = d.Input("İskonto %", N.Qty(values.Discount), false);
            tax = d.Input("KDV %", N.Qty(values.Tax), false);
            included = d.Check("Birim fiyat ve ek gider KDV dahil", values.TaxIncluded);
            extra = d.Input("Nakliye / ek gider · bu satır için toplam", N.Qty(values.Extra), false);
        }
        var delivery = d.Date("İhtiyaç / teslim tarihi · isteğe bağlı", line.Delivery);
        var warehouse = new ComboBox { ItemsSource = db.Warehouses(false), DisplayMemberPath = "Name", SelectedValuePath = "Id", SelectedValue = values.WarehouseId };
        // The warehouse box is shown only when warehouses are enabled or the line already uses a
        // warehouse other than "main". It is still read on save, so a hidden box keeps its
        // preselected `WarehouseId`.
        if (db.ReadSettings().Warehouses || values.WarehouseId != "main") d.Field("Depo", warehouse);
        try
        {
            // Last purchase lookup is informational only. An `UnauthorizedAccessException` simply
            // omits the note instead of blocking the edit.
            var last = db.LastPurchase(values.ProductId);
            if (last.HasValue)
            {
                var (previousPrice, supplier, when) = last.Value;
                d.Fields.Children.Add(Ui.Note($"Son alış: {when:dd.MM.yyyy} · {supplier} · {N.Money(previousPrice, "TRY")} / {values.Unit} · KDV hariç, iskonto öncesi. Bu bilgi yeni fiyatı kendiliğinden değiştirmez."));
            }
        }
        catch (UnauthorizedAccessException) { }

        d.OnSave = () =>
        {
            // Validation throws before later fields are assigned, so a failed save can leave
            // earlier fields of `values` already updated.
            values.Name = name.Text.Trim(); N.Text(values.Name, "Malzeme", 500); values.Unit = unit?.Text.Trim() ?? values.Unit; N.Text(values.Unit, "Birim", 60);
            values.Quantity = N.Parse(quantity.Text); if (values.Quantity <= 0) throw new InvalidOperationException("Miktar pozitif olmalı."); N.Q(values.Quantity);
            if (!request)
            {
                // The `!` operators rely on these inputs existing whenever `request` is false.
                values.Price = N.Parse(price!.Text); if (values.Price < 0) throw new InvalidOperationException("Fiyat negatif olamaz."); N.Q(values.Price);
                values.Discount = N.Percent(discount!.Text, "İskonto"); values.Tax = N.Percent(tax!.Text, "KDV"); values.TaxIncluded = included!.IsChecked == true;
                // Extra cost must be zero or positive and must survive the `N.C`/`N.M` round trip
                // unchanged, which the message describes as at most two decimals.
                values.Extra = N.Parse(extra!.Text); if (values.Extra < 0 || N.M(N.C(values.Extra)) != values.Extra) throw new InvalidOperationException("Ek gider sıfır veya pozitif ve en fazla iki ondalıklı olmalı.");
            }
            line.Delivery = delivery.SelectedDate;
            // An empty warehouse selection falls back to "main".
            values.WarehouseId = warehouse.SelectedValue?.ToString() ?? "main";
            return Task.CompletedTask;
        };
        return d.ShowDialog() == true;
    }
}
