/*
 * Keeps content items and their versions in the shared ContentStore, locking the store in every
 * public method so each call reads and changes it as one step. Writes find the item through
 * FindWritable, which rejects restricted, missing and deleted keys. New versions go through
 * AddVersion, which validates properties, stamps a store-wide version number and calls Published
 * to keep one published version per locale. Moves, copies and deletes follow Container links,
 * through Ancestors and Descendants, over the item's whole subtree. Deletion sets a Deleted stamp
 * unless it is permanent, and reads skip stamped items unless they ask for them.
 */
using System.Globalization;
using System.Text.Json;
using Dalnonix.Cms.Preview1.Content.Docs;
using Dalnonix.Cms.Preview1.Content.Models;
using Dalnonix.Cms.Preview1.Content.Models.PropertyDefinitions;

namespace Dalnonix.Cms.Preview1.Content.EPiServer;

internal sealed class ContentRepository : IContentRepository
{
    /// <summary>
    /// Keys, locales and container references are compared ignoring case, matching the store's
    /// dictionaries.
    /// </summary>
    private static readonly StringComparer KeyComparer = StringComparer.OrdinalIgnoreCase;
    private readonly ContentStore _store;

    public ContentRepository(ContentStore store) => _store = store;

    public Task<IContentItem> CreateAsync(ContentItem content, CreateContentOptions options, CancellationToken cancellationToken = default)
    {
        // Locking the store object, the same one the other repositories lock, keeps the version
        // counter and the dictionaries changed by one caller at a time.
        lock (_store)
        {
            // An empty key gets a generated one; a supplied key must pass ContentKey.IsValid.
            if (string.IsNullOrEmpty(content.Key))
            {
                content.Key = ContentKey.Create();
            }
            else if (!ContentKey.IsValid(content.Key))
            {
                throw ContentStore.Invalid("Key", $"The content key '{content.Key}' is not 32 hexadecimal digits.");
            }
            // The Content dictionary still holds soft-deleted items, so the key of a deleted item
            // cannot be reused.
            if (_store.Content.ContainsKey(content.Key))
            {
                throw new ConflictingResourceException($"A content item with key '{content.Key}' already exists.");
            }
            var type = _store.ContentTypes.GetValueOrDefault(content.ContentType ?? string.Empty);
            // The type must exist and list Instance among its usages, so a type without it, such
            // as a component type, is rejected here.
            if (type is null || !type.Usage.Contains(ContentTypeUsage.Instance))
            {
                throw new InvalidContentTypeException($"The content type '{content.ContentType}' does not exist or cannot be used for content items.");
            }
            // The container and, when one is given, the owner must exist and not be deleted. All
            // checks run before anything is stored, so a failure leaves the store unchanged.
            FindExisting(content.Container ?? throw ContentStore.Invalid("Container", "The container is required."));
            if (content.Owner is not null)
            {
                FindExisting(content.Owner);
            }

            // The stored content type is the resolved type.Key, so the type's own casing is kept
            // rather than the request's.
            var item = new StoredContent(new ContentMetadata
            {
                Key = content.Key,
                ContentType = type.Key,
                Container = content.Container,
                Owner = content.Owner,
                Created = ContentStore.Now(),
                CreatedBy = _store.CurrentUser,
            });
            // The version is added before the item is put into Content; if validation throws, the
            // new item is never stored.
            var version = AddVersion(item, content, type, options.SkipValidation);
            _store.Content[content.Key] = item;
            return Task.FromResult(version);
        }
    }

    public Task<IContentItem> CreateVersionAsync(ContentItem content, CreateVersionOptions options, CancellationToken cancellationToken = default)
    {
        lock (_store)
        {
            var item = FindWritable(content.Key ?? throw ContentStore.RequiredKey("content"));
            // TypeOf rejects a request that names a different content type, so every version of an
            // item shares one type.
            return Task.FromResult(AddVersion(item, content, TypeOf(item, content), options.SkipValidation));
        }
    }

