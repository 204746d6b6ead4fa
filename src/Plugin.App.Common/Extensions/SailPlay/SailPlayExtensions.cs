/*
 * Turns till orders into SailPlay terms: items become SailPlay products with SKUs picked by the
 * sending settings, a split order's parent is found through external data and the local cache, and
 * a cart's accrued points are spread over child orders by their sums.
 */
using Clients.SailPlay.Models;
using Plugin.App.Models;
using Plugin.Sdk.Interfaces;
using Resto.Front.Api.Data.Common;
using System;
using System.Collections.Generic;
using System.Linq;
using Product = Clients.SailPlay.Models.Product;

namespace Plugin.App.Extensions.SailPlay
{
    public static class SailPlayExtensions
    {
        /// <summary>The parent order's id kept in the order's external data, where the local cache holds that split order.</summary>
        public static Guid? GetParentId(this Order order, ISafeExternalDataService externalDataService,
            ILocalCacheService localCacheService)
        {
            // Gives null when parentId is absent, cannot be read or is not a Guid, or when no
            // SailPlayOrder is cached under it.
            return Guid.TryParse(externalDataService.GetExternalData(order, "parentId"), out var parentId) &&
                   localCacheService.Get<SailPlayOrder>("order", parentId) != null
                ? parentId
                : (Guid?) null;
        }

        public static IEnumerable<Product> GetProducts(this IEnumerable<OrderItem> items, SendingSettings settings)
        {
            return items.Select(item => new Product
            {
                Sku = item.Product.GetSku(settings),
                Name = item.Product.Name,
                Price = item.Price,
                Quantity = item.Amount
            });
        }

        public static string GetSku(this Resto.Front.Api.Data.Assortment.Product product, SendingSettings settings)
        {
            // AssortmentService matches SKUs with this same method, so a SKU maps back to its
            // product only under the same setting.
            return settings.SkuFromProductId ? product.Id.ToString() : product.Number;
        }

        /// <summary>The cart's points shared among the child orders in proportion to their sums.</summary>
        public static Dictionary<Guid, decimal> GetPointToOrders(this IEnumerable<Order> orders, Cart cart)
        {
            var sums = orders.ToDictionary(order => order.Id, order => order.Items.Sum(item => item.Price * item.Amount));
            var total = sums.Values.Sum();
            // Sums of 600 and 400 with TotalPoints 43 give 25.8 and 17.2, which round to 26 and
            // 17; Math.Round rounds halves to even, and the rounded shares need not add up to the
            // total.
            return sums.ToDictionary(pair => pair.Key, pair => Math.Round(cart.TotalPoints * pair.Value / total));
        }
    }
}
