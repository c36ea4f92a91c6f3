// Stand-in for the xBIM toolkit: Xbim.Common.Configuration (service registration of the toolkit and its geometry services).
using Microsoft.Extensions.DependencyInjection;
using Xbim.Geometry.Engine.Interop;

namespace Xbim.Common.Configuration
{
    public sealed class XbimServices
    {
        private IServiceProvider? _provider;

        public static XbimServices Current { get; } = new();

        /// <summary>Builds the service provider from the given registrations.</summary>
        public void ConfigureServices(Action<IServiceCollection> configure)
        {
            var services = new ServiceCollection();
            configure(services);
            _provider = services.BuildServiceProvider();
        }

        public IServiceProvider ServiceProvider =>
            _provider ?? throw new InvalidOperationException("XbimServices.ConfigureServices has not been called.");
    }

    public interface IXbimConfigurationBuilder
    {
        IServiceCollection Services { get; }
    }

    public static class XbimConfigurationExtensions
    {
        public static IServiceCollection AddXbimToolkit(this IServiceCollection services,
            Action<IXbimConfigurationBuilder>? configure)
        {
            // Apart from what the callback adds, only logging is registered here. The xBIM
            // toolkit's own method also registers its core model services.
            services.AddLogging();
            configure?.Invoke(new ConfigurationBuilder(services));
            return services;
        }

        public static IXbimConfigurationBuilder AddGeometryServices(this IXbimConfigurationBuilder builder)
        {
            builder.Services.AddSingleton<IXbimGeometryServicesFactory, GeometryServicesFactory>();
            return builder;
        }

        private sealed record ConfigurationBuilder(IServiceCollection Services) : IXbimConfigurationBuilder;
    }
}