    public Task<IContentItem> UpdateVersionAsync(ContentItem content, UpdateVersionOptions options, CancellationToken cancellationToken = default)
    {
        lock (_store)
        {
            var item = FindWritable(content.Key ?? throw ContentStore.RequiredKey("content"));
            // The lookup uses the version id alone: ids come from one counter for the whole store,
            // so a matching id can belong to only one version.
            var version = item.Versions.FirstOrDefault(v => v.Version == content.Version)
                ?? throw new ResourceNotFoundException($"Unable to find content item with key '{content.Key}' and version '{content.Version}'.");
            var type = TypeOf(item, content);
            if (!options.SkipValidation)
            {
                Validate(content, type);
            }
            version.DisplayName = content.DisplayName;
            // A null status keeps the current one, while the display name and properties are
            // replaced outright, so a property left out of the request is removed from the
            // version.
            version.Status = content.Status ?? version.Status;
            version.Properties = new Dictionary<string, object?>(content.Properties);
            // Passing the old timestamp makes the new LastModified strictly later, even when both
            // fall in the same clock tick.
            version.LastModified = ContentStore.Now(version.LastModified);
            version.LastModifiedBy = _store.CurrentUser;
            // Published runs again, so changing a version's status to Published demotes the
            // locale's other published version.
            Published(item, version);
            return Task.FromResult<IContentItem>(version.AsWritable());
        }
    }

    public Task<IContentItem?> GetAsync(ContentReference reference, CancellationToken cancellationToken = default)
    {
        lock (_store)
        {
            // The locale narrows the match only when the reference has one. Find skips deleted
            // items, so their versions return null.
            var version = _store.Find(reference.Key)?.Versions.FirstOrDefault(v => v.Version == reference.Version
                && (!reference.HasLocale() || KeyComparer.Equals(v.Locale, reference.Locale)));
            return Task.FromResult<IContentItem?>(version?.AsWritable());
        }
    }

    public Task<bool> ExistsAsync(string key, CancellationToken cancellationToken = default)
    {
        lock (_store)
        {
            return Task.FromResult(_store.Find(key) is not null);
        }
    }

    public Task<IContentItem?> DeleteAsync(ContentReference reference, CancellationToken cancellationToken = default)
    {
        lock (_store)
        {
            var item = _store.Find(reference.Key);
            var version = item?.Versions.FirstOrDefault(v => v.Version == reference.Version);
            if (item is null || version is null)
            {
                return Task.FromResult<IContentItem?>(null);
            }
            // This method never removes the only remaining version; the whole item must be deleted
            // instead.
            if (item.Versions.Count == 1)
            {
                throw new InvalidResourceOperationException($"The version '{version.Version}' is the last version of content item '{item.Metadata.Key}'. Please delete the content item instead.");
            }
            item.Versions.Remove(version);
            return Task.FromResult<IContentItem?>(version);
        }
    }

    public Task<IContentItem?> DeleteLocaleAsync(string key, string locale, CancellationToken cancellationToken = default)
    {
        lock (_store)
        {
            var versions = _store.Find(key)?.Versions;
            // Removes every version in the locale and returns the one with the highest number, or
            // null when there are none. Example: versions 3 and 7 in "en" are both removed and
            // version 7 is returned.
            var removed = versions?.Where(v => KeyComparer.Equals(v.Locale, locale)).OrderBy(VersionNumber).ToList() ?? [];
            removed.ForEach(v => versions!.Remove(v));
            return Task.FromResult<IContentItem?>(removed.LastOrDefault());
        }
    }

    public Task<IPagedEnumerable<IContentItem>> ListVersionsAsync(ListContentOptions options, CancellationToken cancellationToken = default)
    {
        lock (_store)
        {
            // Soft-deleted items are left out of the list across all items.
            return Task.FromResult(ListVersions(_store.Content.Values.Where(c => c.Metadata.Deleted is null), options));
        }
    }

