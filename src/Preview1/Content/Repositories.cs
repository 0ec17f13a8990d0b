using Dalnonix.Cms.Preview1.Content.Models;
using Dalnonix.Cms.Preview1.Content.Models.PropertyDefinitions;

namespace Dalnonix.Cms.Preview1.Content;

/// <summary>
/// Storage contract for content items, their versions, locales and metadata. Items are addressed
/// either by a ContentReference (key plus version) or by a bare key.
/// </summary>
public interface IContentRepository
{
    /// <summary>
    /// Create, CreateVersion and UpdateVersion each take their own options type, so the three
    /// writes can change separately without widening one shared signature.
    /// </summary>
    Task<IContentItem> CreateAsync(ContentItem content, CreateContentOptions options, CancellationToken cancellationToken = default);
    Task<IContentItem> CreateVersionAsync(ContentItem content, CreateVersionOptions options, CancellationToken cancellationToken = default);
    Task<IContentItem> UpdateVersionAsync(ContentItem content, UpdateVersionOptions options, CancellationToken cancellationToken = default);
    Task<IContentItem?> GetAsync(ContentReference reference, CancellationToken cancellationToken = default);
    Task<bool> ExistsAsync(string key, CancellationToken cancellationToken = default);
    /// <summary>
    /// The two DeleteAsync overloads differ by parameter types. This one takes a ContentReference
    /// and returns the item. The key overload takes a permanent flag and returns metadata.
    /// </summary>
    Task<IContentItem?> DeleteAsync(ContentReference reference, CancellationToken cancellationToken = default);
    Task<IContentItem?> DeleteLocaleAsync(string key, string locale, CancellationToken cancellationToken = default);
    Task<IPagedEnumerable<IContentItem>> ListVersionsAsync(ListContentOptions options, CancellationToken cancellationToken = default);
    /// <summary>
    /// Same listing as the overload above, narrowed to the versions of one key.
    /// </summary>
    Task<IPagedEnumerable<IContentItem>> ListVersionsAsync(string key, ListContentOptions options, CancellationToken cancellationToken = default);
    Task<ContentMetadata?> GetMetadataAsync(string key, GetContentMetadataOptions options, CancellationToken cancellationToken = default);
    Task<ContentMetadata> UpdateMetadataAsync(ContentMetadata metadata, CancellationToken cancellationToken = default);
    Task<IPagedEnumerable<ContentMetadata>> GetPathAsync(string key, GetPathOptions options, CancellationToken cancellationToken = default);
    Task<IPagedEnumerable<ContentMetadata>> ListItemsAsync(string key, ListItemsOptions options, CancellationToken cancellationToken = default);
    Task<IPagedEnumerable<ContentMetadata>> ListAssetsAsync(string key, ListItemsOptions options, CancellationToken cancellationToken = default);
    Task<ContentMetadata> CopyAsync(string key, CopyContentOptions options, CancellationToken cancellationToken = default);
    Task<ContentMetadata?> DeleteAsync(string key, bool permanent, CancellationToken cancellationToken = default);
    Task<ContentMetadata?> UndeleteAsync(string key, CancellationToken cancellationToken = default);
}

/// <summary>
/// Content type storage. GetAsync and DeleteAsync are nullable and CreateAsync is not.
/// </summary>
public interface IContentTypeRepository
{
    Task<IPagedEnumerable<IContentType>> ListAsync(ListContentTypeOptions options, CancellationToken cancellationToken = default);
    Task<IContentType?> GetAsync(string key, CancellationToken cancellationToken = default);
    Task<IContentType> CreateAsync(ContentType contentType, CancellationToken cancellationToken = default);
    Task<IContentType> UpdateAsync(ContentType contentType, UpdateContentTypeOptions options, CancellationToken cancellationToken = default);
    Task<IContentType?> DeleteAsync(string key, CancellationToken cancellationToken = default);
}

/// <summary>Finds content types while content JSON is read, so that property values get their defined types.</summary>
public interface IContentTypeResolver
{
    /// <summary>
    /// Synchronous and takes a null key, so it can be called from inside a JSON reader without
    /// awaiting.
    /// </summary>
    IContentType? Resolve(string? key);
}

public interface IPropertyGroupRepository
{
    Task<IPagedEnumerable<PropertyGroup>> ListAsync(ListPropertyGroupOptions options, CancellationToken cancellationToken = default);
    Task<PropertyGroup?> GetAsync(string key, CancellationToken cancellationToken = default);
    /// <summary>
    /// Unlike GetAsync, this accepts a null key.
    /// </summary>
    Task<bool> ExistsAsync(string? key, CancellationToken cancellationToken = default);
    Task<PropertyGroup> CreateAsync(PropertyGroup propertyGroup, CancellationToken cancellationToken = default);
    Task<PropertyGroup> UpdateAsync(PropertyGroup propertyGroup, UpdatePropertyGroupOptions options, CancellationToken cancellationToken = default);
    Task<PropertyGroup?> DeleteAsync(string key, CancellationToken cancellationToken = default);
}

/// <summary>
/// Reads only. Neither method takes a cancellation token.
/// </summary>
public interface IPropertyFormatRepository
{
    Task<IPagedEnumerable<PropertyFormat>> ListAsync(ListPropertyFormatOptions options);
    Task<PropertyFormat?> GetAsync(string key, GetPropertyFormatOptions options);
}

/// <summary>
/// The workspace reads take no cancellation token, while the writes do.
/// </summary>
public interface IWorkspaceRepository
{
    Task<IPagedEnumerable<Workspace>> ListAsync(ListWorkspaceOptions options);
    Task<Workspace?> GetAsync(string key);
    Task<Workspace> CreateAsync(Workspace workspace, CancellationToken cancellationToken = default);
    Task<Workspace> UpdateAsync(Workspace workspace, UpdateWorkspaceOptions options, CancellationToken cancellationToken = default);
    Task<Workspace?> DeleteAsync(string key, CancellationToken cancellationToken = default);
}

/// <summary>
/// Every call is scoped by the workspace key. An item inside it is identified by a ContentReference
/// with both key and version.
/// </summary>
public interface IWorkspaceItemRepository
{
    Task<WorkspaceItem?> GetAsync(string workspace, ContentReference reference);
    Task<IPagedEnumerable<WorkspaceItem>> ListAsync(string workspace, ListWorkspaceItemOptions options, CancellationToken cancellationToken = default);
    Task<WorkspaceItem> CreateAsync(string workspace, WorkspaceItem item, CancellationToken cancellationToken = default);
    Task<WorkspaceItem> UpdateAsync(string workspace, WorkspaceItem item, UpdateWorkspaceItemOptions options, CancellationToken cancellationToken = default);
    Task<WorkspaceItem?> DeleteAsync(string workspace, ContentReference reference, CancellationToken cancellationToken = default);
}

public interface IPackageHandler
{
    Task<Manifest> ExportManifestAsync(ExportPackageOptions options, CancellationToken cancellationToken = default);
    Task<ImportPackageResult> ImportAsync(Stream package, PackageType packageType, ImportPackageOptions options, CancellationToken cancellationToken = default);
}

/// <summary>Serializes content for packages; the packages API asks for it but calls none of it.</summary>
public interface IContentSerializer
{
}
