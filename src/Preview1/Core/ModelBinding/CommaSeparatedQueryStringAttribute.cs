using System;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.AspNetCore.Mvc.ModelBinding;

namespace Dalnonix.Cms.Preview1.Core.ModelBinding;

/// <summary>
/// When applied the specified query parameters will split values separated by a comma on "InSetFilter"-like expression as defined in the <see href="https://datatracker.ietf.org/doc/draft-ietf-httpapi-rest-filter/">Draft Standard</see>.
/// </summary>
[AttributeUsage(AttributeTargets.Class | AttributeTargets.Method, AllowMultiple = false)]
internal sealed class CommaSeparatedQueryStringAttribute : Attribute, IResourceFilter
{
    /// <summary>
    /// One factory is built per attribute instance from the given keys and reused for every request
    /// the attribute covers.
    /// </summary>
    private readonly CommaSeparatedQueryStringValueProviderFactory _factory;

    /// <summary>
    /// Initializes a new instance of <see cref="CommaSeparatedQueryStringAttribute"/>
    /// </summary>
    /// <param name="keys">The name of the query string keys that should split values on comma.</param>
    public CommaSeparatedQueryStringAttribute(params string[] keys)
    {
        _factory = new CommaSeparatedQueryStringValueProviderFactory(keys);
    }

    /// <inheritdoc />
    public void OnResourceExecuted(ResourceExecutedContext context) { }

    /// <inheritdoc />
    public void OnResourceExecuting(ResourceExecutingContext context)
    {
        // Inserted at index 0 so this factory is asked before the factories registered by MVC for
        // this request.
        context.ValueProviderFactories.Insert(0, _factory);
    }
}