    public Task<IPagedEnumerable<IContentItem>> ListVersionsAsync(string key, ListContentOptions options, CancellationToken cancellationToken = default)
    {
        lock (_store)
        {
            // Throws ResourceNotFoundException when the item is missing or deleted, rather than
            // returning an empty page.
            return Task.FromResult(ListVersions([FindExisting(key)], options));
        }
    }

    public Task<ContentMetadata?> GetMetadataAsync(string key, GetContentMetadataOptions options, CancellationToken cancellationToken = default)
    {
        lock (_store)
        {
            return Task.FromResult(_store.Find(key, options.AllowDeleted)?.ToMetadata());
        }
    }

    public Task<ContentMetadata> UpdateMetadataAsync(ContentMetadata metadata, CancellationToken cancellationToken = default)
    {
        lock (_store)
        {
            var item = FindWritable(metadata.Key ?? throw ContentStore.RequiredKey("content"));
            // The container is checked only when it changes. The new container must not be the
            // item itself or lie below it: if A is moved into its child B, the ancestors of B
            // include A and the move is rejected.
            if (!KeyComparer.Equals(metadata.Container, item.Metadata.Container))
            {
                var container = FindExisting(metadata.Container ?? throw ContentStore.Invalid("Container", "The container is required."));
                if (Ancestors(container).Prepend(container).Contains(item))
                {
                    throw new InvalidResourceOperationException($"The content item '{item.Metadata.Key}' cannot be moved into itself or an item below it.");
                }
                // The container's own key is stored, with its casing, rather than the request's
                // value.
                item.Metadata.Container = container.Metadata.Key;
            }
            if (metadata.Owner is not null)
            {
                FindExisting(metadata.Owner);
            }
            // The owner is always overwritten, so a null owner clears it; a non-null owner must
            // exist.
            item.Metadata.Owner = metadata.Owner;
            // Each version also carries Container and Owner, and they are updated here to match
            // the item.
            item.Versions.ForEach(v => (v.Container, v.Owner) = (item.Metadata.Container, item.Metadata.Owner));
            return Task.FromResult(item.ToMetadata());
        }
    }

    public Task<IPagedEnumerable<ContentMetadata>> GetPathAsync(string key, GetPathOptions options, CancellationToken cancellationToken = default)
    {
        lock (_store)
        {
            var item = FindExisting(key);
            // Ancestors walks from the item up to the top, and Reverse puts the top first. For
            // root → A → B, the path of B is [root, A, B], paged with the given options.
            return Task.FromResult<IPagedEnumerable<ContentMetadata>>(Page<ContentMetadata>.From(Ancestors(item).Reverse().Append(item).Select(c => c.ToMetadata()), options));
        }
    }

    /// <summary>
    /// Items are the content whose Container is the key; assets, below, are the content whose Owner
    /// is the key.
    /// </summary>
    public Task<IPagedEnumerable<ContentMetadata>> ListItemsAsync(string key, ListItemsOptions options, CancellationToken cancellationToken = default)
        => ListRelated(key, options, c => c.Container);

    public Task<IPagedEnumerable<ContentMetadata>> ListAssetsAsync(string key, ListItemsOptions options, CancellationToken cancellationToken = default)
        => ListRelated(key, options, c => c.Owner);

