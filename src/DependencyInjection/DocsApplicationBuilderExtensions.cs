/*
 * Serves resources embedded in the given assembly, under the given base namespace, as static files
 * below /docs. This happens only when OpenAPI documentation is enabled. A value set on the CMS
 * options wins; when it is null, documentation is served only if the host runs in Development.
 */
namespace Dalnonix.Cms.DependencyInjection;

using System.Reflection;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Hosting;
using Preview1;

internal static class DocsApplicationBuilderExtensions
{
    public static IApplicationBuilder UseOpenApiDocumentation(this IApplicationBuilder app, Assembly assembly, string baseNamespace)
    {
        var currentOptions = app.ApplicationServices.GetRequiredService<Preview1.IsolatedApi.HostApplicationOptions<CmsServiceOptions>>();
        if (currentOptions.Value.EnableOpenApiDocumentation ?? app.ApplicationServices.GetRequiredService<IWebHostEnvironment>().IsDevelopment())
        {
            app.UseStaticFiles(new StaticFileOptions()
            {
                FileProvider = new EmbeddedFileProvider(assembly, baseNamespace),
                RequestPath = "/docs"
            });
        }

        return app;
    }
}
