/*
 * Shapes of the SailPlay JSON, mapped with snake_case names by SailPlayClient.Options: Product
 * goes out as a cart line, while Cart with its positions and text blocks comes back from calc, and
 * Points comes back from users/info.
 */
using System.Collections.Generic;

namespace Clients.SailPlay.Models
{
    public sealed class Product
    {
        public string Sku { get; set; }
        public string Name { get; set; }
        /// <summary>
        /// GetProducts fills this from the item's unit Price, and fills Quantity from the item's
        /// Amount.
        /// </summary>
        public decimal Price { get; set; }
        public decimal Quantity { get; set; }
    }

    public sealed class Points
    {
        public decimal Confirmed { get; set; }
    }

    public sealed class Cart
    {
        public Dictionary<string, string> TextBlocks { get; set; } = new Dictionary<string, string>();
        public List<CartPosition> Positions { get; set; } = new List<CartPosition>();
        public decimal TotalPoints { get; set; }
    }

    public sealed class CartPosition
    {
        public decimal Price { get; set; }
        public decimal NewPrice { get; set; }
        public decimal Discount { get; set; }
        public decimal DiscountPoints { get; set; }
        public Product Product { get; set; }
    }
}
