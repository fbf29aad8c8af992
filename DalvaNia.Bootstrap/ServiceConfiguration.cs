/*
 * Builds the container behind AppServices. All three services are singletons, created lazily on
 * first resolve. The config adapter subscribes to Info's event only at that point.
 */
using DalvaNia.Bootstrap.Adapters;
using DalvaNia.Bootstrap.Messaging;
using DalvaNia.Core.Interfaces;
using Microsoft.Extensions.DependencyInjection;
using System;

namespace DalvaNia.Bootstrap
{
    public static class ServiceConfiguration
    {
        public static IServiceProvider Configure()
        {
            var services = new ServiceCollection();

            // Register services
            services.AddSingleton<IConfigRepository, ConfigRepositoryAdapter>();
            services.AddSingleton<IPortManager, PortManagerAdapter>();
            services.AddSingleton<IMessageBus, MessageBus>();

            return services.BuildServiceProvider();
        }
    }
}
