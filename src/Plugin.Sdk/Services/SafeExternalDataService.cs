/*
 * Reads the till's external data for an order and turns any exception into null, which
 * OrderUserService takes as no phone.
 */
using Plugin.Sdk.Interfaces;
using Resto.Front.Api.Data.Common;
using System;
using IOperationService = Resto.Front.Api.IOperationService;

namespace Plugin.Sdk.Services
{
    public sealed class SafeExternalDataService : ISafeExternalDataService
    {
        private readonly IOperationService _operationService;

        /// <summary>
        /// Autofac fills this from the registered PluginContext.Operations instance.
        /// </summary>
        public SafeExternalDataService(IOperationService operationService)
        {
            _operationService = operationService;
        }

        public string GetExternalData(Order order, string key)
        {
            try
            {
                return _operationService.GetOrderExternalData(order, key);
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
