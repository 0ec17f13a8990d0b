/*
 * Supplies a query value provider for each model-binding request that splits the configured keys
 * on commas. A null key list is rejected at construction.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc.ModelBinding;

namespace Dalnonix.Cms.Preview1.Core.ModelBinding;

/// <summary>
/// Represents a factory for creating a <see cref="CommaSeparatedQueryStringValueProvider" />.
/// </summary>
internal sealed class CommaSeparatedQueryStringValueProviderFactory : IValueProviderFactory
{
    readonly IEnumerable<string> _keys;

    public CommaSeparatedQueryStringValueProviderFactory(IEnumerable<string> keys)
    {
        _keys = keys ?? throw new System.ArgumentNullException(nameof(keys));
    }

    public Task CreateValueProviderAsync(ValueProviderFactoryContext context)
    {
        // Inserting at index 0 lets this provider answer before the default query provider for the
        // same keys.
        context.ValueProviders.Insert(0, new CommaSeparatedQueryStringValueProvider(_keys, context.ActionContext.HttpContext.Request.Query));
        return Task.CompletedTask;
    }
}
