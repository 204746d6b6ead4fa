/*
 * A per-call copy of the SKU choice, filled by SailPlayBasketService from the current settings.
 */
namespace Plugin.App.Models
{
    public sealed class SendingSettings
    {
        public bool SkuFromProductId { get; set; }
    }
}
