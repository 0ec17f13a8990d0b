/*
 * Adjusts MVC options. JSON output is indented only when isDevelopment is true, and URLs and query
 * strings generated by routing are lower-cased.
 */
namespace Dalnonix.Cms.Preview1;

using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.AspNetCore.Routing;

internal static class ServiceCoreServiceCollectionExtensions
{
    public static IServiceCollection ConfigureJsonOptions(this IServiceCollection services, bool isDevelopment)
    {
        services.Configure<JsonOptions>(options =>
        {
            if (isDevelopment)
            {
                options.JsonSerializerOptions.WriteIndented = true;
            }
        });
        return services;
    }

    public static IServiceCollection ConfigureRouteOptions(this IServiceCollection services)
    {
        services.Configure<RouteOptions>(options =>
        {
            // Lower-casing query strings takes effect only together with LowercaseUrls, so both
            // are set.
            options.LowercaseUrls = true;
            options.LowercaseQueryStrings = true;
        });

        return services;
    }
}
