// Stand-in for iikoFront's plug-in API (Resto.Front.Api): iikoFront is a Windows till program that no registry serves.
// Only the members that the plug-in calls, in the namespaces that it imports.
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Device;
using Resto.Front.Api.Data.Device.Results;
using Resto.Front.Api.Data.Device.Tasks;
using Resto.Front.Api.Devices;
using Resto.Front.Api.UI;
using System;
using System.Collections.Generic;
using System.Xml.Linq;

namespace Resto.Front.Api
{
    public interface IOperationService
    {
        Order GetOrderById(Guid orderId);

        IReadOnlyList<Order> GetOrders(bool includeDeleted, bool includeClosed);

        IReadOnlyList<Data.Assortment.Product> GetActiveProducts();

        string GetOrderExternalData(Order order, string key);

        IDisposable RegisterChequeTaskProcessor(IChequeTaskProcessor processor);
    }

    public interface IFrontPlugin : IDisposable
    {
    }

    public static class PluginContext
    {
        public static IOperationService Operations { get; set; }
    }
}

namespace Resto.Front.Api.Devices
{
    public interface IChequeTaskProcessor
    {
        BeforeDoCheckActionResult BeforeDoCheckAction(ChequeTask chequeTask, ICashRegisterInfo device,
            CashRegisterChequeExtensions chequeExtensions, IViewManager viewManager);
    }
}

namespace Resto.Front.Api.Data.Common
{
    public sealed class Order
    {
        public Guid Id { get; set; }
        public int Number { get; set; }
        public List<OrderItem> Items { get; set; } = new List<OrderItem>();
        public List<Payment> Payments { get; set; } = new List<Payment>();
        public decimal DiscountSum { get; set; }
    }

    public sealed class OrderItem
    {
        public Data.Assortment.Product Product { get; set; }
        public decimal Amount { get; set; }
        public decimal Price { get; set; }
    }

    public sealed class Payment
    {
        public string TypeName { get; set; }
        public decimal Sum { get; set; }
    }
}

namespace Resto.Front.Api.Data.Assortment
{
    public sealed class Product
    {
        public Guid Id { get; set; }
        public string Number { get; set; }
        public string Name { get; set; }
    }
}

namespace Resto.Front.Api.Data.Device
{
    public interface ICashRegisterInfo
    {
    }
}

namespace Resto.Front.Api.Data.Device.Tasks
{
    public sealed class ChequeTask
    {
        public Guid OrderId { get; set; }
        public int OrderNumber { get; set; }
    }

    public sealed class CashRegisterChequeExtensions
    {
    }
}

namespace Resto.Front.Api.Data.Device.Results
{
    public sealed class BeforeDoCheckActionResult
    {
        public List<Data.Print.Document> AfterCheque { get; set; }
    }

    public sealed class PostResult
    {
    }
}

namespace Resto.Front.Api.Data.Print
{
    public sealed class Document
    {
        public XElement Markup { get; set; }
    }
}

namespace Resto.Front.Api.Data.Security
{
    public interface IUser
    {
    }
}

namespace Resto.Front.Api.UI
{
    public interface IViewManager
    {
    }
}
