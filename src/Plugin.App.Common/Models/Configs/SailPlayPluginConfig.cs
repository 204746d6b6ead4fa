namespace Plugin.App.Models.Configs
{
    public sealed class SailPlayPluginConfig
    {
        public bool PluginDisabled { get; set; }
        public bool PrintAdditionalInformation { get; set; }
        public string SailPlayAddress { get; set; }
        public string SailPlayToken { get; set; }
        /// <summary>
        /// Payments whose TypeName equals this, case-sensitively, count as points spent.
        /// </summary>
        public string PointsPaymentTypeName { get; set; }

        /// <summary>The product's id goes to SailPlay as the SKU; else its number.</summary>
        public bool SkuFromProductId { get; set; }
    }
}
