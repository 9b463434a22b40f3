/*
 * Gathers the facts checked before a product is deleted or archived and turns them into one
 * message saying why the action is blocked.
 */
namespace StokDepo;

/// <summary>
/// Ürün silme/arşivleme denemesine karar vermek için durum.
/// </summary>
public sealed record ProductRemovalState(Product Product, bool HasHistory, bool HasDraft)
{
    public bool HasTrade { get; init; }

    /// <summary>
    /// Checks run in priority order: open offer or order use, then any nonzero stock (negative
    /// too), then an unsaved draft. An empty string means nothing blocks removal, and HasHistory is
    /// not consulted.
    /// </summary>
    public string BlockReason =>
        HasTrade
            ? "Bu ürün açık teklif / siparişte kullanılıyor. Önce ilgili kaydı kapatın veya kalemi kaldırın."
            : Product.Stock != 0
                ? "Bu üründe " + Product.StockText + " stok var. Silinemez veya arşivlenemez. Önce stok miktarını ve hareketlerini kontrol edin."
                : HasDraft
                    ? "Bu ürün kaydedilmemiş bir işlem taslağında kullanılıyor. Önce Özet ekranından taslağı açıp ürünü kaldırın veya işlemi tamamlayın."
                    : "";
}
