/*
 * Maps a ResourceNotFoundException to a problem whose status depends on the request verb.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;

namespace Dalnonix.Cms.Preview1.Problems.ExceptionMappers;

/// <summary>
/// Maps <see cref="ResourceNotFoundException"/> to a response.
/// </summary>
internal sealed class ResourceNotFoundExceptionMapper : ExceptionMapper<ResourceNotFoundException>
{
    /// <inheritdoc />
    public override void MapException(HttpContext context, ResourceNotFoundException exception, ProblemDetails problem)
    {
        // PUT reports the missing resource as 412 with a NotFound code; any other verb, e.g. GET
        // or DELETE, gets a plain 404 with no problem code set here.
        if (HttpMethods.IsPut(context.Request.Method))
        {
            problem.ProblemCode("NotFound");
            problem.Status = StatusCodes.Status412PreconditionFailed;
            return;
        }

        problem.Status = StatusCodes.Status404NotFound;
    }
}
