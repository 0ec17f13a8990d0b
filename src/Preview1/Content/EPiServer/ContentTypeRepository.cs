/*
 * Manages content types in the shared ContentStore, locking it in every public method. Create and
 * update both call Validate, which checks that property groups, formats and component types exist.
 * Update keeps the key, source and creation time, refuses system types and changes of base type,
 * and guards against losing values in existing content. Delete refuses a type that content items
 * use or that a property of another type refers to.
 */
using Dalnonix.Cms.Preview1.Content.Docs;
using Dalnonix.Cms.Preview1.Content.Models;
using Dalnonix.Cms.Preview1.Content.Models.PropertyDefinitions;

namespace Dalnonix.Cms.Preview1.Content.EPiServer;

internal sealed class ContentTypeRepository : IContentTypeRepository, IContentTypeResolver
{
    private readonly ContentStore _store;

    public ContentTypeRepository(ContentStore store) => _store = store;

    public IContentType? Resolve(string? key)
    {
        lock (_store)
        {
            // A null key resolves to null; the dictionary compares keys ignoring case.
            return key is not null && _store.ContentTypes.TryGetValue(key, out var type) ? type.AsReadOnly() : null;
        }
    }

    public Task<IPagedEnumerable<IContentType>> ListAsync(ListContentTypeOptions options, CancellationToken cancellationToken = default)
    {
        lock (_store)
        {
            // Filtered by source, then ordered by SortOrder and key, so the root type, with
            // SortOrder int.MaxValue, comes last.
            var types = _store.ContentTypes.Values
                .Where(t => SourceFilter.Matches(options.Sources, t.Source))
                .OrderBy(t => t.SortOrder).ThenBy(t => t.Key, StringComparer.OrdinalIgnoreCase)
                .Select(t => t.AsReadOnly());
            return Task.FromResult<IPagedEnumerable<IContentType>>(Page<IContentType>.From(types, options));
        }
    }

    public Task<IContentType?> GetAsync(string key, CancellationToken cancellationToken = default) => Task.FromResult(Resolve(key));

    public Task<IContentType> CreateAsync(ContentType contentType, CancellationToken cancellationToken = default)
    {
        lock (_store)
        {
            if (string.IsNullOrEmpty(contentType.Key))
            {
                throw ContentStore.RequiredKey("content type");
            }
            // A key that differs only in case counts as a duplicate.
            if (_store.ContentTypes.ContainsKey(contentType.Key))
            {
                throw new ConflictingResourceException($"A content type with key '{contentType.Key}' already exists.");
            }
            return Task.FromResult(Add(contentType));
        }
    }

    public Task<IContentType> UpdateAsync(ContentType contentType, UpdateContentTypeOptions options, CancellationToken cancellationToken = default)
    {
        lock (_store)
        {
            if (string.IsNullOrEmpty(contentType.Key))
            {
                throw ContentStore.RequiredKey("content type");
            }
            if (!_store.ContentTypes.TryGetValue(contentType.Key, out var existing))
            {
                // With AllowCreate, updating an unknown key creates the type instead of throwing.
                return options.AllowCreate
                    ? Task.FromResult(Add(contentType))
                    : throw new ResourceNotFoundException($"A content type with key '{contentType.Key}' could not be found.");
            }
            ThrowIfSystem(existing);
            if (existing.BaseType != contentType.BaseType)
            {
                throw new InvalidContentBaseTypeException($"The base type of content type '{existing.Key}' cannot be changed from '{existing.BaseType}' to '{contentType.BaseType}'.");
            }
            Validate(contentType);

            // A property is lost when the new definition drops it or gives it a different data
            // type.
            var lost = existing.Properties
                .Where(p => !contentType.Properties.TryGetValue(p.Key, out var changed) || changed.DataType != p.Value.DataType)
                .Select(p => p.Key).ToList();
            // Lost properties matter only when content of this type exists. Without
            // IgnoreDataLossWarnings the update throws; with it, their values are removed from
            // every version of every such item, soft-deleted ones included.
            if (lost.Count > 0 && _store.HasContentOfType(existing.Key))
            {
                if (!options.IgnoreDataLossWarnings)
                {
                    throw new BreakingChangesException($"Removing or changing the properties {string.Join(", ", lost.Select(p => $"'{p}'"))} of content type '{existing.Key}' loses the values that content items have for them.");
                }
                foreach (var version in _store.Content.Values.Where(c => StringComparer.OrdinalIgnoreCase.Equals(c.Metadata.ContentType, existing.Key)).SelectMany(c => c.Versions))
                {
                    lost.ForEach(p => version.Properties.Remove(p));
                }
            }

            // The key, source and creation time are kept from the existing type whatever the
            // request sends, and LastModified is made strictly later than before.
            var updated = contentType.AsWritable();
            updated.Key = existing.Key;
            updated.Source = existing.Source;
            updated.Created = existing.Created;
            updated.LastModified = ContentStore.Now(existing.LastModified);
            _store.ContentTypes[existing.Key] = updated;
            return Task.FromResult(updated.AsReadOnly());
        }
    }

