/*
 * The order's discount is the till's own DiscountSum; SailPlay is not asked.
 */
using Plugin.App.Interfaces;
using Resto.Front.Api.Data.Common;

namespace Plugin.App.Services
{
    public sealed class OrderDiscountService : IOrderDiscountService
    {
        public decimal GetOrderDiscount(Order order)
        {
            return order.DiscountSum;
        }
    }
}
