/*
 * Registers the services that back the content and jobs repositories on the CMS host. Every
 * registration is a singleton added with TryAdd, so a registration already in the collection wins
 * and calling a method twice adds nothing. Some concrete classes are registered once and forwarded
 * to several interfaces, so each interface resolves to the same object and shares its state. All
 * content repositories depend on one shared ContentStore.
 */
namespace Dalnonix.Cms.DependencyInjection;

using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Preview1.Content;
using Preview1.Content.EPiServer;
using Preview1.Jobs;
using Preview1.Jobs.EPiServer;

/// <summary>
/// Registers the implementations of the content and jobs repositories on the CMS host in the host's services.
/// </summary>
public static class EPiServerServiceCollectionExtensions
{
    public static IServiceCollection AddDalnonixCmsContentOnEPiServerPreview1(this IServiceCollection services)
    {
        // One ContentStore per container: every repository reads and locks this same instance, so
        // a second store would split the data between them.
        services.TryAddSingleton<ContentStore>();
        services.TryAddSingleton<ContentTypeRepository>();
        // The factory forwards to the concrete singleton, so both interfaces get one
        // ContentTypeRepository; mapping each interface to the type directly would create a
        // separate instance per interface.
        services.TryAddSingleton<IContentTypeRepository>(s => s.GetRequiredService<ContentTypeRepository>());
        services.TryAddSingleton<IContentTypeResolver>(s => s.GetRequiredService<ContentTypeRepository>());
        services.TryAddSingleton<IContentRepository, ContentRepository>();
        services.TryAddSingleton<IPropertyGroupRepository, PropertyGroupRepository>();
        services.TryAddSingleton<IPropertyFormatRepository, PropertyFormatRepository>();
        services.TryAddSingleton<WorkspaceRepository>();
        services.TryAddSingleton<IWorkspaceRepository>(s => s.GetRequiredService<WorkspaceRepository>());
        services.TryAddSingleton<IWorkspaceItemRepository>(s => s.GetRequiredService<WorkspaceRepository>());
        services.TryAddSingleton<PackageHandler>();
        services.TryAddSingleton<IPackageHandler>(s => s.GetRequiredService<PackageHandler>());
        services.TryAddSingleton<IContentSerializer>(s => s.GetRequiredService<PackageHandler>());
        return services;
    }

    public static IServiceCollection AddDalnonixCmsJobsOnEPiServerPreview1(this IServiceCollection services)
    {
        services.TryAddSingleton<IJobRepository, JobRepository>();
        return services;
    }
}
