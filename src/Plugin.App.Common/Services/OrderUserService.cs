/*
 * Looks up an order's guest in SailPlay by the phone in the order's external data; without a phone
 * it returns null and sends nothing.
 */
using Autofac;
using Clients.SailPlay;
using Clients.SailPlay.ResponceContent;
using Plugin.App.Interfaces;
using Plugin.Sdk.Interfaces;
using Resto.Front.Api.Data.Common;
using System;

namespace Plugin.App.Services
{
    public sealed class OrderUserService : IOrderUserService
    {
        private readonly ISafeExternalDataService _externalDataService;
        private readonly Func<SailPlayClient> _clientFactory;

        public OrderUserService(ILifetimeScope lifetimeScope)
        {
            _externalDataService = lifetimeScope.Resolve<ISafeExternalDataService>();
            // Autofac's Func builds a fresh SailPlayClient for each lookup, each one from the
            // settings as they are at that moment.
            _clientFactory = lifetimeScope.Resolve<Func<SailPlayClient>>();
        }

        public UserData GetUserData(Order order)
        {
            var phone = _externalDataService.GetExternalData(order, "phone");
            return phone == null ? null : _clientFactory().GetUserInfo(phone);
        }
    }
}
