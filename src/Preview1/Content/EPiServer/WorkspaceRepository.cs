/*
 * Stores workspaces, and the content versions listed in each, in two ContentStore dictionaries
 * keyed by workspace key, and locks the store around every operation. Adding a workspace also
 * creates its empty item list, and deleting it removes both, so Items treats a missing list as a
 * missing workspace. Items are matched by content key (ignoring case) and by version, and locale
 * plays no part; adding one first checks that the version exists and records the locale found
 * there. Workspaces are handed out as copies, while the item methods return the stored
 * WorkspaceItem objects themselves.
 */
using Dalnonix.Cms.Preview1.Content.Docs;
using Dalnonix.Cms.Preview1.Content.Models;

namespace Dalnonix.Cms.Preview1.Content.EPiServer;

internal sealed class WorkspaceRepository : IWorkspaceRepository, IWorkspaceItemRepository
{
    private readonly ContentStore _store;

    public WorkspaceRepository(ContentStore store) => _store = store;

    public Task<IPagedEnumerable<Workspace>> ListAsync(ListWorkspaceOptions options)
    {
        lock (_store)
        {
            // Sorted by key ignoring case, and each workspace is copied so callers cannot change
            // the stored one.
            var workspaces = _store.Workspaces.Values.OrderBy(w => w.Key, StringComparer.OrdinalIgnoreCase).Select(Copy);
            return Task.FromResult<IPagedEnumerable<Workspace>>(Page<Workspace>.From(workspaces, options));
        }
    }

    public Task<Workspace?> GetAsync(string key)
    {
        lock (_store)
        {
            // An unknown key gives null.
            return Task.FromResult(_store.Workspaces.TryGetValue(key, out var workspace) ? Copy(workspace) : null);
        }
    }

    public Task<Workspace> CreateAsync(Workspace workspace, CancellationToken cancellationToken = default)
    {
        lock (_store)
        {
            // A workspace without a key fails with the required-key error before any lookup.
            if (_store.Workspaces.ContainsKey(workspace.Key ?? throw ContentStore.RequiredKey("workspace")))
            {
                throw new ConflictingResourceException($"A workspace with key '{workspace.Key}' already exists.");
            }
            return Task.FromResult(Add(workspace));
        }
    }

    public Task<Workspace> UpdateAsync(Workspace workspace, UpdateWorkspaceOptions options, CancellationToken cancellationToken = default)
    {
        lock (_store)
        {
            if (!_store.Workspaces.TryGetValue(workspace.Key ?? throw ContentStore.RequiredKey("workspace"), out var existing))
            {
                // With AllowCreate, an unknown key creates the workspace; without it, the call
                // throws not-found.
                return options.AllowCreate
                    ? Task.FromResult(Add(workspace))
                    : throw new ResourceNotFoundException($"A workspace with key '{workspace.Key}' could not be found.");
            }
            // Optimistic concurrency check: an unset LastModified (MinValue) skips it; otherwise
            // the caller's time must equal the stored time, either exactly or after
            // TruncateMilliseconds, or the update is rejected as outdated.
            if (workspace.LastModified != DateTimeOffset.MinValue
                && workspace.LastModified != existing.LastModified
                && workspace.LastModified != existing.LastModified.TruncateMilliseconds())
            {
                throw new OutdatedResourceException($"The workspace '{existing.Key}' has been changed since {workspace.LastModified:R}.");
            }
            // Only DisplayName is taken from the input; the key and Created stay as stored.
            existing.DisplayName = workspace.DisplayName;
            existing.LastModified = ContentStore.Now(existing.LastModified);
            return Task.FromResult(Copy(existing));
        }
    }

    public Task<Workspace?> DeleteAsync(string key, CancellationToken cancellationToken = default)
    {
        lock (_store)
        {
            // Remove with an out value hands back the removed workspace, so no separate lookup is
            // needed.
            if (!_store.Workspaces.Remove(key, out var workspace))
            {
                return Task.FromResult<Workspace?>(null);
            }
            // The workspace's item list is dropped with it.
            _store.WorkspaceItems.Remove(key);
            return Task.FromResult<Workspace?>(workspace);
        }
    }

