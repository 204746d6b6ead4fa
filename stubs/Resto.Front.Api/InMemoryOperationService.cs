// Stand-in for iikoFront itself: an in-memory till that holds products, orders, each order's external data
// and the cheque task processors that plug-ins register, and that loads a plug-in as iikoFront does.
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Devices;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Resto.Front.Api
{
    public sealed class InMemoryOperationService : IOperationService
    {
        public List<Product> Products { get; } = new List<Product>();
        public List<Order> Orders { get; } = new List<Order>();
        public Dictionary<(Guid OrderId, string Key), string> ExternalData { get; } = new Dictionary<(Guid, string), string>();
        public List<IChequeTaskProcessor> ChequeTaskProcessors { get; } = new List<IChequeTaskProcessor>();

        public T LoadPlugin<T>() where T : IFrontPlugin, new()
        {
            PluginContext.Operations = this;
            return new T();
        }

        public Order GetOrderById(Guid orderId)
        {
            return Orders.Single(order => order.Id == orderId);
        }

        /// <summary>
        /// Both flags are ignored here and every held order comes back, whereas iikoFront leaves
        /// out deleted and closed orders unless asked for them.
        /// </summary>
        public IReadOnlyList<Order> GetOrders(bool includeDeleted, bool includeClosed)
        {
            return Orders;
        }

        public IReadOnlyList<Product> GetActiveProducts()
        {
            return Products;
        }

        public string GetOrderExternalData(Order order, string key)
        {
            return ExternalData[(order.Id, key)];
        }

        public IDisposable RegisterChequeTaskProcessor(IChequeTaskProcessor processor)
        {
            ChequeTaskProcessors.Add(processor);
            return new Registration(() => ChequeTaskProcessors.Remove(processor));
        }

        private sealed class Registration : IDisposable
        {
            private readonly Action _dispose;

            public Registration(Action dispose)
            {
                _dispose = dispose;
            }

            public void Dispose()
            {
                _dispose();
            }
        }
    }
}
