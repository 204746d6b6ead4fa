/*
 * Asks SailPlay to price an order with the points paid on it. A plain order is sent alone. When
 * the order belongs to a split order cached under its parent id, the items and points of the
 * till's orders listed as that parent's children go in one calc, under the given order's phone.
 * Items pass through GetProducts with the current SKU settings, and points through
 * OrderPaymentService.
 */
using Autofac;
using Clients.SailPlay;
using Clients.SailPlay.ResponceContent;
using Plugin.App.Extensions.SailPlay;
using Plugin.App.Interfaces;
using Plugin.App.Models;
using Plugin.Sdk.Interfaces;
using Resto.Front.Api.Data.Common;
using System;
using System.Collections.Generic;
using System.Linq;
using IOperationService = Resto.Front.Api.IOperationService;

namespace Plugin.App.Services
{
    public sealed class LoyaltySailPlayService : ILoyaltySailPlayService
    {
        private readonly IOperationService _operationService;
        private readonly IOrderPaymentService _orderPaymentService;
        private readonly ISailPlayBasketService _sailPlayBasketService;
        private readonly ISafeExternalDataService _externalDataService;
        private readonly ILocalCacheService _localCacheService;
        private readonly SailPlayClient _client;

        public LoyaltySailPlayService(ILifetimeScope lifetimeScope)
        {
            _operationService = lifetimeScope.Resolve<IOperationService>();
            _orderPaymentService = lifetimeScope.Resolve<IOrderPaymentService>();
            _sailPlayBasketService = lifetimeScope.Resolve<ISailPlayBasketService>();
            _externalDataService = lifetimeScope.Resolve<ISafeExternalDataService>();
            _localCacheService = lifetimeScope.Resolve<ILocalCacheService>();
            _client = lifetimeScope.Resolve<SailPlayClient>();
        }

        /// <summary>SailPlay's calculation of the order, or of all the child orders of its split order.</summary>
        public CalcData GetCalc(Order order)
        {
            var orders = new List<Order> { order };
            var parentId = GetParentId(order);
            if (parentId.HasValue)
            {
                // GetParentId returns a value only when this cache entry exists.
                var childOrderIds = _localCacheService.Get<SailPlayOrder>("order", parentId.Value).ChildOrderIds;
                // Child ids missing from the till's answer are left out, and the given order
                // counts only as one of the children.
                orders = _operationService.GetOrders(false, false)
                    .Where(item => childOrderIds.Contains(item.Id))
                    .ToList();
            }

            // Points are summed over the same orders, so 100 on one child and 0 on the other send
            // 100; a missing phone or a failed read goes out as a null phone.
            return _client.Calc(
                orders.SelectMany(item => item.Items).GetProducts(_sailPlayBasketService.GetSendingSettings()),
                orders.Sum(_orderPaymentService.GetPointsCount),
                _externalDataService.GetExternalData(order, "phone"));
        }

        public Guid? GetParentId(Order order)
        {
            return order.GetParentId(_externalDataService, _localCacheService);
        }
    }
}