    public Task<ContentMetadata> CopyAsync(string key, CopyContentOptions options, CancellationToken cancellationToken = default)
    {
        lock (_store)
        {
            ThrowIfRestricted(key);
            var source = FindExisting(key);
            // Without a Container option, the copy goes into the source's own container.
            var container = FindExisting(options.Container ?? source.Metadata.Container!);
            var copies = new Dictionary<string, StoredContent>(KeyComparer);
            // ToList takes a snapshot because the loop adds to Content, which would break an
            // enumeration still running over its values. Descendants yields each parent before its
            // children, so the copy of a child's container is already in copies when the child is
            // reached. Deleted descendants are not copied.
            foreach (var item in Descendants(source).Prepend(source).ToList())
            {
                var copy = new StoredContent(item.Metadata.AsWritable());
                copy.Metadata.Key = ContentKey.Create();
                // The top copy goes into the target container; each other copy is placed under the
                // copy of its original parent.
                copy.Metadata.Container = item == source ? container.Metadata.Key : copies[item.Metadata.Container!].Metadata.Key;
                copy.Metadata.Created = ContentStore.Now();
                copy.Metadata.CreatedBy = _store.CurrentUser;
                // Only the newest version of each locale is copied. It becomes a Draft with a new
                // version number, and validation is skipped.
                foreach (var latest in item.Versions.GroupBy(v => v.Locale).Select(g => g.MaxBy(VersionNumber)!))
                {
                    var version = latest.AsWritable();
                    version.Key = copy.Metadata.Key;
                    version.Status = ContentStatus.Draft;
                    AddVersion(copy, version, _store.ContentTypes[item.Metadata.ContentType!], skipValidation: true);
                }
                // copies is keyed by the original key, so later children can find their parent's
                // copy.
                copies[item.Metadata.Key!] = _store.Content[copy.Metadata.Key] = copy;
            }
            return Task.FromResult(copies[source.Metadata.Key!].ToMetadata());
        }
    }

    public Task<ContentMetadata?> DeleteAsync(string key, bool permanent, CancellationToken cancellationToken = default)
    {
        lock (_store)
        {
            ThrowIfRestricted(key);
            // Deleted items are found too, so an item that is already soft-deleted can still be
            // removed permanently.
            var item = _store.Find(key, allowDeleted: true);
            if (item is null)
            {
                return Task.FromResult<ContentMetadata?>(null);
            }
            var deleted = ContentStore.Now();
            // The item and its whole subtree, deleted parts included, are handled. Items that are
            // newly soft-deleted share one timestamp, and items deleted earlier keep their earlier
            // stamp.
            foreach (var c in Descendants(item, allowDeleted: true).Prepend(item).ToList())
            {
                if (permanent)
                {
                    _store.Content.Remove(c.Metadata.Key!);
                }
                else if (c.Metadata.Deleted is null)
                {
                    c.Metadata.Deleted = deleted;
                    c.Metadata.DeletedBy = _store.CurrentUser;
                }
            }
            // The metadata is built from the object in hand, so it is returned even after a
            // permanent removal.
            return Task.FromResult<ContentMetadata?>(item.ToMetadata());
        }
    }

    public Task<ContentMetadata?> UndeleteAsync(string key, CancellationToken cancellationToken = default)
    {
        lock (_store)
        {
            var item = _store.Find(key, allowDeleted: true);
            // Clears the stamps on the item and on every descendant, including ones that were
            // deleted on their own earlier. An unknown key returns null.
            foreach (var c in item is null ? [] : Descendants(item, allowDeleted: true).Prepend(item))
            {
                c.Metadata.Deleted = null;
                c.Metadata.DeletedBy = null;
            }
            return Task.FromResult(item?.ToMetadata());
        }
    }

    private Task<IPagedEnumerable<ContentMetadata>> ListRelated(string key, ListItemsOptions options, Func<ContentMetadata, string?> relation)
    {
        lock (_store)
        {
            // The parent key must exist and not be deleted. The results are filtered by relation,
            // then by the optional content types, and ordered by creation time.
            FindExisting(key);
            var items = _store.Content.Values
                .Where(c => c.Metadata.Deleted is null && KeyComparer.Equals(relation(c.Metadata), key))
                .Where(c => options.ContentTypes is not { Length: > 0 } || options.ContentTypes.Contains(c.Metadata.ContentType, KeyComparer))
                .OrderBy(c => c.Metadata.Created)
                .Select(c => c.ToMetadata());
            return Task.FromResult<IPagedEnumerable<ContentMetadata>>(Page<ContentMetadata>.From(items, options));
        }
    }

