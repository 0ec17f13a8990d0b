/*
 * Maps ConflictingResourceException to 409 Conflict without setting a code, so the response only
 * has a code if one was already present.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;

namespace Dalnonix.Cms.Preview1.Problems.ExceptionMappers
{
    internal sealed class ConflictingResourceExceptionMapper : ExceptionMapper<ConflictingResourceException>
    {
        public override void MapException(HttpContext context, ConflictingResourceException exception, ProblemDetails problem)
        {
            problem.Status = StatusCodes.Status409Conflict;
        }
    }
}
