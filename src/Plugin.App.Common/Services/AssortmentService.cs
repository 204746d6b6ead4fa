/*
 * Finds the till's active product whose SKU, built under the current sending settings, equals a
 * given SKU; the first match wins, and no match gives null.
 */
using Autofac;
using Plugin.App.Extensions.SailPlay;
using Plugin.App.Interfaces;
using Resto.Front.Api.Data.Assortment;
using System.Linq;
using IOperationService = Resto.Front.Api.IOperationService;

namespace Plugin.App.Services
{
    public sealed class AssortmentService : IAssortmentService
    {
        private readonly IOperationService _operationService;
        private readonly ISailPlayBasketService _sailPlayBasketService;

        public AssortmentService(ILifetimeScope lifetimeScope)
        {
            _operationService = lifetimeScope.Resolve<IOperationService>();
            _sailPlayBasketService = lifetimeScope.Resolve<ISailPlayBasketService>();
        }

        public Product GetProductByIdentifier(string sku)
        {
            var settings = _sailPlayBasketService.GetSendingSettings();
            // With SkuFromProductId off, SKU "2" finds the product numbered "2"; with it on, only
            // a product's Guid string matches.
            return _operationService.GetActiveProducts().FirstOrDefault(product => product.GetSku(settings) == sku);
        }
    }
}
