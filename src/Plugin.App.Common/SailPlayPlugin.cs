/*
 * Builds the plug-in's Autofac container and hooks its cheque processing into the till. The
 * constructor finds the assembly's types marked with PrecreationAttribute and registers the
 * logger, the till's operation service, the settings reader, the file cache, external data reads,
 * a SailPlayClient factory and the Plugin.App.Services classes. It then resolves each marked type
 * and registers those that are cheque task processors. Dispose removes those registrations before
 * it disposes the container.
 */
using Autofac;
using Clients.SailPlay;
using Plugin.App.Models.Configs;
using Plugin.Sdk.Attributes;
using Plugin.Sdk.Interfaces;
using Plugin.Sdk.Services;
using ReactiveUI;
using Resto.Front.Api;
using Resto.Front.Api.Devices;
using Serilog;
using System.IO;
using System.Linq;
using System.Reactive.Disposables;
using System.Reflection;

namespace Plugin.App
{
    /// <summary>The plug-in that iikoFront creates: builds the services, creates the [Precreation] classes and registers them.</summary>
    public sealed class SailPlayPlugin : IFrontPlugin
    {
        private readonly CompositeDisposable _disposable = new CompositeDisposable();
        private readonly IContainer _container;

        public SailPlayPlugin()
        {
            var assembly = typeof(SailPlayPlugin).Assembly;
            var folder = Path.GetDirectoryName(assembly.Location);
            var precreationTypes = assembly.GetTypes()
                .Where(type => type.GetCustomAttribute<PrecreationAttribute>() != null)
                .ToArray();

            var builder = new ContainerBuilder();
            builder.RegisterInstance(new LoggerConfiguration()
                    .WriteTo.File(Path.Combine(folder, "logs", "sailplay-plugin.log"))
                    .CreateLogger())
                .As<ILogger>();
            // PluginContext.Operations must be set before this constructor runs, as
            // InMemoryOperationService.LoadPlugin does.
            builder.RegisterInstance(PluginContext.Operations);
            builder.RegisterInstance(
                new RemoteConfigurationService<SailPlayPluginConfig>(Path.Combine(folder, "settings.json")));
            builder.RegisterInstance(new LocalCacheService(Path.Combine(folder, "cache"))).As<ILocalCacheService>();
            builder.RegisterType<SafeExternalDataService>().As<ISafeExternalDataService>();
            // Settings are read each time a SailPlayClient is resolved, so clients made later use
            // a changed address or token, while one already held keeps its own.
            builder.Register(context =>
            {
                var config = context.Resolve<RemoteConfigurationService<SailPlayPluginConfig>>().Get();
                return new SailPlayClient(config.SailPlayAddress, config.SailPlayToken);
            });
            builder.RegisterAssemblyTypes(assembly).InNamespace("Plugin.App.Services").AsImplementedInterfaces();
            // SingleInstance makes the resolve below and any later injection share one object per
            // marked type.
            builder.RegisterTypes(precreationTypes).SingleInstance();
            _container = builder.Build();

            foreach (var type in precreationTypes)
            {
                if (_container.Resolve(type) is IChequeTaskProcessor processor)
                {
                    PluginContext.Operations.RegisterChequeTaskProcessor(processor).DisposeWith(_disposable);
                }
            }
        }

        public void Dispose()
        {
            _disposable.Dispose();
            _container.Dispose();
        }
    }
}
