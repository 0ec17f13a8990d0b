using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Options;

namespace Dalnonix.Cms.Preview1.ModelBinding;

/// <summary>
/// Used to add our own input formatter to Dalnonix CMSs API.
/// </summary>
internal sealed class JsonPatchModelConfigurer : IPostConfigureOptions<MvcOptions>
{
    private readonly JsonOptions _jsonOptions;

    /// <summary>
    /// Creates a new instance of <see cref="JsonPatchModelConfigurer"/>.
    /// </summary>
    /// <param name="jsonOptions"></param>
    public JsonPatchModelConfigurer(IOptions<JsonOptions> jsonOptions)
    {
        // Read once at construction, and its serializer options are shared with MVC's own JSON
        // handling.
        _jsonOptions = jsonOptions.Value;
    }

    /// <summary>
    /// Adds our <see cref="JsonPatchModelInputFormatter"/> to the input formatters for MVC.
    /// </summary>
    /// <param name="name">Ignored.</param>
    /// <param name="options">The instance of <see cref="MvcOptions" /> being configured.</param>
    public void PostConfigure(string name, MvcOptions options)
    {
        // Inserted at index 0 so it gets first chance at merge-patch bodies, which the default
        // JSON formatter could also claim through its +json support.
        options.InputFormatters.Insert(0, new JsonPatchModelInputFormatter(_jsonOptions.JsonSerializerOptions));
    }
}
