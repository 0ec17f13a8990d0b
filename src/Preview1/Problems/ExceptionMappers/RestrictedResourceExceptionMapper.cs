/*
 * Maps a RestrictedResourceException to a 400 Bad Request problem with the RestrictedResource
 * code, regardless of the exception's contents or the request.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;

namespace Dalnonix.Cms.Preview1.Problems.ExceptionMappers;

/// <summary>
/// Maps <see cref="RestrictedResourceException"/> to a response.
/// </summary>
internal sealed class RestrictedResourceExceptionMapper : ExceptionMapper<RestrictedResourceException>
{
    /// <inheritdoc />
    public override void MapException(HttpContext context, RestrictedResourceException exception, ProblemDetails problem)
    {
        problem.ProblemCode("RestrictedResource");
        problem.Status = StatusCodes.Status400BadRequest;
    }
}