    private static IPagedEnumerable<IContentItem> ListVersions(IEnumerable<StoredContent> items, ListContentOptions options)
    {
        // A null set means no filter: no locales given, or any of them naming all locales. A
        // neutral locale maps to the empty string, which AddVersion stores for versions without a
        // locale.
        var locales = options.Locales is not { Length: > 0 } || options.Locales.Any(ContentLocales.IsAll)
            ? null
            : options.Locales.Select(l => ContentLocales.IsNeutral(l) ? string.Empty : l).ToHashSet(KeyComparer);
        // A null status counts as Draft. Versions from all items are sorted newest first by their
        // numeric id, then paged.
        var versions = items.SelectMany(c => c.Versions)
            .Where(v => locales is null || locales.Contains(v.Locale ?? string.Empty))
            .Where(v => options.Statuses is not { Length: > 0 } || options.Statuses.Contains(v.Status ?? ContentStatus.Draft))
            .OrderByDescending(VersionNumber)
            .Select(v => (IContentItem)v.AsWritable());
        return Page<IContentItem>.From(versions, options);
    }

    private IContentItem AddVersion(StoredContent item, ContentItem content, ContentType type, bool skipValidation)
    {
        // Validation runs first, so invalid content adds nothing; CopyAsync skips it on purpose.
        if (!skipValidation)
        {
            Validate(content, type);
        }
        var version = content.AsWritable();
        version.Key = item.Metadata.Key;
        version.ContentType = type.Key;
        version.Locale ??= string.Empty;
        // The store-wide counter gives each new version a number above every existing one.
        version.Version = _store.NextVersion();
        version.Status ??= ContentStatus.Draft;
        version.Container = item.Metadata.Container;
        version.Owner = item.Metadata.Owner;
        version.LastModified = ContentStore.Now();
        version.LastModifiedBy = _store.CurrentUser;
        item.Versions.Add(version);
        Published(item, version);
        return version.AsWritable();
    }

    /// <summary>Keeps one published version per locale: publishing one makes the earlier published one previous.</summary>
    private void Published(StoredContent item, ContentItem version)
    {
        // The item's display name follows the version just written when that version has one.
        // Versions that are not published demote nothing.
        item.Metadata.DisplayName = version.DisplayName ?? item.Metadata.DisplayName;
        if (version.Status != ContentStatus.Published)
        {
            return;
        }
        // Example: with "en" version 2 published, publishing "en" version 5 sets version 2 to
        // Previous; published versions in "de" are untouched.
        foreach (var other in item.Versions.Where(v => v != version && v.Status == ContentStatus.Published && KeyComparer.Equals(v.Locale, version.Locale)))
        {
            other.Status = ContentStatus.Previous;
        }
    }

    private ContentType TypeOf(StoredContent item, ContentItem content)
    {
        // A null content type in the request means keep the item's type; a different type throws.
        if (content.ContentType is not null && !KeyComparer.Equals(content.ContentType, item.Metadata.ContentType))
        {
            throw new InvalidContentTypeException($"The content type of content item '{item.Metadata.Key}' is '{item.Metadata.ContentType}' and cannot be changed to '{content.ContentType}'.");
        }
        // The indexer assumes the item's type is still in the store; ContentTypeRepository refuses
        // to delete a type that content items use.
        return _store.ContentTypes[item.Metadata.ContentType!];
    }

    private void Validate(ContentItem content, ContentType type)
    {
        // All errors are collected into one exception and thrown only if any were found, so the
        // caller sees every problem at once.
        var exception = new InvalidModelException($"The content item is not valid for the content type '{type.Key}'.");
        Validate(content, type, "properties.", exception);
        if (exception.Errors.Count > 0)
        {
            throw exception;
        }
    }

