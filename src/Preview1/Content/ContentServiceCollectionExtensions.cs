/*
 * Registers the content API's services: exception mappers, the usage collector, the repository and
 * resolver taken from the host container, JSON and MVC option configurers, the two route
 * constraints and a model validator decorator. AddContentHostServices fills the host container
 * that AddContentApiServices later reads from. The host provider passed in must already resolve
 * the repository and resolver, or GetRequiredService throws.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.ModelBinding.Validation;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Options;
using Dalnonix.Cms.DependencyInjection;
using Dalnonix.Cms.Preview1.Content.Models.Json;
using Dalnonix.Cms.Preview1.ModelBinding.Validation;
using static Dalnonix.Cms.Preview1.Problems.ProblemDetailsServiceCollectionExtensions;

namespace Dalnonix.Cms.Preview1.Content;

internal static class ContentServiceCollectionExtensions
{
    public static IServiceCollection AddContentApiServices(this IServiceCollection services, IServiceProvider hostServices)
    {
        services.AddExceptionMapper<InvalidContentBaseTypeExceptionMapper>();
        services.AddExceptionMapper<InvalidPropertyFormatExceptionMapper>();
        services.AddExceptionMapper<InvalidPropertyGroupExceptionMapper>();
        services.AddExceptionMapper<InvalidContentTypeExceptionMapper>();

        services.TryAddSingleton<ContentTypeUsageCollector>();
        // The same instances are shared by both containers, and TryAdd keeps any registration the
        // API container already has.
        services.TryAddSingleton(hostServices.GetRequiredService<IContentTypeRepository>());
        services.TryAddSingleton(hostServices.GetRequiredService<IContentTypeResolver>());

        // TryAddEnumerable adds each configurer only once, even if this method runs again.
        services.TryAddEnumerable(ServiceDescriptor.Singleton<IConfigureOptions<JsonOptions>, JsonOptionsConfigurer>());
        services.TryAddEnumerable(ServiceDescriptor.Singleton<IConfigureOptions<MvcOptions>, MvcOptionsConfigurer>());

        services.Configure<RouteOptions>(o =>
        {
            // Route templates refer to these constraints by their Key names, e.g.
            // {key:contentKey}.
            o.ConstraintMap.Add(ContentKeyRouteConstraint.Key, typeof(ContentKeyRouteConstraint));
            o.ConstraintMap.Add(ContentVersionRouteConstraint.Key, typeof(ContentVersionRouteConstraint));
        });

        services.Decorate<IObjectModelValidator>(ObjectValidatorDecorator.Instance);

        return services;
    }

    public static IServiceCollection AddContentHostServices(this IServiceCollection services)
    {
        services.AddDalnonixCmsContentOnEPiServerPreview1();

        services.TryAddSingleton<Tasks.LongRunningTaskHandler>();

        return services;
    }
}
