/*
 * Contracts by which the plug-in's services reach each other: classes in Plugin.App.Services
 * implement them, and Autofac registers each class under its interfaces. They cover SailPlay's
 * calc and guest lookup, the points paid, the order discount, product lookup by SKU and the SKU
 * settings.
 */
using Clients.SailPlay.ResponceContent;
using Plugin.App.Models;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Common;
using System;

namespace Plugin.App.Interfaces
{
    public interface ILoyaltySailPlayService
    {
        CalcData GetCalc(Order order);

        Guid? GetParentId(Order order);
    }

    public interface IOrderUserService
    {
        UserData GetUserData(Order order);
    }

    public interface IOrderPaymentService
    {
        decimal GetPointsCount(Order order);
    }

    public interface IOrderDiscountService
    {
        decimal GetOrderDiscount(Order order);
    }

    public interface IAssortmentService
    {
        Product GetProductByIdentifier(string sku);
    }

    public interface ISailPlayBasketService
    {
        SendingSettings GetSendingSettings();
    }
}
