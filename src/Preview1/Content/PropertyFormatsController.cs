/*
 * Serves read-only HTTP endpoints over property formats to callers who pass the CMS admin policy.
 * One returns a paged list filtered by query options and the other returns a single format by key,
 * and both take their data straight from the injected repository.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Dalnonix.Cms.Preview1.Content.Docs;
using Dalnonix.Cms.Preview1.Content.Models.PropertyDefinitions;
using Dalnonix.Cms.Preview1.Security;
using System.Threading.Tasks;

namespace Dalnonix.Cms.Preview1.Content;

[Route("[controller]")]
[Authorize(Policy = SecurityDefaults.CmsAdminPolicy)]
internal class PropertyFormatsController : RestControllerBase
{
    private readonly IPropertyFormatRepository _repository;

    public PropertyFormatsController(IPropertyFormatRepository repository)
        => _repository = repository is null ? throw new ArgumentNullException(nameof(repository)) : repository;

    [HttpGet]
    [Produces(typeof(Page<PropertyFormat>))]
    public async Task<IActionResult> ListAsync([FromQuery] ListPropertyFormatOptions options)
    {
        var formats = await _repository.ListAsync(options);
        return Ok(formats);
    }

    [HttpGet("{key}")]
    [Produces(typeof(PropertyFormat))]
    public async Task<IActionResult> GetAsync(string key, bool? allowDeleted = default)
    {
        // A supplied allowDeleted value, true or false, builds fresh options that carry it.
        // Omitting the query parameter leaves the choice to GetPropertyFormatOptions.Default.
        var options = allowDeleted is not null ? new GetPropertyFormatOptions { AllowDeleted = allowDeleted.Value } : GetPropertyFormatOptions.Default;
        var format = await _repository.GetAsync(key, options);
        // A null result from the repository becomes a 404 with no body.
        return format is null
            ? NotFound()
            : Ok(format);
    }
}
