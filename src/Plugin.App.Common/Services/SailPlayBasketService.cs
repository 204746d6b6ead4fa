/*
 * Builds SendingSettings from the plug-in's settings file, read anew on each call, so a changed
 * SkuFromProductId applies to the next cart sent and the next product lookup.
 */
using Autofac;
using Plugin.App.Interfaces;
using Plugin.App.Models;
using Plugin.App.Models.Configs;
using Plugin.Sdk.Services;

namespace Plugin.App.Services
{
    public sealed class SailPlayBasketService : ISailPlayBasketService
    {
        private readonly RemoteConfigurationService<SailPlayPluginConfig> _configurationService;

        public SailPlayBasketService(ILifetimeScope lifetimeScope)
        {
            _configurationService = lifetimeScope.Resolve<RemoteConfigurationService<SailPlayPluginConfig>>();
        }

        public SendingSettings GetSendingSettings()
        {
            return new SendingSettings { SkuFromProductId = _configurationService.Get().SkuFromProductId };
        }
    }
}
