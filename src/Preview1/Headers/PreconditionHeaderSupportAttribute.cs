/*
 * Runs as an MVC result filter on successful responses whose value carries a LastModified
 * timestamp. It writes ETag and Last-Modified headers, then checks If-None-Match or
 * If-Modified-Since and swaps the body for an empty 304 when the client's copy is current.
 */
using System;
using System.Globalization;
using System.Linq;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Headers;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;

namespace Dalnonix.Cms.Preview1.Headers
{
    internal class PreconditionHeaderSupportAttribute : ActionFilterAttribute
    {
        public override void OnResultExecuting(ResultExecutingContext context)
        {
            switch (context.Result)
            {
                // Results of any other kind, and values whose LastModified is MinValue, pass
                // through unchanged and get no headers.
                case OkObjectResult okResult when okResult.Value is IChangeTrackable trackableResult && trackableResult.LastModified != DateTimeOffset.MinValue:
                    string responseETag = Dalnonix.Cms.Headers.EntityTagUtility.ToEntityTag(trackableResult.LastModified);

                    context.HttpContext.Response.Headers.ETag = responseETag;
                    context.HttpContext.Response.Headers.LastModified = trackableResult.LastModified.ToString("R", CultureInfo.InvariantCulture);


                    RequestHeaders requestHeaders = context.HttpContext.Request.GetTypedHeaders();
                    // A non-empty If-None-Match takes precedence, and If-Modified-Since is only
                    // looked at when it is absent. So a non-matching tag gives 200 even if the
                    // date would have matched.
                    if (requestHeaders.IfNoneMatch is { Count: > 0 })
                    {
                        if (requestHeaders.IfNoneMatch.Any(t => t.Tag == responseETag))
                        {
                            context.Result = new StatusCodeResult(StatusCodes.Status304NotModified);
                        }
                    }
                    else if (requestHeaders.IfModifiedSince is { } sinceTime)
                    {
                        // The "R" date written above carries whole seconds only, so the stored
                        // value goes through TruncateMilliseconds before it is compared with the
                        // client's date.
                        if (sinceTime >= trackableResult.LastModified.TruncateMilliseconds())
                        {
                            context.Result = new StatusCodeResult(StatusCodes.Status304NotModified);
                        }
                    }

                    break;
            }
        }
    }
}
