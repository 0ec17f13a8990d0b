using System;
using System.Linq;
using System.Reflection;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.ApplicationParts;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Options;

namespace Dalnonix.Cms.Preview1.IsolatedApi
{
    internal static class IsolatedApiServiceCollectionExtensions
    {
        /// <summary>
        /// Registers the "API service" into a separate "sub-host" with its own DI-container and middleware pipeline.
        /// This API service is exposed within the host using a <see cref="IStartupFilter"/>, which enables the API service
        /// host to be "plugged into" the host when it is started.
        /// <br />
        /// The provided base path is used as the base web request path for the API service sub-host.
        /// </summary>
        /// <param name="basePath">The base web request path, eg. "/api" or similar.</param>
        /// <param name="configureServices">The service registrations to configure in the API service host.</param>
        /// <param name="configure">The middlewares registrations to configure in the API service host.</param>
        /// <typeparam name="TApiAssemblyType">The "marker type" in the assembly that contains the API controllers.</typeparam>
        public static void AddIsolatedApi<TApiAssemblyType>(this IServiceCollection services,
            string basePath,
            Action<IsolatedHostBuilderContext, IServiceCollection> configureServices,
            Action<IApplicationBuilder> configure
        )
        {
            // remove application-part to the API controllers, if registered already
            services.ConfigureApplicationPartManager(manager =>
            {
                manager.RemoveApplicationPart(typeof(TApiAssemblyType).Assembly);
            });

            // Open generic registration, so every closed HostApplicationOptions<T> resolves as a
            // singleton.
            services.TryAddSingleton(typeof(HostApplicationOptions<>));
            // TryAddEnumerable skips an identical implementation type. Repeating a call with the
            // same TApiAssemblyType adds no second host, while each distinct marker type gets its
            // own.
            services.TryAddEnumerable(
                ServiceDescriptor.Singleton<IStartupFilter>(new IsolatedApiHost<TApiAssemblyType>(basePath,
                    configureServices,
                    configure)));
        }

        /// <summary>
        /// Registers the API-controllers, located in the assembly given via <typeparamref name="TControllerAssembly"/>
        /// within the service collection of the current application/host.
        /// </summary>
        /// <typeparam name="TControllerAssembly">A marker type within the external assembly that qualify for MVC controller detection and registration.</typeparam>
        public static IMvcBuilder AddInternalApiControllers<TControllerAssembly>(this IServiceCollection services)
        {
            var builder = services.AddControllers();
            builder.ConfigureApplicationPartManager(manager =>
            {
                // Adds a provider for this marker assembly alongside the existing feature
                // providers.
                manager.FeatureProviders.Add(new InternalApiControllerFeatureProvider<TControllerAssembly>());
            });

            return builder;
        }


        private static IServiceCollection ConfigureApplicationPartManager(this IServiceCollection services,
            Action<ApplicationPartManager> config)
        {
            // The descriptor is searched because no service provider exists yet. This works only
            // when the manager was registered as an instance, so ASP.NET Core must already be
            // added or this throws.
            if ((services.FirstOrDefault(x => x.ServiceType == typeof(ApplicationPartManager))
                    ?.ImplementationInstance is ApplicationPartManager applicationPartManager))
            {
                config(applicationPartManager);
            }
            else
            {
                throw new InvalidOperationException("Unable to access the ApplicationPartManager in the service collection. Ensure that ASP.NET Core was added.");
            }

            return services;
        }

        private static ApplicationPartManager RemoveApplicationPart(this ApplicationPartManager manager, Assembly assembly)
        {
            // Only the first matching AssemblyPart is removed. If the assembly is not registered,
            // the manager is left unchanged.
            if (
                manager.ApplicationParts
                    .OfType<AssemblyPart>()
                    .FirstOrDefault(x => x.Assembly == assembly)
                is { } assemblyPart)
            {
                manager.ApplicationParts.Remove(assemblyPart);
            }

            return manager;
        }
    }
}
