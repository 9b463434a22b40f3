/*
 * Models a supplier offer whose line total is converted into Turkish lira for comparison, along
 * with small records for receipts, history, attachments, reminders and unit and price rules.
 * OrderConfirmation gates and builds a purchase order confirmation letter: Report runs Validate
 * and N.Text on the message first, then reuses the external trade output, changing only its title
 * and introduction.
 */
namespace StokDepo
{
    public sealed class VendorOffer
    {
        public string Id { get; set; } = N.Id();
        public string FileId { get; set; } = "";
        public string LineId { get; set; } = "";
        public string PartyId { get; set; } = "";
        public string PartyName { get; set; } = "";
        public Line Amount { get; set; } = new();
        /// <summary>
        /// Extra has no storage of its own; it reads and writes Amount.Extra, so assigning a new
        /// Amount also changes Extra.
        /// </summary>
        public decimal Extra { get => Amount.Extra; set => Amount.Extra = value; }
        public string Currency { get; set; } = "TRY";
        public decimal Rate { get; set; } = 1;
        public DateTime? Delivery { get; set; }
        public DateTime? ValidUntil { get; set; }
        public string Terms { get; set; } = "";
        public string Note { get; set; } = "";
        public long Revision { get; set; }
        /// <summary>
        /// The offer-currency total is multiplied by Rate before N.C and N.M are applied. For
        /// example, a total of 100 at rate 30 gives 3000; with the default rate of 1 the total is
        /// unchanged.
        /// </summary>
        public decimal BaseTotal => N.M(N.C(Amount.Total * Rate));
        public string PriceText => N.Money(Amount.Price, Currency);
        public string TotalText => N.Money(Amount.Total, Currency);
        public string ComparisonText => N.Money(BaseTotal, "TRY");
        public string DeliveryText => Delivery?.ToString("dd.MM.yyyy") ?? "Belirtilmedi";
        public string ValidityText => ValidUntil?.ToString("dd.MM.yyyy") ?? "Belirtilmedi";
    }

    public sealed record TradeReceipt(string OrderLineId, Line Line);
    public sealed record TradeHistory(long Revision, string At, string Actor, string Action, string Body);
    public sealed record TradeAttachment(string Id, string Name, long Size);
    public sealed record TradeReminder(string FileId, string Number, string Title, string Party, string Line, DateTime Date, string Status, decimal Remaining)
    {
        public string DateText => Date.ToString("dd.MM.yyyy");
        public string QuantityText => N.Qty(Remaining);
    }

    public sealed record UnitRule(string ProductId, string Name, decimal Factor)
    {
        public override string ToString() => Name + " (× " + N.Qty(Factor) + ")";
    }
    public sealed record PriceRule(string ProductId, string Name, decimal Price);
    public static class OrderConfirmation
    {
        public static void Validate(TradeFile order)
        {
            // Only approved purchase orders pass, and both checks are exact string matches against
            // the Turkish labels.
            if (order.Kind != "Alış siparişi" || order.Status != "Onaylandı")
                throw new InvalidOperationException("Sipariş onay yazısı için önce alış siparişini onaylayın.");
            // Any line with a canceled quantity above zero blocks the letter, so it is never built
            // from outdated quantities.
            if (order.Lines.Any(l => l.Canceled > 0))
                throw new InvalidOperationException("Bu siparişte iptal edilen miktar var. Güncel miktarları Sipariş / teslimat dökümünden paylaşın; eski miktarlarla onay yazısı oluşturulmadı.");
        }
        public static string DefaultMessage(TradeFile order, string company)
            => $"Sayın {order.PartyName},\n\n{order.Date:dd.MM.yyyy} tarihli, {order.Number} numaralı siparişimizde aşağıda belirtilen malzemelerin alımını onaylıyoruz.\n\nMalzemeleri belirtilen fiyatlara, miktarlara, teslim şartlarına ve termin tarihlerine uygun olarak tarafımıza göndermenizi rica ederiz. Olası bir gecikme veya değişiklik durumunda lütfen önceden bilgi veriniz.\n\nİyi çalışmalar.\n" + company;
        public static Report Report(TradeFile order, string message)
        {
            Validate(order); N.Text(message, "Sipariş onay yazısı", 4000);
            // The record is copied with with, which keeps every field from External except Title
            // and Introduction.
            return TradeOutputs.External(order, "") with { Title = "Sipariş onayı", Introduction = message };
        }
    }
}
