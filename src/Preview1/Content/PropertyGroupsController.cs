/*
 * Exposes list, get, create, replace, JSON-patch and delete endpoints for property groups to
 * callers who pass the CMS admin policy, and hands all storage to the injected repository. Create
 * and replace bodies skip automatic model validation, while patch validates the merged group
 * itself. Replace and patch both reject a non-empty body key that differs from the route key,
 * compared without regard to case. Replace reads the precondition headers to decide whether a
 * missing group may be created, and answers 201 instead of 200 when it was.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.ModelBinding.Validation;
using Dalnonix.Cms.Preview1.Content.Docs;
using Dalnonix.Cms.Preview1.Content.Models;
using Dalnonix.Cms.Preview1.Core.ModelBinding;
using Dalnonix.Cms.Preview1.Headers;
using Dalnonix.Cms.Preview1.ModelBinding;
using Dalnonix.Cms.Preview1.Security;

namespace Dalnonix.Cms.Preview1.Content;

[Route("[controller]")]
[Authorize(Policy = SecurityDefaults.CmsAdminPolicy)]
internal class PropertyGroupsController : RestControllerBase
{
    private readonly IPropertyGroupRepository _repository;

    public PropertyGroupsController(IPropertyGroupRepository repository)
        => _repository = repository is null ? throw new ArgumentNullException(nameof(repository)) : repository;

    [HttpGet]
    [Produces(typeof(Page<PropertyGroup>))]
    [CommaSeparatedQueryString(nameof(ListPropertyGroupOptions.Sources))]
    public async Task<IActionResult> List([FromQuery] ListPropertyGroupOptions options, CancellationToken cancellationToken)
    {
        var groups = await _repository.ListAsync(options, cancellationToken);
        return Ok(groups);
    }

    [HttpGet("{key}")]
    [Produces(typeof(PropertyGroup))]
    public async Task<IActionResult> Get(string key, CancellationToken cancellationToken)
    {
        var item = await _repository.GetAsync(key, cancellationToken);
        if (item == null)
        {
            return NotFound();
        }
        return Ok(item);
    }

    [HttpPost]
    [Produces(typeof(PropertyGroup))]
    public async Task<IActionResult> Create([ValidateNever] PropertyGroup propertyGroup, CancellationToken cancellationToken)
    {
        var created = await _repository.CreateAsync(propertyGroup, cancellationToken);
        return CreatedAtAction(nameof(Get), new { key = created.Key }, created);
    }

    [HttpPut("{key}")]
    [Produces(typeof(PropertyGroup))]
    public async Task<IActionResult> Put(string key, [ValidateNever] PropertyGroup propertyGroup, CancellationToken cancellationToken)
    {
        // A null or empty body key skips this check. Only a non-empty key that differs from the
        // path, ignoring case, fails: for example, body "Seo" with path "seo" passes, but "meta"
        // with path "seo" returns a validation problem.
        if (propertyGroup.Key?.Length > 0 && !StringComparer.OrdinalIgnoreCase.Equals(propertyGroup.Key, key))
        {
            ModelState.AddModelError(nameof(propertyGroup.Key), $"Property group key in the request body '{propertyGroup.Key}' does not correspond to the key in the path '{key}'.");
            return ValidationProblem();
        }

        // AllowCreate is derived from the request's precondition headers and is passed on to
        // UpdateAsync.
        var options = new UpdatePropertyGroupOptions { AllowCreate = PreconditionHeaderUtility.PreconditionsAllowsCreate(HttpContext) };

        var existed = false;
        if (options.AllowCreate)
        {
            // Only check for the existence of the property group if we are allowed to create it.
            existed = await _repository.ExistsAsync(propertyGroup.Key, cancellationToken);
        }

        var updated = await _repository.UpdateAsync(propertyGroup, options, cancellationToken);
        // A 201 whose Location points at Get is returned only when creation was allowed and the
        // group did not exist beforehand. With AllowCreate false, existed stays false but the
        // answer is always 200.
        return options.AllowCreate && existed is false
            ? CreatedAtAction(nameof(Get), new { key = updated.Key }, updated)
            : Ok(updated);
    }

    [HttpPatch("{key}")]
    [Consumes(JsonPatchModel.ContentType)]
    [Produces(typeof(PropertyGroup))]
    public async Task<IActionResult> Patch(string key, [ValidateNever] JsonPatchModel<PropertyGroup> patch, CancellationToken cancellationToken)
    {
        // Retrieve existing property group
        var existing = await _repository.GetAsync(key, cancellationToken);
        if (existing is null)
        {
            return
                Problem(
                    detail: $"A property group with key '{key}' could not be found.",
                    statusCode: StatusCodes.Status404NotFound);
        }

        // Apply patch to existing property group
        var updated = existing.AsWritable();
        // The patch is applied by reference to the writable form of the stored group, so updated
        // holds the merged state afterwards.
        patch.ApplyTo(ref updated);

        // The mismatch is only recorded here rather than returned at once, so it surfaces through
        // the validation step below.
        if (updated.Key?.Length > 0 && !StringComparer.OrdinalIgnoreCase.Equals(updated.Key, key))
        {
            ModelState.AddModelError(nameof(updated.Key), $"Property group key in the request body '{updated.Key}' does not correspond to the key in the path '{key}'.");
        }

        // TryValidateModel returns ModelState.IsValid after validating. A key mismatch recorded
        // above therefore also ends here as a validation problem, even when the merged group is
        // otherwise valid.
        if (TryValidateModel(updated) is false)
        {
            return ValidationProblem();
        }

        // AllowCreate is left false because the group was found above and this path only updates
        // it.
        var data = await _repository.UpdateAsync(updated, new UpdatePropertyGroupOptions { AllowCreate = default }, cancellationToken);
        return Ok(data);
    }

    [HttpDelete("{key}")]
    [Produces(typeof(PropertyGroup))]
    public async Task<IActionResult> Delete(string key, CancellationToken cancellationToken)
    {
        // DeleteAsync hands back the removed group, and a null result maps to 404.
        var item = await _repository.DeleteAsync(key, cancellationToken);

        if (item == null)
        {
            return NotFound();
        }

        return Ok(item);
    }
}
