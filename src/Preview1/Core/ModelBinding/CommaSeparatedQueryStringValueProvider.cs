using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.ModelBinding;

namespace Dalnonix.Cms.Preview1.Core.ModelBinding;

/// <summary>
/// Represents a value provider for exposing queryString values that are split with a comma instead of adding them as multiple values.
/// </summary>
internal sealed class CommaSeparatedQueryStringValueProvider : QueryStringValueProvider
{
    const char Separator = ',';

    private readonly HashSet<string> _keys;

    /// <summary> Initializes a new instance of the <see cref="CommaSeparatedQueryStringValueProvider"/> class. </summary>
    /// <param name="keys">The query key the value provider should split the values on.</param>
    /// <param name="values">The <see cref="IQueryCollection"/>.</param>
    public CommaSeparatedQueryStringValueProvider(IEnumerable<string> keys, IQueryCollection values)
        : base(BindingSource.Query, values, CultureInfo.InvariantCulture)
    {
        // Key matching ignores case. A null keys argument turns splitting off for every key.
        _keys = keys?.ToHashSet(StringComparer.OrdinalIgnoreCase);
    }

    /// <inheritdoc />
    public override ValueProviderResult GetValue(string key)
    {
        ValueProviderResult result = base.GetValue(key);
        // Missing values and keys not in the set pass through unchanged.
        if (result == ValueProviderResult.None || _keys is null || !_keys.Contains(key))
        {
            return result;
        }

        // Only allocate and create a new value if any of the elements contain a comma.
        if (result.Values.Any(x => x.IndexOf(Separator, StringComparison.OrdinalIgnoreCase) >= 0))
        {
            // Values from all occurrences are flattened in order. "a,b" and "c" give "a","b","c",
            // and "a,,b" keeps an empty middle entry.
            return new ValueProviderResult(result.Values.SelectMany(x => x.Split(Separator)).ToArray(), result.Culture);
        }

        return result;
    }
}
