/*
 * Wraps a service that is already registered in a decorator. It replaces the service's descriptor
 * with a factory that first rebuilds the original implementation and then passes it to the
 * decorator, keeping the original lifetime. CreateInstance rebuilds the inner object from whatever
 * the old descriptor held: a fixed instance, a factory, or an implementation type.
 */
namespace Dalnonix.Cms.DependencyInjection;

using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

internal static class ServiceCollectionExtensions
{ 
    internal static IServiceCollection Decorate<TService, TDecorator>(this IServiceCollection services)
        where TService : class
        where TDecorator : class, TService
    {
        // Only the first registration of the type is wrapped, and Replace swaps only that first
        // descriptor; if the type has no registration, this throws.
        var wrappedDescriptor = services.FirstOrDefault(s => s.ServiceType == typeof(TService))
            ?? throw new InvalidOperationException(typeof(TService).Name + " is not registered");
        // The constructor factory is compiled once and reused on each resolution; its one extra
        // argument of type TService receives the inner instance.
        var objectFactory = ActivatorUtilities.CreateFactory(typeof(TDecorator), new Type[] { typeof(TService) });
        services.Replace(ServiceDescriptor.Describe(
            typeof(TService),
            sp => (TService)objectFactory(sp, new[] { sp.CreateInstance(wrappedDescriptor) }),
            wrappedDescriptor.Lifetime
            ));

        return services;
    }

    internal static IServiceCollection Decorate<TService>(
        this IServiceCollection services, Func<IServiceProvider, TService, TService> decoratorFactory)
        where TService : class
    {
        var wrappedDescriptor = services.FirstOrDefault(s => s.ServiceType == typeof(TService))
            ?? throw new InvalidOperationException(typeof(TService).Name + " is not registered");

        services.Replace(ServiceDescriptor.Describe(
            typeof(TService),
            sp => decoratorFactory(sp, (TService)sp.CreateInstance(wrappedDescriptor)),
            wrappedDescriptor.Lifetime
            ));

        return services;
    }

    internal static object CreateInstance(this IServiceProvider services, ServiceDescriptor descriptor)
    {
        if (descriptor.ImplementationInstance != null)
        {
            return descriptor.ImplementationInstance;
        }

        if (descriptor.ImplementationFactory != null)
        {
            return descriptor.ImplementationFactory(services);
        }

        // A descriptor based on a type is built through ActivatorUtilities, which resolves the
        // constructor arguments from the provider.
        return ActivatorUtilities.GetServiceOrCreateInstance(services, descriptor.ImplementationType);
    }
}
