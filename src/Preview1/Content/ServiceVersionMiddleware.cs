using Microsoft.AspNetCore.Http;

namespace Dalnonix.Cms.Preview1.Content;

/// <summary>
/// Adds response headers that help identify this service
/// </summary>
internal sealed class ServiceVersionMiddleware
{
    private readonly RequestDelegate _next;

    public ServiceVersionMiddleware(RequestDelegate next) => _next = next;

    public async Task Invoke(HttpContext context)
    {
        // Added before calling next, because headers can no longer change once the response
        // starts. TryAdd keeps a header of the same name if one is already set.
        _ = context.Response.Headers.TryAdd(ServiceInfo.ServiceVersionHeader, ServiceInfo.CombinedApiVersion);
        await _next(context);
    }
}
