/*
 * Route constraint that accepts a route value only if it is a positive long, either already boxed
 * as a long or parsed from its invariant-culture string form; templates refer to it by the name in
 * Key.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using System.Globalization;

namespace Dalnonix.Cms.Preview1.Content;

internal class ContentVersionRouteConstraint : IRouteConstraint
{
    public const string Key = "contentVersion";

    public bool Match(HttpContext? httpContext, IRouter? route, string routeKey, RouteValueDictionary values, RouteDirection routeDirection)
    {
        static bool isVersion(long v) => v > 0;

        ArgumentNullException.ThrowIfNull(routeKey, nameof(routeKey));
        ArgumentNullException.ThrowIfNull(values, nameof(values));
        if (values.TryGetValue(routeKey, out var value))
        {
            if (value is null) return false;

            if (value is long l) return isVersion(l);

            var str = Convert.ToString(value, CultureInfo.InvariantCulture);
            // For example, '12' passes, while '0' and '-3' parse but fail the positive check, and
            // 'abc' fails to parse.
            return long.TryParse(str, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsedVersion)
                && isVersion(parsedVersion);
        }
        return false;
    }
}