    /// <summary>
    /// Recursive: component content is checked against its own type, and the path grows with each
    /// level. Example: the property "title" inside the component property "hero" is reported under
    /// "properties.hero.title".
    /// </summary>
    private void Validate(IContentData data, ContentType type, string path, InvalidModelException exception)
    {
        foreach (var (name, value) in data.Properties)
        {
            if (!type.Properties.TryGetValue(name, out var definition))
            {
                exception.Errors.Add(path + name, $"The property '{name}' is not defined by the content type '{type.Key}'.");
                continue;
            }
            // A value still held as a raw JsonElement was not turned into a known value, so it is
            // reported as not valid for the property's data type.
            if (value is JsonElement)
            {
                exception.Errors.Add(path + name, $"The value of property '{name}' is not a valid {definition.DataType}.");
                continue;
            }
            // The expected component type comes from a component or component-list property; when
            // it is null, any component type is accepted.
            var expected = (definition as ComponentProperty)?.ContentType ?? (definition as ComponentListProperty)?.Items.ContentType;
            // A list yields each of its components and a single component yields itself; other
            // values yield none, so they are not checked further here.
            foreach (var component in value as IList<IContentComponent> ?? (value is IContentComponent c ? [c] : []))
            {
                var componentType = _store.ContentTypes.GetValueOrDefault(component.ContentType ?? string.Empty);
                if (componentType is null || componentType.BaseType != ContentBaseType.Component || (expected is not null && !KeyComparer.Equals(expected, componentType.Key)))
                {
                    exception.Errors.Add(path + name, $"The component type '{component.ContentType}' is not valid for the property '{name}'.");
                }
                else if (component.Content is not null)
                {
                    Validate(component.Content, componentType, $"{path}{name}.", exception);
                }
            }
        }
    }

    /// <summary>
    /// Version ids are decimal strings and are parsed so that they sort as numbers: "10" comes
    /// after "9", where string order would put it first.
    /// </summary>
    private static long VersionNumber(ContentItem version) => long.Parse(version.Version!, CultureInfo.InvariantCulture);

    private IEnumerable<StoredContent> Ancestors(StoredContent item)
    {
        // Follows Container links upward and stops at a null container or a key missing from
        // Content. It reads Content directly, so soft-deleted ancestors are included.
        for (var c = item; c.Metadata.Container is not null && _store.Content.TryGetValue(c.Metadata.Container, out var container); c = container)
        {
            yield return container;
        }
    }

    /// <summary>
    /// Depth first, each child before its own descendants; it scans every item once for each level.
    /// </summary>
    private IEnumerable<StoredContent> Descendants(StoredContent item, bool allowDeleted = false)
        => _store.Content.Values
            .Where(c => KeyComparer.Equals(c.Metadata.Container, item.Metadata.Key) && (allowDeleted || c.Metadata.Deleted is null))
            .SelectMany(c => Descendants(c, allowDeleted).Prepend(c));

    private StoredContent FindExisting(string key)
        => _store.Find(key) ?? throw new ResourceNotFoundException($"Unable to find content item with key '{key}'.");

    private StoredContent FindWritable(string key)
    {
        ThrowIfRestricted(key);
        // Looking up deleted items as well lets a deleted item fail with
        // InvalidResourceOperationException instead of ResourceNotFoundException.
        var item = _store.Find(key, allowDeleted: true) ?? throw new ResourceNotFoundException($"Unable to find content item with key '{key}'.");
        return item.Metadata.Deleted is null
            ? item
            : throw new InvalidResourceOperationException($"The content item with key '{key}' has been deleted and can therefore not be modified.");
    }

    private static void ThrowIfRestricted(string key)
    {
        // Keys listed in SystemContent.Restricted cannot be written, copied or deleted through
        // this repository.
        if (SystemContent.Restricted.Contains(key))
        {
            throw new RestrictedResourceException($"The key '{key}' refers to a system content item. Such items are read-only and cannot be updated, deleted or copied.");
        }
    }
}
