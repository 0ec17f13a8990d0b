/*
 * Keeps property groups in the shared ContentStore's dictionary and locks on the store for every
 * read and write, so the groups and the content types checked against them are seen together.
 * Groups are copied in and out with AsWritable, so callers never hold the stored instance. Both
 * create and update end in Save, which stamps the group's source. Groups whose source is "system"
 * refuse update and delete, and a delete is also refused while any content type property names the
 * group.
 */
using Dalnonix.Cms.Preview1.Content.Docs;
using Dalnonix.Cms.Preview1.Content.Models;

namespace Dalnonix.Cms.Preview1.Content.EPiServer;

internal sealed class PropertyGroupRepository : IPropertyGroupRepository
{
    private readonly ContentStore _store;

    public PropertyGroupRepository(ContentStore store) => _store = store;

    public Task<IPagedEnumerable<PropertyGroup>> ListAsync(ListPropertyGroupOptions options, CancellationToken cancellationToken = default)
    {
        lock (_store)
        {
            // Filters by source, then sorts by SortOrder and by key ignoring case; for example,
            // two groups with SortOrder 10 and keys "b" and "A" come out as A, then b.
            var groups = _store.PropertyGroups.Values
                .Where(g => SourceFilter.Matches(options.Sources, g.Source))
                .OrderBy(g => g.SortOrder).ThenBy(g => g.Key, StringComparer.OrdinalIgnoreCase)
                .Select(g => g.AsWritable());
            return Task.FromResult<IPagedEnumerable<PropertyGroup>>(Page<PropertyGroup>.From(groups, options));
        }
    }

    public Task<PropertyGroup?> GetAsync(string key, CancellationToken cancellationToken = default)
    {
        lock (_store)
        {
            return Task.FromResult(_store.PropertyGroups.GetValueOrDefault(key)?.AsWritable());
        }
    }

    public Task<bool> ExistsAsync(string? key, CancellationToken cancellationToken = default)
    {
        lock (_store)
        {
            // A null key counts as absent instead of throwing.
            return Task.FromResult(key is not null && _store.PropertyGroups.ContainsKey(key));
        }
    }

    public Task<PropertyGroup> CreateAsync(PropertyGroup propertyGroup, CancellationToken cancellationToken = default)
    {
        lock (_store)
        {
            // A group without a key fails with the required-key error before any lookup.
            if (_store.PropertyGroups.ContainsKey(propertyGroup.Key ?? throw ContentStore.RequiredKey("property group")))
            {
                throw new ConflictingResourceException($"A property group with key '{propertyGroup.Key}' already exists.");
            }
            // Groups created through the API get an empty source.
            return Task.FromResult(Save(propertyGroup, string.Empty));
        }
    }

    public Task<PropertyGroup> UpdateAsync(PropertyGroup propertyGroup, UpdatePropertyGroupOptions options, CancellationToken cancellationToken = default)
    {
        lock (_store)
        {
            if (!_store.PropertyGroups.TryGetValue(propertyGroup.Key ?? throw ContentStore.RequiredKey("property group"), out var existing))
            {
                // With AllowCreate, a missing key creates the group with an empty source; without
                // it, the call throws not-found.
                return options.AllowCreate
                    ? Task.FromResult(Save(propertyGroup, string.Empty))
                    : throw new ResourceNotFoundException($"A property group with key '{propertyGroup.Key}' could not be found.");
            }
            ThrowIfSystem(existing);
            // The saved group keeps the stored key and the stored Source, so an update cannot move
            // a group to another source.
            propertyGroup.Key = existing.Key;
            return Task.FromResult(Save(propertyGroup, existing.Source));
        }
    }

    public Task<PropertyGroup?> DeleteAsync(string key, CancellationToken cancellationToken = default)
    {
        lock (_store)
        {
            if (!_store.PropertyGroups.TryGetValue(key, out var existing))
            {
                return Task.FromResult<PropertyGroup?>(null);
            }
            ThrowIfSystem(existing);
            // A property refers to the group when its Group value equals the key, ignoring case;
            // the first such content type is named in the error.
            var user = _store.ContentTypes.Values.FirstOrDefault(t => t.Properties.Values.Any(p => StringComparer.OrdinalIgnoreCase.Equals(p.Group, existing.Key)));
            if (user is not null)
            {
                throw new ConflictingDependencyException($"The property group '{existing.Key}' is used by a property of content type '{user.Key}'.");
            }
            _store.PropertyGroups.Remove(key);
            return Task.FromResult<PropertyGroup?>(existing);
        }
    }

    /// <summary>
    /// Copies on the way in and again on the way out, so neither the caller's input object nor the
    /// returned object is the stored instance.
    /// </summary>
    private PropertyGroup Save(PropertyGroup propertyGroup, string? source)
    {
        var saved = propertyGroup.AsWritable();
        saved.Source = source;
        // Key is non-null here because each caller has already thrown on a missing key.
        _store.PropertyGroups[saved.Key!] = saved;
        return saved.AsWritable();
    }

    private static void ThrowIfSystem(PropertyGroup propertyGroup)
    {
        // Only the exact, case-sensitive source "system" is protected.
        if (propertyGroup.Source == "system")
        {
            throw new RestrictedResourceException($"The property group '{propertyGroup.Key}' is a system group. Such groups are read-only.");
        }
    }
}