    public Task<WorkspaceItem?> GetAsync(string workspace, ContentReference reference)
    {
        lock (_store)
        {
            // An unknown workspace gives null here, not an error.
            return Task.FromResult(_store.WorkspaceItems.GetValueOrDefault(workspace)?.FirstOrDefault(i => i.Reference.Equals(reference, true, true)));
        }
    }

    public Task<IPagedEnumerable<WorkspaceItem>> ListAsync(string workspace, ListWorkspaceItemOptions options, CancellationToken cancellationToken = default)
    {
        lock (_store)
        {
            // Items throws not-found for an unknown workspace.
            return Task.FromResult<IPagedEnumerable<WorkspaceItem>>(Page<WorkspaceItem>.From(Items(workspace), options));
        }
    }

    public Task<WorkspaceItem> CreateAsync(string workspace, WorkspaceItem item, CancellationToken cancellationToken = default)
    {
        lock (_store)
        {
            var items = Items(workspace);
            // A duplicate is the same content key and version in any locale.
            if (items.Any(i => i.Reference.Equals(item.Reference, true, true)))
            {
                throw new ConflictingResourceException($"The content item '{item.Reference.Key}', version '{item.Reference.Version}' is already in workspace '{workspace}'.");
            }
            return Task.FromResult(Add(items, item));
        }
    }

    public Task<WorkspaceItem> UpdateAsync(string workspace, WorkspaceItem item, UpdateWorkspaceItemOptions options, CancellationToken cancellationToken = default)
    {
        lock (_store)
        {
            var items = Items(workspace);
            var existing = items.FirstOrDefault(i => i.Reference.Equals(item.Reference, true, true));
            if (existing is null)
            {
                return options.AllowCreate
                    ? Task.FromResult(Add(items, item))
                    : throw new ResourceNotFoundException($"The content item '{item.Reference.Key}', version '{item.Reference.Version}' is not in workspace '{workspace}'.");
            }
            // Category is the only field an update changes.
            existing.Category = item.Category;
            return Task.FromResult(existing);
        }
    }

    public Task<WorkspaceItem?> DeleteAsync(string workspace, ContentReference reference, CancellationToken cancellationToken = default)
    {
        lock (_store)
        {
            // Unlike create and update, an unknown workspace returns null here instead of
            // throwing.
            var items = _store.WorkspaceItems.GetValueOrDefault(workspace);
            var item = items?.FirstOrDefault(i => i.Reference.Equals(reference, true, true));
            items?.Remove(item!);
            return Task.FromResult(item);
        }
    }

    private Workspace Add(Workspace workspace)
    {
        var added = Copy(workspace);
        // Created and LastModified share one timestamp; any timestamps on the input are ignored.
        added.Created = added.LastModified = ContentStore.Now();
        _store.Workspaces[added.Key!] = added;
        // Every new workspace starts with an empty item list, and Items relies on that list being
        // there.
        _store.WorkspaceItems[added.Key!] = new();
        return Copy(added);
    }

    private WorkspaceItem Add(List<WorkspaceItem> items, WorkspaceItem item)
    {
        // Looks up the content item by key, then the version with exactly that version string, and
        // throws not-found if either is missing.
        var version = _store.Find(item.Reference.Key)?.Versions.FirstOrDefault(v => v.Version == item.Reference.Version)
            ?? throw new ResourceNotFoundException($"Unable to find content item with key '{item.Reference.Key}' and version '{item.Reference.Version}'.");
        // The stored reference takes its key and locale from the version that was found, not from
        // the caller's reference.
        var added = new WorkspaceItem { Reference = new ContentReference(version.Key!, version.Locale, version.Version), Category = item.Category };
        items.Add(added);
        return added;
    }

    /// <summary>
    /// A missing item list means the workspace does not exist.
    /// </summary>
    private List<WorkspaceItem> Items(string workspace)
        => _store.WorkspaceItems.GetValueOrDefault(workspace) ?? throw new ResourceNotFoundException($"A workspace with key '{workspace}' could not be found.");

    /// <summary>
    /// Copies only the four scalar fields, so the copy shares nothing mutable with the stored
    /// workspace.
    /// </summary>
    private static Workspace Copy(Workspace workspace) => new()
    {
        Key = workspace.Key,
        DisplayName = workspace.DisplayName,
        Created = workspace.Created,
        LastModified = workspace.LastModified,
    };
}
