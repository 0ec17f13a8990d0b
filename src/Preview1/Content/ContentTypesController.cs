/*
 * REST controller for content type definitions, open only to the CMS admin policy. Each action
 * passes the work to the content type repository: paged list, get, create, replace by key, JSON
 * Patch and delete. Put and patch reject a body whose key differs from the path key, compared
 * without regard to case. Both send update options that neither add missing nor remove unused
 * properties. Put may create a missing type when the request preconditions allow it; patch never
 * creates.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.ModelBinding.Validation;
using Microsoft.Net.Http.Headers;
using Dalnonix.Cms.Preview1.Content.Docs;
using Dalnonix.Cms.Preview1.Content.Models;
using Dalnonix.Cms.Preview1.Core.ModelBinding;
using Dalnonix.Cms.Preview1.Headers;
using Dalnonix.Cms.Preview1.ModelBinding;
using Dalnonix.Cms.Preview1.Security;

namespace Dalnonix.Cms.Preview1.Content;

[Route("[controller]")]
[Authorize(Policy = SecurityDefaults.CmsAdminPolicy)]
internal class ContentTypesController : RestControllerBase
{
    private readonly IContentTypeRepository _repository;

    public ContentTypesController(IContentTypeRepository repository)
    {
        _repository = repository ?? throw new ArgumentNullException(nameof(repository));
    }

    [HttpGet]
    [Produces(typeof(Page<ContentType>))]
    [CommaSeparatedQueryString(nameof(ListContentTypeOptions.Sources))]
    public async Task<IActionResult> ListAsync([FromQuery] ListContentTypeOptions options, CancellationToken cancellationToken)
    {
        var page = await _repository.ListAsync(options, cancellationToken);

        return Ok(page);
    }

    [HttpGet("{key}")]
    [Produces(typeof(ContentType))]
    public async Task<IActionResult> GetAsync(string key, CancellationToken cancellationToken)
    {
        var result = await _repository.GetAsync(key, cancellationToken);

        // A null result from the repository means no type has this key.
        if (result is null)
            return NotFound();

        return Ok(result);
    }

    [HttpPost]
    [Produces(typeof(ContentType))]
    public async Task<IActionResult> CreateAsync([ValidateNever]ContentType contentType, CancellationToken cancellationToken)
    {
        var result = await _repository.CreateAsync(contentType, cancellationToken);

        // "Get" resolves to GetAsync because MVC trims the Async suffix from action names by
        // default; the response is 201 with a Location header.
        return CreatedAtAction("Get", new { key = result.Key }, result);
    }

    [HttpPut("{key}")]
    [Produces(typeof(ContentType))]
    public async Task<IActionResult> PutAsync(string key, [ValidateNever]ContentType contentType, [FromQuery] bool ignoreDataLossWarnings, CancellationToken cancellationToken)
    {
        // An empty or missing body key passes this check; only a non-empty key that differs is
        // rejected, e.g. body 'Article' with path 'article' passes but 'Blog' does not.
        if(contentType.Key?.Length > 0 && !StringComparer.OrdinalIgnoreCase.Equals(contentType.Key, key))
        {
            ModelState.AddModelError(nameof(contentType.Key), $"Content type key in the request body '{contentType.Key}' does not correspond to the key in the path '{key}'.");
            return ValidationProblem();
        }

        // Whether an unknown key may be created is decided by PreconditionsAllowsCreate on the
        // current request.
        var options = new UpdateContentTypeOptions(addMissingProperties: false, removeUnusedProperties: false)
        {
            IgnoreDataLossWarnings = ignoreDataLossWarnings,
            AllowCreate = HttpContext.PreconditionsAllowsCreate(),
        };

        var result = await _repository.UpdateAsync(contentType, options, cancellationToken);

        // Equal Created and LastModified values are read as a newly created type and answered with
        // 201; otherwise the response is 200.
        if(result.Created == result.LastModified)
        {
            return CreatedAtAction("Get", new { key = result.Key }, result);
        }
        
        return Ok(result);
    }

    [HttpPatch("{key}")]
    [Consumes(JsonPatchModel.ContentType)]
    [Produces(typeof(ContentType))]
    public async Task<IActionResult> PatchAsync(string key, [ValidateNever] JsonPatchModel<ContentType> patch, [FromQuery] bool ignoreDataLossWarnings, CancellationToken cancellationToken)
    {
        var contentType = await _repository.GetAsync(key, cancellationToken);

        if (contentType is null)
        {
            return Problem(
                detail: $"A content type with key '{key}' could not be found.",
                statusCode: StatusCodes.Status404NotFound);
        }

        // The patch is applied to the writable form of the stored type, and the result is saved
        // through the same update call that PUT uses.
        var writableContentType = contentType.AsWritable();
        patch.ApplyTo(ref writableContentType);

        // The key check runs after patching because a patch operation can change the key.
        if (writableContentType.Key?.Length > 0 && !StringComparer.OrdinalIgnoreCase.Equals(writableContentType.Key, key))
        {
            ModelState.AddModelError(nameof(contentType.Key), $"Content type key in the request body '{writableContentType.Key}' does not correspond to the key in the path '{key}'.");
            return ValidationProblem();
        }

        var options = new UpdateContentTypeOptions(addMissingProperties: false, removeUnusedProperties: false)
        {
            IgnoreDataLossWarnings = ignoreDataLossWarnings,
            AllowCreate = false,
        };

        var result = await _repository.UpdateAsync(writableContentType, options, cancellationToken);

        return Ok(result);
    }

    [HttpDelete("{key}")]
    [Produces(typeof(ContentType))]
    public async Task<IActionResult> DeleteAsync(string key, CancellationToken cancellationToken)
    {
        var result = await _repository.DeleteAsync(key, cancellationToken);

        if (result is null)
            return NotFound();

        return Ok(result);
    }
}
