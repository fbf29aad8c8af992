/*
 * Static access point to the dependency-injection container. Initialize must run before any
 * property is read, because _provider stays null until then.
 */
using DalvaNia.Core.Interfaces;
using Microsoft.Extensions.DependencyInjection;
using System;

namespace DalvaNia.Bootstrap
{
    public static class AppServices
    {
        private static IServiceProvider _provider;

        /// <summary>
        /// Each call builds a new provider, so the properties then resolve from new singleton
        /// instances.
        /// </summary>
        public static void Initialize() => _provider = ServiceConfiguration.Configure();

        public static IConfigRepository Config => _provider.GetRequiredService<IConfigRepository>();
        public static IPortManager PortManager => _provider.GetRequiredService<IPortManager>();
        public static IMessageBus MessageBus => _provider.GetRequiredService<IMessageBus>();
    }
}
