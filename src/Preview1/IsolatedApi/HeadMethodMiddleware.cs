using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;

namespace Dalnonix.Cms.Preview1.IsolatedApi;

/// <summary>
/// Handles unsupported HTTP HEAD methods from legacy installations.
/// Specifically, makes Preview API respond OK to Commerce 12.12.0 and earlier's health checks. Those were using HttpClient.SendAsync
/// instead of HttpClient.GetAsync and HEAD methods are disabled on SaaS when hitting our restricted API.
/// This middleware silently switches any HEAD requests to GET, while suppressing the response body, which should not be relevant for a HEAD method, according to IETF RFC.
/// </summary>
internal sealed class HeadMethodMiddleware
{
    private readonly RequestDelegate _next;

    /// <summary>
    /// Instantiates the middleware.
    /// </summary>
    /// <param name="next">The next middleware to invoke in the sequence.</param>
    /// <exception cref="ArgumentNullException"></exception>
    public HeadMethodMiddleware(RequestDelegate next)
    {
        _next = next ?? throw new ArgumentNullException(nameof(next));
    }

    /// <summary>
    /// Switches the HTTP verb of any requests that are 'HEAD' into 'GET', suppressing the response body,
    /// and restores 'HEAD' once the rest of the pipeline has run.
    /// </summary>
    /// <param name="context">The current <see cref="HttpContext"/>.</param>
    /// <returns>A <see cref="Task"/> that represents the execution of this middleware.</returns>
    public async Task Invoke(HttpContext context)
    {
        // Records whether the verb was rewritten, so only switched requests get HEAD back
        // afterwards.
        bool methodSwitched = false;

        if (HttpMethods.IsHead(context.Request.Method))
        {
            context.Request.Method = HttpMethods.Get;
            // Anything a GET handler writes goes to a discarding stream, so a HEAD caller never
            // receives a body.
            context.Response.Body = System.IO.Stream.Null;
            methodSwitched = true;
        }

        await _next.Invoke(context);

        if (methodSwitched)
        {
            // Restores HEAD so code that runs after this middleware returns sees the original
            // verb. This is not in a finally block, so if the pipeline throws, the method stays
            // GET.
            context.Request.Method = HttpMethods.Head;
        }
    }
}
