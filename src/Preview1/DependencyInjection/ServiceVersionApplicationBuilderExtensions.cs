/*
 * Adds ServiceVersionMiddleware to the request pipeline through one IApplicationBuilder extension,
 * so where it runs depends on where the host calls UseServiceVersionHeader.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Dalnonix.Cms.DependencyInjection;
using Dalnonix.Cms.Preview1.Content;

namespace Dalnonix.Cms.Preview1.DependencyInjection
{
    internal static class ServiceVersionApplicationBuilderExtensions
    {
        public static IApplicationBuilder UseServiceVersionHeader(this IApplicationBuilder app)
        {
            return app.UseMiddleware<ServiceVersionMiddleware>();
        }
    }
}
