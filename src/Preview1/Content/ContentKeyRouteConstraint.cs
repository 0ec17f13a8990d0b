/*
 * Route constraint that accepts a route value only when it is present, non-null and its
 * invariant-culture string passes ContentKey.IsValid; route templates refer to it by the name in
 * Key.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Dalnonix.Cms.Preview1.Content.Models;
using System.Globalization;

namespace Dalnonix.Cms.Preview1.Content;

internal class ContentKeyRouteConstraint : IRouteConstraint
{
    public const string Key = "contentKey";

    public bool Match(HttpContext? httpContext, IRouter? route, string routeKey, RouteValueDictionary values, RouteDirection routeDirection)
    {
        ArgumentNullException.ThrowIfNull(routeKey, nameof(routeKey));
        ArgumentNullException.ThrowIfNull(values, nameof(values));

        if(values.TryGetValue(routeKey, out var value))
        {
            if (value is null) return false;

            // Invariant culture formats non-string values, such as numbers, the same way on any
            // server locale.
            var key = Convert.ToString(value, CultureInfo.InvariantCulture);
            return key is not null && ContentKey.IsValid(key);
        }
        return false;
    }
}
