/*
 * Exposes HTTP endpoints for workspaces and for the versioned content items held in them, with
 * workspace calls going to one repository and item calls to another. Item routes name a workspace,
 * a content key and a version, which the actions combine into a ContentReference before calling
 * the item repository. Creates answer 201 with a Location built from the matching get route, and
 * lookups and deletes answer 404 when the repository returns null. Both updates reject a body
 * whose identity differs from the route, and workspace replacement applies precondition headers
 * before saving.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.ModelBinding.Validation;
using Dalnonix.Cms.Preview1.Content.Docs;
using Dalnonix.Cms.Preview1.Content.Models;
using Dalnonix.Cms.Preview1.Headers;

namespace Dalnonix.Cms.Preview1.Content;

[Route("[controller]")]
internal class WorkspacesController : RestControllerBase
{
    private readonly IWorkspaceRepository _workspaceRepository;
    private readonly IWorkspaceItemRepository _workspaceItemRepository;

    public WorkspacesController(IWorkspaceRepository workspaceRepository, IWorkspaceItemRepository workspaceItemRepository)
    {
        _workspaceRepository = workspaceRepository is null
        ? throw new ArgumentNullException(nameof(workspaceRepository))
        : workspaceRepository;

        _workspaceItemRepository = workspaceItemRepository is null
        ? throw new ArgumentNullException(nameof(workspaceItemRepository))
        : workspaceItemRepository;
    }

    [HttpGet("{workspace}/items/{key:contentKey}/versions/{version:contentVersion}")]
    [Produces(typeof(WorkspaceItem))]
    public async Task<IActionResult> GetItem([FromRoute] string workspace, [FromRoute] string key, [FromRoute] string version)
    {
        // The key comes from the route, and the version is set on the reference, so the repository
        // receives one reference naming a specific version.
        var contentReference = new ContentReference(key) { Version = version };
        var item = await _workspaceItemRepository.GetAsync(workspace, contentReference);
        return item is not null ? Ok(item) : NotFound();
    }

    [HttpGet("{workspace}/items")]
    [Produces(typeof(Page<WorkspaceItem>))]
    public async Task<IActionResult> ListItems([FromRoute] string workspace, [FromQuery] ListWorkspaceItemOptions options)
    {
        // Unlike the other actions, this call passes a default cancellation token rather than one
        // from the request.
        var items = await _workspaceItemRepository.ListAsync(workspace, options, default);
        return Ok(items);
    }

    [HttpPost("{workspace}/items")]
    [Produces(typeof(WorkspaceItem))]
    public async Task<IActionResult> CreateItem([FromRoute] string workspace, [ValidateNever] WorkspaceItem item, CancellationToken cancellationToken = default)
    {
        var created = await _workspaceItemRepository.CreateAsync(workspace, item, cancellationToken);
        // All three route values are supplied because GetItem's route needs the workspace, key and
        // version to build the Location.
        return CreatedAtAction(nameof(GetItem), new { workspace, key = created.Reference.Key, version = created.Reference.Version }, created);
    }

    [HttpPut("{workspace}/items/{contentKey:contentKey}/versions/{contentVersion:contentVersion}")]
    [Produces(typeof(WorkspaceItem))]
    public async Task<IActionResult> UpdateItem([FromRoute] string workspace, [FromRoute] string contentKey, [FromRoute] string contentVersion, WorkspaceItem item, [FromQuery] bool allowCreate, CancellationToken cancellationToken = default)
    {
        var pathReference = new ContentReference(contentKey) { Version = contentVersion };

        // Key and version must both match the path. A body whose reference names a different
        // version than the path fails even when the keys agree.
        if (!item.Reference.Equals(pathReference, compareKeys: true, compareVersions: true))
        {
            ModelState.AddModelError(nameof(item.Reference), $"Workspace item reference in the request body '{item.Reference.Key}', version '{item.Reference.Version}' does not correspond to the key in the path '{contentKey}', version '{contentVersion}'.");
            return ValidationProblem();
        }

        // allowCreate comes straight from the query string and is false when absent, rather than
        // being derived from precondition headers as in Put.
        var updated = await _workspaceItemRepository.UpdateAsync(workspace, item, new UpdateWorkspaceItemOptions(allowCreate), cancellationToken);

        // The answer is 200 whether the repository updated or created the item.
        return Ok(updated);
    }

    [HttpDelete("{workspace}/items/{key:contentKey}/versions/{version:contentVersion}")]
    [Produces(typeof(WorkspaceItem))]
    public async Task<IActionResult> DeleteItem([FromRoute] string workspace, [FromRoute] string key, [FromRoute] string version, CancellationToken cancellationToken)
    {
        var contentReference = new ContentReference(key) { Version = version };
        var item = await _workspaceItemRepository.DeleteAsync(workspace, contentReference, cancellationToken);
        // A null result from DeleteAsync means nothing matched the reference and becomes a 404.
        return item is not null ? Ok(item) : NotFound();
    }

    [HttpGet]
    [Produces(typeof(Page<Workspace>))]
    public async Task<IActionResult> List([FromQuery] ListWorkspaceOptions options)
    {
        var items = await _workspaceRepository.ListAsync(options);
        return Ok(items);
    }

    [HttpGet("{key}")]
    [Produces(typeof(Workspace))]
    [PreconditionHeaderSupport]
    public async Task<IActionResult> Get(string key)
    {
        var workspace = await _workspaceRepository.GetAsync(key);

        return workspace is not null ? Ok(workspace) : NotFound();
    }

    [HttpPost]
    [Produces(typeof(Workspace))]
    public async Task<IActionResult> Create([ValidateNever] Workspace workspace, CancellationToken cancellationToken)
    {
        var created = await _workspaceRepository.CreateAsync(workspace, cancellationToken);
        return CreatedAtAction(nameof(Get), new { key = created.Key }, created);
    }

    [HttpDelete("{key}")]
    [Produces(typeof(Workspace))]
    public async Task<IActionResult> Delete(string key, CancellationToken cancellationToken)
    {
        var workspace = await _workspaceRepository.DeleteAsync(key, cancellationToken);

        return workspace is not null ? Ok(workspace) : NotFound();
    }

    [HttpPut("{key}")]
    [Produces(typeof(Workspace))]
    public async Task<IActionResult> Put(string key, [ValidateNever] Workspace workspace, CancellationToken cancellationToken)
    {
        // Here a null or empty body key is rejected, because it never equals the route key. The
        // property group endpoint accepts such keys.
        if (!StringComparer.OrdinalIgnoreCase.Equals(workspace.Key, key))
        {
            ModelState.AddModelError(nameof(workspace.Key), $"Workspace key in the request body '{workspace.Key}' does not correspond to the key in the path '{key}'.");
            return ValidationProblem();
        }

        // The precondition headers are processed against the body workspace before AllowCreate is
        // derived and before the repository call.
        PreconditionHeaderUtility.ProcessPreconditionHeaders(HttpContext, workspace);

        var options = new UpdateWorkspaceOptions
        {
            AllowCreate = PreconditionHeaderUtility.PreconditionsAllowsCreate(HttpContext)
        };

        var updated = await _workspaceRepository.UpdateAsync(workspace, options, cancellationToken);
        // Creation is inferred from the timestamps: a result whose Created equals LastModified is
        // answered with 201 and anything else with 200. A null result fails the pattern and also
        // yields 200.
        return updated is { Created: var created } && created == updated.LastModified
            ? CreatedAtAction(nameof(Get), new { key = updated.Key }, updated)
            : Ok(updated);
    }
}