    public Task<IContentType?> DeleteAsync(string key, CancellationToken cancellationToken = default)
    {
        lock (_store)
        {
            if (!_store.ContentTypes.TryGetValue(key, out var existing))
            {
                return Task.FromResult<IContentType?>(null);
            }
            ThrowIfSystem(existing);
            if (_store.HasContentOfType(existing.Key))
            {
                throw new ConflictingDependencyException($"The content type '{existing.Key}' is used by content items.");
            }
            // Finds any type with a component or component-list property that points at this type.
            var user = _store.ContentTypes.Values.FirstOrDefault(t => t.Properties.Values.Any(p => StringComparer.OrdinalIgnoreCase.Equals(ComponentType(p), existing.Key)));
            if (user is not null)
            {
                throw new ConflictingDependencyException($"The content type '{existing.Key}' is used by a property of content type '{user.Key}'.");
            }
            _store.ContentTypes.Remove(existing.Key);
            return Task.FromResult<IContentType?>(existing.AsReadOnly());
        }
    }

    private IContentType Add(ContentType contentType)
    {
        Validate(contentType);
        var created = contentType.AsWritable();
        // Types created through this code get an empty source, which SourceFilter selects when no
        // sources are given.
        created.Source = string.Empty;
        created.Created = created.LastModified = ContentStore.Now();
        _store.ContentTypes[created.Key] = created;
        return created.AsReadOnly();
    }

    private static void ThrowIfSystem(ContentType contentType)
    {
        if (contentType.Source == "system")
        {
            throw new RestrictedResourceException($"The content type '{contentType.Key}' is a system type. Such types are read-only.");
        }
    }

    private static string? ComponentType(ContentTypeProperty property)
        => (property as ComponentProperty)?.ContentType ?? (property as ComponentListProperty)?.Items.ContentType;

    /// <summary>
    /// Throws on the first problem found, unlike content validation, which collects every error.
    /// </summary>
    private void Validate(ContentType contentType)
    {
        foreach (var (name, property) in contentType.Properties)
        {
            if (property.Group is not null && !_store.PropertyGroups.ContainsKey(property.Group))
            {
                throw new InvalidPropertyGroupException($"The property '{name}' refers to the property group '{property.Group}', which does not exist.");
            }
            // A format must exist for the property's own data type; the same format key under
            // another data type does not match.
            if (property.Format is not null && !PropertyFormatRepository.Formats.Any(f => StringComparer.OrdinalIgnoreCase.Equals(f.Key, property.Format) && f.DataType == property.DataType))
            {
                throw new InvalidPropertyFormatException($"The property '{name}' has the format '{property.Format}', which does not exist for the data type '{property.DataType}'.");
            }
            // The referenced type must already exist with the Component base type. Add validates
            // before inserting, so a new type cannot refer to itself.
            if (ComponentType(property) is { } componentType
                && !(_store.ContentTypes.TryGetValue(componentType, out var component) && component.BaseType == ContentBaseType.Component))
            {
                throw new InvalidContentTypeException($"The property '{name}' refers to the content type '{componentType}', which is not a component type.");
            }
        }
    }
}

/// <summary>The Sources filter of lists: none selects what the API created (source ""), "*" all.</summary>
internal static class SourceFilter
{
    /// <summary>
    /// With no sources, only types whose source is null or empty match. "*" matches every type, and
    /// other values match the source ignoring case, with a null source compared as empty; for
    /// example, ["system"] selects the root type.
    /// </summary>
    public static bool Matches(string[]? sources, string? source)
        => sources is not { Length: > 0 }
            ? string.IsNullOrEmpty(source)
            : sources.Any(s => s == "*" || StringComparer.OrdinalIgnoreCase.Equals(s, source ?? string.Empty));
}
