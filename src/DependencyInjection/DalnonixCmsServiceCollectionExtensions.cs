namespace Dalnonix.Cms.DependencyInjection;

using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Preview1;
using Preview1.Content;
using Preview1.IsolatedApi;
using Preview1.Jobs;
using Preview1.Security;

public static class DalnonixCmsServiceCollectionExtensions
{
    /// <summary>
    /// Configures Dalnonix CMS services, or updates already configured CMS services.
    /// </summary>
    /// <param name="services">The DI service container.</param>
    /// <returns>The DI service container.</returns>
    public static IServiceCollection AddDalnonixCmsServicePreview1(this IServiceCollection services)
    {
        // Forwards an empty delegate, so both overloads share one registration path and options
        // come from configuration alone.
        return services.AddDalnonixCmsServicePreview1(_ => { });
    }

    /// <summary>
    /// Configures Dalnonix CMS services, or updates already configured CMS services.
    /// </summary>
    /// <param name="services">The DI service container.</param>
    /// <param name="options">A delegate that is used to configure Dalnonix CMS service options.</param>
    /// <returns>The DI service container.</returns>
    /// <exception cref="ArgumentNullException">The specified options are <c>null</c>.</exception>
    public static IServiceCollection AddDalnonixCmsServicePreview1(this IServiceCollection services, Action<CmsServiceOptions> options)
    {
        if (services is null)
        {
            throw new ArgumentNullException(nameof(services));
        }

        if (options is null)
        {
            throw new ArgumentNullException(nameof(options));
        }

        // register service option and validation
        services.AddOptions<CmsServiceOptions>()
            .BindConfiguration(CmsServiceOptions.ConfigSectionPath)
            .Configure(options)
            .ValidateDataAnnotations()
            .ValidateOnStart();

        // ConfigureOptions registers every options-configuring interface that
        // AddSigningCertificate implements. It runs alongside the bound and delegate-configured
        // values. ValidateOnStart above makes invalid options fail at host start rather than on
        // first use.
        services.ConfigureOptions<AddSigningCertificate>();

        // configure Dalnonix CMS services
        services.AddSecurityEntityProvider();
        services.AddTokenServices();

        // The isolated API builds its own service collection. The content services get the host's
        // root provider so they can resolve repositories registered in the host container.
        services.AddIsolatedApi<CmsServiceOptions>(
            ServiceInfo.BasePath,
            (ctx, s) =>
            {
                s.AddContentApiServices(ctx.HostApplicationServices);
                s.AddJobsApiServices();
            },
            app =>
            {
                // The OpenAPI documents are built from the types in this options assembly, under
                // the name passed here.
                app.UseOpenApiDocumentation(typeof(CmsServiceOptions).Assembly, "Dalnonix.Cms");
            });

        // These two go into the host container, not the isolated API's collection.
        services.AddContentHostServices();
        services.AddJobsHostServices();

        return services;
    }

    /// <summary>
    /// TryAdd keeps any SecurityEntityProvider the host already registered. Decorate then wraps
    /// whichever one is present, so it must come after the TryAdd, which guarantees there is
    /// something to wrap.
    /// </summary>
    private static IServiceCollection AddSecurityEntityProvider(this IServiceCollection services)
    {
        // required to register clients in OpenIddict
        services.TryAddTransient<EPiServer.Security.SecurityEntityProvider, EPiServer.Security.SynchronizingRolesSecurityEntityProvider>();
        // decorate service to inject clients into supply list of security entities
        services.Decorate<EPiServer.Security.SecurityEntityProvider>((s, inner) => new ClientsSecurityEntityProvider(inner, s.GetRequiredService<Microsoft.Extensions.Options.IOptions<CmsServiceOptions>>()));
        return services;
    }
}
