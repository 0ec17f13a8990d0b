/*
 * Maps an OutdatedResourceException to a 412 Precondition Failed problem with the OutdatedResource
 * code; the exception's details are not read, so each one yields the same result.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;

namespace Dalnonix.Cms.Preview1.Problems.ExceptionMappers;

/// <summary>
/// Maps <see cref="OutdatedResourceException"/> to a response.
/// </summary>
internal sealed class OutdatedResourceExceptionMapper : ExceptionMapper<OutdatedResourceException>
{
    /// <inheritdoc />
    public override void MapException(HttpContext context, OutdatedResourceException exception, ProblemDetails problem)
    {
        problem.ProblemCode("OutdatedResource");
        problem.Status = StatusCodes.Status412PreconditionFailed;
    }
}
