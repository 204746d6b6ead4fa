/*
 * Counts the points a guest spends on an order as the sum of its payments whose type name equals
 * the configured PointsPaymentTypeName.
 */
using Autofac;
using Plugin.App.Interfaces;
using Plugin.App.Models.Configs;
using Plugin.Sdk.Services;
using Resto.Front.Api.Data.Common;
using System.Linq;

namespace Plugin.App.Services
{
    public sealed class OrderPaymentService : IOrderPaymentService
    {
        private readonly RemoteConfigurationService<SailPlayPluginConfig> _configurationService;

        public OrderPaymentService(ILifetimeScope lifetimeScope)
        {
            _configurationService = lifetimeScope.Resolve<RemoteConfigurationService<SailPlayPluginConfig>>();
        }

        public decimal GetPointsCount(Order order)
        {
            // Settings are read from the file on each call; no matching payment gives 0.
            var typeName = _configurationService.Get().PointsPaymentTypeName;
            return order.Payments.Where(payment => payment.TypeName == typeName).Sum(payment => payment.Sum);
        }
    }
}
